// Stand-in for the social half of Lanratix's game server: pilots, cards, general chat, friends, parties and the
// tickets of solo_start and party_start, in the JSON shapes of HangarGeneralChat's Packet and Reply.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

sealed class Pilot
{
    public string Account, Identity, Code, Name = "";
    public JsonObject Card = new JsonObject();
    public DateTime Seen;
    public readonly HashSet<string> Friends = new HashSet<string>();
    public readonly List<string> FriendInvites = new List<string>();
    public readonly Dictionary<string, DateTime> PartyInvites = new Dictionary<string, DateTime>();
    public readonly Queue<DateTime> Sends = new Queue<DateTime>();
    public Party Party;
    public Match Solo;
    public bool Online => DateTime.UtcNow - Seen < TimeSpan.FromSeconds(20);
}

sealed class Party
{
    public string Leader, Mode;
    public int Map = -1, NextLine;
    public readonly List<string> Members = new List<string>();
    public readonly List<(int id, string name, string text)> Messages = new List<(int, string, string)>();
    public Match Match;
}

static class Social
{
    public static readonly object Gate = new object();
    static readonly Dictionary<string, Pilot> byAccount = new Dictionary<string, Pilot>();
    public static readonly Dictionary<string, Pilot> ByCode = new Dictionary<string, Pilot>();
    static readonly Dictionary<string, Pilot> byToken = new Dictionary<string, Pilot>();
    static readonly List<(int id, string name, string text)> lines = new List<(int, string, string)>();
    static int nextLine;
    static readonly string[] MapNames = { "Marte", "Concordia", "Cantera Brasa", "Mina Espacial", "Astillero Orbital", "Estero del Sol",
        "Fundición Abandonada", "Mesas del Viento", "Terminal de Carga", "Pueblo en Terrazas", "Observatorio del Eclipse", "Jardín de Vapor" };

    public static Pilot FromToken(string token)
    {
        lock (Gate) return token != null && byToken.TryGetValue(token, out Pilot pilot) ? pilot : null;
    }

