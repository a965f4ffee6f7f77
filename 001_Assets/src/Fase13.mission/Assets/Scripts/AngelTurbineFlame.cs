/*
 * Drives a two-layer cone flame on a nozzle. As thrust rises, the flame lengthens, widens,
 * brightens and shifts from a fire gradient to a blue-and-gold boost scheme. Build creates the
 * shared cone mesh and material once, then attaches a flame object under the nozzle with an outer
 * cone and a smaller inner core. Start gives that flame its own mesh copy so that per-frame vertex
 * colour changes stay local to it. Each Update compares the owner's horizontal speed with its
 * walking speed to get a target thrust, eases toward it, and applies the result to scale, vertex
 * colours, tint and the nozzle's particle system.
 */
using UnityEngine;

public sealed class AngelTurbineFlame : MonoBehaviour
{
    static Mesh mesh; static Material material;
    Transform outer, inner; PracticeTarget owner; CharacterController movement; ParticleSystem particles;
    float thrust; Mesh flightMesh; Color[] idleColors, liveColors;
    MeshRenderer[] renderers; MaterialPropertyBlock glow;
    void Awake() { glow = new MaterialPropertyBlock(); }

    public float Thrust { get { return thrust; } }

    /// <summary>
    /// Maps speed above walking pace to the range 0 to 1. At or below walking speed the result is
    /// 0, and it reaches 1 at 20% faster. For walking 5, a speed of 5.5 gives (1.1 - 1) / 0.2 =
    /// 0.5. A walking speed of 0.01 or less returns 0 instead of dividing.
    /// </summary>
    public static float Acceleration(float speed, float walking)
    {
        return walking <= 0.01f ? 0f : Mathf.Clamp01((speed / walking - 1f) / 0.2f);
    }

    // Azul en la primera mitad del cono y dorado que se desvanece hacia la punta.
    public static Color BoostColor(float t)
    {
        // t is the position along the cone, from 0 at the nozzle to 1 at the tip. Past the
        // midpoint, alpha falls linearly, so t = 0.75 gives 0.18 and the tip is fully transparent.
        return t < 0.5f ? new Color(0.1f, 0.48f, 1f, 0.36f) : new Color(1f, 0.83f, 0.08f, Mathf.Lerp(0.36f, 0f, (t - 0.5f) * 2f));
    }

