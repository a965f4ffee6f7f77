/*
 * Generates and caches one grey 128×128 repeating texture per surface kind and assigns it to a
 * material with the same tiling on both axes. Brightness stays near 0.92 so that the material
 * colour does the tinting.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Texturas procedurales del distrito: 0 estuco, 1 arena ondulada, 2 losas; el color lo pone el material.</summary>
public static class PlazaSurface
{
    static readonly Dictionary<int, Texture2D> textures = new Dictionary<int, Texture2D>();

    public static void Apply(Material material, int kind, int tiling)
    {
        // Also rebuilds when the cached texture was destroyed, since Unity then reports it as
        // null. Any kind other than 1 or 2 gets the stucco pattern, cached under its own key.
        if (!textures.TryGetValue(kind, out var texture) || texture == null) textures[kind] = texture = Build(kind);
        material.mainTexture = texture;
        material.mainTextureScale = new Vector2(tiling, tiling);
    }

    static Texture2D Build(int kind)
    {
        const int n = 128;
        var texture = new Texture2D(n, n, TextureFormat.RGB24, true) { name = kind == 1 ? "Arena del distrito" : kind == 2 ? "Losas de la plaza" : "Estuco del distrito", wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
        var pixels = new Color[n * n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                float u = x / (float)n, v = z / (float)n, light;
                float grain = Mathf.PerlinNoise(x * .31f + 11, z * .31f + 5) - .5f;
                // Sand: six ripple bands per tile along v, bent slightly by a sine of u, plus fine
                // grain.
                if (kind == 1) light = 1 + Mathf.Sin((v * 6 + .08f * Mathf.Sin(u * Mathf.PI * 2)) * Mathf.PI * 2) * .045f + grain * .08f;
                else if (kind == 2)
                {
                    // Cuatro losas por repetición, hiladas desplazadas media losa.
                    float row = v * 4, column = u * 4 + (Mathf.FloorToInt(row) % 2) * .5f;
                    // Distance to the nearest slab edge on either axis. For example, row 1.02
                    // gives .02, which is below .035, so that pixel becomes a dark .62 joint.
                    float joint = Mathf.Min(Mathf.Min(row - Mathf.Floor(row), 1 - (row - Mathf.Floor(row))), Mathf.Min(column - Mathf.Floor(column), 1 - (column - Mathf.Floor(column))));
                    // Each slab takes its own brightness from Perlin noise sampled at its whole
                    // cell coordinates.
                    light = (joint < .035f ? .62f : 1 + (Mathf.PerlinNoise(Mathf.Floor(column) * 3.7f, Mathf.Floor(row) * 5.3f) - .5f) * .12f) + grain * .06f;
                }
                else light = 1 + grain * .07f + (Mathf.PerlinNoise(x * .07f + 40, z * .07f + 9) - .5f) * .08f;
                light *= .92f; pixels[z * n + x] = new Color(light, light, light);
            }
        texture.SetPixels(pixels); texture.Apply();
        return texture;
    }
}
