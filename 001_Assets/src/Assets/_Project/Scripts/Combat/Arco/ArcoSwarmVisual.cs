/*
 * Drives the Arco nanobot swarm particles in three modes. Attach makes a charge ball on a muzzle
 * that SetCharge sizes. Launch makes a local flight that Update moves from origin to destination
 * and that destroys itself soon after arriving. CreateRemoteFlightVisual makes a reusable
 * remote-driven visual that Update never moves. Local flights report IsNetworkFlight and can be
 * snapshotted by CaptureFlight, and every instance shares one Sprites/Default material that the
 * comet trail also uses.
 */
using UnityEngine;

public sealed class ArcoSwarmVisual : MonoBehaviour
{
    private static Material material;
    private ParticleSystem particles;
    /// <summary>
    /// Shared counter that each Launch pre-increments, so flight ids differ within a run.
    /// </summary>
    private static int nextFlightId = 1500000000;
    private Vector3 origin, destination;
    private float started, duration;
    private bool flying;
    private bool remoteDriven;
    private int flightId;
    private int energy;
    private PracticeTarget owner;
    private PracticeTarget followedTarget;
    private int followedDeployment;
    public bool IsNetworkFlight => flying && !remoteDriven;
    public HangarGeneralChat.BattleRocketState CaptureFlight()
    {
        return new HangarGeneralChat.BattleRocketState
        {
            id = flightId,
            arco = true,
            energy = energy,
            pilot = owner?.Pilot?.RemotePilotCode,
            launchPosition = origin,
            position = transform.position,
            facing = Quaternion.LookRotation(destination - origin)
        };
    }

    public static GameObject CreateRemoteFlightVisual()
    {
        GameObject root = new GameObject("Arco — enjambre remoto reutilizable");
        root.layer = 2;
        ArcoSwarmVisual visual = root.AddComponent<ArcoSwarmVisual>();
        visual.remoteDriven = true;
        // Initialize must run before AddCometTrail so the shared material already exists when the
        // trail takes it.
        visual.Initialize(true);
        visual.AddCometTrail();
        var Main = visual.particles.main;
        Main.maxParticles = 96;
        var Emission = visual.particles.emission;
        Emission.rateOverTime = 400;
        return root;
    }

    public static ArcoSwarmVisual Attach(Transform muzzle)
    {
        GameObject pivot = new GameObject("Arco - carga");
        pivot.transform.SetParent(muzzle, false);
        ArcoSwarmVisual visual = pivot.AddComponent<ArcoSwarmVisual>();
        visual.Initialize(false);
        return visual;
    }

    public void Launch(Vector3 from, Vector3 to, int weaponEnergy = 6, PracticeTarget shooter = null, PracticeTarget tracked = null)
    {
        flightId = ++nextFlightId;
        energy = weaponEnergy;
        owner = shooter;
        origin = from;
        followedTarget = tracked;
        followedDeployment = tracked != null ? tracked.DeploymentId : 0;
        destination = to;
        started = Time.time;
        // Flight time scales at 75 units per second, clamped to 0.12–1.1 s. For example, 30 units
        // gives 0.4 s, while 150 units would give 2 s and is capped at 1.1.
        duration = Mathf.Clamp(Vector3.Distance(from, to) / 75f, 0.12f, 1.1f);
        transform.position = from;
        flying = true;
        // On a Null graphics device no particles or trail are added, so the flight still moves and
        // expires but draws nothing.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            Initialize(true);
            AddCometTrail();
        }
        if (Application.isPlaying)
            Object.Destroy(gameObject, duration + 0.28f);
    }

    private void AddCometTrail()
    {
        TrailRenderer trail = gameObject.AddComponent<TrailRenderer>();
        trail.sharedMaterial = material;
        trail.time = 0.25f;
        trail.minVertexDistance = 0.12f;
        trail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.8f), new Keyframe(0.4f, 0.32f), new Keyframe(1f, 0f));
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(new Color(0.65f, 0.95f, 1f), 0f), new GradientColorKey(new Color(0.05f, 0.45f, 1f), 1f) },
            new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0.35f, 0.35f), new GradientAlphaKey(0f, 1f) });
        trail.colorGradient = gradient;
    }

    private void Initialize(bool inFlight)
    {
        flying = inFlight;
        particles = gameObject.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared at once so it starts empty. Only in-flight swarms
        // are played at the end.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var Main = particles.main;
        // Local space keeps charge particles riding with the muzzle, while world space leaves
        // flight particles behind as a wake.
        Main.simulationSpace = flying ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
        Main.scalingMode = ParticleSystemScalingMode.Local;
        Main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.23f);
        Main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.045f);
        Main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.05f, 0.55f, 1f), new Color(0.8f, 0.95f, 1f));
        if (flying) Main.startLifetime = new ParticleSystem.MinMaxCurve(0.09f, 0.18f);
        Main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.9f);
        Main.maxParticles = 220;
        var Emission = particles.emission;
        Emission.rateOverTime = 850f;
        var Shape = particles.shape;
        Shape.shapeType = ParticleSystemShapeType.Sphere;
        Shape.radius = 0.52f;
        Shape.radiusThickness = 0.65f;
        ParticleSystemRenderer R = GetComponent<ParticleSystemRenderer>();
        if (material == null)
            material = new Material(Shader.Find("Sprites/Default"));
        R.sharedMaterial = material;
        if (flying)
            particles.Play();
    }

    public void SetCharge(float amount)
    {
        if (amount <= 0f)
        {
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return;
        }
        var Shape = particles.shape;
        // Mathf.Lerp clamps amount, so the radius runs from 0.19 to 0.52, and an amount of 0.5
        // gives 0.355. The Y scale wobbles by up to 12% over time.
        Shape.radius = Mathf.Lerp(0.19f, 0.52f, amount);
        Shape.scale = new Vector3(1f, 1f + 0.12f * Mathf.Sin(Time.time * 19f), 1f);
        if (!particles.isPlaying) particles.Play();
    }

    private void Update()
    {
        if (!flying || remoteDriven) return;
        float t = (Time.time - started) / duration;
        // During flight the destination tracks the target's torso, but only while the target is
        // alive and is still the same deployment, so a respawned target is not chased.
        if (t < 1f && followedTarget != null && followedTarget.IsAlive && followedTarget.DeploymentId == followedDeployment)
            destination = GemelasTargetLock.Torso(followedTarget);
        // Lerp clamps t, so after arrival the swarm stays at destination until it is destroyed.
        transform.position = Vector3.Lerp(origin, destination, t);
        // Emission stops on arrival, but live particles are kept so they can fade out.
        if (t >= 1f && particles != null && particles.isEmitting)
            particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }
}
