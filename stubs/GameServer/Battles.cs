// Stand-in for the battle half of Lanratix's game server: matches of solo_start and party_start and the battle
// exchange that DedicatedBattleNetcode speaks (ReadyPacket, InputPacket, SnapshotPacket -> BattleReply), and the
// battle workers that simulate party battles when the server is started with --worker-player.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

sealed class Match
{
    public string Id, Mode, Host, WorkerToken;
    public int Map, Tick = -1;
    public string[] Players;
    public bool Dedicated, Closed, WorkerReady, AnyInput;
    public readonly Dictionary<string, string> Loadouts = new Dictionary<string, string>();
    public readonly HashSet<string> Ready = new HashSet<string>();
    public readonly Dictionary<string, (JsonObject value, int sequence, bool delivered)> Inputs = new Dictionary<string, (JsonObject, int, bool)>();
    public string Snapshot;
    public DateTime Created = DateTime.UtcNow, LastSnapshot, AllReadyAt, FinishAsked;
    public string FinishReason;
    public bool ResultSeen;
    public Process Worker;
    public bool AllReady => Players.All(Ready.Contains);
}

static class Battles
{
    public static string WorkerPlayer, ChatAddress;
    static readonly Dictionary<string, Match> matches = new Dictionary<string, Match>();
    static readonly string[] Edges = { "abilityPressed", "reloadLeft", "reloadRight" };
    static readonly string[] Held = { "fireLeft", "fireRight", "abilityPressed", "reloadLeft", "reloadRight" };
    static int next;
    static readonly Timer sweeper = new Timer(_ => Sweep(), null, 5000, 5000);
    // A worker ends by itself 6 s after the verdict (DedicatedBattleWorker.ResultSeconds); past this it is killed.
    static readonly TimeSpan WorkerGrace = TimeSpan.FromSeconds(10);

    public static Match Create(string mode, int map, string[] players, string host, bool dedicated)
    {
        lock (Social.Gate)
        {
            var match = new Match { Id = $"m{++next}-{Social.NewSecret(4)}", Mode = mode, Map = map, Players = players, Dedicated = dedicated, Host = dedicated ? null : host };
            matches[match.Id] = match;
            Console.WriteLine($"Partida {match.Id}: {mode}, mapa {map}, pilotos {string.Join(", ", players)}" + (dedicated ? ", en trabajador" : ", anfitrión " + host));
            if (dedicated) StartWorker(match);
            return match;
        }
    }

    public static void Close(Match match, string reason)
    {
        lock (Social.Gate)
        {
            if (match == null || match.Closed) return;
            match.Closed = true;
            Console.WriteLine($"Partida {match.Id} cerrada: {reason}");
            try { if (match.Worker != null && !match.Worker.HasExited) match.Worker.Kill(true); } catch (Exception) { }
            Social.MatchClosed(match);
        }
    }

    // The end of a match that its players asked for (party_finish). A worker match ends when its worker ends: it stays
    // open (its guests still get its last states) until the worker has ended by itself, and is closed, killing the
    // worker, only if it has not after WorkerGrace.
    public static void Finish(Match match, string reason)
    {
        lock (Social.Gate)
        {
            if (match == null || match.Closed || match.FinishAsked != default) return;
            bool running;
            try { running = match.Worker != null && !match.Worker.HasExited; } catch (Exception) { running = false; }
            if (!running) { Close(match, reason); return; }
            match.FinishAsked = DateTime.UtcNow; match.FinishReason = reason;
            Console.WriteLine($"Partida {match.Id}: {reason}, esperando a que su trabajador termine");
        }
    }

    static void Sweep()
    {
        lock (Social.Gate)
            foreach (Match match in matches.Values.Where(m => !m.Closed).ToList())
            {
                if (match.FinishAsked != default && DateTime.UtcNow - match.FinishAsked > WorkerGrace)
                    Close(match, $"{match.FinishReason}; el trabajador no terminó en {WorkerGrace.TotalSeconds} s");
                else if (match.Tick >= 0 && DateTime.UtcNow - match.LastSnapshot > TimeSpan.FromSeconds(90)) Close(match, "sin estados durante 90 s");
                else if (match.Tick < 0 && DateTime.UtcNow - match.Created > TimeSpan.FromMinutes(5)) Close(match, "no empezó en 5 minutos");
            }
    }

