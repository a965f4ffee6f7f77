// Stand-in for Google's sign-in service (Google Identity / OAuth), which cannot be had here. It signs in a LOCAL
// account of this machine for the game's GoogleAccountMenu: no real Google, no network beyond this server.
//   POST /google/signin  {"login_hint"}     signs in the account named by the hint (an e-mail-like name the game
//                                            remembers) or, without one, the OS user's account <user>@<machine>.local
//   POST /google/refresh {"refresh"}        renews the authorization of a session the game kept
//   POST /google/pilot   {"authorization","pilot"}   saves the account's public pilot name
// Replies {"id","email","name","authorization","refresh","expires_in","pilot","hangar"} or {"error"} (401 when the
// session or authorization is not valid). The authorization ("Bearer <token>") is what the game sends on /join;
// Verify checks it: an HMAC-SHA256-signed token with a one-hour life, signed with a key kept on this machine.
// Accounts live in <data>/accounts/<id>.json ({"id","email","name","pilot","hangar"}); <data> is $LANRATIX_GOOGLE_DATA
// or ~/.local/share/Lanratix/GoogleSignIn. An account whose "hangar" holds a saved hangar (HangarProfile JSON) and
// whose "pilot" is set gets them back on sign-in (the game's BeaconMode.RestoreAccountHangar decides).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class GoogleSignIn
{
    const string Prefix = "lgs1.";
    const int IdTokenSeconds = 3600, RefreshDays = 60;
    static readonly object gate = new object();
    static byte[] key;

    static string DataFolder
    {
        get
        {
            string configured = Environment.GetEnvironmentVariable("LANRATIX_GOOGLE_DATA");
            return !string.IsNullOrWhiteSpace(configured) ? configured
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanratix", "GoogleSignIn");
        }
    }

    public static bool TryHandle(string path, string body, out int status, out string response)
    {
        status = 0; response = null;
        if (path == null || !path.StartsWith("/google/", StringComparison.Ordinal)) return false;
        JsonObject request;
        try { request = JsonNode.Parse(string.IsNullOrEmpty(body) ? "{}" : body) as JsonObject; } catch (JsonException) { request = null; }
        if (request == null) { (status, response) = Error(400, "Solicitud de inicio de sesión no válida."); return true; }
        lock (gate)
        {
            switch (path)
            {
                case "/google/signin": (status, response) = SignIn(Text(request, "login_hint")); break;
                case "/google/refresh": (status, response) = Refresh(Text(request, "refresh")); break;
                case "/google/pilot": (status, response) = Pilot(Text(request, "authorization"), Text(request, "pilot")); break;
                default: (status, response) = Error(404, "Ruta de inicio de sesión desconocida."); break;
            }
        }
        return true;
    }

    /// <summary>Checks the authorization sent on /join ("Bearer &lt;token&gt;" or the bare token).</summary>
    public static bool Verify(string authorization, out string accountId)
    {
        accountId = null;
        lock (gate)
        {
            if (!Read(authorization, "id", out JsonObject claims)) return false;
            string id = Text(claims, "sub");
            if (Load(id) == null) return false;
            accountId = id;
            return true;
        }
    }

    /// <summary>
    /// Unlike Google sign-in, no password or consent is asked. Any hint that passes Normalise signs
    /// straight into that account and creates it if it is missing.
    /// </summary>
    static (int, string) SignIn(string hint)
    {
        string email = Normalise(hint);
        if (email == null) email = Normalise(Plain(Environment.UserName, "piloto") + "@" + Plain(Environment.MachineName, "localhost") + ".local");
        string id = AccountId(email);
        JsonObject account = Load(id) ?? new JsonObject { ["id"] = id, ["email"] = email, ["name"] = email.Substring(0, email.IndexOf('@')), ["pilot"] = "", ["hangar"] = "" };
        Save(account);
        Console.WriteLine($"Google (suplente): sesión iniciada para {email} ({id})");
        return (200, Session(account, true));
    }

    static (int, string) Refresh(string refresh)
    {
        if (!Read(refresh, "refresh", out JsonObject claims)) return Error(401, "La sesión de Google caducó.");
        JsonObject account = Load(Text(claims, "sub"));
        if (account == null) return Error(401, "La cuenta de Google ya no existe en este equipo.");
        return (200, Session(account, false));
    }

    static (int, string) Pilot(string authorization, string pilot)
    {
        if (!Read(authorization, "id", out JsonObject claims)) return Error(401, "Inicia sesión con Google.");
        JsonObject account = Load(Text(claims, "sub"));
        if (account == null) return Error(401, "La cuenta de Google ya no existe en este equipo.");
        pilot = pilot.Trim();
        if (pilot.Length == 0 || pilot.Length > 32) return Error(400, "Nombre de piloto no válido.");
        account["pilot"] = pilot;
        Save(account);
        return (200, "{\"ok\":true}");
    }

    static string Session(JsonObject account, bool withSavedHangar)
    {
        string id = Text(account, "id");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var reply = new JsonObject
        {
            ["id"] = id, ["email"] = Text(account, "email"), ["name"] = Text(account, "name"),
            ["authorization"] = "Bearer " + Sign(new JsonObject { ["sub"] = id, ["typ"] = "id", ["exp"] = now + IdTokenSeconds }),
            ["refresh"] = Sign(new JsonObject { ["sub"] = id, ["typ"] = "refresh", ["exp"] = now + RefreshDays * 86400L, ["nonce"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) }),
            ["expires_in"] = IdTokenSeconds, ["pilot"] = Text(account, "pilot"),
        };
        if (withSavedHangar) reply["hangar"] = Text(account, "hangar");
        return reply.ToJsonString();
    }

    /// <summary>
    /// Tokens are "lgs1." plus a payload and an HMAC made with the local key. Google's ID tokens,
    /// by contrast, are three-part JWTs signed with Google's RSA keys.
    /// </summary>
    static string Sign(JsonObject claims)
    {
        string payload = Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return Prefix + payload + "." + Base64Url(HMACSHA256.HashData(Key(), Encoding.ASCII.GetBytes(payload)));
    }

    static bool Read(string token, string type, out JsonObject claims)
    {
        claims = null;
        if (string.IsNullOrWhiteSpace(token)) return false;
        token = token.Trim();
        if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = token.Substring(7).Trim();
        if (!token.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        string[] parts = token.Substring(Prefix.Length).Split('.');
        if (parts.Length != 2) return false;
        byte[] expected = HMACSHA256.HashData(Key(), Encoding.ASCII.GetBytes(parts[0])), given;
        try { given = FromBase64Url(parts[1]); claims = JsonNode.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0]))) as JsonObject; }
        catch (Exception) { claims = null; return false; }
        if (claims == null || !CryptographicOperations.FixedTimeEquals(expected, given)) { claims = null; return false; }
        long exp = claims["exp"] is JsonValue value && value.TryGetValue(out long seconds) ? seconds : 0;
        if (Text(claims, "typ") != type || exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() || Text(claims, "sub").Length == 0) { claims = null; return false; }
        return true;
    }

    static byte[] Key()
    {
        if (key != null) return key;
        string file = Path.Combine(DataFolder, "signin.key");
        Directory.CreateDirectory(DataFolder);
        if (File.Exists(file)) { byte[] stored = File.ReadAllBytes(file); if (stored.Length >= 32) return key = stored; }
        key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(file, key);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }

    /// <summary>
    /// The id is derived from the e-mail, so the same e-mail always gives the same id. Google's own
    /// subject id is assigned by Google and cannot be derived from the address.
    /// </summary>
    static string AccountId(string email) => "g" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email))).Substring(0, 20).ToLowerInvariant();

    static string AccountFile(string id) => Path.Combine(DataFolder, "accounts", id + ".json");

    static JsonObject Load(string id)
    {
        if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        string file = AccountFile(id);
        if (!File.Exists(file)) return null;
        try { return JsonNode.Parse(File.ReadAllText(file)) as JsonObject; } catch (Exception) { return null; }
    }

    static void Save(JsonObject account)
    {
        string file = AccountFile(Text(account, "id"));
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, account.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    // An e-mail-like account name: letters, digits and ._+- before and after one '@', at most 64 characters.
    static string Normalise(string value)
    {
        value = (value ?? "").Trim().ToLowerInvariant();
        int at = value.IndexOf('@');
        if (value.Length == 0 || value.Length > 64 || at <= 0 || at != value.LastIndexOf('@') || at == value.Length - 1) return null;
        foreach (char c in value) if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '.' || c == '_' || c == '+' || c == '-' || c == '@')) return null;
        return value;
    }

    static string Plain(string value, string fallback)
    {
        var text = new StringBuilder();
        foreach (char c in (value ?? "").ToLowerInvariant()) text.Append(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '.' || c == '_' || c == '-' ? c : '-');
        string plain = text.ToString().Trim('-', '.');
        return plain.Length == 0 ? fallback : plain.Length > 24 ? plain.Substring(0, 24) : plain;
    }

    static string Text(JsonObject o, string name) => o != null && o[name] is JsonValue v && v.TryGetValue(out string s) ? s ?? "" : "";

    static (int, string) Error(int status, string message) => (status, new JsonObject { ["error"] = message }.ToJsonString());

    static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] FromBase64Url(string text)
    {
        string s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
