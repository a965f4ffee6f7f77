/*
 * Draws rounded plates and styled buttons. Button stacks an optional glow, a shadow, the face and
 * a highlight strip, then places an invisible GUI.Button over the same rect to report the click.
 */
using UnityEngine;

/// <summary>Botones y placas redondeadas de las acciones del hangar.</summary>
public static class HangarActionUI
{
    static Font font;

    public static void Round(Rect r, Color color, int radius) { Round(r, color, (float)radius); }
    public static void Round(Rect r, Color color, float radius)
    {
        // The radius is capped at half the shorter side, so a 40-high plate asked for radius 50
        // gets 20.
        float corner = Mathf.Clamp(radius, 0, Mathf.Min(r.width, r.height) * .5f);
        GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, corner);
    }

    public static bool Button(Rect r, string label, Color color, int size) { return Button(r, label, color, size, false); }
    public static bool Button(Rect r, string label, Color color, int size, bool glow)
    {
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        // Disabled buttons darken to 55% of their color and never show hover.
        Color face = GUI.enabled ? color : new Color(color.r * .55f, color.g * .55f, color.b * .55f, color.a);
        if (hover) face = Color.Lerp(face, Color.white, .12f);
        // The glow ring extends 4 beyond each side, with a matching larger radius.
        if (glow) Round(new Rect(r.x - 4, r.y - 4, r.width + 8, r.height + 8), new Color(.76f, .3f, 1f, hover ? .55f : .35f), Mathf.Min(14, r.height * .3f) + 4);
        Round(new Rect(r.x, r.y + 3, r.width, r.height), new Color(0, 0, 0, .35f), Mathf.Min(14, r.height * .3f));
        Round(r, face, Mathf.Min(14, r.height * .3f));
        Round(new Rect(r.x + 6, r.y + 2, r.width - 12, Mathf.Max(1, r.height * .08f)), new Color(1, 1, 1, .14f), 2);
        if (font == null) font = Resources.Load<Font>("UI/MenuFont");
        var style = new GUIStyle(GUI.skin.label) { font = font, fontSize = size, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        style.normal.textColor = GUI.enabled ? Color.white : new Color(.7f, .72f, .78f);
        GUI.Label(new Rect(r.x + 6, r.y, r.width - 12, r.height), label, style);
        // This control is drawn last and with no style, so it takes the click without covering the
        // drawn layers.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }
}
