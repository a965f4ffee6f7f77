/*
 * Fires a guided dart from a muzzle, moves it every frame and, on the first collider it may hit,
 * applies damage, plays an explosion and destroys itself. Launch does all setup: it picks an aim
 * direction, tilts and offsets it by round parity, adds a GemelasHoming component that supplies
 * each frame's movement, tints the renderers and adds a trail and smoke. Update asks the homing
 * step for movement, checks for contacts before moving, and hands the first valid collider to
 * Embed, which splits damage into impact and splash and then calls Dispose. NemesisDartEffects
 * builds the shared glow and smoke materials once, and the effects, sounds and pooled impact
 * visuals the dart uses.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class NemesisDart : MonoBehaviour
{
    /// <summary>
    /// Shared by every dart; Launch pre-increments it, so the first dart gets 1000000001.
    /// </summary>
    static int nextFlightId = 1000000000;
    int flightId;
    /// <summary>
    /// Snapshot of the dart for a BattleRocketState; pilot is null when the owner or its Pilot is
    /// missing.
    /// </summary>
    public HangarGeneralChat.BattleRocketState CaptureFlight()
    {
        return new HangarGeneralChat.BattleRocketState
        {
            id = flightId,
            nemesis = true,
            energy = energy,
            pilot = owner?.Pilot?.RemotePilotCode,
            position = transform.position,
            facing = transform.rotation,
            launchPosition = origin
        };
    }
    public const float VisibleLength = .45f, LaunchPitch = 10f, Reload = 7, Fuse = 0, Speed = 100, Range = 100;
    public const float Interval = .3821656f, TurnRate = 160, BoostSeconds = .06f, TurnRamp = .18f, LostAngle = 110, SmokeLife = .45f;
    public bool Embedded { get; private set; }
    public float DetonateAt { get; private set; }
    public PracticeTarget Host { get; private set; }
    public int RoundIndex { get; private set; }
    GemelasHoming homing;
    int energy;
    PracticeTarget owner, tracked;
    MechBattleRun run;
    public PracticeTarget Tracked => tracked;
    /// <summary>
    /// True only while a homing component exists, is guiding and the dart has not embedded.
    /// </summary>
    public bool Steering => homing != null && homing.IsGuiding && !stuck;
    /// <summary>
    /// blast is the whole damage of this round; Embed splits it, and Detonate applies it whole.
    /// </summary>
    int team, targetDeployment, trackedDeployment, blast;
    Vector3 direction, origin;
    float traveled, launchedAt;
    BarrierShield shield;
    bool stuck; Renderer[] surfaces; MaterialPropertyBlock properties; TrailRenderer trail; ParticleSystem smoke;

    /// <summary>
    /// Returns null when there is no muzzle or owner, or the owner is dead; throws when the dart
    /// prefab resource cannot be loaded.
    /// </summary>
    public static NemesisDart Launch(Transform muzzle, PracticeTarget owner, WeaponRankSpec spec, Ray aim, int index, PracticeTarget target = null)
    {
        if (muzzle == null || owner == null || !owner.IsAlive) return null;
        var revolver = muzzle.GetComponentInParent<NemesisRevolverVisual>();
        // A revolver visual may swap in a different muzzle; if Discharge returns null, the given
        // muzzle is kept.
        if (revolver != null) muzzle = revolver.Discharge() ?? muzzle;
        var source = Resources.Load<GameObject>("NemesisDart");
        if (source == null) throw new InvalidOperationException("Falta modelo de dardo Némesis");
        // Aims at the torso of a given target, or else at the point CombatAim resolves from the
        // ray for the owner's team.
        Vector3 targetDirection = target != null ? GemelasTargetLock.Torso(target) : CombatAim.Point(aim, owner.Team);
        // If the aim point sits on the muzzle, normalizing yields a zero vector, so the muzzle's
        // own forward is used.
        Vector3 forward = (targetDirection - muzzle.position).normalized; if (forward.sqrMagnitude < .001f) forward = muzzle.forward;
        var go = Instantiate(source, muzzle.position, Quaternion.LookRotation(forward)); go.name = "Dardo Némesis · " + (index + 1);
        go.transform.localScale *= .81818175f;
        var dart = go.AddComponent<NemesisDart>();
        dart.flightId = ++nextFlightId;
        dart.energy = spec.Energy;
        dart.owner = owner;
        dart.run = owner.Pilot?.CurrentRun;
        dart.team = owner.Team; dart.origin = muzzle.position; dart.direction = forward; dart.RoundIndex = index;
        dart.blast = NemesisCatalog.RoundDamage(spec, index);
        // A target on the owner's team still sets the aim direction but is never tracked.
        if (target != null && target.Team != owner.Team) { dart.tracked = target; dart.trackedDeployment = target.DeploymentId; }
        dart.launchedAt = Time.time;
        // side is the horizontal axis across the flight path; when forward is nearly vertical the
        // cross product vanishes and muzzle.right stands in.
        Vector3 up = Vector3.up; Vector3 side = Vector3.Cross(up, forward); if (side.sqrMagnitude < .0001f) side = muzzle.right;
        // Pitches the path up by LaunchPitch around that axis, then offsets it sideways: even
        // indices go 0.12 toward muzzle.right, odd ones 0.12 the other way, so paired rounds split
        // apart.
        Vector3 launch = Quaternion.AngleAxis(-LaunchPitch, side) * forward + muzzle.right * (index % 2 == 0 ? .12f : -.12f);
        Vector3 launchDirection = launch.normalized; go.transform.rotation = Quaternion.LookRotation(launchDirection);
        // The element flag follows the same even/odd split as the sideways offset.
        dart.homing = go.AddComponent<GemelasHoming>(); dart.homing.SetOwner(owner.transform); dart.homing.SetElement(index % 2 == 0); dart.homing.Radius = .5f;
        dart.homing.Initialize(launchDirection, dart.tracked, Speed, Range); dart.direction = launchDirection;
        // properties is kept as a scratch block for the emission pulse in Update.
        dart.surfaces = go.GetComponentsInChildren<Renderer>(); dart.properties = new MaterialPropertyBlock();
        foreach (var surface in dart.surfaces)
        {
            // Reads each renderer's current block first, so the properties that are not set here
            // are kept.
            var props = new MaterialPropertyBlock(); surface.GetPropertyBlock(props);
            props.SetColor("_Color", new Color(.035f, .045f, .055f)); props.SetColor("_EmissionColor", new Color(.03f, .4f, .47f));
            surface.SetPropertyBlock(props);
        }
        // Layer 2 is left out of the ~4 mask that Update's overlap and cast use, so the dart never
        // detects its own colliders.
        foreach (var child in go.GetComponentsInChildren<Transform>()) child.gameObject.layer = 2;
        dart.trail = go.AddComponent<TrailRenderer>(); dart.trail.sharedMaterial = NemesisDartEffects.Glow;
        dart.trail.time = .16f; dart.trail.minVertexDistance = .03f; dart.trail.startWidth = .085f; dart.trail.endWidth = 0;
        dart.trail.startColor = new Color(.02f, 1, .9f, .7f); dart.trail.endColor = new Color(.02f, .8f, .75f, 0);
        dart.trail.shadowCastingMode = ShadowCastingMode.Off;
        dart.smoke = NemesisDartEffects.Smoke(go.transform);
        // Tells the owner's lock component, if any, that the shot was fired; target may be null
        // here.
        owner.GetComponent<GemelasTargetLock>()?.ConfirmShot(target);
        // Plays the shot as the player's own sound only when the pilot is human.
        NemesisDartEffects.Sound("Shot", go.transform.position, owner.Pilot?.IsHuman == true);
        return dart;
    }

    /// <summary>
    /// Skips the owner's own hierarchy, untargetable or friendly targets, and friendly shields on
    /// the collider itself.
    /// </summary>
    bool Ignore(Collider body)
    {
        if (owner != null && body.transform.IsChildOf(owner.transform)) return true;
        var target = body.GetComponentInParent<PracticeTarget>();
        if (target != null && (!target.IsTargetable || target.Team == team)) return true;
        var ownShield = body.GetComponent<BarrierShield>(); return ownShield != null && ownShield.Team == team;
    }
    void Update()
    {
        if (stuck)
        {
            // While embedded, the dart is dropped without exploding if its host dies or its
            // deployment id changes.
            if (Host != null && (!Host.IsAlive || Host.DeploymentId != targetDeployment)) { Dispose(); return; }
            if (transform.parent == null) { Dispose(); return; }
            var left = DetonateAt - Time.time; if (left <= 0) { Detonate(); return; }
            // (sin+1)/2 lies in 0..1 and is cubed, so the pulse runs from 0.25 to 1; at sin 0 it
            // is 0.25+0.75·0.125 ≈ 0.34. It speeds up from 15 to 32 rad/s in the last 0.7 s.
            float pulse = .25f + .75f * Mathf.Pow((Mathf.Sin(Time.time * (left < .7f ? 32 : 15)) + 1) * .5f, 3);
            foreach (var surface in surfaces) if (surface != null) { surface.GetPropertyBlock(properties); properties.SetColor("_EmissionColor", new Color(.07f, .9f, 1) * pulse); surface.SetPropertyBlock(properties); }
            return;
        }
        // Without homing, the straight step is clamped to the remaining range: at traveled 99.5
        // and a 0.016 s frame, min(1.6, 0.5) gives 0.5.
        Vector3 move = homing != null ? homing.NextStep(Time.deltaTime) : direction * Mathf.Min(Speed * Time.deltaTime, Range - traveled);
        // direction is updated only for a non-zero step, which avoids dividing by a tiny
        // magnitude.
        float step = move.magnitude; if (step > 1e-5f) direction = move / step;
        // Contacts the dart already touches are checked before the cast, with ClosestPoint as the
        // embed point.
        foreach (var body in Physics.OverlapSphere(transform.position, .035f, ~4, QueryTriggerInteraction.Ignore))
            if (!Ignore(body)) { Embed(body, body.ClosestPoint(transform.position)); return; }
        var hits = Physics.SphereCastAll(transform.position, .035f, direction, step, ~4, QueryTriggerInteraction.Ignore);
        // SphereCastAll returns hits in no set order, so they are sorted to embed on the nearest
        // hit that is not ignored.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits) if (!Ignore(hit.collider)) { Embed(hit.collider, hit.point); return; }
        transform.position += move; traveled += step;
        // The dart is removed at full range or when the homing reports expiry.
        if (traveled >= Range || (homing != null && homing.Expired)) Dispose();
    }
    /// <summary>
    /// Picks the skinned-mesh bone nearest to the point, by squared distance; with no bones it
    /// keeps the target's root transform.
    /// </summary>
    Transform Attachment(PracticeTarget target, Vector3 point)
    {
        Transform best = target.transform; float distance = float.PositiveInfinity;
        foreach (var skinned in target.GetComponentsInChildren<SkinnedMeshRenderer>()) foreach (var bone in skinned.bones)
            if (bone != null) { float d = (bone.position - point).sqrMagnitude; if (d < distance) { distance = d; best = bone; } }
        return best;
    }
    void StopSmoke()
    {
        // Emission stops and the smoke is unparented, so world-space puffs outlive the dart; it is
        // destroyed 0.6 s later and the field is cleared, so a second call does nothing.
        if (smoke == null) return; var emission = smoke.emission; emission.enabled = false; smoke.transform.SetParent(null, true); UnityEngine.Object.Destroy(smoke.gameObject, .6f); smoke = null;
    }
    void Embed(Collider body, Vector3 point)
    {
        // Guards against a second embed in the same frame.
        if (stuck) return; stuck = true;
        Host = body.GetComponentInParent<PracticeTarget>(); shield = body.GetComponent<BarrierShield>();
        // splash is the rest of the blast: with a blast of 100 and an impact share of 60, splash
        // is 40.
        int impact = NemesisCatalog.ImpactDamage(blast), splash = blast - impact;
        // Enemy targets take the split damage; otherwise an enemy shield struck directly takes the
        // whole blast.
        if (Host != null && Host.IsTargetable && Host.Team != team)
        {
            // Splash is rescaled from the host's armor facing against the direction from the host
            // to the launch origin.
            splash = PracticeTarget.RearDamage(splash, Host.ArmorForward, origin - Host.transform.position);
            bool hit = Host.Receive(impact, team, origin, owner, run, true, true);
            // Splash lands only if the host survived the impact; either hit counts for the sight
            // record.
            if (Host.IsAlive) hit |= Host.Receive(splash, team, origin, owner, run, false, true);
            if (hit) NemesisImpactSight.Record(owner, Host);
        }
        else if (shield != null && shield.Team != team) shield.Receive(blast, team);
        transform.position = point;
        // The impact is reported to a DedicatedBattleWorker only if one exists in the scene; it is
        // looked up on every impact.
        UnityEngine.Object.FindAnyObjectByType<DedicatedBattleWorker>()?.RecordGuidedFamilyImpact(point, false);
        NemesisDartEffects.Explosion(point);
        Dispose();
    }
    void Detonate()
    {
        // The full blast lands only on an enemy host still in the deployment the dart recorded;
        // otherwise an enemy shield gets it.
        if (Host != null && Host.IsTargetable && Host.DeploymentId == targetDeployment && Host.Team != team) Host.Receive(blast, team, origin, owner, run, false, true);
        else if (shield != null && shield.Team != team) shield.Receive(blast, team);
        UnityEngine.Object.FindAnyObjectByType<DedicatedBattleWorker>()?.RecordGuidedFamilyImpact(transform.position, false);
        NemesisDartEffects.Explosion(transform.position);
        Dispose();
    }
    /// <summary>
    /// Smoke must be detached before the dart is destroyed, or it would be destroyed along with it.
    /// </summary>
    void Dispose() { StopSmoke(); Destroy(gameObject); }
}
public static class NemesisDartEffects
{
    static Material glow;
    public static Material Glow
    {
        get
        {
            // Built once on first use and then shared by trails, smoke and explosions.
            if (glow != null) return glow;
            glow = new Material(Shader.Find("Lanratix/CombatGlow"));
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var pixels = new Color[1024];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                // Radial alpha around the texture centre: pixel (15,15) has d ≈ 0.046, giving
                // alpha ≈ 0.95; corner (0,0) has d ≈ 1.41, clamped to 0.
                float d = new Vector2((x - 15.5f) / 15.5f, (y - 15.5f) / 15.5f).magnitude;
                pixels[y * 32 + x] = new Color(1, 1, 1, Mathf.Clamp01(1 - d));
            }
            texture.SetPixels(pixels); texture.Apply(); glow.mainTexture = texture;
            return glow;
        }
    }

    static Material smokeMaterial;
    public static Material SmokeMaterial
    {
        get
        {
            if (smokeMaterial != null) return smokeMaterial;
            var shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            // Falls back to a copy of Glow when the legacy particle shader is not found.
            smokeMaterial = shader != null ? new Material(shader) : new Material(Glow);
            smokeMaterial.mainTexture = Glow.mainTexture;
            // The tint is set only on shaders that declare _TintColor.
            if (smokeMaterial.HasProperty("_TintColor")) smokeMaterial.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
            return smokeMaterial;
        }
    }

    /// <summary>
    /// Trail smoke sits 0.27 behind the dart and simulates in world space, so puffs stay where they
    /// were emitted.
    /// </summary>
    public static ParticleSystem Smoke(Transform dart)
    {
        var go = new GameObject("Humo del misil"); go.layer = 2;
        go.transform.SetParent(dart, false);
        go.transform.localPosition = Vector3.back * .27f;
        // The new system is stopped before setup, and only played once configured.
        var puff = go.AddComponent<ParticleSystem>(); puff.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = puff.main; main.loop = true; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = .45f; main.startSpeed = 0; main.startSize = new ParticleSystem.MinMaxCurve(.12f, .2f);
        main.startColor = new Color(.02f, .9f, .8f, .48f); main.maxParticles = 240;
        // Emits 5 puffs per unit travelled and none over time, so a stationary dart leaves no
        // smoke.
        var emission = puff.emission; emission.rateOverTime = 0; emission.rateOverDistance = 5;
        var shape = puff.shape; shape.enabled = false;
        // Each puff grows from 0.6 to 2.4 times its start size over its life.
        var size = puff.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.EaseInOut(0, .6f, 1, 2.4f));
        var color = puff.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        // Alpha fades in over the first 12% of life and out by the end.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .12f), new GradientAlphaKey(0, 1) });
        color.color = gradient;
        var renderer = go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = SmokeMaterial; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        puff.Play();
        return puff;
    }
    public static void Sound(string type, Vector3 point, bool own)
    {
        // Loads the clip by type name; Shot goes to the dart-shot player, any other type to
        // NormalShot.
        var clip = Resources.Load<AudioClip>("Audio/NemesisDart" + type);
        if (type == "Shot") CombatAudio.NemesisDartShot(clip, point, own); else CombatAudio.NormalShot(clip, point, own);
    }
    public static void Explosion(Vector3 point)
    {
        // With no graphics device, neither the effect nor its sound plays.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return;
        }
        // When the pool replays a stored impact, only the sound is added.
        if (CombatVisualPool.Replay("NemesisImpact", point, .6f)) { Sound("Explosion", point, false); return; }
        var go = new GameObject("Explosión compacta · dardo"); go.transform.position = point;
        // Stopped first because a particle system's duration cannot be changed while it plays.
        var fire = go.AddComponent<ParticleSystem>(); fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = fire.main; main.loop = false; main.duration = .1f; main.startLifetime = new ParticleSystem.MinMaxCurve(.12f, .3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1, 3); main.startSize = new ParticleSystem.MinMaxCurve(.045f, .13f);
        main.startColor = new Color(1, .65f, .22f, .8f); main.maxParticles = 14;
        // A single burst of 12 particles at time 0, within the 14-particle cap.
        var emission = fire.emission; emission.rateOverTime = 0; emission.SetBursts(new[] { new ParticleSystem.Burst(0, 12) });
        var shape = fire.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .08f;
        var renderer = go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = Glow; renderer.shadowCastingMode = ShadowCastingMode.Off; fire.Play();
        var smoke = new GameObject("Humo breve de dardo"); smoke.transform.position = point;
        var puff = smoke.AddComponent<ParticleSystem>(); puff.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = puff.main; m.loop = false; m.duration = .1f; m.startLifetime = .5f; m.startSpeed = .35f; m.startSize = .18f;
        m.startColor = new Color(.23f, .23f, .25f, .12f); m.maxParticles = 4;
        var e = puff.emission; e.rateOverTime = 0; e.SetBursts(new[] { new ParticleSystem.Burst(0, 4) });
        smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = Glow; puff.Play();
        // The smoke is parented under the fire object, so the pool keeps both as one object.
        smoke.transform.SetParent(go.transform, true);
        // Handed to the pool under the same key that Replay checks above.
        CombatVisualPool.Retain(go, "NemesisImpact", .6f);
        Sound("Explosion", point, false);
    }
}
