/*
 * Flies a guided missile, detects what it strikes and turns a hit into an area-damage event.
 * Launch builds the missile object, copies the shooter's team, run and aim component, and applies
 * a confirmed rank spec over the default constants. It also attaches the trail visual and plays
 * the shot sound. Each Update first checks for contact at the current position, then sweeps ahead
 * one frame's travel. The first valid hit either damages an enemy shield with the bonus or calls
 * Explode, which hands damage to a nanobot cloud and removes the missile. ApplyBlast is a
 * standalone area-damage routine with cover checks, and BlastVisual animates short-lived effect
 * objects.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Guided Star Breaker missile with area damage and a bonus against shields.</summary>
public class StormMissile : MonoBehaviour
{
    Vector3 direction;
    float distance;
    const float Speed = 80f, Range = 160f, BlastRadius = 7.5f;
    /// <summary>
    /// WorldMask has every layer bit set except bit 2, so all physics queries here skip layer 2.
    /// </summary>
    const int Damage = 13848, WorldMask = ~0b100;
    public const float MaximumRange = 160f;
    Material glow;
    System.Action<int> report;
    Transform flightVisual;
    const float FlightVisualScale = 1.5f;
    Vector3 presentationLane;
    StormManualAim manualAim;
    int launchDeployment;
    static GameObject detailedMissile;
    /// <summary>
    /// Shared by all missiles and pre-decremented, so the first missile gets id -1, the next -2,
    /// and so on.
    /// </summary>
    static int nextNetworkId;
    int networkId;
    MechBattleRun sourceRun;
    int shooterTeam;
    Transform shooter;
    Vector3 launchPosition;
    int hitDamage = Damage;
    float shotSpeed = Speed, shotRange = Range, blastRadius = BlastRadius, shieldBonus = .5f;
    /// <summary>
    /// The pilot code is filled only when the shooter has a PracticeTarget with a Pilot. Position
    /// comes from the offset visual rather than the root, so a remote view matches what is drawn.
    /// </summary>
    public HangarGeneralChat.BattleRocketState CaptureFlight()
    {
        return new HangarGeneralChat.BattleRocketState
        {
            id = networkId, starBreaker = true, pilot = shooter != null && shooter.GetComponent<PracticeTarget>()?.Pilot != null
                ? shooter.GetComponent<PracticeTarget>().Pilot.RemotePilotCode : null,
            position = flightVisual != null ? flightVisual.position : transform.position, facing = transform.rotation
        };
    }

    public Vector3 LaunchPosition => launchPosition;
    public int HitDamage => hitDamage;
    public float FlightSpeed => shotSpeed;
    public float DamageRadius => blastRadius;

    /// <summary>
    /// Without a spec, or with an unconfirmed one, the missile keeps the default damage, speed,
    /// range, radius and the 0.5 shield bonus.
    /// </summary>
    public static void Launch(Vector3 origin, Vector3 direction, Vector3 forward, Material glow, Material gold, Material dark, Material line, System.Action<int> report, int team = 0, Transform owner = null, WeaponRankSpec spec = null, Vector3 visualLane = default)
    {
        GameObject m = new GameObject("Star Breaker - misil en vuelo");
        m.transform.position = origin; m.transform.rotation = Quaternion.LookRotation(direction);
        StormMissile sc = m.AddComponent<StormMissile>(); sc.direction = direction; sc.glow = glow; sc.report = report;
        sc.shooterTeam = team; sc.shooter = owner; sc.sourceRun = owner != null ? owner.GetComponent<PracticeTarget>()?.Pilot?.CurrentRun : null;
        sc.launchPosition = origin; sc.manualAim = owner != null ? owner.GetComponent<StormManualAim>() : null; sc.launchDeployment = owner != null && owner.GetComponent<PracticeTarget>() != null ? owner.GetComponent<PracticeTarget>().DeploymentId : 0;
        if (spec != null && spec.Confirmed)
        {
            sc.hitDamage = spec.DamagePerMissile; sc.shotSpeed = spec.ProjectileSpeed;
            sc.shotRange = spec.MaximumRange; sc.blastRadius = spec.BlastRadius; sc.shieldBonus = spec.ShieldDamageBonus;
        }
        sc.networkId = --nextNetworkId;
        sc.flightVisual = AttachFlightVisual(m.transform);
        // The rotation is already set at this point, so the world-space lane becomes a local
        // offset that turns with the missile.
        sc.presentationLane = m.transform.InverseTransformDirection(visualLane);
        CombatAudio.Shot(origin, m, owner != null && owner.GetComponent<PracticeTarget>() != null && owner.GetComponent<PracticeTarget>().Pilot != null && owner.GetComponent<PracticeTarget>().Pilot.IsHuman);
    }

    /// <summary>
    /// The trail is added to the root, not to the offset child, so it traces the missile's true
    /// path. It lives 0.2 s and tapers from 0.21 to zero width.
    /// </summary>
    public static Transform AttachFlightVisual(Transform root)
    {
        Transform v = new GameObject("Misil y estela independientes").transform;
        v.SetParent(root, false);
        GameObject detailed = StarBreakerMissileVisual.Create(v);
        detailed.transform.localScale *= FlightVisualScale;
        TrailRenderer trail = root.gameObject.AddComponent<TrailRenderer>(); trail.time = 0.2f;
        trail.startWidth = 0.21f; trail.endWidth = 0f; trail.sharedMaterial = StarBreakerMissileVisual.TrailMaterial;
        trail.startColor = new Color(.65f, .08f, 1f, .8f); trail.endColor = new Color(.3f, 0f, .65f, 0f);
        return v;
    }

    static Transform Piece(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat)
    {
        GameObject o = GameObject.CreatePrimitive(type); o.transform.SetParent(parent, false);
        // The collider is disabled first because Destroy only takes effect at the end of the
        // frame, and physics queries could hit it until then.
        o.transform.localPosition = pos; o.transform.localScale = scale; Collider c = o.GetComponent<Collider>(); c.enabled = false; Destroy(c);
        o.GetComponent<Renderer>().sharedMaterial = mat; return o.transform;
    }

    void Update()
    {
        // Steering applies only while the aim component reports a point for the deployment id
        // captured at launch.
        if (manualAim != null && manualAim.TryPoint(launchDeployment, out Vector3 manualPoint))
        {
            direction = StormManualAim.Steer(direction, transform.position, manualPoint, Time.deltaTime);
            transform.rotation = Quaternion.LookRotation(direction);
        }

        // The overlap test catches colliders the missile already sits inside, which the following
        // sphere cast would not report.
        foreach (Collider c in Physics.OverlapSphere(transform.position, 0.15f, WorldMask,
                                                      QueryTriggerInteraction.Ignore))
        {
            if (shooter != null && c.transform.IsChildOf(shooter)) continue;
            PracticeTarget hitTarget = c.GetComponentInParent<PracticeTarget>();
            if (hitTarget != null && !hitTarget.IsTargetable) continue;
            BarrierShield s = c.GetComponent<BarrierShield>();
            if (s != null && s.Team == shooterTeam) continue;
            // A shield takes the bonus damage: with the defaults, 13848 × 1.5 = 20772. The
            // shield's owner is then passed as the protected target, so the blast spares it.
            if (s != null) { s.Receive(Mathf.RoundToInt(hitDamage * (1f + shieldBonus)), shooterTeam);
                Explode(c.ClosestPoint(transform.position), null, hitTarget); return; }
            Explode(c.ClosestPoint(transform.position), hitTarget); return;
        }

        // The step is clamped so the missile never travels past its range. For example, at 80
        // speed with dt 0.02 the step is 1.6, but at distance 159 it is 1.
        float step = Mathf.Min(shotSpeed * Time.deltaTime, shotRange - distance);
        RaycastHit[] sweep = Physics.SphereCastAll(transform.position, 0.11f, direction, step, WorldMask,
                                                    QueryTriggerInteraction.Ignore);
        // Sorting by distance makes the nearest valid collider win, whatever order the cast
        // returned.
        System.Array.Sort(sweep, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in sweep)
        {
            if (shooter != null && hit.collider.transform.IsChildOf(shooter)) continue;
            PracticeTarget target = hit.collider.GetComponentInParent<PracticeTarget>();
            if (target != null && !target.IsTargetable) continue;
            BarrierShield s = hit.collider.GetComponent<BarrierShield>();
            if (s != null && s.Team == shooterTeam) continue;
            if (s != null) { s.Receive(Mathf.RoundToInt(hitDamage * (1f + shieldBonus)), shooterTeam);
                Explode(hit.point, null, target); return; }
            Explode(hit.point, target); return;
        }
        transform.position += direction * step; distance += step;
        // The lane offset eases in over the first 3 m and stays full until 12 m. It then fades
        // linearly to zero at 24 m; at 18 m the fade factor is 0.5.
        if (flightVisual != null) flightVisual.localPosition = presentationLane
            * Mathf.SmoothStep(0f, 1f, distance / 3f) * Mathf.Clamp01((24f - distance) / 12f);
        // Running out of range ends the flight silently, with no explosion or damage.
        if (distance >= shotRange) { DetachSmoke(); Destroy(gameObject); }
    }

    /// <summary>
    /// Damage is not applied here directly. It goes to the nanobot cloud along with the radius, the
    /// launch point and the run captured at launch.
    /// </summary>
    void Explode(Vector3 p, PracticeTarget direct, PracticeTarget protectedTarget = null, MechBattleRun sourceRun = null)
    {
        PracticeTarget cloudOwner = shooter != null ? shooter.GetComponent<PracticeTarget>() : null;
        StarBreakerNanobotCloud.Spawn(p, shooterTeam, hitDamage, blastRadius, launchPosition, cloudOwner, direct,
            protectedTarget, this.sourceRun);
        // Each lookup searches the scene, and either recorder may be absent, in which case it is
        // skipped.
        FindAnyObjectByType<DedicatedBattleWorker>()?.RecordRocketImpact(p, false, blastRadius);
        FindAnyObjectByType<HangarGeneralChat>()?.RecordRocketImpact(p, false, blastRadius);
        report?.Invoke(0);
        CombatAudio.Explosion(p, false); DetachSmoke(); Destroy(gameObject);
    }

    void DetachSmoke()
    {
        // The smoke tail is unparented with its world position kept, so it outlives the destroyed
        // missile.
        StormSmokeTail tail = GetComponentInChildren<StormSmokeTail>();
        if (tail != null) tail.transform.SetParent(null, true);
    }

    /// <summary>
    /// Each PracticeTarget is counted once, even if several of its colliders fall in the sphere.
    /// Protected, untargetable and same-team targets are skipped. The return value counts the
    /// Receive calls that returned true.
    /// </summary>
    public static int ApplyBlast(Vector3 p, PracticeTarget direct, int team, Vector3 source,
                                 PracticeTarget attacker = null, int damage = Damage, float radius = 7.5f,
                                 PracticeTarget protectedTarget = null, MechBattleRun sourceRun = null)
    {
        int blasts = 0;
        HashSet<PracticeTarget> damaged = new HashSet<PracticeTarget>();
        foreach (Collider c in Physics.OverlapSphere(p, radius, WorldMask))
        {
            PracticeTarget t = c.GetComponentInParent<PracticeTarget>();
            if (t == null || t == protectedTarget || !t.IsTargetable || t.Team == team || !damaged.Add(t)) continue;
            Vector3 bodyCenter = c.bounds.center;
            if (t != direct)
            {
                bool shieldCovers = false;
                // The ray starts 0.12 up and 0.18 back toward the source, so it does not begin
                // inside the surface that was hit.
                Vector3 bodyOrigin = p + Vector3.up * 0.12f + (source - p).normalized * 0.18f;
                Vector3 throughBody = bodyCenter - bodyOrigin;
                foreach (RaycastHit sw in Physics.RaycastAll(bodyOrigin, throughBody.normalized,
                                                             throughBody.magnitude, WorldMask, QueryTriggerInteraction.Ignore))
                {
                    if (sw.collider == c) continue;
                    PracticeTarget blockingTarget = sw.collider.GetComponentInParent<PracticeTarget>();
                    if (blockingTarget != null) continue;
                    BarrierShield candidate = sw.collider.GetComponent<BarrierShield>();
                    if (candidate != null && candidate.Team == team) continue;
                    // Any collider between the blast and the body blocks damage, except the
                    // target's own collider, other PracticeTargets and friendly shields.
                    shieldCovers = true;
                    break;
                }
                if (shieldCovers) continue;
            }
            if (t.Receive(damage, team, source, attacker, sourceRun, true, true)) blasts++;
        }
        // The direct target bypasses the cover check. It is hit here if the sphere missed it, for
        // example when its collider lies outside the radius.
        if (direct != null && direct != protectedTarget && direct.IsTargetable && direct.Team != team && !damaged.Contains(direct)
            && direct.Receive(damage, team, source, attacker, sourceRun, true, true)) blasts++;
        return blasts;
    }

    public static void DestructionSound(Vector3 position) { CombatAudio.Explosion(position, true); }
}

public class BlastVisual : MonoBehaviour
{
    /// <summary>
    /// Set through Setup before the first Update, because lifetime is the divisor.
    /// </summary>
    Vector3 velocity; float age, lifetime, size; bool smoke;
    public void Setup(Vector3 v, float life, float maxSize, Color c, bool isSmoke)
    { velocity = v; lifetime = life; size = maxSize; smoke = isSmoke; }
    void Update()
    {
        age += Time.deltaTime; float f = age / lifetime;
        transform.position += velocity * Time.deltaTime;
        // Smoke grows linearly from 0.3 to the full size. Other effects swell and shrink on a sine
        // curve, peaking at half the lifetime.
        transform.localScale = Vector3.one * (smoke ? Mathf.Lerp(.3f, size, f) : Mathf.Sin(f * Mathf.PI) * size);
        if (age >= lifetime) Destroy(gameObject);
    }
}
