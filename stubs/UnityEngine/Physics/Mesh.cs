// Stand-in for Unity's Mesh: real vertex, normal, tangent, colour, uv, bone weight, bind pose and per-submesh index arrays,
// with bounds, normals and tangents recalculated from them. Getters return copies, as Unity's do.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] vertexData = new Vector3[0];
        Vector3[] normalData = new Vector3[0];
        Vector4[] tangentData = new Vector4[0];
        Color[] colorData = new Color[0];
        Vector2[][] uvChannels = new Vector2[8][];
        BoneWeight[] boneWeightData = new BoneWeight[0];
        Matrix4x4[] bindposeData = new Matrix4x4[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };
        Bounds boundsValue;
        IndexFormat indexFormatValue;
        bool readable = true;
        int revision;

        public Mesh() { }

        internal override void Internal_AfterClone()
        {
            base.Internal_AfterClone();
            vertexData = (Vector3[])vertexData.Clone();
            normalData = (Vector3[])normalData.Clone();
            tangentData = (Vector4[])tangentData.Clone();
            colorData = (Color[])colorData.Clone();
            var uvs = new Vector2[8][];
            for (int i = 0; i < uvs.Length; i++) uvs[i] = (Vector2[])uvChannels[i]?.Clone();
            uvChannels = uvs;
            boneWeightData = (BoneWeight[])boneWeightData.Clone();
            bindposeData = (Matrix4x4[])bindposeData.Clone();
            var copy = new List<int[]>();
            foreach (int[] s in submeshes) copy.Add((int[])s.Clone());
            submeshes = copy;
            revision = 0;
        }

        // Read by the physics (also when the mesh is no longer readable, as Unity's colliders keep their own copy).
        internal Vector3[] Internal_Vertices => vertexData;
        internal List<int[]> Internal_Submeshes => submeshes;
        internal int Internal_Revision => revision;
        internal int Internal_VertexCount => vertexData.Length;

        void Changed() => revision++;

        static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();
        /// <summary>
        /// When the mesh is not readable, every getter built on this returns an empty array without
        /// any message, whereas Unity logs an error about isReadable being false before returning
        /// an empty array.
        /// </summary>
        T[] Read<T>(T[] source) => readable && source != null ? (T[])source.Clone() : new T[0];

        public Vector3[] vertices { get => Read(vertexData); set { vertexData = Copy(value); Changed(); } }
        /// <summary>
        /// These setters store normals, tangents, colors, uv and bone weights of any length, while
        /// Unity logs an out-of-bounds error and rejects an array whose length differs from the
        /// vertex count.
        /// </summary>
        public Vector3[] normals { get => Read(normalData); set { normalData = Copy(value); Changed(); } }
        public Vector4[] tangents { get => Read(tangentData); set { tangentData = Copy(value); Changed(); } }
        public Color[] colors { get => Read(colorData); set { colorData = Copy(value); Changed(); } }
        public Vector2[] uv { get => Read(uvChannels[0]); set { uvChannels[0] = Copy(value); Changed(); } }
        public BoneWeight[] boneWeights { get => Read(boneWeightData); set { boneWeightData = Copy(value); Changed(); } }
        public Matrix4x4[] bindposes { get => Read(bindposeData); set { bindposeData = Copy(value); Changed(); } }

        public int vertexCount => vertexData.Length;
        public bool isReadable => readable;
        public IndexFormat indexFormat { get => indexFormatValue; set => indexFormatValue = value; }
        public Bounds bounds { get => boundsValue; set => boundsValue = value; }

        // All submeshes' indices one after the other; setting makes a single submesh.
        public int[] triangles
        {
            get
            {
                if (!readable) return new int[0];
                var all = new List<int>();
                foreach (int[] s in submeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                // Indices are not checked against the vertex count here; Unity logs an error and
                // rejects a triangle list that references vertices out of range.
                submeshes = new List<int[]> { Copy(value) };
                Changed();
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                if (value < 0) value = 0;
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                Changed();
            }
        }

        public void SetVertices(List<Vector3> inVertices) { vertexData = inVertices == null ? new Vector3[0] : inVertices.ToArray(); Changed(); }
        public void SetNormals(List<Vector3> inNormals) { normalData = inNormals == null ? new Vector3[0] : inNormals.ToArray(); Changed(); }
        public void SetTangents(List<Vector4> inTangents) { tangentData = inTangents == null ? new Vector4[0] : inTangents.ToArray(); Changed(); }
        public void SetColors(List<Color> inColors) { colorData = inColors == null ? new Color[0] : inColors.ToArray(); Changed(); }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel >= uvChannels.Length)
            {
                Debug.LogError("Mesh.SetUVs: the uv channel index must be between 0 and 7.");
                return;
            }
            uvChannels[channel] = uvs == null ? new Vector2[0] : uvs.ToArray();
            Changed();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh);

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count)
            {
                Debug.LogError($"Failed setting triangles. Submesh index is out of bounds ({submesh} of {submeshes.Count}).");
                return;
            }
            // As with triangles, the indices are not range-checked, and bounds are always
            // recalculated, whereas Unity's SetTriangles takes a calculateBounds flag that can
            // skip this.
            submeshes[submesh] = Copy(triangles);
            Changed();
            RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count)
            {
                Debug.LogError($"Failed getting triangles. Submesh index is out of bounds ({submesh} of {submeshes.Count}).");
                return new int[0];
            }
            return readable ? (int[])submeshes[submesh].Clone() : new int[0];
        }

        public uint GetIndexCount(int submesh) =>
            submesh >= 0 && submesh < submeshes.Count ? (uint)submeshes[submesh].Length : 0u;

        public void Clear()
        {
            vertexData = new Vector3[0];
            normalData = new Vector3[0];
            tangentData = new Vector4[0];
            colorData = new Color[0];
            uvChannels = new Vector2[8][];
            boneWeightData = new BoneWeight[0];
            submeshes = new List<int[]> { new int[0] };
            boundsValue = new Bounds();
            Changed();
        }

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { boundsValue = new Bounds(); return; }
            Vector3 min = vertexData[0], max = vertexData[0];
            foreach (Vector3 v in vertexData)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            boundsValue = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the sum of its triangles' area-weighted face normals, normalised.
        public void RecalculateNormals()
        {
            var sums = new PhysVec[vertexData.Length];
            foreach (int[] s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    if ((uint)a >= sums.Length || (uint)b >= sums.Length || (uint)c >= sums.Length) continue;
                    PhysVec pa = new PhysVec(vertexData[a]);
                    PhysVec face = PhysVec.Cross(new PhysVec(vertexData[b]) - pa, new PhysVec(vertexData[c]) - pa);
                    sums[a] = sums[a] + face; sums[b] = sums[b] + face; sums[c] = sums[c] + face;
                }
            normalData = new Vector3[vertexData.Length];
            for (int i = 0; i < sums.Length; i++) normalData[i] = sums[i].Normalized.ToVector3();
            Changed();
        }

        // Tangents along the direction of increasing u, orthogonalised against the normal; w holds the handedness.
        public void RecalculateTangents()
        {
            int n = vertexData.Length;
            Vector2[] uv0 = uvChannels[0];
            if (normalData.Length != n) RecalculateNormals();
            var tan = new PhysVec[n];
            var bit = new PhysVec[n];
            if (uv0 != null && uv0.Length == n)
                foreach (int[] s in submeshes)
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int a = s[i], b = s[i + 1], c = s[i + 2];
                        if ((uint)a >= n || (uint)b >= n || (uint)c >= n) continue;
                        PhysVec e1 = new PhysVec(vertexData[b]) - new PhysVec(vertexData[a]);
                        PhysVec e2 = new PhysVec(vertexData[c]) - new PhysVec(vertexData[a]);
                        double du1 = uv0[b].x - uv0[a].x, dv1 = uv0[b].y - uv0[a].y;
                        double du2 = uv0[c].x - uv0[a].x, dv2 = uv0[c].y - uv0[a].y;
                        double det = du1 * dv2 - du2 * dv1;
                        if (Math.Abs(det) < 1e-20) continue;
                        double r = 1.0 / det;
                        PhysVec t = (e1 * dv2 - e2 * dv1) * r;
                        PhysVec bt = (e2 * du1 - e1 * du2) * r;
                        tan[a] = tan[a] + t; tan[b] = tan[b] + t; tan[c] = tan[c] + t;
                        bit[a] = bit[a] + bt; bit[b] = bit[b] + bt; bit[c] = bit[c] + bt;
                    }
            tangentData = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                PhysVec normal = new PhysVec(normalData[i]);
                PhysVec t = tan[i] - normal * PhysVec.Dot(normal, tan[i]);
                if (t.LengthSquared < 1e-24) t = normal.LengthSquared > 0.5 ? normal.AnyPerpendicular() : new PhysVec(1, 0, 0);
                t = t.Normalized;
                double w = PhysVec.Dot(PhysVec.Cross(normal, t), bit[i]) < 0 ? -1 : 1;
                tangentData[i] = new Vector4((float)t.x, (float)t.y, (float)t.z, (float)w);
            }
            Changed();
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the readable flag changes in this stub; Unity also uploads the data to the
            // graphics device and, when it is marked no longer readable, frees the CPU-side copy.
            if (markNoLongerReadable) readable = false;
        }
    }
}
