// Stand-in for Lanratix's chat, social and matchmaking server (not in the first commit), which HangarGeneralChat
// speaks to, and for its battle exchange, which DedicatedBattleNetcode speaks to. Plain HTTP on 127.0.0.1:
//   chat port (--port, default 8765): POST /join (Authorization checked by GoogleSignIn.Verify), /send, /poll with the
//     game's Packet/Reply JSON: chat lines, pilots and cards, friends, parties, solo_start and party_start tickets.
//     Every POST is offered to GoogleSignIn.TryHandle first (the Google sign-in stand-in).
//   battle port (--battle-port, default 8766 = DedicatedBattleNetcode.Port): POST /battle with ReadyPacket, InputPacket
//     or SnapshotPacket; relays snapshots from the host (or the battle worker) to the guests and the guests' inputs
//     back; 410 once the match is closed.
//   --worker-player <Player.dll>: party battles are then simulated by a battle worker that this server starts
//     (the player run with -lanratix-battle-worker; its match is written to its standard input as one JSON line).
//     So are the solo battles of shared-battle test pilots (identity "QA-<name>", the game's -lanratix-qa-pilot).
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

static class Program
{
    static readonly System.Collections.Generic.List<PosixSignalRegistration> signals = new System.Collections.Generic.List<PosixSignalRegistration>();

    static int Main(string[] args)
    {
        int port = Option(args, "--port", 8765), battlePort = Option(args, "--battle-port", 8766);
        int w = Array.IndexOf(args, "--worker-player");
        Battles.WorkerPlayer = w >= 0 && w + 1 < args.Length ? Path.GetFullPath(args[w + 1]) : null;
        Battles.ChatAddress = "http://127.0.0.1:" + port;
        var chat = Listen(port); var battle = Listen(battlePort);
        if (chat == null || battle == null) return 3;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Battles.StopWorkers();
        foreach (var signal in new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT, PosixSignal.SIGHUP })
            signals.Add(PosixSignalRegistration.Create(signal, _ => Battles.StopWorkers()));
        Console.WriteLine($"Servidor de juego (suplente): chat en http://127.0.0.1:{port}/ · combates en http://127.0.0.1:{battlePort}/battle" +
            (Battles.WorkerPlayer != null ? " · partidas de grupo en trabajador: " + Battles.WorkerPlayer : " · partidas de grupo en el anfitrión"));
        var battleLoop = Task.Run(() => Serve(battle, true));
        Serve(chat, false);
        battleLoop.Wait();
        return 0;
    }

    static int Option(string[] args, string name, int fallback)
    {
        int i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int value) ? value : fallback;
    }

    static HttpListener Listen(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add($"http://localhost:{port}/");
        try { listener.Start(); return listener; }
        catch (HttpListenerException e) { Console.Error.WriteLine($"Servidor de juego: no puedo escuchar en el puerto {port}: {e.Message}"); return null; }
    }

    static void Serve(HttpListener listener, bool battle)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { break; }
            _ = Task.Run(() => Handle(context, battle));
        }
    }

    static async Task Handle(HttpListenerContext context, bool battle)
    {
        var response = context.Response;
        int status = 404; string reply = "{\"error\":\"Ruta desconocida\"}";
        try
        {
            string path = context.Request.Url.AbsolutePath, body = "";
            if (context.Request.HttpMethod == "POST")
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
                string authorization = context.Request.Headers["Authorization"];
                if (GoogleSignIn.TryHandle(path, body, out int signInStatus, out string signInReply)) { status = signInStatus; reply = signInReply; }
                else if (battle && path == "/battle") (status, reply) = Battles.Exchange(authorization, body);
                else if (!battle && (path == "/join" || path == "/send" || path == "/poll")) (status, reply) = Social.Handle(path, authorization, body);
            }
        }
        catch (Exception e) { status = 500; reply = "{\"error\":" + System.Text.Json.JsonSerializer.Serialize(e.Message) + "}"; }
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "");
            response.StatusCode = status; response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            response.Close();
        }
        catch (Exception) { }
    }
}
