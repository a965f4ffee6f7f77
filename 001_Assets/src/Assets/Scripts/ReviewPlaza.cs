/*
 * Builds a walled desert district at run time. One call to Build creates a root object and shared
 * materials, then lays out ground, buildings, terraces with ramps, palms, lamps, markets, dunes,
 * distant silhouettes and a reflection probe, placing most pieces on both sides by looping side
 * over -1 and 1. The helper methods share the static root and materials that Build assigns, so
 * they only place pieces correctly after Build has set them. The frond mesh is built on first use
 * and reused by every frond after that.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Distrito original: calles protegidas de arena, casas, terrazas elevadas y árboles.</summary>
public static class DesertPlaza
{
    static Transform root;
    static Material wall, edge, sand, paving, glass, wood, leaf, trunk, teal;
    static Mesh palmFrond;

    static GameObject Box(string name, Vector3 p, Vector3 size, Material material, bool solid = true, float yaw = 0)
    {
        var o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.name = name; o.transform.SetParent(root, false);
        o.transform.localPosition = p; o.transform.localScale = size; o.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        // The cube primitive's mesh is swapped for the bevelled one while its BoxCollider stays,
        // so solid pieces still collide as plain boxes of the given size.
        o.GetComponent<MeshFilter>().sharedMesh = FacilityVisuals.BevelCube(); o.GetComponent<Renderer>().sharedMaterial = material;
        // Destroy only takes effect at the end of the frame, so the collider is disabled first to
        // stop it acting until then.
        if (!solid) { var c = o.GetComponent<Collider>(); c.enabled = false; Object.Destroy(c); }
        return o;
    }
    static Material Mat(Color c, float metallic = 0, float smooth = .25f) { var m = new Material(Shader.Find("Standard")) { color = c }; m.SetFloat("_Metallic", metallic); m.SetFloat("_Glossiness", smooth); return m; }

    public static void Build()
    {
        root = new GameObject("Distrito de las Cinco Luces — mapa original").transform;
        wall = Mat(new Color(.79f, .71f, .55f)); edge = Mat(new Color(.93f, .87f, .72f));
        sand = Mat(new Color(.64f, .43f, .21f), 0, .12f); paving = Mat(new Color(.54f, .48f, .37f), .05f, .3f);
        glass = Mat(new Color(.18f, .3f, .33f), .6f, .78f); wood = Mat(new Color(.3f, .13f, .07f));
        leaf = Mat(new Color(.22f, .29f, .08f), 0, .22f); trunk = Mat(new Color(.29f, .2f, .1f));
        teal = Mat(new Color(.17f, .46f, .43f), .22f, .5f);
        PlazaSurface.Apply(wall, 0, 2); PlazaSurface.Apply(edge, 0, 2); PlazaSurface.Apply(sand, 1, 35); PlazaSurface.Apply(paving, 2, 18);
        Box("Suelo de arena", new Vector3(0, -.6f, 0), new Vector3(190, 1.2f, 190), sand);
        Box("Pavimento de plaza central", new Vector3(0, .025f, 0), new Vector3(31, .05f, 31), paving);

        // Mapa original: dos calles paralelas, casas separadas, atrios abiertos y una terraza transitable.
        for (int side = -1; side <= 1; side += 2)
        {
            // Buildings sit at x = ±30, and only the middle one (z = 0) on each side is built as
            // the taller tower.
            foreach (int z in new[] { -36, 0, 36 }) Building(new Vector3(side * 30, 0, z), side, z == 0);
            foreach (int z in new[] { -65, 65 })
            {
                Box("Atrio de baliza", new Vector3(side * 48, .018f, z), new Vector3(29, .035f, 28), paving);
                Palm(new Vector3(side * 63, 0, z - 12), 8.5f);
                Box("Jardinera de cobertura", new Vector3(side * 62, .8f, z + 11), new Vector3(6, 1.6f, 3), edge);
            }
            Terrace(side);
            for (int z = -72; z <= 72; z += 24)
            { Palm(new Vector3(side * 71, 0, z), 8 + (z + 72) % 3); Lamp(new Vector3(side * 57, 0, z + 5)); }
            Box("Limite lateral", new Vector3(side * 88, 4, 0), new Vector3(2, 8, 180), wall);
            Box("Limite de fondo", new Vector3(0, 4, side * 88), new Vector3(178, 8, 2), wall);
            // This is integer arithmetic: x = 14 gives 22 + 14 = 36, x = 42 gives 22 + 8 = 30, and
            // x = 70 gives 22 + 2 = 24.
            for (int x = -70; x <= 70; x += 28) Backdrop(new Vector3(x, 0, side * 101), 22 + Mathf.Abs(x) % 17);
        }
        for (int side = -1; side <= 1; side += 2)
        {
            // Both coordinates use side, so the two low walls stand on opposite corners of the
            // plaza, at (-10, -23) and (10, 23).
            Box("Muro bajo de plaza", new Vector3(side * 10, 1, side * 23), new Vector3(9, 2, 1.2f), wall);
            Box("Remate de muro", new Vector3(side * 10, 2.05f, side * 23), new Vector3(9.3f, .18f, 1.45f), edge, false);
            Palm(new Vector3(side * 15, 0, side * 27), 8);
            Market(new Vector3(side * 62, 0, side * 32), side * 90);
        }
        for (int side = -1; side <= 1; side += 2)
            for (int z = -70; z <= 70; z += 28) Dune(new Vector3(side * 83, .1f, z), new Vector3(8, 1.2f, 15));
        var probe = new GameObject("Reflejos del distrito").AddComponent<ReflectionProbe>(); probe.transform.SetParent(root, false);
        // position is set in world space, but root stays at the origin, so this is also the local
        // point (0, 8, 0).
        probe.transform.position = new Vector3(0, 8, 0); probe.mode = ReflectionProbeMode.Realtime; probe.refreshMode = ReflectionProbeRefreshMode.OnAwake;
        probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces; probe.resolution = 128; probe.size = new Vector3(180, 60, 180);
        // A cullingMask of 1 is layer 0 only, so objects on other layers stay out of the
        // reflections. The 180 by 60 by 180 box-projected volume covers the walled area.
        probe.boxProjection = true; probe.cullingMask = 1; probe.intensity = .65f; probe.farClipPlane = 200;
    }

    static void Building(Vector3 p, int side, bool tower)
    {
        float height = tower ? 22 : 14;
        Box(tower ? "Archivo del oasis" : "Viviendas del distrito", p + Vector3.up * (height / 2), new Vector3(20, height, 22), wall);
        Box("Cornisa superior", p + Vector3.up * (height + .2f), new Vector3(21, .5f, 23), edge);
        Box("Banda turquesa", p + Vector3.up * 4f, new Vector3(20.15f, .35f, 22.15f), teal, false);
        // Ventanas enmarcadas con cristal, parteluz y dinteles inclinados.
        for (int face = -1; face <= 1; face += 2)
            for (int x = -6; x <= 6; x += 6)
            {
                // Half the body depth is 11, so 11.07 puts the frames just outside each long face.
                // The face multiples push the glass and mullion further out in the same direction.
                Vector3 c = p + new Vector3(x, 7, face * 11.07f);
                Box("Marco de ventana", c, new Vector3(3.5f, 7, .2f), edge, false);
                Box("Cristal oscuro", c + Vector3.forward * face * .13f, new Vector3(2.9f, 6.3f, .06f), glass, false);
                Box("Parteluz", c + Vector3.forward * face * .19f, new Vector3(.1f, 6.4f, .06f), teal, false);
                // The rotation set by Box is replaced here: ±32 degrees about z tilts the two
                // lintels into a peak above the window.
                Box("Dintel inclinado", c + new Vector3(-.78f, 3.8f, face * .15f), new Vector3(2, .22f, .18f), edge, false).transform.localRotation = Quaternion.Euler(0, 0, 32);
                Box("Dintel inclinado", c + new Vector3(.78f, 3.8f, face * .15f), new Vector3(2, .22f, .18f), edge, false).transform.localRotation = Quaternion.Euler(0, 0, -32);
            }
        // Pisos intermedios y puertas reales.
        foreach (float y in tower ? new[] { 12f, 18f } : new[] { 12f })
        {
            Box("Cornisa intermedia", p + Vector3.up * y, new Vector3(20.4f, .18f, 22.4f), edge, false);
            for (int face = -1; face <= 1; face += 2)
                for (int x = -6; x <= 6; x += 6) Box("Ventana superior", p + new Vector3(x, y + 1.5f, face * 11.13f), new Vector3(2.4f, 1.8f, .12f), glass, false);
        }
        // Half the body width is 10, so -side * 10.1 puts the door on the face toward x = 0. For
        // side 1 at x = 30, the door lands at x = 19.9.
        float pz = -side * 10.1f;
        Box("Puerta enmarcada", p + new Vector3(pz, 3, 0), new Vector3(.3f, 6, 5), edge, false);
        Box("Puerta de madera", p + new Vector3(pz - side * .18f, 2.6f, 0), new Vector3(.1f, 5, 4.2f), wood, false);
        for (int z = -8; z <= 8; z += 4) Box("Contrafuerte", p + new Vector3(pz - side * .15f, 6, z), new Vector3(.5f, 12, .4f), edge, false);
        if (tower)
        {
            Box("Torre del archivo", p + new Vector3(0, 26, 0), new Vector3(9, 8, 11), wall);
            Box("Corona torre", p + new Vector3(0, 30.2f, 0), new Vector3(10, .5f, 12), teal);
        }
        for (int x = -6; x <= 6; x += 6)
        {
            Box("Jardinera terraza", p + new Vector3(x, height + .8f, -8), new Vector3(4, 1, 2), edge, false);
            Shrub(p + new Vector3(x, height + 1.8f, -8));
        }
        Dune(p + new Vector3(0, .1f, 10.6f), new Vector3(17, .65f, 4));
    }

    static void Terrace(int side)
    {
        // The terrace block is 3 tall and 28 long, so its top is at y = 3 and its ends are at z =
        // ±14, where the ramps start.
        Vector3 p = new Vector3(side * 56, 0, 0);
        Box("Terraza transitable", p + new Vector3(0, 1.5f, 0), new Vector3(12, 3, 28), wall);
        Box("Pavimento terraza", p + new Vector3(0, 3.025f, 0), new Vector3(12, .05f, 28), paving);
        for (int edge2 = -1; edge2 <= 1; edge2 += 2)
        {
            Box("Pretil terraza", p + new Vector3(edge2 * 5.6f, 3.7f, 0), new Vector3(.8f, 1.4f, 27), edge);
            for (int z = -12; z <= 12; z += 12) Box("Pilar de pretil", p + new Vector3(edge2 * 5.6f, 4, z), new Vector3(1.3f, 2, 1.3f), wall);
        }
        for (int end = -1; end <= 1; end += 2) Ramp(p + new Vector3(0, 0, end * 14), end);
    }

    static void Ramp(Vector3 start, int direction)
    {
        var o = new GameObject("Rampa de acceso 14 grados"); o.transform.SetParent(root, false);
        // Vertices 0 and 1 lie on the ground at the terrace end, 2 and 3 on the ground 12 units
        // away, and 4 and 5 three units up at the terrace end. This gives a wedge that climbs 3
        // over 12, about 14 degrees.
        var v = new[] { start + new Vector3(-6, 0, 0), start + new Vector3(6, 0, 0), start + new Vector3(-6, 0, direction * 12), start + new Vector3(6, 0, direction * 12), start + new Vector3(-6, 3, 0), start + new Vector3(6, 3, 0) };
        var t = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 2, 5, 3, 2, 0, 1, 4, 1, 5, 4, 0, 4, 2, 1, 3, 5 };
        var m = new Mesh { vertices = v, triangles = t }; m.RecalculateNormals();
        // The index order is wound for a ramp running toward -z. For +z the wedge is mirrored, so
        // swapping two indices per triangle flips the winding and keeps faces and normals pointing
        // outward.
        if (direction > 0) { for (int i = 0; i < t.Length; i += 3) (t[i], t[i + 1]) = (t[i + 1], t[i]); m.triangles = t; m.RecalculateNormals(); }
        var uv = new Vector2[v.Length]; for (int i = 0; i < v.Length; i++) uv[i] = new Vector2(v[i].x * .1f, v[i].z * .1f);
        // The MeshCollider uses the same mesh, so the visible slope is the surface that collides.
        m.uv = uv; m.RecalculateBounds(); o.AddComponent<MeshFilter>().sharedMesh = m; o.AddComponent<MeshRenderer>().sharedMaterial = paving; o.AddComponent<MeshCollider>().sharedMesh = m;
    }

    static void Palm(Vector3 p, float height)
    {
        Box("Maceta de palmera", p + Vector3.up * .45f, new Vector3(3, .9f, 3), edge);
        var o = GameObject.CreatePrimitive(PrimitiveType.Cylinder); o.name = "Tronco de palmera"; o.transform.SetParent(root, false);
        // Unity's cylinder primitive is 2 units tall, so a y scale of height * .5 with its centre
        // at height * .5 makes the trunk run from the ground up to height.
        o.transform.position = p + Vector3.up * (height * .5f); o.transform.localScale = new Vector3(.45f, height * .5f, .45f); o.GetComponent<Renderer>().sharedMaterial = trunk;
        var c = o.GetComponent<Collider>(); c.enabled = false; Object.Destroy(c);
        for (int i = 0; i < 10; i++) Frond(p + Vector3.up * height, i * 36);
    }
    static void Frond(Vector3 p, float yaw)
    {
        if (palmFrond == null) // Una sola geometría curvada reutilizada; árboles de baja complejidad.
        {
            var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            for (int s = 0; s <= 9; s++)
            {
                // f runs from 0 to 1 along the 4.7-unit length. droop rises to .325 at mid-length
                // and falls to -1.5 at the tip, while width peaks near .545 mid-leaf and tapers to
                // .025 at both ends.
                float f = s / 9f, y = f * 4.7f, droop = Mathf.Sin(f * Mathf.PI) * .7f - f * f * 1.5f, width = Mathf.Sin(f * Mathf.PI) * .52f + .025f;
                v.Add(new Vector3(-width, droop - .12f, y)); v.Add(new Vector3(0, droop, y)); v.Add(new Vector3(width, droop - .12f, y));
                u.Add(new Vector2(0, f)); u.Add(new Vector2(.5f, f)); u.Add(new Vector2(1, f));
                // Each of the two bands between neighbouring rows gets its quad twice, once in
                // each winding, so the leaf shows from both sides: 9 segments × 2 bands × 4
                // triangles = 72 triangles.
                if (s < 9) for (int band = 0; band < 2; band++) { int i = s * 3 + band; t.AddRange(new[] { i, i + 3, i + 1, i + 1, i + 3, i + 4, i + 1, i + 3, i, i + 4, i + 3, i + 1 }); }
            }
            palmFrond = new Mesh { vertices = v.ToArray(), uv = u.ToArray() }; palmFrond.SetTriangles(t, 0); palmFrond.RecalculateNormals(); palmFrond.RecalculateBounds();
        }
        var o = new GameObject("Fronda curva de palmera"); o.transform.SetParent(root, false); o.transform.position = p; o.transform.rotation = Quaternion.Euler(0, yaw, 0);
        o.AddComponent<MeshFilter>().sharedMesh = palmFrond; o.AddComponent<MeshRenderer>().sharedMaterial = leaf;
    }
    static void Shrub(Vector3 p)
    {
        // The yaw passed to Box is overwritten by a rotation that tilts each blade 30 and 15
        // degrees, fanning four blades 45 degrees apart.
        for (int i = 0; i < 4; i++) { var b = Box("Agave", p + Vector3.up * .2f, new Vector3(.3f, 1.8f, .16f), leaf, false, i * 45); b.transform.localRotation = Quaternion.Euler(30, i * 45, 15); }
    }
    static void Lamp(Vector3 p) { Box("Farola", p + Vector3.up * 4, new Vector3(.18f, 8, .18f), wood, false); Box("Cabezal farola", p + new Vector3(.8f, 8, 0), new Vector3(1.9f, .18f, .6f), teal, false); }
    static void Market(Vector3 p, float yaw)
    {
        Box("Puesto de mercado", p + Vector3.up * .9f, new Vector3(5, 1.8f, 2), wood, true, yaw);
        for (int x = -2; x <= 2; x += 4) Box("Soporte del toldo", p + new Vector3(x, 2, 0), new Vector3(.18f, 4, .18f), wood, false);
        Box("Toldo turquesa", p + Vector3.up * 4, new Vector3(5.8f, .15f, 3.5f), teal, false, yaw);
    }
    static void Backdrop(Vector3 p, float height)
    {
        Box("Silueta urbana distante", p + Vector3.up * height * .5f, new Vector3(22, height, 17), wall, false);
        // Balconies go every 5 units strictly below the top, so a height of 24 gets them at 5, 10,
        // 15 and 20.
        for (int y = 5; y < height; y += 5) Box("Balcon distante", p + Vector3.up * y, new Vector3(23, .5f, 18), edge, false);
    }
    static void Dune(Vector3 p, Vector3 scale)
    {
        var o = GameObject.CreatePrimitive(PrimitiveType.Sphere); o.name = "Arena acumulada"; o.transform.SetParent(root, false);
        o.transform.position = p; o.transform.localScale = scale; o.GetComponent<Renderer>().sharedMaterial = sand;
        var c = o.GetComponent<Collider>(); c.enabled = false; Object.Destroy(c);
    }
}
