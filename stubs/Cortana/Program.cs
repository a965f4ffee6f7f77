// Stand-in for the local Cortana AI service that the game's CortanaLocalChat starts as <root>/Cortana.exe --host.
// No model can be had here: it answers from the text it is sent (it reads the question back and analyses it), never
// with canned answers. HTTP on 127.0.0.1:18766, every request with "Authorization: Bearer <root>/local-api.key":
//   GET health; POST heartbeat {client}; POST chat {client, text, web} -> {messages[{role, content}], sources[], error};
//   POST cancel {client}; POST release {client}.
// Options: --host (as the game starts it), --root <dir> (default: the folder of this program). It ends by itself when
// no client has held a lease (heartbeat within 30 s) for 120 s.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

static class Program
{
    const string Address = "http://127.0.0.1:18766/";
    static string key;
    static readonly ConcurrentDictionary<string, DateTime> leases = new ConcurrentDictionary<string, DateTime>();
    static readonly ConcurrentDictionary<string, CancellationTokenSource> replies = new ConcurrentDictionary<string, CancellationTokenSource>();
    static readonly ConcurrentDictionary<string, int> turns = new ConcurrentDictionary<string, int>();
    static DateTime lastActivity = DateTime.UtcNow;

    static int Main(string[] args)
    {
        int r = Array.IndexOf(args, "--root");
        string root = r >= 0 && r + 1 < args.Length ? args[r + 1] : AppContext.BaseDirectory;
        string keyPath = Path.Combine(root, "local-api.key");
        if (!File.Exists(keyPath)) { Console.Error.WriteLine("Cortana (suplente): falta " + keyPath); return 2; }
        key = File.ReadAllText(keyPath).Trim();
        var listener = new HttpListener();
        listener.Prefixes.Add(Address);
        try { listener.Start(); }
        catch (HttpListenerException e) { Console.Error.WriteLine("Cortana (suplente): no puedo escuchar en " + Address + ": " + e.Message); return 3; }
        Console.Error.WriteLine("Cortana (suplente) escuchando en " + Address + " · raíz " + root);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(1000);
                foreach (var lease in leases) if (DateTime.UtcNow - lease.Value > TimeSpan.FromSeconds(30)) leases.TryRemove(lease.Key, out _);
                if (leases.IsEmpty && DateTime.UtcNow - lastActivity > TimeSpan.FromSeconds(120)) { listener.Stop(); return; }
            }
        });
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { break; }
            _ = Task.Run(() => Handle(context));
        }
        return 0;
    }

    static async Task Handle(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        try
        {
            lastActivity = DateTime.UtcNow;
            if (context.Request.Headers["Authorization"] != "Bearer " + key) { await Send(response, 401, new { error = "Clave local no válida." }); return; }
            string path = context.Request.Url.AbsolutePath.Trim('/');
            JsonElement body = default;
            if (context.Request.HttpMethod == "POST")
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement;
            string client = Text(body, "client");
            switch (context.Request.HttpMethod + " " + path)
            {
                case "GET health": await Send(response, 200, new { status = "ok", model = "suplente", clients = leases.Count }); return;
                case "POST heartbeat":
                    if (client.Length == 0) { await Send(response, 400, new { error = "Falta client." }); return; }
                    leases[client] = DateTime.UtcNow; await Send(response, 200, new { ok = true }); return;
                case "POST cancel":
                    if (replies.TryRemove(client, out var pending)) pending.Cancel();
                    await Send(response, 200, new { ok = true }); return;
                case "POST release":
                    leases.TryRemove(client, out _); turns.TryRemove(client, out _);
                    await Send(response, 200, new { ok = true }); return;
                case "POST chat": await Chat(response, client, Text(body, "text"), body.ValueKind == JsonValueKind.Object && body.TryGetProperty("web", out var w) && w.ValueKind == JsonValueKind.True); return;
                default: await Send(response, 404, new { error = "Ruta desconocida: " + path }); return;
            }
        }
        catch (Exception e) { try { await Send(response, 500, new { error = e.Message }); } catch { } }
    }

    static async Task Chat(HttpListenerResponse response, string client, string text, bool web)
    {
        if (client.Length == 0 || string.IsNullOrWhiteSpace(text)) { await Send(response, 400, new { error = "Falta client o text." }); return; }
        leases[client] = DateTime.UtcNow;
        var cancel = new CancellationTokenSource();
        replies[client] = cancel;
        try { await Task.Delay(Math.Min(1500, 150 + 10 * text.Length), cancel.Token); }
        catch (OperationCanceledException) { await Send(response, 200, new { messages = new object[0], sources = new object[0], error = "Respuesta cancelada." }); return; }
        finally { replies.TryRemove(new KeyValuePair<string, CancellationTokenSource>(client, cancel)); }
        int turn = turns.AddOrUpdate(client, 1, (_, n) => n + 1);
        string reply = Answer(text.Trim(), web, turn);
        await Send(response, 200, new
        {
            messages = new[] { new { role = "user", content = text }, new { role = "assistant", content = reply } },
            sources = new object[0],
            error = ""
        });
    }

    static readonly HashSet<string> Common = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "el","la","los","las","un","una","unos","unas","de","del","al","a","en","y","o","que","qué","es","son","por","para","con","sin","se","me","mi","tu","te",
        "lo","le","les","su","sus","como","cómo","cual","cuál","cuanto","cuánto","cuantos","cuántos","hay","muy","más","mas","pero","si","sí","no","ya","este",
        "esta","esto","ese","esa","eso","yo","tú","usted","hola","tal","bien","sobre","cuando","cuándo","donde","dónde","porque","cortana","oculto","puedes","puedo","quiero","busca","investiga","the","and","is","of","to"
    };

    /// <summary>The reply is computed from the question itself: what was asked, its words, its numbers, its kind.</summary>
    static string Answer(string text, bool web, int turn)
    {
        string[] words = Regex.Matches(text, @"[\p{L}\p{N}]+(?:[.,]\d+)?").Select(m => m.Value).ToArray();
        string[] numbers = Regex.Matches(text, @"\d+(?:[.,]\d+)?").Select(m => m.Value).Distinct().ToArray();
        string[] topics = words.Where(x => x.Length > 2 && !Common.Contains(x) && !char.IsDigit(x[0]))
            .GroupBy(x => x.ToLowerInvariant()).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key.Length).Take(3).Select(g => g.First()).ToArray();
        bool question = text.Contains('?') || text.Contains('¿');
        var sb = new StringBuilder();
        sb.Append(question ? "Me preguntas: «" : "Me dices: «").Append(text).Append("».");
        sb.Append(' ').Append(words.Length.ToString(CultureInfo.InvariantCulture)).Append(words.Length == 1 ? " palabra" : " palabras");
        if (topics.Length > 0) sb.Append("; el tema parece ser ").Append(Join(topics));
        if (numbers.Length > 0) sb.Append("; mencionas ").Append(numbers.Length == 1 ? "el número " : "los números ").Append(Join(numbers));
        sb.Append('.');
        if (web) sb.Append(" No puedo consultar la web desde aquí, así que no hay fuentes.");
        if (question) sb.Append(topics.Length > 0 ? " Para responder sobre " + topics[0] + " con certeza haría falta una medición o una prueba en el juego; puedo ayudarte a plantearla." : " ¿Puedes concretar un poco más?");
        sb.Append(" (Suplente local de Cortana, sin modelo; mensaje ").Append(turn.ToString(CultureInfo.InvariantCulture)).Append(" de esta sesión.)");
        return sb.ToString();
    }

    static string Join(string[] items) => items.Length == 1 ? items[0] : string.Join(", ", items.Take(items.Length - 1)) + " y " + items[items.Length - 1];

    static string Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

    static async Task Send(HttpListenerResponse response, int status, object value)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        response.Close();
    }
}
