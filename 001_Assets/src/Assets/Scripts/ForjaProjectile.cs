/*
 * Flies one homing round from a muzzle at an enemy PracticeTarget and deals its damage on the
 * first valid contact. Launch validates the target and stores team, damage, range and both
 * deployment ids. Update then steers, sweeps a thin sphere along each step and either hits or
 * advances until the range is spent. ForjaVisual supplies the shared amber material and a
 * four-round chamber display driven by SyncAmmo.
 */
using static HangarGeneralChat;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class ForjaProjectile : MonoBehaviour
{
    int flightId;
    /// <summary>
    /// Shared by every round; Launch pre-increments it, so the first flight id is int.MinValue + 1
    /// and later ones count upward.
    /// </summary>
    static int nextFlightId = int.MinValue;
    Vector3 launchPosition;

    public BattleRocketState CaptureFlight()
    {
        return new BattleRocketState {
            id = flightId, forja = true, position = transform.position,
            facing = transform.rotation, launchPosition = launchPosition,
        };
    }

    PracticeTarget owner;
    PracticeTarget target;
    int team;
    int damage;
    int deployment;
    int targetDeployment;
    float remaining;
    float speed;
    Vector3 direction;

    internal static bool RenderEffects => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

    public static void Launch(Transform muzzle, PracticeTarget target, PracticeTarget owner, WeaponRankSpec spec, int index = 0)
    {
        // Nothing spawns and no sound plays when the target is missing, untargetable or friendly.
        if (target == null || !target.IsTargetable || target.Team == owner.Team) return;
        ForjaAudio.Launch(muzzle.position);
        // Without a graphics device the round is a bare object with no renderer or trail, so the
        // flight logic still runs.
        GameObject go = RenderEffects ? CreateFlightVisual() : new GameObject("Forja · proyectil");
        go.transform.position = muzzle.position;
        var projectile = go.AddComponent<ForjaProjectile>();
        projectile.flightId = ++nextFlightId;
        projectile.launchPosition = muzzle.position;
        projectile.owner = owner;
        projectile.target = target;
        // Update compares these snapshotted ids each frame: an owner redeploy destroys the round,
        // and a target redeploy stops homing.
        projectile.targetDeployment = target.DeploymentId;
        projectile.team = owner.Team;
        projectile.damage = ForjaCatalog.RoundDamage(spec, index);
        projectile.remaining = spec.MaximumRange;
        projectile.speed = spec.ProjectileSpeed;
        projectile.direction = LaunchDirection(muzzle, target);
        projectile.deployment = owner.DeploymentId;
        go.transform.rotation = Quaternion.LookRotation(projectile.direction);
    }

    public static GameObject CreateFlightVisual()
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "Forja · misil solar H / He";
        go.layer = 2; // ignora el tráfico de las ráfagas normales.
        // The collider is disabled first because Destroy waits until the end of the frame;
        // Update's cast also excludes layer 2.
        go.GetComponent<Collider>().enabled = false;
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.localScale = new Vector3(0.28f, 0.28f, 0.78f);
        go.GetComponent<Renderer>().sharedMaterial = ForjaVisual.Amber;
        var trail = go.AddComponent<TrailRenderer>();
        trail.time = 0.22f; trail.minVertexDistance = 0.08f;
        trail.startWidth = 0.18f; trail.endWidth = 0f;
        trail.sharedMaterial = ForjaVisual.Amber;
        trail.startColor = new Color(1f, 0.85f, 0.2f, 0.95f);
        trail.endColor = new Color(1f, 0.4f, 0.015f, 0f);
        trail.shadowCastingMode = ShadowCastingMode.Off;
        return go;
    }

    static Vector3 LaunchDirection(Transform muzzle, PracticeTarget target)
    {
        Vector3 delta = GemelasTargetLock.Torso(target) - muzzle.position;
        if (delta.sqrMagnitude < 0.000001f) return muzzle.forward; // objetivo sobre el cañón: no inventar bandeo.
        float horizontal = delta.x * delta.x + delta.z * delta.z;
        // True when the torso is below by at least the horizontal distance, i.e. 45° or steeper;
        // e.g. delta (0,-8,5) gives 64 >= 25.
        bool nearVertical = delta.y < 0f && delta.y * delta.y >= horizontal;
        const float Centimeter36Meters = 36f;
        // Beyond 6 m and not steeply below, the round leaves along the barrel and Update's homing
        // corrects it; e.g. delta (0,0,10) gives 100 > 36.
        if (delta.sqrMagnitude > Centimeter36Meters && !nearVertical) return muzzle.forward;
        return delta.normalized; // 0–6 m o ángulo cenital: vector exacto al torso.
    }

    void Update()
    {
        if (owner == null || owner.DeploymentId != deployment) { Destroy(gameObject); return; }
        // Otherwise the last direction is kept and the round flies straight.
        if (target != null && target.DeploymentId == targetDeployment && target.IsTargetable && target.Team != team)
        {
            Vector3 toTarget = GemelasTargetLock.Torso(target) - transform.position;
            if (toTarget.sqrMagnitude > 0.001f)
                direction = Vector3.RotateTowards(direction, toTarget.normalized, Mathf.PI * Time.deltaTime, 0f).normalized;
        }
        transform.rotation = Quaternion.LookRotation(direction);
        // The step is clamped to the range left, e.g. remaining 0.5, speed 40 and deltaTime 0.02
        // give 0.5, not 0.8.
        float travel = Mathf.Min(remaining, speed * Time.deltaTime);
        var hits = Physics.SphereCastAll(transform.position, 0.025f, direction, travel, ~(1 << 2), QueryTriggerInteraction.Ignore);
        // The hits come in no guaranteed order; sorting them makes the nearest acceptable collider
        // take the hit.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.transform.IsChildOf(owner.transform)) continue;
            var hurtbox = hit.collider.GetComponentInParent<PracticeTarget>();
            if (hurtbox != null && (!hurtbox.IsTargetable || hurtbox.Team == team)) continue; // fuego amigo.
            var barrier = hit.collider.GetComponent<BarrierShield>();
            if (barrier != null && barrier.Team == team) continue;
            // An enemy barrier takes the full damage; a collider with neither component still
            // triggers Impact and ends the flight without damage.
            if (barrier != null) barrier.Receive(damage, team);
            else if (hurtbox != null)
            {
                // Damage splits 60/40, e.g. 13 gives RoundToInt(7.8) = 8 direct and 5 plasma. The
                // plasma part follows only if Receive returned true, HP actually dropped and the
                // target is still alive.
                int normal = Mathf.RoundToInt(damage * 0.6f);
                if (hurtbox.Receive(normal, team, owner.transform.position, owner, owner.Pilot?.CurrentRun, true, true) && hurtbox.LastAppliedDamage > 0 && hurtbox.IsAlive)
                    ForjaPlasma.Apply(hurtbox, owner, damage - normal);
            }
            Impact(hit.point);
            Destroy(gameObject);
            return;
        }
        transform.position += direction * travel;
        remaining -= travel;
        if (remaining <= 0f) Destroy(gameObject);
    }

    static void Impact(Vector3 point)
    {
        // The worker is looked up on each impact and may be absent; recording happens even without
        // graphics.
        var worker = Object.FindAnyObjectByType<DedicatedBattleWorker>();
        worker?.RecordForjaImpact(point);
        if (RenderEffects) ShowImpact(point);
    }

    public static void ShowImpact(Vector3 point)
    {
        ForjaAudio.Impact(point);
        // When nothing is replayed, a nine-ember burst is built and retained in the pool under the
        // same key.
        if (CombatVisualPool.Replay("ForjaImpact", point, 0.25f)) return;
        var burst = new GameObject("Forja · brasas reutilizables");
        burst.transform.position = point;
        for (int i = 0; i < 9; i++)
        {
            var ember = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ember.name = "Brasa de nanobots";
            ember.layer = 2;
            ember.GetComponent<Collider>().enabled = false;
            Object.Destroy(ember.GetComponent<Collider>());
            ember.transform.SetParent(burst.transform, false);
            ember.transform.localPosition = Random.insideUnitSphere * 0.15f;
            ember.transform.localScale = Vector3.one * 0.035f;
            ember.GetComponent<Renderer>().sharedMaterial = ForjaVisual.Amber;
        }
        CombatVisualPool.Retain(burst, "ForjaImpact", 0.25f);
    }
}

