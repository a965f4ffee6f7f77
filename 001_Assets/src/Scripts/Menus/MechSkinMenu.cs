/*
 * Draws an immediate-mode skin editor for one hangar mech. It edits a draft skin and commits it
 * only through mode.SetMechSkin when Guardar is pressed. Open must run before Draw, because it
 * loads the draft and marks it dirty. Every edit in ColorPanel or TattooPanel sets dirty again,
 * and the next Draw rebuilds a preview copy of the hangar profile with the draft applied, which a
 * HangarOrbitView renders. Slot 2 also gets a tattoo tab, and choosing it turns the model around
 * once.
 */
using UnityEngine;

/// <summary>Cambiador visual para las dos familias de piezas: tono principal y tono de acento.</summary>
public sealed class MechSkinMenu
{
    static readonly Color Blue = new Color(0.66f, 0.82f, 1f), Gold = new Color(1f, 0.76f, 0.38f), Panel = new Color(.065f, .06f, .08f, .98f);
    /// <summary>
    /// Sixteen swatches, which ColorPanel draws as two rows of eight.
    /// </summary>
    static readonly Color[] Palette = {
        new Color(.84f,.025f,.04f), new Color(.95f,.22f,.04f), new Color(1f,.64f,.04f), new Color(.92f,.85f,.2f), new Color(.2f,.62f,.12f), new Color(.01f,.58f,.43f), new Color(.015f,.61f,.73f), new Color(.06f,.32f,.88f),
        new Color(.12f,.16f,.39f), new Color(.4f,.12f,.75f), new Color(.78f,.05f,.45f), new Color(.57f,.34f,.18f), new Color(.025f,.03f,.04f), new Color(.18f,.22f,.28f), new Color(.57f,.63f,.7f), new Color(.92f,.94f,.97f) };
    public bool IsOpen { get; private set; }
    /// <summary>
    /// draft holds unsaved edits, dirty asks for a preview rebuild on the next Draw, and
    /// turnToTattoo is a one-shot request to rotate the model.
    /// </summary>
    MechSkin draft; int slot; bool tattooTab, turnToTattoo; Texture2D preview; bool dirty; HangarOrbitView orbit; HangarProfile previewProfile; string previewKey;
    Rect previewUV = new Rect(0, 0, 1, 1);
    static Font font;

    static void Text(Rect r, string value, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft)
    {
        if (font == null) font = Resources.Load<Font>("UI/MenuFont");
        var style = new GUIStyle(GUI.skin.label) { font = font, fontSize = size, fontStyle = FontStyle.Bold, alignment = align, wordWrap = true }; style.normal.textColor = color;
        GUI.Label(r, value, style);
    }

    public void Open(BeaconMode mode, int mech)
    {
        // Setting dirty here makes the first Draw build the preview profile.
        slot = mech; draft = mode.Hangar.Skin(slot); IsOpen = true; dirty = true;
        // Slot 2 opens on its tattoo tab and asks for the turn toward the tattoo.
        tattooTab = mech == 2; turnToTattoo = tattooTab;
    }
    public void Close() { IsOpen = false; if (preview != null) Object.Destroy(preview); preview = null; }

