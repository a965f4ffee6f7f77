using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Sign-in (G2), pilot name and avatar (G3), daily reward (G7), settings (G8), account restore (G14), exit (G18)
// from the player's start in the normal build against the game server stand-in, and the results view of G11.
// A start takes 10-30 s on a loaded machine: "Continuar con Google" is tried every 2 s until 31 s (a click on a text not
// on screen does nothing) and each job's own steps begin at 33 s (Job), once the hangar is open; a run that only needs
// the open hangar ends itself with the hangar's Salir.
[Collection("GameServer")]
public class HangarTests
{
    /// <summary>
    /// Sign-in tries end at 31 s, so each job's steps start 2 s after that.
    /// </summary>
    const int Job = 33;
    /// <summary>
    /// Thirteen tries, at 7, 9, …, 31 s.
    /// </summary>
    static readonly string SignIn = string.Concat(Enumerable.Range(0, 13).Select(i => At(7 + 2 * i, "click Continuar con Google")));

    [Fact]
    public void TheHangarIsBlockedUntilContinuarConGoogleOpensIt()
    {
        string folder = Folder("g2");
        PlayerRun run;
        using (var server = new GameServerProcess())
            // A click on the hangar's Tienda while the sign-in panel is up must not reach the hangar; Salir ends the run
            // once the hangar is open.
            run = Player(folder, server, 35, Mouse(6, 117, 497) + SignIn + Salir(8, 34));
        Assert.True(run.ExitCode == 0, run.Output);
        string[] screens = Screens(run);
        // gate is the first screen with the sign-in button; open is the first screen showing the
        // "Google · " account line.
        int gate = Array.FindIndex(screens, s => s.Contains("\"Continuar con Google\"")), open = First(screens, "\"Google · ");
        Assert.True(gate >= 0 && open > gate, run.Output);
        // Every screen from gate up to open must show the sign-in notice and no hangar control.
        foreach (string screen in screens[gate..open])
        {
            Assert.Contains("Inicia sesión con tu cuenta de Google para entrar al hangar.", screen);
            foreach (string hangar in new[] { "\"Tienda\"", "\"Inventario\"", "\"Editar\"", "\"Ferrones\"", "Cortana · conversar" })
                Assert.DoesNotContain(hangar, screen);
        }
        foreach (string hangar in new[] { "\"Tienda\"", "\"Inventario\"", "\"Editar\"", "\"Ferrones\"" }) Assert.Contains(hangar, screens[open]);
        Assert.DoesNotContain("Continuar con Google", screens[open]);
        Assert.DoesNotContain("\"TIENDA\"", run.Screens);   // the store never opened
    }

    [Fact]
    public void ThePilotNameAndAvatarAreSavedAndKeptWhileAnEmptyOrTakenNameIsRefused()
    {
        string folder = Folder("g3");
        PlayerRun first, second;
        using (var server = new GameServerProcess())
        {
            // First an empty name is saved, then "Tigre" (expected to be refused as taken), then
            // "Ace Ronda" with the Orca avatar.
            first = Player(folder, server, Job + 13, SignIn + At(Job, "click Editar") + Mouse(Job + 2, 950, 379) + Backspaces(Job + 2.5) +
                At(Job + 3.5, "click Guardar cambios") + At(Job + 5, "text Tigre") + At(Job + 6, "click Guardar cambios") +
                Backspaces(Job + 7.5) + At(Job + 8.5, "text Ace Ronda") + At(Job + 9.5, "click Orca") + At(Job + 10.5, "click Guardar cambios"));
            // A second run with the same folder and server checks the name is kept.
            second = Player(folder, server, Job + 2, SignIn + Salir(8, Job + 1));
            Assert.Contains("\"pilot\": \"Ace Ronda\"", File.ReadAllText(Directory.GetFiles(Path.Combine(server.GoogleData, "accounts")).Single()));
        }
        Assert.True(first.ExitCode == 0 && second.ExitCode == 0, first.Output + second.Output);
        string[] screens = Screens(first);
        int empty = First(screens, "\"Escribe un nombre de piloto.\""), taken = First(screens, "\"Ese nombre ya está en uso. Elige otro.\"");
        int saved = Array.FindIndex(screens, s => Header(s) == "Ace Ronda");
        Assert.True(empty > 0 && taken > empty && saved > taken, $"{empty} {taken} {saved}\n{first.Output}");
        // Before the save, the card shows only the default "Piloto", or no name at all.
        Assert.All(screens[..saved], s => Assert.True(Header(s) == null || Header(s) == "Piloto", Header(s)));
        Assert.Contains(Screens(second), s => s.Contains("\"Google · ") && Header(s) == "Ace Ronda");
        Assert.Equal("Ace Ronda", Prefs(folder).GetProperty("strings").GetProperty("Lanratix.PilotName").GetString());
        Assert.Equal("orca", Hangar(folder).GetProperty("PilotAvatarId").GetString());
    }