public sealed class ForjaVisual : MonoBehaviour
{
    static Material amber;
    readonly GameObject[] rounds = new GameObject[4];
    /// <summary>
    /// -1 never matches a clamped count, so the first SyncAmmo call always applies.
    /// </summary>
    int shown = -1;

    public bool Fabricating => false; // Fabricación inmediata.
    public Transform Muzzle => transform.Find("Muzzle");

    public static Material Amber
    {
        get
        {
            if (amber == null)
            {
                amber = new Material(Shader.Find("Standard")) { color = new Color(1f, 0.73f, 0.035f) };
                amber.EnableKeyword("_EMISSION");
                amber.SetColor("_EmissionColor", new Color(1f, 0.55f, 0.025f) * 3f);
                amber.SetFloat("_Metallic", 0.6f);
            }
            return amber;
        }
    }

    void Awake()
    {
        // Without graphics or a Chamber child, the rounds stay null and SyncAmmo skips them.
        if (!ForjaProjectile.RenderEffects) return;
        var chamber = transform.Find("Chamber");
        if (chamber == null) return;
        for (int i = 0; i < 4; i++)
        {
            var round = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            round.name = "Forja · misil precargado " + (i + 1);
            round.layer = 8;
            round.transform.SetParent(transform, false);
            // Places the rounds in a 2×2 grid round the chamber: i % 2 picks the column and i / 2
            // the row, so i = 3 sits at (+0.0275, +0.0275).
            round.transform.localPosition = chamber.localPosition + new Vector3((i % 2 - 0.5f) * 0.055f, (i / 2 - 0.5f) * 0.055f, 0f);
            round.transform.localScale = new Vector3(0.045f, 0.045f, 0.12f);
            Collider col = round.GetComponent<Collider>();
            col.enabled = false;
            // DestroyImmediate covers edit-mode calls, since Destroy is meant for play mode.
            if (Application.isPlaying) Destroy(col); else DestroyImmediate(col);
            Renderer rs = round.GetComponent<Renderer>();
            rs.sharedMaterial = Amber;
            rs.shadowCastingMode = ShadowCastingMode.Off;
            rounds[i] = round;
        }
        SyncAmmo(4);
    }

    public void SyncAmmo(int ammo)
    {
        // E.g. 6 shows four rounds and -1 shows none; an unchanged count returns early.
        ammo = Mathf.Clamp(ammo, 0, 4);
        if (ammo == shown) return;
        shown = ammo;
        for (int i = 0; i < 4; i++) if (rounds[i] != null) rounds[i].SetActive(i < ammo);
    }

    public void BeginFabrication() { }
    public void CancelFabrication() { }
}