    public void Draw(BeaconMode mode)
    {
        // Returns right after Close so that no further controls are drawn for a menu that is no
        // longer open.
        if (SkinMenuStyle.Button(new Rect(18, 20, 220, 65), "‹   Volver", 28)) { Close(); return; }
        Text(new Rect(280, 17, 1340, 56), "SKINS · " + HangarWorkshop.MechName(slot), 34, Color.white);
        Text(new Rect(282, 76, slot == 2 ? 720 : 1480, 43), slot == 2 ? "Pintura y tatuajes independientes" : "Dos colores de armadura · La carcasa de las armas combina con tu mech", 23, Blue);
        if (slot == 2)
        {
            if (SkinMenuStyle.Button(new Rect(1060, 80, 400, 48), "Pintura", 24, !tattooTab)) tattooTab = false;
            if (SkinMenuStyle.Button(new Rect(1480, 80, 410, 48), "Tatuajes", 24, tattooTab)) { tattooTab = true; turnToTattoo = true; }
        }
        SkinMenuStyle.Panel(new Rect(28, 138, 1000, 765));
        Text(new Rect(60, 153, 930, 42), "VISTA PREVIA", 24, Gold, TextAnchor.MiddleCenter);
        // The orbit view is found or added once on the mode's GameObject and then reused.
        if (orbit == null) { orbit = mode.GetComponent<HangarOrbitView>(); if (orbit == null) orbit = mode.gameObject.AddComponent<HangarOrbitView>(); }
        // Passes 180 minus the current angle, which lands at 180 degrees when Rotate turns by a
        // relative amount. Clearing the flag keeps it to a single turn.
        if (turnToTattoo) { orbit.Rotate(slot, 180f - orbit.Angle(slot)); turnToTattoo = false; }
        // The profile is copied only when dirty rather than every frame. The key holds the slot
        // and the draft's JSON, so it changes with each edit.
        if (dirty)
        {
            previewProfile = mode.Hangar.Copy();
            previewProfile.SetSkin(slot, draft);
            previewKey = "skins:" + slot + ":" + JsonUtility.ToJson(draft);
            dirty = false;
        }
        var orbitRect = new Rect(65, 206, 925, 620);
        orbit.Handle(orbitRect, slot, () => { }, null);
        var view = orbit.View(mode, slot, previewProfile, previewKey, false);
        // Nothing is drawn when View returns null.
        if (view != null) GUI.DrawTexture(orbitRect, view, ScaleMode.ScaleToFit);
        Text(new Rect(60, 846, 935, 43), "Las puntas, la munición y las franjas mantienen su diseño original.", 21, Blue, TextAnchor.MiddleCenter);

        if (slot == 2 && tattooTab) TattooPanel();
        else { ColorPanel(new Rect(1060, 138, 830, 368), false); ColorPanel(new Rect(1060, 528, 830, 368), true); }

        // Restoring only replaces the draft; nothing is stored until Guardar is pressed.
        if (SkinMenuStyle.Button(new Rect(32, 943, 445, 70), "Restaurar diseño original", 24)) { draft = MechSkin.Original(slot); dirty = true; }
        if (SkinMenuStyle.Button(new Rect(1080, 943, 295, 70), "Cancelar", 26)) { Close(); return; }
        // Disabling the GUI greys out Guardar for mechs the player does not own. Turning it back
        // on afterwards keeps the following label and later frames interactive.
        GUI.enabled = mode.Hangar.OwnsMech(slot);
        // Because of &&, SetMechSkin is only called on a click, and the menu stays open if it
        // returns false.
        if (SkinMenuStyle.Button(new Rect(1400, 943, 483, 70), "Guardar", 28, true) && mode.SetMechSkin(slot, draft)) Close();
        GUI.enabled = true; Text(new Rect(35, 1025, 1840, 37), "Los cambios se aplican únicamente al pulsar Guardar. Volver o Cancelar descartan la vista previa.", 21, Blue, TextAnchor.MiddleCenter);
    }

    void FramePreview()
    {
        previewUV = new Rect(0, 0, 1, 1);
        if (preview == null) return;
        var pixels = preview.GetPixels32();
        int left = preview.width, right = 0, bottom = preview.height, top = 0;
        const byte alpha = 20;
        const int step = 3;
        for (int y = 0; y < preview.height; y += step)
            for (int x = 0; x < preview.width; x += step)
            {
                if (pixels[y * preview.width + x].a <= alpha) continue;
                left = Mathf.Min(left, x); right = Mathf.Max(right, x); bottom = Mathf.Min(bottom, y); top = Mathf.Max(top, y);
            }
        if (right <= left || top <= bottom) return;
        const float pad = 0.035f;
        float u0 = Mathf.Max(0f, left / (float)preview.width - pad), v0 = Mathf.Max(0f, bottom / (float)preview.height - pad);
        float u1 = Mathf.Min(1f, right / (float)preview.width + pad), v1 = Mathf.Min(1f, top / (float)preview.height + pad);
        previewUV = Rect.MinMaxRect(u0, v0, u1, v1);
    }

