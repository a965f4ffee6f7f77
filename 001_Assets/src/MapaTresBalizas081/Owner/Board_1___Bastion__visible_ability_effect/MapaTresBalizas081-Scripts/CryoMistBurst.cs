/*
 * Plays a short icy burst at a world position using three parts: a mist particle system fed only
 * by hand-placed particles, a child glow system that releases eight soft sprites, and a brief
 * point light. Create first asks CombatVisualPool to replay a pooled burst under a key built from
 * the radius. Only when that fails does it build a new object, configure it once in Build, and
 * hand it to the pool for Lifetime seconds. Build ends by calling Replay, which re-fires all three
 * parts, and Update switches the light off once its tenth of a second has passed.
 */
using System.Globalization;
using UnityEngine;

public sealed class CryoMistBurst : MonoBehaviour
{
    private float radius;
    public const float Lifetime = 2.2f;
    public ParticleSystem Mist { get; private set; }
    private ParticleSystem glow;
    private Light flashLight;
    private float flashUntil;
    public static CryoMistBurst Create(Vector3 position, float radius, Material material, Material glowMaterial)
    {
        // The key uses the radius as passed, formatted round-trip with the invariant culture.
        // Callers asking for 8 and for 10 therefore get separate pooled objects, even though both
        // build at the clamped radius 6.
        if (CombatVisualPool.Replay("CryoImpact:" + radius.ToString("R", CultureInfo.InvariantCulture), position, Lifetime, out GameObject reusedEffect)) return reusedEffect.GetComponent<CryoMistBurst>();
        GameObject go = new GameObject("Burbuja de bruma azul de hielo");
        go.transform.position = position;
        var burst = go.AddComponent<CryoMistBurst>();
        // The radius is clamped to 1..6 and later sets the mist particle speeds and the light
        // range, which runs from 1.5 to 9.
        burst.Build(Mathf.Clamp(radius, 1f, 6f), material, glowMaterial);
        CombatVisualPool.Retain(go, "CryoImpact:" + radius.ToString("R", CultureInfo.InvariantCulture), Lifetime);
        return burst;
    }
    void Build(float radius, Material material, Material glowMaterial)
    {
        this.radius = radius;
        Mist = gameObject.AddComponent<ParticleSystem>();
        // Stopped and cleared so the system only runs when Replay plays it; emission and shape are
        // turned off below, so every mist particle comes from Replay's Emit calls.
        Mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = Mist.main;
        m.loop = false; m.playOnAwake = false; m.duration = .1f; m.startLifetime = 1.6f;
        m.startSpeed = 0f; m.startSize = 1f; m.startColor = Color.white;
        m.simulationSpace = ParticleSystemSimulationSpace.World; m.maxParticles = 64; m.gravityModifier = 0f;
        var emission = Mist.emission; emission.enabled = false;
        var shape = Mist.shape; shape.enabled = false;
        var color = Mist.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(new Color(.75f,.96f,1f),0), new GradientColorKey(new Color(.45f,.85f,1f),.35f), new GradientColorKey(new Color(.40f,.78f,1f),1) }, new[] { new GradientAlphaKey(.12f,0), new GradientAlphaKey(.32f,.16f), new GradientAlphaKey(.17f,.55f), new GradientAlphaKey(0,1) });
        color.color = gradient;
        var size = Mist.sizeOverLifetime; size.enabled = true;
        // Each mist particle grows from 0.45 to 1.8 times its start size over its life, so the
        // cloud swells while the gradient fades it out.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0,.45f),new Keyframe(.25f,1),new Keyframe(1,1.8f)));
        var velocity = Mist.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World; velocity.y = .55f;
        var noise = Mist.noise; noise.enabled = true; noise.strength = .25f; noise.frequency = .6f; noise.scrollSpeed = .35f;
        var renderer = GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material; renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        var glowObj = new GameObject("Luz suave dentro de la bruma"); glowObj.transform.SetParent(transform, false);
        glow = glowObj.AddComponent<ParticleSystem>();
        glow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var gm = glow.main; gm.loop = false; gm.playOnAwake = false; gm.duration=.1f; gm.startLifetime = .9f; gm.startSpeed = .6f; gm.startSize = 1.8f; gm.startColor = new Color(.18f,.7f,1f,.30f); gm.maxParticles = 8;
        // The glow has no steady emission; each play releases all eight sprites at once.
        var ge = glow.emission; ge.rateOverTime = 0; ge.SetBursts(new[] { new ParticleSystem.Burst(0,8) });
        var gs = glow.shape; gs.shapeType = ParticleSystemShapeType.Sphere; gs.radius = .15f;
        var gc = glow.colorOverLifetime; gc.enabled = true;
        var ga = new Gradient(); ga.SetKeys(new[] { new GradientColorKey(Color.white,0), new GradientColorKey(Color.white,1) }, new[] { new GradientAlphaKey(.65f,0), new GradientAlphaKey(0,1) });
        gc.color = ga;
        var gsize = glow.sizeOverLifetime; gsize.enabled = true; gsize.size = new ParticleSystem.MinMaxCurve(1f,AnimationCurve.Linear(0,.5f,1,2.6f));
        var gr = glow.GetComponent<ParticleSystemRenderer>(); gr.sharedMaterial = glowMaterial; gr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; gr.receiveShadows=false;
        glow.Play();
        var flash = new GameObject("Destello de aire frio"); flash.transform.SetParent(transform,false);
        flashLight = flash.AddComponent<Light>(); flashLight.color = new Color(.2f,.65f,1f); flashLight.intensity = 1.8f; flashLight.range = radius*1.5f; flashLight.shadows = LightShadows.None;
        // Replay uses Mist, glow and flashLight, so it can only run after all three are set here.
        Replay();
    }
    public void Replay()
    {
        // Clearing first removes particles left from an earlier replay, so a reused burst starts
        // empty.
        Mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); Mist.Play();
        const int count = 60;
        for (int index = 0; index < count; index++)
        {
            // y steps evenly from 0.983 at index 0 to -0.983 at index 59 while the angle advances
            // a fixed step, so the 60 directions spiral over a sphere; sqrt(1 - y*y) keeps each
            // direction unit length.
            float y = 1f - 2f * (index + .5f) / count;
            float angle = index * 2.399963f;
            Vector3 direction = new Vector3(Mathf.Cos(angle) * Mathf.Sqrt(1 - y * y), y, Mathf.Sin(angle) * Mathf.Sqrt(1 - y * y));
            // Every fifth particle, 12 of the 60, is a slower, larger, half-transparent ribbon
            // moving at 0.55. The rest move at radius times 0.35, 0.45 or 0.55, e.g. 1.8 for
            // radius 4 at index 1. Lifetimes range from 1.25 to 1.57 s.
            bool edgeRibbon = index % 5 == 0;
            Mist.Emit(new ParticleSystem.EmitParams {
                position = transform.position + direction * .18f,
                velocity = direction * (edgeRibbon ? .55f : radius * (.35f + (index % 3) * .10f)),
                startSize = edgeRibbon ? 1.45f : 1f, startLifetime = 1.25f + (index % 5) * .08f,
                startColor = new Color(1, 1, 1, edgeRibbon ? .55f : 1), rotation = index * 37
            }, 1);
        }
        // The flash lasts 0.1 s; Update turns it off.
        glow.Play(); flashLight.enabled = true; flashUntil = Time.time + .1f;
    }
    /// <summary>
    /// The null check covers frames before Build has created the light.
    /// </summary>
    void Update() { if (flashLight != null && Time.time >= flashUntil) flashLight.enabled = false; }
}
