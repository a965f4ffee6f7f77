using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// General chat and friends (G12), parties and a party battle hosted by the leader's game (G13), a solo battle
// from LUCHAR through the server (G9) and the battle worker (G17), from the player's start in the normal build against
// the game server stand-in.
// G12, G13 and G9 share one run of three players against one server without --worker-player (so that the party
// leader's game hosts the party battle): Ana and Ben (two Google accounts, each signed in with "Continuar con Google")
// chat, become friends, form a party and play its battle; Cy starts a solo battle meanwhile. The players' steps are
// timed -input scripts: "Continuar con Google" is tried every 2 s until 41 s and the jobs' steps begin at 42 s (Job),
// each step after the other player's has had a few seconds; a clicked text that is not on screen yet is tried again.
[Collection("GameServer")]
public class SocialTests
{
    const int Job = 42;
    /// <summary>
    /// Eighteen tries, 2 s apart, from 7 s to 41 s (7 + 2 × 17), just before the job steps start at
    /// 42 s.
    /// </summary>
    static readonly string SignIn = string.Concat(Enumerable.Range(0, 18).Select(i => At(7 + 2 * i, "click Continuar con Google")));
    /// <summary>
    /// Lazy runs Play once, and the three tests that read Shared check the same run.
    /// </summary>
    static readonly Lazy<Pilots> Shared = new Lazy<Pilots>(Pilots.Play);
    /// <summary>
    /// The index is the map number in the server's "mapa N" lines: 1 is Concordia, which the solo
    /// battle expects.
    /// </summary>
    static readonly string[] Maps = { "Marte", "Concordia", "Cantera Brasa", "Mina Espacial", "Astillero Orbital", "Estero del Sol", "Fundición Abandonada" };

    [Fact]
    public void TwoPilotsSeeEachOthersChatLinesAndBecomeFriends()
    {
        Pilots run = Shared.Value;
        string[] ana = Screens(run.Ana), ben = Screens(run.Ben);
        // Each sees the other's line in the general chat, with both pilots connected.
        Assert.True(First(ana, "\"Ben  ·  hola soy Ben\"") >= 0, run.Ana.Output);
        Assert.True(First(ben, "\"Ana  ·  hola soy Ana\"") >= 0, run.Ben.Output);
        Assert.Contains(ana, s => s.Contains("\"Pilotos conectados\"") && s.Contains("\"Ana\"") && s.Contains("\"Ben\""));
        // Ana opens Ben's pilot card (a double click on his name) and sends a friend request; Ben accepts it.
        string code = Regex.Match(run.Server, @"Piloto nuevo (LX-[0-9A-F]+) \(Ben\)").Groups[1].Value;
        int card = First(ana, "\"Código · " + code + "\"");
        Assert.True(code.Length > 0 && card >= 0, run.Server);
        Assert.Contains("\"Victorias y derrotas · 0 V / 0 D\"", ana[card]);
        Assert.Contains("\"Enviar solicitud de amistad\"", ana[card]);
        int request = First(ben, "\"Ana quiere agregarte como amigo.\"");
        Assert.True(request >= 0 && ben[request].Contains("\"SOLICITUD PENDIENTE\""), run.Ben.Output);
        // Friends: Ana's "Jugar con amigos" lists Ben as an online friend to invite, which only friends are.
        Assert.Contains(ana, s => s.Contains("\"JUGAR CON AMIGOS\"") && s.Contains("\"Ben\"") && s.Contains("\"Invitar\""));
    }

