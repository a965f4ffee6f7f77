// Stand-in for Unity's CharacterController and ControllerColliderHit: an upright capsule that Move sweeps against the other
// colliders, stopping at contact (keeping a skin of Unity's default 0.08) and sliding along what it touches, stepping up
// small ledges, and reporting isGrounded, velocity and CollisionFlags; OnControllerColliderHit goes to its scripts.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only the other collider is carried, whereas Unity's ControllerColliderHit also gives point,
    /// normal, moveDirection, moveLength, controller and the other object's transform, gameObject
    /// and rigidbody.
    /// </summary>
    public class ControllerColliderHit
    {
        readonly Collider colliderValue;

        internal ControllerColliderHit(Collider collider) { colliderValue = collider; }

        public Collider collider => colliderValue;
    }

    public class CharacterController : Collider
    {
        /// <summary>
        /// These two are fixed constants with no skinWidth or minMoveDistance property, while Unity
        /// lets a script read and set both on the controller.
        /// </summary>
        const double SkinWidth = 0.08;          // Unity's default skinWidth
        const double MinMoveDistance = 0.001;   // Unity's default minMoveDistance
        const double Backoff = 0.001;           // stop this far short of a contact along the motion

        Vector3 centerValue = Vector3.zero;
        float heightValue = 2f;
        float radiusValue = 0.5f;
        float slopeLimitValue = 45f;
        float stepOffsetValue = 0.3f;
        bool groundedValue;
        Vector3 velocityValue;

        static readonly Dictionary<Type, MethodInfo> hitMessages = new Dictionary<Type, MethodInfo>();

        public Vector3 center { get => centerValue; set { centerValue = value; Revision++; } }
        public float height { get => heightValue; set { heightValue = value; Revision++; } }
        public float radius { get => radiusValue; set { radiusValue = value; Revision++; } }
        public float slopeLimit { get => slopeLimitValue; set => slopeLimitValue = value; }
        public float stepOffset { get => stepOffsetValue; set => stepOffsetValue = value; }
        public bool isGrounded => groundedValue;
        public Vector3 velocity => velocityValue;

        // ---- the capsule ----
        // The core segment (centres of the end spheres) and radius for the controller standing at position.
        void Core(PhysVec position, out PhysVec bottom, out PhysVec top, out double radius)
        {
            Transform t = transform;
            PhysVec scale = AbsScale(t);
            radius = Math.Abs(radiusValue) * Math.Max(scale.x, scale.z);
            double h = Math.Max(Math.Abs(heightValue) * scale.y, 2 * radius);
            PhysVec centre = new PhysVec(t.TransformPoint(centerValue)) - new PhysVec(t.position) + position;
            double half = h * 0.5 - radius;
            bottom = centre - PhysVec.Up * half;
            top = centre + PhysVec.Up * half;
        }

        internal override void Internal_Shapes(List<PhysShape> into)
        {
            Core(new PhysVec(transform.position), out PhysVec bottom, out PhysVec top, out double r);
            into.Add(new PhysCapsule(bottom, top, r));
        }

        // ---- Move ----
        enum Phase { Up, Side, Down }

        struct Blocker
        {
            public double Distance;
            public PhysVec Normal;
            public Collider Collider;
        }

        sealed class MoveState
        {
            public List<PhysShape> Obstacles;
            public CollisionFlags Flags;
            public List<Collider> Touched = new List<Collider>();
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Internal_InWorld) return 0;
            Transform t = transform;
            var start = new PhysVec(t.position);
            var m = new PhysVec(motion);
            if (double.IsNaN(m.x) || double.IsNaN(m.y) || double.IsNaN(m.z)) m = PhysVec.Zero;
            var state = new MoveState { Obstacles = Obstacles(start, m.Length) };

            PhysVec pos = Depenetrate(start, state.Obstacles);
            if (m.Length >= MinMoveDistance)
            {
                var side = new PhysVec(m.x, 0, m.z);
                bool sideways = side.LengthSquared > 1e-18;
                if (m.y > 0) pos = Slide(pos, new PhysVec(0, m.y, 0), Phase.Up, state);
                double lift = 0;
                if (sideways && stepOffsetValue > 0)
                {
                    lift = stepOffsetValue;
                    if (Sweep(pos, PhysVec.Up, lift, state.Obstacles, out Blocker ceiling)) lift = Math.Max(0, ceiling.Distance - Backoff);
                    pos = pos + PhysVec.Up * lift;
                }
                if (sideways) pos = Slide(pos, side, Phase.Side, state);
                double drop = Math.Max(0, -m.y) + lift;
                if (drop > 0) pos = Slide(pos, new PhysVec(0, -drop, 0), Phase.Down, state);
            }

            t.position = pos.ToVector3();
            groundedValue = (state.Flags & CollisionFlags.Below) != 0;
            float dt = Time.deltaTime;
            velocityValue = dt > 0 ? ((pos - start) / dt).ToVector3() : Vector3.zero;
            foreach (Collider touched in state.Touched) SendHit(touched);
            return state.Flags;
        }

        // The pieces of the other solid colliders near the motion.
        List<PhysShape> Obstacles(PhysVec position, double motionLength)
        {
            Core(position, out PhysVec bottom, out PhysVec top, out double r);
            double reach = motionLength + Math.Max(0, stepOffsetValue) + 2 * (r + SkinWidth) + 0.1;
            PhysVec grow = new PhysVec(reach, reach, reach);
            PhysVec min = PhysVec.Min(bottom, top) - grow, max = PhysVec.Max(bottom, top) + grow;
            var list = new List<PhysShape>();
            Transform own = transform;
            foreach (Collider c in Physics.Internal_Candidates(-1, false, min, max))
            {
                if (ReferenceEquals(c, this)) continue;
                if (c.transform.IsChildOf(own) || Physics.Internal_Ignored(this, c)) continue;
                c.Internal_Candidates((lo, hi) => PhysMath.BoxesOverlap(lo, hi, min, max), list);
            }
            return list;
        }

        // Pushes the capsule out of anything it has been placed into.
        PhysVec Depenetrate(PhysVec pos, List<PhysShape> obstacles)
        {
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                foreach (PhysShape shape in obstacles)
                {
                    Core(pos, out PhysVec bottom, out PhysVec top, out double r);
                    double distance = shape.SegmentClosest(bottom, top, out PhysVec p, out PhysVec q);
                    if (distance >= r - 1e-4) continue;
                    PhysVec n;
                    double push;
                    if (distance > 1e-9)
                    {
                        n = (p - q) / distance;
                        push = r + SkinWidth - distance;
                    }
                    else
                    {
                        PhysVec surface = shape.Surface(p, out n);
                        push = (surface - p).Length + r + SkinWidth;
                    }
                    pos = pos + n * push;
                    moved = true;
                }
                if (!moved) break;
            }
            return pos;
        }

        // The first thing the capsule (with its skin) meets moving along direction, up to distance.
        bool Sweep(PhysVec pos, PhysVec direction, double distance, List<PhysShape> obstacles, out Blocker blocker)
        {
            blocker = default;
            Core(pos, out PhysVec bottom, out PhysVec top, out double r);
            double reach = r + SkinWidth;
            PhysVec mid = (bottom + top) * 0.5;
            PhysVec grow = PhysVec.Abs(top - bottom) * 0.5 + new PhysVec(reach, reach, reach);
            bool found = false;
            foreach (PhysShape shape in obstacles)
            {
                if (!PhysMath.SlabOverlap(mid, direction, distance, shape.Min, shape.Max, grow, out _, out _)) continue;
                if (!PhysMath.Cast(shape, bottom, top, reach, direction, distance, out PhysContact contact)) continue;
                if (contact.StartedInside && PhysVec.Dot(contact.Normal, direction) > -1e-3) continue;   // touching, not moving into it
                if (found && contact.Distance >= blocker.Distance) continue;
                found = true;
                blocker = new Blocker { Distance = contact.Distance, Normal = contact.Normal.Normalized, Collider = shape.Owner };
            }
            return found;
        }

        // Moves as far as possible, then slides along what it touched (a few times).
        PhysVec Slide(PhysVec pos, PhysVec move, Phase phase, MoveState state)
        {
            PhysVec intended = move.Normalized;
            double walkable = Math.Cos(Math.Clamp(slopeLimitValue, 0f, 90f) * Math.PI / 180) - 1e-6;
            for (int iteration = 0; iteration < 4; iteration++)
            {
                double length = move.Length;
                if (length < 1e-7) break;
                PhysVec direction = move / length;
                // Probe a little further so that a contact kept at the backoff distance still counts as touching.
                if (!Sweep(pos, direction, length + Backoff, state.Obstacles, out Blocker hit))
                {
                    pos = pos + move;
                    break;
                }
                double advance = Math.Min(length, Math.Max(0, hit.Distance - Backoff));
                pos = pos + direction * advance;
                Touch(hit, state);
                PhysVec rest = direction * (length - advance);
                PhysVec n = hit.Normal;
                bool canStand = n.y >= walkable;
                if (phase == Phase.Down && canStand) break;   // landed
                if (phase == Phase.Side && !canStand)
                {
                    n = new PhysVec(n.x, 0, n.z);                // a wall: slide along it, never up it
                    if (n.LengthSquared < 1e-12) break;
                    n = n.Normalized;
                }
                double into = PhysVec.Dot(rest, n);
                if (into < 0) rest = rest - n * into;
                if (PhysVec.Dot(rest, intended) <= 1e-9) break;
                move = rest;
            }
            return pos;
        }

        void Touch(Blocker hit, MoveState state)
        {
            if (hit.Normal.y > 0.5) state.Flags |= CollisionFlags.Below;
            else if (hit.Normal.y < -0.5) state.Flags |= CollisionFlags.Above;
            else state.Flags |= CollisionFlags.CollidedSides;
            if (hit.Collider != null && !state.Touched.Contains(hit.Collider)) state.Touched.Add(hit.Collider);
        }

        // OnControllerColliderHit(ControllerColliderHit) on the controller's scripts.
        void SendHit(Collider other)
        {
            if (IsDestroyed || gameObject == null) return;
            foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
            {
                if (mb == null) continue;
                MethodInfo method = HitMessage(mb.GetType());
                if (method == null) continue;
                try
                {
                    method.Invoke(mb, new object[] { new ControllerColliderHit(other) });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        static MethodInfo HitMessage(Type type)
        {
            if (hitMessages.TryGetValue(type, out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod("OnControllerColliderHit", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(ControllerColliderHit) }, null);
            hitMessages[type] = found;
            return found;
        }
    }
}
