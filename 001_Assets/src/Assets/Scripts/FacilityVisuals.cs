/*
 * Procedurally assembles a station scene at runtime from Unity primitives: a paved central
 * platform, hangars, fuel tanks, containers, roof ramps and randomly placed rocks. BuildStation
 * places everything through small helpers that create, size and paint one object each. It then
 * gathers every new root object under a single parent and doubles its scale. A bevelled cube mesh,
 * a coating texture and the cover materials are created lazily on first use and then shared by
 * every object that uses them. DecorateCover restyles an existing cover object, and Build forwards
 * to DesertPlaza.Build.
 */
using System.Collections.Generic;
using UnityEngine;

public static class FacilityVisuals
{
    /// <summary>
    /// Cached result of BevelCube; every Part shares this one mesh, so changing its data would
    /// change all of them.
    /// </summary>
    static Mesh bevel;
    /// <summary>Cubo con chaflanes discretos que captura la luz.</summary>
    public static Mesh BevelCube()
    {
        // Unity's overloaded null check also treats a destroyed mesh as null, so a destroyed cache
        // is rebuilt here.
        if (bevel != null) return bevel;
        var v = new List<Vector3>();
        var tri = new List<int>();
        // quad appends four fresh vertices and the triangles (a,b,c) and (a,c,d); because no
        // vertex is shared between faces, RecalculateNormals later gives flat per-face normals and
        // crisp creases.
        System.Action<Vector3,Vector3,Vector3,Vector3,Vector3> quad = (a,b,c,d,n) => {
            int i = v.Count;
            var face = new Vector3[] { a, b, c, d };
            // When the first triangle's cross product points against the outward direction n, the
            // corner order is reversed so the winding, which decides the rendered side, faces
            // outward.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0) face = new Vector3[] { d, c, b, a };
            v.AddRange(face);
            tri.AddRange(new int[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        };
        // Six flat faces, each lying at ±0.5 on its axis and spanning ±0.43 on the other two,
        // which leaves a 0.07 band at every edge for the chamfers.
        for (int axis = 0; axis < 3; axis++) {
            for (int s = -1; s <= 1; s += 2) {
                var n = Vector3.zero; n[axis] = s;
                int u = (axis + 1) % 3, t = (axis + 2) % 3;
                var p = n * 0.5f;
                p[u] = -0.43f; p[t] = -0.43f;
                var q = p; q[u] = 0.43f;
                var r = q; r[t] = 0.43f;
                var w = p; w[t] = 0.43f;
                quad(p, q, r, w, n);
            }
        }
        // Twelve chamfer strips, four per axis, each running ±0.43 along the axis and joining one
        // face's edge (u at ±0.5, t at ±0.43) to the neighbouring face (u at ±0.43, t at ±0.5); n
        // only steers winding, so it is left unnormalized.
        for (int axis = 0; axis < 3; axis++) {
            for (int t1 = -1; t1 <= 1; t1 += 2) for (int t2 = -1; t2 <= 1; t2 += 2) {
                int u = (axis + 1) % 3, t = (axis + 2) % 3;
                var cp = Vector3.zero; cp[axis] = -0.43f; cp[u] = t1 * 0.5f; cp[t] = t2 * 0.43f;
                var cp2 = cp; cp2[axis] = 0.43f;
                var cp3 = cp2; cp3[u] = t1 * 0.43f; cp3[t] = t2 * 0.5f;
                var cp4 = cp3; cp4[axis] = -0.43f;
                var n = Vector3.zero; n[u] = t1; n[t] = t2;
                quad(cp, cp2, cp3, cp4, n);
            }
        }
        // Eight corner triangles close the gaps where three chamfers meet, using the sign vector
        // (x,y,z) as the outward direction.
        for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2) {
            var A = new Vector3(x * 0.5f, y * 0.43f, z * 0.43f);
            var B = new Vector3(x * 0.43f, y * 0.5f, z * 0.43f);
            var C = new Vector3(x * 0.43f, y * 0.43f, z * 0.5f);
            // Swapping B and C flips an inward-facing winding, following the same rule as quad.
            if (Vector3.Dot(Vector3.Cross(B - A, C - A), new Vector3(x, y, z)) < 0) { var tmp = B; B = C; C = tmp; }
            int i = v.Count;
            v.AddRange(new Vector3[] { A, B, C });
            tri.AddRange(new int[] { i, i + 1, i + 2 });
        }
        // The finished mesh has 24 + 48 + 24 = 96 vertices and 12 + 24 + 8 = 44 triangles.
        bevel = new Mesh();
        bevel.SetVertices(v); bevel.SetTriangles(tri, 0);
        bevel.RecalculateNormals();
        var uvs = new Vector2[v.Count];
        // UVs are projected on the plane chosen by the dominant normal axis, and the +0.5 shifts
        // the ±0.5 cube into 0..1. Chamfer normals (components about 0.707) pass the 0.6 test on
        // one axis, while corner normals (about 0.577 each) fail both tests and fall through to
        // the XY projection.
        var normals = bevel.normals;
        for (int i = 0; i < v.Count; i++) {
            var n = normals[i]; var p = v[i];
            uvs[i] = Mathf.Abs(n.y) > 0.6f ? new Vector2(p.x + 0.5f, p.z + 0.5f)
                   : Mathf.Abs(n.x) > 0.6f ? new Vector2(p.z + 0.5f, p.y + 0.5f)
                   : new Vector2(p.x + 0.5f, p.y + 0.5f);
        }
        bevel.uv = uvs;
        bevel.RecalculateBounds();
        return bevel;
    }
    /// <summary>
    /// Built once on first use and then shared by every material and cover that receives them.
    /// </summary>
    static Texture2D coating;
    static Material coverPaint, coverOrange;
    /// <summary>
    /// Each call creates a new Standard-shader material; metal and gloss feed _Metallic and
    /// _Glossiness, which are read in the 0..1 range.
    /// </summary>
    static Material Material(Color color, float metal = 0, float gloss = 0.3f)
    {
        var m = new Material(Shader.Find("Standard")) { color = color };
        m.SetFloat("_Metallic", metal); m.SetFloat("_Glossiness", gloss);
        return m;
    }
    /// <summary>
    /// Swaps the primitive's mesh for the bevelled one but keeps its BoxCollider, which still
    /// covers the full unit box scaled by the transform.
    /// </summary>
    static GameObject Part(string name, Vector3 p, Vector3 scale, Material m, bool solid = true)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name; go.transform.position = p; go.transform.localScale = scale;
        go.GetComponent<MeshFilter>().sharedMesh = BevelCube();
        go.GetComponent<Renderer>().sharedMaterial = m;
        // Disabling first makes the part non-colliding immediately, because Destroy only removes
        // the collider at the end of the frame.
        if (!solid) { var c = go.GetComponent<Collider>(); c.enabled = false; Object.Destroy(c); }
        return go;
    }
    /// <summary>
    /// Unity's cylinder primitive is 2 units tall, so the y scale is half the wanted height; its
    /// default collider is kept.
    /// </summary>
    static GameObject Cylinder(string name, Vector3 p, Vector3 scale, Material m)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = name; go.transform.position = p; go.transform.localScale = scale;
        go.GetComponent<Renderer>().sharedMaterial = m;
        return go;
    }
    /// <summary>
    /// Only forwards to DesertPlaza.Build.
    /// </summary>
    public static void Build(Material floor, Material rock, Material dark, Material orange, Material light)
    {
        DesertPlaza.Build();
    }

    public static void BuildStation(Material floor, Material rock, Material dark, Material orange, Material light)
    {
        // Snapshot of the scene roots before building; any root not in this set at the end is
        // treated as created here and gathered under the station.
        var sceneRoots = new HashSet<GameObject>(UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects());
        orange = Material(new Color(1f, 0.29f, 0.045f), .25f, .42f);
        // The Standard shader shows _EmissionColor only with the _EMISSION keyword enabled; the
        // 1.25 factor lifts the glow above the base colour.
        light = Material(new Color(.15f, .72f, 1f), .15f, .5f); light.EnableKeyword("_EMISSION"); light.SetColor("_EmissionColor", new Color(.08f, .55f, 1f) * 1.25f);
        var white = Material(new Color(.91f, .94f, .96f), .22f, .48f);
        var floorPaint = Material(new Color(.49f, .53f, .57f), 0f, .30f);
        var metal = Material(new Color(.21f, .28f, .34f), .65f, .55f);
        ApplyCoating(white);
        VisualSurfaces.Apply(metal, true, 2f);
        VisualSurfaces.Apply(floorPaint, false, 24f);
        VisualSurfaces.Apply(rock, false, 4f);
        // Positions and sizes below are in half units, because the station root is scaled by 2 at
        // the end; this 180 × 180 ground ends up 360 × 360.
        Part("Suelo mineral", new Vector3(0, -.5f, 0), new Vector3(180, 1, 180), floor);
        Part("Plataforma de combate", new Vector3(0, .015f, 0), new Vector3(64, .03f, 78), floorPaint);
        // 11 x values by 13 z values give 143 cells, each with one joint running along z at (x,z)
        // and one running along x offset by 3 on both axes: 286 colliderless strips.
        for (int x = -30; x <= 30; x += 6) for (int z = -36; z <= 36; z += 6) {
            Part("Junta del pavimento", new Vector3(x, .034f, z), new Vector3(.025f, .005f, 5.9f), dark, false);
            Part("Junta del pavimento", new Vector3(x + 3, .034f, z + 3), new Vector3(5.9f, .005f, .025f), dark, false);
        }
        // Laterales: tres hangares, barrera exterior, rocas y dos tanques por lado.
        for (int side = -1; side <= 1; side += 2) {
            // Three hangars per side at z -18, 0 and 18, at x ±23.
            for (int k = -18; k <= 18; k += 18) Building(new Vector3(side * 23, 0, k), white, metal, orange, light);
            Part("Barrera exterior", new Vector3(side * 38, 1, 0), new Vector3(1, 2, 80), metal);
            // The integer Random.Range excludes its maximum, so rocks sit 43 to 56 from the centre
            // line, nine per side at z -34 to 34, with a new layout each run.
            for (int z = -34; z <= 34; z += 8) Rock(new Vector3(side * UnityEngine.Random.Range(43, 57), UnityEngine.Random.Range(2, 4), z), new Vector3(UnityEngine.Random.Range(12, 20), UnityEngine.Random.Range(14, 26), UnityEngine.Random.Range(12, 22)), rock);
            // Two tanks per side at z -15 and 15.
            for (int z = -15; z <= 15; z += 30) FuelTank(new Vector3(side * 31, 0, z), white, metal, orange, light);
        }
        // Four containers at x ±10 and z ±8.
        for (int side = -1; side <= 1; side += 2) for (int z = -8; z <= 8; z += 16) {
            var p = new Vector3(side * 10, 1.35f, z);
            Part("Contenedor tactico", p, new Vector3(7, 2.7f, 3.3f), metal);
            Part("Marco contenedor", p + Vector3.up * 1.4f, new Vector3(7.1f, .22f, 3.45f), orange);
            for (int s = -1; s <= 1; s += 2) {
                // Seven ribs per face at z ±1.7, just outside the container's half depth of 1.65.
                for (int i = -3; i <= 3; i++) Part("Costilla contenedor", p + new Vector3(i, 0, s * 1.7f), new Vector3(.12f, 2.6f, .1f), white, false);
                Part("Franja carga", p + new Vector3(0, -.6f, s * 1.73f), new Vector3(6.7f, .28f, .06f), orange, false);
                Part("Placa identificacion", p + new Vector3(-1.9f, .5f, s * 1.78f), new Vector3(1.4f, .6f, .04f), white, false);
            }
        }
        for (int z = -32; z <= 32; z += 8) {
            Part("Borde vial", new Vector3(-6, .05f, z), new Vector3(.14f, .02f, 3), orange, false);
            Part("Borde vial", new Vector3(6, .05f, z), new Vector3(.14f, .02f, 3), orange, false);
        }
        for (int side = -1; side <= 1; side += 2) {
            Part("Pilar acceso", new Vector3(side * 31, 5, -36), new Vector3(2, 10, 2), metal);
            Part("Luz acceso", new Vector3(side * 31, 6, -34.9f), new Vector3(.35f, 5, .1f), light, false);
            Part("Limite norte sur", new Vector3(0, 1, side * 40), new Vector3(78, 2, 1), metal);
        }
        Part("Dintel acceso", new Vector3(0, 10, -36), new Vector3(72, 1.5f, 2), metal); RoofAccess(white, metal, orange, light);
        // Eighteen large backdrop rocks alternate between z -60 and z 60.
        for (int i = 0; i < 18; i++) Rock(new Vector3(UnityEngine.Random.Range(-70, 70), 8, i % 2 == 0 ? -60 : 60), new Vector3(20, UnityEngine.Random.Range(18, 30), 20), rock);
        // Twenty-two small colliderless pebbles are scattered across the platform area.
        for (int i = 0; i < 22; i++) Rock(new Vector3(UnityEngine.Random.Range(-34, 34), .1f, UnityEngine.Random.Range(-35, 35)), new Vector3(.7f, .4f, .65f), rock, false);
        var backLight = new GameObject("Iluminacion azul base").AddComponent<Light>();
        backLight.type = LightType.Point; backLight.color = new Color(.25f, .6f, 1f); backLight.intensity = 3; backLight.range = 20; backLight.transform.position = new Vector3(0, 6, -27);
        var station = new GameObject("Estacion alienigena ampliada");
        // GetRootGameObjects returns an array, so reparenting during the loop does not disturb it;
        // station is itself a root and must be skipped.
        foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            if (root != station && !sceneRoots.Contains(root))
                root.transform.SetParent(station.transform, true);
        // Children keep their world positions when reparented, so scaling the station at the
        // origin doubles every position and size: the barrier at x = ±38 ends at ±76.
        station.transform.localScale = Vector3.one * 2f;
    }

    static void FuelTank(Vector3 p, Material white, Material metal, Material orange, Material light)
    {
        // The body is 2 × 2.65 = 5.3 tall and centred at 3.2, spanning 0.55 to 5.85, exactly the
        // heights where the two domes are placed.
        Cylinder("Deposito criogenico de combustible", p + Vector3.up * 3.2f, new Vector3(4.6f, 2.65f, 4.6f), white);
        foreach (float h in new[] { .55f, 5.85f }) {
            // With a y scale of 1.4 each dome is 0.7 high on either side of its centre, so half of
            // it sinks into the body.
            var cap = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            cap.name = "Cupula de deposito"; cap.transform.position = p + Vector3.up * h;
            cap.transform.localScale = new Vector3(4.6f, 1.4f, 4.6f); cap.GetComponent<Renderer>().sharedMaterial = white;
            var cr = cap.GetComponent<Collider>(); cr.enabled = false; Object.Destroy(cr);
        }
        // Rings are 4.75 wide against the body's 4.6, so they stand slightly proud of the surface.
        foreach (float h in new[] { 1.2f, 3.2f, 5.3f }) Cylinder("Aro de refuerzo del deposito", p + Vector3.up * h, new Vector3(4.75f, .08f, 4.75f), metal);
        Cylinder("Banda de seguridad combustible", p + Vector3.up * 2f, new Vector3(4.65f, .18f, 4.65f), orange);
        for (int s = -1; s <= 1; s += 2) {
            Part("Soporte del deposito", p + new Vector3(s * 1.4f, .35f, 0), new Vector3(.45f, .7f, 3), metal);
            // Two segments per side: one horizontal along z from 1.4 to 3.2, then one vertical up
            // to 1.7, where the valve and connector sit.
            Pipe(p + new Vector3(s * 1.5f, .8f, 1.4f), p + new Vector3(s * 1.5f, .8f, 3.2f), .13f, metal);
            Pipe(p + new Vector3(s * 1.5f, .8f, 3.2f), p + new Vector3(s * 1.5f, 1.7f, 3.2f), .13f, metal);
            Cylinder("Valvula de abastecimiento", p + new Vector3(s * 1.5f, 1.45f, 3.2f), new Vector3(.48f, .08f, .48f), orange);
            Part("Conector para nave", p + new Vector3(s * 1.5f, 1.8f, 3.2f), new Vector3(.5f, .35f, .5f), metal);
        }
        Part("Indicador de presion", p + new Vector3(0, 3.3f, 2.32f), new Vector3(.36f, 1.1f, .06f), metal, false);
        Part("Lectura del deposito", p + new Vector3(0, 3.3f, 2.37f), new Vector3(.12f, .7f, .03f), light, false);
    }

    static void Pipe(Vector3 from, Vector3 to, float radius, Material metal)
    {
        var d = to - from;
        // The cylinder's height is stretched to the segment length and then its up axis is turned
        // onto d; for d = (0,0,1.8), the y scale is 0.9 and the cylinder lies along +z.
        var go = Cylinder("Tuberia de combustible", (from + to) * .5f, new Vector3(radius * 2, d.magnitude * .5f, radius * 2), metal);
        go.transform.rotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
    }

    static void RoofAccess(Material white, Material metal, Material orange, Material light)
    {
        // The second ramp is the first rotated 180° about the world y axis, since its root sits at
        // the origin; x 11.4..14.6 and z -29..-18 become x -14.6..-11.4 and z 18..29.
        for (int i = 0; i < 2; i++) {
            var ramp = new GameObject(i == 0 ? "Rampa azotea azul" : "Rampa azotea roja");
            // La cubierta es un sólido, no una cáscara.
            var vertices = new[] {
                new Vector3(11.4f, 0, -29), new Vector3(14.6f, 0, -29),
                new Vector3(11.4f, 7.6f, -18), new Vector3(14.6f, 7.6f, -18),
                new Vector3(11.4f, -.18f, -29), new Vector3(14.6f, -.18f, -29),
                new Vector3(11.4f, 7.42f, -18), new Vector3(14.6f, 7.42f, -18)
            };
            // Vertices 0 to 3 form the walking surface, rising 7.6 over 11 along z (about 34.6°);
            // vertices 4 to 7 form the underside, 0.18 lower.
            var mesh = new Mesh { name = "Rampa transitable de azotea", vertices = vertices };
            // The twelve triangles close all six sides, and vertices are shared between faces, so
            // RecalculateNormals averages them and softens shading at the edges.
            mesh.triangles = new[] { 0,2,3, 0,3,1, 4,5,7, 4,7,6, 0,4,6, 0,6,2, 1,3,7, 1,7,5, 2,6,7, 2,7,3, 0,1,5, 0,5,4 };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var inclined = new GameObject("Superficie inclinada transitable");
            inclined.transform.SetParent(ramp.transform, false);
            inclined.AddComponent<MeshFilter>().sharedMesh = mesh;
            inclined.AddComponent<MeshRenderer>().sharedMaterial = white;
            // The collider uses the same mesh, so the walkable slope matches what is drawn.
            inclined.AddComponent<MeshCollider>().sharedMesh = mesh;
            // Descansos del mismo material de servicio para no introducir
            // otra familia de paneles pintados en la fachada del hangar.
            Part("Descanso superior de rampa", new Vector3(13, 7.48f, -16.4f), new Vector3(3.2f, .24f, 3.2f), white).transform.SetParent(ramp.transform, true);
            // Superior y exterior al descanso: no corta ni ensombrece la puerta.
            Part("Paso lateral hacia el techo", new Vector3(16.5f, 7.48f, -16.4f), new Vector3(3.8f, .24f, 3.2f), white).transform.SetParent(ramp.transform, true);
            // At t = 0.25, 0.5 and 0.75, the heights 1.72, 3.62 and 5.52 equal the underside
            // height at z -26.25, -23.5 and -20.75; centring at height/2 stands each support from
            // the ground up to the underside.
            for (int s = 1; s <= 3; s++) {
                float t = s / 4f, height = 7.6f * t - .18f;
                float z = Mathf.Lerp(-29f, -18f, t);
                foreach (int side in new[] { -1, 1 })
                    Part("Soporte ligero de rampa", new Vector3(13 + side * 1.4f, height / 2, z), new Vector3(.22f, height, .35f), white).transform.SetParent(ramp.transform, true);
            }
            // Baranda fina: no reproduce la superficie transitable ni crea un segundo prisma.
            for (int side = -1; side <= 1; side += 2) {
                // The rail is parented without keeping world position, and its points are local,
                // so the 180° turn carries it like the other children; x at 13 ± 1.45 keeps it
                // inside the 11.4..14.6 edges, 0.05 above the surface.
                var rail = new GameObject("Borde naranja de rampa"); rail.transform.SetParent(ramp.transform, false);
                var line = rail.AddComponent<LineRenderer>();
                line.sharedMaterial = orange; line.useWorldSpace = false;
                line.positionCount = 2;
                line.SetPosition(0, new Vector3(13 + side * 1.45f, .05f, -29));
                line.SetPosition(1, new Vector3(13 + side * 1.45f, 7.65f, -18));
                line.startWidth = line.endWidth = .09f;
            }
            // The rotation comes after every child is attached, so all of them turn with the root.
            if (i == 1) ramp.transform.rotation = Quaternion.Euler(0, 180, 0);
        }
    }

    /// <summary>
    /// Builds one hangar centred on p at ground level.
    /// </summary>
    static void Building(Vector3 p, Material white, Material metal, Material orange, Material light)
    {
        // Deja planta, azotea y estructura vistas sin introducir dentro de ellas la cubierta.
        Part("Losa interior", p + new Vector3(0, .15f, 0), new Vector3(14, .30f, 12), metal);
        Part("Pared interior central", p + new Vector3(0, 3.6f, 0), new Vector3(13.6f, 7.2f, .2f), metal);
        for (int side = -1; side <= 1; side += 2) {
            Part("Pared lateral lisa", p + new Vector3(side * 6.85f, 3.6f, 0), new Vector3(.30f, 7.2f, 12), white);
            Part("Antepecho liso", p + new Vector3(0, 2.35f, side * 5.85f), new Vector3(13.4f, 4.7f, .3f), white);
            Part("Dintel de ventana", p + new Vector3(0, 6.55f, side * 5.85f), new Vector3(13.4f, 1.30f, .3f), white);
        }
        Part("Zocalo naranja", p + new Vector3(0, .6f, 0), new Vector3(14.15f, .7f, 12.15f), orange);
        Part("Cornisa blindada", p + Vector3.up * 7.3f, new Vector3(14.5f, .55f, 12.5f), metal);
        // The module is 3 tall and centred at 9.1, spanning 7.6 to 10.6, just under the trim at
        // 10.65.
        Part("Modulo superior", p + new Vector3(2, 9.1f, 0), new Vector3(8, 3, 8), white);
        Part("Remate superior naranja", p + new Vector3(2, 10.65f, 0), new Vector3(8.15f, .16f, 8.15f), orange, false);
        Part("Canal de servicio azotea", p + new Vector3(2, 10.82f, 0), new Vector3(5.5f, .18f, 1.1f), metal, false);
        for (int side = -1; side <= 1; side += 2) {
            Part("Viga de esquina", p + new Vector3(side * 6.65f, 3.7f, 0), new Vector3(.35f, 6.2f, 12.2f), white, false);
            Part("Banda de identificacion", p + new Vector3(0, 1.3f, side * 6.17f), new Vector3(13.6f, .32f, .08f), orange, false);
            Part("Labio ventana", p + new Vector3(0, 4.83f, side * 6.3f), new Vector3(9.5f, .18f, .5f), white, false);
            for (int x = -5; x <= 5; x += 5) {
                Part("Placa de anclaje", p + new Vector3(x, 2.7f, side * 6.18f), new Vector3(.35f, .65f, .12f), metal, false);
                Part("Led de anclaje", p + new Vector3(x, 2.9f, side * 6.27f), new Vector3(.12f, .12f, .04f), light, false);
            }
        }
        for (int side = -1; side <= 1; side += 2) {
            for (int x = -5; x <= 5; x += 2) {
                // Six panels at x -5 to 5, each 1.94 wide, leave 0.06 gaps where the slots sit.
                Part("Panel de pared", p + new Vector3(x, 3.2f, side * 6.05f), new Vector3(1.94f, 3.0f, .1f), white);
                Part("Ranura pared", p + new Vector3(x, 3.2f, side * 6.12f), new Vector3(.026f, 3.0f, .018f), metal, false);
            }
            // Fachada de observación: permite ver el interior sin abrir huecos en los muros.
            var glass = Material(new Color(.18f, .32f, .40f, .28f), .15f, .95f);
            // At runtime _Mode only records the inspector choice; the blend factors, ZWrite off,
            // the keyword and queue 3000 are what make the Standard shader blend transparently.
            glass.SetFloat("_Mode", 3); glass.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            glass.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); glass.SetInt("_ZWrite", 0);
            glass.EnableKeyword("_ALPHABLEND_ON"); glass.renderQueue = 3000;
            Part("Cristal de observacion", p + new Vector3(0, 5.3f, side * 5.98f), new Vector3(13.4f, 1.2f, .06f), glass);
            // Five mullions and consoles at x -6, -3, 0, 3 and 6.
            for (int x = -6; x <= 6; x += 3) {
                Part("Montante de ventana", p + new Vector3(x, 5.3f, side * 6.06f), new Vector3(.12f, 1.25f, .2f), metal);
                Part("Consola interior", p + new Vector3(x, 4.8f, side * 4.6f), new Vector3(1.5f, .45f, .8f), metal, false);
                Part("Pantalla interior", p + new Vector3(x, 5.05f, side * 4.6f), new Vector3(.75f, .08f, .45f), light, false);
            }
            for (int h = -1; h <= 1; h += 2)
                Part("Marco horizontal de ventana", p + new Vector3(0, 5.3f + h * .61f, side * 6.06f), new Vector3(13.6f, .1f, .2f), metal);
        }
        // Puerta de hangar y marco.
        float doorX = p.x < 0 ? 7.1f : -7.1f;
        Part("Puerta hangar", p + new Vector3(doorX, 2.6f, 0), new Vector3(.2f, 4.4f, 4.4f), metal);
        // The multipliers push the frame, jambs and lights outward by 0.0355, 0.1065 and 0.3195
        // from the door at 7.1, so their faces do not coincide.
        Part("Marco puerta", p + new Vector3(doorX*1.005f, 5, 0), new Vector3(.24f, .3f, 4.8f), orange);
        for (int z = -1; z <= 1; z += 2) {
            Part("Jamba puerta", p + new Vector3(doorX*1.015f, 2.6f, z*2.45f), new Vector3(.38f, 4.9f, .35f), white, false);
            Part("Luz jamba", p + new Vector3(doorX*1.045f, 2.7f, z*2.45f), new Vector3(.06f, 3.5f, .08f), light, false);
        }
        for (int z = -4; z <= 4; z += 2) {
            Part("Rejilla ventilacion", p + new Vector3(doorX, 6.3f, z), new Vector3(.15f, .5f, 1.4f), metal);
        }
        // The tube is 2.4 tall and centred at 8.7, spanning 7.5 to 9.9.
        Cylinder("Tubo azotea", p+new Vector3(-4, 8.7f, -2), new Vector3(.7f, 1.2f, .7f), metal);
        Cylinder("Tubo azotea", p+new Vector3(-2, 9.1f, -2), new Vector3(.7f, 1.6f, .7f), metal);
    }

    /// <summary>
    /// The cover needs a Renderer, because GetComponent returning null here would throw.
    /// </summary>
    public static void DecorateCover(GameObject cover)
    {
        if (coverPaint == null) {
            coverPaint = Material(new Color(.83f, .87f, .90f), .25f, .40f); ApplyCoating(coverPaint);
            coverOrange = Material(new Color(1f, .29f, .045f), .20f, .4f);
        }
        cover.GetComponent<Renderer>().sharedMaterial = coverPaint;
        for (int side = -1; side <= 1; side += 2) {
            var strip = GameObject.CreatePrimitive(PrimitiveType.Cube);
            strip.name = "Franja naranja de cobertura";
            strip.transform.SetParent(cover.transform, false);
            // Strips are placed in the cover's local space, so they follow its scale; z ±0.505
            // sits just outside the ±0.5 faces of a unit-sized mesh.
            strip.transform.localPosition = new Vector3(0, .12f, side * .505f);
            strip.transform.localScale = new Vector3(.96f, .15f, .012f);
            var c = strip.GetComponent<Collider>(); c.enabled = false; Object.Destroy(c);
            strip.GetComponent<Renderer>().sharedMaterial = coverOrange;
        }
    }

    static void ApplyCoating(Material m)
    {
        if (coating == null) {
            // A 256 × 256 RGB texture with mipmaps, built once and shared.
            coating = new Texture2D(256, 256, TextureFormat.RGB24, true);
            var pixels = new Color[256*256];
            for (int y=0;y<256;y++) for(int x=0;x<256;x++) {
                // Values stay between 0.992 and 1.0, so multiplying by the material colour adds
                // only a faint mottling.
                float n = .992f + Mathf.PerlinNoise(x*.05f,y*.05f)*.008f;
                pixels[y*256+x] = new Color(n,n,n);
            }
            // Apply uploads the pixels and regenerates the mipmaps.
            coating.SetPixels(pixels); coating.Apply();
            coating.wrapMode = TextureWrapMode.Repeat; coating.anisoLevel = 4;
        }
        m.mainTexture = coating;
        // The texture tiles twice across each UV range.
        m.mainTextureScale = Vector2.one * 2f;
    }

    static void Rock(Vector3 p, Vector3 scale, Material mat, bool solid = true)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere); go.name = "Roca mineral";
        go.transform.position = p; go.transform.localScale = scale;
        var mf = go.GetComponent<MeshFilter>();
        // Working on a copy leaves the shared built-in sphere mesh untouched.
        var mesh = Object.Instantiate(mf.sharedMesh);
        var v = mesh.vertices;
        // Irregularidad estable (mismo espécimen cada sesión).
        for (int i = 0; i < v.Length; i++) { var vv = v[i]; float n = Mathf.PerlinNoise(vv.x*7+31, vv.y*8+vv.z*4+12); v[i] = vv * (0.8f + n * 0.4f); }
        mesh.vertices = v; mesh.RecalculateNormals(); mf.sharedMesh = mesh;
        go.GetComponent<Renderer>().sharedMaterial = mat;
        // The remaining SphereCollider stays an undeformed sphere, scaled by the transform.
        if (!solid) { var c = go.GetComponent<Collider>(); c.enabled = false; Object.Destroy(c); }
    }
}