    [Fact]
    public void APartyFormsAndItsLeadersGameHostsTheBattleThatTheGuestsInputsMoveIn()
    {
        Pilots run = Shared.Value;
        string[] ana = Screens(run.Ana), ben = Screens(run.Ben);
        // Invite and accept: Ben gets Ana's party invitation; both see the party (its chat) with Ana as the leader.
        Assert.True(First(ben, "\"Ana te invita · ") >= 0 && First(ben, "\"INVITACIÓN A GRUPO\"") >= 0, run.Ben.Output);
        foreach (string[] screens in new[] { ana, ben })
            Assert.Contains(screens, s => s.Contains("\"CHAT DEL GRUPO\"") && s.Contains("\"Ana · Líder\"") && s.Contains("\"Ben\""));
        Assert.True(First(ana, "\"Ben · listo\"") >= 0, "party chat line not seen by Ana\n" + run.Ana.Output);
        // The party battle: a match of both pilots on the leader's map (the first of Captura de Balizas unless a "›"
        // went twice), hosted by the leader, Ana; both games load that map.
        string anaCode = Regex.Match(run.Server, @"Piloto nuevo (LX-[0-9A-F]+) \(Ana\)").Groups[1].Value;
        string benCode = Regex.Match(run.Server, @"Piloto nuevo (LX-[0-9A-F]+) \(Ben\)").Groups[1].Value;
        // Ana's code in both the pilot list and the host field proves the leader's game hosts the
        // battle.
        Match match = Regex.Match(run.Server, $@"Partida m\d+-[0-9a-f]+: beacons, mapa (\d+), pilotos {anaCode}, {benCode}, anfitrión {anaCode}");
        Assert.True(anaCode.Length > 0 && match.Success, run.Server);
        string map = Maps[int.Parse(match.Groups[1].Value)];
        Assert.True(First(ana, "\"Mapa elegido · " + map + "\"") >= 0, run.Ana.Output);
        foreach (string[] screens in new[] { ana, ben })
            Assert.True(First(screens, "\"PREPARANDO PARTIDA\"") >= 0 && First(screens, "\"COMBATE EN " + map.ToUpperInvariant() + "\"") >= 0, run.Server);
        // The host deploys the guest's mech from the guest's inputs, and the guest's game takes its state from the
        // host's snapshots.
        Assert.True(run.Ana.Logged("Partida de grupo: desplegado Ben con DEPREDADOR"), run.Ana.Output);
        Assert.True(run.Ben.Logged("Partida de grupo: despliegue inicial confirmado por el anfitrión · DEPREDADOR"), run.Ben.Output);
        // W pressed on the guest (2 s at a time) moves its mech on the host (its positions in the host's snapshots, one
        // line a second); with W up it stands.
        var states = Regex.Matches(run.Ben.Output, @"\[MOVIMIENTO\] tick=(\d+) posición=\(([-\d.]+), ([-\d.]+), ([-\d.]+)\) desplazamiento=([\d.]+)m HP=(\d+)")
            .Select(m => (tick: int.Parse(m.Groups[1].Value), position: new Vector3(F(m.Groups[2]), F(m.Groups[3]), F(m.Groups[4])),
                moved: F(m.Groups[5]), hp: int.Parse(m.Groups[6].Value)))
            .Where(s => s.hp > 0).ToList();
        Assert.True(states.Count >= 8 && states.Last().tick > states.First().tick, run.Ben.Output);
        // The largest distance from the first position counts, so a mech that later turns or comes
        // back still passes.
        float travelled = states.Max(s => Vector3.Distance(s.position, states[0].position));
        Assert.True(travelled > 5f, $"guest travelled {travelled} m\n{run.Ben.Output}");
        int moving = states.FindIndex(s => s.moved > 0.5f);
        // A state with no movement after the first moving one shows the mech stands once W is up.
        Assert.True(moving >= 0 && states.Skip(moving).Any(s => s.moved == 0f), run.Ben.Output);
        Assert.True(run.Ana.ExitCode == 0 && run.Ben.ExitCode == 0, run.Ana.Output + run.Ben.Output);
    }