    static void StartWorker(Match match)
    {
        match.WorkerToken = Social.NewSecret(24);
        string folder = Path.Combine(Path.GetTempPath(), "lanratix-worker-" + match.Id);
        Directory.CreateDirectory(folder);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string arg in new[] { WorkerPlayer, "-batchmode", "-nographics", "-persistent-data-path", folder, "-quit-after", "1800", "-lanratix-battle-worker" })
            start.ArgumentList.Add(arg);
        var roster = new JsonArray(match.Players.Select(code => (JsonNode)new JsonObject
            { ["code"] = code, ["name"] = Social.ByCode.TryGetValue(code, out Pilot p) ? p.Name : code }).ToArray());
        var job = new JsonObject
        {
            ["server"] = ChatAddress, ["token"] = match.WorkerToken,
            ["match"] = new JsonObject { ["id"] = match.Id, ["mode"] = match.Mode, ["map_id"] = match.Map, ["roster"] = roster }
        };
        try
        {
            var worker = Process.Start(start);
            match.Worker = worker;
            var log = new StreamWriter(Path.Combine(folder, "worker.log")) { AutoFlush = true };
            worker.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) log.WriteLine(e.Data); };
            worker.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.WriteLine(e.Data); };
            worker.BeginOutputReadLine(); worker.BeginErrorReadLine();
            worker.StandardInput.WriteLine(job.ToJsonString()); worker.StandardInput.Close();
            worker.EnableRaisingEvents = true;
            worker.Exited += (_, _) => Close(match, "el trabajador terminó (código " + worker.ExitCode + ")");
            Console.WriteLine($"Partida {match.Id}: trabajador iniciado (pid {worker.Id}), registro en {folder}/worker.log");
        }
        catch (Exception e) { Console.WriteLine($"Partida {match.Id}: no se pudo iniciar el trabajador: {e.Message}"); Close(match, "sin trabajador"); }
    }

    public static void StopWorkers()
    {
        lock (Social.Gate) foreach (Match match in matches.Values) try { if (match.Worker != null && !match.Worker.HasExited) match.Worker.Kill(true); } catch (Exception) { }
    }

    public static (int, string) Exchange(string authorization, string body)
    {
        JsonObject packet;
        try { packet = JsonNode.Parse(body) as JsonObject; } catch (Exception) { packet = null; }
        if (packet == null) return (400, "{\"error\":\"JSON no válido\"}");
        lock (Social.Gate)
        {
            string id = packet["match_id"] is JsonValue v && v.TryGetValue(out string s) ? s : null;
            if (id == null || !matches.TryGetValue(id, out Match match) || match.Closed) return (410, "{\"error\":\"La partida se cerró.\"}");
            bool worker = match.WorkerToken != null && authorization == match.WorkerToken;
            string code = worker ? null : Social.FromToken(authorization)?.Code;
            if (!worker && code == null) return (401, "{\"error\":\"Sesión no válida.\"}");
            if (!worker && !match.Players.Contains(code)) return (403, "{\"error\":\"No perteneces a esta partida.\"}");
            bool publisher = match.Dedicated ? worker : code == match.Host;
            if (packet["snapshot"] is JsonObject snapshot && publisher) return (200, Publish(match, packet, snapshot));
            if (packet["input"] is JsonObject input && !worker && !publisher) return (200, Input(match, code, packet, input));
            if (packet.ContainsKey("snapshot") || packet.ContainsKey("input")) return (400, "{\"error\":\"Paquete fuera de lugar.\"}");
            return (200, Ready(match, code, packet));
        }
    }

    static string Ready(Match match, string code, JsonObject packet)
    {
        bool ready = packet["ready"]?.GetValue<bool>() == true;
        if (code == null) { if (ready && !match.WorkerReady) { match.WorkerReady = true; Console.WriteLine($"Partida {match.Id}: trabajador preparado"); } }
        else
        {
            string loadout = packet["loadout"] is JsonValue l && l.TryGetValue(out string text) ? text : null;
            if (!string.IsNullOrEmpty(loadout)) match.Loadouts[code] = loadout;
            if (ready && match.Loadouts.ContainsKey(code) && match.Ready.Add(code) && match.AllReady) match.AllReadyAt = DateTime.UtcNow;
        }
        bool go = match.AllReady && (!match.Dedicated || match.WorkerReady &&
            (code != null || match.AnyInput || DateTime.UtcNow - match.AllReadyAt > TimeSpan.FromSeconds(45)));
        var reply = new JsonObject
        {
            ["dedicated"] = match.Dedicated, ["tick"] = -1, ["starts_in"] = go ? 0f : 1f,
            ["ready"] = new JsonArray(match.Players.Where(match.Ready.Contains).Select(c => (JsonNode)c).ToArray()),
            ["loadouts"] = new JsonArray(match.Players.Where(match.Loadouts.ContainsKey)
                .Select(c => (JsonNode)new JsonObject { ["pilot"] = c, ["profile"] = match.Loadouts[c] }).ToArray())
        };
        return reply.ToJsonString();
    }

    static string Input(Match match, string code, JsonObject packet, JsonObject input)
    {
        int sequence = packet["input_sequence"]?.GetValue<int>() ?? 0;
        if (!match.Inputs.TryGetValue(code, out var old) || sequence > old.sequence)
        {
            input = input.DeepClone().AsObject();
            // Presses that the publisher has not taken yet are kept until it does.
            if (old.value != null && !old.delivered)
                foreach (string flag in Held) if (old.value[flag]?.GetValue<bool>() == true) input[flag] = true;
            match.Inputs[code] = (input, sequence, false);
            match.AnyInput = true;
        }
        return match.Snapshot == null ? $"{{\"dedicated\":{(match.Dedicated ? "true" : "false")},\"tick\":-1}}" :
            $"{{\"dedicated\":{(match.Dedicated ? "true" : "false")},\"tick\":{match.Tick},\"snapshot\":{match.Snapshot}}}";
    }

    static string Publish(Match match, JsonObject packet, JsonObject snapshot)
    {
        int tick = packet["tick"]?.GetValue<int>() ?? 0;
        if (tick > match.Tick)
        {
            match.Tick = tick; match.Snapshot = snapshot.ToJsonString(); match.LastSnapshot = DateTime.UtcNow;
            string result = snapshot["result"] is JsonValue r && r.TryGetValue(out string text) ? text : null;
            if (!string.IsNullOrEmpty(result) && !match.ResultSeen) { match.ResultSeen = true; Console.WriteLine($"Partida {match.Id}: resultado {result}"); }
        }
        var inputs = new JsonArray();
        foreach (string code in match.Inputs.Keys.ToList())
        {
            var (value, sequence, _) = match.Inputs[code];
            inputs.Add(new JsonObject { ["pilot"] = code, ["sequence"] = sequence, ["value"] = value.DeepClone() });
            foreach (string flag in Edges) if (value.ContainsKey(flag)) value[flag] = false;
            match.Inputs[code] = (value, sequence, true);
        }
        return new JsonObject { ["dedicated"] = match.Dedicated, ["tick"] = match.Tick, ["inputs"] = inputs }.ToJsonString();
    }
}
