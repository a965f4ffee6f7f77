/*
 * Builds and animates a beacon's in-world marker. Create spawns the object and Build assembles
 * primitive pieces and LineRenderer circles in local space. SetState only records target colors,
 * capture progress and contest state, and Update eases the visible colors toward those targets
 * each frame. The boundary circle drawn at the given radius is the reference path: on the first
 * Update its points are copied to the glow line and extruded into a mist curtain, and the orbiting
 * nodes travel along it. The materials and mesh created here are destroyed in OnDestroy.
 */
using UnityEngine;

// Representación visual de una baliza: base, contorno de captura, nodos
// orbitales, haz hacia el cielo y anillos ascendentes.
public sealed class BeaconVisuals : MonoBehaviour
{
    /// <summary>
    /// Boundary colors differ from the TeamColor palette; SetState picks one by owner and white for
    /// anything else.
    /// </summary>
    static readonly Color BoundaryNavy = new Color(0.020f, 0.150f, 0.700f);
    static readonly Color BoundaryBlue = new Color(0.025f, 0.280f, 0.950f);
    static readonly Color BoundaryRed = new Color(0.880f, 0.025f, 0.045f);
    static readonly Color Blue = new Color(0.080f, 0.650f, 1.000f);
    static readonly Color Red = new Color(1.000f, 0.120f, 0.190f);
    LineRenderer boundary, boundaryGlow, beam, halo, progress;
    /// <summary>
    /// Becomes true after the first Update copies the boundary into the glow and builds the mist,
    /// so that work happens once.
    /// </summary>
    bool glowAligned;
    LineRenderer[] rings;
    Material energy, metal, ceramic;
    Material orbEnergy, mistEnergy;
    Mesh mistMesh;
    LineRenderer[] orbitNodes;
    Transform[] nodeCores;
    /// <summary>
    /// SetState only moves target; Update eases current toward it, so a change of owner fades in
    /// rather than snapping.
    /// </summary>
    Color target = Color.white, current = Color.white;
    Color boundaryTarget = Color.white, boundaryCurrent = Color.white;
    /// <summary>
    /// The team whose color the progress arc uses; -1 gives white.
    /// </summary>
    int capturing = -1;
    float amount;
    bool contested;

    public LineRenderer Boundary { get { return boundary; } }
    public Material CoreMaterial { get { return energy; } }
    /// <summary>
    /// Team 0 is blue, team 1 is red and any other value, such as the -1 used for a neutral core,
    /// is white.
    /// </summary>
    public static Color TeamColor(int team)
    {
        if (team == 1) return Red;
        if (team == 0) return Blue;
        return Color.white;
    }

    public static BeaconVisuals Create(Vector3 position, string label, float radius)
    {
        var go = new GameObject("Emisor de baliza " + label); go.transform.position = position;
        var visuals = go.AddComponent<BeaconVisuals>(); visuals.Build(radius); return visuals;
    }

    Material Surface(Color c, float metallic, float smooth)
    {
        var material = new Material(Shader.Find("Standard")) { color = c };
        material.SetFloat("_Metallic", metallic); material.SetFloat("_Glossiness", smooth); return material;
    }