    [Fact]
    public void LucharStartsASoloBattleOnTheChosenMapThroughTheServersTicket()
    {
        Pilots run = Shared.Value;
        string[] cy = Screens(run.Cy);
        string code = Regex.Match(run.Server, @"Piloto nuevo (LX-[0-9A-F]+) \(Cy\)").Groups[1].Value;
        // LUCHAR → Captura de balizas → Concordia → solo_start: the server makes a one-pilot match on map 1 that Cy's
        // own game hosts, and the game waits for its ticket ("PREPARANDO PARTIDA") and the battle exchange's start.
        Assert.True(code.Length > 0, run.Server);
        // Map 1 is Concordia, and Cy is the only pilot and also the host.
        Assert.Matches($@"Partida m\d+-[0-9a-f]+: beacons, mapa 1, pilotos {code}, anfitrión {code}", run.Server);
        int choice = First(cy, "\"LUCHAR · SELECCIONAR MAPA\""), ticket = First(cy, "\"PREPARANDO PARTIDA\"");
        int intro = First(cy, "\"COMBATE EN CONCORDIA\""), go = First(cy, "\"GO!!\"");
        // The screens must come in this order: map choice, ticket wait, intro, then the start.
        Assert.True(choice >= 0 && ticket > choice && intro > ticket && go > intro, $"{choice} {ticket} {intro} {go}\n{run.Cy.Output}");
        Assert.Contains("\"DEPREDADOR\"", cy[go]);
        Assert.True(run.Cy.ExitCode == 0, run.Cy.Output);
    }

