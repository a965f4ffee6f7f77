using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

// Runs the player (stubs/Player) as its own process, the way the README starts the game, and keeps what it printed
// and the screens it showed (-screen-log). A run gets its own persistent data folder unless one is given.
public sealed class PlayerRun
{
    public int ExitCode;
    public string Output = "";
    public string DataPath;
    public string Screens = "";

    public sealed class Options
    {
        public string DataPath;
        public bool QaBuild;
        public string Input;           // an -input script
        public string ChatServer;      // PlayerPrefs "Lanratix.ChatServer"
        public float QuitAfter = 120;
        public Dictionary<string, string> Environment = new Dictionary<string, string>();
    }

    public static PlayerRun Start(params string[] args) => Run(new Options(), args);

    public static PlayerRun Run(Options o, params string[] args)
    {
        // Without a given DataPath, each run gets a new temp folder and so starts with empty
        // preferences.
        string data = o.DataPath ?? Directory.CreateTempSubdirectory("lanratix-").FullName;
        // Written before the process starts, so the player reads the chat server address at
        // launch.
        if (o.ChatServer != null) SetPref(data, "Lanratix.ChatServer", o.ChatServer);
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
        // Invariant culture keeps the decimal point, so 62.5 is never passed as "62,5".
        var all = new List<string> { "-persistent-data-path", data, "-screen-log", Path.Combine(data, "screens.txt"), "-quit-after", o.QuitAfter.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        if (o.QaBuild) all.AddRange(new[] { "-company-name", "LanratixQA" });
        if (o.Input != null)
        {
            string script = Path.Combine(data, "input.txt");
            File.WriteAllText(script, o.Input);
            all.AddRange(new[] { "-input", script });
        }
        // Caller arguments come after the built-in ones.
        all.AddRange(args);
        foreach (string a in all) info.ArgumentList.Add(a);
        foreach (var e in o.Environment) info.Environment[e.Key] = e.Value;
        using var process = Process.Start(info);
        var error = new System.Text.StringBuilder();
        // Stderr is read asynchronously while stdout is read to the end. Reading both
        // synchronously could stall when one pipe fills. The lock guards appends from the event
        // thread.
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (error) error.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        string output = process.StandardOutput.ReadToEnd();
        // Allows QuitAfter plus 300 s. For example, 62 gives 362,000 ms. After that the whole
        // process tree is killed.
        if (!process.WaitForExit((int)(o.QuitAfter * 1000) + 300_000)) process.Kill(true);
        // The parameterless wait also waits for the asynchronous stderr handler to drain, so error
        // is complete.
        process.WaitForExit();
        string screens = Path.Combine(data, "screens.txt");
        return new PlayerRun
        {
            ExitCode = process.ExitCode, Output = output + error, DataPath = data,
            Screens = File.Exists(screens) ? File.ReadAllText(screens) : "",
        };
    }

    // Writes one string setting into the player's PlayerPrefs file before a run.
    public static void SetPref(string dataPath, string key, string value)
    {
        Directory.CreateDirectory(dataPath);
        string file = Path.Combine(dataPath, "PlayerPrefs.json");
        // The file has the shape {"strings": {key: value}}. Other sections and keys already there
        // are kept.
        var prefs = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(file))
            : new Dictionary<string, Dictionary<string, JsonElement>>();
        if (!prefs.ContainsKey("strings")) prefs["strings"] = new Dictionary<string, JsonElement>();
        prefs["strings"][key] = JsonSerializer.SerializeToElement(value);
        File.WriteAllText(file, JsonSerializer.Serialize(prefs));
    }

    // The engine's Resources in this process as the player sets them up: the Resources folders of the game's trees (once).
    public static void SetUpResources()
    {
        // EquipmentOffers serves as the marker: if it already loads, setup has run in this
        // process.
        if (UnityEngine.Resources.Load<UnityEngine.TextAsset>("EquipmentOffers") != null) return;
        // ProjectRoot comes from the Player assembly's metadata. First throws if the attribute is
        // absent.
        string root = Assembly.Load("Player").GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProjectRoot").Value;
        JsonElement settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "player-settings.json"))).RootElement;
        // Every folder named Resources at any depth under each game tree listed in
        // player-settings.json.
        UnityEngine.Resources.Initialize(settings.GetProperty("gameTrees").EnumerateArray()
            .SelectMany(t => Directory.EnumerateDirectories(Path.Combine(root, t.GetString()), "Resources", SearchOption.AllDirectories)));
    }

    public bool Logged(string text) => Output.Contains(text, StringComparison.Ordinal);
    /// <summary>
    /// Only the "[Exception]" text marker in the output is checked.
    /// </summary>
    public bool NoException => !Output.Contains("[Exception]", StringComparison.Ordinal);
}

// The game server stand-in (stubs/GameServer) on a free chat port of this machine, for the tests that go through it.
public sealed class GameServerProcess : IDisposable
{
    readonly Process process;
    public readonly string Address;
    public readonly string GoogleData;
    // False when the stand-in ended, e.g. because another server holds its battle port 8766.
    public bool Running => !process.HasExited;

    // What the stand-in printed (its matches, battle workers and sign-ins).
    public string Output { get { lock (output) return output.ToString(); } }
    readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

    // worker: false starts it without --worker-player, so that the party leader's game hosts party battles.
    public GameServerProcess(bool worker = true)
    {
        // Port 0 lets the OS choose a free port. The listener is stopped so the server can bind
        // it, though another process could take it in between.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Address = "http://127.0.0.1:" + port;
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameServer.dll"));
        info.ArgumentList.Add("--port");
        info.ArgumentList.Add(port.ToString());
        if (worker)
        {
            info.ArgumentList.Add("--worker-player");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
        }
        // The Google sign-in stand-in keeps its accounts in a folder of the test's own.
        GoogleData = Directory.CreateTempSubdirectory("lanratix-google-").FullName;
        info.Environment["LANRATIX_GOOGLE_DATA"] = GoogleData;
        process = Process.Start(info);
        // Stdout and stderr go into one buffer, in arrival order, under the lock.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var client = new System.Net.Http.HttpClient();
        // Polls up to 100 times at 100 ms, about 10 s. Any HTTP response counts as ready, since
        // GetAsync does not throw on an error status. If the server never answers, the constructor
        // still returns, and Running reports whether it ended.
        for (int i = 0; i < 100; i++)
        {
            try { client.GetAsync(Address + "/").Wait(); return; }
            catch (AggregateException) { System.Threading.Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        // Kills the whole tree, including battle workers started by the server.
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}
