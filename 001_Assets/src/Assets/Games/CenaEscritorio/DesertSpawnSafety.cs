/*
 * Tests ground points against building footprints and searches outward from a requested point for
 * a place a mech can stand. Footprints are outlines on the XZ plane, tested with an even-odd
 * crossing count, and Blocked also rejects points within radius plus margin of any edge. Find
 * walks rings around the request, and each candidate must pass the map bounds, Blocked, a slope
 * limit and a physics capsule check, in that order.
 */
using UnityEngine;

public static class DesertSpawnSafety
{
    public static bool Embedded(Vector3 feet, float height, DesertBuilding[] buildings)
    {
        var point = new Vector2(feet.x, feet.z);
        foreach (var building in buildings)
        {
            // A building whose roof is at or below the head, within a 0.1 tolerance, is ignored
            // because the body clears it.
            if (building == null || feet.y + height >= building.WorldRoofHeight - 0.1f) continue;
            var outline = building.Outline; bool inside = false;
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
                if ((outline[i].y > point.y) != (outline[j].y > point.y) && point.x < (outline[j].x - outline[i].x) * (point.y - outline[i].y) / (outline[j].y - outline[i].y) + outline[i].x) inside = !inside;
            if (inside) return true;
        }
        return false;
    }

    public static bool Blocked(Vector3 feet, float radius, DesertBuilding[] buildings, float margin = 0.6f)
    {
        var point = new Vector2(feet.x, feet.z);
        foreach (var building in buildings)
        {
            // A point standing on or above a roof, within a 0.02 tolerance, is not blocked by that
            // building.
            if (building == null || feet.y >= building.WorldRoofHeight + 0.02f) continue;
            var outline = building.Outline; bool inside = false;
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
            {
                var a = outline[j]; var b = outline[i]; var edge = b - a;
                // Projecting the point onto the edge and clamping to the segment gives the nearest
                // point on that edge.
                float projected = Mathf.Clamp01(Vector2.Dot(point - a, edge) / edge.sqrMagnitude);
                if (Vector2.Distance(point, a + edge * projected) < radius + margin) return true;
                if ((b.y > point.y) != (a.y > point.y) && point.x < (a.x - b.x) * (point.y - b.y) / (a.y - b.y) + b.x) inside = !inside;
            }
            if (inside) return true;
        }
        return false;
    }

    public static Vector3 Find(Vector3 requested, float radius, float height, DesertRelief terrain, DesertBuilding[] buildings)
    {
        for (float distance = 0; distance <= 310f; distance += 0.5f)
        {
            // Ring 0 is the request itself. Other rings take about one sample per unit of
            // circumference, with a minimum of 32, so a ring of radius 10 gets 63 samples.
            int samples = distance == 0 ? 1 : Mathf.Max(32, Mathf.CeilToInt(Mathf.PI * 2 * distance));
            for (int sample = 0; sample < samples; sample++)
            {
                float angle = Mathf.PI * 2 * sample / samples;
                var origin = requested + new Vector3(Mathf.Cos(angle) * distance, 0, Mathf.Sin(angle) * distance);
                if (Mathf.Abs(origin.x) > 119f - radius || Mathf.Abs(origin.z) > 89f - radius) continue;
                origin.y = terrain.Height(origin.x, origin.z) + 0.08f;
                if (Blocked(origin, radius, buildings)) continue;
                // Faces steeper than 38 degrees, where normal.y is below about 0.79, are rejected,
                // and a relief hit refines the height.
                if (terrain.Raycast(new Ray(new Vector3(origin.x, 80, origin.z), Vector3.down), out RaycastHit relief, 100)) { if (relief.normal.y < Mathf.Cos(38 * Mathf.Deg2Rad)) continue; origin.y = relief.point.y + 0.08f; }
                var feet = origin + Vector3.up * (radius + 0.02f);
                var head = origin + Vector3.up * (height - radius);
                // Layer 8 is left out of the capsule overlap test.
                if (!Physics.CheckCapsule(feet, head, radius, ~(1 << 8), QueryTriggerInteraction.Ignore)) return origin;
            }
        }
        // Reached only when no ring out to 310 units yields a free spot.
        throw new System.InvalidOperationException("No hay espacio exterior libre para colocar el mech.");
    }
}
