/*
 * Builds decorative facade geometry (bevelled panel meshes, primitive cubes, 3D text and spot
 * lights) along one or more wall edges of a DesertBuilding's Outline. Each static Create method
 * adds a new child GameObject carrying this component and immediately calls one builder: a single
 * laboratory wall, every long side of a station, a cargo dock span, or two dock spans forming an
 * L. Every builder first sets the origin/tangent/normal wall frame and then places all pieces
 * through At, so the frame must be set before any Panel, Box or Text call. Materials and meshes
 * created here are recorded for destruction in OnDestroy, and Start later rescales every TextMesh
 * child to a target width.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class DesertFacadeDetails : MonoBehaviour
{
    /// <summary>
    /// Wall frame shared by At, Box, Panel and Text. Builders overwrite it per edge, so any piece
    /// placed after a rewrite uses the new edge.
    /// </summary>
    private Vector3 origin;
    private Vector3 tangent;
    private Vector3 normal;
    /// <summary>
    /// Set to the span endpoints at the start of BuildCargoSpan; in the L dock each span component
    /// holds its own pair.
    /// </summary>
    public Vector2 CargoFirst { get; private set; }
    public Vector2 CargoLast { get; private set; }
    // Recursos creados en tiempo de ejecucion. Se registran para
    // destruirlos en OnDestroy y evitar recursos fugados.
    private readonly List<Object> owned = new List<Object>();
    /// <summary>
    /// Target widths for TextMeshes given a positive fitWidth; Start reads this to pick a scale,
    /// and texts missing from it fall back to hard-coded widths.
    /// </summary>
    private readonly Dictionary<TextMesh, float> textWidths = new Dictionary<TextMesh, float>();

    /// <summary>
    /// Registers a created Unity object for OnDestroy and returns it, so creation and registration
    /// can be written as one expression.
    /// </summary>
    private T Own<T>(T item) where T : Object
    {
        owned.Add(item);
        return item;
    }

    /// <summary>
    /// Creates a new Standard-shader material on every call, using that shader's _Metallic and
    /// _Glossiness properties; materials are never shared between components.
    /// </summary>
    private Material Mat(string name, Color color, float metal = 0.15f, float gloss = 0.28f)
    {
        Material m = Own(new Material(Shader.Find("Standard")));
        m.name = name; m.color = color; m.SetFloat("_Metallic", metal); m.SetFloat("_Glossiness", gloss);
        return m;
    }

    /// <summary>
    /// Maps wall coordinates to the space of this object's transform: x metres along the edge, y
    /// metres up, depth metres out along the normal.
    /// </summary>
    private Vector3 At(float x, float y, float depth)
    {
        return origin + tangent * x + Vector3.up * y + normal * depth;
    }

    /// <summary>
    /// The new object is parented with worldPositionStays false, so it takes on the building's
    /// space before Build computes positions from Outline.
    /// </summary>
    public static void Create(DesertBuilding building)
    {
        GameObject go = new GameObject("Detalle de fachada - muestra laboratorio");
        go.transform.SetParent(building.transform, false);
        go.AddComponent<DesertFacadeDetails>().Build(building);
    }

    /// <summary>
    /// Places a unit cube centred at At(x, y, depth); after the rotation below, size.z is the
    /// thickness measured along the wall normal.
    /// </summary>
    private void Box(string name, float x, float y, float depth, Vector3 size, Material mat)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(transform, false);
        go.transform.localPosition = At(x, y, depth);
        // Points the cube's local z axis out of the wall, so its scale axes line up with
        // along-wall, up and outward.
        go.transform.localRotation = Quaternion.LookRotation(normal);
        go.transform.localScale = size;
        go.GetComponent<Renderer>().sharedMaterial = mat;
        // The primitive's collider is removed at once, so the detail pieces add no collision.
        DestroyImmediate(go.GetComponent<Collider>());
    }

    /// <summary>
    /// Builds an octagonal slab whose four corners are cut by a fixed 0.14 m, whatever the size.
    /// Vertex positions come from At, so the mesh is baked in the parent's wall frame and its
    /// GameObject keeps the default local position.
    /// </summary>
    private void Panel(string name, float x, float y, float width, float height, float depth, Material mat)
    {
        float bevel = 0.14f;
        Vector2[] p =
        {
            new Vector2(-width / 2f + bevel, -height / 2f), new Vector2(width / 2f - bevel, -height / 2f),
            new Vector2(width / 2f, -height / 2f + bevel), new Vector2(width / 2f, height / 2f - bevel),
            new Vector2(width / 2f - bevel, height / 2f), new Vector2(-width / 2f + bevel, height / 2f),
            new Vector2(-width / 2f, height / 2f - bevel), new Vector2(-width / 2f, -height / 2f + bevel)
        };
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        // Each triangle gets three vertices of its own, so RecalculateNormals gives flat faces
        // with hard edges at the bevels.
        System.Action<Vector3, Vector3, Vector3> Tri = (a, b, c) =>
        {
            int index = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c);
            triangles.Add(index); triangles.Add(index + 1); triangles.Add(index + 2);
        };
        // The front face sits 0.09 m in front of depth and is drawn as a fan of eight triangles
        // around this centre point.
        Vector3 centre = At(x, y, depth + 0.09f);
        for (int i = 0; i < 8; i++)
        {
            Vector2 p0 = p[i];
            Vector2 p1 = p[(i + 1) % 8];
            Vector3 a = At(x + p0.x, y + p0.y, depth + 0.09f);
            Vector3 b = At(x + p1.x, y + p1.y, depth + 0.09f);
            // Order centre, b, a sets which side of the fan triangle is front-facing; swapping it
            // would turn the face away from the viewer.
            Tri(centre, b, a);
            // The back ring is scaled out by 1.2% and set 0.035 m behind depth, so the side strip
            // flares slightly toward the wall.
            Vector3 s0 = At(x + p0.x * 1.012f, y + p0.y * 1.012f, depth - 0.035f);
            Vector3 s1 = At(x + p1.x * 1.012f, y + p1.y * 1.012f, depth - 0.035f);
            Tri(a, b, s1);
            Tri(a, s1, s0);
        }
        // Meshes are registered through Own as well, so OnDestroy frees them with the materials.
        Mesh mesh = Own(new Mesh { name = name });
        mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    /// <summary>
    /// Creates a centred TextMesh at the wall point. Its final size comes from Start, which
    /// rescales it to fitWidth or a fallback width whatever characterSize is set to.
    /// </summary>
    private void Text(string text, float x, float y, float size, Color color, float depth = 0.27f,
                      float fitWidth = 0f)
    {
        GameObject go = new GameObject(text);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = At(x, y, depth);
        // Forward points into the wall (-normal), the opposite of Box, so the text faces a viewer
        // on the normal side.
        go.transform.localRotation = Quaternion.LookRotation(-normal);
        TextMesh tm = go.AddComponent<TextMesh>();
        tm.text = text;
        tm.fontSize = 96;
        tm.characterSize = size;
        tm.anchor = TextAnchor.MiddleCenter;
        tm.color = color;
        // Only a positive fitWidth is recorded; zero leaves the width choice to the name-based
        // fallbacks in Start.
        if (fitWidth > 0f) textWidths[tm] = fitWidth;
        Renderer renderer = go.GetComponent<Renderer>();
        // Looks for the shader in Resources first, then by shader name; when neither is found or
        // the shader is unsupported, the TextMesh keeps its default font material.
        Shader textShader = Resources.Load<Shader>("Shaders/FacadeText");
        if (textShader == null) textShader = Shader.Find("Lanratix/FacadeText");
        if (textShader != null && textShader.isSupported)
        {
            Material mat = Own(new Material(textShader));
            // Copies the font atlas texture from the renderer's current material so the
            // replacement shader draws the same glyphs.
            mat.mainTexture = renderer.sharedMaterial.mainTexture;
            renderer.sharedMaterial = mat;
        }
        else Debug.LogWarning("Fachada: se conserva el material de fuente integrado como respaldo.");
    }

    /// <summary>
    /// Decorates only the edge from Outline[1] to Outline[2], with every x given in metres measured
    /// from Outline[1].
    /// </summary>
    private void Build(DesertBuilding b)
    {
        Vector2 q0 = b.Outline[1];
        Vector2 q1 = b.Outline[2];
        origin = new Vector3(q0.x, 0f, q0.y);
        tangent = new Vector3(q1.x - q0.x, 0, q1.y - q0.y).normalized;
        // The normal is the tangent turned 90 degrees in the ground plane: a tangent of (1,0,0)
        // gives a normal of (0,0,-1).
        normal = new Vector3(tangent.z, 0f, -tangent.x);
        Material white = Mat("Panel blanco satinado", new Color(0.94f, 0.96f, 0.97f), 0.15f, 0.28f);
        Material seam = Mat("Junta suave gris de panel", new Color(0.43f, 0.48f, 0.51f), 0.25f, 0.18f);
        Material hole = Mat("Interior de ventilacion", new Color(0.09f, 0.13f, 0.15f), 0.30f, 0.20f);
        Material satin = Mat("Aletas de ventilacion", new Color(0.63f, 0.70f, 0.73f), 0.55f, 0.34f);
        Material orange = Mat("Identificacion naranja", new Color(0.95f, 0.24f, 0.045f), 0.10f, 0.25f);
        Material lamp = Mat("Luz de servicio celeste", new Color(0.63f, 0.89f, 1f), 0f, 0.30f);
        // The Standard shader uses _EmissionColor only with the _EMISSION keyword on; the 1.5
        // factor lifts the colour above 1 so the lamp glows.
        lamp.EnableKeyword("_EMISSION"); lamp.SetColor("_EmissionColor", new Color(0.45f, 0.80f, 1f) * 1.5f);
        // West facade repeats its real reference: white planks and low-profile
        // ventilation grilles, with one small service light below each grille.
        foreach (float x in new[] { 3.1f, 7.3f, 23.5f, 28f })
        {
            // The grey seam panel is 0.12 m wider and taller and set further back than the white
            // panel, so a thin grey rim shows around it.
            Panel("Junta de panel biselado", x, 3.6f, 3.84f, 4.48f, 0.035f, seam);
            Panel("Panel blanco con esquinas biseladas", x, 3.6f, 3.72f, 4.36f, 0.07f, white);
            // Four fixings per panel at ±1.55 and ±1.89, just inside the white panel's half-size
            // of 1.86 by 2.18.
            foreach (float dx in new[] { -1.55f, 1.55f })
                foreach (float dy in new[] { -1.89f, 1.89f })
                    Box("Fijacion de panel", x + dx, 3.6f + dy, 0.185f, new Vector3(0.075f,0.075f,0.025f), satin);
        }
        // Vertical seams and upper mounting notches make the elevation read
        // like prefabricated joined planks rather than frames and beams.
        for (float x = 2.6f; x < 30f; x += 4.5f)
        {
            // The loop runs for x = 2.6, 7.1, 11.6, 16.1, 20.6, 25.1 and 29.6, giving seven seam
            // and notch pairs.
            Box("Junta vertical superior", x, 9.10f, 0.022f, new Vector3(0.035f,1.8f,0.035f), seam);
            Box("Union superior de placa", x, 9.95f, 0.050f, new Vector3(0.16f,0.09f,0.04f), satin);
        }
        foreach (float x in new[] { 5.2f, 26f })
        {
            Panel("Marco biselado de rejilla", x, 4.9f, 2.2f, 1.62f, 0.19f, satin);
            Box("Hueco oscuro de ventilacion", x, 4.9f, 0.30f, new Vector3(1.86f,1.27f,0.055f), hole);
            // Seven slats from 4.36 to 5.44 m high, inside the dark recess that spans 4.9 ± 0.635
            // m.
            for (int i = 0; i < 7; i++)
                Box("Lama horizontal de rejilla", x, 4.36f + i*0.18f, 0.37f, new Vector3(1.82f,0.085f,0.12f), satin);
            Panel("Soporte de luz de servicio", x, 6.35f, 1.1f, 0.40f, 0.05f, hole);
            Box("Luz pequena de fachada", x, 6.35f, 0.19f, new Vector3(0.78f,0.12f,0.055f), lamp);
        }
        // The plate spans x 23.7 to 28.3, so the orange accent at 23.93 sits just inside its left
        // edge.
        Panel("Placa de identificacion del modulo", 26f, 7.9f, 4.6f, 1.42f, 0.05f, white);
        Box("Acento naranja de identificacion", 23.93f, 7.9f, 0.19f, new Vector3(0.18f,1.02f,0.04f), orange);
        // Both labels get a fixed width in Start (2.9 for this one, 3.3 for the next), since no
        // fitWidth is passed.
        Text("LAB 01", 26f, 8.08f, 0.55f, hole.color);
        Text("RESEARCH UNIT", 26f, 7.52f, 0.18f, hole.color);
        Panel("Registro de mantenimiento", 4.5f, 2.25f, 1.5f, 1.25f, 0.2f, white);
        Box("Tirador de registro", 5f, 2.25f, 0.34f, new Vector3(0.08f,0.32f,0.06f), satin);
    }

    public static void CreateStation(DesertBuilding building, int number)
    {
        GameObject go = new GameObject("Detalles de estacion - modulo " + number.ToString("00"));
        go.transform.SetParent(building.transform, false);
        go.AddComponent<DesertFacadeDetails>().BuildStation(building, number);
    }

    /// <summary>
    /// Rewrites the wall frame once per Outline side and places all of that side's pieces before
    /// moving on; the last side closes back to Outline[0].
    /// </summary>
    private void BuildStation(DesertBuilding b, int number)
    {
        Material white = Mat("Placa blanca de estacion", new Color(0.96f,0.97f,0.98f), 0.15f, 0.28f);
        Material grout = Mat("Junta de panel gris", new Color(0.43f,0.48f,0.51f), 0.15f, 0.28f);
        Material inner = Mat("Interior de ventilacion", new Color(0.09f,0.13f,0.15f), 0.30f, 0.20f);
        Material steel = Mat("Acero de servicio", new Color(0.63f,0.70f,0.73f), 0.55f, 0.34f);
        Material orange = Mat("Acento naranja de servicio", new Color(0.95f,0.24f,0.045f), 0.15f, 0.28f);
        Material lamp = Mat("Luminaria de servicio", new Color(0.63f,0.89f,1f), 0f, 0.30f);
        lamp.EnableKeyword("_EMISSION"); lamp.SetColor("_EmissionColor", new Color(0.45f,0.80f,1f) * 1.5f);

        // Every island station uses the same prefabricated panel grammar as
        // the laboratory elevation, without changing its footprint or motion.
        for (int side = 0; side < b.Outline.Length; side++)
        {
            Vector2 q0 = b.Outline[side];
            Vector2 q1 = b.Outline[(side + 1) % b.Outline.Length];
            float length = Vector2.Distance(q0, q1);
            // Sides shorter than 4 m get no details at all.
            if (length < 4f) continue;
            origin = new Vector3(q0.x, 0f, q0.y);
            tangent = new Vector3(q1.x - q0.x, 0f, q1.y - q0.y).normalized;
            normal = new Vector3(tangent.z, 0f, -tangent.x);

            // Panel count from the length after 0.6 m end margins, at least one. Example: length
            // 14 gives floor(12.8 / 4.3) = 2 repeats.
            int repeats = Mathf.Max(1, Mathf.FloorToInt((length - 1.2f) / 4.3f));
            // Continuing the example, spacing is 12.8 / 2 = 6.4, so panels centre at x = 2.2 and
            // 8.6.
            float spacing = (length - 1.2f) / repeats;
            for (int i = 0; i < repeats; i++)
            {
                float x = 0.6f + (i + 0.5f) * spacing;
                // Width is capped at 4.3 m; in the example min(6.24, 4.3) leaves gaps between wide
                // slots, while a 4.5 m side gets one panel 3.14 m wide.
                float width = Mathf.Min(spacing - 0.16f, 4.3f);
                Panel("Junta de placa biselada", x, 3.55f, width, 4.35f, 0.025f, grout);
                Panel("Placa blanca biselada", x, 3.55f, width - 0.10f, 4.25f, 0.06f, white);
                // Fixing heights 1.65 and 5.44 are absolute, unlike the dx offsets which follow
                // the panel width.
                foreach (float dx in new[] { -width * 0.41f, width * 0.41f })
                    foreach (float dy in new[] { 1.65f, 5.44f })
                        Box("Fijacion de placa", x + dx, dy, 0.18f, new Vector3(0.07f,0.07f,0.025f), steel);
                Box("Junta vertical superior", x, 8.5f, 0.03f, new Vector3(0.035f,2.4f,0.035f), grout);
            }

            // One coherent ventilation grille and supply light per edge.
            float g = length * 0.72f;
            // Grille, access door and conduit sit at fixed fractions of the side length (0.72,
            // 0.28, and 0.65 m before the end), so they move with the side.
            Panel("Marco de rejilla", g, 4.65f, 2.05f, 1.50f, 0.19f, steel);
            Box("Fondo de rejilla", g, 4.65f, 0.3f, new Vector3(1.78f,1.2f,0.055f), inner);
            for (int line = 0; line < 7; line++)
                Box("Lama de ventilacion", g, 4.14f + line * 0.17f, 0.36f, new Vector3(1.72f,0.075f,0.10f), steel);
            Panel("Soporte luminaria", g, 6.10f, 1.12f, 0.40f, 0.05f, inner);
            Box("Luz de servicio", g, 6.10f, 0.19f, new Vector3(0.78f,0.12f,0.055f), lamp);

            // One service access and one refined conduit per longer edge.
            float access = length * 0.28f;
            Panel("Marco naranja de acceso tecnico", access, 3.25f, 2.65f, 3.85f, 0.20f, orange);
            Panel("Hoja sellada de acceso tecnico", access, 3.25f, 2.38f, 3.56f, 0.31f, steel);
            Panel("Panel central de acceso", access, 3.25f, 2.05f, 3.20f, 0.41f, inner);
            Box("Junta central del acceso", access, 3.25f, 0.52f, new Vector3(0.035f,2.95f,0.035f), steel);
            Box("Tirador de servicio", access + 0.72f, 3.15f, 0.56f, new Vector3(0.10f,0.40f,0.08f), orange);
            Box("Luz sobre acceso", access, 5.45f, 0.22f, new Vector3(0.86f,0.10f,0.065f), lamp);
            // The conduit tracks the far end of the side, 0.65 m before the next corner.
            float conduitX = length - 0.65f;
            Box("Conducto vertical grafito", conduitX, 6.80f, 0.12f, new Vector3(0.24f,5.60f,0.20f), inner);
            Box("Conducto metalico", conduitX, 6.80f, 0.27f, new Vector3(0.12f,5.50f,0.14f), steel);
            foreach (float y in new[] { 4.5f, 6.9f, 9.2f })
                Box("Abrazadera del conducto", conduitX, y, 0.36f, new Vector3(0.32f,0.12f,0.08f), orange);

            // Central white module marking with the project's orange rule.
            Panel("Placa del modulo", length * 0.5f, 8.2f, 4.2f, 1.30f, 0.055f, white);
            // The accent sits 1.9 m left of the plate centre, just inside the 2.1 m half-width.
            Box("Acento de identificacion", length * 0.5f - 1.9f, 8.2f, 0.19f, new Vector3(0.14f,0.95f,0.04f), orange);
            // The number is always two digits, e.g. 7 becomes "MODULE 07"; with no fitWidth it is
            // scaled to 3.3 m in Start.
            Text("MODULE " + number.ToString("00"), length * 0.5f, 8.2f, 0.40f, inner.color);
        }
    }

    public static void CreateCargo(DesertBuilding building)
    {
        GameObject go = new GameObject("MARS CARGO - fachada completa marcas 195 y 196");
        go.transform.SetParent(building.transform, false);
        go.AddComponent<DesertFacadeDetails>().BuildCargo(building);
    }

    private void BuildCargo(DesertBuilding b)
    {
        // Mark 01 occupies the exposed far two-thirds of the original
        // northeast loading-dock side only; the north third keeps its old
        // facade. Use the source node projection itself: this centres the
        // marks precisely on the replaced wall and keeps the endpoints
        // equal to the inserted-node CargoFirst/CargoLast contract.
        Vector2 wallA = b.Outline[2];
        // The span runs along the Outline[2] to Outline[3] edge.
        Vector2 wallB = b.Outline[3];
        Vector2 edge = wallB - wallA;
        // Projects a point onto the edge and clamps t to [0, 1], so results stay on the segment.
        // Example: wallA (0,0), wallB (10,0) and mark (12,3) give t = 1.2, clamped to (10,0).
        System.Func<Vector2, Vector2> wallPoint = (mark) =>
        {
            float t = Mathf.Clamp01(Vector2.Dot(mark - wallA, edge) / edge.sqrMagnitude);
            return wallA + edge * t;
        };
        // The span's start and end are the projections of two fixed mark coordinates, so the span
        // direction runs from the first toward the second.
        BuildCargoSpan(wallPoint(new Vector2(98.1f, -80.9f)),
                       wallPoint(new Vector2(13.9f, -80.5f)));
    }

    public static void CreateCargoL(DesertBuilding building)
    {
        // Mark 02 is NS-B2 on the 90-degree profile of the same centreline:
        // its first span is collinear with NS-B1, then executes the hinge.
        Vector2 a = building.Outline[0], b = building.Outline[1], c = building.Outline[2];
        // Same clamped projection as in BuildCargo, taking the segment ends as parameters.
        System.Func<Vector2, Vector2, Vector2, Vector2> project = (mark, p, q) =>
        {
            float t = Mathf.Clamp01(Vector2.Dot(mark - p, q - p) / (q - p).sqrMagnitude);
            return p + (q - p) * t;
        };
        Vector2 start = project(new Vector2(-73.1f, -70.6f), a, b);
        Vector2 end = project(new Vector2(-99.8f, 3f), b, c);
        GameObject root = new GameObject("MARS CARGO - L completa marcas 195,196,197");
        root.transform.SetParent(building.transform, false);
        // The corner Outline[1] is shared, so the first span ends and the second begins exactly at
        // the hinge.
        Vector2[] pts = { start, b, end };
        for (int s = 0; s < 2; s++)
        {
            GameObject span = new GameObject("Muelle en L - tramo " + (s + 1));
            span.transform.SetParent(root.transform, false);
            // Each span gets its own component, wall frame, materials and CargoFirst/CargoLast;
            // the root holds only the grouping transform.
            span.AddComponent<DesertFacadeDetails>().BuildCargoSpan(pts[s], pts[s + 1], true);
        }
    }

    /// <summary>
    /// Lays a full dock facade between two ground points: panels, a central gate and sign, then
    /// vents, columns and lamps. Their positions switch between fractions of the length and fixed
    /// distances depending on whether the span is shorter than 50 m.
    /// </summary>
    private void BuildCargoSpan(Vector2 first, Vector2 last, bool cornerSection = false)
    {
        CargoFirst = first;
        CargoLast = last;
        float length = Vector2.Distance(first, last);
        // Short spans get a gate about a third of their own length.
        // Mark 01 keeps its full porton.
        bool shortSpan = length < 50f;
        // Example: a 40 m span gets a 12 m gate, 2.6 m vents and a 30 m fascia; a 20 m span gets a
        // 6 m gate and an 18 m fascia.
        float gateWidth = shortSpan ? length * 0.3f : 18f;
        // Subtracting 2 keeps the sign 1 m clear of each end of a short span.
        float fasciaWidth = Mathf.Min(30f, length - 2f);
        float ventWidth = shortSpan ? 2.6f : 5.6f;
        origin = new Vector3(first.x, 0f, first.y);
        tangent = new Vector3(last.x - first.x, 0, last.y - first.y).normalized;
        normal = new Vector3(tangent.z, 0f, -tangent.x);
        Material white = Mat("Placa blanca de carga", new Color(0.96f,0.97f,0.98f), 0.15f, 0.28f);
        Material grout = Mat("Junta industrial", new Color(0.39f,0.44f,0.47f), 0.15f, 0.28f);
        Material carbon = Mat("Grafito de muelle", new Color(0.08f,0.11f,0.14f), 0.35f, 0.25f);
        Material steel = Mat("Acero satinado de carga", new Color(0.55f,0.63f,0.67f), 0.55f, 0.32f);
        Material orange = Mat("Naranja de seguridad", new Color(0.98f,0.24f,0.035f), 0.15f, 0.28f);
        Material lamp = Mat("Luz blanca de muelle", new Color(1f,0.96f,0.88f), 0f, 0.20f);
        lamp.EnableKeyword("_EMISSION"); lamp.SetColor("_EmissionColor", new Color(1f,0.96f,0.88f) * 1.4f);

        // Panels are stretched to fill the span exactly: 40 m gives 8 panels of 5 m, 42 m gives 9
        // of about 4.67 m.
        int panels = Mathf.CeilToInt(length / 5f);
        float spacing = length / panels;
        for (int i = 0; i < panels; i++)
        {
            float x = (i + 0.5f) * spacing;
            Panel("Junta continua del muelle", x, 5.6f, spacing - 0.07f, 8.7f, 0.025f, grout);
            Panel("Placa blanca del muelle", x, 5.6f, spacing - 0.17f, 8.6f, 0.065f, white);
            foreach (float y in new[] { 1.6f, 5.8f, 9.5f })
                foreach (float dx in new[] { -spacing * 0.4f, spacing * 0.4f })
                    Box("Anclaje de panel industrial", x + dx, y, 0.19f,
                        new Vector3(0.09f,0.09f,0.035f), steel);
            Box("Riel inferior de carga", x, 1.45f, 0.24f,
                new Vector3(spacing - 0.07f,0.12f,0.16f), steel);
            // Skips the overhead channel on panels centred within 12 m of the middle, leaving that
            // stretch clear above the gate and sign.
            if (Mathf.Abs(x - length * 0.5f) > 12f)
            {
                Box("Canal de distribucion superior", x, 9.45f, 0.24f,
                    new Vector3(spacing - 0.05f,0.36f,0.26f), carbon);
                Box("Linea naranja del canal", x, 9.45f, 0.39f,
                    new Vector3(spacing - 0.05f,0.08f,0.04f), orange);
            }
        }

        // Porton principal: marco, lamas y postes regularmente separados.
        float middle = length * 0.5f;
        // Frame, orange frame and door step forward and shrink inward, each one visible as a rim
        // around the next.
        Panel("Marco estructural del porton", middle, 3.8f, gateWidth, 6.8f, 0.32f, carbon);
        Panel("Marco naranja del porton", middle, 3.8f, gateWidth - 0.6f, 6.4f, 0.43f, orange);
        Panel("Porton industrial cerrado", middle, 3.8f, gateWidth - 1.6f, 5.9f, 0.54f, steel);
        // Thirteen slats from 1.15 to 6.43 m high, within the door's 0.85 to 6.75 m extent.
        for (int i = 0; i < 13; i++)
            Box("Lama del porton de carga", middle, 1.15f + i * 0.44f, 0.67f,
                new Vector3(gateWidth - 2f,0.055f,0.09f), carbon);
        Box("Union central del porton", middle, 3.8f, 0.72f, new Vector3(0.10f,5.65f,0.12f), carbon);
        // Pillars sit 0.55 m inside each edge of the gate frame.
        foreach (float dx in new[] { -gateWidth * 0.5f + 0.55f, gateWidth * 0.5f - 0.55f })
        {
            Box("Pilar del acceso de carga", middle + dx, 3.8f, 0.78f,
                new Vector3(0.42f,6.5f,0.52f), carbon);
            for (int i = 0; i < 7; i++)
                Box("Banda de seguridad del pilar", middle + dx, 0.9f + i * 0.88f, 1.06f,
                    new Vector3(0.44f,0.22f,0.035f), orange);
            Box("Guia luminosa del acceso", middle + dx, 6.78f, 1.08f,
                new Vector3(0.25f,0.16f,0.05f), lamp);
        }
        // Corner sections move the sign and text further out from the wall.
        Panel("Letrero principal MARS CARGO", middle, 8.55f, fasciaWidth, 1.75f,
            cornerSection ? 0.7f : 0.45f, carbon);
        // The text is fitted in Start to 26/30 of the fascia width, e.g. 26 m on a 30 m fascia.
        Text("MARS CARGO · SECTOR 07", middle, 8.55f, 0.65f,
            white.color, cornerSection ? 0.9f : 0.65f, fasciaWidth * 26f / 30f);

        // Vent positions are measured from both ends, so they stay symmetric about the middle.
        float[] ventilation = shortSpan
            ? new[] { 4f, length - 4f }
            : new[] { 8f, 22f, length - 22f, length - 8f };
        foreach (float x in ventilation)
        {
            Panel("Marco de ventilacion de carga", x, 5.2f, ventWidth, 3f, 0.24f, steel);
            Box("Fondo rejilla industrial", x, 5.2f, 0.36f,
                new Vector3(ventWidth - 0.4f,2.6f,0.08f), carbon);
            for (int i = 0; i < 11; i++)
                Box("Aleta rejilla industrial", x, 4.05f + i * 0.23f, 0.46f,
                    new Vector3(ventWidth - 0.55f,0.10f,0.14f), steel);
            Panel("Registro inferior de servicio", x, 2.4f, 3.3f, 1.3f, 0.25f, carbon);
            Box("Identificacion naranja de registro", x, 2.4f, 0.39f,
                new Vector3(2.8f,0.10f,0.04f), orange);
        }
        // Short spans place the inner columns at fractions of the length; long spans use fixed
        // distances from each end.
        float[] columns = shortSpan
            ? new[] { 0.45f, length * 0.28f, length * 0.72f, length - 0.45f }
            : new[] { 0.45f, 15.2f, 29f, length - 29f, length - 15.2f, length - 0.45f };
        foreach (float x in columns)
        {
            Box("Montante tecnico", x, 5.6f, 0.26f, new Vector3(0.34f,8.7f,0.26f), carbon);
            Box("Conducto vertical de carga", x, 5.6f, 0.43f,
                new Vector3(0.16f,8.4f,0.15f), steel);
            foreach (float y in new[] { 2f, 5f, 8.5f })
                Box("Abrazadera naranja", x, y, 0.54f, new Vector3(0.40f,0.16f,0.10f), orange);
        }
        // A lamp always sits at the middle; the others are measured from both ends or taken as
        // fractions of the length.
        float[] lamps = shortSpan
            ? new[] { 3f, length * 0.24f, middle, length * 0.76f, length - 3f }
            : new[] { 3f, 18f, middle, length - 18f, length - 3f };
        foreach (float x in lamps)
        {
            Box("Soporte de luminaria del muelle", x, 10.05f, 0.26f,
                new Vector3(1.6f,0.42f,0.32f), carbon);
            Box("Difusor de luminaria", x, 9.94f, 0.45f,
                new Vector3(1.30f,0.16f,0.06f), lamp);
            // A shadowless local spot light lifts the dock wall below each lamp.
            GameObject cargoLightObject = new GameObject("Luz local del muelle");
            cargoLightObject.transform.SetParent(transform, false);
            cargoLightObject.transform.localPosition = At(x, 9.8f, 1.7f);
            // Both points are in the same local space, so the spot aims down at the wall, 5 m up
            // just in front of the lamp's x.
            cargoLightObject.transform.localRotation = Quaternion.LookRotation((At(x, 5f, 0.2f) - cargoLightObject.transform.localPosition).normalized);
            Light cargoLight = cargoLightObject.AddComponent<Light>();
            cargoLight.type = LightType.Spot;
            cargoLight.color = new Color(1f, 0.97f, 0.91f);
            cargoLight.intensity = 1.2f;
            cargoLight.range = 16f;
            cargoLight.spotAngle = 110f;
            cargoLight.innerSpotAngle = 75f;
            cargoLight.shadows = LightShadows.None;
        }
    }

    /// <summary>
    /// Runs after the builder, which is called straight after AddComponent. Scale = target width ÷
    /// measured width: a 13 m wide text fitted to 26 m gets scale 2.
    /// </summary>
    private void Start()
    {
        TextMesh[] texts = GetComponentsInChildren<TextMesh>();
        foreach (TextMesh text in texts)
        {
            float width = text.GetComponent<Renderer>().localBounds.size.x;
            // Targets, in order: the recorded fitWidth, 26 for texts starting with "MARS CARGO",
            // 2.9 for "LAB 01", and 3.3 otherwise. Texts measuring 0.001 or less keep their scale.
            if (width > 0.001f) text.transform.localScale = Vector3.one * ((textWidths.ContainsKey(text) ? textWidths[text] : (text.text.StartsWith("MARS CARGO") ? 26f : (text.text == "LAB 01" ? 2.9f : 3.3f))) / width);
        }
    }

    private void OnDestroy()
    {
        // Unity's null check skips objects already destroyed elsewhere; everything still alive
        // that Own recorded is destroyed.
        foreach (Object item in owned)
            if (item != null) Destroy(item);
    }
}
