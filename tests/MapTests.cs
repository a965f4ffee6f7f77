using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// G9 (a battle on each map of TemporaryMapSelection) and G16 (the desert workshop), from the player's start.
[Collection("GameServer")]
public class MapTests
{
    [Fact]
    public void ABattleStartsOnEachMapWithItsBeaconsAndTheMatchClockRunning()
    {
        // One map the player's way: sign in, LUCHAR, "Captura de balizas", the Cantera Brasa card, "Jugar · Cantera Brasa",
        // the battle through the game server; the intro skipped, the mech chosen by the 10 s countdown.
        string folder = Directory.CreateTempSubdirectory("lanratix-g9-").FullName;
        PlayerRun run;
        // The server lives only for the run and is disposed once the player has exited.
        using (GameServerProcess server = SignedInRun.Server())
            run = PlayerRun.Run(new PlayerRun.Options
            {
                DataPath = Path.Combine(folder, "data"), ChatServer = server.Address, QuitAfter = 62,
                Input = SignedInRun.SignIn + "24 mouse move 1725 985\n24.2 mouse down 0\n24.3 mouse up 0\n26 click Captura de balizas\n" +
                        "28 click Cantera Brasa\n30 click Jugar · Cantera Brasa\n34 click Saltar presentación\n37 click Saltar presentación\n",
            });
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Contains("CANTERA BRASA", run.Screens);
        // The blue score label shows "n/3", which matches the three beacons Beacons gives Cantera
        // Brasa.
        Assert.Matches("\"AZUL \\d+ · \\d+/3\"", run.Screens);
        // Reads every "M:SS" clock label as seconds. For example, "6:59" becomes 419.
        int[] clock = Regex.Matches(run.Screens, "Label \\[[^\\]]*\\] \"(\\d):(\\d\\d)\"")
            .Select(m => int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value)).ToArray();
        // Consecutive screens often show the same second, so repeats are collapsed to one reading
        // per tick.
        int[] ticks = clock.Where((s, i) => i == 0 || s != clock[i - 1]).ToArray();
        // At least three ticks are needed. The first is at most 420 s (7:00), and each later one
        // is strictly lower, so the clock counts down.
        Assert.True(ticks.Length >= 3 && ticks[0] <= 420 && ticks.Zip(ticks.Skip(1)).All(t => t.Second < t.First), run.Output);

