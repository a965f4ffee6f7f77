using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

// G4 (shop), G5 (weapons) and G6 (skins, inventory, forge core detail) from the player's start in the normal build, signed
// in through the game server stand-in, with clicks on what the screen log shows; and the -lanratix-equipment-matrix check.
[Collection("GameServer")]
public class ShopTests
{
    // Sign-in is tried until 30 s (a start takes 10-30 s here); the hangar's steps begin at 34 s, 2 s apart.
    const double Start = 34;
    /// <summary>
    /// Sign-in is clicked again at 26 s and 30 s, the end of the window in which a start may still
    /// be finishing, so a slow start is still signed in before the hangar steps at 34 s.
    /// </summary>
    const string SignIn = SignedInRun.SignIn + "26 click Continuar con Google\n30 click Continuar con Google\n";

    // "<offset> <action>" lines from Start; "tap x y" is a mouse click at GUI coordinates (cards drawn without a text).
    static string Steps(params string[] lines)
    {
        // The sign-in lines come first, so every hangar step is timed after them.
        var script = new System.Text.StringBuilder(SignIn);
        foreach (string line in lines)
        {
            // The split stops at the first space because actions such as "click Comprar · 2.500
            // Ferrones" contain spaces of their own.
            string[] w = line.Split(' ', 2);
            // Offsets parse and print with the invariant culture, so "0.2" reads the same on
            // machines that use a decimal comma.
            double t = Start + double.Parse(w[0], System.Globalization.CultureInfo.InvariantCulture);
            string T(double s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (w[1].StartsWith("tap "))
            {
                string[] xy = w[1].Split(' ');
                // A tap becomes a move, a press and a release, 0.1 s apart after a 0.2 s settle:
                // "2 tap 1732 917" gives "36 mouse move 1732 917", "36.2 mouse down 0" and "36.3
                // mouse up 0".
                script.Append($"{T(t)} mouse move {xy[1]} {xy[2]}\n{T(t + 0.2)} mouse down 0\n{T(t + 0.3)} mouse up 0\n");
            }
            else script.Append(T(t) + " " + w[1] + "\n");
        }
        return script.ToString();
    }

    // The shop's starting money, in a profile made and saved the way BeaconMode does (JsonUtility of HangarProfile).
    static string StartingProfile()
    {
        // AssertShopping's arithmetic starts from these balances, so changing any of them changes
        // the expected wallet.
        var profile = new HangarProfile { Credits = 6000, Experience = 600 };
        profile.AddCurrency("silver", 500);
        profile.AddCurrency("gold", 100);
        profile.AddCurrency("forge", 35);
        return JsonUtility.ToJson(profile);
    }

    static HangarProfile SavedProfile(string dataPath)
    {
        using JsonDocument prefs = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataPath, "PlayerPrefs.json")));
        // The profile is a JSON string stored under "Lanratix.Hangar" in the "strings" object of
        // PlayerPrefs.json, so it is parsed twice.
        return JsonUtility.FromJson<HangarProfile>(prefs.RootElement.GetProperty("strings").GetProperty("Lanratix.Hangar").GetString());
    }

    static void AssertScreens(PlayerRun run, params string[] texts)
    {
        // The quotes around the text make it match a whole screen text, not part of a longer one.
        foreach (string text in texts) Assert.True(run.Screens.Contains("\"" + text + "\"", StringComparison.Ordinal), "not on screen: " + text + "\n" + run.Output);
    }

    // What the first run bought, placed, unlocked, upgraded and equipped, as the profile holds it.
    static void AssertShopping(HangarProfile p, string when)
    {
        int pionero = MechRoster.Pionero;
        // 6.000 - 2.500 (Pionero) - 1.000 (place 2) - 600 - 1.500 (two upgrades) Ferrones; 500 - 50 Pulsos; 100 - 100 Lanratixes.
        Assert.True((p.Credits, p.Balance("silver"), p.Balance("gold"), p.Balance("forge"), p.Experience) == (400, 450, 0, 35, 600),
            $"{when}: wallet {p.Credits}/{p.Balance("silver")}/{p.Balance("gold")}/{p.Balance("forge")}, XP {p.Experience}");
        Assert.True(p.OwnedMechs[pionero] && p.Equipped[pionero] && p.UnlockedSlots == 2, when + ": Pionero / place 2");
        // Five places: the Depredador keeps place 1, the Pionero went into the newly unlocked
        // place 2, and -1 marks an empty place.
        Assert.True(p.HangarPlaces.SequenceEqual(new[] { MechRoster.Depredador, pionero, -1, -1, -1 }), when + ": places " + string.Join(",", p.HangarPlaces));
        Assert.True(p.PioneroStars == 3, when + ": Pionero " + p.PioneroStars + "★");
        Assert.True(p.StormCollection.Count == 1 && p.StormCollection[0].Energy == 6 && p.StormCollection[0].Stars == 2,
            when + ": Star Breaker " + JsonUtility.ToJson(p));
        MechSideLoadout sides = p.SideLoadouts.Find(s => s.Slot == pionero);
        var starBreaker6 = new ArmoryEntry { Family = ArmoryFamily.StarBreaker, Energy = 6 };
        // StormCollection holds one entry, so the single Star Breaker 6 bought fills both sides;
        // SameWeapon compares by family and energy.
        Assert.True(sides != null && HangarProfile.SameWeapon(sides.Left?.Entry, starBreaker6) && HangarProfile.SameWeapon(sides.Right?.Entry, starBreaker6),
            when + ": Pionero's sides " + JsonUtility.ToJson(sides));
    }

    [Fact]
    public void ShopAndArmoryBuyPlaceUpgradeAndEquipForTheListedPricesAndTheProfileKeepsThemAfterARestart()
    {
        string folder = Directory.CreateTempSubdirectory("lanratix-g4-").FullName, data = Path.Combine(folder, "data");
        PlayerRun.SetPref(data, "Lanratix.Hangar", StartingProfile());
        PlayerRun shop, restart;
        using (GameServerProcess server = SignedInRun.Server(folder))
        {
            // The battle exchange's port is fixed, so a server left running by another run keeps
            // this one from starting.
            Assert.True(server.Running, "the game server stand-in did not start (is its battle port 8766 taken by another server?)");
            // G4: TIENDA → the Pionero card → buy; hangar place 2 → unlock it → the Pionero card → place it; place 2 → two
            // upgrades. G5: Arma 1 → filters Misiles, energy 8 → Star Breaker 8 refused (100 Lanratixes of 150); energy 6 →
            // Star Breaker 6 bought, added left, then right; one weapon upgrade.
            shop = PlayerRun.Run(new PlayerRun.Options
            {
                DataPath = data, ChatServer = server.Address, QuitAfter = (float)Start + 62,
                Input = Steps("0 click Tienda", "2 tap 1732 917", "4 click Comprar · 2.500 Ferrones", "6 click ‹ Volver", "8 tap 770 993",
                    "10 click Desbloquear espacio 2", "12 tap 1732 541", "14 click Añadir al espacio 2", "16 tap 770 993",
                    "18 click Mejorar · 600 Ferrones", "20 click Mejorar · 1500 Ferrones", "22 click Arma 1", "24 click ARMAS ▼",
                    "26 click 8", "28 click Misiles", "30 click APLICAR", "32 tap 1722 422", "34 click Comprar · 150 Lanratixes",
                    "36 click ARMAS ▼", "38 click 6", "40 click Misiles", "42 click APLICAR", "44 tap 1722 422",
                    "46 click Comprar · 100 Lanratixes", "48 click Añadir izquierda", "50 tap 1722 599",
                    "52 click Añadir derecha", "54 click MEJORAR ARMA", "56 click ‹ Volver"),
            });
            Assert.True(shop.ExitCode == 0 && shop.NoException, shop.Output);
            // A "Google · " text on screen shows the session was signed in, not just that the run
            // ended.
            Assert.True(shop.Screens.Contains("\"Google · ", StringComparison.Ordinal), "not signed in: " + shop.Output);
            // The prices on the buttons, and what the game answered.
            AssertScreens(shop, "Comprar · 2.500 Ferrones", "Comprado: ya está en tu inventario. Elige un espacio del hangar para colocarlo.",
                "Espacio 2 desbloqueado. Elige un mech para colocarlo.", "Mejorar · 600 Ferrones", "Mejorar · 1500 Ferrones", "Mech actualizado.",
                "Necesitas 150 Lanratixes para comprar Star Breaker 8; tienes 100.", "Comprar · 100 Lanratixes",
                "Star Breaker 6 comprada. Pulsa Añadir para instalarla.", "50 Pulsos", "Mejora guardada. Atributos actualizados.");
            // Either thousands separator is accepted for this one price.
            Assert.Matches("\"Espacio 2 bloqueado · 500 XP · 1[.,]000 Ferrones\"", shop.Screens);
            // The profile is checked on disk before the restart, so a failure after the restart
            // points to loading, not to buying.
            AssertShopping(SavedProfile(data), "after the shop");

            // The same data folder again: the session comes back, the hangar shows what was bought; G6: Inventario → Armas →
            // Star Breaker 6; place 2 → Skins → the first colour of the main armour → Guardar; the wallet → the forge core.
            restart = PlayerRun.Run(new PlayerRun.Options
            {
                DataPath = data, ChatServer = server.Address, QuitAfter = (float)Start + 26,
                Input = Steps("0 click Inventario", "2 click Armas", "4 click Star Breaker 6", "6 click ‹ Volver", "8 tap 770 993",
                    "10 click Skins", "12 tap 1126 276", "14 click Guardar", "16 click ‹ Volver", "18 click Ferrones",
                    "20 tap 547 581"),
            });
        }
        Assert.True(restart.ExitCode == 0 && restart.NoException, restart.Output);
        // The screen log is split into its captures, so the four texts below must appear on the
        // same screen at once.
        string[] screens = restart.Screens.Split("--- t=");
        // 400 Ferrones and 450 Pulsos are the wallet AssertShopping expects after the shop.
        Assert.Contains(screens, s => s.Contains("\"Google · ", StringComparison.Ordinal) && s.Contains("\"PIONERO\"", StringComparison.Ordinal) &&
                                      s.Contains("\"400\"", StringComparison.Ordinal) && s.Contains("\"450\"", StringComparison.Ordinal));
        AssertScreens(restart, "Star Breaker 6", "Equipado", "6 energía · 2 estrellas", "Equipado en PIONERO", "SKINS · PIONERO",
            "CARTERA", "Núcleos de Forja   35", "NÚCLEO DE FORJA", "Disponibles: 35");
        HangarProfile kept = SavedProfile(data);
        AssertShopping(kept, "after the restart");
        // Single also fails if saving added a second skin for the Pionero.
        MechSkin skin = kept.MechSkins.Single(s => s.Mech == MechRoster.Pionero);
        // The colour is compared within a tolerance because its floats go through JSON on save.
        Assert.True(skin.PrimaryEnabled && Mathf.Abs(skin.Primary.r - .84f) < .01f && skin.Primary.g < .05f, JsonUtility.ToJson(skin));
    }

    [Fact]
    public void TheEquipmentMatrixCheckRunsToItsReportAndQuits()
    {
        // The check reports FAIL on this build: it expects every family accepted, and the first commit retires the Gemelas,
        // so its first 100 errors (all it keeps) are the Ángel's refused Gemelas. The number of checks is what the equipment
        // rules decide: each accepted first side adds three checks and each accepted pair one more, so a broken capacity,
        // retirement or same-weapon rule changes it.
        string folder = Directory.CreateTempSubdirectory("lanratix-matrix-").FullName, report = Path.Combine(folder, "matrix.txt");
        var clock = Stopwatch.StartNew();
        PlayerRun run = PlayerRun.Run(new PlayerRun.Options { DataPath = Path.Combine(folder, "data"), QuitAfter = 240 },
            "-lanratix-equipment-matrix", report);
        Assert.True(File.Exists(report), run.Output);
        string[] lines = File.ReadAllLines(report);
        // Ending before 240 s, the QuitAfter limit, shows the check quit by itself after its
        // report rather than being stopped.
        Assert.True(lines[0] == "FAIL" && run.ExitCode == 1 && clock.Elapsed.TotalSeconds < 240, run.ExitCode + " after " + clock.Elapsed);
        int entries = ArmorySearch.Entries().Count;
        // Pairs = mechs × 6 × entries²: 2 mechs and 3 entries would give 2 × 6 × 9 = 108.
        Assert.Contains("Pares: " + MechRoster.Catalogue.Length * 6 * entries * entries, lines);
        Assert.Contains("Comprobaciones: 190051", lines);
        Assert.Contains("Errores: 100", lines);
        // From the sixth line on, every line must be one of the 100 Gemelas refusals.
        Assert.All(lines[5..], e => Assert.Matches(@"^Primera: 0/1 Gemelas (6|8) \+ .+ Este equipo fue retirado del catalogo\.$", e));
    }
}
