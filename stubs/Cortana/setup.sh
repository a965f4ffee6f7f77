#!/bin/sh
# Stand-in for the installer of the standalone Cortana app: puts the Cortana stand-in (Program.cs) in <root> as
# <root>/Cortana.exe, makes the bearer key file <root>/local-api.key (kept if it exists) and writes the configuration
# that the game reads (CortanaGameBridge.ConfigurationPath(): <local application data>/Cortana/Cortana-local.json,
# i.e. ${XDG_DATA_HOME:-~/.local/share}/Cortana/Cortana-local.json). Usage: stubs/Cortana/setup.sh [root]
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=${XDG_DATA_HOME:-$HOME/.local/share}/Cortana
root=${1:-$data}
mkdir -p "$root" "$data"
root=$(cd "$root" && pwd)
dotnet publish "$here/Cortana.csproj" -c Release -o "$root" -v q -nologo
# The launcher keeps the service's output in <root>/Cortana.log, not on the console of the game that starts it.
printf '#!/bin/sh\nexec dotnet "$(dirname "$0")/Cortana.dll" "$@" </dev/null >>"$(dirname "$0")/Cortana.log" 2>&1\n' > "$root/Cortana.exe"
chmod +x "$root/Cortana.exe"
if [ ! -s "$root/local-api.key" ]; then
  (umask 077; head -c 32 /dev/urandom | od -An -tx1 | tr -d ' \n' > "$root/local-api.key")
fi
printf '{"root":"%s","model":"suplente","port":18765,"threads":4}\n' "$root" > "$data/Cortana-local.json"
echo "Cortana stand-in: $root/Cortana.exe; configuration: $data/Cortana-local.json"
