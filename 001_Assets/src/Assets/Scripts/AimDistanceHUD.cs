/*
 * Shows the distance to the aim target, in whole metres, as red text just below the sight.
 */
using UnityEngine;

public static class AimDistanceHUD
{
    public static int Metres(Vector3 pilot, Vector3 target)
    {
        // Mathf.RoundToInt rounds halves to even, so 12.5 m shows as 12.
        return Mathf.RoundToInt(Vector3.Distance(pilot, target));
    }

    public static void Draw(Vector2 sight, float width, float height, Vector3 pilot, Vector3 target, float offset = 58f)
    {
        Rect r = new Rect(Mathf.Clamp(sight.x - 70f, 0f, width - 140f),
            Mathf.Clamp(sight.y + offset, 0f, height - 28f), 140f, 28f);
        EnergyHUD.Text(r, Metres(pilot, target) + " m", 21, new Color(1f, .12f, .08f));
    }
}
