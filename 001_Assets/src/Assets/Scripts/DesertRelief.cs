/*
 * Builds a terrain height grid from grouped plan marks, lets callers sculpt extra features into
 * it, and then turns it into a Unity mesh. The constructor groups marks into pits, rises, dunes,
 * bridge paths and stair paths, blends them into heights, flattens river corridors and limits
 * slopes. The public Apply methods and BuildCrossings then edit the same heights array, so they
 * must run before BuildMesh for their changes to reach Mesh. BuildCrossings adds deck colliders to
 * Surfaces, and Raycast and the bridge-aware Apply methods read those colliders. Height samples
 * the grid with the same triangle split that BuildMesh uses.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class DesertRelief
{
    public const float PitDepth = 6f;
    public const float RiseHeight = 3f;
    public const float DeckThickness = 0.4f;
    /// <summary>
    /// Grid index (x, z) maps to world (x - 120, z - 90) at one-unit spacing, so the grid covers
    /// -120..120 by -90..90. Many loops hard-code these offsets and 240/180, so changing NX or NZ
    /// means updating them too.
    /// </summary>
    const int NX = 241;
    const int NZ = 181;

    public Mesh Mesh { get; private set; }

    /// <summary>
    /// Heights are in world units, indexed [x, z]. Most steps merge with the existing value through
    /// Min, Max or Lerp, so the order of calls changes the result.
    /// </summary>
    readonly float[,] heights = new float[NX, NZ];
    readonly List<Vector2[]> pits;
    readonly List<Vector2[]> rises;
    readonly List<Vector2[]> dunes;
    readonly List<Vector2> flats = new List<Vector2>();
    public readonly List<Vector2[]> BridgePaths;
    public readonly List<Vector2[]> StairPaths;
    public readonly List<Collider> Surfaces = new List<Collider>();
    public readonly List<float> BridgeUndersides = new List<float>();
    /// <summary>
    /// HashSet of arrays compares by reference, so only the exact arrays stored in StairPaths
    /// match. BuildCrossings keeps their ends as they are instead of moving them with Bank or
    /// DeepEnd.
    /// </summary>
    readonly HashSet<Vector2[]> boundedStairs = new HashSet<Vector2[]>();
    readonly List<Mesh> bridgeMeshes = new List<Mesh>();

    public readonly Vector2[] BridgeSupportDune = { new Vector2(-24.3f, 34.9f), new Vector2(-15.2f, 29.5f), new Vector2(-10.6f, 30.7f) };
    public readonly Vector2[] ExtendedBridgeFill =
    {
        new Vector2(-33.9f, 35.9f), new Vector2(-31.3f, 28.2f), new Vector2(-15.2f, 29.5f), new Vector2(-10.6f, 30.7f),
        new Vector2(-7.7f, 39.5f), new Vector2(-18.3f, 42.1f), new Vector2(-22.9f, 42.0f), new Vector2(-26.4f, 41.3f),
        new Vector2(-32.9f, 39.5f)
    };
    public readonly Vector2[] SouthwestBridgeFill = { new Vector2(-54.6f, 5.3f), new Vector2(-58.0f, 12.3f) };
    public readonly Vector2[] LevelFloorPolygon =
    {
        new Vector2(-7.4f,13.0f), new Vector2(16.6f,-12.8f), new Vector2(11.9f,-2.5f), new Vector2(0.2f,14.7f)
    };
    /// <summary>
    /// Filled only by ApplyAdditionalDepths, so IsAdditionalDepthZone sees these points only after
    /// that call.
    /// </summary>
    readonly List<Vector2> additionalDepths = new List<Vector2>();
    public readonly Vector2[] BridgeDropPath =
        {
            new Vector2(50.1f, 12.2f), new Vector2(58.5f, 12.1f), new Vector2(66.9f, 12.0f), new Vector2(79.8f, 11.3f)
        };
    public readonly Vector2[] NoClimbOutline =
    {
        new Vector2(-29.6f, 17.4f), new Vector2(-29.4f, 15.3f), new Vector2(-28.4f, 15.1f), new Vector2(-27.1f, 14.9f), new Vector2(-17.6f, 16.5f),
        new Vector2(-14.7f, 17.0f), new Vector2(-13.2f, 17.3f), new Vector2(-8.4f, 18.5f), new Vector2(-4.3f, 19.7f), new Vector2(-1.0f, 20.9f),
        new Vector2(-4.3f, 26.4f), new Vector2(-29.6f, 20.5f)
    };
    public readonly List<Vector3[]> StairEndpoints = new List<Vector3[]>();

    public DesertRelief(DesertPlan plan)
    {
        // Each kind of mark is split into separate paths; the float is the largest gap allowed
        // between consecutive points of one path.
        pits = Groups(plan, 0, 32.0f);
        rises = Groups(plan, 1, 25.0f);
        dunes = Groups(plan, 7, 25.0f);
        BridgePaths = Groups(plan, 5, 30.0f);
        StairPaths = Groups(plan, 6, 20.0f);
        // When both marks exist, the stair path holding both points (within 0.1) is replaced by
        // just those two points. If no path holds both, paths touching the first mark are removed,
        // and the remaining path nearest their midpoint is replaced instead.
        var reactor800 = plan.marks.Find(m => m.id == 180 && m.kind == 6);
        var reactor820 = plan.marks.Find(m => m.id == 182 && m.kind == 6);
        if (reactor800 != null && reactor820 != null)
        {
            var p800 = new Vector2(reactor800.x, reactor800.z);
            var p820 = new Vector2(reactor820.x, reactor820.z);
            int found = StairPaths.FindIndex(path => System.Array.Exists(path, v => Vector2.Distance(v, p800) < 0.1f) && System.Array.Exists(path, v => Vector2.Distance(v, p820) < 0.1f));
            if (found < 0) StairPaths.RemoveAll(path => System.Array.Exists(path, v => Vector2.Distance(v, p800) < 0.1f));
            var target = (p800 + p820) * 0.5f;
            int index = found;
            float best = float.MaxValue;
            // The search runs only when no path holds both points; otherwise index already equals
            // found.
            for (int i = 0; found < 0 && i < StairPaths.Count; i++)
            {
                float distance = Distance(target, StairPaths[i], false);
                if (distance < best) { best = distance; index = i; }
            }
            // index stays -1 only when no path held both points and StairPaths is empty after the
            // removal.
            if (index >= 0)
            {
                var bounded = new[] { p800, p820 };
                StairPaths[index] = bounded;
                boundedStairs.Add(bounded);
            }
        }
        foreach (var mark in plan.marks)
            if (mark.kind == 4) flats.Add(new Vector2(mark.x, mark.z));
        // These radii equal the outer falloff radii of rises (13) and dunes (12), so any kept rise
        // or dune has no influence at a kind-4 mark.
        rises.RemoveAll(path => flats.Exists(f => Distance(f, path, false) < 13.0f));
        dunes.RemoveAll(path => flats.Exists(f => Distance(f, path, false) < 12.0f));

        for (int x = 0; x < NX; x++)
            for (int z = 0; z < NZ; z++)
            {
                var p = new Vector2(x - 120, z - 90);
                float pit = 0, rise = 0, dune = 0, flatWeight = 1;
                // Each feature type takes the maximum over its paths, so overlapping pits never go
                // deeper than PitDepth. Pits use fill, so points inside a large closed pit outline
                // get distance 0 and full depth.
                foreach (var n in pits) pit = Mathf.Max(pit, Falloff(Distance(p, n, true), 3.0f, 21.0f) * PitDepth);
                foreach (var n in rises) rise = Mathf.Max(rise, Falloff(Distance(p, n, false), 2.0f, 13.0f) * RiseHeight);
                foreach (var n in dunes) dune = Mathf.Max(dune, Falloff(Distance(p, n, false), 1.0f, 12.0f) * RiseHeight);
                foreach (var f in flats) flatWeight = Mathf.Min(flatWeight, 1 - Falloff(Vector2.Distance(p, f), 4.0f, 11.0f));
                float edge = Mathf.Min(120 - Mathf.Abs(p.x), 90 - Mathf.Abs(p.y));
                // The rise or dune is scaled down by pit strength, so a full pit wipes it out, and
                // then the pit is subtracted. Example: rise 3 and pit 3 give 3 * 0.5 - 3 = -1.5.
                // The last factor fades heights to 0 within 10 units of the grid border; at edge 5
                // it is SmoothStep(0.5) = 0.5.
                heights[x, z] = ((Mathf.Max(rise, dune) * (1 - (pit / PitDepth))) - pit) * flatWeight * Mathf.SmoothStep(0, 1, Mathf.Clamp01(edge / 10));
            }

        // Each river gets a height line from its start sample to its end sample, interpolated by
        // distance travelled. Cells within 8 units are blended toward that line, fully within 2.5.
        // Start and end are sampled before carving, and a cell near two segments is blended once
        // per segment.
        foreach (var river in Groups(plan, 2, 20.0f))
        {
            if (river.Length < 2) continue;
            float startHeight = Height(river[0].x, river[0].y);
            float endHeight = Height(river[river.Length - 1].x, river[river.Length - 1].y);
            float total = 0;
            for (int i = 1; i < river.Length; i++) total += Vector2.Distance(river[i - 1], river[i]);
            float passed = 0;
            for (int i = 1; i < river.Length; i++)
            {
                Vector2 a = river[i - 1]; Vector2 segment = river[i] - a; float length = segment.magnitude;
                for (int x = 0; x < NX; x++) for (int z = 0; z < NZ; z++)
                {
                    Vector2 p = new Vector2(x - 120, z - 90);
                    float u = Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude);
                    float distance = Vector2.Distance(p, a + segment * u);
                    if (distance > 8.0f) continue;
                    // Example: passed 10, u 0.5, segment length 10 and total 30 give 15 / 30, so
                    // the river height halfway between start and end.
                    float h = Mathf.Lerp(startHeight, endHeight, (passed + u * length) / total);
                    float t = Falloff(distance, 2.5f, 8.0f);
                    bool reservedArea = false;
                    foreach (var reserved in flats)
                        if (Vector2.Distance(p, reserved) < 4.0f) { reservedArea = true; break; }
                    if (!reservedArea) heights[x, z] = Mathf.Lerp(heights[x, z], h, t);
                }
                passed += length;
            }
        }

        // Slope limiter, up to 45 passes, stopping early when a pass changes nothing. Updates
        // happen in place, so a change can spread to later cells within the same pass.
        for (int pass = 0; pass < 45; pass++)
        {
            bool changed = false;
            for (int x = 0; x < NX; x++) for (int z = 0; z < NZ; z++)
            {
                float current = heights[x, z];
                float highest = -100, lowest = 100;
                if (x > 0) { highest = Mathf.Max(highest, heights[x-1,z]-0.47f); lowest = Mathf.Min(lowest, heights[x-1,z]+0.47f); }
                if (x < NX - 1) { highest = Mathf.Max(highest, heights[x+1,z]-0.47f); lowest = Mathf.Min(lowest, heights[x+1,z]+0.47f); }
                if (z > 0) { highest = Mathf.Max(highest, heights[x,z-1]-0.47f); lowest = Mathf.Min(lowest, heights[x,z-1]+0.47f); }
                if (z < NZ - 1) { highest = Mathf.Max(highest, heights[x,z+1]-0.47f); lowest = Mathf.Min(lowest, heights[x,z+1]+0.47f); }
                // Positive heights are capped at the lowest neighbour + 0.47 and never pushed
                // below 0. Negative heights are raised to the highest neighbour - 0.47 and never
                // above 0. Heights only move toward 0 and keep their sign. Example: 3 next to 1
                // becomes 1.47, and -5 next to -1 becomes -1.47.
                float limited = current > 0 ? Mathf.Min(current, Mathf.Max(0, lowest)) : current < 0 ? Mathf.Max(current, Mathf.Min(0, highest)) : 0;
                if (limited != current) { heights[x,z] = limited; changed = true; }
            }
            if (!changed) break;
        }
    }

    /// <summary>
    /// Takes the minimum of three distances: to BridgeSupportDune as a closed triangle (0 inside,
    /// handled here because Distance never closes three-point paths), to ExtendedBridgeFill as a
    /// filled polygon, and to the SouthwestBridgeFill segment.
    /// </summary>
    float BridgeSupportDistance(Vector2 p)
    {
        float result = Contains(BridgeSupportDune, p) ? 0 : float.MaxValue;
        for (int i = 0; i < BridgeSupportDune.Length; i++)
            result = Mathf.Min(result, SegmentDistance(p, BridgeSupportDune[i], BridgeSupportDune[(i + 1) % BridgeSupportDune.Length]));
        result = Mathf.Min(result, Distance(p, ExtendedBridgeFill, true));
        return Mathf.Min(result, Distance(p, SouthwestBridgeFill, false));
    }

    /// <summary>
    /// Uses the same 16-unit radius that ApplyBridgeSupportDune edits.
    /// </summary>
    public bool IsBridgeSupportDuneZone(float x, float z) { return BridgeSupportDistance(new Vector2(x, z)) < 16.0f; }
    public void ApplyBridgeSupportDune()
    {
        for (int x = 0; x < NX; x++) for (int z = 0; z < NZ; z++)
        {
            float d = BridgeSupportDistance(new Vector2(x - 120, z - 90));
            if (d >= 16.0f) continue;
            // Falloff is 1 within 2 units, giving a floor of 0, and 0 from 16 units on, giving -6.
            // Example: d 9 gives InverseLerp 0.5, falloff 0.5, so h = -3. The Max below only
            // raises cells lying under this floor.
            float h = Mathf.Lerp(-6.0f, 0.0f, Falloff(d, 2.0f, 16.0f));
            float merged = Mathf.Max(heights[x, z], h);
            foreach (var collider in Surfaces)
            {
                if (collider == null || !collider.name.StartsWith("Puente plano")) continue;
                var local = collider.transform.InverseTransformPoint(new Vector3(x - 120, collider.transform.position.y, z - 90));
                // The cube primitive spans ±0.5 in local space, so this tests the deck footprint.
                // The ground there is held at -0.43, just below the deck underside at -0.4.
                if (Mathf.Abs(local.x) <= 0.5f && Mathf.Abs(local.z) <= 0.5f) merged = Mathf.Min(merged, -0.43f);
            }
            heights[x, z] = merged;
        }
    }

    public bool IsLevelFloorZone(float x, float z) { return Distance(new Vector2(x, z), LevelFloorPolygon, true) < 20.0f; }
    /// <summary>
    /// Only lowers heights: to -6 inside the polygon and within 2 of it, rising smoothly to 0 at 20
    /// units.
    /// </summary>
    public void ApplyLevelFloor()
    { for (int x = 0; x < NX; x++) for (int z = 0; z < NZ; z++)
    { float d = Distance(new Vector2(x - 120, z - 90), LevelFloorPolygon, true); if (d >= 20.0f) continue; float h = -6.0f * Falloff(d, 2.0f, 20.0f); heights[x, z] = Mathf.Min(heights[x, z], h); }}

    public bool IsAdditionalDepthZone(float x, float z)
    { if (IsLevelFloorZone(x, z)) return true; foreach (var p in additionalDepths) if (Vector2.Distance(p, new Vector2(x, z)) < 21f) return true; return false; }

    /// <summary>
    /// Returns without changes when the resource is missing. Points from kind-0 decoded marks are
    /// appended on every call, and d starts at 0, so cells are only ever lowered, to at most -6
    /// near a point.
    /// </summary>
    public void ApplyAdditionalDepths()
    { var asset=Resources.Load<TextAsset>("DesertAdditionalDepths"); if (asset==null) return; foreach(var m in DesertSurvey.Decode(asset.text).marks) if(m.kind==0)additionalDepths.Add(new Vector2(m.x,m.z));
      for(int x=0;x<NX;x++)for(int z=0;z<NZ;z++){Vector2 p=new Vector2(x-120,z-90);float d=0;foreach(var c in additionalDepths)d=Mathf.Min(d,-6f*Falloff(Vector2.Distance(p,c),3f,21f));heights[x,z]=Mathf.Min(heights[x,z],d);}}

    public bool IsBridgeDropZone(float x, float z) { return Distance(new Vector2(x, z), BridgeDropPath, false) < 4.8f || IsBridgeExitRamp(x, z); }

    public bool IsBridgeExitRamp(float x, float z)
    { return x >= 58.6f && x <= 79.0f && z >= -3.0f && z <= 12.5f; }

    /// <summary>
    /// Inside the rectangle, weight is 1 for x between 61.6 and 76 and fades to 0 over 3 units
    /// toward the x edges. Target falls from 0 at z -3 to -6.2 at z 11.8; for example, z 4.4 gives
    /// -3.1. The Min means heights are only lowered.
    /// </summary>
    void ApplyBridgeExitRamp()
    { for (int x = 0; x < NX; x++) for (int z = 0; z < NZ; z++) { float wx = x - 120, wz = z - 90;
        if (!IsBridgeExitRamp(wx, wz)) continue;
        float horizontal = wx < 61.6f ? 61.6f - wx : wx > 76 ? wx - 76 : 0;
        float weight = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(horizontal / 3f));
        float rawTarget = -6.2f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-3f, 11.8f, wz));
        float target = rawTarget;
        target = Mathf.Min(heights[x, z], target);
        heights[x, z] = Mathf.Lerp(heights[x, z], target, weight);
    }}

    /// <summary>
    /// Lowers cells within 4.6 of BridgeDropPath toward -6, fully within 2, skipping cells inside a
    /// widened deck footprint. It then always runs ApplyBridgeExitRamp. IsBridgeDropZone reports a
    /// slightly wider 4.8 band.
    /// </summary>
    public void ApplyBridgeDrop()
    { for (int x = 0; x < NX; x++) for (int z = 0; z < NZ; z++) {
        Vector2 p = new Vector2(x - 120, z - 90); float d = Distance(p, BridgeDropPath, false);
        if (d >= 4.6f) continue;
        bool insideBridgeDeck = false;
        foreach (var collider in Surfaces)
        {
            if (collider == null || !collider.name.StartsWith("Puente plano")) continue;
            var local = collider.transform.InverseTransformPoint(new Vector3(p.x, collider.transform.position.y, p.y));
            // World margins are divided by the scale to express them in local cube units. For a
            // deck 7 wide, 0.4 becomes 0.4 / 7 sideways, plus 2.5 world units past each end.
            if (Mathf.Abs(local.x) < 0.5f + DeckThickness / collider.transform.localScale.x &&
                Mathf.Abs(local.z) < 0.5f + 2.5f / collider.transform.localScale.z) { insideBridgeDeck = true; break; }
        }
        if (insideBridgeDeck) continue;
        float target = -6f * Falloff(d, 2.0f, 4.6f);
        float old = heights[x, z];
        heights[x, z] = Mathf.Min(old, target);
    }
    ApplyBridgeExitRamp(); }

    public bool IsNoClimbZone(float x, float z) { return Distance(new Vector2(x, z), NoClimbOutline, true) < 5f; }

    public bool IsProtectedBridgeApproach(float x, float z)
    {
        foreach (var collider in Surfaces)
        {
            if (collider == null || !collider.name.StartsWith("Puente plano")) continue;
            var local = collider.transform.InverseTransformPoint(new Vector3(x, collider.transform.position.y, z));
            // Same footprint test as ApplyBridgeDrop, with a 0.35 sideways margin instead of
            // DeckThickness.
            if (Mathf.Abs(local.x) < 0.5f + 0.35f / collider.transform.localScale.x && Mathf.Abs(local.z) < 0.5f + 2.5f / collider.transform.localScale.z) return true;
        }
        return false;
    }

    /// <summary>
    /// Lowers cells within 3.5 of the NoClimbOutline polygon, reaching the full -6 within 0.75,
    /// except on protected bridge approaches. IsNoClimbZone reports a wider 5-unit band.
    /// </summary>
    public void ApplyNoClimbDepths()
    {
        for (int x = 0; x < NX; x++) for (int z = 0; z < NZ; z++)
        {
            float wx = x - 120, wz = z - 90;
            float d = Distance(new Vector2(wx, wz), NoClimbOutline, true);
            if (d >= 3.5f || IsProtectedBridgeApproach(wx, wz)) continue;
            heights[x, z] = Mathf.Min(heights[x, z], -6f * Falloff(d, 0.75f, 3.5f));
        }
    }

    public bool IsNorthDuneZone(float x, float z)
    {
        // Ellipse centred at (-43.65, 64) with half-axes 17.5 and 10.5. The 1.15 threshold reaches
        // slightly past the d < 1 region that ApplyNorthDune changes.
        float nx = (x + 43.65f) / 17.5f, nz = (z - 64f) / 10.5f;
        return nx * nx + nz * nz < 1.15f;
    }

    public void ApplyNorthDune()
    {
        for (int x = 0; x < NX; x++) for (int z = 0; z < NZ; z++)
        {
            float wx = x - 120, wz = z - 90;
            float nx = (wx + 43.65f) / 17.5f, nz = (wz - 64f) / 10.5f;
            float d = nx * nx + nz * nz;
            if (d >= 1f) continue;
            // Adds rather than replaces, so a second call doubles the bump. Example: d 0.5 adds
            // 4.5 * 0.25 = 1.125; the centre gets 4.5.
            heights[x, z] += 4.5f * (1f - d) * (1f - d);
        }
    }

    static float Falloff(float distance, float inner, float outer)
    {
        // Returns 1 at or inside inner, 0 at or beyond outer, and a smooth curve between. Example:
        // (7, 2, 12) gives InverseLerp 0.5, so 0.5.
        return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(inner, outer, distance));
    }

    /// <summary>
    /// Walks marks in plan order, keeping only the given kind. A new group starts when the id jumps
    /// by more than 3 from the last kept mark, or when the point is farther than gap from the
    /// previous one. Example: ids 10, 11, 15 split before 15 because 15 - 11 = 4.
    /// </summary>
    static List<Vector2[]> Groups(DesertPlan plan, int kind, float gap)
    {
        var result = new List<Vector2[]>();
        var group = new List<Vector2>();
        int lastId = -99;
        foreach (var m in plan.marks)
        {
            if (m.kind != kind) continue;
            var p = new Vector2(m.x, m.z);
            if (group.Count > 0 && (m.id - lastId > 3 || Vector2.Distance(group[group.Count - 1], p) > gap))
            {
                result.Add(group.ToArray()); group.Clear();
            }
            group.Add(p); lastId = m.id;
        }
        if (group.Count > 0) result.Add(group.ToArray());
        return result;
    }

    static float Distance(Vector2 p, Vector2[] path, bool fill)
    {
        // A single point gives plain point distance. With fill, at least four points and absolute
        // area over 30, the path counts as a closed polygon: 0 inside, closing edge included.
        // Otherwise it is an open polyline. An empty path returns float.MaxValue.
        if (path.Length == 1) return Vector2.Distance(p, path[0]);
        float d = float.MaxValue;
        bool closed = fill && path.Length >= 4 && Mathf.Abs(Area(path)) > 30;
        if (closed && Contains(path, p)) return 0;
        for (int i = 0; i < path.Length - 1; i++) d = Mathf.Min(d, SegmentDistance(p, path[i], path[i + 1]));
        if (closed) d = Mathf.Min(d, SegmentDistance(p, path[path.Length - 1], path[0]));
        return d;
    }

    static float Area(Vector2[] path)
    {
        float area = 0;
        for (int i = 0; i < path.Length; i++)
        {
            var a = path[i]; var b = path[(i + 1) % path.Length];
            // Shoelace sum; the sign follows winding order, which is why Distance compares its
            // absolute value.
            area += a.x * b.y - b.x * a.y;
        }
        return area * 0.5f;
    }

    static bool Contains(Vector2[] path, Vector2 p)
    {
        bool inside = false;
        for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
            if ((path[i].y > p.y) != (path[j].y > p.y) && p.x < (path[j].x - path[i].x) * (p.y - path[i].y) / (path[j].y - path[i].y) + path[i].x) inside = !inside;
        return inside;
    }

    static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // A near-zero-length segment measures distance to a.
        float u = ab.sqrMagnitude > 0.001f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0;
        return Vector2.Distance(p, a + ab * u);
    }

    /// <summary>
    /// Treats outline as closed. Only cells strictly inside and more than 0.1 from every edge are
    /// lowered, to 0.035 below roof.
    /// </summary>
    public void ClearGroundUnderBuriedRoof(Vector2[] outline, float roof)
    {
        for (int x = 0; x < NX; x++) for (int z = 0; z < NZ; z++) {
            Vector2 p = new Vector2(x - 120, z - 90);
            if (!Contains(outline, p)) continue;
            float d = float.MaxValue;
            for (int i = 0; i < outline.Length; i++) d = Mathf.Min(d, SegmentDistance(p, outline[i], outline[(i+1)%outline.Length]));
            if (d > 0.1f) heights[x,z] = Mathf.Min(heights[x,z], roof - 0.035f);
        }
    }

    public float Height(float x, float z)
    {
        // Coordinates are clamped to the grid, so points outside return border heights. x0 and z0
        // stop at NX-2 and NZ-2, giving u or v = 1 on the far edge.
        float gx = Mathf.Clamp(x + 120.0f, 0, NX - 1);
        float gz = Mathf.Clamp(z + 90.0f, 0, NZ - 1);
        int x0 = Mathf.Min(NX - 2, Mathf.FloorToInt(gx));
        int z0 = Mathf.Min(NZ - 2, Mathf.FloorToInt(gz));
        float u = gx - x0, v = gz - z0;
        // Replica el mismo triángulo que Unity utiliza en el Mesh; así la
        // superficie sigue siendo la del juego incluso en picos y aristas.
        if (u + v <= 1)
            return heights[x0, z0] + u * (heights[x0 + 1, z0] - heights[x0, z0]) + v * (heights[x0, z0 + 1] - heights[x0, z0]);
        // Example for the lower triangle: corners h00 0, h10 2 and h01 4 with u 0.5, v 0.25 give 0
        // + 1 + 1 = 2.
        return heights[x0 + 1, z0 + 1] + (1 - u) * (heights[x0, z0 + 1] - heights[x0 + 1, z0 + 1]) + (1 - v) * (heights[x0 + 1, z0] - heights[x0 + 1, z0 + 1]);
    }

    public Mesh BuildMesh()
    {
        var vertices = new Vector3[NX * NZ];
        var uv = new Vector2[vertices.Length];
        // 240 * 180 quads with six indices each, equal to (NX-1)*(NZ-1)*6. The 43,621 vertices fit
        // Unity's default 16-bit index format.
        var triangles = new int[240 * 180 * 6];
        for (int z = 0; z < NZ; z++)
            for (int x = 0; x < NX; x++)
            {
                int i = z * NX + x;
                vertices[i] = new Vector3(x - 120, heights[x, z], z - 90);
                uv[i] = new Vector2(x / 240.0f, z / 180.0f);
            }
        int t = 0;
        for (int z = 0; z < NZ - 1; z++)
            for (int x = 0; x < NX - 1; x++)
            {
                int i = z * NX + x;
                // Each quad is split along the diagonal from (x+1, z) to (x, z+1), which is the
                // split Height reproduces.
                triangles[t++] = i;
                triangles[t++] = i + NX;
                triangles[t++] = i + 1;
                triangles[t++] = i + 1;
                triangles[t++] = i + NX;
                triangles[t++] = i + NX + 1;
            }
        Mesh = new Mesh { name = "Relieve desértico - marcas de Rommel" };
        Mesh.vertices = vertices; Mesh.uv = uv; Mesh.triangles = triangles;
        Mesh.RecalculateNormals(); Mesh.RecalculateBounds();
        return Mesh;
    }

    /// <summary>
    /// Tests each non-null collider in Surfaces and shrinks the search distance to each hit, so the
    /// nearest hit is returned. Only colliders placed in Surfaces are considered.
    /// </summary>
    public bool Raycast(Ray ray, out RaycastHit hit, float max = 400.0f)
    {
        hit = default;
        bool found = false;
        float distance = max;
        foreach (var surface in Surfaces)
        {
            if (surface == null) continue;
            if (surface.Raycast(ray, out RaycastHit candidate, distance))
            {
                distance = candidate.distance;
                hit = candidate;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Bridges come first: their ends are pushed onto sand and flat decks at y 0 are laid between
    /// consecutive points, with -0.4 recorded per path. Stairs are then oriented from high to low,
    /// their ends adjusted unless bounded, and a ramp is carved. Later stairs sample heights
    /// already changed by earlier ones.
    /// </summary>
    public void BuildCrossings(Transform root, Material material)
    {
        foreach (var path in BridgePaths)
        {
            if (path.Length < 2) continue;
            var adjusted = (Vector2[])path.Clone();
            adjusted[0] = Bank(adjusted[0], (adjusted[0] - adjusted[1]).normalized, 3.5f);
            int last = adjusted.Length - 1;
            adjusted[last] = Bank(adjusted[last], (adjusted[last] - adjusted[last - 1]).normalized, 3.5f);
            BridgeUndersides.Add(-0.4f);
            for (int i = 0; i < last; i++)
            {
                Vector3 a = V(adjusted[i], 0), b = V(adjusted[i + 1], 0);
                Deck(root, "Puente plano - nivel de arena", a, b, 7.0f, material);
            }
        }
        foreach (var path in StairPaths)
        {
            if (path.Length < 2) continue;
            var adjusted = (Vector2[])path.Clone();
            if (Height(adjusted[0].x, adjusted[0].y) < Height(adjusted[adjusted.Length - 1].x, adjusted[adjusted.Length - 1].y))
                System.Array.Reverse(adjusted);
            bool bounded = boundedStairs.Contains(path);
            Vector2 start = bounded ? adjusted[0] : Bank(adjusted[0], (adjusted[0] - adjusted[1]).normalized, 2.5f);
            int last = adjusted.Length - 1;
            Vector2 end = bounded ? adjusted[last] : DeepEnd(adjusted[last], (adjusted[last] - adjusted[last - 1]).normalized);
            float highY = Height(start.x, start.y);
            float lowY = Height(end.x, end.y);
            // Example: highY 0.2 and lowY 0 give lowY -2.8; the result is never below -6.
            if (highY - lowY < 0.5f) lowY = Mathf.Max(-6f, highY - 3f);
            SculptSandRamp(start, end, highY, lowY, 5f);
            StairEndpoints.Add(new[] { V(start, highY), V(end, lowY) });
        }
    }

    // La plataforma solo puede terminar donde el terreno conserva arena.
    Vector2 Bank(Vector2 end, Vector2 direction, float halfWidth)
    {
        // Steps the end outward one unit at a time, testing the end itself first, for up to 60
        // tries. It stops at the first spot where the centre and both points halfWidth to the
        // sides are above -0.08. If a side point leaves DesertSurvey.Inside, or no try succeeds,
        // it returns the original end.
        Vector2 side = new Vector2(-direction.y, direction.x);
        Vector2 result = end;
        for (int i = 0; i < 60; i++)
        {
            if (!DesertSurvey.Inside(result.x + side.x * halfWidth, result.y + side.y * halfWidth) ||
                !DesertSurvey.Inside(result.x - side.x * halfWidth, result.y - side.y * halfWidth)) break;
            if (Height(result.x, result.y) > -0.08f &&
                Height(result.x + side.x * halfWidth, result.y + side.y * halfWidth) > -0.08f &&
                Height(result.x - side.x * halfWidth, result.y - side.y * halfWidth) > -0.08f) return result;
            result = end + direction * (i + 1);
        }
        return end;
    }

    Vector2 DeepEnd(Vector2 end, Vector2 direction)
    {
        // Walks up to 24 units past the end and keeps the lowest point seen. It stops at the
        // survey boundary or once a sample is at or below -5.95, near the -6 pit floor.
        Vector2 best = end;
        float lowest = Height(end.x, end.y);
        for (int i = 0; i <= 24; i++)
        {
            Vector2 p = end + direction * i;
            if (!DesertSurvey.Inside(p.x, p.y)) break;
            float h = Height(p.x, p.y);
            if (h < lowest) { lowest = h; best = p; }
            if (h <= -5.95f) break;
        }
        return best;
    }

    void SculptSandRamp(Vector2 a, Vector2 b, float high, float low, float width)
    {
        Vector2 segment = b - a;
        for (int x = 0; x < NX; x++) for (int z = 0; z < NZ; z++)
        {
            Vector2 p = new Vector2(x - 120, z - 90);
            float u = Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude);
            float distance = Vector2.Distance(p, a + segment * u);
            // Inside the half-width band, cap is 0 and the height is clamped exactly to the ramp
            // line. Beyond it, the tolerance grows 0.4 per unit, giving sloped banks. Example: 2
            // units outside allows target ± 0.8. Far cells get a wide cap and barely change.
            float outside = Mathf.Max(0, distance - width * 0.5f);
            float target = Mathf.Lerp(high, low, u);
            float cap = outside * DeckThickness;
            float protectedWeight = 1.0f;
            foreach (var flat in flats) protectedWeight = Mathf.Min(protectedWeight, 1 - Falloff(Vector2.Distance(p, flat), 4f, 11f));
            // protectedWeight is 0 within 4 units of a kind-4 mark, so those cells keep their
            // height.
            heights[x, z] = Mathf.Lerp(heights[x, z], Mathf.Clamp(heights[x, z], target - cap, target + cap), protectedWeight);
        }
    }

    static Vector3 V(Vector2 p, float y) { return new Vector3(p.x, y, p.y); }

    void Deck(Transform root, string name, Vector3 a, Vector3 b, float width, Material material)
    {
        // Scales a unit cube between a and b and lowers it by half its thickness, so its top lies
        // at the endpoints' y. For bridges that puts the top at 0 and the underside at -0.4.
        // Adding 0.12 to the length overlaps neighbouring segments.
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name; go.transform.SetParent(root, false);
        go.transform.position = (a + b) * 0.5f - Vector3.up * DeckThickness * 0.5f;
        go.transform.rotation = Quaternion.LookRotation(b - a);
        go.transform.localScale = new Vector3(width, DeckThickness, Vector3.Distance(a, b) + 0.12f);
        go.GetComponent<Renderer>().sharedMaterial = material;
        var mesh = go.GetComponent<MeshFilter>();
        // The copied mesh keeps UV edits off the shared cube mesh; bridgeMeshes tracks it for
        // Dispose.
        var stoneMesh = Object.Instantiate(mesh.sharedMesh);
        stoneMesh.name = "Piedra a escala métrica";
        var uv = stoneMesh.uv; var normals = stoneMesh.normals;
        float length = go.transform.localScale.z;
        for (int i = 0; i < uv.Length; i++)
        {
            Vector3 n = normals[i];
            // Top and bottom faces span width by length, faces with x normals span length by
            // thickness, and the ends span width by thickness. Dividing by 4 makes the texture
            // repeat every 4 units.
            Vector2 scale = Mathf.Abs(n.y) > 0.5f ? new Vector2(width / 4f, length / 4f) :
                Mathf.Abs(n.x) > 0.5f ? new Vector2(length / 4f, DeckThickness / 4f) : new Vector2(width / 4f, DeckThickness / 4f);
            uv[i] = Vector2.Scale(uv[i], scale);
        }
        stoneMesh.uv = uv; mesh.sharedMesh = stoneMesh; bridgeMeshes.Add(stoneMesh);
        Surfaces.Add(go.GetComponent<Collider>());
    }

    public void Dispose()
    {
        // Destroys the deck mesh copies, the terrain Mesh and any MeshCollider mesh in Surfaces
        // other than Mesh; it checks each reference for null first.
        foreach (var mesh in bridgeMeshes) if (mesh != null) Object.Destroy(mesh);
        if (Mesh != null) Object.Destroy(Mesh);
        foreach (var surface in Surfaces)
            if (surface != null && surface is MeshCollider meshCollider && meshCollider.sharedMesh != null && meshCollider.sharedMesh != Mesh)
                Object.Destroy(meshCollider.sharedMesh);
    }
}
