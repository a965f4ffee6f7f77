/*
 * Draws one equal cell per beacon inside r, solid for captured ones and faint otherwise, framed by
 * two team-colored lines; GUI.color is restored at the end.
 */
using UnityEngine;

// Marcador de capturas por equipo: una celda por baliza, rellena para las
// capturadas, entre dos líneas del color del equipo.
public static class BeaconScoreHUD
{
    public static void Draw(Rect r, int captured, int total, Color color, bool fromRight)
    {
        Color previous = GUI.color;
        int count = Mathf.Max(1, total); const float gap = 3f;
        // Cells share the width left after the gaps: width 100 with 5 cells gives (100 - 12) / 5 =
        // 17.6. A total of 0 still draws one cell.
        float w = (r.width - gap * (count - 1)) / count;
        GUI.color = new Color(color.r, color.g, color.b, 0.65f);
        GUI.DrawTexture(new Rect(r.x - 2f, r.y - 3f, r.width + 4f, 1f), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(r.x - 2f, r.yMax + 2f, r.width + 4f, 1f), Texture2D.whiteTexture);
        for (int i = 0; i < count; i++)
        {
            // With fromRight the positions are mirrored, so captured cells fill inward from the
            // right edge.
            int index = fromRight ? count - 1 - i : i;
            Rect cell = new Rect(r.x + index * (w + gap), r.y, w, r.height);
            GUI.color = new Color(color.r, color.g, color.b, i < captured ? 0.9f : 0.09f);
            GUI.DrawTexture(cell, Texture2D.whiteTexture);
            if (i < captured)
            {
                GUI.color = new Color(0.8f, 0.95f, 1f, 0.7f);
                GUI.DrawTexture(new Rect(cell.x + 1f, cell.y + 2f, cell.width - 2f, 2f), Texture2D.whiteTexture);
            }
        }
        GUI.color = previous;
    }
}