    [Fact]
    public void TheDailyRewardIsClaimedOnceAndRefusedTheSecondTime()
    {
        string folder = Folder("g7");
        PlayerRun run;
        using (var server = new GameServerProcess())
            run = Player(folder, server, Job + 8,
                SignIn + At(Job, "click Ferrones") + At(Job + 2, "click Recompensa diaria") + At(Job + 5, "click Próxima recompensa"));
        Assert.True(run.ExitCode == 0, run.Output);
        string[] screens = Screens(run);
        int claimed = First(screens, "\"RECOMPENSA DIARIA · +"), refused = First(screens, "\"Ya reclamaste la recompensa de hoy. Vuelve en ");
        Assert.True(claimed > 0 && refused > claimed, run.Output);
        Match reward = Regex.Match(screens[claimed], "\"RECOMPENSA DIARIA · \\+(\\d+) Ferrones · \\+(\\d+) Pulsos\"");
        Assert.True(reward.Success, screens[claimed]);
        int copper = int.Parse(reward.Groups[1].Value), silver = int.Parse(reward.Groups[2].Value);
        // The wallet showed 0 Ferrones before the claim.
        Assert.Equal("0", WalletFerrones(screens[..claimed].Last(s => s.Contains("\"CARTERA\""))));   // the wallet before the claim
        Assert.Equal(copper.ToString("N0"), WalletFerrones(screens[refused]));
        // Credits equal to a single reward show the second claim paid nothing.
        JsonElement hangar = Hangar(folder);   // one reward saved, not two
        Assert.Equal(copper, hangar.GetProperty("Credits").GetInt32());
        Assert.Equal(silver, hangar.GetProperty("Wallet").EnumerateArray().Single(c => c.GetProperty("Id").GetString() == "silver").GetProperty("Amount").GetInt32());
    }

    [Fact]
    public void AVolumeAndTheGraphicsTierChangedInAjustesAreKeptAfterARestart()
    {
        string folder = Folder("g8");
        PlayerRun first, second;
        using (var server = new GameServerProcess())
        {
            // Ajustes (the hangar's button shows its text only in its art), the general volume's slider at a quarter,
            // GRÁFICOS, Ultra, "Guardar y volver".
            first = Player(folder, server, Job + 11, SignIn + Mouse(Job, 122, 342) + Mouse(Job + 2, 742, 250) +
                At(Job + 4, "click GRÁFICOS") + At(Job + 6, "click Ultra") + At(Job + 8, "click Guardar y volver"));
            Assert.True(first.ExitCode == 0, first.Output);
            // Ultra is stored as tier 3.
            Assert.Equal(3, Prefs(folder).GetProperty("ints").GetProperty("Lanratix.Graphics.Tier").GetInt32());
            // After the restart the settings (F10) show the volume kept, and "Guardar cambios" writes back what the game loaded.
            second = Player(folder, server, 33, At(5, "key press F10") +
                string.Concat(Enumerable.Range(0, 12).Select(i => At(7 + 2 * i, "click GRÁFICOS") + At(8 + 2 * i, "click Guardar cambios"))));
        }
        Assert.True(second.ExitCode == 0, second.Output);
        string volume = Volume(Screens(first).Last(s => s.Contains("\"Volumen general\"")));
        Assert.NotEqual("100%", volume);
        // The first run started from the default of 100%.
        Assert.Equal("100%", Volume(Screens(first).First(s => s.Contains("\"Volumen general\""))));
        Assert.Equal(volume, Volume(Screens(second).First(s => s.Contains("\"Volumen general\""))));
        Assert.Contains(Screens(second), s => s.Contains("\"CALIDAD GRÁFICA\"") && s.Contains("\"CAMBIOS GUARDADOS\""));
        JsonElement prefs = Prefs(folder);
        Assert.Equal(3, prefs.GetProperty("ints").GetProperty("Lanratix.Graphics.Tier").GetInt32());   // Ultra
        Assert.Equal(0, prefs.GetProperty("ints").GetProperty("Lanratix.Graphics.Automatic").GetInt32());
        // The saved master volume, times 100 and rounded: 0.25 shows as "25%".
        Assert.Equal(volume, Math.Round(prefs.GetProperty("floats").GetProperty("Lanratix.Audio.Master").GetSingle() * 100) + "%");
    }

