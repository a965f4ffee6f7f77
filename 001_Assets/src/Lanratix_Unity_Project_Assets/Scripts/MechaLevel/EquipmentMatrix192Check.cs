/*
 * Runs an isolated equipment check in a player build started with "-lanratix-equipment-matrix"
 * followed by an output path, then quits with exit code 0 on pass and 1 on fail. Boot creates the
 * component and stores the path. Start waits two real-time seconds, then for each catalogue mech
 * at stars 1 to 6 builds a throwaway profile and tries every ordered pair of armory entries on the
 * two weapon sides, checking equip results against energy and duplicate rules and a JSON round
 * trip. TeslaVideo then drives ReferenceEquipmentMenu through reflection on a substitute profile
 * and restores the scene's saved profile. Counts and failure details are written to the path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

// Matriz aislada de equipamiento: cada mecha en 1..6★, todos los compuestos solos y todos los pares.
// No modifica el perfil real y escribe un resumen compacto.
public sealed class EquipmentMatrix192Check : MonoBehaviour
{
    /// <summary>
    /// Flags used with reflection to set private instance fields in TeslaVideo.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    string output;
    /// <summary>
    /// checks counts every Check call, passed or failed. pairs counts every ordered pair tried,
    /// including pairs whose first equip was rejected.
    /// </summary>
    int checks, pairs;
    readonly List<string> errors = new List<string>();

    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        // In the editor, or without a value after the flag, no object is created, so Start never
        // runs and the game starts normally.
        if (Application.isEditor) return;
        string[] args = Environment.GetCommandLineArgs();
        int flag = Array.IndexOf(args, "-lanratix-equipment-matrix");
        if (flag < 0 || flag + 1 >= args.Length) return;
        GameObject go = new GameObject("Matriz aislada de equipamiento");
        EquipmentMatrix192Check check = go.AddComponent<EquipmentMatrix192Check>();
        check.output = args[flag + 1];
    }

    void Check(bool ok, string detail)
    {
        checks++;
        // Only the first 100 failures are listed. Later failures are not listed, but the report is
        // already FAIL because the list is non-empty. Caught exceptions are added without this
        // cap.
        if (!ok && errors.Count < 100) errors.Add(detail);
    }

    /// <summary>
    /// Builds a profile with every mech's stars set to the same level, Maxed flags true only at 6
    /// stars, only slot owned and equipped, and one 1-star copy of each armory entry placed in the
    /// collection for its family.
    /// </summary>
    static HangarProfile Profile(int slot, int stars)
    {
        HangarProfile p = new HangarProfile();
        p.UnlockedSlots = 5;
        p.AngelStars = stars; p.AngelMaxed = stars == 6;
        p.TeslaStars = stars; p.TeslaMaxed = stars == 6;
        p.GuardianStars = stars; p.GuardianMaxed = stars == 6;
        p.OctopusStars = stars; p.OctopusMaxed = stars == 6;
        p.PioneroStars = stars; p.VigiaStars = stars; p.DepredadorStars = stars;
        p.Normalize();
        p.Equipped = new bool[13];
        p.OwnedMechs[slot] = p.Equipped[slot] = true;
        p.GeminiCollection.Clear(); p.StormCollection.Clear(); p.RocketCollection.Clear();
        p.LegionCollection.Clear(); p.ShotgunCollection.Clear(); p.NemesisCollection.Clear();
        foreach (ArmoryEntry e in ArmorySearch.Entries())
        {
            OwnedGemini o = new OwnedGemini { Energy = e.Energy, Stars = 1 };
            switch (e.Family)
            {
                case ArmoryFamily.Gemelas: p.GeminiCollection.Add(o); break;
                case ArmoryFamily.StarBreaker: p.StormCollection.Add(o); break;
                case ArmoryFamily.RocketLuncher: p.RocketCollection.Add(o); break;
                case ArmoryFamily.Legion: p.LegionCollection.Add(o); break;
                case ArmoryFamily.Shotgun: p.ShotgunCollection.Add(o); break;
                case ArmoryFamily.Nemesis: p.NemesisCollection.Add(o); break;
            }
        }
        foreach (int side in new[] { 0, 1 }) p.PreviewSide(slot, side, null);
        return p;
    }

    /// <summary>
    /// Always true, so the expected results below depend only on energy capacity and the duplicate
    /// limit.
    /// </summary>
    static bool FamilyAllowed(int slot, ArmoryEntry entry) => true;

    IEnumerator Start()
    {
        // Real-time wait, so it is unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(2f);
        foreach (int slot in MechRoster.Catalogue)
            for (int stars = 1; stars <= 6; stars++)
            {
                // An exception in one mech/star combination is recorded and the loop moves on.
                // Yielding one frame per combination spreads the work across frames.
                try { Matrix(slot, stars); }
                catch (Exception e) { errors.Add(e.ToString()); }
                yield return null;
            }
        try { TeslaVideo(); }
        catch (Exception e) { errors.Add(e.ToString()); }
        // Report lines: PASS or FAIL, application version, pair count, check count, error count,
        // then the error details.
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") +
            "\nVersion: " + Application.version +
            "\nPares: " + pairs + "\nComprobaciones: " + checks +
            "\nErrores: " + errors.Count + "\n" + string.Join("\n", errors));
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }

    void Matrix(int slot, int stars)
    {
        List<ArmoryEntry> entries = ArmorySearch.Entries();
        HangarProfile profile = Profile(slot, stars);
        // Capacity is taken from this profile's rank, so it changes with the star level.
        int capacity = EquipmentEconomy.MechCapacity(slot, profile);
        foreach (ArmoryEntry a in entries)
            foreach (ArmoryEntry b in entries)
            {
                pairs++;
                // Both sides are reset before every pair, so each pair starts from an empty mech.
                profile.PreviewSide(slot, 0, null); profile.PreviewSide(slot, 1, null);
                string reason; string name = slot + "/" + stars + " " + a.Name + " + " + b.Name;
                // Example: with capacity 16, an entry of energy 8 is expected to equip and one of
                // energy 24 is expected to be refused.
                bool firstExpected = FamilyAllowed(slot, a) && a.Energy <= capacity;
                bool first = profile.EquipSide(slot, 0, a, out reason);
                Check(first == firstExpected, "Primera: " + name + " " + reason);
                // When the first side is refused, the second side is not tried, but the pair was
                // already counted.
                if (!first) continue;
                // Example: with capacity 16, two identical 8-energy weapons are expected to be
                // refused on the second side unless the 1-star spec allows at least two copies.
                bool secondExpected = FamilyAllowed(slot, b) && a.Energy + b.Energy <= capacity &&
                    (!HangarProfile.SameWeapon(a, b) || b.Spec(1).EquipmentLimit >= 2);
                bool second = profile.EquipSide(slot, 1, b, out reason);
                Check(second == secondExpected, "Segunda: " + name + " " + reason);
                // Equipping side 1 must leave side 0 holding a.
                Check(HangarProfile.SameWeapon(profile.SideWeapon(slot, 0), a), "Derecha altera izquierda: " + name);
                Check(HangarProfile.SameWeapon(profile.SideWeapon(slot, 1), second ? b : null), "Rechazo/equipamiento incorrecto: " + name);
                if (second)
                {
                    // A JSON round trip followed by Normalize must preserve both sides.
                    HangarProfile loaded = JsonUtility.FromJson<HangarProfile>(JsonUtility.ToJson(profile));
                    loaded.Normalize();
                    Check(HangarProfile.SameWeapon(loaded.SideWeapon(slot, 0), a) && HangarProfile.SameWeapon(loaded.SideWeapon(slot, 1), b), "Persistencia: " + name);
                }
            }
    }

    void TeslaVideo()
    {
        // Needs a BeaconMode in the scene. Its saved profile, human profile and writer are kept
        // for restoring, and a JSON snapshot is kept to detect changes.
        BeaconMode mode = FindAnyObjectByType<BeaconMode>();
        HangarProfile saved = mode.Hangar, humanSaved = mode.Human.Profile;
        System.Action<HangarProfile> writer = mode.ProfileWriter;
        string snapshot = JsonUtility.ToJson(saved);
        HangarProfile profile = Profile(1, 1);
        // Takes the first star level that gives capacity 16. If none does, profile stays at 1 star
        // and the next Check records the failure.
        for (int s = 1; s <= 6; s++)
        {
            HangarProfile trial = Profile(1, s);
            if (EquipmentEconomy.MechCapacity(1, trial) == 16) { profile = trial; break; }
        }
        Check(EquipmentEconomy.MechCapacity(1, profile) == 16, "Tesla del video debe tener16 de energia");
        ReferenceEquipmentMenu m = mode.gameObject.AddComponent<ReferenceEquipmentMenu>();
        HangarWorkshop host = mode.GetComponent<HangarWorkshop>(); if (host == null) host = mode.gameObject.AddComponent<HangarWorkshop>();
        int oldPage = host.Page;
        try
        {
            // The test profile and a no-op writer are swapped in, so menu actions change only the
            // throwaway profile.
            typeof(BeaconMode).GetField("savedProfile", Private).SetValue(mode, profile);
            mode.Human.Profile = profile;
            mode.ProfileWriter = _ => { };
            typeof(ReferenceEquipmentMenu).GetField("mode", Private).SetValue(m, mode);
            typeof(ReferenceEquipmentMenu).GetField("host", Private).SetValue(m, host);
            typeof(ReferenceEquipmentMenu).GetField("storm", Private)
                .SetValue(m, mode.TryGetComponent(out StormRackArsenal arsenal) ? arsenal : mode.gameObject.AddComponent<StormRackArsenal>());
            m.Mech = 1; m.SetAccess(true); m.SelectWeaponSide(0, true);
            // Filters are set to missiles at energy 8 so later checks can confirm that selecting
            // and applying a weapon leaves them in place.
            m.Search.Category = ArmoryCategory.Missiles; m.Search.Energy = 8;
            ArmoryEntry starBreaker = new ArmoryEntry { Family = ArmoryFamily.StarBreaker, Energy = 8 };
            ArmoryEntry gemelas = new ArmoryEntry { Family = ArmoryFamily.Gemelas, Energy = 16 };
            // Each side receives a StarBreaker of energy 8, so the two together use the full 16.
            for (int side = 0; side < 2; side++)
            {
                m.PreviewWeaponFromList(starBreaker, side, true); m.FlushWeaponSelection();
                Check(m.Side == side && HangarProfile.SameWeapon(m.SelectedWeapon, starBreaker), "Tarjeta StarBreaker8 cambia familia/lado");
                Check(m.Search.Category == ArmoryCategory.Missiles && m.Search.Energy == 8, "Seleccion borra filtros");
                Check(m.ApplySelectedWeapon(), "Añadir requiere varios intentos lado" + side);
                Check(HangarProfile.SameWeapon(profile.SideWeapon(1, side), starBreaker), "No guarda StarBreaker8 lado" + side);
                Check(m.Search.Category == ArmoryCategory.Missiles && m.Search.Energy == 8, "Añadir borra filtros");
                Check(HangarProfile.SameWeapon(m.DraftWeapon(side), starBreaker), "Añadir deja borrador de otra arma");
            }
            Check(profile.SideEnergy(1) == 16, "Dos8 no suman16");
            string dual = JsonUtility.ToJson(profile);
            // The false flag marks a hover preview, which must leave both the profile JSON and
            // side 1's draft unchanged.
            m.PreviewWeaponFromList(gemelas, 1, false); m.FlushWeaponSelection();
            Check(JsonUtility.ToJson(profile) == dual && HangarProfile.SameWeapon(m.DraftWeapon(1), starBreaker), "Hover cambia el arma");
            m.ChooseWeapon(gemelas);
            // Gemelas at 16 on side 1, with 8 still on side 0, would total 24 against a capacity
            // of 16, so the apply must fail and the profile must stay identical.
            Check(!m.ApplySelectedWeapon(), "Acepta24/16");
            Check(JsonUtility.ToJson(profile) == dual, "Rechazo24/16 altera perfil");
            // Leaving and reopening the menu must show side 1's installed StarBreaker again.
            m.LeaveEquipmentMenu();
            m.SetAccess(true); m.SelectWeaponSide(1, true);
            Check(HangarProfile.SameWeapon(m.SelectedWeapon, starBreaker), "Reabrir pierde arma instalada");
        }
        finally
        {
            // Runs even if a step throws: it puts back the saved profile, human profile, writer
            // and page, and removes the added menu component.
            typeof(BeaconMode).GetField("savedProfile", Private).SetValue(mode, saved);
            mode.Human.Profile = humanSaved; mode.ProfileWriter = writer;
            host.Page = oldPage; Destroy(m);
        }
        // The saved profile must serialize exactly as it did before the test began.
        Check(JsonUtility.ToJson(saved) == snapshot, "Prueba modifica perfil real");
    }
}
