/*
 * Holds camera-distance scales and eases the current scale toward the walk or sprint target for a
 * mount slot.
 */
using UnityEngine;

/// <summary>ADR234 speed-gated player camera distance constants.</summary>
public static class MovementCameraZoom
{
    public const float WalkScale = .6561f;
    public const float RunScale = 1.08f;
    public const float Response = 3f;
    public static float WalkFor(int slot) => WalkScale;
    /// <summary>
    /// Slots 0 and 7 sprint at 0.6561 × 1.04 ≈ 0.682; any other slot, including the default −1,
    /// uses 1.08.
    /// </summary>
    public static float RunFor(int slot) => slot == 0 || slot == 7 ? WalkFor(slot) * 1.04f : RunScale;
    public static float HeightFor(int slot) => 1.155f;
    /// <summary>
    /// Frame-rate independent easing: over one second it covers 1 − e^−3 ≈ 95% of the gap; a
    /// negative delta counts as zero, so the value does not change.
    /// </summary>
    public static float Step(float current, bool sprint, float delta, int slot = -1) =>
        Mathf.Lerp(current, sprint ? RunFor(slot) : WalkFor(slot), 1 - Mathf.Exp(-Response * Mathf.Max(0, delta)));
}