    void Piece(PrimitiveType type, string label, Vector3 p, Vector3 scale, Material material, float yaw = 0f)
    {
        var o = GameObject.CreatePrimitive(type); o.name = label; o.transform.SetParent(transform, false);
        o.transform.localPosition = p; o.transform.localScale = scale; o.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        // The collider is disabled first because Destroy only takes effect at the end of the
        // frame, and it could still collide until then.
        var collider = o.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
        // Cubes take the mesh returned by FacilityVisuals.BevelCube instead of the default cube
        // mesh.
        if (type == PrimitiveType.Cube) o.GetComponent<MeshFilter>().sharedMesh = FacilityVisuals.BevelCube();
        o.GetComponent<Renderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Each line gets its own material instance and local-space points, so it moves with the
    /// beacon; OnDestroy frees these materials.
    /// </summary>
    LineRenderer Line(string label, float width)
    {
        var child = new GameObject(label); child.transform.SetParent(transform, false);
        var line = child.AddComponent<LineRenderer>(); line.useWorldSpace = false;
        line.sharedMaterial = new Material(Resources.Load<Shader>("BeaconEnergy"));
        line.startWidth = line.endWidth = width; line.numCornerVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
        line.textureMode = LineTextureMode.Stretch; return line;
    }

    void Circle(LineRenderer line, float radius, float height, float fraction = 1f)
    {
        // 129 points give 128 segments. A full circle loops, with the last point repeating the
        // first. A partial arc does not loop, so fraction 0.5 spans 0 to π.
        line.loop = fraction >= 1f; line.positionCount = 129;
        for (int i = 0; i <= 128; i++)
        {
            float a = i * Mathf.PI * 2f / 128f * fraction;
            line.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, height, Mathf.Sin(a) * radius));
        }
    }

    void Build(float radius)
    {
        // Base de anillos y contrafuertes con núcleo de energía.
        metal = Surface(new Color(0.14f, 0.20f, 0.27f), 0.78f, 0.62f);
        ceramic = Surface(new Color(0.66f, 0.75f, 0.81f), 0.30f, 0.46f);
        energy = Surface(TeamColor(-1), 0.2f, 0.7f); energy.EnableKeyword("_EMISSION");
        Piece(PrimitiveType.Cylinder, "Anclaje central", new Vector3(0, 0.10f, 0), new Vector3(2.70f, .10f, 2.70f), metal);
        Piece(PrimitiveType.Cylinder, "Corona ceramica", new Vector3(0, 0.23f, 0), new Vector3(1.75f, .08f, 1.75f), ceramic);
        Piece(PrimitiveType.Cylinder, "Nucleo de energia", new Vector3(0, 0.33f, 0), new Vector3(.95f, .05f, .95f), energy);
        for (int i = 0; i < 6; i++)
        {
            // The six arms sit 60° apart. A yaw of i·60 turns each cube's forward axis onto d, so
            // every arm points outward.
            float a = i * 60 * Mathf.Deg2Rad; Vector3 d = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
            Piece(PrimitiveType.Cube, "Brazo radial", d * 1.65f + Vector3.up * .14f, new Vector3(.62f, .22f, 2.10f), metal, i * 60);
            Piece(PrimitiveType.Cube, "Placa biselada", d * 2.15f + Vector3.up * .26f, new Vector3(.45f, .08f, .75f), ceramic, i * 60);
            Piece(PrimitiveType.Cube, "Ranura luminosa", d * 1.6f + Vector3.up * .27f, new Vector3(.09f, .04f, .95f), energy, i * 60);
        }
        // The default energy material is freed before the boundary gets its own shader, so it is
        // not leaked.
        boundary = Line("Limite real de captura", .5f); Destroy(boundary.sharedMaterial);
        boundary.sharedMaterial = new Material(Resources.Load<Shader>("BeaconBoundary"));
        boundary.startColor = boundary.endColor = Color.white; Circle(boundary, radius, .16f);
        // The glow is wider and slightly lower than the boundary so it sits beneath it; Update
        // later overwrites its points with the boundary's.
        boundaryGlow = Line("Resplandor del contorno", .92f); Circle(boundaryGlow, radius, .155f);
        orbEnergy = new Material(Resources.Load<Shader>("BeaconOrb"));
        mistEnergy = new Material(Resources.Load<Shader>("BeaconMist"));
        // There are eight nodes, each with a 12-point trail line and a quad core that has no
        // collider.
        orbitNodes = new LineRenderer[8]; nodeCores = new Transform[8];
        for (int i = 0; i < orbitNodes.Length; i++)
        {
            orbitNodes[i] = Line("Nodo orbital de energía " + i, .2f); orbitNodes[i].positionCount = 12;
            var core = GameObject.CreatePrimitive(PrimitiveType.Quad);
            core.name = "Núcleo luminoso orbital " + i; core.transform.SetParent(transform, false);
            core.transform.localScale = Vector3.one; core.GetComponent<Renderer>().sharedMaterial = orbEnergy;
            var collider = core.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
            nodeCores[i] = core.transform;
        }
        halo = Line("Corona del emisor", .09f); Circle(halo, 1.02f, .40f);
        // The progress arc stays hidden until Update sees progress or a contest.
        progress = Line("Progreso de captura", .15f); Circle(progress, 1.3f, .44f); progress.enabled = false;
        beam = Line("Haz hacia el cielo", .28f); beam.positionCount = 3;
        beam.SetPositions(new[] { Vector3.up * 0.4f, Vector3.up * 12f, Vector3.up * 48f });
        Destroy(beam.sharedMaterial);
        beam.sharedMaterial = new Material(Resources.Load<Shader>("BeaconBeam"));
        beam.widthCurve = new AnimationCurve(new Keyframe(0f, .9f), new Keyframe(.25f, .55f), new Keyframe(1f, .08f));
        var gr = new Gradient(); gr.colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        gr.alphaKeys = new[] { new GradientAlphaKey(.65f, 0), new GradientAlphaKey(.36f, .25f), new GradientAlphaKey(0, 1) };
        beam.colorGradient = gr;
        // The rings have radii .55, .67 and .79 at heights .5, 1 and 1.5; Update then moves their
        // transforms upward.
        rings = new LineRenderer[3]; for (int i = 0; i < rings.Length; i++) { rings[i] = Line("Anillo ascendente " + i, .055f); Circle(rings[i], .55f + i * .12f, .5f + i * .5f); }
    }

    public void SetState(int owner, int capturingTeam, float seconds, bool isContested)
    {
        target = TeamColor(owner); boundaryTarget = owner == 1 ? BoundaryRed : owner == 0 ? BoundaryBlue : Color.white;
        // While one team owns the beacon and the other captures it, the arc is white (-1). On a
        // neutral beacon it takes the capturing team's color: owner 0 with capturer 1 gives white,
        // and owner -1 with capturer 1 gives red.
        capturing = owner >= 0 && capturingTeam >= 0 && capturingTeam != owner ? -1 : capturingTeam;
        // Progress fills over 5 s, so 2.5 s draws half the arc; values beyond the range are
        // clamped.
        amount = Mathf.Clamp01(seconds / 5f); contested = isContested;
    }

    void Update()
    {
        // The blend factor 1 - exp(-5·dt) does not depend on frame rate: at 60 fps it is about
        // 0.08 per frame, covering about 63% of the change in 0.2 s.
        current = Color.Lerp(current, target, 1f - Mathf.Exp(-Time.deltaTime * 5f));
        float pulse = 1f + Mathf.Sin(Time.time * 2.1f) * 0.08f;
        energy.color = current; energy.SetColor("_EmissionColor", current * 1.4f * pulse);
        orbEnergy.color = current; mistEnergy.color = new Color(current.r, current.g, current.b, 0.38f);
        boundaryCurrent = Color.Lerp(boundaryCurrent, boundaryTarget, 1f - Mathf.Exp(-Time.deltaTime * 5f));
        boundary.startColor = boundary.endColor = boundaryCurrent;
        // This runs in Update, not Build, and relies on the boundary points already being set when
        // Create returns.
        if (!glowAligned)
        {
            var points = new Vector3[boundary.positionCount]; boundary.GetPositions(points);
            boundaryGlow.positionCount = points.Length; boundaryGlow.loop = boundary.loop; boundaryGlow.SetPositions(points);
            BuildMist(); glowAligned = true;
        }
        for (int n = 0; n < orbitNodes.Length; n++)
        {
            // Nodes start 1/8 of the circle apart and take about 28.6 s per lap.
            float phase = Mathf.Repeat(Time.time * 0.035f + (float)n / orbitNodes.Length, 1f);
            nodeCores[n].localPosition = BoundaryPoint(phase) - Vector3.up * .08f;
            nodeCores[n].localRotation = Quaternion.Euler(45f, Time.time * 65f + n * 45, 45f);
            // Each trail point lags by 0.0017 of the circle, so a 12-point trail covers about 1.9%
            // of it; a negative phase is wrapped by BoundaryPoint.
            for (int i = 0; i < 12; i++) orbitNodes[n].SetPosition(i, BoundaryPoint(phase - i * .0017f) - Vector3.up * .08f);
            orbitNodes[n].startColor = Color.Lerp(current, Color.white, .6f);
            var tail = current; tail.a = 0f; orbitNodes[n].endColor = tail;
        }
        // Glow alpha pulses between about 0.26 and 0.30.
        var lineColor = boundaryCurrent; lineColor.a = .30f * (.93f + .07f * Mathf.Sin(Time.time * 2.1f)); boundaryGlow.startColor = boundaryGlow.endColor = lineColor;
        halo.startColor = halo.endColor = current;
        var gradient = beam.colorGradient; gradient.colorKeys = new[] { new GradientColorKey(current, 0), new GradientColorKey(current, 1) }; beam.colorGradient = gradient;
        progress.enabled = amount > 0f || contested;
        // The arc covers at least 1.2% of the circle, so a contest with no progress still shows a
        // sliver. A contested arc is orange with brightness, alpha included, flickering between
        // 0.4 and 1.0.
        if (progress.enabled) { Circle(progress, 1.3f, .44f, Mathf.Max(.012f, amount)); Color pc = contested ? new Color(1, .65f, .08f) : TeamColor(capturing); progress.startColor = progress.endColor = pc * (contested ? .7f + .3f * Mathf.Sin(Time.time * 6f) : 1f); }
        for (int i = 0; i < rings.Length; i++)
        {
            // Rings rise 2.6 units about every 3.6 s, a third of a cycle apart, and fade from
            // alpha 0.42 to 0 as they climb.
            float rise = Mathf.Repeat(Time.time * .28f + i / 3f, 1f); rings[i].transform.localPosition = Vector3.up * rise * 2.6f;
            var c = current; c.a = (1f - rise) * .42f; rings[i].startColor = rings[i].endColor = c;
        }
    }

    /// <summary>
    /// Extrudes the boundary into a strip with two vertices per point, at 0.03 and 0.8 above it,
    /// and two triangles per segment. With 129 points this gives 258 vertices and 768 indices; u
    /// runs along the strip and v from bottom to top.
    /// </summary>
    void BuildMist()
    {
        int n = boundary.positionCount; var vertices = new Vector3[n * 2]; var uv = new Vector2[n * 2]; var triangles = new int[(n - 1) * 6];
        for (int i = 0; i < n; i++)
        {
            Vector3 p = boundary.GetPosition(i); vertices[i * 2] = p + Vector3.up * .03f; vertices[i * 2 + 1] = p + Vector3.up * .8f;
            uv[i * 2] = new Vector2((float)i / (n - 1), 0f); uv[i * 2 + 1] = new Vector2((float)i / (n - 1), 1f);
            if (i < n - 1) { int t = i * 6, v = i * 2; triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2; triangles[t + 3] = v + 2; triangles[t + 4] = v + 1; triangles[t + 5] = v + 3; }
        }
        mistMesh = new Mesh(); mistMesh.name = "Bruma de energía elevada sobre el suelo"; mistMesh.vertices = vertices; mistMesh.uv = uv; mistMesh.triangles = triangles; mistMesh.RecalculateBounds();
        var mist = new GameObject("Bruma flotante de captura"); mist.transform.SetParent(transform, false); mist.layer = gameObject.layer;
        mist.AddComponent<MeshFilter>().sharedMesh = mistMesh; var renderer = mist.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mistEnergy; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
    }

    /// <summary>
    /// Interpolates along the boundary's 128 segments, wrapping the phase into [0,1). Index 128
    /// maps back to 0, which is the duplicated end point. Phase 0.5 gives t = 64, exactly point 64.
    /// </summary>
    Vector3 BoundaryPoint(float phase)
    {
        int n = boundary.positionCount - 1; float t = Mathf.Repeat(phase, 1f) * n; int i = Mathf.FloorToInt(t);
        return Vector3.Lerp(boundary.GetPosition(i), boundary.GetPosition((i + 1) % n), t - i);
    }

    /// <summary>
    /// Pieces share the metal, ceramic and energy materials, so those are destroyed once here, and
    /// every line's own material is destroyed from the children.
    /// </summary>
    void OnDestroy()
    {
        if (orbEnergy != null) Destroy(orbEnergy);
        if (mistEnergy != null) Destroy(mistEnergy);
        if (mistMesh != null) Destroy(mistMesh);
        if (energy != null) Destroy(energy); if (metal != null) Destroy(metal); if (ceramic != null) Destroy(ceramic);
        foreach (var line in GetComponentsInChildren<LineRenderer>()) if (line.sharedMaterial != null) Destroy(line.sharedMaterial);
    }
}
