/*
 * Offers a fixed list of eight avatars. Each Entry loads its image on first access to Image from
 * Resources by its id, falls back to an emblem painted in code with its tint, and keeps the result
 * for later calls. Find matches an id exactly, and Selected falls back to the first entry when the
 * id is unknown.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Imágenes de perfil que un piloto puede elegir. La imagen sale de Resources/UI/PilotAvatars/&lt;id&gt;;
/// si falta, se pinta un emblema propio con el color de la insignia.</summary>
public static class PilotAvatarCatalog
{
    public sealed class Entry
    {
        public readonly string Id, Name;
        readonly Color tint;
        Texture2D image;
        public Entry(string id, string name, Color tint) { Id = id; Name = name; this.tint = tint; }
        /// <summary>
        /// The loaded or generated texture is cached in image, so the emblem is built once per
        /// entry.
        /// </summary>
        public Texture2D Image { get { if (image == null) image = Resources.Load<Texture2D>("UI/PilotAvatars/" + Id) ?? Emblem(Name, tint); return image; } }
    }

    static readonly Entry[] entries =
    {
        new Entry("halcon", "Halcón", new Color(.95f, .55f, .12f)),
        new Entry("lince", "Lince", new Color(.2f, .7f, 1f)),
        new Entry("cobra", "Cobra", new Color(.25f, .85f, .35f)),
        new Entry("orca", "Orca", new Color(.15f, .3f, .75f)),
        new Entry("zorro", "Zorro", new Color(.9f, .3f, .1f)),
        new Entry("buho", "Búho", new Color(.7f, .55f, .35f)),
        new Entry("puma", "Puma", new Color(.85f, .75f, .2f)),
        new Entry("draco", "Draco", new Color(.7f, .2f, .95f)),
    };

    public static IReadOnlyList<Entry> Entries => entries;

    public static Entry Find(string id)
    {
        // Null or empty ids return null without scanning.
        if (string.IsNullOrEmpty(id)) return null;
        // Comparison is exact and case-sensitive; the first matching entry in list order wins.
        foreach (var entry in entries) if (entry.Id == id) return entry;
        return null;
    }

    /// <summary>La imagen elegida, o la primera del catálogo si el piloto aún no eligió.</summary>
    public static Entry Selected(string id) { return Find(id) ?? (entries.Length > 0 ? entries[0] : null); }

    static Texture2D Emblem(string name, Color tint)
    {
        const int size = 96;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Avatar " + name, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[size * size];
        var dark = new Color(.03f, .05f, .09f);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // u and v are pixel-centre coordinates in −0.5..0.5; SetPixels puts row 0 at the
                // bottom, so v grows upward. The background goes from dark at the top (v≈.5 gives
                // 0) to the dimmed tint at the bottom (clamped to 1).
                float u = (x + .5f) / size - .5f, v = (y + .5f) / size - .5f;
                float background = Mathf.Clamp01(.5f - v);
                Color c = Color.Lerp(dark, tint * .55f, background);
                // Casco: cúpula superior, visor y hombros.
                bool helmet = u * u / .075f + (v - .08f) * (v - .08f) / .09f < 1f && v > -.16f;
                bool visor = Mathf.Abs(v - .08f) < .045f && Mathf.Abs(u) < .19f;
                // The shoulders are an ellipse centred on the bottom edge (v=−.5), kept only below
                // v=−.2.
                bool shoulders = v < -.2f && u * u / .16f + (v + .5f) * (v + .5f) / .1f < 1f;
                if (helmet || shoulders) c = Color.Lerp(tint, Color.white, .18f);
                // The visor is tested after the helmet so it overrides it: a band .09 tall and .38
                // wide.
                if (visor) c = new Color(.05f, .08f, .14f);
                // Multiplying a Color by a float also scales alpha, so alpha is forced back to
                // opaque.
                c.a = 1;
                pixels[y * size + x] = c;
            }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }
}