    void ColorPanel(Rect r, bool secondary)
    {
        SkinMenuStyle.Panel(r);
        // Color is a struct, so edits go to this local copy and are written back into the draft at
        // the end of the method.
        var color = secondary ? draft.Secondary : draft.Primary;
        bool on = secondary ? draft.SecondaryEnabled : draft.PrimaryEnabled;
        Text(new Rect(r.x + 26, r.y + 24, 630, 43), secondary ? "02  ARMADURA SECUNDARIA" : "01  ARMADURA PRINCIPAL", 25, Color.white);
        Text(new Rect(r.x + 27, r.y + 66, 620, 33), slot == 0 ? (secondary ? "Zonas negras del Ángel de la Muerte" : "Zonas rojas del Ángel de la Muerte") : (secondary ? "Segunda zona de la armadura" : "Primera zona de la armadura"), 20, Blue);
        SkinMenuStyle.Chip(new Rect(r.x + 736, r.y + 38, 59, 47), color, on, false);
        for (int i = 0; i < Palette.Length; i++)
        {
            // Eight columns 96 px apart and rows 62 px apart: swatch 9 sits in column 1, row 1, at
            // r.x+124, r.y+176.
            var rect = new Rect(r.x + 28 + (i % 8) * 96, r.y + 114 + (i / 8) * 62, 77, 48);
            // Checking both differences keeps every RGB component within .003 of the swatch. This
            // is needed because maxColorComponent ignores alpha and can be negative.
            bool active = on && (color - Palette[i]).maxColorComponent < .003f && (Palette[i] - color).maxColorComponent < .003f;
            SkinMenuStyle.Chip(rect, Palette[i], active, rect.Contains(Event.current.mousePosition));
            // The check mark is black on light swatches (grayscale above .6) and white on the
            // rest.
            if (active) Text(rect, "✓", 29, Palette[i].grayscale > .6f ? Color.black : Color.white, TextAnchor.MiddleCenter);
            // An invisible button over the swatch selects it and switches this zone on.
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) { color = Palette[i]; on = true; dirty = true; }
        }
        string[] letters = { "R", "G", "B" };
        for (int i = 0; i < 3; i++)
        {
            float y = r.y + 257 + i * 28;
            Text(new Rect(r.x + 29, y - 7, 30, 28), letters[i], 19, Blue);
            float oldValue = color[i]; float next = SkinMenuStyle.Slider(new Rect(r.x + 68, y, 515, 20), oldValue);
            // The .0001 threshold stops an untouched slider from marking the draft dirty every
            // frame.
            if (Mathf.Abs(next - oldValue) > .0001f) { color[i] = next; on = true; dirty = true; }
            // Shows the channel on a 0–255 scale, so .5 displays as 128.
            Text(new Rect(r.x + 595, y - 7, 65, 28), Mathf.RoundToInt(color[i] * 255).ToString(), 19, Color.white, TextAnchor.MiddleRight);
        }
        Text(new Rect(r.x + 681, r.y + 244, 127, 37), "#" + ColorUtility.ToHtmlStringRGB(color), 20, Gold, TextAnchor.MiddleCenter);
        // Original puts back the slot's default color but switches the zone off.
        if (SkinMenuStyle.Button(new Rect(r.x + 677, r.y + 294, 130, 48), "Original", 20)) { color = secondary ? MechSkin.Original(slot).Secondary : MechSkin.Original(slot).Primary; on = false; dirty = true; }
        // Alpha is forced to 1, so the stored color is always opaque.
        color.a = 1;
        if (secondary) { draft.Secondary = color; draft.SecondaryEnabled = on; } else { draft.Primary = color; draft.PrimaryEnabled = on; }
    }

    void TattooPanel()
    {
        SkinMenuStyle.Panel(new Rect(1060, 138, 830, 758));
        Text(new Rect(1090, 156, 760, 42), "TATUAJES · " + HangarWorkshop.MechName(slot), 26, Gold);
        Text(new Rect(1090, 200, 760, 30), "El tatuaje no modifica tus colores de armadura.", 20, Blue);
        for (int i = 0; i < BallTattoos.Ids.Length; i++)
        {
            string value = BallTattoos.Ids[i];
            // The draft's tattoo is normalized before it is compared with each id.
            bool active = BallTattoos.Normalize(draft.Tattoo) == value;
            // Two cards per row, 398 px apart horizontally and 272 px apart vertically.
            var rect = new Rect(1088 + (i % 2) * 398, 246 + (i / 2) * 272, 374, 250);
            SkinMenuStyle.Panel(rect);
            if (active) SettingsVisualStyle.Fill(new Rect(rect.x + 15, rect.yMax - 9, rect.width - 30, 3), new Color(.76f, .22f, 1f));
            var art = new Rect(rect.x + 7, rect.y + 7, rect.width - 14, 198);
            SettingsVisualStyle.Fill(art, new Color(.13f, .12f, .15f));
            if (BallTattoos.Atlas != null) GUI.DrawTextureWithTexCoords(art, BallTattoos.Atlas, BallTattoos.UV(value), true);
            Text(new Rect(rect.x + 8, rect.y + 207, rect.width - 16, 34), BallTattoos.Names[i], 22, Color.white, TextAnchor.MiddleCenter);
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) { draft.Tattoo = value; dirty = true; }
        }
        // The no-tattoo option is highlighted and check-marked when the normalized tattoo equals
        // none.
        if (SkinMenuStyle.Button(new Rect(1090, 816, 770, 55), BallTattoos.Normalize(draft.Tattoo) == "none" ? "✓  Sin tatuaje" : "Sin tatuaje", 23, BallTattoos.Normalize(draft.Tattoo) == "none")) { draft.Tattoo = "none"; dirty = true; }
    }
}
