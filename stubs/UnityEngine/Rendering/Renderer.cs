// Stand-in for Unity's Renderer: keeps materials (with per-renderer instances on .material), property blocks and flags; bounds from the mesh.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] materialSlots = new Material[0];
        Material ownedInstance;              // the copy made by .material for slot 0
        Dictionary<int, MaterialPropertyBlock> blocks;   // key -1: the whole renderer
        bool enabledValue = true;
        bool hasWorldBounds, hasLocalBounds;
        Bounds worldBoundsValue, localBoundsValue;

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            ownedInstance = null;   // a clone does not own the original's instance
            if (blocks != null)
            {
                var copy = new Dictionary<int, MaterialPropertyBlock>();
                foreach (var kv in blocks)
                {
                    var b = new MaterialPropertyBlock();
                    b.Internal_CopyFrom(kv.Value);
                    copy[kv.Key] = b;
                }
                blocks = copy;
            }
        }

        public Material sharedMaterial
        {
            get => materialSlots.Length > 0 && materialSlots[0] != null ? materialSlots[0] : null;
            set
            {
                if (materialSlots.Length == 0) materialSlots = new Material[1];
                materialSlots[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materialSlots.Clone();
            set => materialSlots = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material material
        {
            get
            {
                var current = sharedMaterial;
                if (current != null && ReferenceEquals(current, ownedInstance)) return current;
                Material instance;
                if (current == null)
                    instance = new Material(Shader.Find("Standard")) { name = "Default-Material (Instance)" };
                else
                    instance = new Material(current) { name = (current.name ?? "").EndsWith(" (Instance)", StringComparison.Ordinal) ? current.name : current.name + " (Instance)" };
                if (materialSlots.Length == 0) materialSlots = new Material[1];
                materialSlots[0] = instance;
                ownedInstance = instance;
                return instance;
            }
            set
            {
                if (materialSlots.Length == 0) materialSlots = new Material[1];
                materialSlots[0] = value;
                ownedInstance = null;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            MaterialPropertyBlock stored = null;
            blocks?.TryGetValue(materialIndex, out stored);
            properties.Internal_CopyFrom(stored);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null || properties.isEmpty)
            {
                blocks?.Remove(materialIndex);
                return;
            }
            blocks ??= new Dictionary<int, MaterialPropertyBlock>();
            var copy = new MaterialPropertyBlock();
            copy.Internal_CopyFrom(properties);
            blocks[materialIndex] = copy;
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Bounds bounds
        {
            get
            {
                if (hasWorldBounds) return worldBoundsValue;
                return Internal_WorldBounds();
            }
            set { worldBoundsValue = value; hasWorldBounds = true; }
        }

        public Bounds localBounds
        {
            get
            {
                if (hasLocalBounds) return localBoundsValue;
                var mesh = Internal_Mesh;
                return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
            set { localBoundsValue = value; hasLocalBounds = true; }
        }

        // The mesh this renderer shows: the MeshFilter's for a MeshRenderer, sharedMesh for a skinned one.
        internal virtual Mesh Internal_Mesh
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null ? filter.sharedMesh : null;
            }
        }

        internal bool Internal_HasLocalBounds => hasLocalBounds;

        internal virtual Bounds Internal_WorldBounds()
        {
            if (hasLocalBounds) return TransformBounds(localBoundsValue, transform.localToWorldMatrix);
            var mesh = Internal_Mesh;
            if (mesh != null) return TransformBounds(mesh.bounds, transform.localToWorldMatrix);
            return new Bounds(transform.position, Vector3.zero);
        }

        internal MaterialPropertyBlock Internal_GetBlock(int materialIndex)
        {
            MaterialPropertyBlock stored = null;
            blocks?.TryGetValue(materialIndex, out stored);
            return stored;
        }

        // Axis-aligned box around the eight corners of a local box placed by a matrix.
        internal static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            var c = local.center;
            var e = local.extents;
            Bounds result = default;
            bool first = true;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    c.x + ((i & 1) == 0 ? -e.x : e.x),
                    c.y + ((i & 2) == 0 ? -e.y : e.y),
                    c.z + ((i & 4) == 0 ? -e.z : e.z));
                var p = matrix.MultiplyPoint3x4(corner);
                if (first) { result = new Bounds(p, Vector3.zero); first = false; }
                else result.Encapsulate(p);
            }
            return result;
        }
    }
}
