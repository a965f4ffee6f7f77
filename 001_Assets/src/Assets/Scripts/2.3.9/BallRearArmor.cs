/*
 * Replaces the Ball's large body mesh with the BallRearHull239 resource and adds two children: a
 * curved armour panel and a curved tattoo decal using the BallTattoo material. The first Apply
 * builds the materials and generated meshes as statics, so every body shares them. SetTattoo later
 * finds those children by name and recolours them through property blocks, leaving the shared
 * assets untouched. Apply throws InvalidOperationException when either resource is missing.
 */
using UnityEngine;

/// <summary>Blindaje trasero y emblema posterior de Ball.</summary>
public static class BallRearArmor
{
    static Material plate, paint;
    static Mesh shell, mark;

    public static void Apply(Transform body)
    {
        var source = Resources.Load<Mesh>("BallRearHull239");
        if (source == null) throw new System.InvalidOperationException("Missing Ball rear hull");
        // Only the first mesh with more than 10000 vertices, in GetComponentsInChildren order, is
        // swapped.
        foreach (var filter in body.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null || filter.sharedMesh.vertexCount <= 10000) continue;
            filter.sharedMesh = source;
            break;
        }
        if (plate == null)
        {
            plate = new Material(Shader.Find("Standard")) { name = "Ball · blindaje trasero grafito", color = new Color(.29f, .33f, .36f) };
            plate.SetFloat("_Metallic", .75f); plate.SetFloat("_Glossiness", .45f);
            paint = Resources.Load<Material>("BallTattoo");
            if (paint == null) throw new System.InvalidOperationException("Missing Ball tattoo material");
            shell = Panel(); mark = TattooMesh();
        }
        // These names must match the Find calls in SetTattoo.
        Add(body, "Ball · espalda blindada sin ojos", shell, plate);
        Add(body, "Ball · emblema posterior", mark, paint);
    }

    static void Add(Transform body, string name, Mesh mesh, Material material)
    {
        var go = new GameObject(name) { layer = 8 };
        go.transform.SetParent(body, false);
        // Same vertical offset that BallPropulsionVisual adds to its parts.
        go.transform.localPosition = Vector3.up * 0.46875003f;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Builds a patch of a sphere of radius 1.255, centred 1.9 above the origin on the -Z side. It
    /// has 13 × 25 vertices spanning ±0.9 rad around Y and −0.04 to 0.62 rad of elevation, with two
    /// triangles per cell.
    /// </summary>
    static Mesh Panel()
    {
        const int rings = 12, sides = 24;
        var v = new Vector3[(rings + 1) * (sides + 1)];
        var t = new int[rings * sides * 6];
        var n = 0;
        const float r = 1.255f;
        const float centerY = 1.9f;
        for (var ring = 0; ring <= rings; ring++)
        {
            for (var slice = 0; slice <= sides; slice++)
            {
                var s = Mathf.Lerp(-0.9f, 0.9f, slice / (float)sides);
                var h = Mathf.Lerp(-0.04f, 0.62f, ring / (float)rings);
                var i = ring * (sides + 1) + slice;
                v[i] = new Vector3(Mathf.Sin(s) * Mathf.Cos(h), Mathf.Sin(h), -Mathf.Cos(s) * Mathf.Cos(h)) * r + Vector3.up * centerY;
                // The last row and column only supply vertices; each cell is built from its
                // lower-left corner q.
                if (slice == sides || ring == rings) continue;
                var q = ring * (sides + 1) + slice;
                t[n++] = q; t[n++] = q + sides + 1; t[n++] = q + 1;
                t[n++] = q + 1; t[n++] = q + sides + 1; t[n++] = q + sides + 2;
            }
        }
        // Reborde a lo largo del contorno del panel.
        var crest = new System.Collections.Generic.List<Vector3>(v);
        var triangles = new System.Collections.Generic.List<int>(t);
        var border = new System.Collections.Generic.List<int>();
        // Walks the outline once: bottom row left to right, right column up, top row back, then
        // left column down, stopping before the start. That gives 25 + 12 + 24 + 11 = 72 indices.
        for (var side = 0; side <= sides; side++)
            border.Add(side);
        for (var ring = 1; ring <= rings; ring++)
            border.Add(ring * (sides + 1) + sides);
        for (var side = sides - 1; side >= 0; side--)
            border.Add(rings * (sides + 1) + side);
        for (var ring = rings - 1; ring > 0; ring--)
            border.Add(ring * (sides + 1));
        for (var i = 0; i < border.Count; i++)
        {
            var a = v[border[i]];
            var b = v[border[(i + 1) % border.Count]];
            var centre = Vector3.up * centerY;
            // Each outline edge gets a quad joining it to a copy scaled 0.940239 toward the sphere
            // centre. The modulo closes the loop from the last border index back to the first.
            var innerA = centre + (a - centre) * 0.940239f;
            var innerB = centre + (b - centre) * 0.940239f;
            // The rim vertices are appended rather than shared with the grid, so
            // RecalculateNormals does not blend them with the panel's normals.
            var vertex = crest.Count;
            crest.Add(a); crest.Add(b); crest.Add(innerA); crest.Add(innerB);
            triangles.Add(vertex); triangles.Add(vertex + 1); triangles.Add(vertex + 2);
            triangles.Add(vertex + 1); triangles.Add(vertex + 3); triangles.Add(vertex + 2);
        }
        v = crest.ToArray(); t = triangles.ToArray();
        var mesh = new Mesh { name = "Ball · panel trasero curvo", vertices = v, triangles = t };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Samples a 33 × 25 grid over X in ±0.66 and Y from 1.88 to 2.98, and places Z on the negative
    /// side of a sphere with squared radius radiusSquared centred at Y 1.9. UVs run 0–1 across the
    /// grid.
    /// </summary>
    static Mesh TattooMesh()
    {
        const int rings = 24, sides = 32;
        const float centerY = 1.9f;
        const float radiusSquared = 1.6052889f;
        var v = new Vector3[(rings + 1) * (sides + 1)];
        var uv = new Vector2[v.Length];
        var t = new int[rings * sides * 6];
        var n = 0;
        for (var ring = 0; ring <= rings; ring++)
        {
            for (var slice = 0; slice <= sides; slice++)
            {
                var u = slice / (float)sides;
                var w = ring / (float)rings;
                var s = Mathf.Lerp(-.66f, .66f, u);
                var h = Mathf.Lerp(1.88f, 2.98f, w);
                var i = ring * (sides + 1) + slice;
                // The 0.008 floor keeps the square root defined where the point would leave the
                // sphere, flattening Z to about −0.089 there.
                v[i] = new Vector3(s, h, -Mathf.Sqrt(Mathf.Max(.008f, radiusSquared - s * s - (h - centerY) * (h - centerY))));
                uv[i] = new Vector2(u, w);
                if (slice == sides || ring == rings) continue;
                var q = ring * (sides + 1) + slice;
                t[n++] = q; t[n++] = q + sides + 1; t[n++] = q + 1;
                t[n++] = q + 1; t[n++] = q + sides + 1; t[n++] = q + sides + 2;
            }
        }
        var mesh = new Mesh { name = "Ball · tatuaje curvo", vertices = v, uv = uv, triangles = t };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Both parts are optional: a missing emblem skips to the shell, and a missing shell ends the
    /// call.
    /// </summary>
    public static void SetTattoo(Transform body, MechSkin skin)
    {
        var mark = body.Find("Ball · emblema posterior");
        if (mark != null)
        {
            var tattoo = BallTattoos.Normalize(skin.Tattoo);
            // Normalize keeps "none", which hides the emblem; _Tile carries the atlas cell's scale
            // and offset.
            mark.gameObject.SetActive(tattoo != "none");
            var block = new MaterialPropertyBlock();
            block.SetVector("_Tile", BallTattoos.Tile(tattoo));
            mark.GetComponent<Renderer>().SetPropertyBlock(block);
        }
        var shell = body.Find("Ball · espalda blindada sin ojos");
        if (shell == null) return;
        var block2 = new MaterialPropertyBlock();
        // Without PrimaryEnabled the shell uses the same grey as the plate material.
        block2.SetColor("_Color", skin.PrimaryEnabled ? skin.Primary : new Color(.29f, .33f, .36f));
        shell.GetComponent<Renderer>().SetPropertyBlock(block2);
    }
}
