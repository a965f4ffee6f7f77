/*
 * Runs a command-line smoke test of the mech preview in a player build. Start swaps a modified
 * copy of the hangar profile into BeaconMode, renders mech 0 through HangarOrbitView and counts
 * the renderers that use each weapon material. It also checks that preview keys change with the
 * weapons and that the equipment menu's inspection profile leaves the profile untouched. Snapshots
 * go to BMP files, and the originals are restored afterwards. Unexpected error logs collected by
 * Log count as failures, and the report text and exit code show PASS or FAIL.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>Exercises the reference-style weapons workflow without changing meaning of the profile.</summary>
public sealed class EquippedMechPreviewSmokeCheck : MonoBehaviour
{
    /// <summary>
    /// The list gathers failed checks and unexpected logged errors, output is the report path and
    /// the prefix for snapshot files, and checks counts every Check call.
    /// </summary>
    readonly List<string> errors = new List<string>();
    string output; int checks;
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot()
    {
        if (Application.isEditor) return;
        string[] args = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(args, "-lanratix-equipped-preview-smoke");
        // The flag needs a following value, so with arguments game,
        // -lanratix-equipped-preview-smoke, out.txt the index is 1 and output becomes out.txt.
        if (index < 0 || index + 1 >= args.Length) return;
        EquippedMechPreviewSmokeCheck check = new GameObject("Prueba vista mech con armas").AddComponent<EquippedMechPreviewSmokeCheck>();
        check.output = args[index + 1]; Application.logMessageReceived += check.Log;
    }
    void Log(string msg, string stack, LogType type)
    {
        // A PlayerPrefsException whose stack passes through BeaconMode.Awake is tolerated, while
        // every other error, exception or assert is recorded.
        bool expected = type == LogType.Exception && msg.StartsWith("PlayerPrefsException: Could not store preference value") && stack.Contains("BeaconMode.Awake");
        if ((type == LogType.Error || type == LogType.Exception || type == LogType.Assert) && !expected) errors.Add(msg + "\n" + stack);
    }
    /// <summary>
    /// Passing checks are counted too, so the report total includes them.
    /// </summary>
    void Check(bool ok, string message) { checks++; if (!ok) errors.Add(message); }
    int Parts(HangarOrbitView orbit, string material)
    {
        // The rendered stage is reached through HangarOrbitView's private model field.
        Transform stage = ((MechPortrait.Model)typeof(HangarOrbitView).GetField("model", Private).GetValue(orbit)).Stage.transform;
        // Inactive renderers are included, and a renderer with several matching materials still
        // counts once.
        return stage.GetComponentsInChildren<Renderer>(true).Count(r => r.sharedMaterials.Any(m => m != null && m.name.Contains(material)));
    }
    void Picture(Texture tex, string suffix)
    {
        // ReadPixels reads from RenderTexture.active, so the texture is made active for the copy
        // and the previous target is restored afterwards.
        RenderTexture old = RenderTexture.active; RenderTexture.active = (RenderTexture)tex;
        Texture2D image = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        // The file name appends the suffix to the report path, for example out.txt-gemelas.bmp.
        image.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0); image.Apply(); Save(image, output + suffix + ".bmp");
        Destroy(image); RenderTexture.active = old;
    }
    void Save(Texture2D img, string path)
    {
        Color32[] pixels = img.GetPixels32();
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            // Each row takes 3 bytes per pixel, rounded up to a multiple of 4, so a width of 5
            // gives 15 bytes rounded up to 16.
            int stride = img.width * 3 + 3 & ~3;
            // The offset of 54 is the 14-byte file header plus the 40-byte info header, and the
            // size field counts the whole file.
            w.Write((byte)'B'); w.Write((byte)'M'); w.Write(54 + stride * img.height); w.Write(0); w.Write(54); w.Write(40);
            // A positive height marks the rows as bottom-up, followed by 1 plane, 24 bits per
            // pixel, no compression, and zero for resolution and palette.
            w.Write(img.width); w.Write(img.height); w.Write((short)1); w.Write((short)24); w.Write(0); w.Write(stride * img.height); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            // GetPixels32 starts at the bottom row, which matches the bottom-up order of the file.
            for (int y = 0; y < img.height; y++)
            {
                for (int x = 0; x < img.width; x++)
                {
                    Color32 p = pixels[y * img.width + x]; float a = p.a / 255f;
                    // Alpha is blended over a fixed dark background in BGR order, so a fully
                    // transparent pixel writes 28, 22, 16.
                    w.Write((byte)(p.b * a + 28 * (1 - a))); w.Write((byte)(p.g * a + 22 * (1 - a))); w.Write((byte)(p.r * a + 16 * (1 - a)));
                }
                // Padding fills each row out to the stride.
                for (int x = img.width * 3; x < stride; x++) w.Write((byte)0);
            }
        }
    }
    IEnumerator Start()
    {
        // The two-second wait is in real time, so it is unaffected by timeScale.
        yield return new WaitForSecondsRealtime(2f);
        BeaconMode mode = FindAnyObjectByType<BeaconMode>();
        // Without a loadout or a human player, the report says FAIL and the process exits with
        // code 1.
        if (mode?.Arena?.Loadout == null || mode.Human == null) { File.WriteAllText(output, "FAIL: loadout no disponible"); Application.Quit(1); yield break; }
        HangarProfile original = mode.Hangar, humanOriginal = mode.Human.Profile;
        int selected = mode.Arena.Loadout.SelectedSlot;
        // The JSON snapshot lets the test confirm later that the original profile was never
        // mutated.
        string originalJson = JsonUtility.ToJson(original);
        HangarProfile p = original.Copy();
        // The copy owns and equips mech 0 and receives a Gemelas of energy 6 for each side.
        p.OwnedMechs[0] = true; p.AngelStars = 2; p.Equipped[0] = true;
        p.GeminiCollection.Add(new OwnedGemini { Energy = 6, Stars = 1 });
        p.PreviewSide(0, 0, new ArmoryEntry { Family = ArmoryFamily.Gemelas, Energy = 6 });
        p.PreviewSide(0, 1, new ArmoryEntry { Family = ArmoryFamily.Gemelas, Energy = 6 });
        // Both BeaconMode's private saved profile and the human's profile point at the copy, so
        // the renders use it.
        typeof(BeaconMode).GetField("savedProfile", Private).SetValue(mode, p); mode.Human.Profile = p;
        HangarOrbitView orbit = mode.gameObject.AddComponent<HangarOrbitView>();
        Check(ReferenceEquipmentMenu.MechPreviewShowsEquipment(p, 0), "Mech propio aún pide solo cuerpo");
        // When mech 0 is not owned, the preview must fall back to the body only.
        HangarProfile ajeno = p.Copy(); ajeno.OwnedMechs[0] = false;
        Check(!ReferenceEquipmentMenu.MechPreviewShowsEquipment(ajeno, 0), "Mech ajeno muestra equipamiento personal");
        string key = ReferenceEquipmentMenu.MechPreviewKey(p, 0);
        // A fresh copy must produce the same key, so reloading the profile keeps the preview.
        Check(ReferenceEquipmentMenu.MechPreviewKey(p.Copy(), 0) == key, "No conserva selección al volver/cargar perfil");
        // The last argument asks for a body-only render when equipment is not shown.
        Texture model = orbit.RenderView(mode, 0, null, key, !ReferenceEquipmentMenu.MechPreviewShowsEquipment(p, 0));
        Check(model != null && Parts(orbit, "GemelasMeshy") == 2, "Falta una o ambas Gemelas en el mech propio");
        Picture(model, "-gemelas");
        p.LegionCollection.Add(new OwnedGemini { Energy = 4, Stars = 1 });
        // Side 1 switches to Legion, so the key must change and exactly one renderer of each
        // weapon must remain.
        p.PreviewSide(0, 1, new ArmoryEntry { Family = ArmoryFamily.Legion, Energy = 4 });
        string next = ReferenceEquipmentMenu.MechPreviewKey(p, 0);
        Check(next != key, "Cambio lateral no invalida vista");
        model = orbit.RenderView(mode, 0, null, next, !ReferenceEquipmentMenu.MechPreviewShowsEquipment(p, 0));
        Check(Parts(orbit, "GemelasMeshy") == 1 && Parts(orbit, "LegionMeshy") == 1, "Vista conserva arma anterior tras cambio");
        Picture(model, "-cambio");
        // Clearing side 0 should leave only the Legion renderer.
        p.PreviewSide(0, 0, null);
        key = ReferenceEquipmentMenu.MechPreviewKey(p, 0);
        model = orbit.RenderView(mode, 0, null, key, !ReferenceEquipmentMenu.MechPreviewShowsEquipment(p, 0));
        Check(Parts(orbit, "GemelasMeshy") == 0 && Parts(orbit, "LegionMeshy") == 1, "Vista no refleja retirada de arma");
        ReferenceEquipmentMenu menu = mode.gameObject.AddComponent<ReferenceEquipmentMenu>();
        menu.Mech = 0;
        // The menu's private fields are set by reflection to simulate an unconfirmed draft with
        // Gemelas on both sides, marked as changed.
        typeof(ReferenceEquipmentMenu).GetField("mode", Private).SetValue(menu, mode);
        typeof(ReferenceEquipmentMenu).GetField("draftSlot", Private).SetValue(menu, 0);
        typeof(ReferenceEquipmentMenu).GetField("draft", Private).SetValue(menu, new[] { new ArmoryEntry { Family = ArmoryFamily.Gemelas, Energy = 6 }, new ArmoryEntry { Family = ArmoryFamily.Gemelas, Energy = 6 } });
        typeof(ReferenceEquipmentMenu).GetField("dirtySide", Private).SetValue(menu, new[] { true, true });
        string beforeInspect = JsonUtility.ToJson(p);
        // The inspection profile must carry the draft weapons while p stays byte-for-byte the same
        // in JSON.
        HangarProfile inspected = menu.MechInspectionProfile();
        Check(HangarProfile.SameWeapon(inspected.SideWeapon(0, 0), new ArmoryEntry { Family = ArmoryFamily.Gemelas, Energy = 6 }) &&
            HangarProfile.SameWeapon(inspected.SideWeapon(0, 1), new ArmoryEntry { Family = ArmoryFamily.Gemelas, Energy = 6 }), "Volver a Mech pierde selección de vista previa");
        Check(JsonUtility.ToJson(p) == beforeInspect, "Vista previa equipa o cobra sin confirmar");
        // The inspected profile is passed explicitly, with equipment shown.
        model = orbit.RenderView(mode, 0, inspected, ReferenceEquipmentMenu.MechPreviewKey(inspected, 0), false);
        Check(Parts(orbit, "GemelasMeshy") == 2, "Selección comprada no se monta en inspección");
        Picture(model, "-seleccion-sin-confirmar");
        Destroy(menu); Destroy(orbit);
        // The original profiles and the selected slot are restored before the final checks compare
        // them.
        typeof(BeaconMode).GetField("savedProfile", Private).SetValue(mode, original); mode.Human.Profile = humanOriginal; mode.Arena.Loadout.Select(selected);
        Check(JsonUtility.ToJson(original) == originalJson, "Vista modifica perfil original"); Check(mode.Arena.Loadout.SelectedSlot == selected, "Vista modifica mech seleccionado");
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nVersión: " + Application.version + "\nComprobaciones: " + checks + "\nMech propio con Gemelas izquierda/derecha, recarga del perfil, cambio lateral, retirada, mech ajeno y perfil original conservado.\nErrores: " + errors.Count + "\n" + string.Join("\n", errors));
        // Exit code 0 means every check passed, and 1 means at least one error.
        Application.logMessageReceived -= Log; Application.Quit(errors.Count == 0 ? 0 : 1);
    }
}