    // G17: a party's battle on a server started with --worker-player is simulated by the battle worker it starts (the
    // game with -lanratix-battle-worker). The two party members are clients of this test speaking the game's battle
    // exchange (ready with a starter hangar, then inputs); the worker's snapshots reach both. A match lasts 420 s:
    // the test follows it from the worker's start through its first snapshots and the leader's party_finish, not to its
    // result.
    [Fact]
    public void TheBattleWorkerSimulatesAPartyMatchAndItsSnapshotsReachTheClients()
    {
        // A server from another run holding the port would answer this test's battle requests.
        WaitForBattlePort();
        var starter = new HangarProfile();
        starter.Normalize();
        string hangar = JsonUtility.ToJson(starter);
        using var server = new GameServerProcess();
        Assert.True(server.Running, server.Output);
        using var uno = new Client(server.Address, "Uno");
        using var dos = new Client(server.Address, "Dos");
        // The friendship is made before the party invitation, in the same order as the players'
        // run.
        uno.Poll("invite", dos.Code); dos.Poll("accept", uno.Code);
        uno.Poll("party_invite", dos.Code); dos.Poll("party_accept", uno.Code);
        // Map 0 is the "mapa 0" expected in the server and worker lines below.
        uno.Poll("party_mode", "beacons"); uno.Poll("party_map", null, 0);
        string match = uno.Poll("party_start")["party_match"]?["id"]?.GetValue<string>();
        Assert.True(match != null, server.Output);
        string log = Path.Combine(Path.GetTempPath(), "lanratix-worker-" + match, "worker.log");
        string Diagnostics() => server.Output + "\n" + (File.Exists(log) ? File.ReadAllText(log) : "(no worker log)");

        // Both get ready with their loadout until the server says the worker's battle starts.
        var deadline = DateTime.UtcNow.AddSeconds(120);
        var started = new HashSet<Client>();
        while (started.Count < 2)
        {
            foreach (Client client in new[] { uno, dos }.Where(c => !started.Contains(c)))
                if (client.Battle(new JsonObject { ["match_id"] = match, ["ready"] = true, ["loadout"] = hangar })?["starts_in"]?.GetValue<float>() <= 0.25f)
                    started.Add(client);
            Assert.True(DateTime.UtcNow < deadline, "the worker's battle did not start\n" + Diagnostics());
            Thread.Sleep(250);
        }
        // Then their inputs: Uno walks forward, Dos stands. Each reply carries the worker's latest snapshot.
        var ticks = new Dictionary<string, SortedSet<int>> { [uno.Code] = new SortedSet<int>(), [dos.Code] = new SortedSet<int>() };
        var first = new Dictionary<string, Vector3>();
        var last = new Dictionary<string, Vector3>();
        float firstClock = -1, lastClock = -1;
        deadline = DateTime.UtcNow.AddSeconds(90);
        // Both clients send the same, rising input sequence in each round.
        for (int sequence = 1; ; sequence++)
        {
            foreach (Client client in new[] { uno, dos })
            {
                var input = new JsonObject
                {
                    ["movement"] = new JsonObject { ["x"] = 0, ["y"] = client == uno ? 1 : 0 },
                    ["aim"] = new JsonObject { ["x"] = 0, ["y"] = 0, ["z"] = -1 }, ["initialSlot"] = 8
                };
                JsonObject reply = client.Battle(new JsonObject { ["match_id"] = match, ["input_sequence"] = sequence, ["input"] = input });
                // A failed request or a reply without a snapshot is skipped; the deadline catches
                // a worker that never sends snapshots.
                if (reply?["snapshot"] is not JsonObject snapshot) continue;
                Assert.True(reply["dedicated"]?.GetValue<bool>() == true, reply.ToJsonString());
                ticks[client.Code].Add(reply["tick"].GetValue<int>());
                float clock = snapshot["clock"].GetValue<float>();
                if (firstClock < 0) firstClock = clock;
                lastClock = clock;
                foreach (JsonNode mech in snapshot["mechs"]?.AsArray() ?? new JsonArray())
                {
                    string pilot = mech?["pilot"]?.GetValue<string>();
                    // A mech whose pilot is not one of these clients, whose slot is missing or
                    // negative, or whose HP is 0 or less is skipped.
                    if (pilot == null || !ticks.ContainsKey(pilot) || mech["slot"]?.GetValue<int>() is not >= 0 || mech["hp"]?.GetValue<int>() <= 0) continue;
                    JsonNode p = mech["position"];
                    var position = new Vector3(p["x"].GetValue<float>(), p["y"].GetValue<float>(), p["z"].GetValue<float>());
                    if (!first.ContainsKey(pilot)) first[pilot] = position;
                    last[pilot] = position;
                }
            }
            // The loop stops once each client has seen 20 distinct ticks, both mechs have a
            // position, and Uno has moved more than 3 m.
            if (ticks.Values.All(t => t.Count >= 20) && last.Count == 2 && Vector3.Distance(first[uno.Code], last[uno.Code]) > 3f) break;
            Assert.True(DateTime.UtcNow < deadline,
                $"snapshots {ticks[uno.Code].Count}/{ticks[dos.Code].Count}, mechs {last.Count}\n" + Diagnostics());
            Thread.Sleep(100);
        }
        // The snapshot clock counts down, so the first clock read must be higher than the last
        // one.
        Assert.True(firstClock > lastClock && lastClock > 0, $"{firstClock} {lastClock}");
        Assert.True(Vector3.Distance(first[dos.Code], last[dos.Code]) < 1f, $"Dos moved without input\n{Diagnostics()}");
        // The server started the worker; the worker read its match, prepared it, started it and deployed both pilots.
        string output = Diagnostics();
        Assert.Contains($"Partida {match}: beacons, mapa 0, pilotos {uno.Code}, {dos.Code}, en trabajador", output);
        Assert.Contains($"Partida {match}: trabajador iniciado", output);
        Assert.Contains($"Partida {match}: trabajador preparado", output);
        foreach (string line in new[] { $"[SERVIDOR] Partida {match} · mapa 0 · 2 pilotos", "[SERVIDOR] Partida preparada",
            "[SERVIDOR] Partida iniciada: simulando", "[SERVIDOR] Desplegado Uno con DEPREDADOR", "[SERVIDOR] Desplegado Dos con DEPREDADOR" })
            Assert.Contains(line, output);
        // Uno, the leader, goes back to the hangar (party_finish) before the verdict: a worker match ends when its worker
        // ends, so the match stays open (Dos still exchanges with it); the worker, mid-battle, does not end by itself, so
        // the server closes the match and kills it once its bounded wait is over.
        uno.Poll("party_finish");
        var open = new JsonObject { ["match_id"] = match };
        // A reply to a packet holding only match_id shows the match is still open after
        // party_finish.
        Assert.True(dos.Battle(open) != null, "the match closed at party_finish\n" + Diagnostics());
        string closed = $"Partida {match} cerrada: fin de la partida de grupo; el trabajador no terminó en 10 s";
        // Thirty seconds leaves time for the server's 10 s wait for the worker before it closes
        // the match.
        deadline = DateTime.UtcNow.AddSeconds(30);
        while (!server.Output.Contains(closed) && DateTime.UtcNow < deadline) Thread.Sleep(250);
        // Once the match is closed, the battle exchange no longer answers for it.
        Assert.True(server.Output.Contains(closed) && dos.Battle(open) == null, Diagnostics());
    }

