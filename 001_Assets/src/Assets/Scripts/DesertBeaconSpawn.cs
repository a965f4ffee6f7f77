/*
 * Finds a deploy point beside a beacon by walking rings outward from just beyond the capture
 * circle, 2 m apart up to 24 m, and testing 32 directions on each ring. Fits rejects points
 * outside the map bounds, on slopes over 38°, inside buildings, overlapping physics geometry, or
 * near another enabled character controller. If no point passes, it returns the beacon position
 * and false.
 */
using UnityEngine;

// Despliegue junto a una baliza de Marte: primer hueco libre fuera del círculo de captura, sobre el
// relieve del desierto, fuera de los edificios y sin pendiente excesiva ni otro mech encima.
public static class DesertBeaconSpawn
{
    public static bool TryFind(Vector3 beacon, int slot, int team, CharacterController robot, DesertRelief relief, DesertBuilding[] buildings, out Vector3 spawn)
    {
        float radius = robot != null ? robot.radius : .85f;
        // The starting direction depends on slot and team so different pilots try different spots
        // first: slot 2, team 1 gives (10 + 16) % 32 = 26.
        int start = (Mathf.Abs(slot) * 5 + team * 16) % 32;
        for (float distance = BeaconMode.CaptureRadius + radius + .8f; distance <= 24f; distance += 2f)
            for (int i = 0; i < 32; i++)
            {
                // Each step is π/16, or 11.25°, so 32 steps close the full circle.
                float angle = (start + i) * Mathf.PI / 16f;
                if (Fits(beacon.x + Mathf.Cos(angle) * distance, beacon.z + Mathf.Sin(angle) * distance, robot, relief, buildings, out spawn)) return true;
            }
        spawn = beacon;
        return false;
    }

    internal static bool Fits(float x, float z, CharacterController robot, DesertRelief relief, DesertBuilding[] buildings, out Vector3 spawn)
    {
        float radius = robot != null ? robot.radius : .85f, height = robot != null ? robot.height : 3.7f;
        spawn = new Vector3(x, relief.Height(x, z) + .08f, z);
        // Bounds are ±119 on x and ±89 on z, shrunk by the radius so the capsule stays inside.
        if (Mathf.Abs(x) > 119f - radius || Mathf.Abs(z) > 89f - radius) return false;
        if (relief.Raycast(new Ray(new Vector3(x, 80f, z), Vector3.down), out RaycastHit ground, 100f))
        {
            // A ground normal with y below cos 38° (about 0.788) means the slope is too steep.
            if (ground.normal.y < Mathf.Cos(38f * Mathf.Deg2Rad)) return false;
            // If the ray misses, the height from relief.Height is kept.
            spawn.y = ground.point.y + .08f;
        }
        if (DesertSpawnSafety.Blocked(spawn, radius, buildings)) return false;
        // Only layer mask 1, the Default layer, is checked; the bottom sphere is lifted 3 cm so
        // the ground under the spawn point does not count as an overlap.
        if (Physics.CheckCapsule(spawn + Vector3.up * (radius + .03f), spawn + Vector3.up * (Mathf.Max(height, radius * 2f) - radius), radius, 1, QueryTriggerInteraction.Ignore)) return false;
        foreach (CharacterController other in Object.FindObjectsByType<CharacterController>())
        {
            if (other == robot || !other.enabled) continue;
            Vector3 gap = other.transform.position - spawn; gap.y = 0f;
            // Distance is horizontal only and must reach 6 m, or more when the two radii plus 0.4
            // exceed that.
            if (gap.magnitude < Mathf.Max(6f, radius + other.radius + .4f)) return false;
        }
        return true;
    }
}
