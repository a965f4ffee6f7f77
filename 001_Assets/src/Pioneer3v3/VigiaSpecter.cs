using UnityEngine;

/// <summary>Habilidad de VIGÍA 6, «Espectro de Condena»: fija a un enemigo visible (sin límite de alcance mientras
/// haya visión), lanza un fantasma guiado y, si lo alcanza, lo maldice (SpecterCurse). Recarga 20 s; si el fantasma
/// choca o el objetivo desaparece, la recarga queda en 10 s desde el lanzamiento.</summary>
public sealed class VigiaSpecter : MonoBehaviour
{
    public const float Recharge = 20f, MissRecharge = 10f, LockSeconds = .35f, LockAngle = 6f, Speed = 42f;
    public static Color Violet => new Color(.66f, .32f, 1f);
    /// <summary>Daño adicional que recibe el maldito según las estrellas del Vigía.</summary>
    public static float Bonus(int stars) => stars <= 2 ? .25f : stars == 3 ? .30f : stars == 4 ? .35f : .40f;

    PracticeTarget owner;
    int stars = 1, castId;
    float readyAt, launchedAt;
    bool pending;
    public PracticeTarget Target { get; private set; }
    public float Progress { get; private set; }
    public bool Locked => Target != null && Progress >= 1f;
    public bool Ready => enabled && Owner != null && Owner.IsAlive && !Owner.IsStunned && Time.time >= readyAt;
    public float CooldownRemaining => Mathf.Max(0f, readyAt - Time.time);
    PracticeTarget Owner => owner != null ? owner : owner = GetComponent<PracticeTarget>();

    public void Configure(int level) { stars = Mathf.Clamp(level, 1, 6); enabled = true; }

    /// <summary>Busca al enemigo visible más cercano a la línea de mira y acumula la fijación sobre él.</summary>
    public void Track(Ray sight, float deltaTime)
    {
        PracticeTarget best = null;
        float bestAngle = LockAngle;
        if (Owner != null && Owner.IsAlive)
            foreach (var candidate in FindObjectsByType<PracticeTarget>())
            {
                if (candidate == Owner || !candidate.IsTargetable || candidate.Team == Owner.Team ||
                    !StarterMechAbility.RadarVisible(Owner.Team, candidate)) continue;
                Vector3 to = GemelasTargetLock.Torso(candidate) - sight.origin;
                float angle = Vector3.Angle(sight.direction, to);
                if (angle >= bestAngle || !Visible(sight.origin, candidate)) continue;
                bestAngle = angle; best = candidate;
            }
        Progress = best == null ? 0f : Mathf.Clamp01((best == Target ? Progress : 0f) + deltaTime / LockSeconds);
        Target = best;
    }

    bool Visible(Vector3 eye, PracticeTarget candidate)
    {
        Vector3 to = GemelasTargetLock.Torso(candidate) - eye;
        foreach (var hit in Physics.RaycastAll(eye, to.normalized, to.magnitude, ~(1 << 2), QueryTriggerInteraction.Ignore))
            if (SpecterFlight.Blocks(hit.collider, Owner, candidate)) return false;
        return true;
    }

    public bool Activate()
    {
        if (!Ready || !Locked || !Target.IsTargetable) return false;
        castId++; pending = true;
        launchedAt = Time.time; readyAt = launchedAt + Recharge;
        SpecterFlight.Launch(this, castId, GemelasTargetLock.Torso(Owner), Target, stars);
        return true;
    }

    internal bool Current(int cast) => cast == castId && pending;
    internal void Hit(int cast) { if (Current(cast)) pending = false; }

    /// <summary>El fantasma de ese lanzamiento no llegó: la recarga queda en 10 s desde que salió.</summary>
    public void Missed(int cast)
    {
        if (!Current(cast)) return;
        pending = false;
        readyAt = Mathf.Min(readyAt, launchedAt + MissRecharge);
    }

    public void EMP()
    {
        Cancel();
        readyAt = Time.time + Recharge;
    }

    public void ResetDeployment()
    {
        Cancel();
        readyAt = 0f;
    }

    void Cancel()
    {
        castId++; pending = false;
        Target = null; Progress = 0f;
    }

    void OnDisable() => Cancel();
}
