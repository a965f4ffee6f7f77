/*
 * Chooses which way a spawned mech faces. It starts from the horizontal direction toward the world
 * origin, tries turns of 15 degrees to either side up to 180, and keeps the turn whose 24-unit
 * lane is clearest, with a bias toward facing inward.
 */
using UnityEngine;

public static class DesertSpawnFacing
{
    public static Quaternion Rotation(Vector3 spawn)
    {
        Vector3 inward = new Vector3(-spawn.x, 0, -spawn.z).normalized;
        // A spawn at or near the origin has no inward direction, so world forward is used.
        if (inward.sqrMagnitude < 0.01f) inward = Vector3.forward;
        Vector3 bestDirection = inward; float bestScore = float.NegativeInfinity;
        for (int step = 0; step <= 12; step++)
        for (int sign = 0; sign < (step == 0 ? 1 : 2); sign++)
        {
            float angle = step * 15 * (sign == 0 ? 1 : -1);
            Vector3 direction = Quaternion.Euler(0, angle, 0) * inward;
            Vector3 tip = spawn + direction * 24f;
            if (Mathf.Abs(tip.x) > 118 || Mathf.Abs(tip.z) > 88) continue;
            float firstLane = 24f;
            if (Physics.SphereCast(spawn + Vector3.up * 1.5f, 0.6f, direction, out RaycastHit hit, 24, 1, QueryTriggerInteraction.Ignore)) firstLane = Mathf.Min(firstLane, hit.distance);
            if (Physics.Raycast(spawn + Vector3.up * 3.2f, direction, out hit, 24, 1, QueryTriggerInteraction.Ignore)) firstLane = Mathf.Min(firstLane, hit.distance);
            // A clear inward lane scores 24*2+8 = 56 and a clear 90-degree turn scores 48, so an
            // obstruction outweighs the inward bias.
            float score = firstLane * 2f + Vector3.Dot(inward, direction) * 8f;
            if (score > bestScore) { bestScore = score; bestDirection = direction; }
        }
        return Quaternion.LookRotation(bestDirection, Vector3.up);
    }
}
