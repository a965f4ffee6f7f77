/*
 * Reworks a skinned mesh at the waist. Triangles that join bone 11 to bones 0–6 and cross y = 2.18
 * are cut along that plane; the upper piece is bound rigidly to bone 11 and the lower piece to
 * bone 0. A small ring is then added around JalvaTecGait.WaistPivot. Clip cuts a polygon at the
 * plane, Append fan-triangulates and rebinds the pieces, and Face adds one flat quad. All geometry
 * is written back into the same mesh, with every triangle in submesh 0.
 */
using System.Collections.Generic;
using UnityEngine;

public static class AngelWaistMesh {
    const float Height = 2.18f;
    public const float BearingRadius = .105f;
    public const float BearingHalfHeight = .030f;
    const int BearingSegments = 12;

    struct Vertex {
        public Vector3 p, n; public Vector2 uv; public Color color;
    }

    public static void Prepare(Mesh mesh) {
        // Normals, uv, colors and bone weights must each have one entry per vertex, because all of
        // them are read with the same vertex index.
        var v = new List<Vector3>(mesh.vertices);
        var n = new List<Vector3>(mesh.normals);
        var uv = new List<Vector2>(mesh.uv);
        var colors = new List<Color>(mesh.colors);
        var weights = new List<BoneWeight>(mesh.boneWeights);
        var triangles = new List<int>();
        var original = mesh.triangles;
        for (int i = 0; i < original.Length; i += 3) {
            int a = original[i], b = original[i + 1], c = original[i + 2];
            // Only boneIndex0 is checked; a count of 1 or 2 means the triangle mixes bones ≥ 7
            // with bones below 7.
            int floating = (weights[a].boneIndex0 >= 7 ? 1 : 0)
                + (weights[b].boneIndex0 >= 7 ? 1 : 0)
                + (weights[c].boneIndex0 >= 7 ? 1 : 0);
            // Together with the mixed check, this requires every vertex on a bone ≥ 7 to be on
            // bone 11.
            bool waistBone = (weights[a].boneIndex0 < 7 || weights[a].boneIndex0 == 11)
                && (weights[b].boneIndex0 < 7 || weights[b].boneIndex0 == 11)
                && (weights[c].boneIndex0 < 7 || weights[c].boneIndex0 == 11);
            float minY = Mathf.Min(v[a].y, Mathf.Min(v[b].y, v[c].y));
            float maxY = Mathf.Max(v[a].y, Mathf.Max(v[b].y, v[c].y));
            if (floating > 0 && floating < 3) {
                if (waistBone && minY < Height && maxY > Height) {
                    var source = new List<Vertex>();
                    foreach (int index in new[] { a, b, c })
                        source.Add(new Vertex { p = v[index], n = n[index], uv = uv[index], color = colors[index] });
                    // The split triangle's indices are dropped; its old vertices stay in the lists
                    // but are no longer referenced.
                    Append(Clip(source, true), 11, v, n, uv, colors, weights, triangles);
                    Append(Clip(source, false), 0, v, n, uv, colors, weights, triangles);
                } else {
                    triangles.Add(a); triangles.Add(b); triangles.Add(c);
                }
            } else {
                triangles.Add(a); triangles.Add(b); triangles.Add(c);
            }
        }
        // 12 segments × 4 quads × 4 vertices add 192 vertices and 96 triangles. Each segment has
        // an outer wall, an inner wall at radius .065 with reversed corner order, a top cap and a
        // bottom cap.
        for (int i = 0; i < BearingSegments; ++i) {
            float a = i * Mathf.PI * 2 / BearingSegments;
            float b = (i + 1) * Mathf.PI * 2 / BearingSegments;
            var topA = new Vector3(Mathf.Cos(a) * BearingRadius, 0, Mathf.Sin(a) * BearingRadius);
            var topB = new Vector3(Mathf.Cos(b) * BearingRadius, 0, Mathf.Sin(b) * BearingRadius);
            var lowA = new Vector3(Mathf.Cos(a) * .065f, 0, Mathf.Sin(a) * .065f);
            var lowB = new Vector3(Mathf.Cos(b) * .065f, 0, Mathf.Sin(b) * .065f);
            var bottom = JalvaTecGait.WaistPivot - Vector3.up * BearingHalfHeight;
            var top = JalvaTecGait.WaistPivot + Vector3.up * BearingHalfHeight;
            Face(topA + bottom, topA + top, topB + top, topB + bottom, v, n, uv, colors, weights, triangles);
            Face(lowA + bottom, lowB + bottom, lowB + top, lowA + top, v, n, uv, colors, weights, triangles);
            Face(topA + top, lowA + top, lowB + top, topB + top, v, n, uv, colors, weights, triangles);
            Face(topA + bottom, topB + bottom, lowB + bottom, lowA + bottom, v, n, uv, colors, weights, triangles);
        }

        // The bind poses are saved here and reassigned after Clear.
        var poses = mesh.bindposes;
        mesh.Clear();
        // 16-bit indices cannot address more than 65535 vertices.
        if (v.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetColors(colors);
        mesh.boneWeights = weights.ToArray(); mesh.bindposes = poses;
        mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); mesh.RecalculateTangents();
    }

