using UnityEngine;

/// <summary>Ángel ability: a timed active phase followed by a recharge, during which the unit's spectres
/// react to hits. The return mechanic is retired; its members always report inactive.</summary>
public class DeathAngelAbility : MonoBehaviour
{
    public const float Duration = 15f, Recharge = 15f;
    private bool remotePresentation;
    /// <summary>
    /// expires = -1 leaves the ability inactive, and readyAt = 0 makes it ready at once.
    /// </summary>
    private float expires = -1f, readyAt;
    private AngelEspectroAbility spectres;

    public bool Invulnerable => false;
    public bool Returning => false;
    public float ReturnRemaining => 0f;

    public bool Active => enabled && GetComponent<PracticeTarget>() is PracticeTarget p && p.IsAlive && Time.time < expires;
    public bool Ready => enabled && !Active && Time.time >= readyAt;
    public float ActiveRemaining => Active ? Mathf.Max(0f, expires - Time.time) : 0f;
    public float CooldownRemaining => Mathf.Max(0f, readyAt - Time.time);

    /// <summary>
    /// The spectres component is found or added lazily on first use.
    /// </summary>
    AngelEspectroAbility Spectres => spectres != null ? spectres : (spectres = TryGetComponent(out AngelEspectroAbility found) ? found : gameObject.AddComponent<AngelEspectroAbility>());

    // Adds 5% of the maximum, rounded, and clamps at the maximum.
    public static int ReturnHealth(int saved, int max) => Mathf.Min(max, saved + Mathf.RoundToInt(max * 0.05f));

    public bool Activate()
    {
        PracticeTarget p = GetComponent<PracticeTarget>();
        // A dead or stunned unit cannot activate.
        if (!Ready || p == null || !p.IsAlive || p.IsStunned) return false;
        expires = Time.time + Duration;
        // Activating at t=10 gives an active phase until 25 and readiness again at 40.
        readyAt = expires + Recharge;
        Spectres.Begin(p);
        return true;
    }

    public void ApplyRemotePresentation(bool active)
    {
        remotePresentation = active;
        // Remote clients build their own local spectres too.
        if (active) { if (!Spectres.HasOwner) Spectres.Begin(GetComponent<PracticeTarget>()); }
        else if (spectres != null) spectres.Clear();
    }

    public void NotifyHit(PracticeTarget attacker) { if (Active) Spectres.OnHit(attacker); }
    public bool TryReturn(PracticeTarget health) => false;
    public void TickReturn(float now) { }
    public void ResetDeployment()
    {
        remotePresentation = false;
        expires = -1f; readyAt = 0f;
        if (spectres != null) spectres.Clear();
    }
    /// <summary>
    /// EMP cancels any active phase and restarts the full 15 s recharge from now.
    /// </summary>
    public void ApplyEMP() { ResetDeployment(); readyAt = Time.time + Recharge; }
    /// <summary>
    /// Under remote presentation the remote state, not the local timer, ends the spectres.
    /// </summary>
    void Update() { if (!remotePresentation && !Active && spectres != null) spectres.EndWarning(); }
    /// <summary>
    /// Disabling wipes the timers and clears the spectres.
    /// </summary>
    void OnDisable() { ResetDeployment(); }
}