    /// <summary>
    /// Must run before any flame's Start, because Start reads the static mesh. The mesh and
    /// material are built only on the first call and are shared by every flame. Each call adds one
    /// new flame object under the nozzle, and Start later looks for a ParticleSystem on that
    /// nozzle.
    /// </summary>
    public static void Build(Transform nozzle)
    {
        if (mesh == null)
        {
            System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();
            System.Collections.Generic.List<Color> colors = new System.Collections.Generic.List<Color>();
            // Nine rings of 24 vertices give 216 vertices. Update relies on this layout: it finds
            // a vertex's ring as the vertex index divided by 24.
            const int rings = 9, segments = 24;
            for (int r = 0; r < rings; r++)
            {
                // t runs from 0 at the nozzle ring to 1 at the tip. The radius shrinks from 0.24
                // to 0 at the last ring, so the tip collapses to a point, and the cone is 1.65
                // units long on local z.
                float t = r / (float)(rings - 1), radius = 0.24f * Mathf.Pow(1f - t, 0.75f);
                // The first fifth fades from blue to pale yellow. The rest fades from yellow to
                // red, with alpha reaching 0 at the tip.
                Color c = t < 0.2f
                    ? Color.Lerp(new Color(0.18f, 0.6f, 1f, 0.32f), new Color(1f, 0.94f, 0.6f, 0.3f), t / 0.2f)
                    : Color.Lerp(new Color(1f, 0.85f, 0.3f, 0.28f), new Color(1f, 0.14f, 0.01f, 0f), (t - 0.2f) / 0.8f);
                for (int s = 0; s < segments; s++)
                {
                    float a = s * Mathf.PI * 2f / segments;
                    vertices.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, t * 1.65f));
                    colors.Add(c);
                }
            }
            // Each pair of neighbouring rings is joined by two triangles per segment, 8 × 24 × 2 =
            // 384 triangles in all. The modulo wraps the last segment back to the first vertex of
            // its ring.
            for (int r = 0; r < rings - 1; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * segments + s, b = r * segments + (s + 1) % segments;
                    triangles.AddRange(new[] { a, b, a + segments, b, b + segments, a + segments });
                }
            mesh = new Mesh { name = "Cono de fuego de turbina" };
            mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
            material = new Material(Shader.Find("Lanratix/CombatGlow")) { name = "Llama conica aditiva", color = Color.white };
        }
        GameObject flame = new GameObject("Llama potente conica");
        flame.transform.SetParent(nozzle, false);
        var instance = flame.AddComponent<AngelTurbineFlame>();
        instance.outer = Layer(flame.transform, "Cono exterior", Vector3.one);
        // Both layers share the same mesh, and the core is narrower and shorter only through its
        // scale. Update rescales both layers from these base proportions.
        instance.inner = Layer(flame.transform, "Nucleo caliente", new Vector3(0.55f, 0.55f, 0.78f));
    }

    static Transform Layer(Transform parent, string name, Vector3 scale)
    {
        GameObject o = new GameObject(name) { layer = parent.gameObject.layer };
        o.transform.SetParent(parent, false); o.transform.localScale = scale;
        var filter = o.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
        var renderer = o.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        return o.transform;
    }

    float particleThrust = -1f;

    void Start()
    {
        // Without an owner, Update keeps the target thrust at 0.
        owner = GetComponentInParent<PracticeTarget>(); movement = owner != null ? owner.GetComponent<CharacterController>() : null;
        particles = transform.parent.GetComponent<ParticleSystem>();
        // idleColors holds the rest gradient that every frame blends from. liveColors is the
        // buffer written back to the mesh each frame.
        idleColors = mesh.colors; liveColors = (Color[])idleColors.Clone();
        renderers = GetComponentsInChildren<MeshRenderer>();
        // Both layers point at one per-flame copy, so recolouring it never changes the shared mesh
        // used by other flames. OnDestroy releases that copy.
        flightMesh = Instantiate(mesh);
        foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>()) filter.sharedMesh = flightMesh;
    }

    void OnDestroy() { if (flightMesh != null) Destroy(flightMesh); }

    void Update()
    {
        float walking = owner != null ? MechMovement.Speed(owner, false, false) : 0f;
        DeathAngelAbility skill = owner != null ? owner.GetComponent<DeathAngelAbility>() : null;
        // While the ability is active, the walking reference drops by a factor of 1.6. Thrust then
        // starts and reaches full at lower speeds.
        if (skill != null && skill.enabled && skill.Active) walking /= 1.6f;
        // Velocity comes from the CharacterController when one is enabled, and from the owner
        // otherwise. The vertical part is dropped so that falling or jumping adds no thrust.
        Vector3 velocity = movement != null && movement.enabled ? movement.velocity : owner != null ? owner.Velocity : Vector3.zero;
        velocity.y = 0f;
        float target = owner != null && owner.IsAlive ? Acceleration(velocity.magnitude, walking) : 0f;
        // Thrust moves at most 4 units per second, so going from idle to full takes a quarter of a
        // second.
        thrust = Mathf.MoveTowards(thrust, target, Time.deltaTime * 4f);
        // La llama se alarga y se ensancha con el empuje.
        float length = Mathf.Lerp(1f, 1.8f, thrust), radius = Mathf.Lerp(1f, 1.2f, thrust);
        // The sine terms add a fast flicker to the length. The two layers use different
        // frequencies so they do not pulse together.
        if (outer != null) outer.localScale = new Vector3(radius, radius, length * (1f + 0.07f * Mathf.Sin(Time.time * 31f)));
        if (inner != null) inner.localScale = new Vector3(0.55f * radius, 0.55f * radius, length * (0.78f + 0.06f * Mathf.Sin(Time.time * 43f)));
        if (flightMesh != null)
        {
            // This 9 and the divisor 24 below repeat Build's ring and segment counts, so column
            // reproduces each vertex's t. For example, vertex 100 lies on ring 4, giving 4 / 8 =
            // 0.5.
            int ringsPerColor = 9;
            for (int i = 0; i < liveColors.Length; i++)
            {
                int ring = i / 24;
                float column = ring / (float)(ringsPerColor - 1);
                liveColors[i] = Color.Lerp(idleColors[i], BoostColor(column), thrust);
            }
            flightMesh.colors = liveColors;
        }
        foreach (MeshRenderer visible in renderers ?? System.Array.Empty<MeshRenderer>())
        {
            // Tint brightness rises from 1 to 1.35 with thrust. It is set per renderer through a
            // property block, so the shared material is left unchanged.
            glow.SetColor("_Color", Color.white * Mathf.Lerp(1f, 1.35f, thrust));
            visible.SetPropertyBlock(glow);
        }
        // Particle settings are rewritten only when thrust has moved more than 0.02 since the last
        // write. particleThrust starts at -1, so the first frame always writes.
        if (particles != null && Mathf.Abs(thrust - particleThrust) > 0.02f)
        {
            particleThrust = thrust;
            var main = particles.main;
            main.startSpeed = Mathf.Lerp(4.5f, 8.1f, thrust);
            // Particle size follows the same widening factor as the cone.
            main.startSize = new ParticleSystem.MinMaxCurve(0.22f * radius, 0.38f * radius);
            var emission = particles.emission;
            emission.rateOverTime = Mathf.Lerp(125f, 190f, thrust);
            var color = particles.colorOverLifetime;
            var gradient = new Gradient();
            // At full thrust, the gradient's first half is blue and its second half gold, matching
            // BoostColor's split at 0.5. At zero thrust it runs blue, pale yellow, orange, then
            // gold.
            gradient.SetKeys(new[]
            {
                new GradientColorKey(Color.Lerp(new Color(0.2f, 0.65f, 1f), new Color(0.1f, 0.48f, 1f), thrust), 0f),
                new GradientColorKey(Color.Lerp(new Color(1f, 0.94f, 0.55f), new Color(0.1f, 0.48f, 1f), thrust), 0.49f),
                new GradientColorKey(Color.Lerp(new Color(1f, 0.48f, 0.06f), new Color(1f, 0.83f, 0.08f), thrust), 0.51f),
                new GradientColorKey(new Color(1f, 0.83f, 0.08f), 1f)
            }, new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
        }
    }
}
