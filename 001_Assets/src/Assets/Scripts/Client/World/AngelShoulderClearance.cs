/*
 * Carves clearance for the mount out of a shoulder mesh. It takes two mirrored boxes measured in
 * the frame's local space and builds a mesh with every part of a triangle inside either box
 * removed. The new mesh is cached per source mesh and assigned to sharedMesh. Each triangle is
 * clipped against the six planes of the left box, then of the right box. Pieces outside a plane
 * are emitted, and what stays inside all six is discarded. The cache key ignores frame, so the
 * frame's pose at the first call fixes the cut for that mesh.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Geometría temporal para el arnés local del Ángel: recorta las hombreras
/// alrededor del acople. No escribe assets ni cambia renderers ni collider:
/// sólo produce un mesh runtime nuevo (en caché) para MeshFilter.sharedMesh.
/// </summary>
public static class AngelShoulderClearance
{
    static readonly Dictionary<Mesh, Mesh> cache = new Dictionary<Mesh, Mesh>();
    struct V { public Vector3 P, N; public Vector2 UV; public Vector4 T;
        /// <summary>
        /// Interpolates every vertex attribute for a clip point, renormalising the normal.
        /// </summary>
        public static V Mix(V a, V b, float t)
        { return new V { P = Vector3.Lerp(a.P, b.P, t), N = Vector3.Lerp(a.N, b.N, t)
            .normalized, UV = Vector2.Lerp(a.UV, b.UV, t),
            T = Vector4.Lerp(a.T, b.T, t) }; } }

    public static void Apply(MeshFilter filter, Transform frame)
    {
        if (filter == null || filter.sharedMesh == null) return;
        var original = filter.sharedMesh;
        Mesh cached;
        if (cache.TryGetValue(original, out cached)) { filter.sharedMesh = cached; return; }

        Vector3[] p = original.vertices;
        Vector3[] normal = original.normals;
        Vector2[] uv = original.uv;
        Vector4[] tangent = original.tangents;
        // Maps mesh-local positions into frame space, where the box bounds in Signed are defined.
        var matrix = frame.worldToLocalMatrix * filter.transform.localToWorldMatrix;
        V At(int at)
        {
            // Attribute arrays that do not match the vertex count fall back to up normals, zero
            // UVs and zero tangents.
            return new V { P = p[at], N = normal.Length == p.Length ? normal[at] : Vector3.up,
                UV = uv.Length == p.Length ? uv[at] : Vector2.zero,
                T = tangent.Length == p.Length ? tangent[at] : Vector4.zero };
        }
        // side=-1 recorta la caja del lado izquierdo; side=1, la del derecho.
        void SubtractBox(List<V> original, int side, List<List<V>> output)
        {
            // Sutherland–Hodgman style: at each plane the inside part continues as next, while the
            // outside part is a finished piece. Once fewer than three points remain inside,
            // nothing of the polygon lies in the box.
            var pieces = original;
            for (int plane = 0; plane < 6 && pieces.Count >= 3; plane++)
            {
                var next = new List<V>();
                var removed = new List<V>();
                for (int i = 0; i < pieces.Count; i++)
                {
                    V a = pieces[i], b = pieces[(i + 1) % pieces.Count];
                    float ax = Signed(a, plane, side), bx = Signed(b, plane, side);
                    if (ax >= 0f) next.Add(a); else removed.Add(a);
                    if ((ax >= 0f) != (bx >= 0f))
                    {
                        // The crossing point sits where the signed distance is zero: ax = 0.2 and
                        // bx = -0.6 give t = 0.2 / 0.8 = 0.25 along a→b.
                        V crossing = V.Mix(a, b, ax / (ax - bx));
                        next.Add(crossing); removed.Add(crossing);
                    }
                }
                if (removed.Count >= 3) output.Add(removed);
                pieces = next;
            }
        }
        float Signed(V to, int plane, int side)
        {
            Vector3 v = matrix.MultiplyPoint3x4(to.P);
            // Multiplying by side mirrors the box: a point at x = -1.5 with side -1 gives sideX
            // 1.5, which lies between 1.15 and 2.2.
            float sideX = v.x * side;
            switch (plane)
            {
                case 0: return sideX - 1.15f;  // interior
                case 1: return 2.2f - sideX;   // exterior
                case 2: return v.y + 0.02f;    // suelo
                case 3: return 0.69f - v.y;    // techo
                case 4: return v.z - 0.36f;    // frente
                default: return 1.65f - v.z;   // fondo
            }
        }

        var outV = new List<Vector3>(); var outN = new List<Vector3>();
        var outUV = new List<Vector2>(); var outT = new List<Vector4>();
        var mesh = new Mesh { name = "Ángel · hombreras con alivio para acople",
                              indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        var subTri = new List<int[]>();
        for (int sub = 0; sub < original.subMeshCount; sub++)
        {
            var tri = new List<int>();
            int[] id = original.GetTriangles(sub);
            for (int t = 0; t < id.Length; t += 3)
            {
                var faces = new List<List<V>> { new List<V> { At(id[t]), At(id[t+1]), At(id[t+2]) } };
                foreach (int side in new[]{-1,1})
                {
                    var next = new List<List<V>>();
                    foreach (var f in faces) SubtractBox(f, side, next);
                    faces = next;
                }
                foreach (var f in faces) if (f.Count >= 3)
                {
                    // Clipped polygons are convex, so a fan from the first vertex (0,i,i+1)
                    // triangulates them; a quad yields two triangles.
                    int at = outV.Count;
                    foreach (var v in f) { outV.Add(v.P); outN.Add(v.N);
                        outUV.Add(v.UV); outT.Add(v.T); }
                    for (int i = 1; i < f.Count - 1; i++)
                        { tri.Add(at); tri.Add(at+i); tri.Add(at+i+1); }
                }
            }
            subTri.Add(tri.ToArray());
        }
        mesh.SetVertices(outV); mesh.SetNormals(outN); mesh.SetUVs(0,outUV);
        // Tangents are only written when the source had a full set.
        if (tangent.Length == p.Length) mesh.SetTangents(outT);
        mesh.subMeshCount = subTri.Count;
        for (int i=0;i<subTri.Count;i++) mesh.SetTriangles(subTri[i],i);
        mesh.RecalculateBounds();
        cache[original] = mesh; filter.sharedMesh = mesh;
    }
}
