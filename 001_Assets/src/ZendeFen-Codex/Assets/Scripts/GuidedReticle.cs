/*
 * Lock-on reticle drawn in virtual GUI coordinates. TryCentre gives the screen position of the
 * target's torso. Draw then shrinks a ring and four corner brackets around that point as progress
 * rises, and adds a central diamond once the lock is complete.
 */
using UnityEngine;

/// <summary>Retícula de fijación guiada: anillo de adquisición y corchetes que se cierran al fijar.</summary>
public static class GuidedReticle
{
    public static Color Red => new Color(1f, .12f, .12f);

    /// <summary>Proyecta el torso del objetivo a las coordenadas virtuales del GUI (ancho w, alto h).</summary>
    public static bool TryCentre(Camera view, PracticeTarget target, float w, float h, out Vector2 centre)
    {
        centre = default;
        if (view == null || target == null || !target.IsTargetable) return false;
        Vector3 point = view.WorldToScreenPoint(GemelasTargetLock.Torso(target));
        // Points behind the camera, or nearer than the near clip plane, have no usable projection.
        if (point.z <= view.nearClipPlane) return false;
        // Screen pixels are scaled to the w × h canvas, and y is flipped because screen y grows
        // upward. On a 1920 × 1080 screen, a point at (960, 270) on a 1280 × 720 canvas becomes
        // (640, 540). Max(1, …) avoids a division by zero. An off-canvas centre is still written
        // but returns false.
        centre = new Vector2(point.x / Mathf.Max(1, Screen.width) * w, (1f - point.y / Mathf.Max(1, Screen.height)) * h);
        return centre.x >= 0f && centre.x <= w && centre.y >= 0f && centre.y <= h;
    }

    public static void Draw(Vector2 centre) => Draw(centre, true, 1f, Red);

    public static void Draw(Vector2 centre, bool locked, float progress) => Draw(centre, locked, progress, Red);

    public static void Draw(Vector2 centre, bool locked, float progress, Color color)
    {
        progress = locked ? 1f : Mathf.Clamp01(progress);
        // A locked reticle is always the full 46 px. With progress .5 the size is 60, half is 30
        // and each bracket arm is 14.4.
        float size = Mathf.Lerp(74f, 46f, progress), half = size * .5f, arm = size * .24f;
        var ring = new Rect(centre.x - half, centre.y - half, size, size);
        CombatHUD.Ring(ring, 1f, new Color(color.r, color.g, color.b, .25f));
        CombatHUD.Ring(ring, progress, color);
        var dark = new Color(.03f, .01f, .01f, .85f);
        for (int corner = 0; corner < 4; corner++)
        {
            float sx = corner % 2 == 0 ? -1 : 1, sy = corner < 2 ? -1 : 1;
            var tip = centre + new Vector2(sx * (half + 6f), sy * (half + 6f));
            // The wide dark strokes go first and the thin coloured ones over them, so each bracket
            // has an outline.
            CombatHUD.Line(tip, tip - new Vector2(sx * arm, 0), dark, 3.4f);
            CombatHUD.Line(tip, tip - new Vector2(0, sy * arm), dark, 3.4f);
            CombatHUD.Line(tip, tip - new Vector2(sx * arm, 0), color, 1.8f);
            CombatHUD.Line(tip, tip - new Vector2(0, sy * arm), color, 1.8f);
        }
        if (!locked) return;
        // Rombo central: el objetivo queda fijado.
        Vector2 up = new Vector2(0, -7), right = new Vector2(7, 0);
        CombatHUD.Line(centre + up, centre + right, color, 2f);
        CombatHUD.Line(centre + right, centre - up, color, 2f);
        CombatHUD.Line(centre - up, centre - right, color, 2f);
        CombatHUD.Line(centre - right, centre + up, color, 2f);
    }
}
