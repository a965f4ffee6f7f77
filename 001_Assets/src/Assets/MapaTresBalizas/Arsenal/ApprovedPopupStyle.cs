/*
 * Draws a modal popup with IMGUI on a fixed 1920×1080 canvas. Matrix letterboxes that canvas onto
 * the screen, PanelFrame and Text draw into it, and Button paints a generated bevel texture under
 * an invisible click area. ExitDialog combines these into a prompt to leave the match; it is meant
 * to be called on every OnGUI pass and returns the choice made in that pass. The frame, the font
 * and the button textures are loaded or built on first use and cached in static fields.
 */
using UnityEngine;

public static class ApprovedPopupStyle {
    static Texture2D frame, blue, red;
    static Font font;

    /// <summary>
    /// Calls Resources.Load on every read instead of using the cached field, so it works before
    /// PanelFrame has ever run.
    /// </summary>
    public static bool Ready => Resources.Load<Texture2D>("UI/ApprovedPopupFrame") != null;
    public static Rect Panel => new(500, 320, 920, 400);
    public static Rect ContinueButton => new(540, 535, 400, 100);
    public static Rect LeaveButton => new(980, 535, 400, 100);

    /// <summary>
    /// Uniform scale keeps the canvas aspect ratio and centres it; for example, 2560×1080 gives
    /// scale min(1.333, 1) = 1, an x offset of (2560−1920)/2 = 320 and no y offset.
    /// </summary>
    public static Matrix4x4 Matrix(float width, float height) {
        float scale = Mathf.Min(width / 1920, height / 1080);
        return Matrix4x4.TRS(new Vector3((width - 1920 * scale) * .5f, (height - 1080 * scale) * .5f, 0),
            Quaternion.identity, new Vector3(scale, scale, 1));
    }

    /// <summary>
    /// On phone layouts this stretches the given panel to fill the safe area less a 24 px margin,
    /// scaling x and y separately. Screen.height − safe.yMax turns the bottom-up safeArea into
    /// top-down GUI coordinates. For example, a 920-wide panel in a 1000-wide safe area gets an x
    /// scale of 976/920 ≈ 1.06.
    /// </summary>
    public static Matrix4x4 PhonePanelMatrix(Rect panel) {
        if (!GoogleAccountMenu.PhoneLayout) return Matrix(Screen.width, Screen.height);
        Rect safe = Screen.safeArea;
        const float inset = 24f;
        float scale = Mathf.Max(1f, safe.width - inset) / panel.width;
        float heightScale = Mathf.Max(1f, safe.height - inset) / panel.height;
        return Matrix4x4.TRS(new Vector3(safe.x + inset * .5f - panel.x * scale,
            Screen.height - safe.yMax + inset * .5f - panel.y * heightScale, 0),
            Quaternion.identity, new Vector3(scale, heightScale, 1));
    }

    public static void PanelFrame(Rect r) {
        frame ??= Resources.Load<Texture2D>("UI/ApprovedPopupFrame");
        if (frame != null) GUI.DrawTexture(r, frame, ScaleMode.StretchToFill, true);
    }

    public static void Text(Rect r, string value, int size, Color color) {
        font ??= Resources.Load<Font>("UI/MenuFont");
        var s = new GUIStyle(GUI.skin.label) {
            font=font, fontSize=size, fontStyle=FontStyle.BoldAndItalic, alignment=TextAnchor.MiddleCenter,
            wordWrap=true
        };
        s.normal.textColor = color;
        GUI.Label(r, value, s);
    }

