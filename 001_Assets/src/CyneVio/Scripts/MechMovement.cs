using UnityEngine;

// One place owns locomotion speed for the preview and every
// pilotable mech. Sprinting adds 20%.
public static class MechMovement
{
    public const float SprintMultiplier = 1.2f;

    public static float Speed(PracticeTarget mech, bool sprinting,
                              bool octopus = false)
    {
        if (mech == null) return 0f;
        // Octopus mode replaces the base speed. For example, base 5, sprinting and factor 1 give 5
        // × 1.2 × 1 = 6.
        return (octopus
            ? MechSpeedTrial.MetresPerSecond(8f)
            : mech.BaseMovementSpeed)
             * (sprinting ? SprintMultiplier : 1f) * mech.SpeedFactor;
    }
}
