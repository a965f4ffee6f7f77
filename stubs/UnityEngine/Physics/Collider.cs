// Stand-in for Unity's Collider, BoxCollider, SphereCollider, CapsuleCollider and MeshCollider: real world-space shapes
// (rotation and lossy scale of the transform) that the Physics queries and CharacterController.Move test against.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only enabled, isTrigger, bounds, ClosestPoint and Raycast are public here, while Unity's
    /// Collider also offers attachedRigidbody, material and contactOffset, among others.
    /// </summary>
    public class Collider : Component
    {
        // Every attached collider (prefab assets too; queries skip what is inactive, disabled or destroyed).
        internal static readonly List<Collider> Registered = new List<Collider>();
        static readonly HashSet<Collider> registeredSet = new HashSet<Collider>(ReferenceEqualityComparer.Instance);

        bool enabledValue = true;
        bool triggerValue;

        public bool enabled { get => enabledValue; set { if (enabledValue != value) Physics.Structure++; enabledValue = value; } }
        public bool isTrigger { get => triggerValue; set { if (triggerValue != value) Physics.Structure++; triggerValue = value; } }

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            if (registeredSet.Add(this)) Registered.Add(this);
            Physics.Structure++;
        }

        internal override void Internal_OnDestroy()
        {
            base.Internal_OnDestroy();
            if (registeredSet.Remove(this)) Registered.Remove(this);
            Physics.Structure++;
        }

        // Present in the physics world: not destroyed, enabled, on an active GameObject.
        internal bool Internal_InWorld => !IsDestroyed && enabledValue && gameObject != null && gameObject.activeInHierarchy;

        // The collider's convex pieces in world space.
        internal virtual void Internal_Shapes(List<PhysShape> into) { }

        // Bumped when a shape parameter changes; with the transforms' versions it keys the cached world shapes.
        internal int Revision;
        [NonSerialized] List<PhysShape> shapeCache;
        [NonSerialized] long shapeKey;

        internal long Internal_WorldKey()
        {
            long key = Revision + 1;
            for (Transform t = transform; !ReferenceEquals(t, null); t = t.parentValue) key = key * 1000003 + t.Version * 31L + t.InstanceId;
            return key;
        }

        internal virtual IReadOnlyList<PhysShape> Internal_Shapes()
        {
            long key = Internal_WorldKey();
            if (shapeCache != null && key == shapeKey) return shapeCache;
            var list = new List<PhysShape>();
            Internal_Shapes(list);
            foreach (PhysShape s in list) s.Owner = this;
            shapeCache = list;
            shapeKey = key;
            return list;
        }

        // The pieces whose bounds pass the test (a mesh collider answers from its tree).
        internal virtual void Internal_Candidates(Func<PhysVec, PhysVec, bool> boxTest, List<PhysShape> into)
        {
            foreach (PhysShape s in Internal_Shapes())
                if (boxTest(s.Min, s.Max)) into.Add(s);
        }

        public Bounds bounds
        {
            get
            {
                if (!Internal_InWorld) return new Bounds();
                IReadOnlyList<PhysShape> shapes = Internal_Shapes();
                if (shapes.Count == 0) return new Bounds(transform.position, Vector3.zero);
                PhysVec min = shapes[0].Min, max = shapes[0].Max;
                foreach (PhysShape s in shapes)
                {
                    min = PhysVec.Min(min, s.Min);
                    max = PhysVec.Max(max, s.Max);
                }
                return new Bounds(((min + max) * 0.5).ToVector3(), (max - min).ToVector3());
            }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!Internal_InWorld) return position;
            var p = new PhysVec(position);
            PhysVec best = p;
            double bestDistance = double.PositiveInfinity;
            foreach (PhysShape s in Internal_Shapes())
            {
                PhysVec q = s.Closest(p);
                double d = (q - p).LengthSquared;
                if (d < bestDistance) { bestDistance = d; best = q; }
            }
            return bestDistance == 0 ? position : best.ToVector3();
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Internal_InWorld) return false;
            var origin = new PhysVec(ray.origin);
            PhysVec direction = new PhysVec(ray.direction).Normalized;
            if (direction.LengthSquared < 0.5) return false;
            bool found = false;
            PhysContact best = default;
            var candidates = new List<PhysShape>();
            Internal_Candidates((min, max) => PhysMath.SlabOverlap(origin, direction, maxDistance, min, max, PhysVec.Zero, out _, out _), candidates);
            foreach (PhysShape s in candidates)
            {
                if (!PhysMath.Cast(s, origin, origin, 0, direction, maxDistance, out PhysContact c) || c.StartedInside) continue;
                if (!found || c.Distance < best.Distance) { best = c; found = true; }
            }
            if (!found) return false;
            hitInfo = RaycastHit.Internal_From(this, best, direction);
            return true;
        }

        internal static PhysVec AbsScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return new PhysVec(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
        }

        internal static PhysVec[] WorldAxes(Transform t)
        {
            Quaternion r = t.rotation;
            return new[]
            {
                new PhysVec(r * Vector3.right).Normalized,
                new PhysVec(r * Vector3.up).Normalized,
                new PhysVec(r * Vector3.forward).Normalized,
            };
        }

        // Unity sizes a new primitive collider to the mesh of the GameObject's MeshFilter.
        internal Bounds? Internal_MeshBounds()
        {
            MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            if (filter == null) return null;
            Mesh mesh = filter.sharedMesh;
            if (mesh == null || mesh.Internal_VertexCount == 0) return null;
            return mesh.bounds;
        }

        // A capsule along a world axis: the segment between the centres of its end spheres.
        internal static PhysCapsule CapsuleShape(PhysVec centre, PhysVec axis, double height, double radius)
        {
            double half = Math.Max(0, height * 0.5 - radius);
            return new PhysCapsule(centre - axis * half, centre + axis * half, radius);
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 centerValue = Vector3.zero;
        Vector3 sizeValue = Vector3.one;
        bool sized;

        public Vector3 center { get => centerValue; set { centerValue = value; sized = true; Revision++; } }
        public Vector3 size { get => sizeValue; set { sizeValue = value; sized = true; Revision++; } }

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            if (sized) return;
            sized = true;
            if (Internal_MeshBounds() is Bounds b) { centerValue = b.center; sizeValue = b.size; Revision++; }
        }

        internal override void Internal_Shapes(List<PhysShape> into)
        {
            Transform t = transform;
            PhysVec scale = AbsScale(t);
            var half = new[] { Math.Abs(sizeValue.x) * scale.x * 0.5, Math.Abs(sizeValue.y) * scale.y * 0.5, Math.Abs(sizeValue.z) * scale.z * 0.5 };
            into.Add(new PhysBox(new PhysVec(t.TransformPoint(centerValue)), WorldAxes(t), half));
        }
    }

    /// <summary>
    /// There is no center property, so the sphere always sits at the transform's position, while
    /// Unity's SphereCollider can be offset from it.
    /// </summary>
    public class SphereCollider : Collider
    {
        float radiusValue = 0.5f;
        bool sized;

        public float radius { get => radiusValue; set { radiusValue = value; sized = true; Revision++; } }

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            if (sized) return;
            sized = true;
            if (Internal_MeshBounds() is Bounds b)
            {
                Vector3 e = b.extents;
                radiusValue = Math.Max(e.x, Math.Max(e.y, e.z));
            }
        }

        internal override void Internal_Shapes(List<PhysShape> into)
        {
            Transform t = transform;
            PhysVec scale = AbsScale(t);
            double r = Math.Abs(radiusValue) * Math.Max(scale.x, Math.Max(scale.y, scale.z));
            var c = new PhysVec(t.position);
            into.Add(new PhysCapsule(c, c, r));
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 centerValue = Vector3.zero;
        float radiusValue = 0.5f;
        float heightValue = 2f;
        int directionValue = 1;
        bool sized;

        public Vector3 center { get => centerValue; set { centerValue = value; sized = true; Revision++; } }
        public float radius { get => radiusValue; set { radiusValue = value; sized = true; Revision++; } }
        public float height { get => heightValue; set { heightValue = value; sized = true; Revision++; } }
        public int direction { get => directionValue; set { directionValue = value; sized = true; Revision++; } }

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            if (sized) return;
            sized = true;
            if (Internal_MeshBounds() is Bounds b)
            {
                Vector3 size = b.size;
                int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                centerValue = b.center;
                directionValue = axis;
                heightValue = size[axis];
                radiusValue = Math.Max(size[(axis + 1) % 3], size[(axis + 2) % 3]) * 0.5f;
            }
        }

        internal override void Internal_Shapes(List<PhysShape> into)
        {
            Transform t = transform;
            PhysVec scale = AbsScale(t);
            int axis = Math.Clamp(directionValue, 0, 2);
            double r = Math.Abs(radiusValue) * Math.Max(scale[(axis + 1) % 3], scale[(axis + 2) % 3]);
            double h = Math.Max(Math.Abs(heightValue) * scale[axis], 2 * r);
            into.Add(CapsuleShape(new PhysVec(t.TransformPoint(centerValue)), WorldAxes(t)[axis], h, r));
        }
    }

    /// <summary>
    /// Collision always uses the mesh's own triangles, and there is no convex property as Unity's
    /// MeshCollider has.
    /// </summary>
    public class MeshCollider : Collider
    {
        Mesh meshValue;
        bool meshChosen;
        // World-space triangles, rebuilt when the mesh or the transform changes.
        [NonSerialized] PhysTree cachedTree;
        [NonSerialized] Mesh cachedMesh;
        [NonSerialized] int cachedRevision;
        [NonSerialized] long cachedKey;

        public Mesh sharedMesh { get => meshValue; set { meshValue = value; meshChosen = true; } }

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            cachedTree = null;
            if (meshChosen) return;
            meshChosen = true;
            MeshFilter filter = gameObject.GetComponent<MeshFilter>();
            if (filter != null && meshValue == null) meshValue = filter.sharedMesh;
        }

        PhysTree Tree()
        {
            Mesh mesh = meshValue;
            if (mesh == null) return null;
            long key = Internal_WorldKey();
            if (cachedTree == null || !ReferenceEquals(cachedMesh, mesh) || cachedRevision != mesh.Internal_Revision || cachedKey != key)
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                var shapes = new List<PhysShape>();
                Vector3[] vertices = mesh.Internal_Vertices;
                var world = new PhysVec[vertices.Length];
                for (int i = 0; i < vertices.Length; i++) world[i] = new PhysVec(m.MultiplyPoint3x4(vertices[i]));
                int index = 0;
                foreach (int[] triangles in mesh.Internal_Submeshes)
                    for (int i = 0; i + 2 < triangles.Length; i += 3, index++)
                    {
                        int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                        if ((uint)a >= world.Length || (uint)b >= world.Length || (uint)c >= world.Length) continue;
                        var tri = new PhysTriangle(world[a], world[b], world[c], index) { Owner = this };
                        if (!tri.Degenerate) shapes.Add(tri);
                    }
                cachedTree = new PhysTree(shapes);
                cachedMesh = mesh;
                cachedRevision = mesh.Internal_Revision;
                cachedKey = key;
            }
            return cachedTree;
        }

        internal override IReadOnlyList<PhysShape> Internal_Shapes() => (IReadOnlyList<PhysShape>)Tree()?.All ?? new PhysShape[0];

        internal override void Internal_Candidates(Func<PhysVec, PhysVec, bool> boxTest, List<PhysShape> into) => Tree()?.Query(boxTest, into);
    }
}
