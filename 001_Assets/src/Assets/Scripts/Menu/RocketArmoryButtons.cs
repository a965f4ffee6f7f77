/*
 * Draws a slanted, glowing menu button in immediate-mode GUI from generated textures cached per
 * tone. Make fills a 440 × 108 texture pixel by pixel, using Edge's signed distance to the outline
 * to choose the outer glow, the border bands and a vertical gradient fill. Button chooses the
 * tone, with hover overriding it, builds the shadow and face on first use, draws shadow, face and
 * fitted label, and returns the click from an invisible button.
 */
using UnityEngine;

public static class RocketArmoryButtons
{
    /// <summary>
    /// One cached face per tone; tone must lie in 0..3.
    /// </summary>
    static readonly Texture2D[] faces = new Texture2D[4];
    static Texture2D shadow;

    /// <summary>
    /// Signed distance in pixels to an inset outline whose sides slant by up to 25 px toward the
    /// top and bottom; positive inside, negative outside.
    /// </summary>
    static float Edge(float x, float y, float w, float h, float inset)
    {
        float slant = 25f * Mathf.Abs((y - h * .5f) / (h * .5f - inset));
        return Mathf.Min(Mathf.Min(x - inset - slant, w - 1 - x - inset - slant), Mathf.Min(y - inset, h - 1 - y - inset));
    }

    static Texture2D Make(int tone, bool shade = false)
    {
        const int width = 440, height = 108;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Row counted from the top, since texture row 0 is the bottom.
                float upward = height - 1 - y;
                float edge = Edge(x, upward, width, height, 8f);
                Color color;
                // Shadow: dark and 0.9 opaque inside, fading outside.
                if (shade) color = new Color(.004f, .001f, .008f, edge >= 0 ? .9f : Mathf.Exp(edge * .25f) * .8f);
                else if (edge < 0) color = new Color(.58f, .025f, .9f, Mathf.Exp(edge * .4f) * .45f);
                else if (edge < 4) color = new Color(.79f, .27f, 1f);
                else if (edge < 7) color = new Color(.42f, .025f, .65f);
                else if (edge < 10) color = upward < 54 ? new Color(.75f, .59f, .82f) : new Color(.035f, .005f, .06f);
                else
                {
                    // The gradient runs from row 15 to row 93 from the top.
                    float p = Mathf.Clamp01((upward - 15) / 78f);
                    // Tones 1 and 3 are purple, 2 blue, anything else grey.
                    color = tone == 1 || tone == 3 ? Color.Lerp(new Color(.65f, .025f, .9f), new Color(.16f, .003f, .28f), p)
                        : tone == 2 ? Color.Lerp(new Color(.17f, .39f, .6f), new Color(.025f, .06f, .14f), p)
                        : Color.Lerp(new Color(.15f, .14f, .17f), new Color(.018f, .017f, .025f), p);
                }
                // Tone 3, the bright hover, tints everything pink, more strongly in the fill.
                if (tone == 3 && !shade) color = Color.Lerp(color, new Color(.96f, .34f, 1f, color.a), edge >= 10 ? .34f : .18f);
                pixels[y * width + x] = color;
            }
        texture.SetPixels(pixels);
        // The second true makes the texture non-readable, releasing its CPU copy.
        texture.Apply(false, true);
        return texture;
    }

    public static bool Button(Rect r, string label, int tone = 0, int size = 26, bool brightHover = false)
    {
        // Hover replaces the passed tone while GUI is enabled.
        if (GUI.enabled && r.Contains(Event.current.mousePosition)) tone = brightHover ? 3 : 1;
        if (shadow == null) shadow = Make(0, true);
        if (faces[tone] == null) faces[tone] = Make(tone);
        Color old = GUI.color;
        GUI.color = Color.white;
        // Shadow drawn larger and shifted down behind the face.
        GUI.DrawTexture(new Rect(r.x - 6, r.y + 7, r.width + 12, r.height + 8), shadow);
        // Values above 1 brighten the face on hover.
        GUI.color = r.Contains(Event.current.mousePosition) && GUI.enabled
            ? new Color(1.12f, 1.12f, 1.12f)
            : Color.white;
        GUI.DrawTexture(r, faces[tone]);
        GUI.color = old;
        SettingsVisualStyle.FittedButtonText(new Rect(r.x + r.width * .09f, r.y + 5, r.width * .82f, r.height - 10), label, size);
        // The click area is inset 15 px on each side, away from the slanted ends.
        return GUI.Button(new Rect(r.x + 15, r.y + 5, r.width - 30, r.height - 10), GUIContent.none, GUIStyle.none);
    }
}
