/*
 * Builds a procedural station building at runtime from a 2D footprint, where each outline point's
 * x and y become world x and z and heights run along y. Create configures a new GameObject and
 * runs Build, which stacks a foundation, plinth, core and roof cap as prisms and lays banded wall
 * strips along every outline edge. It then adds, depending on the options, a mural, an entrance
 * with sign and logo, a roof unit and observation dishes. Every collider made here is added to the
 * terrain's Surfaces list, and every Material and Mesh goes through Own so that OnDestroy can
 * release it. Start later rescales the sign text once its renderer has bounds.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class DesertBuilding : MonoBehaviour
{
    /// <summary>
    /// Default footprint, used only when Create gets no outline. Outlines must wind
    /// counter-clockwise in x/y, because Triangulate only clips left turns and throws when it finds
    /// none. Strip and InsetOutline also rely on this winding to tell outward from inward.
    /// </summary>
    public Vector2[] Outline = new[]
    {
        new Vector2(18.2f, 15.3f),
        new Vector2(26.1f, 28.3f),
        new Vector2(-1.1f, 44.6f),
        new Vector2(-8.1f, 30.7f)
    };

    /// <summary>
    /// Set by Create before Build runs. RoofHeight below equals the default value and is used only
    /// for dish placement.
    /// </summary>
    public float BuildingHeight { get; private set; } = 11.15f;
    public const float FoundationBottom = -7f;
    public const float GroundFloor = 0f;
    public const float RoofHeight = 11.15f;
    /// <summary>
    /// Stays true only for the default outline, because Create clears it whenever a custom outline
    /// is supplied.
    /// </summary>
    bool hasEntrance = true;
    bool roofDishes = true;
    /// <summary>
    /// When set, this replaces whatever roof centre Build computes for the technical unit.
    /// </summary>
    Vector2? roofUnit;
    /// <summary>
    /// Must be assigned before Build, since Cube, Prism and the dish parts all add colliders to its
    /// Surfaces.
    /// </summary>
    DesertRelief relief;
    /// <summary>
    /// Collects the generated materials and meshes that OnDestroy destroys.
    /// </summary>
    readonly List<Object> owned = new List<Object>();

    public bool PurpleMoss { get; private set; }
    /// <summary>
    /// True when Create's baseElevation is below -0.1, so -0.05 counts as resting on the ground and
    /// -0.2 counts as buried. Buried buildings get no roof equipment.
    /// </summary>
    public bool IsBuried { get; private set; }
    /// <summary>
    /// Includes the baseElevation shift that Create applies to the root after building.
    /// </summary>
    public float WorldRoofHeight => transform.position.y + BuildingHeight;

    Material white;
    Material orange;
    Material dark;

    /// <summary>
    /// Registers the object for destruction in OnDestroy and returns it, so creation and ownership
    /// fit in one expression.
    /// </summary>
    T Own<T>(T item) where T : Object { owned.Add(item); return item; }

    /// <summary>
    /// Makes an owned Standard-shader material with the given colour and metallic and smoothness
    /// values.
    /// </summary>
    Material Surface(string label, Color color, float metal, float gloss)
    {
        var mat = Own(new Material(Shader.Find("Standard")));
        mat.name = label;
        mat.color = color;
        mat.SetFloat("_Metallic", metal);
        mat.SetFloat("_Glossiness", gloss);
        return mat;
    }

    /// <summary>
    /// Every option is applied to the component before Build, because Build reads them all, relief
    /// included, while it creates geometry.
    /// </summary>
    public static DesertBuilding Create(Transform parent, DesertRelief terrain,
        Vector2[] outline = null,
        string label = "Edificio 01 - tres pisos - marcas 168, 172, 173, 174",
        bool antennas = true, Vector2? roofUnitPosition = null, float height = 11.15f,
        bool purpleMoss = false, float baseElevation = 0f)
    {
        var go = new GameObject(label);
        go.transform.SetParent(parent, false);
        var building = go.AddComponent<DesertBuilding>();
        building.relief = terrain;
        building.roofDishes = antennas;
        building.roofUnit = roofUnitPosition;
        building.BuildingHeight = height;
        building.PurpleMoss = purpleMoss;
        building.IsBuried = baseElevation < -0.1f;
        if (outline != null)
        {
            // Copying the array keeps later changes to the caller's array from affecting this
            // building.
            building.Outline = (Vector2[])outline.Clone();
            building.hasEntrance = false;
        }
        // Geometry is built as if the base were at height 0. Moving the root afterwards carries
        // every child up or down by baseElevation.
        building.Build();
        go.transform.position += Vector3.up * baseElevation;
        return building;
    }

    void Build()
    {
        // These three shared materials must exist before any Prism, Strip or Cube call below uses
        // them.
        white = Surface("Blanco puro de estación", new Color(0.96f, 0.97f, 0.98f), 0.15f, 0.32f);
        orange = Surface("Naranja de canales empotrados", new Color(0.95f, 0.19f, 0.035f), 0.25f, 0.28f);
        dark = Surface("Estructura grafito", new Color(0.065f, 0.08f, 0.09f), 0.45f, 0.3f);

        // Foundation runs from FoundationBottom (-7) up to 0.05, just above ground level.
        Prism("Cimentación enterrada continua", Outline, FoundationBottom, 0.05f, white);
        Prism("Zócalo de estación", Outline, GroundFloor, 0.35f, dark);
        // Plain average of the vertices, not an area centroid. For the default outline this is
        // (35.1/4, 118.9/4) = (8.775, 29.725).
        var plateCenter = Vector2.zero;
        foreach (var point in Outline)
        {
            plateCenter += point;
        }
        plateCenter /= Outline.Length;
        // Core footprint pulled 0.55 inward, so the solid block sits behind the facade strips.
        var core = InsetOutline(Outline, 0.55f);
        Prism("Núcleo sólido del edificio", core, 0.3f, BuildingHeight - 0.2f, dark);

        // Each edge from Outline[i] to the next vertex, wrapping back to vertex 0, gets the same
        // band stack.
        for (int i = 0; i < Outline.Length; i++)
        {
            var a = Outline[i];
            var b = Outline[(i + 1) % Outline.Length];
            // Strip arguments are bottom, height, depth and outward offset. With height 11.15, the
            // bands are: white panel 0.35–0.75, recessed channel 0.75–1.19, orange 0.83–1.10,
            // blank wall 1.19–10.35, then the upper channel, upper orange and crown panel up to
            // 11.15.
            Strip("Panel blanco bajo", a, b, 0.35f, 0.4f, 0.32f, 0f, white);
            Strip("Canal inferior", a, b, 0.75f, 0.44f, 0.12f, -0.07f, dark);
            Strip("Franja naranja inferior", a, b, 0.83f, 0.27f, 0.08f, -0.035f, orange);
            Strip("Muro blanco sin ventanas", a, b, 1.19f, BuildingHeight - 1.99f, 0.32f, 0f, white);
            Strip("Canal superior", a, b, BuildingHeight - 0.8f, 0.44f, 0.12f, -0.07f, dark);
            Strip("Franja naranja superior", a, b, BuildingHeight - 0.72f, 0.27f, 0.08f, -0.035f, orange);
            Strip("Panel blanco de coronación", a, b, BuildingHeight - 0.36f, 0.36f, 0.32f, 0f,
                white);
            // Without the moss, a parapet 0.55 high stands on the roof edge.
            if (!PurpleMoss)
            {
                Strip("Peto de azotea", a, b, BuildingHeight, 0.55f, 0.28f, 0f, white);
            }
            // A thin rib starts 0.12 along the edge from vertex a and runs 0.35 further, covering
            // the corner joint.
            var along = (b - a).normalized;
            var corner = a + along * 0.12f;
            Strip("Costilla de esquina", corner, corner + along * 0.35f, 0.35f,
                BuildingHeight - 0.35f, 0.45f, 0f, white);
            // Marcas sutiles de vaciado del zócalo enterrado.
            for (float h = FoundationBottom + 2f; h < GroundFloor; h += 1.5f)
            {
                // With h starting at -5 and stepping by 1.5 while below 0, this places four joints
                // at -5, -3.5, -2 and -0.5.
                Strip("Junta de cimentación", a, b, h, 0.035f, 0.02f, 0.012f, dark);
            }
        }

        // The mural uses edge 1→2, so it is added only for six-vertex outlines that also have
        // dishes enabled.
        if (Outline.Length == 6 && roofDishes)
        {
            BuildBeachMural();
        }

        // Entrance and facade details go only on the default-outline building.
        if (hasEntrance)
        {
            BuildEntrance();
            DesertFacadeDetails.Create(this);
        }
        // Roof slab from BuildingHeight-0.2 up to BuildingHeight, sealing the top of the core.
        Prism("Cubierta de planta irregular", Outline, BuildingHeight - 0.2f, BuildingHeight, white);
        if (PurpleMoss)
        {
            DesertPurpleMoss.Create(this);
        }
        else
        {
            // A buried building returns here, so it gets no roof unit, vents or dishes.
            if (IsBuried)
            {
                return;
            }
            var roofCenter = plateCenter;
            // For six-vertex outlines without dishes whose first vertex has negative y, the unit
            // sits at the average of vertices 1 to 4.
            if (Outline.Length == 6 && !roofDishes && Outline[0].y < 0f)
            {
                roofCenter = (Outline[1] + Outline[2] + Outline[3] + Outline[4]) * 0.25f;
            }
            else if (Outline.Length == 6 && !roofDishes)
            {
                // Centro del mayor triángulo de la cubierta.
                float bestArea = 0f;
                // Otherwise, for a six-vertex outline without dishes, the unit goes at the
                // centroid of the largest ear triangle. Cross gives twice each triangle's area,
                // which is enough for comparing sizes.
                foreach (var tri in Triangulate(Outline))
                {
                    var p = Outline[tri[0]]; var q = Outline[tri[1]]; var r = Outline[tri[2]];
                    float area = Mathf.Abs(Cross(q - p, r - p));
                    if (area > bestArea) { bestArea = area; roofCenter = (p + q + r) / 3f; }
                }
            }
            // An explicit roofUnitPosition from Create overrides both computed centres.
            if (roofUnit.HasValue) roofCenter = roofUnit.Value;
            Cube("Unidad técnica", new Vector3(roofCenter.x, 11.799999f, roofCenter.y),
                new Vector3(3f, 1.3f, 2f), white, Quaternion.identity);
            // Six vent slats at 0.45 spacing, from x-1.15 to x+1.10, placed 1.02 in front of the
            // unit along -z.
            for (int i = 0; i < 6; i++)
            {
                Cube("Rejilla técnica", new Vector3(
                    roofCenter.x - 1.15f + i * 0.45f, 11.799999f, roofCenter.y - 1.02f),
                    new Vector3(0.18f, 0.8f, 0.04f), dark, Quaternion.identity);
            }
            // Dishes appear only on custom-outline buildings created with antennas enabled.
            if (!hasEntrance && roofDishes)
            {
                BuildDish(new Vector3(88, RoofHeight, 35.5f), 45f, "Antena noreste");
                BuildDish(new Vector3(73, RoofHeight, 22f), 225f, "Antena suroeste");
            }
        }
    }

    /// <summary>
    /// Adds the textured mural quad to edge 1→2 of the outline, which Build guarantees has six
    /// vertices.
    /// </summary>
    void BuildBeachMural()
    {
        // Lleva la escena a la franja blanca entre naranjas de la fachada larga
        // interior. Dos desplazamientos mínimos evitan z-fighting con paneles.
        var a = Outline[1]; var b = Outline[2];
        var along = new Vector3(b.x - a.x, 0, b.y - a.y).normalized;
        // Right-hand normal of the edge, which faces outward for a counter-clockwise outline.
        var outward = new Vector3(along.z, 0, -along.x);
        var page = Resources.Load<Texture2D>("Murals/AngeloBeachWhite");
        // Throwing here stops Build partway, so Create fails and no entrance or roof is built.
        if (page == null)
        {
            throw new System.InvalidOperationException("Falta el mural Angelo Beach");
        }
        // Sin cutoff alfa: material opaco.
        var paint = Surface("Mural Angelo Beach - fondo blanco opaco", Color.white, 0f, 0.08f);
        paint.mainTexture = page;
        // Standard shader mode 0 is opaque. The keyword and ZWrite settings below match that mode.
        paint.SetFloat("_Mode", 0f);
        paint.DisableKeyword("_ALPHATEST_ON");
        paint.DisableKeyword("_ALPHABLEND_ON");
        paint.SetInt("_ZWrite", 1);
        // Drawing one step after regular geometry keeps the mural on top of the coplanar wall
        // bands.
        paint.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry + 1;
        const float bottom = 1.2f;
        const float top = 10.34f;
        // The quad is trimmed 0.35 from each end of the edge and pushed 0.025 outward, away from
        // the white wall.
        var pa = new Vector3(a.x, 0, a.y) + along * 0.35f + outward * 0.025f;
        var pb = new Vector3(b.x, 0, b.y) - along * 0.35f + outward * 0.025f;
        var mesh = Own(new Mesh { name = "Mural entre franjas naranjas" });
        mesh.vertices = new[]
        {
            pa + Vector3.up * bottom, pb + Vector3.up * bottom,
            pb + Vector3.up * top, pa + Vector3.up * top
        };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        // Winding chosen so the recalculated normal faces outward, toward the viewer.
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        var go = new GameObject("Angelo Beach - palmera a color - marca 162");
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = paint;
    }

    /// <summary>
    /// Builds a base, pedestal and tilted parabolic dish at a world position. bearing is a yaw in
    /// degrees.
    /// </summary>
    void BuildDish(Vector3 position, float bearing, string label)
    {
        // Sizes are multiplied by 4 to match the antenna's local scale of 4 set below.
        Cube("Base de observación", position + Vector3.up * 0.6f,
            new Vector3(1.15f, 0.3f, 1.15f) * 4f, white, Quaternion.identity);
        Cube("Pedestal de observación", position + Vector3.up * 3.4f,
            new Vector3(0.45f, 1.4f, 0.45f) * 4f, dark, Quaternion.identity);
        var antenna = new GameObject(label);
        antenna.transform.SetParent(transform, false);
        antenna.transform.position = position + Vector3.up * 6.8f;
        antenna.transform.localScale = Vector3.one * 4f;
        // Tilts the dish 55° about x first, then turns it to the bearing.
        antenna.transform.rotation = Quaternion.Euler(0, bearing, 0) * Quaternion.Euler(55, 0, 0);
        // One centre vertex plus 8 rings of 64, giving 513 vertices.
        var vertices = new Vector3[1 + 8 * 64];
        var triangles = new List<int>();
        vertices[0] = Vector3.zero;
        for (int ring = 1; ring <= 8; ring++)
        {
            for (int i = 0; i < 64; i++)
            {
                // Ring radius grows from 1.35/8 to 1.35, with height 0.23·r², so the outer rim
                // sits at about 0.419.
                float r = 1.35f * ring / 8f;
                float a = i * Mathf.PI * 2f / 64f;
                // Cóncavo continuo, como una antena parabólica receptora.
                vertices[1 + (ring - 1) * 64 + i] = new Vector3(
                    Mathf.Cos(a) * r, 0.23f * r * r, Mathf.Sin(a) * r);
            }
        }
        // Fan of 64 triangles from the centre to the first ring.
        for (int i = 0; i < 64; i++)
        {
            triangles.AddRange(new[] { 0, 1 + (i + 1) % 64, 1 + i });
        }
        // Each pair of neighbouring rings is joined by 64 quads, giving 7·64·2 = 896 triangles.
        for (int ring = 1; ring < 8; ring++)
        {
            for (int i = 0; i < 64; i++)
            {
                int a0 = 1 + (ring - 1) * 64 + i, a1 = 1 + (ring - 1) * 64 + (i + 1) % 64;
                int b0 = a0 + 64, b1 = a1 + 64;
                triangles.AddRange(new[] { a0, a1, b0, a1, b1, b0 });
            }
        }
        var d = Own(new Mesh { name = "Reflector parabólico cóncavo" });
        d.vertices = vertices;
        d.triangles = triangles.ToArray();
        d.RecalculateNormals();
        d.RecalculateBounds();
        var face = new GameObject("Plato reflector");
        face.transform.SetParent(antenna.transform, false);
        face.AddComponent<MeshFilter>().sharedMesh = d;
        face.AddComponent<MeshRenderer>().sharedMaterial = white;
        // A copy with every triangle's winding flipped forms the back side, so the dish renders
        // from both sides. It is shifted 0.035 down to avoid overlapping the front face.
        var back = Own(Object.Instantiate(d));
        var backTriangles = back.triangles;
        for (int i = 0; i < backTriangles.Length; i += 3)
        {
            (backTriangles[i], backTriangles[i + 1]) =
                (backTriangles[i + 1], backTriangles[i]);
        }
        back.triangles = backTriangles;
        back.RecalculateNormals();
        var backGo = new GameObject("Reverso del reflector");
        backGo.transform.SetParent(antenna.transform, false);
        backGo.transform.localPosition = Vector3.down * 0.035f;
        backGo.AddComponent<MeshFilter>().sharedMesh = back;
        backGo.AddComponent<MeshRenderer>().sharedMaterial = white;
        // Three struts at 120° from the rim to the receptor at local height 1.02.
        for (int i = 0; i < 3; i++)
        {
            float a = i * Mathf.PI * 2f / 3f;
            // Same radius and 0.23·r² curve as the outer ring, so each strut starts exactly on the
            // rim.
            var rim = new Vector3(Mathf.Cos(a) * 1.35f, 0.23f * 1.35f * 1.35f, Mathf.Sin(a) * 1.35f);
            DishRod(antenna.transform, rim, Vector3.up * 1.02f, 0.045f, dark);
        }
        var target = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        target.name = "Receptor de observación";
        target.transform.SetParent(antenna.transform, false);
        target.transform.localPosition = Vector3.up * 1.02f;
        target.transform.localScale = new Vector3(0.24f, 0.16f, 0.24f);
        target.GetComponent<Renderer>().sharedMaterial = orange;
        relief.Surfaces.Add(target.GetComponent<Collider>());
    }

    /// <summary>
    /// Stretches a cylinder between local points a and b. Unity's cylinder is 2 units tall, so half
    /// the distance becomes its y scale.
    /// </summary>
    void DishRod(Transform parent, Vector3 a, Vector3 b, float width, Material material)
    {
        var rod = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        rod.name = "Soporte de receptor";
        rod.transform.SetParent(parent, false);
        rod.transform.localPosition = (a + b) * 0.5f;
        rod.transform.localRotation = Quaternion.FromToRotation(
            Vector3.up, (b - a).normalized);
        rod.transform.localScale = new Vector3(width, (b - a).magnitude * 0.5f, width);
        rod.GetComponent<Renderer>().sharedMaterial = material;
        relief.Surfaces.Add(rod.GetComponent<Collider>());
    }

    /// <summary>
    /// Places the entrance on the outline edge closest to a fixed target point, centred on the
    /// nearest point of that edge.
    /// </summary>
    void BuildEntrance()
    {
        var target = new Vector2(15.2f, 37.7f);
        var first = Outline[0]; var second = Outline[1]; var closest = first;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < Outline.Length; i++)
        {
            var a = Outline[i]; var b = Outline[(i + 1) % Outline.Length];
            var segment = b - a;
            // Projects the target onto the segment, with t clamped to [0,1] so the result stays
            // between the endpoints.
            float t = Mathf.Clamp01(Vector2.Dot(target - a, segment) / segment.sqrMagnitude);
            var point = a + segment * t;
            float distance = Vector2.Distance(target, point);
            if (distance < bestDistance) { bestDistance = distance; first = a; second = b; closest = point; }
        }
        var alongFull = new Vector3(second.x - first.x, 0, second.y - first.y);
        var along = alongFull.normalized;
        // Outward normal of the chosen edge, the same as in Strip.
        var outward = new Vector3(along.z, 0, -along.x);
        var origin = new Vector3(closest.x, 0, closest.y);
        var root = new GameObject("Entrada principal - marca 161");
        root.transform.SetParent(transform, false);
        root.transform.position = origin;
        var glass = Surface("Vidrio ahumado de puerta", new Color(0.035f, 0.12f, 0.16f), 0.55f, 0.78f);
        var light = Surface("Luz blanca de acceso", new Color(0.8f, 0.95f, 1f), 0f, 0.3f);
        light.EnableKeyword("_EMISSION");
        light.SetColor("_EmissionColor", new Color(0.8f, 0.95f, 1f) * 1.4f);
        // localX runs along the edge from the door centre, y is height, and depth is the offset
        // outward from the wall.
        void Part(string label, float localX, float y, float depth, Vector3 size, Material material)
        {
            Cube(label, origin + along * localX + Vector3.up * y + outward * depth,
                size, material, Quaternion.LookRotation(outward));
        }
        // Door layout: a 7×5 frame, two 2.98-wide glass leaves at ±1.52, jambs at ±3.35, then a
        // light strip and canopy above.
        Part("Marco ancho de acceso", 0, 2.5f, 0.16f, new Vector3(7f, 5f, 0.3f), dark);
        Part("Hoja izquierda de acceso", -1.52f, 2.35f, 0.34f, new Vector3(2.98f, 4.25f, 0.08f), glass);
        Part("Hoja derecha de acceso", 1.52f, 2.35f, 0.34f, new Vector3(2.98f, 4.25f, 0.08f), glass);
        Part("Junta central de puerta", 0, 2.35f, 0.41f, new Vector3(0.075f, 4.25f, 0.06f), white);
        foreach (float x in new[] { -3.35f, 3.35f })
        {
            Part("Jamba blanca de entrada", x, 2.5f, 0.3f, new Vector3(0.3f, 5f, 0.44f), white);
        }
        foreach (float x in new[] { -0.2f, 0.2f })
        {
            Part("Tirador de puerta", x, 1.9f, 0.49f, new Vector3(0.055f, 0.8f, 0.1f), white);
        }
        Part("Luz sobre puerta", 0, 4.8f, 0.35f, new Vector3(6.3f, 0.08f, 0.08f), light);
        Part("Marquesina blanca de oficina", 0, 5.2f, 0.75f, new Vector3(7.7f, 0.28f, 1.8f), white);

        // The sign starts 3.9 units left of the door centre at height 7.6. With the MiddleLeft
        // anchor, the text extends from that point.
        var text = new GameObject("MARS LABORATORY");
        text.transform.SetParent(transform, false);
        text.transform.position = origin - along * 3.9f + Vector3.up * 7.6f + outward * 0.045f;
        // Facing into the wall makes the TextMesh read correctly from outside.
        text.transform.rotation = Quaternion.LookRotation(-outward, Vector3.up);
        var mesh = text.AddComponent<TextMesh>();
        mesh.text = "MARS LABORATORY";
        mesh.fontSize = 128;
        mesh.characterSize = 0.76f;
        mesh.anchor = TextAnchor.MiddleLeft;
        mesh.color = dark.color;
        // Logo sits 5 units from the door centre, just to the left of where the sign text starts.
        var logo = new GameObject("Silueta de mech - logotipo");
        logo.transform.SetParent(transform, false);
        logo.transform.position = origin - along * 5f + Vector3.up * 7.6f + outward * 0.05f;
        // Silueta plana de un mech: cabeza, torso, brazos y piernas.
        foreach (var part in new[] {
            new[] { new Vector2(-0.18f, 0.70f), new Vector2(0.18f, 0.70f),
                new Vector2(0.22f, 0.39f), new Vector2(-0.22f, 0.39f) },
            new[] { new Vector2(-0.42f, 0.35f), new Vector2(0.42f, 0.35f),
                new Vector2(0.30f, -0.17f), new Vector2(-0.30f, -0.17f) },
            new[] { new Vector2(-0.70f, 0.32f), new Vector2(-0.46f, 0.35f),
                new Vector2(-0.40f, -0.12f), new Vector2(-0.66f, -0.23f) },
            new[] { new Vector2(0.46f, 0.35f), new Vector2(0.70f, 0.32f),
                new Vector2(0.66f, -0.23f), new Vector2(0.40f, -0.12f) },
            new[] { new Vector2(-0.30f, -0.23f), new Vector2(-0.04f, -0.23f),
                new Vector2(-0.14f, -0.72f), new Vector2(-0.48f, -0.72f) },
            new[] { new Vector2(0.04f, -0.23f), new Vector2(0.30f, -0.23f),
                new Vector2(0.48f, -0.72f), new Vector2(0.14f, -0.72f) }
        })
        {
            // Each quad is laid in the plane spanned by the wall direction and up, so it lies flat
            // on the facade.
            var vertices = new Vector3[part.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = along * part[i].x + Vector3.up * part[i].y;
            }
            var profile = Own(new Mesh { name = "Pieza de silueta mech" });
            profile.vertices = vertices;
            // Splits each four-point quad into two triangles across its 0–2 diagonal.
            profile.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            profile.RecalculateNormals();
            profile.RecalculateBounds();
            var piece = new GameObject("Emblema de mech");
            piece.transform.SetParent(logo.transform, false);
            piece.AddComponent<MeshFilter>().sharedMesh = profile;
            piece.AddComponent<MeshRenderer>().sharedMaterial = dark;
        }
    }

    /// <summary>
    /// Runs after Build, once the TextMesh has bounds, and scales the sign to 8.5 units wide. For
    /// example, a measured width of 17 gives a scale of 0.5.
    /// </summary>
    void Start()
    {
        var word = transform.Find("MARS LABORATORY");
        if (word == null)
        {
            return;
        }
        float width = word.GetComponent<Renderer>().localBounds.size.x;
        // Skips scaling when the text has no measurable width, which avoids dividing by almost
        // zero.
        if (width > 0.01f)
        {
            word.localScale = Vector3.one * (8.5f / width);
        }
    }

    /// <summary>
    /// Box along edge a→b. bottom and height are vertical, depth is thickness, and outward moves
    /// the outer face away from the edge line.
    /// </summary>
    void Strip(string label, Vector2 a, Vector2 b, float bottom, float height, float depth, float outward, Material material)
    {
        var along = b - a;
        var normal = new Vector3(along.y, 0, -along.x).normalized;
        var center = (a + b) * 0.5f;
        // Centring at outward - depth/2 puts the outer face exactly at outward. With depth 0.32
        // and outward 0, the box spans 0.32 inside the edge. With depth 0.12 and outward -0.07, it
        // spans -0.19 to -0.07, a recessed channel.
        Cube(label, new Vector3(center.x, bottom + height * 0.5f, center.y) + normal * (outward - depth * 0.5f),
            new Vector3(along.magnitude, height, depth), material,
            Quaternion.LookRotation(normal));
    }

    /// <summary>
    /// The position is in world space because SetPositionAndRotation is used. The collider from
    /// CreatePrimitive is added to the terrain's Surfaces.
    /// </summary>
    void Cube(string label, Vector3 position, Vector3 scale, Material material, Quaternion rotation)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = label;
        go.transform.SetParent(transform, false);
        go.transform.SetPositionAndRotation(position, rotation);
        go.transform.localScale = scale;
        go.GetComponent<Renderer>().sharedMaterial = material;
        relief.Surfaces.Add(go.GetComponent<Collider>());
    }

    /// <summary>
    /// Extrudes a polygon between two heights. Vertices 0..n-1 form the bottom and n..2n-1 the top.
    /// </summary>
    void Prism(string label, Vector2[] points, float bottom, float top, Material material)
    {
        int n = points.Length;
        var vertices = new Vector3[n * 2];
        for (int i = 0; i < n; i++)
        {
            vertices[i] = new Vector3(points[i].x, bottom, points[i].y);
            vertices[n + i] = new Vector3(points[i].x, top, points[i].y);
        }
        var triangles = new List<int>();
        foreach (var tri in Triangulate(points))
        {
            // The top triangles reverse the bottom winding, so the two caps face opposite ways.
            triangles.AddRange(new[] { tri[0], tri[1], tri[2], n + tri[0], n + tri[2], n + tri[1] });
        }
        for (int i = 0; i < n; i++)
        {
            int next = (i + 1) % n;
            // Two triangles per edge close the side between the bottom and top rings.
            triangles.AddRange(new[] { i, n + i, n + next, i, n + next, next });
        }
        var mesh = Own(new Mesh { name = label });
        mesh.vertices = vertices;
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        var go = new GameObject(label);
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        // The collider shares the render mesh, so the collision shape matches the visible solid
        // exactly.
        var collider = go.AddComponent<MeshCollider>();
        collider.sharedMesh = mesh;
        relief.Surfaces.Add(collider);
    }

    /// <summary>
    /// Offsets each vertex inward by distance along the mitre of its two edges' left normals, which
    /// point inward for a counter-clockwise outline. At a right angle the dot is 0, so the offset
    /// is (n1+n2)·d, of length d√2. On a straight run the dot is 1, giving n·d.
    /// </summary>
    static Vector2[] InsetOutline(Vector2[] outline, float distance)
    {
        var inset = new Vector2[outline.Length];
        for (int i = 0; i < outline.Length; i++)
        {
            var incoming = (outline[i] - outline[(i + outline.Length - 1) % outline.Length]).normalized;
            var outgoing = (outline[(i + 1) % outline.Length] - outline[i]).normalized;
            var left1 = new Vector2(-incoming.y, incoming.x);
            var left2 = new Vector2(-outgoing.y, outgoing.x);
            float denominator = 1f + Vector2.Dot(left1, left2);
            // The denominator nears 0 when the outline turns almost 180° at a vertex, where the
            // mitre would be infinitely long.
            if (denominator < 0.0001f) throw new System.InvalidOperationException("Esquina demasiado cerrada para el nucleo interior");
            inset[i] = outline[i] + (left1 + left2) * (distance / denominator);
        }
        return inset;
    }

    // Triangulador por orejas: no exige convexidad del contorno.
    static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

    /// <summary>
    /// Ear clipping returns index triples, n-2 of them for a simple polygon. It works on non-convex
    /// outlines but requires counter-clockwise winding.
    /// </summary>
    static List<int[]> Triangulate(Vector2[] points)
    {
        var remaining = new List<int>();
        for (int i = 0; i < points.Length; i++) remaining.Add(i);
        var result = new List<int[]>();
        // Caps the outer loop at n² passes.
        int limit = points.Length * points.Length;
        while (remaining.Count > 3 && limit-- > 0)
        {
            bool clipped = false;
            for (int index = 0; index < remaining.Count; index++)
            {
                int prev = remaining[(index + remaining.Count - 1) % remaining.Count];
                int cur = remaining[index];
                int next = remaining[(index + 1) % remaining.Count];
                // Reflex or nearly straight corners cannot be ears.
                if (Cross(points[cur] - points[prev], points[next] - points[cur]) <= 1e-4f)
                    continue;                              // no es convexo
                bool blocked = false;
                // Any other remaining vertex inside the candidate triangle, or on its edge within
                // the tolerance, blocks the ear.
                foreach (int other in remaining)
                {
                    if (other == prev || other == cur || other == next) continue;
                    var p = points[other];
                    if (Cross(points[cur] - points[prev], p - points[prev]) >= -1e-4f
                        && Cross(points[next] - points[cur], p - points[cur]) >= -1e-4f
                        && Cross(points[prev] - points[next], p - points[next]) >= -1e-4f)
                    { blocked = true; break; }
                }
                if (blocked) continue;
                result.Add(new[] { prev, cur, next });
                remaining.RemoveAt(index);
                clipped = true;
                break;
            }
            // A full pass with no valid ear means the outline is self-intersecting, clockwise or
            // degenerate.
            if (!clipped) throw new System.InvalidOperationException("Contorno de edificio no válido");
        }
        // The last three indices form the final triangle.
        if (remaining.Count == 3) result.Add(remaining.ToArray());
        return result;
    }

    /// <summary>
    /// Child GameObjects are destroyed along with this one, so only the owned meshes and materials
    /// are released here. The null check skips objects already destroyed.
    /// </summary>
    void OnDestroy()
    {
        foreach (var item in owned)
        {
            if (item != null)
            {
                Destroy(item);
            }
        }
    }
}