    static Texture2D ButtonTexture(bool danger) {
        var texture = new Texture2D(440, 108, TextureFormat.RGBA32, false) {
            name=danger ? "Popup red bevel" : "Popup blue bevel", filterMode=FilterMode.Bilinear,
            wrapMode=TextureWrapMode.Clamp
        };
        var pixels = new Color[texture.width*texture.height];
        for (int y = 0; y < texture.height; ++y)
            for (int x = 0; x < texture.width; ++x) {
                // Flips the texture's bottom-up y so that row 0 is the top edge.
                float row = texture.height-1-y;
                // Silueta del botón del juego: biseles amplios, esquinas cruzadas y pico central.
                float center = 27 * Mathf.Abs((row-53.5f)/45.5f);
                // center is 0 at mid-height and 27 at rows 8 and 99, so the sides narrow to
                // points. d is the inset distance to that outline and is negative outside it.
                float d = Mathf.Min(Mathf.Min(x-8-center, texture.width-1-x-center), Mathf.Min(row-8, texture.height-9-row));
                Color c;
                // Outside the outline, a glow fades from alpha .32 at the edge to about .009 at d
                // = −8. Inside come a 2 px light rim, a 3 px dark band, and a 3 px bevel that is
                // lit only on the upper half.
                if (d < 0) c = new Color(.62f, .08f, 1, Mathf.Exp(d * .45f)*.32f);
                else if (d < 2) c = new Color(.88f, .55f, 1);
                else if (d < 5) c = new Color(.43f, .06f, .65f);
                else if (d < 8) c = row < 54 ? new Color(.78f, .70f, .85f) : new Color(.055f, .025f, .075f);
                else {
                    // The interior shades from the bright colour at row 16 to the dark colour at
                    // row 92, and rows above 21 get an extra white tint.
                    float light = Mathf.Clamp01((row - 16) / 76);
                    c = danger ? Color.Lerp(new Color(.82f,.045f,.15f), new Color(.29f,.012f,.025f), light)
                        : Color.Lerp(new Color(.19f,.39f,.58f), new Color(.035f,.09f,.17f), light);
                    if (row < 21) c = Color.Lerp(c, Color.white, .13f);
                }
                pixels[y*texture.width+x] = c;
            }
        // Applies without mipmaps and marks the texture no longer readable, so the CPU pixel copy
        // is released after upload.
        texture.SetPixels(pixels); texture.Apply(false, true);
        return texture;
    }

    public static bool Button(Rect r, string text, bool danger = false) {
        blue ??= ButtonTexture(false); red ??= ButtonTexture(true);
        var old = GUI.color;
        GUI.color = r.Contains(Event.current.mousePosition) ? new Color(1.15f, 1.15f, 1.15f) : Color.white;
        GUI.DrawTexture(r, danger ? red : blue);
        GUI.color=old; Text(r, text, 31, Color.white);
        // The hit area is inset 30 px horizontally and 10 px vertically from the drawn rect, so
        // clicks on the glow margin do not count.
        return GUI.Button(new Rect(r.x + 30, r.y + 10, r.width - 60, r.height - 20), GUIContent.none, GUIStyle.none);
    }

    public static int ExitDialog() {
        var oldMatrix=GUI.matrix; var oldColor=GUI.color;
        // The identity matrix lets the dim overlay cover the whole physical screen, letterbox bars
        // included, before the canvas matrix is applied.
        GUI.matrix=Matrix4x4.identity; GUI.color=Color.white;
        GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height), Texture2D.whiteTexture, ScaleMode.StretchToFill,
            true, 0, new Color(.008f,.012f,.025f,.77f), 0,0);
        GUI.matrix=Matrix(Screen.width, Screen.height);
        PanelFrame(Panel);
        Text(new Rect(540,365,840,62), "¿Salir de la partida?", 42, Color.white);
        Text(new Rect(550,440,820,46), "Volverás al hangar.", 29, new Color(.7f,.83f,1));
        // 0 means no click in this pass, 1 means continue and 2 means leave; a later check
        // overwrites an earlier one.
        int result=0;
        if (Button(ContinueButton, "No, continuar")) result=1;
        if (Button(LeaveButton, "Sí, ir al hangar", true)) result=2;
        GUI.matrix=oldMatrix; GUI.color=oldColor;
        return result;
    }
}
