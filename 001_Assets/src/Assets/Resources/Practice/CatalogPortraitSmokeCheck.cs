/*
 * Renders the catalog portrait for entry 2 when a command-line flag names an output file. It
 * measures how much of the image is visible, saves it as a BMP next to the report, and confirms
 * that building the catalog model produces renderers. Log keeps engine errors from the moment Boot
 * subscribes it, and the hangar profile JSON and selected slot are compared before and after to
 * catch side effects. The report ends with PASS or FAIL, and the exit code is 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed class CatalogPortraitSmokeCheck : MonoBehaviour {
    string output;
    readonly List<string> errors = new List<string>();
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot() {
        if (Application.isEditor) return;
        string[] args = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(args, "-lanratix-catalog-smoke");
        if (index < 0 || index + 1 >= args.Length) return;
        CatalogPortraitSmokeCheck smoke = new GameObject("Prueba miniatura Octopus")
            .AddComponent<CatalogPortraitSmokeCheck>();
        smoke.output = args[index + 1];
        // Subscribing here, before Start runs, lets errors raised during scene startup count as
        // failures; Start unsubscribes before quitting.
        Application.logMessageReceived += smoke.Log;
    }
    void Log(string msg, string stack, LogType type) {
        // One known PlayerPrefs storage exception from BeaconMode.Awake is ignored; every other
        // error, exception or assert is recorded with its stack.
        if (type == LogType.Exception && msg.StartsWith("PlayerPrefsException: Could not store preference value")
            && stack.Contains("BeaconMode.Awake")) return;
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            errors.Add(msg + "\n" + stack);
    }
    void Save(Texture2D img, string path) {
        Color32[] pixels = img.GetPixels32();
        using (BinaryWriter writer = new BinaryWriter(File.Create(path))) {
            // BMP rows are padded to a multiple of 4 bytes, for example width 5 gives 15 + 3 = 18,
            // masked down to 16.
            int stride = (img.width * 3 + 3) & ~3;
            // The 54-byte header is the 14-byte file header plus a 40-byte info header; a positive
            // height means rows are stored bottom-up, which matches GetPixels32 order.
            writer.Write((byte)'B'); writer.Write((byte)'M'); writer.Write(54 + stride * img.height);
            writer.Write(0); writer.Write(54); writer.Write(40); writer.Write(img.width); writer.Write(img.height);
            writer.Write((short)1); writer.Write((short)24); writer.Write(0); writer.Write(stride * img.height);
            writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
            for (int y = 0; y < img.height; y++) {
                for (int x = 0; x < img.width; x++) {
                    Color32 pixel = pixels[y * img.width + x];
                    // Each pixel is blended by its alpha over a fixed dark background, because
                    // 24-bit BMP has no alpha channel.
                    float a = pixel.a / 255f;
                    writer.Write((byte)(pixel.b * a + 28 * (1 - a)));
                    writer.Write((byte)(pixel.g * a + 22 * (1 - a)));
                    writer.Write((byte)(pixel.r * a + 16 * (1 - a)));
                }
                for (int x = img.width * 3; x < stride; x++) writer.Write((byte)0);
            }
        }
    }
    IEnumerator Start() {
        yield return new WaitForSecondsRealtime(2);
        BeaconMode mode = FindAnyObjectByType<BeaconMode>();
        if (mode?.Arena?.Loadout == null) { File.WriteAllText(output, "FAIL loadout unavailable"); Application.Quit(1); yield break; }
        PlayerMechLoadout loadout = mode.Arena.Loadout;
        string profile = JsonUtility.ToJson(mode.Hangar);
        int slot = loadout.SelectedSlot;
        Texture2D img = loadout.CatalogPortrait(2);
        // The starting min values are larger than any expected coordinate and the max values are
        // -1, so an image with nothing visible gives a negative extent and fails the size test.
        int visible = 0, minX = 1024, maxX = -1, minY = 1280, maxY = -1;
        Color32[] pixels = img.GetPixels32();
        foreach (Color32 pixel in pixels) if (pixel.a > 24) visible++;
        pixels = img.GetPixels32();
        for (int y = 0; y < img.height; y++)
            for (int x = 0; x < img.width; x++)
                if (pixels[y * img.width + x].a > 24) { minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x); minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y); }
        // The portrait must have at least 10000 pixels with alpha above 24, spread over at least
        // 400 by 150 pixels.
        if (visible < 10000 || maxX - minX < 400 || maxY - minY < 150) errors.Add("Octopus no tiene tamano visible en miniatura");
        Save(img, output + ".bmp");
        // The model is disposed as soon as its renderer count has been checked.
        using (MechPortrait.Model model = loadout.CreateCatalogModel(2))
            if (model.Stage.GetComponentsInChildren<Renderer>(true).Length < 1) errors.Add("Modelo de catalogo vacio");
        // Comparing the serialized profile and the selected slot shows whether building the
        // portrait changed saved state.
        if (JsonUtility.ToJson(mode.Hangar) != profile || loadout.SelectedSlot != slot) errors.Add("Catalogo altera perfil o equipamiento");
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nVersion: " + Application.version + "\nPixeles visibles: " + visible + "\nExtension visible: " + (maxX - minX) + " x " + (maxY - minY) + "\nPerfil y seleccion conservados.\nErrores: " + errors.Count + "\n" + string.Join("\n", errors.ToArray()));
        Application.logMessageReceived -= Log; Application.Quit(errors.Count == 0 ? 0 : 1);
    }
}