    // The shared run of G12, G13 and G9.
    sealed class Pilots
    {
        public PlayerRun Ana, Ben, Cy;
        public string Server;

        public static Pilots Play()
        {
            // Ana: chat line, Ben's card and a friend request, then the party: invite, mode, map, battle (host).
            string ana = Script(SignIn, At(Job, "click Chat general"), At(Job + 1.5, "click Chat general"),
                Mouse(Job + 3, 300, 950), At(Job + 3.5, "text hola soy Ana"), At(Job + 4.5, "click Enviar"),
                Each(Job + 8, 4, 4, t => At(t, "click Ben") + At(t, "click Ben") + At(t + 1.5, "click Enviar solicitud de amistad")),
                At(Job + 23, "click Jugar con amigos"), At(Job + 24, "click Jugar con amigos"), Each(Job + 25, 2, 6, t => At(t, "click Invitar")),
                At(Job + 38, "click Captura de Balizas"), At(Job + 39, "click Captura de Balizas"),
                Each(Job + 41, 3, 3, t => At(t, "click ›") + At(t + 1.5, "click Entrar a partida") + At(t + 2.5, "click Entrar a partida")),
                Each(Job + 46, 2, 10, t => At(t, "click Saltar presentación")));
            // Ben: chat line, accepts the friend request and the party invitation, a party chat line, W in the battle.
            string ben = Script(SignIn, At(Job, "click Chat general"), At(Job + 1.5, "click Chat general"),
                Mouse(Job + 5, 300, 950), At(Job + 5.5, "text hola soy Ben"), At(Job + 6.5, "click Enviar"),
                Each(Job + 9, 2, 15, t => At(t, "click Aceptar")),
                Mouse(Job + 38, 800, 660), At(Job + 38.5, "text listo"), At(Job + 39.5, "click Enviar"),
                Each(Job + 46, 2, 10, t => At(t, "click Saltar presentación")), Each(Job + 56, 6, 6, t => At(t, "key down W") + At(t + 2, "key up W")));
            // Cy: LUCHAR → Captura de balizas → Concordia → Jugar (again 12 s later for a slow start: by then LUCHAR's
            // place is the intro's "Saltar presentación" or nothing).
            string cy = Script(SignIn, Each(Job, 12, 2, t => Mouse(t, 1725, 985) + At(t + 2, "click Captura de balizas") +
                At(t + 4, "click Concordia") + At(t + 6, "click Jugar · Concordia")), Each(Job + 8, 2, 12, t => At(t, "click Saltar presentación")));
            WaitForBattlePort();
            // Without a worker, the party leader's game hosts the party battle, as G13 expects.
            using var server = new GameServerProcess(worker: false);
            Assert.True(server.Running, server.Output);
            Task<PlayerRun> Start(string name, string input, float quitAfter) => Task.Run(() =>
            {
                string folder = Directory.CreateTempSubdirectory("lanratix-social-" + name + "-").FullName;
                // Each player's game remembers its own Google account and pilot name from an earlier session.
                PlayerRun.SetPref(folder, "Lanratix.Google.Account", name.ToLowerInvariant() + "@lanratix.local");
                PlayerRun.SetPref(folder, "Lanratix.PilotName", name);
                PlayerRun run = PlayerRun.Run(new PlayerRun.Options { DataPath = folder, ChatServer = server.Address, QuitAfter = quitAfter, Input = input });
                // Each player's output is also written to its own folder, so a failed run can be
                // read afterwards.
                File.WriteAllText(Path.Combine(folder, "output.txt"), run.Output);
                return run;
            });
            // Cy quits at 90 s (Job + 48); Ana and Ben run until Job + 94 for the party battle.
            Task<PlayerRun> a = Start("Ana", ana, Job + 94), b = Start("Ben", ben, Job + 94), c = Start("Cy", cy, Job + 48);
            Task.WaitAll(a, b, c);
            return new Pilots { Ana = a.Result, Ben = b.Result, Cy = c.Result, Server = server.Output };
        }
    }

