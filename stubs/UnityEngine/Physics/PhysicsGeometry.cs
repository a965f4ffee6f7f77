// Stand-in for Unity's physics geometry: world-space convex pieces (capsule/sphere, box, triangle) with closest points,
// segment distances and swept (cast) contacts, in double precision. Used by Physics, the colliders and CharacterController.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal struct PhysVec
    {
        public double x, y, z;
        public PhysVec(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public PhysVec(Vector3 v) { x = v.x; y = v.y; z = v.z; }

        public static readonly PhysVec Zero = new PhysVec(0, 0, 0);
        public static readonly PhysVec Up = new PhysVec(0, 1, 0);

        public static PhysVec operator +(PhysVec a, PhysVec b) => new PhysVec(a.x + b.x, a.y + b.y, a.z + b.z);
        public static PhysVec operator -(PhysVec a, PhysVec b) => new PhysVec(a.x - b.x, a.y - b.y, a.z - b.z);
        public static PhysVec operator -(PhysVec a) => new PhysVec(-a.x, -a.y, -a.z);
        public static PhysVec operator *(PhysVec a, double s) => new PhysVec(a.x * s, a.y * s, a.z * s);
        public static PhysVec operator *(double s, PhysVec a) => new PhysVec(a.x * s, a.y * s, a.z * s);
        public static PhysVec operator /(PhysVec a, double s) => new PhysVec(a.x / s, a.y / s, a.z / s);

        public static double Dot(PhysVec a, PhysVec b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static PhysVec Cross(PhysVec a, PhysVec b) =>
            new PhysVec(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static PhysVec Min(PhysVec a, PhysVec b) => new PhysVec(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static PhysVec Max(PhysVec a, PhysVec b) => new PhysVec(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static PhysVec Abs(PhysVec a) => new PhysVec(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));

        public double LengthSquared => x * x + y * y + z * z;
        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public PhysVec Normalized
        {
            get
            {
                double l = Length;
                return l > 1e-300 ? this / l : Zero;
            }
        }

        public double this[int i] => i == 0 ? x : i == 1 ? y : z;

        public Vector3 ToVector3() => new Vector3((float)x, (float)y, (float)z);

        // Any unit vector perpendicular to this (non-zero) vector.
        public PhysVec AnyPerpendicular()
        {
            PhysVec other = Math.Abs(x) < 0.6 ? new PhysVec(1, 0, 0) : new PhysVec(0, 1, 0);
            return Cross(this, other).Normalized;
        }
    }

    // One convex piece of a collider, in world space.
    internal abstract class PhysShape
    {
        public PhysVec Min, Max;          // axis-aligned bounds
        public Collider Owner;
        public int TriangleIndex = -1;

        // The closest point of the solid to p (p itself when p is inside).
        public abstract PhysVec Closest(PhysVec p);

        // For a point inside (or on) the solid: the nearest surface point and the outward normal there.
        public abstract PhysVec Surface(PhysVec p, out PhysVec normal);

        // Closest points between the segment [a,b] and the solid. Returns the distance (0 when they meet).
        public virtual double SegmentClosest(PhysVec a, PhysVec b, out PhysVec onSegment, out PhysVec onShape)
        {
            PhysVec ab = b - a;
            if (ab.LengthSquared < 1e-18)
            {
                onSegment = a;
                onShape = Closest(a);
                return (a - onShape).Length;
            }
            double Distance(double t)
            {
                PhysVec p = a + ab * t;
                return (p - Closest(p)).Length;
            }
            double best = PhysMath.GoldenMinimum(Distance, 0, 1, 48);
            double bestValue = Distance(best);
            double d0 = Distance(0), d1 = Distance(1);
            if (d0 < bestValue) { best = 0; bestValue = d0; }
            if (d1 < bestValue) { best = 1; }
            onSegment = a + ab * best;
            onShape = Closest(onSegment);
            return (onSegment - onShape).Length;
        }

        // Ray entry (radius zero cast) against this piece: distance along the unit direction, outward normal.
        // Returns false when the origin is inside or on the piece.
        public abstract bool Ray(PhysVec origin, PhysVec direction, double maxDistance, out double distance, out PhysVec normal);

        protected void SetBounds(PhysVec min, PhysVec max) { Min = min; Max = max; }
    }

    // A capsule around the segment [A,B] (a sphere when A == B).
    internal sealed class PhysCapsule : PhysShape
    {
        public readonly PhysVec A, B;
        public readonly double Radius;

        public PhysCapsule(PhysVec a, PhysVec b, double radius)
        {
            A = a; B = b; Radius = Math.Max(0, radius);
            PhysVec r = new PhysVec(Radius, Radius, Radius);
            SetBounds(PhysVec.Min(a, b) - r, PhysVec.Max(a, b) + r);
        }

        public override PhysVec Closest(PhysVec p)
        {
            PhysVec c = PhysMath.ClosestOnSegment(A, B, p);
            PhysVec v = p - c;
            double l = v.Length;
            return l <= Radius ? p : c + v * (Radius / l);
        }

        public override PhysVec Surface(PhysVec p, out PhysVec normal)
        {
            PhysVec c = PhysMath.ClosestOnSegment(A, B, p);
            PhysVec v = p - c;
            double l = v.Length;
            if (l > 1e-9) normal = v / l;
            else
            {
                PhysVec axis = B - A;
                normal = axis.LengthSquared > 1e-18 ? axis.AnyPerpendicular() : PhysVec.Up;
            }
            return c + normal * Radius;
        }

        public override double SegmentClosest(PhysVec a, PhysVec b, out PhysVec onSegment, out PhysVec onShape)
        {
            PhysMath.SegmentSegment(a, b, A, B, out PhysVec p, out PhysVec c);
            onSegment = p;
            PhysVec v = p - c;
            double l = v.Length;
            if (l <= Radius) { onShape = p; return 0; }
            onShape = c + v * (Radius / l);
            return l - Radius;
        }

        public override bool Ray(PhysVec origin, PhysVec direction, double maxDistance, out double distance, out PhysVec normal)
        {
            distance = 0; normal = PhysVec.Zero;
            if ((origin - Closest(origin)).LengthSquared < 1e-18) return false;   // inside or on it
            double best = double.PositiveInfinity;
            // The two end spheres.
            foreach (PhysVec centre in new[] { A, B })
                if (PhysMath.RaySphere(origin, direction, centre, Radius, out double t) && t < best) best = t;
            // The side of the cylinder between them.
            PhysVec axis = B - A;
            double length = axis.Length;
            if (length > 1e-12)
            {
                PhysVec u = axis / length;
                PhysVec m = origin - A;
                PhysVec dPerp = direction - u * PhysVec.Dot(direction, u);
                PhysVec mPerp = m - u * PhysVec.Dot(m, u);
                double qa = dPerp.LengthSquared, qb = 2 * PhysVec.Dot(mPerp, dPerp), qc = mPerp.LengthSquared - Radius * Radius;
                if (qa > 1e-18)
                {
                    double disc = qb * qb - 4 * qa * qc;
                    if (disc >= 0)
                    {
                        double t = (-qb - Math.Sqrt(disc)) / (2 * qa);
                        if (t >= 0)
                        {
                            double along = PhysVec.Dot(m + direction * t, u);
                            if (along >= 0 && along <= length && t < best) best = t;
                        }
                    }
                }
            }
            if (double.IsInfinity(best) || best > maxDistance) return false;
            distance = best;
            PhysVec hit = origin + direction * best;
            normal = (hit - PhysMath.ClosestOnSegment(A, B, hit)).Normalized;
            return true;
        }
    }

    // An oriented box: centre, three unit axes, half sizes.
    internal sealed class PhysBox : PhysShape
    {
        public readonly PhysVec Centre;
        public readonly PhysVec[] Axes;
        public readonly double[] Half;

        public PhysBox(PhysVec centre, PhysVec[] axes, double[] half)
        {
            Centre = centre; Axes = axes; Half = half;
            PhysVec e = PhysVec.Zero;
            for (int i = 0; i < 3; i++) e = e + PhysVec.Abs(axes[i]) * half[i];
            SetBounds(centre - e, centre + e);
        }

        PhysVec Local(PhysVec p)
        {
            PhysVec d = p - Centre;
            return new PhysVec(PhysVec.Dot(d, Axes[0]), PhysVec.Dot(d, Axes[1]), PhysVec.Dot(d, Axes[2]));
        }

        public override PhysVec Closest(PhysVec p)
        {
            PhysVec l = Local(p);
            PhysVec q = Centre;
            for (int i = 0; i < 3; i++) q = q + Axes[i] * Math.Clamp(l[i], -Half[i], Half[i]);
            return q;
        }

        public override PhysVec Surface(PhysVec p, out PhysVec normal)
        {
            PhysVec l = Local(p);
            int axis = 0;
            double least = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                double depth = Half[i] - Math.Abs(l[i]);
                if (depth < least) { least = depth; axis = i; }
            }
            double side = l[axis] < 0 ? -1 : 1;
            normal = Axes[axis] * side;
            return p + normal * Math.Max(0, least);
        }

        public override bool Ray(PhysVec origin, PhysVec direction, double maxDistance, out double distance, out PhysVec normal)
        {
            distance = 0; normal = PhysVec.Zero;
            PhysVec o = Local(origin);
            PhysVec d = new PhysVec(PhysVec.Dot(direction, Axes[0]), PhysVec.Dot(direction, Axes[1]), PhysVec.Dot(direction, Axes[2]));
            double enter = double.NegativeInfinity, exit = double.PositiveInfinity;
            int enterAxis = -1;
            double enterSide = 1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-15)
                {
                    if (o[i] < -Half[i] || o[i] > Half[i]) return false;
                    continue;
                }
                double t1 = (-Half[i] - o[i]) / d[i], t2 = (Half[i] - o[i]) / d[i];
                double side = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); side = 1; }
                if (t1 > enter) { enter = t1; enterAxis = i; enterSide = side; }
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            if (enterAxis < 0 || enter <= 0 || enter > maxDistance) return false;   // inside, behind or too far
            distance = enter;
            normal = Axes[enterAxis] * enterSide;
            return true;
        }
    }

    // One triangle of a mesh (no inside). Normal follows Unity's winding: Cross(b - a, c - a).
    internal sealed class PhysTriangle : PhysShape
    {
        public readonly PhysVec P0, P1, P2, Normal;

        public PhysTriangle(PhysVec p0, PhysVec p1, PhysVec p2, int index)
        {
            P0 = p0; P1 = p1; P2 = p2; TriangleIndex = index;
            Normal = PhysVec.Cross(p1 - p0, p2 - p0).Normalized;
            SetBounds(PhysVec.Min(p0, PhysVec.Min(p1, p2)), PhysVec.Max(p0, PhysVec.Max(p1, p2)));
        }

        public bool Degenerate => Normal.LengthSquared < 0.5;

        public override PhysVec Closest(PhysVec p)
        {
            // Project onto the plane; if the projection is inside the triangle it is the answer,
            // otherwise the answer lies on the nearest edge.
            if (!Degenerate)
            {
                PhysVec q = p - Normal * PhysVec.Dot(p - P0, Normal);
                if (Inside(q, 0)) return q;
            }
            PhysVec best = PhysMath.ClosestOnSegment(P0, P1, p);
            double bestDistance = (best - p).LengthSquared;
            PhysVec c = PhysMath.ClosestOnSegment(P1, P2, p);
            double dc = (c - p).LengthSquared;
            if (dc < bestDistance) { best = c; bestDistance = dc; }
            c = PhysMath.ClosestOnSegment(P2, P0, p);
            if ((c - p).LengthSquared < bestDistance) best = c;
            return best;
        }

        public bool Inside(PhysVec q, double tolerance)
        {
            return PhysVec.Dot(PhysVec.Cross(P1 - P0, q - P0), Normal) >= -tolerance
                && PhysVec.Dot(PhysVec.Cross(P2 - P1, q - P1), Normal) >= -tolerance
                && PhysVec.Dot(PhysVec.Cross(P0 - P2, q - P2), Normal) >= -tolerance;
        }

        public override PhysVec Surface(PhysVec p, out PhysVec normal)
        {
            normal = PhysVec.Dot(p - P0, Normal) >= 0 ? Normal : -Normal;
            if (Degenerate) normal = PhysVec.Up;
            return Closest(p);
        }

        // Front faces only, as Unity's queries do not hit back faces of mesh colliders.
        public override bool Ray(PhysVec origin, PhysVec direction, double maxDistance, out double distance, out PhysVec normal)
        {
            distance = 0; normal = Normal;
            if (Degenerate) return false;
            double facing = PhysVec.Dot(direction, Normal);
            if (facing >= -1e-12) return false;
            double t = PhysVec.Dot(P0 - origin, Normal) / facing;
            if (t <= 0 || t > maxDistance) return false;
            PhysVec hit = origin + direction * t;
            double size = Math.Max((P1 - P0).Length, Math.Max((P2 - P1).Length, (P0 - P2).Length));
            if (!Inside(hit, 1e-9 * size * size)) return false;
            distance = t;
            return true;
        }
    }

    // A contact found by a cast.
    internal struct PhysContact
    {
        public double Distance;
        public PhysVec Point, Normal;
        public bool StartedInside;
        public int TriangleIndex;
    }

    internal static class PhysMath
    {
        const double Golden = 0.6180339887498949;

        // Minimum of a convex function on [lo, hi].
        public static double GoldenMinimum(Func<double, double> f, double lo, double hi, int iterations)
        {
            double x1 = hi - Golden * (hi - lo), x2 = lo + Golden * (hi - lo);
            double f1 = f(x1), f2 = f(x2);
            for (int i = 0; i < iterations; i++)
            {
                if (f1 <= f2)
                {
                    hi = x2; x2 = x1; f2 = f1;
                    x1 = hi - Golden * (hi - lo); f1 = f(x1);
                }
                else
                {
                    lo = x1; x1 = x2; f1 = f2;
                    x2 = lo + Golden * (hi - lo); f2 = f(x2);
                }
            }
            return f1 <= f2 ? x1 : x2;
        }

        public static PhysVec ClosestOnSegment(PhysVec a, PhysVec b, PhysVec p)
        {
            PhysVec ab = b - a;
            double l2 = ab.LengthSquared;
            if (l2 < 1e-24) return a;
            double t = Math.Clamp(PhysVec.Dot(p - a, ab) / l2, 0, 1);
            return a + ab * t;
        }

        // Closest points between segments [p1,q1] and [p2,q2].
        public static void SegmentSegment(PhysVec p1, PhysVec q1, PhysVec p2, PhysVec q2, out PhysVec c1, out PhysVec c2)
        {
            PhysVec d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = d1.LengthSquared, e = d2.LengthSquared, f = PhysVec.Dot(d2, r);
            double s, t;
            if (a < 1e-24 && e < 1e-24) { c1 = p1; c2 = p2; return; }
            if (a < 1e-24)
            {
                s = 0;
                t = Math.Clamp(f / e, 0, 1);
            }
            else
            {
                double c = PhysVec.Dot(d1, r);
                if (e < 1e-24)
                {
                    t = 0;
                    s = Math.Clamp(-c / a, 0, 1);
                }
                else
                {
                    double b = PhysVec.Dot(d1, d2);
                    double denom = a * e - b * b;
                    s = denom > 1e-18 * a * e ? Math.Clamp((b * f - c * e) / denom, 0, 1) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                    else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        public static bool RaySphere(PhysVec origin, PhysVec direction, PhysVec centre, double radius, out double t)
        {
            t = 0;
            PhysVec m = origin - centre;
            double b = PhysVec.Dot(m, direction), c = m.LengthSquared - radius * radius;
            if (c > 0 && b > 0) return false;
            double disc = b * b - c;
            if (disc < 0) return false;
            t = -b - Math.Sqrt(disc);
            return t >= 0;
        }

        public static bool BoxesOverlap(PhysVec minA, PhysVec maxA, PhysVec minB, PhysVec maxB) =>
            minA.x <= maxB.x && maxA.x >= minB.x && minA.y <= maxB.y && maxA.y >= minB.y && minA.z <= maxB.z && maxA.z >= minB.z;

        // Entry/exit of the moving point origin + s*direction (s in [0, max]) through the box [min, max] grown by grow.
        public static bool SlabOverlap(PhysVec origin, PhysVec direction, double maxDistance, PhysVec min, PhysVec max, PhysVec grow,
            out double enter, out double exit)
        {
            enter = 0; exit = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                double lo = min[i] - grow[i], hi = max[i] + grow[i], o = origin[i], d = direction[i];
                if (Math.Abs(d) < 1e-15)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                double t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) enter = t1;
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            return true;
        }

        // Sweeps the capsule core [a,b] with radius (a sphere when a == b, a ray when radius is 0 and a == b) along the
        // unit direction up to maxDistance against one piece. A start inside (or touching) is reported with
        // StartedInside and distance 0.
        public static bool Cast(PhysShape shape, PhysVec a, PhysVec b, double radius, PhysVec direction, double maxDistance,
            out PhysContact contact)
        {
            contact = default;
            contact.TriangleIndex = shape.TriangleIndex;
            bool ray = radius <= 0 && (b - a).LengthSquared < 1e-24;
            double start = shape.SegmentClosest(a, b, out PhysVec p, out PhysVec q);
            // Unity's SphereCast and CapsuleCast skip colliders the shape already overlaps when
            // the sweep starts; here such a piece is reported as a contact with StartedInside set,
            // distance 0, the nearest point on the piece and an outward normal.
            if (start <= radius + 1e-9)
            {
                contact.StartedInside = true;
                contact.Distance = 0;
                if (start > 1e-9) contact.Normal = (p - q) / start;
                else shape.Surface(p, out contact.Normal);
                contact.Point = q;
                return true;
            }
            if (ray)
            {
                if (!shape.Ray(a, direction, maxDistance, out double t, out PhysVec n)) return false;
                contact.Distance = t;
                contact.Normal = n;
                contact.Point = a + direction * t;
                return true;
            }
            // Conservative advancement towards the supporting plane of the closest points: every step is safe, and
            // flat faces are reached in one step, curved ones converge quickly.
            double s = 0;
            PhysVec normal = (p - q) / start;
            double gap = start - radius;
            const double tolerance = 1e-7;
            for (int iteration = 0; iteration < 64; iteration++)
            {
                double closing = -PhysVec.Dot(normal, direction);
                if (closing <= 1e-12) return false;   // moving away or along: never closer
                s += gap / closing;
                if (s > maxDistance) return false;
                PhysVec offset = direction * s;
                double distance = shape.SegmentClosest(a + offset, b + offset, out p, out q);
                gap = distance - radius;
                if (distance > 1e-12) normal = (p - q) / distance;
                if (gap <= tolerance)
                {
                    contact.Distance = s;
                    contact.Normal = normal;
                    contact.Point = q;
                    return true;
                }
            }
            if (gap > 1e-4) return false;
            contact.Distance = s;
            contact.Normal = normal;
            contact.Point = q;
            return true;
        }
    }
}

namespace UnityEngine
{
    // A bounding volume tree over many pieces (a mesh collider's triangles), so a query visits only the nearby ones.
    internal sealed class PhysTree
    {
        struct Node
        {
            public PhysVec Min, Max;
            public int Left, Right;     // children (-1 for a leaf)
            public int Start, Count;    // leaf range in the ordered pieces
        }

        readonly PhysShape[] pieces;
        readonly List<Node> nodes = new List<Node>();
        const int LeafSize = 6;

        public PhysTree(List<PhysShape> shapes)
        {
            pieces = shapes.ToArray();
            if (pieces.Length > 0) Build(0, pieces.Length);
        }

        public IReadOnlyList<PhysShape> All => pieces;
        public bool Empty => pieces.Length == 0;
        public PhysVec Min => nodes[0].Min;
        public PhysVec Max => nodes[0].Max;

        int Build(int start, int count)
        {
            PhysVec min = pieces[start].Min, max = pieces[start].Max;
            for (int i = start + 1; i < start + count; i++)
            {
                min = PhysVec.Min(min, pieces[i].Min);
                max = PhysVec.Max(max, pieces[i].Max);
            }
            int index = nodes.Count;
            nodes.Add(new Node { Min = min, Max = max, Left = -1, Right = -1, Start = start, Count = count });
            if (count <= LeafSize) return index;
            PhysVec size = max - min;
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            Array.Sort(pieces, start, count, Comparer<PhysShape>.Create((a, b) => (a.Min[axis] + a.Max[axis]).CompareTo(b.Min[axis] + b.Max[axis])));
            int half = count / 2;
            int left = Build(start, half);
            int right = Build(start + half, count - half);
            Node node = nodes[index];
            node.Left = left;
            node.Right = right;
            nodes[index] = node;
            return index;
        }

        // Adds the pieces in every leaf whose box passes the test.
        public void Query(Func<PhysVec, PhysVec, bool> boxTest, List<PhysShape> into)
        {
            if (pieces.Length == 0) return;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                Node node = nodes[stack.Pop()];
                if (!boxTest(node.Min, node.Max)) continue;
                if (node.Left < 0)
                {
                    for (int i = node.Start; i < node.Start + node.Count; i++)
                        if (boxTest(pieces[i].Min, pieces[i].Max)) into.Add(pieces[i]);
                }
                else
                {
                    stack.Push(node.Left);
                    stack.Push(node.Right);
                }
            }
        }
    }
}