    [Fact]
    public void AnAccountSavedWithAHangarAndPilotBossIsRestoredOnTheFirstSignInHere()
    {
        string folder = Folder("g14");
        PlayerRun run;
        using (var server = new GameServerProcess())
        {
            // The stand-in signs in the OS user's account <user>@<machine>.local when the game has no account to propose.
            string email = Plain(Environment.UserName, "piloto") + "@" + Plain(Environment.MachineName, "localhost") + ".local";
            // The file name is "g" plus the first 20 hex characters of the address's SHA-256,
            // lowercased.
            string id = "g" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email))).Substring(0, 20).ToLowerInvariant();
            // The hangar is stored as a JSON string inside the account record.
            string saved = JsonSerializer.Serialize(new { Credits = 7777, Experience = 4321, PilotAvatarId = "draco", Wallet = new[] { new { Id = "silver", Amount = 555 } } });
            Directory.CreateDirectory(Path.Combine(server.GoogleData, "accounts"));
            File.WriteAllText(Path.Combine(server.GoogleData, "accounts", id + ".json"),
                JsonSerializer.Serialize(new { id, email, name = "Jefa", pilot = "Boss", hangar = saved }));
            run = Player(folder, server, Job + 1, SignIn + Salir(8, Job));
        }
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Contains("[GOOGLE] Hangar de la cuenta restaurado para Boss.", run.Output);
        string hangarScreen = Screens(run).Last(s => s.Contains("\"Google · Jefa\""));
        Assert.Equal("Boss", Header(hangarScreen));
        // The Ferrones label at (832, 40). The separator is optional, since it depends on culture.
        Assert.Matches("Label \\[832,40,[^\\]]*\\] \"7[.,]?777\"", hangarScreen);   // Ferrones
        JsonElement prefs = Prefs(folder), hangar = Hangar(folder);
        Assert.Equal("Boss", prefs.GetProperty("strings").GetProperty("Lanratix.PilotName").GetString());
        // The restore leaves this key in the prefs.
        Assert.True(prefs.GetProperty("strings").TryGetProperty("Lanratix.Hangar.BeforeAccountRecovery", out _));
        Assert.Equal(7777, hangar.GetProperty("Credits").GetInt32());
        Assert.Equal(4321, hangar.GetProperty("Experience").GetInt32());
        Assert.Equal("draco", hangar.GetProperty("PilotAvatarId").GetString());
    }

    [Fact]
    public void SalirInTheHangarSavesAndEndsTheRunWithExitCode0()
    {
        string folder = Folder("g18");
        // Salir is tried until 60 s, well before the run's own limit at 75 s.
        const float quitAfter = 75;
        PlayerRun run;
        var clock = Stopwatch.StartNew();
        using (var server = new GameServerProcess())
            run = Player(folder, server, quitAfter, SignIn + Salir(8, 60));
        clock.Stop();
        DateTime ended = DateTime.UtcNow;
        Assert.True(run.ExitCode == 0, run.Output);
        // Ending at least 5 s before quitAfter shows the run ended through Salir, not the timeout.
        Assert.True(clock.Elapsed.TotalSeconds < quitAfter - 5, $"the run lasted {clock.Elapsed.TotalSeconds:0} s\n{run.Output}");
        Assert.Contains("\"Google · ", Screens(run).Last());   // it ended from the open hangar
        Assert.True(Hangar(folder).GetProperty("Equipped").GetArrayLength() > 0);   // the profile, written as the run ended
        // `ended` is read after the run ends, so this shows the prefs were written within its last
        // 4 s.
        Assert.True(File.GetLastWriteTimeUtc(Path.Combine(folder, "PlayerPrefs.json")) > ended.AddSeconds(-4));
    }

    // G11, results part. A beacon match lasts 420 s, too long for CI: a QA-build battle (the local battle path) runs in
    // this process from the player's scene 0, its match clock is moved to its last second and the game's own Update
    // ends it by beacons; then the verdict, MatchResultsView with ranking, podium and rewards, and the rewards saved.
    // Before that, G10's redeploy: a pilot with two mechs loses one and redeploys the other at a beacon the team holds.
    [Fact]
    public void AFinishedBattleShowsTheRankingAndTheRewardsAndSavesThem()
    {
        // The engine's settings are kept here to restore in finally, so later tests see the
        // original paths.
        string folder = Folder("g11"), company = UnityEngine.Application.CompanyName, path = UnityEngine.Application.PersistentPath;
        try
        {
            UnityEngine.Application.CompanyName = "LanratixQA";
            UnityEngine.Application.PersistentPath = folder;
            PlayerPrefs.Internal_Reload();
            PlayerPrefs.SetString("Lanratix.ChatServer", "http://127.0.0.1:9");
            // As the player starts: the game's Resources folders, input devices, the graphics hook, scene 0.
            PlayerRun.SetUpResources();
            // A pilot owning the Depredador and the Pionero (with a Star Breaker 6), both placed in the hangar.
            var profile = new HangarProfile { Credits = 10_000, Experience = 600 };
            profile.AddCurrency("gold", 1000);
            profile.Normalize();
            // The 1.000 gold pays for the Star Breaker 6 (100 gold).
            Assert.True(profile.BuyMech(MechRoster.Pionero) && profile.TryUnlock() && profile.BuyStorm(6));
            profile = profile.WithMechAt(1, MechRoster.Pionero);
            Assert.True(profile.EquipSide(MechRoster.Pionero, 0, new ArmoryEntry { Family = ArmoryFamily.StarBreaker, Energy = 6 }, out string equipped), equipped);
            PlayerPrefs.SetString("Lanratix.Hangar", JsonUtility.ToJson(profile));
            InputHost.Init();
            GameGraphics.Initialize();
            UnityEngine.SceneManagement.SceneManager.ResetForLoad();
            ArenaScene.Load();
            BeaconMode mode = null;
            Assert.True(Frames(90, () => (mode = UnityEngine.Object.FindAnyObjectByType<BeaconMode>()) != null && mode.Human != null && mode.WorkshopOpen && GoogleAccountMenu.Instance != null),
                "no hangar");
            int slot = mode.Hangar.MostUsedAvailable();
            long experience = mode.Hangar.Experience;
            mode.BeginHangarBattle(slot);
            mode.EntryIntro?.Skip();
            // ChooseInitialMech is retried every frame until the battle is active.
            Assert.True(Frames(40, () => { mode.ChooseInitialMech(slot); return mode.IsBattleActive; }), "the battle did not start");

            // Redeploy: the mech is lost while the team holds a beacon; on "ELIGE MECH Y PUNTO EN EL MAPA" a click on
            // beacon A before a card is chosen (a disabled button) leaves the cards working: the reserve card, then the held
            // beacon, with the player's -input actions, and the reserve mech deploys at that beacon.
            Assert.True(Frames(60, () => mode.Nodes.Exists(n => n.owner == mode.Human.Team)), "the team holds no beacon");
            // Enough damage to destroy the mech outright.
            mode.Human.Mech.Damage(100_000);
            // The reserve is whichever of the two mechs was not deployed.
            int reserve = slot == MechRoster.Pionero ? MechRoster.Depredador : MechRoster.Pionero;
            Assert.True(Frames(10, () => mode.CanDeployHuman(reserve) && Texts().Contains("ELIGE MECH Y PUNTO EN EL MAPA")), "no redeployment panel");
            // Beacon A is clicked before a card is chosen, so this click must change nothing.
            Play(folder, "click A");
            Rect lost = IMGUIHost.LastFrameControls.Single(c => c.Text == "DESTRUIDO").Rect;
            // The reserve card: an empty-text button over 200 px tall that does not contain the
            // destroyed card's centre.
            Rect card = IMGUIHost.LastFrameControls.Single(c => c.Kind == "Button" && c.Text == "" && c.Rect.height > 200 && !c.Rect.Contains(lost.center)).Rect;
            // Invariant, so the coordinates are written with a decimal point in any culture.
            Play(folder, FormattableString.Invariant($"mouse move {card.center.x} {card.center.y}\nmouse down 0\nmouse up 0"));
            BeaconMode.Node held = mode.Nodes.Find(n => n.owner == mode.Human.Team);
            Play(folder, "click " + held.name);
            Assert.True(mode.Human.Mech.IsAlive && mode.Human.CurrentSlot == reserve, "not redeployed: " + string.Join(" | ", Texts()));
            Assert.Contains(Texts(), t => t.EndsWith(": desplegando en baliza " + held.name));
            // Within 12 units of the held beacon.
            Assert.True(Vector3.Distance(mode.Human.Mech.transform.position, held.position) < 12, "deployed away from beacon " + held.name);
            // "start" is a private field. If it is renamed, this fails at once instead of the
            // clock never moving.
            FieldInfo start = typeof(BeaconMode).GetField("start", BindingFlags.NonPublic | BindingFlags.Instance) ?? throw new MissingFieldException("BeaconMode.start");
            // Only one second of the match is left, so the game's own Update ends it.
            start.SetValue(mode, Time.time - BeaconMode.MatchSeconds + 1);   // the match began 419 s ago
            Assert.True(Frames(20, () => mode.Finished), "the match clock ran out without an end");
            // The verdict is chosen by the scores, as the game chooses it.
            Assert.StartsWith(mode.BlueScore == mode.RedScore ? "EMPATE" : mode.BlueScore > mode.RedScore ? "VICTORIA AZUL" : "VICTORIA ROJA", mode.Result);
            Assert.True(Frames(20, () => Texts().Contains("CLASIFICACIÓN")), "no results after the verdict");
            string[] texts = Texts();
            foreach (string title in new[] { "PODIO", "CLASIFICACIÓN", "RECOMPENSAS", "Continuar" }) Assert.Contains(title, texts);
            Assert.Contains("TU PUESTO · " + mode.HumanPlacement + "º de " + mode.BattleResults.Count, texts);
            Assert.Equal(10, mode.BattleResults.Count);
            foreach (PilotBattleResult pilot in mode.BattleResults) Assert.Contains(pilot.Name, texts);   // the ranking's rows
            Assert.Contains(texts, t => t.StartsWith("Experiencia  +" + mode.BattleReceipt.TotalXP.ToString("N0")));
            Assert.True(mode.BattleReceipt.TotalXP > 0, "no experience for the match");
            // The prefs are read back from disk, so the test checks what was saved, not what is
            // held in memory.
            PlayerPrefs.Internal_Reload();
            var saved = JsonUtility.FromJson<HangarProfile>(PlayerPrefs.GetString("Lanratix.Hangar", ""));
            Assert.Equal(experience + mode.BattleReceipt.TotalXP, saved.Experience);

            // A Relevo wearing a Bastion (as bots are armed): the weapon sits on its shoulder base's Bastion seat.
            var bastion = new ArmoryEntry { Family = ArmoryFamily.Bastion, Energy = 6 };
            HangarProfile relevo = mode.Human.Profile.Copy();
            BotArmory.Grant(relevo, bastion, 1, false);
            // Mech 9 is marked as owned directly, without buying it.
            relevo.OwnedMechs[HangarProfile.MechIdentity(9)] = true;
            relevo.PreviewSide(9, 0, bastion);
            mode.Human.Profile = relevo;
            mode.Arena.Loadout.Select(9);
            Assert.NotNull(RelevoShoulderBases.BastionSeat(mode.Human.Mech.transform, 0));
        }
        finally
        {
            // Runs even when an assertion fails, so no scene object, time scale or path leaks into
            // other tests.
            Engine.DestroySceneObjects(_ => true);
            Time.timeScale = 1;
            UnityEngine.Application.CompanyName = company;
            UnityEngine.Application.PersistentPath = path;
            PlayerPrefs.Internal_Reload();
        }
    }

    // Runs frames at about 60 per second until the condition holds or the time is up.
    internal static bool Frames(float seconds, Func<bool> done)
    {
        // done is checked after each frame, so at least one frame always runs. The result is false
        // only when time runs out.
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Engine.RunFrame();
            if (done()) return true;
            // 15 ms between frames, about 60 frames a second.
            System.Threading.Thread.Sleep(15);
        }
        return false;
    }

    // Runs -input actions (all at once, as lines at 0 s) through the player's InputScript for a few frames.
    static void Play(string folder, string actions)
    {
        // The script file is overwritten on every call.
        string script = Path.Combine(folder, "input.txt");
        // Every action is given the time 0, so all of them run on the first Feed.
        File.WriteAllText(script, string.Concat(actions.Split('\n').Select(a => "0 " + a + "\n")));
        var input = new InputScript(script);
        // Four frames give the controls time to react to the actions.
        for (int i = 0; i < 4; i++)
        {
            input.Feed(0);
            Engine.RunFrame();
        }
    }

    static string[] Texts() => IMGUIHost.LastFrameControls.Select(c => c.Text).Where(t => !string.IsNullOrEmpty(t)).ToArray();

    // The player takes the -input lines in file order: they are put in time order here.
    static PlayerRun Player(string folder, GameServerProcess server, float quitAfter, string input) =>
        PlayerRun.Run(new PlayerRun.Options
        {
            DataPath = folder, ChatServer = server.Address, QuitAfter = quitAfter,
            Input = string.Concat(input.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .OrderBy(line => double.Parse(line.Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture)).Select(line => line + "\n")),
        });

    static string Folder(string job) => Directory.CreateTempSubdirectory("lanratix-" + job + "-").FullName;

    // A click at a point of the 1920x1080 GUI (for buttons whose text is drawn in their art).
    static string Mouse(double t, int x, int y) => At(t, $"mouse move {x} {y}") + At(t, "mouse down 0") + At(t, "mouse up 0");

    // The hangar's Salir (its text is drawn in its art), clicked every second between the sign-in tries: it ends the run
    // once the hangar is open.
    static string Salir(int from, int to) => string.Concat(Enumerable.Range(from, to - from + 1).Select(t => Mouse(t + .5, 116, 583)));

    /// <summary>
    /// Ten presses, enough to clear a name of up to ten characters.
    /// </summary>
    static string Backspaces(double t) => string.Concat(Enumerable.Repeat(At(t, "key press Backspace"), 10));

    /// <summary>
    /// Invariant, so the player reads "33.5" and not "33,5" under a comma culture.
    /// </summary>
    static string At(double t, string action) => FormattableString.Invariant($"{t} {action}\n");

    static string[] Screens(PlayerRun run) => run.Screens.Split("--- t=", StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Returns -1 if no screen contains the text.
    /// </summary>
    static int First(string[] screens, string text) => Array.FindIndex(screens, s => s.Contains(text, StringComparison.Ordinal));

    // The pilot's name on the hangar's profile card (HangarProfileMenu.Header).
    static string Header(string screen) => Regex.Match(screen, "Label \\[96,985,[^\\]]*\\] \"([^\"]*)\"") is { Success: true } m ? m.Groups[1].Value : null;

    static string WalletFerrones(string screen) => Regex.Match(screen, "Label \\[1100,255,[^\\]]*\\] \"([^\"]*)\"").Groups[1].Value;

    static string Volume(string screen) => Regex.Match(screen, "\"Volumen general\"\nLabel \\[[^\\]]*\\] \"(\\d+%)\"").Groups[1].Value;

    static JsonElement Prefs(string folder) => JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "PlayerPrefs.json"))).RootElement;

    static JsonElement Hangar(string folder) =>
        JsonDocument.Parse(Prefs(folder).GetProperty("strings").GetProperty("Lanratix.Hangar").GetString()).RootElement;

    // As the sign-in stand-in writes a name into an account address.
    static string Plain(string value, string fallback)
    {
        var text = new StringBuilder();
        // Lowercase letters, digits, '.', '_' and '-' are kept; any other character becomes '-'.
        // "My PC" becomes "my-pc".
        foreach (char c in (value ?? "").ToLowerInvariant()) text.Append(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '.' || c == '_' || c == '-' ? c : '-');
        string plain = text.ToString().Trim('-', '.');
        // Leading and trailing '-' and '.' are trimmed, and the result is cut to 24 characters. If
        // nothing is left, the fallback is used.
        return plain.Length == 0 ? fallback : plain.Length > 24 ? plain.Substring(0, 24) : plain;
    }
}
