/*
 * Draws the post-battle results screen in immediate-mode GUI. Draw darkens the screen, switches to
 * the popup matrix and lays out the title, the player's place and team scores, then the podium,
 * ranking and reward panels and a button that calls ContinuePlaying. Podium and ranking read the
 * same BattleResults list and treat its order as the ranking. FramePortrait finds the visible part
 * of a portrait, and FitUV later stretches that crop to the slot's proportions.
 */
using UnityEngine;

/// <summary>
/// Resultados tras el veredicto: podio de los tres mejores pilotos con el retrato de su mejor mech, la clasificación
/// de todos los pilotos y el recibo de recompensas del jugador. "Volver al hangar" continúa.
/// </summary>
public static class MatchResultsView
{
    static readonly Color Blue = new Color(.15f, .65f, 1f), Red = new Color(1f, .22f, .18f), Gold = new Color(1f, .78f, .34f), Pale = new Color(.72f, .84f, 1f);
    static Font font;

    static void Text(Rect r, string value, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft)
    {
        // The font is loaded on first use. A new style is built on every call, so size, color and
        // alignment never carry over between labels.
        if (font == null) font = Resources.Load<Font>("UI/MenuFont");
        var style = new GUIStyle(GUI.skin.label) { font = font, fontSize = size, fontStyle = FontStyle.Bold, alignment = align, wordWrap = false, clipping = TextClipping.Clip };
        style.normal.textColor = color; GUI.Label(r, value, style);
    }

    /// <summary>Recorta el retrato a la silueta del mech (píxeles visibles) con un pequeño margen.</summary>
    public static Rect FramePortrait(Texture2D portrait)
    {
        var full = new Rect(0, 0, 1, 1);
        if (portrait == null) return full;
        Color32[] pixels = portrait.GetPixels32();
        // Bounds start inverted (left = w, right = -1, and so on) so that any visible pixel
        // overwrites them. Sampling every second pixel in x and y reads a quarter of the image.
        int w = portrait.width, h = portrait.height, left = w, right = -1, bottom = h, top = -1;
        for (int y = 0; y < h; y += 2)
            for (int x = 0; x < w; x += 2)
            {
                // Pixels with alpha 20 or less count as background.
                if (pixels[y * w + x].a <= 20) continue;
                if (x < left) left = x; if (x > right) right = x; if (y < bottom) bottom = y; if (y > top) top = y;
            }
        // When no pixel is visible, right stays at -1. A crop of a single sampled column or row is
        // rejected too. Both cases return the whole image.
        if (right <= left || top <= bottom) return full;
        const float pad = .04f;
        // Bounds become 0-1 UV with a 0.04 margin, clamped to the texture. With width 256 and
        // visible x from 64 to 190, x runs from 0.21 to about 0.786. GetPixels32 rows start at the
        // bottom, matching the bottom-left origin of UV rects.
        return Rect.MinMaxRect(Mathf.Max(0, left / (float)w - pad), Mathf.Max(0, bottom / (float)h - pad),
            Mathf.Min(1, (right + 1) / (float)w + pad), Mathf.Min(1, (top + 1) / (float)h + pad));
    }