    public static string NewSecret(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public static (int, string) Handle(string path, string authorization, string body)
    {
        JsonObject packet;
        try { packet = JsonNode.Parse(body) as JsonObject; } catch (Exception) { packet = null; }
        if (packet == null) return (400, "{\"error\":\"JSON no válido\"}");
        lock (Gate)
        {
            Pilot pilot;
            string token = null;
            if (path == "/join")
            {
                if (!GoogleSignIn.Verify(authorization, out string account) || string.IsNullOrEmpty(account))
                    return (401, "{\"error\":\"Inicia sesión con Google.\"}");
                string name = Text(packet, "name").Trim();
                if (name.Length == 0) return (400, "{\"error\":\"Falta el nombre de piloto.\"}");
                if (!byAccount.TryGetValue(account, out pilot))
                {
                    string code;
                    do code = "LX-" + NewSecret(3).ToUpperInvariant(); while (ByCode.ContainsKey(code));
                    pilot = new Pilot { Account = account, Code = code };
                    byAccount[account] = pilot; ByCode[code] = pilot;
                    Console.WriteLine($"Piloto nuevo {code} ({name})");
                }
                pilot.Identity = Text(packet, "identity");
                if (pilot.Solo != null) { Battles.Close(pilot.Solo, "nueva sesión"); pilot.Solo = null; }
                token = NewSecret(24); byToken[token] = pilot;
            }
            else if ((pilot = authorization != null && byToken.TryGetValue(authorization, out Pilot known) ? known : null) == null)
                return (401, "{\"error\":\"Sesión no válida.\"}");
            string solo_error = null;
            pilot.Seen = DateTime.UtcNow;
            string newName = Text(packet, "name").Trim();
            if (newName.Length > 0) pilot.Name = newName.Length > 32 ? newName.Substring(0, 32) : newName;
            if (packet["profile"] is JsonObject card) pilot.Card = card.DeepClone().AsObject();
            if (path == "/send")
            {
                string text = Text(packet, "text").Trim();
                while (pilot.Sends.Count > 0 && DateTime.UtcNow - pilot.Sends.Peek() > TimeSpan.FromSeconds(5)) pilot.Sends.Dequeue();
                if (pilot.Sends.Count >= 4) return (429, "{\"error\":\"Demasiados mensajes.\"}");
                if (text.Length > 0)
                {
                    pilot.Sends.Enqueue(DateTime.UtcNow);
                    lines.Add((++nextLine, pilot.Name, text.Length > 280 ? text.Substring(0, 280) : text));
                    if (lines.Count > 100) lines.RemoveAt(0);
                }
            }
            if (path != "/join") solo_error = Act(pilot, Text(packet, "action"), Text(packet, "target"), packet["map_id"]?.GetValue<int>() ?? -1);
            JsonObject reply = Feed(pilot);
            if (token != null) { reply["token"] = token; }
            if (solo_error != null) reply["solo_error"] = solo_error;
            return (200, reply.ToJsonString());
        }
    }

    static string Text(JsonObject packet, string name) => packet[name] is JsonValue value && value.TryGetValue(out string text) ? text ?? "" : "";

    static Pilot Known(string code) => code != null && ByCode.TryGetValue(code, out Pilot pilot) ? pilot : null;

    static bool InRange(string mode, int map) => mode == "beacons" ? map >= 0 && map <= 6 : mode == "elimination" && map >= 7 && map <= 11;

    // Returns the reason a solo battle was refused, if it was.
    static string Act(Pilot pilot, string action, string target, int map)
    {
        Pilot other = Known(target);
        Party party = pilot.Party;
        bool leader = party != null && party.Leader == pilot.Code;
        switch (action)
        {
            case "solo_start":
                if (party != null && party.Members.Count > 1) return "Estás en un grupo: el líder inicia la partida.";
                if (map < 0 || map >= MapNames.Length) return "Mapa desconocido.";
                // A shared-battle test pilot (the game's -lanratix-qa-pilot, identity "QA-<name>") plays its solo battle
                // as a guest of the battle worker, where its QA options act; every other solo battle is hosted by its game.
                bool worker = Battles.WorkerPlayer != null && pilot.Identity != null && pilot.Identity.StartsWith("QA-");
                if (pilot.Solo == null || pilot.Solo.Closed)
                    pilot.Solo = Battles.Create(map <= 6 ? "beacons" : "elimination", map, new[] { pilot.Code }, pilot.Code, worker);
                return null;
            case "invite":
                if (other == null || other == pilot || pilot.Friends.Contains(other.Code)) return null;
                if (other.FriendInvites.Contains(pilot.Code)) return null;
                if (pilot.FriendInvites.Remove(other.Code)) { Befriend(pilot, other); return null; }
                other.FriendInvites.Add(pilot.Code);
                return null;
            case "accept":
                if (other != null && pilot.FriendInvites.Remove(other.Code)) Befriend(pilot, other);
                return null;
            case "reject":
                pilot.FriendInvites.Remove(target);
                return null;
            case "party_invite":
                if (other == null || !pilot.Friends.Contains(other.Code) || !other.Online) return null;
                if (party == null) party = Found(pilot);
                else if (!leader || party.Members.Count >= 5 || party.Members.Contains(other.Code)) return null;
                other.PartyInvites[pilot.Code] = DateTime.UtcNow.AddSeconds(30);
                return null;
            case "party_accept":
                if (other?.Party == null || !pilot.PartyInvites.Remove(other.Code, out DateTime until) || until < DateTime.UtcNow) return null;
                if (other.Party.Members.Count >= 5 || other.Party.Match != null && !other.Party.Match.Closed) return null;
                if (party != other.Party) { Leave(pilot); other.Party.Members.Add(pilot.Code); pilot.Party = other.Party; }
                return null;
            case "party_reject":
                pilot.PartyInvites.Remove(target);
                return null;
            case "party_leave":
                Leave(pilot);
                return null;
            case "party_mode":
                if (target != "beacons" && target != "elimination") return null;
                if (party == null) { party = Found(pilot); leader = true; }
                if (!leader) return null;
                party.Mode = target;
                if (!InRange(party.Mode, party.Map)) party.Map = -1;
                return null;
            case "party_map":
                if (leader && InRange(party.Mode, map)) party.Map = map;
                return null;
            case "party_start":
                if (!leader || party.Members.Count < 2 || !InRange(party.Mode, party.Map) || party.Match != null && !party.Match.Closed) return null;
                party.Match = Battles.Create(party.Mode, party.Map, party.Members.ToArray(), pilot.Code, Battles.WorkerPlayer != null);
                return null;
            case "party_message":
                if (party == null || string.IsNullOrWhiteSpace(target)) return null;
                party.Messages.Add((++party.NextLine, pilot.Name, target.Length > 280 ? target.Substring(0, 280) : target));
                if (party.Messages.Count > 60) party.Messages.RemoveAt(0);
                return null;
            case "party_finish":
                // A match on a worker stays the party's (or the pilot's) until its worker has ended (Battles.Finish).
                if (party?.Match != null && (leader || party.Match.Closed))
                {
                    Battles.Finish(party.Match, "fin de la partida de grupo");
                    if (party.Match is { Closed: true }) party.Match = null;
                }
                if (pilot.Solo != null)
                {
                    Battles.Finish(pilot.Solo, "fin de la partida individual");
                    if (pilot.Solo is { Closed: true }) pilot.Solo = null;
                }
                return null;
        }
        return null;
    }

    static void Befriend(Pilot a, Pilot b)
    {
        a.Friends.Add(b.Code); b.Friends.Add(a.Code);
        b.FriendInvites.Remove(a.Code);
    }

    static Party Found(Pilot pilot)
    {
        var party = new Party { Leader = pilot.Code };
        party.Members.Add(pilot.Code); pilot.Party = party;
        return party;
    }

    static void Leave(Pilot pilot)
    {
        Party party = pilot.Party;
        if (party == null) return;
        party.Members.Remove(pilot.Code); pilot.Party = null;
        if (party.Leader == pilot.Code && party.Members.Count > 0) party.Leader = party.Members[0];
    }

    public static void MatchClosed(Match match)
    {
        lock (Gate)
            foreach (Pilot pilot in ByCode.Values)
            {
                if (pilot.Party?.Match == match) pilot.Party.Match = null;
                if (pilot.Solo == match) pilot.Solo = null;
            }
    }

    static JsonObject CardOf(Pilot pilot)
    {
        var card = new JsonObject { ["name"] = pilot.Name, ["code"] = pilot.Code };
        foreach (string field in new[] { "avatar", "experience", "used", "mech", "weapon", "record" })
            card[field] = pilot.Card[field]?.DeepClone();
        return card;
    }

    static JsonArray Strings(IEnumerable<string> values) => new JsonArray(values.Select(v => (JsonNode)v).ToArray());

    static JsonArray Lines(IEnumerable<(int id, string name, string text)> values) =>
        new JsonArray(values.Select(l => (JsonNode)new JsonObject { ["id"] = l.id, ["name"] = l.name, ["text"] = l.text }).ToArray());

    static JsonObject Feed(Pilot pilot)
    {
        var online = ByCode.Values.Where(p => p.Online && p.Name.Length > 0).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        foreach (var expired in pilot.PartyInvites.Where(i => i.Value < DateTime.UtcNow).Select(i => i.Key).ToList()) pilot.PartyInvites.Remove(expired);
        Party party = pilot.Party;
        Match match = party?.Match ?? pilot.Solo;
        if (match != null && match.Closed) match = null;
        var reply = new JsonObject
        {
            ["code"] = pilot.Code,
            ["pilots"] = Strings(online.Select(p => p.Name)),
            ["cards"] = new JsonArray(online.Select(p => (JsonNode)CardOf(p)).ToArray()),
            ["messages"] = Lines(lines.Skip(Math.Max(0, lines.Count - 60))),
            ["online_friends"] = Strings(pilot.Friends.Where(c => Known(c)?.Online == true)),
            ["invites"] = new JsonArray(pilot.FriendInvites.Select(Known).Where(p => p != null).Select(p => (JsonNode)CardOf(p)).ToArray()),
            ["party_members"] = Strings(party?.Members ?? new List<string>()),
            // Without a party the pilot leads itself: its solo battle is simulated by its own game (host).
            ["party_leader"] = party?.Leader ?? pilot.Code,
            ["party_mode"] = party?.Mode,
            ["party_map"] = party?.Map ?? -1,
            ["party_messages"] = Lines(party?.Messages ?? new List<(int, string, string)>()),
            ["party_invites"] = new JsonArray(pilot.PartyInvites.Where(i => Known(i.Key)?.Party != null).Select(i => (JsonNode)new JsonObject
                { ["code"] = i.Key, ["seconds"] = (int)Math.Ceiling((i.Value - DateTime.UtcNow).TotalSeconds) }).ToArray()),
        };
        if (match != null)
            reply["party_match"] = new JsonObject
            {
                ["id"] = match.Id, ["mode"] = match.Mode, ["map_id"] = match.Map, ["team"] = 0, ["players"] = Strings(match.Players)
            };
        return reply;
    }
}