    static List<Vertex> Clip(List<Vertex> input, bool upper) {
        var result = new List<Vertex>();
        for (int current = 0; current < input.Count; ++current) {
            var a = input[current];
            var b = input[(current + 1) % input.Count];
            // Points lying exactly on the plane count as inside for both halves, so edge vertices
            // appear in both pieces.
            bool aInside = upper ? a.p.y >= Height : a.p.y <= Height;
            bool bInside = upper ? b.p.y >= Height : b.p.y <= Height;
            if (aInside) result.Add(a);
            if (aInside != bInside) {
                // aInside != bInside means one endpoint lies strictly across the plane, so the two
                // y values differ and t is finite; for example, a.y = 2.0 and b.y = 2.4 give t =
                // .45.
                float t = (Height - a.p.y) / (b.p.y - a.p.y);
                result.Add(new Vertex {
                    p = Vector3.Lerp(a.p, b.p, t),
                    n = Vector3.Lerp(a.n, b.n, t).normalized,
                    uv = Vector2.Lerp(a.uv, b.uv, t),
                    color = Color.Lerp(a.color, b.color, t)
                });
            }
        }
        return result;
    }

    static void Append(List<Vertex> polygon, int bone, List<Vector3> v, List<Vector3> n, List<Vector2> uv,
        List<Color> colors, List<BoneWeight> weights, List<int> triangles) {
        int root = v.Count;
        foreach (var vertex in polygon) {
            v.Add(vertex.p); n.Add(vertex.n); uv.Add(vertex.uv); colors.Add(vertex.color);
            weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1 });
        }
        // Fans out from the first vertex: k vertices make k − 2 triangles, and fewer than 3 make
        // none.
        for (int i = 1; i < polygon.Count - 1; ++i) {
            triangles.Add(root); triangles.Add(root + i); triangles.Add(root + i + 1);
        }
    }

    static void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
        List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<Color> colors,
        List<BoneWeight> weights, List<int> triangles) {
        int root = v.Count;
        // Each quad gets one flat normal from its first three corners; ring vertices are blue,
        // have zero uv and are bound to bone 0.
        var normal = Vector3.Cross(b - a, c - a).normalized;
        foreach (var point in new[] { a, b, c, d }) {
            v.Add(point); n.Add(normal); uv.Add(Vector2.zero);
            colors.Add(new Color(0, 0, 1, 1));
            weights.Add(new BoneWeight { boneIndex0 = 0, weight0 = 1 });
        }
        triangles.AddRange(new[] { root, root + 1, root + 2, root, root + 2, root + 3 });
    }
}
