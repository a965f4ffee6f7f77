using UnityEngine;

/// <summary>Booster flame: particles are stamped on the ground where the nozzle has been, leaving a
/// burning trail behind the unit that dies out when it stands still. A point light follows the centre
/// of the jet.</summary>
public sealed class DeathAngelFlames : MonoBehaviour
{
    public const float TrailLifetime = 2.4f;
    /// <summary>
    /// Distance travelled between ground stamps, in world units.
    /// </summary>
    const float Spacing = 0.35f;

    ParticleSystem flames;
    Material material;
    Light glow;
    Vector3 previous;
    bool burning;
    float carried;

    void Build()
    {
        material = new Material(Shader.Find("Lanratix/AngelGroundFlame"))
        { name = "Ángel · llama azul amarilla roja", mainTexture = Resources.Load<Texture2D>("UI/AbilityFlame") };

        var flame = new GameObject("Estela de fuego sobre el suelo");
        flame.transform.SetParent(transform, false);
        flames = flame.AddComponent<ParticleSystem>();
        // Stopped and cleared as soon as it is added, so nothing plays before it is configured.
        flames.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // Stamps are never moved after they are emitted; each keeps its own random size.
        var main = flames.main;
        // Looping keeps the system alive for as long as stamps are being added by Emit.
        main.playOnAwake = false; main.loop = true;
        main.startLifetime = TrailLifetime; main.startSpeed = 0f;
        main.startSize3D = true;
        main.startSizeX = new ParticleSystem.MinMaxCurve(.55f, .85f);
        main.startSizeY = new ParticleSystem.MinMaxCurve(.75f, 1.25f); // along the heading: shattered short segments
        main.startSizeZ = new ParticleSystem.MinMaxCurve(1f);
        main.startColor = new Color(1, 1, 1, .85f); main.maxParticles = 1000;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Emission is off because every particle comes from Stamp.
        var emission = flames.emission; emission.enabled = false;
        var shape = flames.shape; shape.enabled = false;
        var size = flames.sizeOverLifetime; size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, .65f), new Keyframe(.1f, 1f), new Keyframe(.7f, .85f), new Keyframe(1f, 0f)));
        var color = flames.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(.7f, 0f), new GradientAlphaKey(.85f, .12f), new GradientAlphaKey(.6f, .65f), new GradientAlphaKey(0f, 1f) });
        color.color = gradient;
        var renderer = flames.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.VerticalBillboard;
        // The pivot lifts the billboard by half its size so the flame stands on the stamped point
        // rather than being centred on it.
        renderer.pivot = new Vector3(0f, .5f, 0f);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // Point light, never a cone: where the nozzle is.
        var lightObj = new GameObject("Resplandor del fuego en suelo");
        lightObj.transform.SetParent(transform, false);
        glow = lightObj.AddComponent<Light>();
        glow.color = new Color(1f, .42f, .08f);
        glow.range = 3f; glow.intensity = Spacing;
        glow.enabled = false;
    }

    public void SetBurning(bool on)
    {
        // Built lazily on first ignition. Turning the flame off before it has ever burned builds
        // nothing.
        if (on && flames == null) Build();
        burning = on;
        // Resetting previous and carried keeps the first frame from trailing back to a stale
        // position.
        previous = transform.position;
        carried = 0f;
        if (flames != null)
        {
            // Ignition clears the old trail and stamps immediately. Stopping only ends emission,
            // so the existing stamps fade out.
            if (on) { flames.Clear(); flames.Play(); Stamp(previous); }
            else flames.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        if (glow != null) glow.enabled = on;
    }

    /// <summary>The flame belongs on the bed. Any collider that is not this unit, a target or a barrier
    /// counts.</summary>
    bool Ground(Vector3 at, out Vector3 point)
    {
        // The ray covers from 2 above to 6 below the point and skips triggers and the Ignore
        // Raycast layer.
        RaycastHit[] hits = Physics.RaycastAll(at + Vector3.up * 2f, Vector3.down, 8f,
            ~LayerMask.GetMask("Ignore Raycast"), QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order. Sorting nearest first makes the first
        // qualifying hit the highest bed.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits)
            if (!h.collider.transform.IsChildOf(transform) && h.collider.GetComponentInParent<PracticeTarget>() == null && h.collider.GetComponentInParent<BarrierShield>() == null && h.normal.y >= .45f) // a level bed, not a wall or a leaning scrap column
            {
                // A slight lift keeps the stamp from z-fighting with the ground.
                point = h.point + Vector3.up * .025f;
                return true;
            }
        point = default;
        return false;
    }

    // Three particles across the jet: only the centre one carries the light, the flanks just fatten
    // the flame into a river of fire.
    void Stamp(Vector3 at)
    {
        for (int lane = -1; lane <= 1; lane++)
        {
            Vector3 ground;
            // The lanes sit at -0.32, 0 and 0.32 along the unit's right. A lane with no ground is
            // skipped.
            if (!Ground(at + transform.right * (lane * 0.32f), out ground)) continue;
            flames.Emit(new ParticleSystem.EmitParams { position = ground, velocity = Vector3.zero }, 1);
            // If the centre lane finds no ground, the light stays where it was.
            if (lane == 0) { glow.transform.position = ground + Vector3.up * .25f; glow.enabled = burning; }
        }
    }

    void LateUpdate()
    {
        Vector3 at = transform.position, moved = at - previous;
        if (burning)
        {
            // A jump of more than 10 units (squared 100) in one frame clears the trail instead of
            // stamping across the gap.
            if (moved.sqrMagnitude > 100f) { flames.Clear(); carried = 0f; } // a reset / a respawn
            else
            {
                float along = moved.magnitude;
                // A unit standing still adds no stamps, so the trail dies out after TrailLifetime.
                if (along > .001f)
                {
                    // carried is the distance since the last stamp. With carried 0.1 and along 0.5
                    // there is one stamp at 0.25, and carried becomes 0.6 % 0.35 = 0.25.
                    for (float dist = Spacing - carried; dist <= along; dist += Spacing)
                        Stamp(Vector3.Lerp(previous, at, dist / along));
                    carried = (carried + along) % Spacing;
                }
            }
            // Flicker of roughly 0.28 to 0.48.
            glow.intensity = 0.28f + Mathf.PerlinNoise(Time.time * 13f, 0f) * 0.2f;
        }
        // Updated even while not burning, so the jump check always compares against the last
        // frame.
        previous = at;
    }

    void OnDisable()
    {
        burning = false;
        if (flames != null) flames.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (glow != null) glow.enabled = false;
    }

    /// <summary>
    /// The material is created in Build, so it is destroyed along with this component.
    /// </summary>
    void OnDestroy()
    { if (material != null) Object.Destroy(material); }
}
