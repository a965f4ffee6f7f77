/*
 * Draws the healing dome's green mist and nanobot streams without touching game state. Attach
 * creates a host under the dome, and Build creates every particle system up front: area mist and
 * motes spread over a disc of the dome's radius, one shared repair-mist system emitted by hand,
 * and a fixed pool of repair slots, each with a mote system and a spark sub-emitter. Update
 * rescans every ScanSeconds, fills free slots with the nearest damaged allies, keeps each slot on
 * its ally's torso, releases slots that stop qualifying and puffs mist around assigned allies.
 * EndGracefully stops emission and destroys the host after the longest particle life, while a
 * static reference count shares the materials and texture.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Visual-only healing-dome choreography for 015: green mist over the area and nanobots
/// flowing onto each ally being repaired. It never changes HP, readiness, deployment order,
/// formation, cockpit modes or outcomes.
/// </summary>
public sealed class HealingNanobotVisual : MonoBehaviour
{
    /// <summary>
    /// Particle cap of the shared repair-mist system; Update keeps six allies at about 130 live
    /// particles, below this cap.
    /// </summary>
    public const int RepairMistParticles = 144;
    /// <summary>
    /// The longest particle lifetime, used to delay destruction so the last particles can fade out.
    /// </summary>
    public static float MaxLife { get { return MistLife; } }
    public const float MistLife = 3.2f;
    public const float MoteLife = 2f;
    public const float AllyMoteLife = 1.1f;
    public const float SparkLife = 0.14f;
    public const float ScanSeconds = 0.25f;
    /// <summary>
    /// Mutable statics read by Build; a change affects only visuals built afterwards, and MaxAllies
    /// sets the pool size.
    /// </summary>
    public static int MistParticles = 58;
    public static int AreaMotes = 77;
    public static int MotesPerAlly = 70;
    public static int SparksPerAlly = 30;
    public static int MaxAllies = 6;
    /// <summary>
    /// With the defaults, 58 + 77 + 144 + 6 * (70 + 30) = 879.
    /// </summary>
    public static int ParticleBudget { get { return MistParticles + AreaMotes + RepairMistParticles + MaxAllies * (MotesPerAlly + SparksPerAlly); } }
    public int ActiveRepairs { get { int n = 0; foreach (var r in pool) if (r.Ally != null) n++; return n; } }
    public int LiveParticles
    {
        get
        {
            int n = mist != null ? mist.particleCount : 0;
            if (motes != null) n += motes.particleCount;
            if (repairMist != null) n += repairMist.particleCount;
            // Unassigned slots still count, since their motes and sparks may be fading out.
            foreach (var r in pool) n += r.Motes.particleCount + r.Sparks.particleCount;
            return n;
        }
    }

    static readonly Color MistGreen = new Color(0.25f, 1f, 0.45f, 0.20f);
    static readonly Color MoteGreen = new Color(0.55f, 1f, 0.65f, 0.75f);
    static readonly Color SparkWhite = new Color(0.88f, 1f, 0.92f, 1f);
    static Material glow;
    static Material haze;
    static Texture2D softTexture;
    /// <summary>
    /// Number of instances currently holding a lease on the shared glow and haze assets.
    /// </summary>
    static int users;

    /// <summary>
    /// One pool slot; a null Ally marks it as unassigned, even though its particles may still be
    /// alive.
    /// </summary>
    sealed class Repair { public PracticeTarget Ally; public ParticleSystem Motes, Sparks; public Renderer Armor; }
    readonly List<Repair> pool = new List<Repair>();

    HealingDome dome;
    float radius;
    int team;
    Transform root;
    ParticleSystem mist;
    ParticleSystem motes;
    ParticleSystem repairMist;
    /// <summary>
    /// Both timers start at zero, so the first Update scans and puffs mist at once.
    /// </summary>
    float nextMist;
    float nextScan;
    bool ended;
    /// <summary>
    /// Ensures that each instance takes and returns its reference on the shared assets exactly
    /// once.
    /// </summary>
    bool leased;

    public static HealingNanobotVisual Attach(HealingDome dome, float radius, int team)
    {
        var host = new GameObject("Tesla · nanobots y bruma verde (solo visual)");
        // Passing false keeps the local pose, so the host sits at the dome's origin, where the
        // area circles are centered.
        host.transform.SetParent(dome.transform, false);
        var visual = host.AddComponent<HealingNanobotVisual>();
        visual.dome = dome;
        visual.radius = radius;
        visual.team = team;
        visual.Build();
        return visual;
    }

    void Build()
    {
        // Must come before any Make call, because Make assigns glow or haze to its renderer.
        Lease();
        root = transform;
        // The rate is fixed here from the passed life: 58 / 2.88 ≈ 20 per second. ConfigureArea
        // then widens the lifetime to 2.24–3.2.
        mist = Make("Bruma verde", haze, false, MistParticles, MistLife * 0.9f);
        ConfigureArea(mist, MistGreen, MistLife, 4.6f, MistLife, 0.10f, 0.45f, 0.30f);
        motes = Make("Nanobots del area", glow, false, AreaMotes, MoteLife);
        // Emits 77 / 2 = 38.5 per second, which keeps the 77-mote cap roughly full.
        ConfigureArea(motes, MoteGreen, 0.05f, 0.1f, MoteLife, 0.10f, 0.6f, 0.35f);
        // These caps are fractions of the viewport, so the large start sizes given to the mist are
        // clipped on screen.
        mist.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.30f;
        motes.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.03f;
        repairMist = Make("Bruma alrededor del aliado reparado", haze, false, RepairMistParticles, 1.8f);
        var emit = repairMist.emission;
        // Zero rate, so this system emits only through the Emit calls in Update.
        emit.rateOverTime = 0f;
        var shape = repairMist.shape;
        shape.enabled = false;
        repairMist.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.20f;
        repairMist.Play();

        for (int i = 0; i < MaxAllies; i++)
        {
            var r = new Repair();
            // Passing true leaves the rate at zero until Assign gives the slot an ally.
            r.Motes = Make("Reparacion · nanobots hacia la placa", glow, true, MotesPerAlly, AllyMoteLife);
            r.Sparks = Make("Reparacion · destellos", glow, false, SparksPerAlly, SparkLife);
            r.Sparks.transform.SetParent(r.Motes.transform, false);
            var main = r.Motes.main;
            main.startLifetime = AllyMoteLife;
            // A negative speed sends motes back along the emission direction, toward the armor,
            // from the offset that Assign sets.
            main.startSpeed = -0.4f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = MoteGreen;
            r.Motes.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.03f;

            var sm = r.Sparks.main;
            sm.loop = false; sm.startLifetime = SparkLife;
            sm.startSize = new ParticleSystem.MinMaxCurve(SparkLife, 0.24f); sm.startColor = SparkWhite;
            sm.simulationSpace = ParticleSystemSimulationSpace.World;
            var se = r.Sparks.emission; se.rateOverTime = 0f;
            // One spark per burst. Because the sub-emitter fires on each mote's death with
            // probability 0.35, about a third of dying motes flash.
            se.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            var ss = r.Sparks.shape; ss.enabled = false;
            r.Sparks.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.04f;
            var sub = r.Motes.subEmitters; sub.enabled = true;
            sub.AddSubEmitter(r.Sparks, ParticleSystemSubEmitterType.Death, ParticleSystemSubEmitterProperties.InheritNothing);
            sub.SetSubEmitterEmitProbability(0, 0.35f);
            pool.Add(r);
        }
    }

    /// <summary>
    /// Creates a stopped, cleared, looping child system that does not play on awake. It simulates
    /// in world space, so emitted particles stay put when the emitter moves. The rate maxParticles
    /// / life keeps the cap about full, and the 0.1 floor guards against a zero life.
    /// </summary>
    ParticleSystem Make(string label, Material material, bool meshShape, int maxParticles, float life)
    {
        var go = new GameObject(label);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true; main.playOnAwake = false;
        main.maxParticles = maxParticles;
        main.startLifetime = life;
        main.startSpeed = 0f;
        main.gravityModifier = 0f; main.scalingMode = ParticleSystemScalingMode.Local;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        var emission = ps.emission;
        emission.rateOverTime = meshShape ? 0f : maxParticles / Mathf.Max(0.1f, life);
        var fade = new Gradient();
        // The white color keys leave the start color alone, so only alpha changes: it fades in by
        // 20%, is 0.7 at 70%, and is gone at the end.
        fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.7f, 0.7f), new GradientAlphaKey(0f, 1f) });
        var color = ps.colorOverLifetime; color.enabled = true; color.color = fade;
        var collision = ps.collision; collision.enabled = false;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return ps;
    }

    /// <summary>
    /// Spreads emission over a flat disc: the 90° X rotation lays the circle on the ground, full
    /// thickness fills its whole area, and it is lifted by 0.3. Particles then drift sideways
    /// within ±side and upward between upMin and upMax.
    /// </summary>
    void ConfigureArea(ParticleSystem ps, Color color, float sizeMin, float sizeMax,
                       float life, float upMin, float upMax, float side)
    {
        var main = ps.main;
        main.startColor = color;
        main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = radius;
        shape.radiusThickness = 1f;
        shape.arc = 360f;
        shape.rotation = new Vector3(90f, 0f, 0f);
        shape.position = new Vector3(0f, 0.3f, 0f);
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        vel.x = new ParticleSystem.MinMaxCurve(-side, side);
        vel.y = new ParticleSystem.MinMaxCurve(upMin, upMax);
        vel.z = new ParticleSystem.MinMaxCurve(-side, side);
        ps.Play(true);
    }

    void Update()
    {
        // Runtime teardown Destroy(dome) may still be queued; never dereference it while dead.
        if (ended || dome == null) return;
        // Rescans four times a second rather than searching for targets every frame.
        if (Time.time >= nextScan) { nextScan = Time.time + ScanSeconds; Rescan(); }
        foreach (var r in pool)
        {
            if (r.Ally == null) continue;
            // A released slot stops emitting but keeps its live motes, so Rescan cannot reuse it
            // until they have died.
            if (!StillRepairing(r.Ally)) { Release(r); continue; }
            // Moving the emitter leaves earlier motes in place, because they simulate in world
            // space.
            r.Motes.transform.position = GemelasTargetLock.Torso(r.Ally);
        }
        if (Time.time >= nextMist)
        {
            // Six puffs a second of two particles each per ally; six allies emit 72 per second,
            // which is about 130 alive at a 1.8-second life.
            nextMist = Time.time + 1f / 6f;
            foreach (var r in pool)
            {
                if (r.Ally == null) continue;
                var ep = new ParticleSystem.EmitParams();
                ep.position = GemelasTargetLock.Torso(r.Ally) + UnityEngine.Random.insideUnitSphere * 0.45f;
                ep.velocity = Vector3.up * 0.18f;
                ep.startLifetime = 1.8f;
                // The size ranges from 2.4 to 3.2, with MistLife as the upper bound, and is then
                // clipped by the 0.20 renderer cap.
                ep.startSize = UnityEngine.Random.Range(2.4f, MistLife);
                ep.startColor = MistGreen;
                repairMist.Emit(ep, 2);
            }
        }
    }

    bool Repairable(PracticeTarget m)
    {
        // Only runs while the dome is alive, because Update returns early once it is gone.
        return m != null && m.IsAlive && m.Team == team && m.HP < m.MaxHP &&
               dome.Contains(m.transform.position);
    }

    bool StillRepairing(PracticeTarget m) { return Repairable(m); }

    /// <summary>
    /// Collects repairable targets without a slot and sorts them by squared distance from the main
    /// camera, or from the host when there is none. It then fills slots nearest first and stops at
    /// the first shortage, so farther allies wait for a later scan.
    /// </summary>
    void Rescan()
    {
        var candidates = new List<PracticeTarget>();
        foreach (var m in FindObjectsByType<PracticeTarget>())
            if (Repairable(m) && AssignedTo(m) == null) candidates.Add(m);
        var cam = Camera.main;
        Vector3 eye = cam != null ? cam.transform.position : transform.position;
        candidates.Sort((a, b) => (a.transform.position - eye).sqrMagnitude.CompareTo((b.transform.position - eye).sqrMagnitude));
        foreach (var m in candidates)
        {
            Repair free = null;
            // A slot counts as free only after both its motes and sparks have fully drained.
            foreach (var r in pool) if (r.Ally == null && r.Motes.particleCount == 0 && r.Sparks.particleCount == 0) { free = r; break; }
            if (free == null) return;
            Assign(free, m);
        }
    }

    Repair AssignedTo(PracticeTarget m)
    {
        foreach (var r in pool) if (r.Ally == m) return r;
        return null;
    }

    /// <summary>
    /// Picks the largest active mesh or skinned renderer by squared bounds diagonal, skipping names
    /// that start with "Escarcha", and emits from its surface when the mesh is readable. Otherwise,
    /// or when there is no body, it emits from a thin sphere shell of radius 1.25.
    /// </summary>
    void Assign(Repair r, PracticeTarget ally)
    {
        Renderer body = null;
        float best = 0f;
        foreach (var candidate in ally.GetComponentsInChildren<Renderer>(false))
        {
            bool armor = candidate is MeshRenderer || candidate is SkinnedMeshRenderer;
            if (!armor || candidate.name.StartsWith("Escarcha")) continue;
            float area = candidate.bounds.size.sqrMagnitude;
            if (area > best) { best = area; body = candidate; }
        }
        Vector3 worldScale = body != null ? body.transform.lossyScale : Vector3.one;
        // Takes the largest absolute world-scale axis, at least 0.001; for example, a body scaled
        // 2 gets a normal offset of 0.225.
        float scale = Mathf.Max(0.001f, Mathf.Abs(worldScale.x), Mathf.Abs(worldScale.y), Mathf.Abs(worldScale.z));
        var shape = r.Motes.shape;
        shape.enabled = true;
        shape.normalOffset = 0.45f / scale;
        shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
        // Mesh emission shapes need readable meshes, so unreadable ones fall through to the
        // sphere.
        if (body is SkinnedMeshRenderer skinned && skinned.sharedMesh != null && skinned.sharedMesh.isReadable)
        {
            shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
            shape.skinnedMeshRenderer = skinned;
        }
        else if (body is MeshRenderer mesh && mesh.GetComponent<MeshFilter>()?.sharedMesh?.isReadable == true)
        {
            shape.shapeType = ParticleSystemShapeType.MeshRenderer;
            shape.meshRenderer = mesh;
        }
        else { shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 1.25f; shape.radiusThickness = 0.1f; }
        r.Ally = ally;
        r.Armor = body;
        r.Motes.transform.position = GemelasTargetLock.Torso(ally);
        var emission = r.Motes.emission;
        // 70 / 1.1 ≈ 63.6 motes per second, which keeps the slot's 70-particle cap about full.
        emission.rateOverTime = MotesPerAlly / AllyMoteLife;
        r.Motes.Play(true);
    }

    void Release(Repair r)
    {
        r.Ally = null;
        r.Armor = null;
        if (r.Motes.isEmitting) r.Motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    public void EndGracefully()
    {
        // Returns early on repeat calls, so only the first call takes effect.
        if (ended) return;
        ended = true;
        foreach (var r in pool) r.Ally = null;
        foreach (var ps in GetComponentsInChildren<ParticleSystem>())
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        // Unparenting keeps the world position, so destroying the dome does not cut short the
        // fade; the host is destroyed after 3.4 seconds.
        transform.SetParent(null, true);
        Destroy(gameObject, MaxLife + 0.2f);
    }

    void OnDestroy() { Release(); }

    /// <summary>All live visuals share one glow/haze material pair and soft texture; the last
    /// one to go destroys them.</summary>
    void Lease()
    {
        if (leased) return;
        leased = true;
        users++;
        // Only the first lease creates the shared assets; a non-null glow means they already
        // exist.
        if (glow != null) return;
        var shader = Shader.Find("Lanratix/CombatGlow");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        var smokeShader = Shader.Find("Lanratix/CombatSmoke");
        softTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Punto suave nanobot" };
        var pixels = new Color[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Normalized distance from the texel to the center. Alpha is (1 − d)^1.5, so the
                // center is near 0.93 and every texel at or beyond the rim is 0.
                float d = new Vector2((x - 15.5f) / 15.5f, (y - 15.5f) / 15.5f).magnitude;
                pixels[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d), 1.5f));
            }
        softTexture.SetPixels(pixels); softTexture.Apply();
        glow = new Material(shader) { name = "Nanobots luminosos", mainTexture = softTexture };
        haze = new Material(smokeShader) { name = "Bruma verde", mainTexture = softTexture };
    }

    void Release()
    {
        if (!leased) return;
        leased = false;
        users--;
        if (users > 0) return;
        // Resets the count to zero after the last release.
        users = 0;
        if (glow != null) Destroy(glow);
        if (haze != null) Destroy(haze);
        if (softTexture != null) Destroy(softTexture);
        haze = null; glow = null; softTexture = null;
    }
}