        // Every map of the selection in the game's BattleMapRuntime, switched from one battle to the next as
        // BeaconMode.BeginHangarBattle does: its beacons, the two teams' bases apart and a redeployment beside a beacon.
        StartEngine();
        var maps = new GameObject("ArenaPrototype").AddComponent<BattleMapRuntime>();
        // Relies on the enum order: every choice from Marte through Jardin inclusive.
        for (var choice = BattleMapChoice.Marte; choice <= BattleMapChoice.Jardin; choice++)
        {
            // Resolve takes a Random, so a choice may map to a different id on each run. The
            // beacon count is checked against the resolved id.
            BattleMapId id = BattleMapRuntime.Resolve(choice, new System.Random());
            Assert.True(maps.Activate(id), choice.ToString());
            // One frame lets the activated map take effect before its beacons and spawns are read.
            UnityEngine.Engine.RunFrame();
            Vector3[] beacons = maps.BeaconPositions();
            // The count must equal Beacons(id), and no two beacons may share a position.
            Assert.True(beacons.Length == Beacons(id) && beacons.Distinct().Count() == beacons.Length, maps.MapName + ": " + beacons.Length + " balizas");
            // Teams 0 and 1 must both get a spawn, more than 40 units apart.
            Assert.True(maps.TrySpawn(0, 0, null, null, out Vector3 blue) && maps.TrySpawn(1, 0, null, null, out Vector3 red) && Vector3.Distance(blue, red) > 40,
                maps.MapName + ": sin bases enfrentadas");
            // Maps with no beacons skip the beacon-side spawn.
            if (beacons.Length > 0) Assert.True(maps.TrySpawn(0, 1, null, beacons[0], out _), maps.MapName + ": sin sitio junto a la baliza A");
            // The map holds a mech in: a mech's controller (ArenaPrototype's) driven from its base towards each side, with
            // gravity, stops at the map's edge standing on the ground instead of falling off.
            foreach (Vector3 outward in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                var mech = new GameObject("Mech").AddComponent<CharacterController>();
                mech.height = 3.7f; mech.center = new Vector3(0, 1.85f, 0); mech.radius = .85f; mech.stepOffset = .35f;
                mech.transform.position = blue;
                // Without this sync, the controller would start from a position physics has not
                // yet seen.
                Physics.SyncTransforms();
                // Unblocked, 300 steps of 1.5 would carry the mech 450 units outward, well past
                // the 125/105 bounds checked below.
                for (int step = 0; step < 300; step++) mech.Move(outward * 1.5f + Vector3.down * 2f);
                Vector3 end = mech.transform.position;
                Assert.True(mech.isGrounded && Mathf.Abs(end.x) < 125 && Mathf.Abs(end.z) < 105, $"{maps.MapName}: {outward} → {end}");
                // Each direction gets a fresh mech, so none is left behind to block the next one.
                UnityEngine.Object.DestroyImmediate(mech.gameObject);
            }
        }
    }

    /// <summary>
    /// Expected beacon count per map. Any map not listed is expected to have 5.
    /// </summary>
    static int Beacons(BattleMapId id) => id switch
    {
        BattleMapId.CanteraBrasa or BattleMapId.AstilleroOrbital => 3,
        BattleMapId.Mesas or BattleMapId.Terminal or BattleMapId.Pueblo or BattleMapId.Eclipse or BattleMapId.Jardin => 0,
        _ => 5,
    };

    // The engine in this process as the player starts it: persistentDataPath, the game's Resources folders, the graphics hook.
    static bool engineStarted;
    static void StartEngine()
    {
        // Once per process. Later calls reuse the engine as first set up.
        if (engineStarted) return;
        engineStarted = true;
        UnityEngine.Application.PersistentPath = Directory.CreateTempSubdirectory("lanratix-maps-").FullName;
        PlayerRun.SetUpResources();
        GameGraphics.Initialize();
    }

    [Fact]
    public void TheDesertWorkshopAddsSavesAndReloadsAMarkThenEscReturnsToTheHangar()
    {
        string folder = Directory.CreateTempSubdirectory("lanratix-g16-").FullName;
        PlayerRun run;
        using (GameServerProcess server = SignedInRun.Server())
            run = PlayerRun.Run(new PlayerRun.Options
            {
                DataPath = Path.Combine(folder, "data"), ChatServer = server.Address, QuitAfter = 50,
                Input = SignedInRun.SignIn + "24 key press F8\n29 mouse down 0\n29.1 mouse up 0\n31 key press F5\n33 key press F9\n35 key press Escape\n",
            });
        Assert.True(run.ExitCode == 0, run.Output);
        // Splits the log into one chunk per screen. Chunk 0 is whatever precedes the first marker,
        // so opened must be above 0.
        string[] screens = run.Screens.Split("--- t=");
        // Returns -1 when no screen contains the text.
        int First(string text) => Array.FindIndex(screens, s => s.Contains(text, StringComparison.Ordinal));
        Match added = Regex.Match(run.Screens, "\"Marca (\\d+): ");
        Assert.True(added.Success, "no mark added: " + run.Output);
        string marks = added.Groups[1].Value;
        int opened = First("TALLER DESIERTO"), mark = First(added.Value), saved = First("\"Guardado: " + marks + " marcas."), loaded = First("\"Cargadas " + marks + " marcas.\"");
        // The mark, the save and the load must appear in that order, each on a later screen than
        // the workshop opening.
        Assert.True(opened > 0 && mark >= opened && saved > mark && loaded > saved, $"{opened} {mark} {saved} {loaded}");
        // The hangar is looked for only after the last workshop screen, so that it proves Escape
        // left the workshop.
        int left = Array.FindLastIndex(screens, s => s.Contains("TALLER DESIERTO", StringComparison.Ordinal));
        Assert.Contains(screens.Skip(left + 1), s => s.Contains("\"Google · ", StringComparison.Ordinal));   // the signed-in hangar

        JsonElement[] plan = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.DataPath, "MapaDesertico-Marcas.json")))
            .RootElement.GetProperty("marks").EnumerateArray().ToArray();
        // The saved file must hold exactly as many marks as the message reported.
        Assert.Equal(int.Parse(marks), plan.Length);
        Assert.Contains(plan, m => m.GetProperty("id").GetInt32() == int.Parse(marks));
    }
}