    // A party member of G17: signs in with the sign-in stand-in, joins the chat server and speaks its /poll and the
    // battle exchange (port 8766) as the game does.
    sealed class Client : IDisposable
    {
        /// <summary>
        /// A request that hangs ends after 8 s; Battle turns that timeout into null.
        /// </summary>
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        readonly string address, name, token;
        public readonly string Code;

        public Client(string address, string name)
        {
            this.address = address; this.name = name;
            // The sign-in's authorization is used only to join; later requests carry the token
            // returned by the join.
            string authorization = Post(address + "/google/signin", null, new JsonObject { ["login_hint"] = name.ToLowerInvariant() + "@worker.lanratix" })["authorization"].GetValue<string>();
            JsonObject joined = Post(address + "/join", authorization, new JsonObject { ["name"] = name, ["identity"] = name, ["profile"] = new JsonObject() });
            token = joined["token"].GetValue<string>(); Code = joined["code"].GetValue<string>();
        }

        /// <summary>
        /// A map of -1 is sent unless a map is given, as with party_map.
        /// </summary>
        public JsonObject Poll(string action, string target = null, int map = -1) =>
            Post(address + "/poll", token, new JsonObject { ["name"] = name, ["action"] = action, ["target"] = target, ["map_id"] = map });

        public JsonObject Battle(JsonObject packet)
        {
            // Battle requests go to the fixed port on loopback, not to the chat server's address.
            try { return Post("http://127.0.0.1:" + DedicatedBattleNetcode.Port + "/battle", token, packet); }
            catch (HttpRequestException) { return null; }
            catch (TaskCanceledException) { return null; }
        }

        JsonObject Post(string url, string authorization, JsonObject body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
            if (authorization != null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
            using HttpResponseMessage response = http.Send(request);
            string text = response.Content.ReadAsStringAsync().Result;
            // A non-success status throws with the response body, and Battle turns that into null
            // as well.
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{url}: HTTP {(int)response.StatusCode} {text}");
            return JsonNode.Parse(text).AsObject();
        }

        public void Dispose() => http.Dispose();
    }

    // The battle exchange's port is fixed: a server left by another run would take this test's battles.
    static void WaitForBattlePort()
    {
        // Up to 600 tries 500 ms apart, about 300 s; after that the loop ends without throwing.
        for (int i = 0; i < 600; i++)
        {
            try
            {
                var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, DedicatedBattleNetcode.Port);
                // Binding and releasing the port at once only checks that it is free.
                listener.Start(); listener.Stop();
                return;
            }
            catch (System.Net.Sockets.SocketException) { Thread.Sleep(500); }
        }
    }

    static float F(Group g) => float.Parse(g.Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// The move, press and release share one time, and Script keeps them in this order.
    /// </summary>
    static string Mouse(double t, int x, int y) => At(t, $"mouse move {x} {y}") + At(t, "mouse down 0") + At(t, "mouse up 0");

    // count actions from first on, every step seconds.
    static string Each(double first, double step, int count, Func<double, string> action) =>
        string.Concat(Enumerable.Range(0, count).Select(i => action(first + step * i)));

    // The script's lines in time order (the order the player runs them in).
    static string Script(params string[] parts) =>
        string.Concat(string.Concat(parts).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select((line, i) => (line, i))
            .OrderBy(l => double.Parse(l.line.Substring(0, l.line.IndexOf(' ')), CultureInfo.InvariantCulture)).ThenBy(l => l.i).Select(l => l.line + "\n"));

    /// <summary>
    /// The invariant culture keeps the decimal point: Job + 1.5 is written as "43.5".
    /// </summary>
    static string At(double t, string action) => FormattableString.Invariant($"{t} {action}\n");

    /// <summary>
    /// Empty entries are dropped, so the text before the first "--- t=" is not counted as a screen.
    /// </summary>
    static string[] Screens(PlayerRun run) => run.Screens.Split("--- t=", StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The index is -1 when no screen holds the text, which is what the tests' "&gt;= 0" checks
    /// rely on.
    /// </summary>
    static int First(string[] screens, string text) => Array.FindIndex(screens, s => s.Contains(text, StringComparison.Ordinal));
}
