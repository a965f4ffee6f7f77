/*
 * Renders white anti-aliased reticle and readiness-arc shapes into 128×128 textures from distance
 * fields and draws them tinted through immediate-mode GUI. Texture and Arc build each shape once
 * and keep it in the shared dictionary, so later calls reuse it. Draw and DrawReadiness lay a dark
 * or light outline version under a coloured fill version in a square of 64×scale pixels, and they
 * must run during GUI drawing. Both put GUI.color back as it was before returning.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ModernSight
{
    /// <summary>
    /// Holds generated textures under int keys: reticle styles use style*2 plus one for the
    /// outline, and arcs start at 100. A cached texture that has since been destroyed compares
    /// equal to null, so it is built again.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> textures = new Dictionary<int, Texture2D>();

    /// <summary>
    /// Projects point onto the line through a and b, clamps the fraction to 0..1 so the nearest
    /// point stays on the segment, and returns the distance to it.
    /// </summary>
    private static float Segment(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        return Vector2.Distance(point, a + ab * Mathf.Clamp01(Vector2.Dot(point - a, ab) / ab.sqrMagnitude));
    }

    private static Texture2D Texture(int style, bool outline)
    {
        int key = style * 2 + (outline ? 1 : 0);
        if (textures.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
        Texture2D value = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        Color[] pixels = new Color[128 * 128];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // Maps pixel centres onto a -32..32 unit grid at two pixels per unit, e.g. pixel 0
                // becomes -31.75 and pixel 127 becomes 31.75.
                Vector2 point = new Vector2((x + 0.5f) / 2f - 32f, (y + 0.5f) / 2f - 32f);
                // Every style except 3 starts from a filled dot of radius 1, whose distance is
                // negative inside; style 3 has no dot.
                float distance = style == 3 ? 100f : point.magnitude - 1f;
                if (style == 1) distance = Mathf.Min(distance, Mathf.Abs(point.magnitude - 11f));
                if (style == 2) foreach (Vector2 direction in new[] { Vector2.up, Vector2.down, Vector2.left, Vector2.right })
                        distance = Mathf.Min(distance, Segment(point, direction * 6f, direction * 16f));
                if (style == 4)
                    distance = Mathf.Min(distance, Mathf.Min(ArcDistance(point, 0), ArcDistance(point, 1)));
                if (style == 3)
                {
                    for (int index = 0; index < 12; index++)
                    {
                        // Twelve 30° chords of radius 17, starting at -15°, join into a dodecagon,
                        // and four ticks from 18 to 22 sit outside it.
                        float first = (index * 30 - 15) * Mathf.Deg2Rad;
                        float second = ((index + 1) * 30 - 15) * Mathf.Deg2Rad;
                        distance = Mathf.Min(distance, Segment(point, new Vector2(Mathf.Cos(first), Mathf.Sin(first)) * 17f,
                            new Vector2(Mathf.Cos(second), Mathf.Sin(second)) * 17f));
                    }
                    foreach (Vector2 direction in new[] { Vector2.up, Vector2.down, Vector2.left, Vector2.right })
                        distance = Mathf.Min(distance, Segment(point, direction * 18f, direction * 22f));
                }
                float thickness = outline ? 1.8f : (style == 3 ? 1f : 0.65f);
                // Alpha is 1 within thickness of the shape and drops to 0 over the next half unit,
                // i.e. one pixel; e.g. thickness 0.65 at distance 0.9 gives (1.15 − 0.9) × 2 =
                // 0.5. Pixels stay white so GUI.color supplies the tint.
                pixels[y * 128 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01((thickness + 0.5f - distance) * 2f));
            }
        }
        value.SetPixels(pixels); value.Apply(); textures[key] = value;
        return value;
    }

    private static float ArcDistance(Vector2 point, int side)
    {
        // Brings the angle into 0..360 and clamps it to 190–255° or 285–350°, so points outside
        // the span measure to a clamped end of the radius-20 arc.
        float angle = Mathf.Repeat(Mathf.Atan2(point.y, point.x) * Mathf.Rad2Deg, 360f);
        angle = Mathf.Clamp(angle, side == 0 ? 190 : 285, side == 0 ? 255 : 350) * Mathf.Deg2Rad;
        return Vector2.Distance(point, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 20f);
    }

    private static Texture2D Arc(int side, bool outline)
    {
        int key = 100 + side * 2 + (outline ? 1 : 0);
        if (textures.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
        Texture2D value = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        Color[] pixels = new Color[128 * 128];
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                float distance = ArcDistance(new Vector2((x + 0.5f) / 2f - 32f, (y + 0.5f) / 2f - 32f), side);
                pixels[y * 128 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(((outline ? 2f : .85f) + .5f - distance) * 2f));
            }
        value.SetPixels(pixels); value.Apply(); textures[key] = value;
        return value;
    }

    public static void DrawReadiness(Vector2 centre, Color left, Color right, float scale = 1)
    {
        var old = GUI.color;
        var rect = new Rect(centre.x - 32 * scale, centre.y - 32 * scale, 64 * scale, 64 * scale);
        Draw(centre, 0, Color.white, scale);
        for (int side = 0; side < 2; side++)
        {
            Color value = side == 0 ? left : right;
            // Picks a pale outline for dark side colours (grayscale below 0.25) and a near-black
            // one otherwise, so the arc stays visible against its own fill.
            GUI.color = value.grayscale < .25f ? new Color(.80f, .90f, 1, .90f)
                : new Color(.015f, .025f, .04f, .95f);
            GUI.DrawTexture(rect, Arc(side, true));
            GUI.color = value; GUI.DrawTexture(rect, Arc(side, false));
        }
        GUI.color = old;
    }

    public static void Draw(Vector2 c, int style, Color color, float scale = 1)
    {
        var old = GUI.color;
        var r = new Rect(c.x - 32 * scale, c.y - 32 * scale, 64 * scale, 64 * scale);
        // The outline alpha follows the fill colour's alpha, so fading the colour fades both
        // layers.
        GUI.color = new Color(.015f, .03f, .05f, color.a * .9f);
        GUI.DrawTexture(r, Texture(style, true));
        GUI.color = color; GUI.DrawTexture(r, Texture(style, false));
        GUI.color = old;
    }
}
