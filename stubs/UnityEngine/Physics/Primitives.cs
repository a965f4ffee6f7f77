// Stand-in for Unity's GameObject.CreatePrimitive: a GameObject named like Unity's primitives with a MeshFilter holding a
// real mesh of Unity's dimensions, a MeshRenderer with the default material and the matching collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            string name = PrimitiveMeshes.Name(type);
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = PrimitiveMeshes.DefaultMaterial();
            switch ((int)type)
            {
                case (int)PrimitiveType.Cube:
                    BoxCollider box = go.AddComponent<BoxCollider>();
                    box.center = Vector3.zero;
                    box.size = Vector3.one;
                    break;
                case (int)PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>().radius = 0.5f;
                    break;
                case (int)PrimitiveType.Capsule:
                case (int)PrimitiveType.Cylinder:
                    CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
                    capsule.center = Vector3.zero;
                    capsule.direction = 1;
                    capsule.height = 2f;
                    capsule.radius = 0.5f;
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                    break;
            }
            return go;
        }
    }

    // The built-in meshes, shared by all primitives of a kind as Unity's are.
    internal static class PrimitiveMeshes
    {
        const int PlaneType = 4;   // Unity's PrimitiveType.Plane (the game never names it)
        static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();
        static Material defaultMaterial;

        internal static string Name(PrimitiveType type) => (int)type switch
        {
            0 => "Sphere",
            1 => "Capsule",
            2 => "Cylinder",
            3 => "Cube",
            PlaneType => "Plane",
            5 => "Quad",
            _ => throw new ArgumentException("Unknown primitive type " + (int)type),
        };

        internal static Material DefaultMaterial()
        {
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            return defaultMaterial;
        }

        internal static Mesh Get(PrimitiveType type)
        {
            int key = (int)type;
            if (meshes.TryGetValue(key, out Mesh cached) && cached != null) return cached;
            // These meshes are built here instead of loaded from Unity's built-in assets. Only
            // their sizes follow Unity's; their vertex counts, order, UVs and tangents all come
            // from this builder.
            var b = new Builder();
            switch (key)
            {
                case 0: b.Revolve(SphereProfile(), 24); break;
                case 1: b.Revolve(CapsuleProfile(), 24); break;
                case 2: Cylinder(b, 24); break;
                case 3: Cube(b); break;
                case PlaneType: Plane(b); break;
                default: b.Quad(new Vector3(0, 0, -1), new Vector3(1, 0, 0), new Vector3(0, 1, 0), 0.5f, 0.5f, 0f); break;
            }
            Mesh mesh = b.ToMesh(Name(type));
            meshes[key] = mesh;
            return mesh;
        }

        // Profiles from top to bottom: (radius, height, normal in the (radial, up) plane).
        static List<(float R, float Y, float NR, float NY)> SphereProfile()
        {
            var list = new List<(float, float, float, float)>();
            const int rings = 16;
            for (int i = 0; i <= rings; i++)
            {
                double a = Math.PI * i / rings;
                float nr = (float)Math.Sin(a), ny = (float)Math.Cos(a);
                list.Add((0.5f * nr, 0.5f * ny, nr, ny));
            }
            return list;
        }

        static List<(float R, float Y, float NR, float NY)> CapsuleProfile()
        {
            var list = new List<(float, float, float, float)>();
            const int rings = 8;   // per hemisphere
            for (int i = 0; i <= rings; i++)
            {
                double a = Math.PI * 0.5 * i / rings;
                float nr = (float)Math.Sin(a), ny = (float)Math.Cos(a);
                list.Add((0.5f * nr, 0.5f + 0.5f * ny, nr, ny));
            }
            for (int i = 0; i <= rings; i++)
            {
                double a = Math.PI * 0.5 + Math.PI * 0.5 * i / rings;
                float nr = (float)Math.Sin(a), ny = (float)Math.Cos(a);
                list.Add((0.5f * nr, -0.5f + 0.5f * ny, nr, ny));
            }
            return list;
        }

        static void Cylinder(Builder b, int segments)
        {
            b.Revolve(new List<(float, float, float, float)> { (0.5f, 1f, 1f, 0f), (0.5f, -1f, 1f, 0f) }, segments);
            foreach (float side in new[] { 1f, -1f })
            {
                int centre = b.Vertex(new Vector3(0, side, 0), new Vector3(0, side, 0), new Vector2(0.5f, 0.5f));
                int first = b.Count;
                for (int i = 0; i <= segments; i++)
                {
                    double a = 2 * Math.PI * i / segments;
                    float x = (float)Math.Cos(a), z = (float)Math.Sin(a);
                    b.Vertex(new Vector3(0.5f * x, side, 0.5f * z), new Vector3(0, side, 0), new Vector2(0.5f + 0.5f * x, 0.5f + 0.5f * z));
                }
                for (int i = 0; i < segments; i++) b.Triangle(centre, first + i, first + i + 1, new Vector3(0, side, 0));
            }
        }

        static void Cube(Builder b)
        {
            b.Quad(new Vector3(0, 0, 1), new Vector3(-1, 0, 0), new Vector3(0, 1, 0), 0.5f, 0.5f, 0.5f);
            b.Quad(new Vector3(0, 0, -1), new Vector3(1, 0, 0), new Vector3(0, 1, 0), 0.5f, 0.5f, 0.5f);
            b.Quad(new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 1, 0), 0.5f, 0.5f, 0.5f);
            b.Quad(new Vector3(-1, 0, 0), new Vector3(0, 0, -1), new Vector3(0, 1, 0), 0.5f, 0.5f, 0.5f);
            b.Quad(new Vector3(0, 1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1), 0.5f, 0.5f, 0.5f);
            b.Quad(new Vector3(0, -1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, -1), 0.5f, 0.5f, 0.5f);
        }

        // 10 x 10 units in the XZ plane, facing up, 11 x 11 vertices.
        static void Plane(Builder b)
        {
            const int cells = 10;
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                    b.Vertex(new Vector3(5f - x, 0, 5f - z), Vector3.up, new Vector2((float)x / cells, (float)z / cells));
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int i = z * (cells + 1) + x;
                    b.Triangle(i, i + 1, i + cells + 1, Vector3.up);
                    b.Triangle(i + 1, i + cells + 2, i + cells + 1, Vector3.up);
                }
        }

        sealed class Builder
        {
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Vector3> normals = new List<Vector3>();
            readonly List<Vector2> uvs = new List<Vector2>();
            readonly List<int> triangles = new List<int>();

            public int Count => vertices.Count;

            public int Vertex(Vector3 position, Vector3 normal, Vector2 uv)
            {
                vertices.Add(position);
                normals.Add(normal);
                uvs.Add(uv);
                return vertices.Count - 1;
            }

            // Adds the triangle wound so that its face normal (Unity's Cross(b - a, c - a)) points along outward.
            public void Triangle(int a, int b, int c, Vector3 outward)
            {
                Vector3 face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                // Zero-area triangles are dropped. The first and last rows of the sphere and
                // capsule profiles have radius 0, so each quad that Revolve makes at a pole keeps
                // just one of its two triangles.
                if (face.sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(face, outward) >= 0) triangles.AddRange(new[] { a, b, c });
                else triangles.AddRange(new[] { a, c, b });
            }

            // A flat rectangle: centre normal*offset, spanning ±halfU along u and ±halfV along v.
            public void Quad(Vector3 normal, Vector3 u, Vector3 v, float halfU, float halfV, float offset)
            {
                int first = Count;
                for (int j = 0; j < 2; j++)
                    for (int i = 0; i < 2; i++)
                        Vertex(normal * offset + u * (i == 0 ? -halfU : halfU) + v * (j == 0 ? -halfV : halfV), normal, new Vector2(i, j));
                Triangle(first, first + 3, first + 1, normal);
                Triangle(first + 3, first, first + 2, normal);
            }

            // Turns a profile (top to bottom) around the Y axis.
            public void Revolve(List<(float R, float Y, float NR, float NY)> profile, int segments)
            {
                int first = Count;
                for (int j = 0; j < profile.Count; j++)
                    for (int i = 0; i <= segments; i++)
                    {
                        double a = 2 * Math.PI * i / segments;
                        float cx = (float)Math.Cos(a), cz = (float)Math.Sin(a);
                        var p = profile[j];
                        Vertex(new Vector3(p.R * cx, p.Y, p.R * cz), new Vector3(p.NR * cx, p.NY, p.NR * cz),
                            new Vector2((float)i / segments, 1f - (float)j / (profile.Count - 1)));
                    }
                // Each ring repeats its first vertex at i == segments with U 1 instead of 0, so a
                // row holds segments + 1 vertices. The sphere's 17 profile rows of 25 give 425
                // vertices.
                int row = segments + 1;
                for (int j = 0; j + 1 < profile.Count; j++)
                    for (int i = 0; i < segments; i++)
                    {
                        int a = first + j * row + i, b = a + 1, c = a + row, d = c + 1;
                        Vector3 outward = normals[a] + normals[b] + normals[c] + normals[d];
                        Triangle(a, b, c, outward);
                        Triangle(b, d, c, outward);
                    }
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                return mesh;
            }
        }
    }
}