    public static void Draw(BeaconMode mode)
    {
        if (mode == null || mode.Human == null) return;
        var oldMatrix = GUI.matrix; var oldColor = GUI.color; int oldDepth = GUI.depth;
        GUI.depth = -2400; GUI.color = Color.white;
        GUI.matrix = Matrix4x4.identity;
        // The backdrop is filled under the identity matrix so it covers the real screen. Every
        // rect after this uses the coordinates of the popup matrix.
        SettingsVisualStyle.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(.01f, .015f, .035f, .93f));
        GUI.matrix = ApprovedPopupStyle.Matrix(Screen.width, Screen.height);
        int team = mode.Human.Team;
        string result = mode.Result ?? "";
        Color tint = BattleEndScreen.Tint(result);
        Text(new Rect(60, 24, 900, 70), BattleEndScreen.Caption(result, team), 58, tint);
        Text(new Rect(62, 92, 1100, 36), result, 22, Pale);
        // The player's place is shown only when it is positive, out of the number of results.
        Text(new Rect(1260, 30, 600, 50), mode.HumanPlacement > 0 ? "TU PUESTO · " + mode.HumanPlacement + "º de " + mode.BattleResults.Count : "", 30, Gold, TextAnchor.MiddleRight);
        Text(new Rect(1260, 80, 600, 40), "AZUL " + mode.BlueScore + "  ·  ROJO " + mode.RedScore, 24, Color.white, TextAnchor.MiddleRight);
        Podium(mode.BattleResults, new Rect(60, 150, 820, 520));
        Ranking(mode.BattleResults, new Rect(920, 150, 940, 620));
        Receipt(mode.BattleReceipt, new Rect(60, 700, 820, 330));
        // Only the label depends on the company name; either label calls ContinuePlaying.
        if (ApprovedPopupStyle.Button(new Rect(1300, 880, 520, 110), Application.companyName != "LanratixQA" ? "Volver al hangar" : "Continuar"))
            mode.ContinuePlaying();
        GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth;
    }

    static void Podium(System.Collections.Generic.List<PilotBattleResult> results, Rect area)
    {
        MechMenuStyle.Panel(area, "");
        Text(new Rect(area.x + 24, area.y + 12, 500, 40), "PODIO", 28, Gold);
        // Segundo a la izquierda, primero al centro, tercero a la derecha.
        int[] order = { 1, 0, 2 };
        float column = (area.width - 40) / 3;
        for (int i = 0; i < 3; i++)
        {
            int place = order[i];
            if (place >= results.Count) continue;
            var pilot = results[place];
            float step = place == 0 ? 150 : place == 1 ? 105 : 70;
            var x = area.x + 20 + i * column;
            var block = new Rect(x + 8, area.yMax - 20 - step, column - 16, step);
            HangarActionUI.Round(block, place == 0 ? new Color(.55f, .4f, .1f, .95f) : new Color(.16f, .22f, .32f, .95f), 8);
            Text(block, (place + 1) + "º", 44, place == 0 ? Gold : Color.white, TextAnchor.MiddleCenter);
            // Each picture spans from below the title to 110 above its block, which leaves the
            // name row 46 above the block. Example with area y 150 and height 520: first place's
            // 150-high block starts at 500, and its picture starts at 212 and is 240 tall.
            var picture = new Rect(x + 10, area.y + 62, column - 20, block.y - area.y - 110);
            if (pilot.Portrait != null) GUI.DrawTextureWithTexCoords(picture, pilot.Portrait, FitUV(pilot.PortraitUV, pilot.Portrait, picture), true);
            else HangarActionUI.Round(new Rect(picture.center.x - 50, picture.center.y - 50, 100, 100), new Color(.1f, .14f, .22f, .9f), 50);
            Text(new Rect(x, block.y - 46, column, 40), pilot.Name, 24, pilot.Human ? Gold : pilot.Team == 0 ? Blue : Red, TextAnchor.MiddleCenter);
        }
    }

    // Mantiene la proporción del recorte dentro del hueco del podio.
    static Rect FitUV(Rect uv, Texture2D portrait, Rect target)
    {
        // An empty crop is treated as the whole image.
        if (uv.width <= 0 || uv.height <= 0) uv = new Rect(0, 0, 1, 1);
        // source is the crop's width/height ratio in pixels; space is the slot's ratio.
        float source = portrait.width * uv.width / (portrait.height * uv.height), space = target.width / target.height;
        // A crop narrower than the slot widens around its center. For example, a 0.5×0.5 crop of a
        // square texture (ratio 1) in a 200×100 slot (ratio 2) becomes 1.0 wide, starting 0.5 left
        // of its center.
        if (source < space) { float grow = uv.width * space / source; return new Rect(uv.center.x - grow * .5f, uv.y, grow, uv.height); }
        // Otherwise the height grows while uv.y is kept, so the added area lies above the crop in
        // UV space.
        float tall = uv.height * source / space;
        return new Rect(uv.x, uv.y, uv.width, tall);
    }

    static void Ranking(System.Collections.Generic.List<PilotBattleResult> results, Rect area)
    {
        MechMenuStyle.Panel(area, "");
        Text(new Rect(area.x + 24, area.y + 12, 500, 40), "CLASIFICACIÓN", 28, Gold);
        string[] heads = { "#", "PILOTO", "DERRIBOS", "BAJAS", "CAPTURAS", "DAÑO", "PUNTOS" };
        float[] columns = { 24, 64, 380, 500, 610, 720, 820 };
        for (int c = 0; c < heads.Length; c++) Text(new Rect(area.x + columns[c], area.y + 58, 160, 30), heads[c], 16, Pale);
        // Rows shrink to fit every pilot, capped at 48. The 620-high area leaves 520, so 12 pilots
        // get about 43.3 each. Max(1, …) avoids dividing by zero on an empty list.
        float row = Mathf.Min(48, (area.height - 100) / Mathf.Max(1, results.Count));
        for (int i = 0; i < results.Count; i++)
        {
            var pilot = results[i];
            float y = area.y + 92 + i * row;
            // The player's row is highlighted in gold, and other even-index rows get a faint
            // stripe. The number shown is the list position plus one.
            if (pilot.Human) HangarActionUI.Round(new Rect(area.x + 10, y, area.width - 20, row - 4), new Color(.45f, .33f, .08f, .6f), 6);
            else if (i % 2 == 0) HangarActionUI.Round(new Rect(area.x + 10, y, area.width - 20, row - 4), new Color(1, 1, 1, .04f), 6);
            Color color = pilot.Team == 0 ? Blue : Red;
            // N0 writes damage and score with the current culture's group separators and no
            // decimals.
            string[] values = { (i + 1).ToString(), pilot.Name, pilot.Kills.ToString(), pilot.Deaths.ToString(), pilot.Captures.ToString(), pilot.Damage.ToString("N0"), pilot.Score.ToString("N0") };
            for (int c = 0; c < values.Length; c++)
                Text(new Rect(area.x + columns[c], y, c == 1 ? 300 : 110, row - 4), values[c], 19, c == 1 ? color : Color.white);
        }
    }

    static void Receipt(BattleRewardReceipt receipt, Rect area)
    {
        MechMenuStyle.Panel(area, "");
        Text(new Rect(area.x + 24, area.y + 12, 600, 40), "RECOMPENSAS", 28, Gold);
        // A null receipt shows only a no-rewards note.
        if (receipt == null) { Text(new Rect(area.x + 24, area.y + 70, 760, 40), "Esta partida no otorga recompensas.", 22, Pale); return; }
        // The parenthetical details appear only when nonzero. The Lanratixes breakdown shows when
        // daily, weekly or level rewards exist, and it adds daily and weekly together as missions.
        string[] lines =
        {
            "Experiencia  +" + receipt.TotalXP.ToString("N0") + " XP" + (receipt.CaptureXP > 0 ? "  (capturas +" + receipt.CaptureXP.ToString("N0") + ")" : "") + (receipt.BonusXP > 0 ? "  (podio +" + receipt.BonusXP + ")" : ""),
            "Lanratixes  +" + receipt.TotalGold.ToString("N0") + (receipt.LanratixDaily + receipt.LanratixWeekly + receipt.LanratixLevels > 0 ? "  (misiones +" + (receipt.LanratixDaily + receipt.LanratixWeekly) + " · niveles +" + receipt.LanratixLevels + ")" : ""),
            "Pulsos  +" + receipt.Silver.ToString("N0"),
            "Ferrones  +" + receipt.Copper.ToString("N0") + FerronesLine(receipt.Ferrones),
            "Núcleos de Forja  +" + receipt.TotalForge.ToString("N0"),
        };
        for (int i = 0; i < lines.Length; i++) Text(new Rect(area.x + 30, area.y + 62 + i * 44, area.width - 60, 40), lines[i], 22, i == 0 ? Color.white : Pale);
        // The reduced-reward warning is pinned to the bottom of the panel.
        if (receipt.Reduced) Text(new Rect(area.x + 30, area.yMax - 44, area.width - 60, 34), "Recompensa reducida: sin victoria ni podio.", 18, new Color(1, .6f, .4f));
    }

    static string FerronesLine(FerronesBreakdown ferrones)
    {
        // Returns nothing without a breakdown or when its Total is zero. The daily figure sums the
        // three daily counts.
        if (ferrones == null || ferrones.Total == 0) return "";
        return "  (resultado " + ferrones.Result + " · capturas " + ferrones.Captures + " · defensas " + ferrones.Defenses + " · asistencias " + ferrones.Assists + " · daño " + ferrones.Damage + " · diarias " + (ferrones.DailyMatches + ferrones.DailyWins + ferrones.DailyCaptures) + ")";
    }
}
