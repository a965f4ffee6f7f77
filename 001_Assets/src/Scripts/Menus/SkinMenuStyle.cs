/*
 * Drawing helpers for the skin changer, called from OnGUI. Each piece paints layered
 * HangarActionUI.Round shapes, an outer colour first and a smaller inset face over it. Button and
 * Slider then lay an unstyled GUI control over the same rect to get the click or the new value.
 * Besides the static palette, the only shared state is the font, loaded once.
 */
using UnityEngine;

/// <summary>Piezas visuales del cambiador de skins: paneles oscuros, botones con acento violeta, fichas de color y deslizadores.</summary>
public static class SkinMenuStyle
{
    static readonly Color Face = new Color(.1f, .095f, .125f, .98f), Selected = new Color(.34f, .11f, .48f, .98f), Accent = new Color(.76f, .22f, 1f);
    static readonly Color PanelFace = new Color(.065f, .06f, .08f, .98f), Edge = new Color(.3f, .27f, .36f);
    static Font font;

    public static void Panel(Rect r)
    {
        // The edge covers the whole rect and the face sits 1.5 px inside it on every side, with a
        // radius one smaller, so only a thin Edge border stays visible.
        HangarActionUI.Round(r, Edge, 12);
        HangarActionUI.Round(new Rect(r.x + 1.5f, r.y + 1.5f, r.width - 3, r.height - 3), PanelFace, 11);
    }

    public static bool Button(Rect r, string label, int size) { return Button(r, label, size, false); }
    public static bool Button(Rect r, string label, int size, bool selected)
    {
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        HangarActionUI.Round(r, selected ? Accent : hover ? new Color(.45f, .4f, .55f) : Edge, 10);
        Color face = selected ? Selected : Face;
        if (hover) face = Color.Lerp(face, Color.white, .08f);
        if (!GUI.enabled) face = new Color(face.r * .6f, face.g * .6f, face.b * .6f, face.a);
        HangarActionUI.Round(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), face, 9);
        if (font == null) font = Resources.Load<Font>("UI/MenuFont");
        var style = new GUIStyle(GUI.skin.label) { font = font, fontSize = size, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        style.normal.textColor = GUI.enabled ? Color.white : new Color(.6f, .6f, .66f);
        GUI.Label(r, label, style);
        // The painted layers and label only show the button. This invisible GUI.Button over the
        // same rect is what returns true when it is clicked.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    public static void Chip(Rect r, Color color, bool active, bool hover)
    {
        if (active || hover) HangarActionUI.Round(new Rect(r.x - 4, r.y - 4, r.width + 8, r.height + 8), active ? Accent : new Color(.8f, .8f, .88f, .7f), 10);
        HangarActionUI.Round(r, new Color(.02f, .02f, .03f), 8);
        // Alpha is forced to 1 so that a translucent colour still shows as a solid swatch.
        Color face = color; face.a = 1;
        HangarActionUI.Round(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), face, 7);
    }

    public static float Slider(Rect r, float value)
    {
        float t = Mathf.Clamp01(value);
        HangarActionUI.Round(new Rect(r.x, r.y + r.height * .5f - 4, r.width, 8), new Color(.12f, .11f, .15f), 4);
        HangarActionUI.Round(new Rect(r.x, r.y + r.height * .5f - 4, r.width * t, 8), Accent, 4);
        // The 18 px thumb travels over the width minus 18, so at t = 1 its right edge meets the
        // end of the track. For a 218 px track and t = .5 it starts 100 px in.
        HangarActionUI.Round(new Rect(r.x + t * (r.width - 18), r.y + r.height * .5f - 11, 18, 22), new Color(.86f, .84f, .9f), 6);
        var track = new GUIStyle(); var thumb = new GUIStyle { fixedWidth = 18, fixedHeight = 22 };
        return GUI.HorizontalSlider(new Rect(r.x, r.y - 4, r.width, r.height + 8), t, 0, 1, track, thumb);
    }
}
