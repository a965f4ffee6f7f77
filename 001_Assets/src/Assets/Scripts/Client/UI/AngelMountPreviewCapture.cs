/*
 * Builds preview images of the Angel weapon mounts, then quits. It only runs in a player build
 * started with the flag followed by an output path. After a two-second wait, Start equips each of
 * five weapon families on both sides of a copied profile and renders a hangar orbit view for each.
 * It then renders the front view with the copy swapped in as the player's profile for that one
 * call. Picture reads each render back and writes it as an uncompressed 24-bit BMP. A short text
 * report is written to the output path itself.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// Captura de verificación del arnés Angel Espectro R7 sobre los acoples del
/// DeathAngel. Se activa sólo con -lanratix-angel-mount-preview: renderiza la
/// vista de cada familia de armas y la vista frontal del Hangar, guarda las
/// imágenes y sale.
/// </summary>
public sealed class AngelMountPreviewCapture : MonoBehaviour
{
    /// <summary>
    /// Base path from the command line: each image is saved as this path plus a suffix and ".bmp",
    /// and the report overwrites the bare path.
    /// </summary>
    string output;

    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        if (Application.isEditor) return;
        var args = Environment.GetCommandLineArgs();
        int at = Array.IndexOf(args, "-lanratix-angel-mount-preview");
        // The flag must be followed by a value; if it is the last argument, or absent, no capture
        // object is created.
        if (at < 0 || at + 1 >= args.Length) return;
        var go = new GameObject("Vista de acople Angel");
        go.AddComponent<AngelMountPreviewCapture>().output = args[at + 1];
    }

    void Picture(Texture image, string suffix)
    {
        var previous = RenderTexture.active;
        // ReadPixels copies from RenderTexture.active, so the texture is made active here and the
        // previous one is restored after writing.
        RenderTexture.active = (RenderTexture)image;
        var shot = new Texture2D(image.width, image.height,
                                 TextureFormat.RGBA32, false);
        shot.ReadPixels(new Rect(0, 0, image.width, image.height), 0, 0);
        shot.Apply();
        var pixels = shot.GetPixels32();
        using (var bmp = new BinaryWriter(File.Create(output + suffix + ".bmp")))
        {
            // BMP rows must fill a multiple of four bytes: a width of 101 gives 303 bytes, and
            // (303 + 3) & ~3 = 304, so one zero byte is written at the end of each row.
            int rowBytes = (shot.width * 3 + 3) & ~3;
            bmp.Write((byte)'B'); bmp.Write((byte)'M');
            // The file size is the 54-byte header (a 14-byte file header plus the 40-byte info
            // header) plus the padded pixel data.
            bmp.Write(54 + rowBytes * shot.height);
            bmp.Write(0);
            bmp.Write(54);
            bmp.Write(40);
            bmp.Write(shot.width);
            // A positive height marks rows as stored bottom-up, which matches the order
            // GetPixels32 returns them, so the loop below needs no flip.
            bmp.Write(shot.height);
            bmp.Write((short)1);
            bmp.Write((short)24);
            bmp.Write(0);
            bmp.Write(rowBytes * shot.height);
            bmp.Write(0); bmp.Write(0); bmp.Write(0); bmp.Write(0);
            for (int y = 0; y < shot.height; y++)
            {
                for (int x = 0; x < shot.width; x++)
                {
                    var c = pixels[y * shot.width + x];
                    // Mezcla según alfa contra el fondo 16/22/28.
                    float k = c.a / 255f;
                    // BMP stores blue, green, red. A fully transparent pixel (k = 0) becomes red
                    // 16, green 22, blue 28, and an opaque one keeps its own colour.
                    bmp.Write((byte)(c.b * k + 28f * (1f - k)));
                    bmp.Write((byte)(c.g * k + 22f * (1f - k)));
                    bmp.Write((byte)(c.r * k + 16f * (1f - k)));
                }
                for (int pad = shot.width * 3; pad < rowBytes; pad++) bmp.Write((byte)0);
            }
        }
        Destroy(shot);
        RenderTexture.active = previous;
    }

    IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        var beacon = FindAnyObjectByType<BeaconMode>();
        // All equipment changes go to a copy. OwnedMechs[0] is set only on that copy so mech 0 can
        // be previewed.
        var profile = beacon.Human.Profile.Copy();
        profile.OwnedMechs[0] = true;
        var view = gameObject.AddComponent<HangarOrbitView>();
        var families = new[]
        {
            ArmoryFamily.Gemelas, ArmoryFamily.Legion,
            ArmoryFamily.Shotgun, ArmoryFamily.StarBreaker,
            ArmoryFamily.RocketLuncher
        };
        foreach (var family in families)
        {
            // Legion and Shotgun get 4 energy; the other three families get 6.
            int ammo = family == ArmoryFamily.Legion ||
                       family == ArmoryFamily.Shotgun ? 4 : 6;
            for (int side = 0; side < 2; side++)
                profile.PreviewSide(0, side, new ArmoryEntry
                {
                    Family = family,
                    Energy = ammo
                });
            var view_image = view.RenderView(beacon, 0, profile,
                "preview-" + family, false);
            Picture(view_image, "-" + family);
        }

        for (int side = 0; side < 2; side++)
            profile.PreviewSide(0, side, new ArmoryEntry
            {
                Family = ArmoryFamily.Gemelas,
                Energy = 6
            });
        // Se captura la misma vista frontal que usa la sala con el perfil de
        // prueba; el perfil del jugador sólo se sustituye durante la captura.
        var humanProfile = beacon.Human.Profile;
        beacon.Human.Profile = profile;
        // With a null profile the view reads beacon.Human.Profile, which is why the copy was
        // assigned there on the line above and is put back right after.
        var frente = view.RenderView(beacon, 0, null, "home-front:angel-mount", false);
        Picture(frente, "-frente");
        beacon.Human.Profile = humanProfile;

        File.WriteAllText(output,
            "Vistas generadas con todas las familias de armas. Perfil guardado sin modificar.\nVersion: " + Application.version);
        Destroy(view);
        Application.Quit(0);
    }
}
