// Stand-in for Unity's Physics: ray, sphere and capsule casts, line casts and overlap tests against the real shapes of the
// enabled colliders on active GameObjects, with layer masks and trigger handling. Transforms are read live (SyncTransforms
// has nothing to do); gravity is kept for the game to read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>
        /// This is fixed at true in this stub, whereas Unity lets the game change
        /// Physics.queriesHitTriggers at run time, and UseGlobal follows that setting.
        /// </summary>
        const bool QueriesHitTriggers = true;   // Unity's default for Physics.queriesHitTriggers
        static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            var key = PairKey(collider1, collider2);
            if (ignore) ignoredPairs.Add(key);
            else ignoredPairs.Remove(key);
        }

        static (int, int) PairKey(Collider a, Collider b) =>
            a.InstanceId < b.InstanceId ? (a.InstanceId, b.InstanceId) : (b.InstanceId, a.InstanceId);

        internal static bool Internal_Ignored(Collider a, Collider b) => ignoredPairs.Count > 0 && ignoredPairs.Contains(PairKey(a, b));

        // ---- raycasts ----
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, 0);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(origin, origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] RaycastAll(Ray ray) => RaycastAll(ray.origin, ray.direction, float.PositiveInfinity, DefaultRaycastLayers, 0);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => RaycastAll(ray.origin, ray.direction, maxDistance, DefaultRaycastLayers, 0);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, 0);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction) => RaycastAll(origin, direction, float.PositiveInfinity, DefaultRaycastLayers, 0);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers, 0);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => RaycastAll(origin, direction, maxDistance, layerMask, 0);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            All(origin, origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(All(origin, origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 delta = end - start;
            return Nearest(start, start, 0, delta, delta.magnitude, layerMask, queryTriggerInteraction, out _);
        }

        // ---- sphere and capsule casts ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask, 0);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            All(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(All(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            All(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Overlap(position, position, radius, layerMask, 0, false).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction, false).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = Overlap(position, position, radius, layerMask, queryTriggerInteraction, false);
            int count = Math.Min(found.Count, results?.Length ?? 0);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(start, end, radius, layerMask, queryTriggerInteraction, true).Count > 0;

        // ---- the shared machinery ----
        internal static bool Internal_HitsTriggers(QueryTriggerInteraction q) => (int)q == 2 || ((int)q == 0 && QueriesHitTriggers);

        // ---- broadphase ----
        // The colliders in the world with their bounds in a grid over x/z, rebuilt once a frame, on SyncTransforms and when
        // a collider comes, goes or changes state (as Unity syncs transforms to physics at its step or on SyncTransforms).
        // The narrow phase always tests the colliders' current shapes; bounds get a margin for motion within the frame.
        internal static int Structure;
        static int builtFrame = -1, builtStructure = -1;
        static Collider[] live = new Collider[0];
        static PhysVec[] liveMin = new PhysVec[0], liveMax = new PhysVec[0];
        static readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
        static readonly List<int> huge = new List<int>();
        static int[] stamps = new int[0];
        static int stamp;
        const double CellSize = 12, Margin = 1.0;
        const int MaxCellsPerCollider = 400, MaxCellsPerQuery = 900;

        static long CellKey(long x, long z) => (x << 32) ^ (z & 0xffffffffL);
        static long Cell(double v) => (long)Math.Floor(v / CellSize);

        static void Rebuild()
        {
            builtFrame = Time.frameCount;
            builtStructure = Structure;
            var colliders = new List<Collider>();
            var mins = new List<PhysVec>();
            var maxs = new List<PhysVec>();
            foreach (Collider c in Collider.Registered)
            {
                if (!c.Internal_InWorld) continue;
                IReadOnlyList<PhysShape> shapes = c.Internal_Shapes();
                if (shapes.Count == 0) continue;
                PhysVec min = shapes[0].Min, max = shapes[0].Max;
                for (int i = 1; i < shapes.Count; i++) { min = PhysVec.Min(min, shapes[i].Min); max = PhysVec.Max(max, shapes[i].Max); }
                colliders.Add(c);
                mins.Add(min - new PhysVec(Margin, Margin, Margin));
                maxs.Add(max + new PhysVec(Margin, Margin, Margin));
            }
            live = colliders.ToArray();
            liveMin = mins.ToArray();
            liveMax = maxs.ToArray();
            stamps = new int[live.Length];
            grid.Clear();
            huge.Clear();
            for (int i = 0; i < live.Length; i++)
            {
                long x0 = Cell(liveMin[i].x), x1 = Cell(liveMax[i].x), z0 = Cell(liveMin[i].z), z1 = Cell(liveMax[i].z);
                if ((x1 - x0 + 1) * (z1 - z0 + 1) > MaxCellsPerCollider) { huge.Add(i); continue; }
                for (long x = x0; x <= x1; x++)
                    for (long z = z0; z <= z1; z++)
                    {
                        if (!grid.TryGetValue(CellKey(x, z), out List<int> list)) grid[CellKey(x, z)] = list = new List<int>();
                        list.Add(i);
                    }
            }
        }

        /// <summary>
        /// Here this only forces the broadphase to rebuild on the next query, since the narrow
        /// phase already reads transforms live; Unity pushes pending transform changes into its
        /// physics scene.
        /// </summary>
        public static void SyncTransforms() => builtFrame = -1;


        // The colliders a query over the box [min, max] may touch, as a snapshot (game callbacks may add or destroy
        // colliders meanwhile).
        internal static List<Collider> Internal_Candidates(int layerMask, bool hitTriggers, PhysVec min, PhysVec max)
        {
            if (builtFrame != Time.frameCount || builtStructure != Structure) Rebuild();
            stamp++;
            var found = new List<Collider>();
            void Consider(int i)
            {
                if (stamps[i] == stamp) return;
                stamps[i] = stamp;
                Collider c = live[i];
                if (!PhysMath.BoxesOverlap(liveMin[i], liveMax[i], min, max) || !c.Internal_InWorld) return;
                if (c.isTrigger && !hitTriggers) return;
                if ((layerMask & (1 << (c.gameObject.layer & 31))) == 0) return;
                found.Add(c);
            }
            double cells = (Math.Min(1e9, Cell(max.x) - (double)Cell(min.x)) + 1) * (Math.Min(1e9, Cell(max.z) - (double)Cell(min.z)) + 1);
            if (double.IsNaN(cells) || cells > MaxCellsPerQuery)
            {
                for (int i = 0; i < live.Length; i++) Consider(i);
                return found;
            }
            foreach (int i in huge) Consider(i);
            for (long x = Cell(min.x); x <= Cell(max.x); x++)
                for (long z = Cell(min.z); z <= Cell(max.z); z++)
                    if (grid.TryGetValue(CellKey(x, z), out List<int> list))
                        foreach (int i in list) Consider(i);
            return found;
        }

        // The box a cast sweeps.
        static void SweepBox(PhysVec a, PhysVec b, double radius, PhysVec direction, double maxDistance, out PhysVec min, out PhysVec max)
        {
            double reach = Math.Min(maxDistance, 1e7);
            PhysVec r = new PhysVec(radius, radius, radius), d = direction * reach;
            min = PhysVec.Min(PhysVec.Min(a, b), PhysVec.Min(a + d, b + d)) - r;
            max = PhysVec.Max(PhysVec.Max(a, b), PhysVec.Max(a + d, b + d)) + r;
        }

        // The first contact of a cast with one collider. Ray and single casts skip pieces they start inside (as Unity's
        // queries do not report colliders that overlap the start); the *All casts report those at distance 0.
        internal static bool Internal_CastCollider(Collider collider, PhysVec a, PhysVec b, double radius, PhysVec direction, double maxDistance,
            bool reportStartInside, out PhysContact best)
        {
            best = default;
            bool found = false;
            PhysVec mid = (a + b) * 0.5;
            PhysVec grow = PhysVec.Abs(b - a) * 0.5 + new PhysVec(radius, radius, radius);
            var candidates = new List<PhysShape>();
            collider.Internal_Candidates((min, max) => PhysMath.SlabOverlap(mid, direction, maxDistance, min, max, grow, out _, out _), candidates);
            foreach (PhysShape shape in candidates)
            {
                if (!PhysMath.Cast(shape, a, b, radius, direction, maxDistance, out PhysContact contact)) continue;
                if (contact.StartedInside && !reportStartInside) continue;
                if (!found || contact.Distance < best.Distance) { best = contact; found = true; }
            }
            return found;
        }

        static bool Prepare(Vector3 direction, float maxDistance, out PhysVec dir, out double max)
        {
            dir = new PhysVec(direction).Normalized;
            max = float.IsNaN(maxDistance) ? 0 : Math.Max(0, (double)maxDistance);
            return dir.LengthSquared > 0.5;
        }

        static bool Nearest(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q,
            out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (!Prepare(direction, maxDistance, out PhysVec dir, out double max)) return false;
            PhysVec pa = new PhysVec(a), pb = new PhysVec(b);
            bool found = false;
            PhysContact best = default;
            Collider bestCollider = null;
            SweepBox(pa, pb, Math.Max(0, radius), dir, max, out PhysVec qmin, out PhysVec qmax);
            foreach (Collider c in Internal_Candidates(layerMask, Internal_HitsTriggers(q), qmin, qmax))
            {
                if (!Internal_CastCollider(c, pa, pb, Math.Max(0, radius), dir, max, false, out PhysContact contact)) continue;
                if (!found || contact.Distance < best.Distance) { best = contact; bestCollider = c; found = true; }
            }
            if (found) hitInfo = RaycastHit.Internal_From(bestCollider, best, dir);
            return found;
        }

        // Every collider the cast meets, one hit each, nearest first.
        static List<RaycastHit> All(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (!Prepare(direction, maxDistance, out PhysVec dir, out double max)) return hits;
            PhysVec pa = new PhysVec(a), pb = new PhysVec(b);
            bool ray = radius <= 0 && (pb - pa).LengthSquared < 1e-24;
            SweepBox(pa, pb, Math.Max(0, radius), dir, max, out PhysVec qmin, out PhysVec qmax);
            foreach (Collider c in Internal_Candidates(layerMask, Internal_HitsTriggers(q), qmin, qmax))
                if (Internal_CastCollider(c, pa, pb, Math.Max(0, radius), dir, max, !ray, out PhysContact contact))
                    hits.Add(RaycastHit.Internal_From(c, contact, dir));
            // Hits come sorted nearest first, so the NonAlloc versions keep the nearest hits when
            // the buffer is too short; Unity leaves the order of RaycastAll and NonAlloc results
            // undefined.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = Math.Min(hits.Count, results?.Length ?? 0);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q, bool firstOnly)
        {
            var found = new List<Collider>();
            PhysVec pa = new PhysVec(a), pb = new PhysVec(b);
            double r = Math.Max(0, radius);
            PhysVec min = PhysVec.Min(pa, pb) - new PhysVec(r, r, r), max = PhysVec.Max(pa, pb) + new PhysVec(r, r, r);
            foreach (Collider c in Internal_Candidates(layerMask, Internal_HitsTriggers(q), min, max))
            {
                var candidates = new List<PhysShape>();
                c.Internal_Candidates((lo, hi) => PhysMath.BoxesOverlap(lo, hi, min, max), candidates);
                foreach (PhysShape shape in candidates)
                {
                    if (shape.SegmentClosest(pa, pb, out _, out _) > r) continue;
                    found.Add(c);
                    break;
                }
                if (firstOnly && found.Count > 0) break;
            }
            return found;
        }
    }
}
