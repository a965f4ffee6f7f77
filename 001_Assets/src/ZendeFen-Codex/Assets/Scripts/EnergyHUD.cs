/*
 * Energy HUD helpers built on CombatHUD. Text forwards straight to CombatHUD.Text. Button paints a
 * translucent dark-blue box with a blue underline, then a clickable label in CombatHUD.Cyan, using
 * a GUIStyle built on first use.
 */
using UnityEngine;

/// <summary>Textos y botones del HUD de energía: mismas letras con sombra que las tarjetas de armas.</summary>
public static class EnergyHUD
{
    static GUIStyle button;
    public static Color RechargeBlue => CombatHUD.Blue;

    public static void Text(Rect r, string text, int size, Color color) => CombatHUD.Text(r, text, size, color);

    public static bool Button(Rect r, string text)
    {
        if (button == null)
        {
            button = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            button.normal.textColor = CombatHUD.Cyan;
        }
        // GUI.color is put back right after the fill so that the tint reaches only the backing
        // box.
        Color old = GUI.color;
        GUI.color = new Color(.04f, .16f, .28f, GUI.enabled ? .8f : .35f);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = old;
        CombatHUD.Line(new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax), CombatHUD.Blue, 1.2f);
        return GUI.Button(r, text, button);
    }
}
