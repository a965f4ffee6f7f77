/*
 * Grows frost motes on the larger mesh and skinned surfaces of this object, plus one cold mist
 * emitter, and makes them follow the chill state of the sibling PracticeTarget. RefreshActive
 * picks surfaces and builds a child ParticleSystem for each, then Distribute splits the particle
 * budget among them. Each LateUpdate, the chill turns into a smoothed intensity, and Drive
 * converts that into emission rates. Emitters are cleared on redeploy, death or disable. Every
 * instance shares one generated material and texture through a lease count, so Lease must run
 * before any emitter is built.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Frost is attached to real mesh/skinned surfaces and uses unlit particles, plus one shared cold mist emitter.
/// </summary>
public class MechIceCrystals : MonoBehaviour
{
    public const float FrostLife = 0.9f;
    public static int ParticleBudget = 150;
    public const float MistLife = 1.1f;
    public const float FadeSpeed = 4f;
    /// <summary>
    /// Evaluates to 1.1, the mist lifetime, since that is the larger of the two constants.
    /// </summary>
    public static float MaxParticleLife { get { return Mathf.Max(FrostLife, MistLife); } }
    /// <summary>
    /// Sums the live particles of the frost and mist emitters. LateUpdate uses it to skip clearing
    /// on death when nothing is left.
    /// </summary>
    public int LiveParticles
    {
        get
        {
            int t = 0;
            foreach (var f in frost) if (f != null) t += f.particleCount;
            if (mist != null) t += mist.particleCount;
            return t;
        }
    }
    public int EmitterCount { get { return frost.Count + (mist != null ? 1 : 0); } }

    readonly List<ParticleSystem> frost = new List<ParticleSystem>();
    readonly List<Renderer> frostArmor = new List<Renderer>();
    ParticleSystem mist;
    Renderer mistArmor;
    /// <summary>
    /// Starting at int.MinValue makes the first LateUpdate see a deployment change and clear,
    /// unless DeploymentId itself is int.MinValue.
    /// </summary>
    int deployment = int.MinValue;
    /// <summary>
    /// Renderers that already own a frost emitter, so a repeated RefreshActive adds emitters only
    /// for new surfaces.
    /// </summary>
    readonly HashSet<Renderer> prepared = new HashSet<Renderer>();
    /// <summary>
    /// Per visual root, the number of surfaces already given frost. It persists across refreshes,
    /// so the cap of three holds overall.
    /// </summary>
    readonly Dictionary<Transform, int> groups = new Dictionary<Transform, int>();
    PracticeTarget health;
    float intensity;
    bool leased;

    static Material glow;
    static Texture2D soft;
    /// <summary>
    /// Number of instances holding a lease on the shared glow material and soft texture.
    /// </summary>
    static int users;

    void Start() { RefreshActive(); }

    public void RefreshActive()
    {
        health = GetComponent<PracticeTarget>();
        Lease();
        var candidates = new List<Renderer>();
        foreach (var source in GetComponentsInChildren<Renderer>(false))
        {
            // Skips surfaces already prepared, anything on layer 2 (Unity's Ignore Raycast layer),
            // and renderers under a NemesisDart.
            if (prepared.Contains(source) || source.gameObject.layer == 2 || source.GetComponentInParent<NemesisDart>() != null) continue;
            if (!(source is MeshRenderer) && !(source is SkinnedMeshRenderer)) continue;
            if (source.name.StartsWith("Escarcha") || source.name.Contains("Cristal")) continue;
            // The surface must be taller than 0.4 and its bounds diagonal longer than 1. A 0.5
            // cube passes the height test but fails the diagonal (about 0.87).
            if (source.bounds.size.y <= 0.4f || source.bounds.size.magnitude <= 1f) continue;
            candidates.Add(source);
        }
        // Orders candidates by bounds diagonal, largest first. The three-per-root cap therefore
        // keeps the biggest surfaces, and the mist lands on the largest one.
        candidates.Sort(delegate (Renderer a, Renderer b) { return b.bounds.size.sqrMagnitude.CompareTo(a.bounds.size.sqrMagnitude); });
        foreach (var selected in candidates)
        {
            Transform visualRoot = selected.transform;
            // Walks up toward this transform, stopping before it. The highest ancestor whose name
            // contains "visual" wins; otherwise the renderer itself is the root.
            for (var t = selected.transform; t != null && t != transform; t = t.parent) if (t.name.ToLowerInvariant().Contains("visual")) visualRoot = t;
            int used; groups.TryGetValue(visualRoot, out used);
            // At most three surfaces per visual root.
            if (used >= 3) continue;
            groups[visualRoot] = used + 1;
            prepared.Add(selected);
            frost.Add(Build("Escarcha fina · motas sobre " + selected.name, selected, 0f, true));
            frostArmor.Add(selected);
            // Only one mist emitter ever exists, created on the first surface selected.
            if (mist == null)
            {
                mist = Build("Escarcha · bruma fria", selected, 0f, false);
                mistArmor = selected;
            }
        }
        Distribute();
    }

    ParticleSystem Build(string label, Renderer armor, float normalOffset, bool isFrost)
    {
        var o = new GameObject(label);
        o.layer = armor.gameObject.layer;
        o.transform.SetParent(transform, false);
        var ps = o.AddComponent<ParticleSystem>();
        // Leaves the new system stopped and empty while it is configured; only Drive starts it.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.scalingMode = ParticleSystemScalingMode.Local;
        main.startSpeed = 0f;
        main.gravityModifier = 0f;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, 360f * Mathf.Deg2Rad);
        var scale = armor.transform.lossyScale;
        // The largest absolute axis of the surface's world scale, floored at 0.001. Dividing the
        // normal offset by it keeps the spray at a similar world distance; at scale 2 the frost
        // offset becomes 0.01.
        float safeScale = Mathf.Max(0.001f, Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        var shape = ps.shape;
        shape.enabled = true;
        // Keep the spray close enough to overlap or extend just outside a sampled triangle.
        shape.normalOffset = (isFrost ? 0.02f : 0.15f) / safeScale;
        shape.useMeshColors = false;
        var smr = armor as SkinnedMeshRenderer;
        // Sampling real triangles needs a readable mesh; otherwise the emitter falls back to a
        // box.
        if (smr != null && smr.sharedMesh != null && smr.sharedMesh.isReadable)
        {
            shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
            shape.skinnedMeshRenderer = smr;
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
        }
        else
        {
            var mr = armor as MeshRenderer;
            if (mr != null && mr.GetComponent<MeshFilter>()?.sharedMesh?.isReadable == true)
            {
                shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                shape.meshRenderer = mr;
                shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            }
            else
            {
                // The box is the surface's world bounds expressed in this transform's space. Drive
                // refreshes it every frame because bounds move with animation.
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.position = transform.InverseTransformPoint(armor.bounds.center);
                shape.scale = armor.bounds.size;
            }
        }

        var fade = new Gradient();
        // Alpha rises from 0 to 1 over the first quarter of life, eases to 0.6 at 70%, then fades
        // to 0.
        fade.SetKeys(new[] {
            new GradientColorKey(Color.white,0f), new GradientColorKey(Color.white,1f) },
            new[] { new GradientAlphaKey(0f,0f), new GradientAlphaKey(1f,.25f), new GradientAlphaKey(.6f,.7f), new GradientAlphaKey(0f,1f) });
        var color = ps.colorOverLifetime; color.enabled = true; color.color = fade;
        var size = ps.sizeOverLifetime; size.enabled = true;
        // Frost shrinks to 35% of its start size over its life, while mist swells to 160%.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f,1f,1f,isFrost?.35f:1.6f));
        var collision = ps.collision; collision.enabled = false;
        // Starts silent; Drive is the only place the rate is raised.
        var emission = ps.emission; emission.enabled = true; emission.rateOverTime = 0f;

        var renderer = o.GetComponent<ParticleSystemRenderer>();
        // Relies on Lease having already created the shared material.
        renderer.sharedMaterial = glow;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.maxParticleSize = isFrost ? .02f : .25f;

        if (isFrost)
        {
            // Frost simulates in local space so it rides on the moving mech. Mist is in world
            // space, so it lags behind and drifts upward at 0.15 to 0.4 per second.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.5f, FrostLife);
            main.startSize = new ParticleSystem.MinMaxCurve(.03f, .07f);
            main.startColor = new Color(.78f,.93f,1f,.8f);
        }
        else
        {
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.7f, MistLife);
            main.startSize = new ParticleSystem.MinMaxCurve(.35f,.7f);
            main.startColor = new Color(.5f,.76f,1f,.1f);
            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-.05f,.05f); velocity.y = new ParticleSystem.MinMaxCurve(.15f,.4f); velocity.z = new ParticleSystem.MinMaxCurve(-.05f,.05f);
        }
        return ps;
    }

    void Distribute()
    {
        // Frost emitters share 60% of the budget and the mist gets 40%, each with a floor of 8.
        // With a budget of 150 and five frost emitters, each gets 18 and the mist 60. With twenty,
        // the floor pushes the total past the budget.
        int perEmitter = Mathf.Max(8, Mathf.RoundToInt(ParticleBudget * .6f / Mathf.Max(1, frost.Count)));
        int mistBudget = Mathf.Max(8, Mathf.RoundToInt(ParticleBudget * .4f));
        foreach (var f in frost) { var m = f.main; m.maxParticles = perEmitter; }
        if (mist != null) { var main = mist.main; main.maxParticles = mistBudget; }
    }

    /// <summary>
    /// Emitting maxParticles / life per second keeps the pool about full at level 1. A frost
    /// emitter with 18 particles and life 0.675 emits about 26.7 per second, or about 14.7 at level
    /// 0.55.
    /// </summary>
    void Drive(ParticleSystem ps, Renderer armor, float level, bool visible, float life)
    {
        if (ps == null) return;
        var main = ps.main; var emission = ps.emission;
        var shape = ps.shape;
        if (shape.shapeType == ParticleSystemShapeType.Box && armor != null)
        {
            shape.position = transform.InverseTransformPoint(armor.bounds.center);
            shape.scale = armor.bounds.size;
        }
        // A faint level only stops emission, so existing motes fade out naturally. A hidden or
        // disabled surface also clears them at once.
        if (!visible || level <= 0.01f)
        {
            if (ps.isEmitting) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (!visible && ps.particleCount > 0) ps.Clear(true);
            return;
        }
        emission.rateOverTime = main.maxParticles / life * level;
        if (!ps.isPlaying) ps.Play(true);
    }

    void LateUpdate()
    {
        if (health == null) return;
        // A new deployment of the target wipes particles left over from the previous one.
        if (health.DeploymentId != deployment)
        {
            deployment = health.DeploymentId;
            ClearAll();
        }
        bool alive = health.IsAlive;
        // One cold stack gives 0.55, two give 0.775, and three or more give 1 because Lerp clamps.
        // No chill remaining gives 0.
        float target = alive && health.VisualChillRemaining > 0f ? Mathf.Lerp(.55f, 1f, (health.VisualColdStacks - 1) / 2f) : 0f;
        // At a FadeSpeed of 4 per second, going from 0 to full intensity takes 0.25 s.
        intensity = Mathf.MoveTowards(intensity, target, Time.deltaTime * FadeSpeed);
        // On death, particles are cleared and intensity snaps to 0, so nothing fades back in.
        if (!alive)
        {
            if (LiveParticles > 0) ClearAll();
            intensity = 0f;
            return;
        }
        // frostArmor is parallel to frost, index for index, so each emitter is driven against its
        // own surface.
        for (int i = 0; i < frost.Count; i++) { var a = frostArmor[i]; Drive(frost[i], a, intensity, a != null && a.enabled && a.gameObject.activeInHierarchy, FrostLife * .75f); }
        Drive(mist, mistArmor, intensity, mistArmor != null && mistArmor.enabled && mistArmor.gameObject.activeInHierarchy, MistLife * .9f);
    }

    void ClearAll()
    {
        foreach (var f in frost) if (f != null) f.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (mist != null) mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
    void OnDisable() { ClearAll(); }

    /// <summary>
    /// Destroys the child emitters, then gives up this instance's share of the shared material.
    /// </summary>
    void OnDestroy()
    {
        foreach (var f in frost) if (f != null) Destroy(f.gameObject);
        if (mist != null) Destroy(mist.gameObject);
        frost.Clear(); mist = null;
        Release();
    }

    void Lease()
    {
        // The leased flag ensures that repeated RefreshActive calls count this instance only once.
        if (leased) return;
        leased = true; users++;
        if (glow != null) return;
        var shader = Shader.Find("Lanratix/CombatGlow");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        soft = new Texture2D(32,32,TextureFormat.RGBA32,false) { name = "Punto suave de escarcha" };
        var pixels = new Color[1024];
        for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
        {
            // Maps each pixel into -1..1 around the centre at 15.5. Alpha is (1 - distance)^1.6,
            // so the centre is near 1, a pixel at distance 0.5 gets about 0.33, and the corners
            // are 0.
            var p = new Vector2((x - 15.5f) / 15.5f, (y - 15.5f) / 15.5f);
            pixels[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - p.magnitude), 1.6f));
        }
        soft.SetPixels(pixels); soft.Apply();
        glow = new Material(shader) { name = "Escarcha fina de particulas", mainTexture = soft };
    }

    void Release()
    {
        if (!leased) return;
        leased = false; users--;
        // Only the last lessee to release destroys the shared texture and material.
        if (users > 0) return;
        users = 0;
        if (glow != null) Destroy(glow);
        if (soft != null) Destroy(soft);
        glow = null; soft = null;
    }
}

/// <summary>Escarcha de un mech congelado: el nombre con que la añaden PracticeTarget y las pruebas de frío.</summary>
public sealed class MechFrost : MechIceCrystals { }
