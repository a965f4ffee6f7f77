// Stand-in for Unity's SkinnedMeshRenderer: keeps mesh, bones and root bone; BakeMesh and (when updateWhenOffscreen) bounds skin the vertices for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        Mesh mesh;
        Transform[] boneList = new Transform[0];
        Transform root;

        public Mesh sharedMesh { get => mesh; set => mesh = value; }

        public Transform[] bones
        {
            get => (Transform[])boneList.Clone();
            set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        public Transform rootBone { get => root; set => root = value; }

        /// <summary>
        /// Stored only: in Unity, quality caps the bones per vertex, but skinning here always
        /// blends all four weights of each vertex.
        /// </summary>
        public SkinQuality quality { get; set; }

        public bool updateWhenOffscreen { get; set; }

        internal override Mesh Internal_Mesh => mesh;

        internal override Bounds Internal_WorldBounds()
        {
            if (updateWhenOffscreen && mesh != null && CanSkin(mesh))
            {
                var points = SkinnedWorldVertices(mesh, out _);
                if (points.Length > 0)
                {
                    var b = new Bounds(points[0], Vector3.zero);
                    for (int i = 1; i < points.Length; i++) b.Encapsulate(points[i]);
                    return b;
                }
            }
            if (Internal_HasLocalBounds)
            {
                var space = root != null ? root : transform;
                return TransformBounds(localBounds, space.localToWorldMatrix);
            }
            return base.Internal_WorldBounds();
        }

        // Writes the current pose into `target`: vertices and normals relative to this renderer's transform (its scale left out).
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var source = this.mesh;
            mesh.Clear();
            if (source == null) return;
            Vector3[] vertices;
            Vector3[] normals;
            if (CanSkin(source))
            {
                var world = SkinnedWorldVertices(source, out var worldNormals);
                var inverse = Quaternion.Inverse(transform.rotation);
                var origin = transform.position;
                vertices = new Vector3[world.Length];
                for (int i = 0; i < world.Length; i++) vertices[i] = inverse * (world[i] - origin);
                normals = null;
                if (worldNormals != null)
                {
                    normals = new Vector3[worldNormals.Length];
                    for (int i = 0; i < worldNormals.Length; i++) normals[i] = inverse * worldNormals[i];
                }
            }
            else
            {
                // No skin data: the mesh as it is, scaled by this transform like Unity's unscaled bake of a static pose.
                var src = source.vertices;
                var scale = transform.lossyScale;
                vertices = new Vector3[src.Length];
                for (int i = 0; i < src.Length; i++) vertices[i] = Vector3.Scale(src[i], scale);
                normals = source.normals;
            }
            mesh.vertices = vertices;
            if (normals != null && normals.Length == vertices.Length) mesh.normals = normals;
            var uv = source.uv;
            if (uv != null && uv.Length == vertices.Length) mesh.uv = uv;
            int subMeshes = Math.Max(1, source.subMeshCount);
            mesh.subMeshCount = subMeshes;
            for (int s = 0; s < subMeshes; s++) mesh.SetTriangles(source.GetTriangles(s), s);
            mesh.RecalculateBounds();
        }

        bool CanSkin(Mesh source)
        {
            if (boneList.Length == 0) return false;
            var weights = source.boneWeights;
            var binds = source.bindposes;
            return weights != null && weights.Length == source.vertexCount && binds != null && binds.Length > 0;
        }

        // Linear blend skinning: each vertex placed by its bones' current matrices times their bind poses.
        Vector3[] SkinnedWorldVertices(Mesh source, out Vector3[] worldNormals)
        {
            var vertices = source.vertices;
            var normals = source.normals;
            var weights = source.boneWeights;
            var binds = source.bindposes;
            var fallback = transform.localToWorldMatrix;
            int count = Math.Min(boneList.Length, binds.Length);
            var matrices = new Matrix4x4[count];
            for (int i = 0; i < count; i++)
                matrices[i] = boneList[i] != null ? boneList[i].localToWorldMatrix * binds[i] : fallback;
            bool hasNormals = normals != null && normals.Length == vertices.Length;
            var result = new Vector3[vertices.Length];
            worldNormals = hasNormals ? new Vector3[vertices.Length] : null;
            for (int v = 0; v < vertices.Length; v++)
            {
                var w = weights[v];
                Vector3 p = Vector3.zero, n = Vector3.zero;
                float total = 0f;
                Accumulate(matrices, w.boneIndex0, w.weight0, vertices[v], hasNormals ? normals[v] : Vector3.zero, ref p, ref n, ref total);
                Accumulate(matrices, w.boneIndex1, w.weight1, vertices[v], hasNormals ? normals[v] : Vector3.zero, ref p, ref n, ref total);
                Accumulate(matrices, w.boneIndex2, w.weight2, vertices[v], hasNormals ? normals[v] : Vector3.zero, ref p, ref n, ref total);
                Accumulate(matrices, w.boneIndex3, w.weight3, vertices[v], hasNormals ? normals[v] : Vector3.zero, ref p, ref n, ref total);
                if (total <= 0f)
                {
                    p = fallback.MultiplyPoint3x4(vertices[v]);
                    n = hasNormals ? fallback.MultiplyVector(normals[v]) : Vector3.zero;
                }
                else if (Math.Abs(total - 1f) > 1e-5f)
                {
                    p = p / total;
                    n = n / total;
                }
                result[v] = p;
                if (hasNormals) worldNormals[v] = n.normalized;
            }
            return result;
        }

        static void Accumulate(Matrix4x4[] matrices, int index, float weight, Vector3 vertex, Vector3 normal,
            ref Vector3 point, ref Vector3 dir, ref float total)
        {
            if (weight <= 0f || index < 0 || index >= matrices.Length) return;
            point = point + matrices[index].MultiplyPoint3x4(vertex) * weight;
            dir = dir + matrices[index].MultiplyVector(normal) * weight;
            total += weight;
        }
    }
}
