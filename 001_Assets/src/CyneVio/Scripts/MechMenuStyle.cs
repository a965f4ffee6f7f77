/*
 * Immediate-mode GUI helpers that draw flat rectangles by tinting Unity's white texture, then
 * build panels, borders, rows, labels, buttons and selectable cards from those rectangles. Panel
 * creates a 64-pixel gradient texture once and reuses it on later calls. Card layers a selection
 * tint and a footer strip over Panel. Call them inside OnGUI, since they use GUI and
 * Event.current.
 */
using UnityEngine;

public static class MechMenuStyle
{
    public static readonly Color TextBlue = new Color(0.65f, 0.84f, 1f);
    /// <summary>
    /// Built on the first Panel call and kept for the rest of the process, so every panel shares
    /// it.
    /// </summary>
    private static Texture2D glass;

    private static void Fill(Rect r, Color c)
    {
        // Restoring GUI.color keeps the tint from leaking into later GUI calls.
        Color old = GUI.color; GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = old;
    }
    public static void Panel(Rect r, string title = "")
    {
        if (glass == null)
        {
            // The texture is one pixel wide and 64 tall, so DrawTexture stretches the gradient
            // along the rectangle's height. Pixel i uses t = i/63: pixel 0 gets the first colour
            // and pixel 63 the second.
            glass = new Texture2D(1, 64, TextureFormat.RGBA32, false);
            for (int i = 0; i < 64; i++)
                glass.SetPixel(0, i, Color.Lerp(new Color(.055f, .1f, .21f, .94f), new Color(.17f, .25f, .4f, .94f), i / 63f));
            // Apply uploads the SetPixel changes; without it the texture draws unchanged.
            glass.Apply();
        }
        GUI.DrawTexture(r, glass);
        Border(r, new Color(.25f, .6f, 1f, .9f), 1.5f);
        Fill(new Rect(r.x + 2, r.y + 2, r.width - 4, 3), new Color(.5f, .8f, 1f, .25f));
        if (title.Length > 0)
        {
            // A 43-pixel header band inset 1 px, with the title inset 20 px and drawn at size 23.
            Fill(new Rect(r.x + 1, r.y + 1, r.width - 2, 43), new Color(.18f, .34f, .54f, .8f));
            Label(new Rect(r.x + 20, r.y + 6, r.width - 60, 32), title, 23, TextBlue);
        }
    }
    public static void Border(Rect r, Color c, float line)
    {
        // The four strips lie inside r, so corners overlap and translucent colours look denser
        // there.
        Fill(new Rect(r.x, r.y, r.width, line), c);
        Fill(new Rect(r.x, r.yMax - line, r.width, line), c);
        Fill(new Rect(r.x, r.y, line, r.height), c);
        Fill(new Rect(r.xMax - line, r.y, line, r.height), c);
    }
    public static void Row(Rect r)
    {
        Fill(r, new Color(.035f, .085f, .19f, .62f));
        Fill(new Rect(r.x, r.y, r.width, 1), new Color(.4f, .65f, 1f, .1f));
    }
    public static void Label(Rect r, string text, int size, Color color)
    {
        GUIStyle st = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        st.normal.textColor = color; GUI.Label(r, text, st);
    }
    public static bool Button(Rect r, string title)
    {
        bool hot = r.Contains(Event.current.mousePosition);
        Fill(r, hot ? new Color(.16f, .4f, .65f, .95f) : new Color(.08f, .23f, .43f, .95f));
        Border(r, new Color(.3f, .65f, 1f), 1f);
        GUIStyle st = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        st.normal.textColor = TextBlue; GUI.Label(r, title, st);
        // An invisible button over the drawn fill supplies the click and returns true on the frame
        // the click completes.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    public static void Card(Rect r, bool selected, bool footer = true)
    {
        Panel(r);
        if (selected)
        {
            // Tints the selected card inside the border and draws a brighter 2-px border over
            // Panel's 1.5-px one.
            Fill(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), new Color(.1f, .5f, 1f, .14f));
            Border(r, new Color(.4f, .85f, 1f), 2f);
        }
        if (footer)
            Fill(new Rect(r.x + 2, r.yMax - 31, r.width - 4, 29), new Color(.035f, .085f, .19f, .75f));
    }
}
