/*
 * Modal window for renaming the pilot. Show copies the current name into draft and opens it. Draw
 * then redraws on every GUI pass, closes when the workshop closes and caps typing at 20
 * characters. Pressing Guardar hands draft to TrySetPilotName: the window closes only when that
 * succeeds, and otherwise shows the error it returns.
 */
using UnityEngine;

/// <summary>Ventana del hangar para cambiar el nombre público del piloto.</summary>
public class PilotNameEditor : MonoBehaviour
{
    public bool Open { get; private set; }
    string draft = "", error = "";
    static readonly Color Blue = new Color(.66f, .83f, 1), Gold = new Color(1, .78f, .34f);
    static Font font;

    static void Text(Rect r, string text, int size, Color c, TextAnchor align = TextAnchor.MiddleLeft)
    {
        if (font == null) font = Resources.Load<Font>("UI/MenuFont");
        var style = new GUIStyle(GUI.skin.label) { font = font, fontSize = size, fontStyle = FontStyle.Bold, alignment = align, wordWrap = true };
        style.normal.textColor = c; GUI.Label(r, text, style);
    }

    public void Show(BeaconMode mode)
    {
        // A missing human leaves the draft empty.
        draft = mode.Human?.Name ?? ""; error = ""; Open = true;
    }

    public void Draw(BeaconMode mode)
    {
        if (!Open) return;
        if (!mode.WorkshopOpen) { Open = false; return; }
        GUI.DrawTexture(new Rect(0, 0, 1920, 1080), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(.01f, .02f, .05f, .7f), 0, 0);
        var panel = new Rect(560, 330, 800, 400);
        HangarActionUI.Round(panel, new Color(.07f, .13f, .25f, .99f), 14);
        MechMenuStyle.Border(panel, Blue, 2);
        Text(new Rect(panel.x + 35, panel.y + 22, 700, 50), "Nombre del piloto", 32, Gold);
        Text(new Rect(panel.x + 35, panel.y + 74, 730, 32), "De 3 a 20 caracteres. Es el nombre que ven los demás pilotos.", 19, Blue);
        var entry = new GUIStyle(GUI.skin.textField) { font = font, fontSize = 28, padding = new RectOffset(14, 14, 10, 10) };
        // The 20 here is the hard limit on what can be typed.
        draft = GUI.TextField(new Rect(panel.x + 35, panel.y + 120, 730, 62), draft ?? "", 20, entry);
        if (error.Length > 0) Text(new Rect(panel.x + 35, panel.y + 196, 730, 64), error, 20, new Color(1, .45f, .35f));
        if (HangarActionUI.Button(new Rect(panel.x + 35, panel.yMax - 95, 250, 62), "Cancelar", new Color(.13f, .29f, .47f), 24)) { Open = false; return; }
        // The && means TrySetPilotName runs only on the frame the button is pressed, and error is
        // overwritten only then.
        if (HangarActionUI.Button(new Rect(panel.xMax - 315, panel.yMax - 95, 280, 62), "Guardar", new Color(.95f, .53f, .025f), 26, true)
            && mode.TrySetPilotName(draft, out error)) Open = false;
        // The out parameter may come back null, and error.Length is read on the next pass, so it
        // is reset to empty.
        if (error == null) error = "";
    }
}
