/*
 * Turns the body heading toward the FrontAimSector target at a frame-rate-independent exponential
 * rate, wrapped to 0–360.
 */
using UnityEngine;

public static class ChaseAim {
    public static float Follow(float body, float sight, float delta) {
        float target = FrontAimSector.Heading(body, sight);
        return Mathf.Repeat(Mathf.LerpAngle(body, target, 1 - Mathf.Exp(-14 * Mathf.Max(0, delta))), 360);
    }
}
