/*
 * Draws the avatar frame in the hangar and the modal for choosing the pilot's avatar. Clicking
 * anywhere on the frame sets Open and clears the notice. DrawModal then draws the window on a
 * fixed 1920x1080 layout on every GUI pass and closes itself when the workshop is not open. Each
 * tile click saves through the mode, and the result stays in notice.
 */
using UnityEngine;

/// <summary>Marco del avatar en el hangar y ventana para elegir la imagen de perfil del piloto.</summary>
public class PilotAvatarPicker : MonoBehaviour
{
    public bool Open { get; private set; }
    string notice = "";
    static readonly Color Blue = new Color(.66f, .83f, 1), Gold = new Color(1, .78f, .34f);
    static Font font;

    public static void DrawPortrait(Rect r, Texture image)
    {
        // A null image skips the dark border as well as the picture.
        if (image == null) return;
        HangarActionUI.Round(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(.02f, .03f, .05f, .95f), 6);
        // ScaleAndCrop fills the whole rect, keeps the aspect ratio and crops what overflows.
        GUI.DrawTexture(r, image, ScaleMode.ScaleAndCrop, true);
    }

    static void Text(Rect r, string text, int size, Color c, TextAnchor align = TextAnchor.MiddleLeft)
    {
        if (font == null) font = Resources.Load<Font>("UI/MenuFont");
        var style = new GUIStyle(GUI.skin.label) { font = font, fontSize = size, fontStyle = FontStyle.Bold, alignment = align, wordWrap = true };
        style.normal.textColor = c; GUI.Label(r, text, style);
    }

    public void DrawFrame(BeaconMode mode, Rect r)
    {
        HangarActionUI.Round(r, new Color(.06f, .065f, .09f, .97f), 8);
        var avatar = PilotAvatarCatalog.Selected(mode.Hangar.PilotAvatarId);
        if (avatar?.Image != null) DrawPortrait(new Rect(r.x + 6, r.y + 6, r.width - 12, r.height - 30), avatar.Image);
        Text(new Rect(r.x, r.yMax - 24, r.width, 22), "Avatar", 14, Blue, TextAnchor.MiddleCenter);
        // A style-less, content-less button covers the whole frame, so a click anywhere on it
        // opens the modal.
        if (GUI.Button(r, GUIContent.none, GUIStyle.none)) { Open = true; notice = ""; }
    }

    public void DrawModal(BeaconMode mode)
    {
        if (!Open) return;
        // Leaving the workshop clears Open, so the modal does not come back on its own later.
        if (!mode.WorkshopOpen) { Open = false; return; }
        // Dims the full reference screen behind the panel.
        GUI.DrawTexture(new Rect(0, 0, 1920, 1080), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(.01f, .02f, .05f, .7f), 0, 0);
        var panel = new Rect(460, 220, 1000, 640);
        HangarActionUI.Round(panel, new Color(.07f, .13f, .25f, .99f), 14);
        MechMenuStyle.Border(panel, Blue, 2);
        Text(new Rect(panel.x + 35, panel.y + 20, 700, 54), "Imagen del perfil", 32, Gold);
        var entries = PilotAvatarCatalog.Entries;
        for (int i = 0; i < entries.Count; i++)
        {
            var avatar = entries[i];
            // Four tiles per row, with a 235-pixel column pitch and a 230-pixel row pitch.
            // Example: entry 5 is column 1, row 1, at panel x + 275 and y + 325.
            var tile = new Rect(panel.x + 40 + (i % 4) * 235, panel.y + 95 + (i / 4) * 230, 210, 210);
            // With no avatar saved yet, the first catalog entry is marked as the chosen one.
            bool chosen = avatar.Id == mode.Hangar.PilotAvatarId || (string.IsNullOrEmpty(mode.Hangar.PilotAvatarId) && i == 0);
            HangarActionUI.Round(tile, chosen ? new Color(.76f, .3f, 1f) : new Color(.12f, .2f, .33f), 10);
            DrawPortrait(new Rect(tile.x + 25, tile.y + 12, 160, 150), avatar.Image);
            Text(new Rect(tile.x, tile.y + 166, tile.width, 36), (chosen ? "✓ " : "") + avatar.Name, 20, Color.white, TextAnchor.MiddleCenter);
            if (GUI.Button(tile, GUIContent.none, GUIStyle.none))
                notice = mode.SetPilotAvatar(avatar.Id) ? "Avatar guardado: " + avatar.Name + "." : "No se pudo guardar el avatar.";
        }
        if (notice.Length > 0) Text(new Rect(panel.x + 40, panel.yMax - 80, 640, 56), notice, 20, Blue);
        if (HangarActionUI.Button(new Rect(panel.xMax - 250, panel.yMax - 80, 210, 56), "Cerrar", new Color(.13f, .29f, .47f), 24)) Open = false;
    }
}
