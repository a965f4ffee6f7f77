/*
 * Models the Némesis weapon's firing cycle and drives the paired in-game launchers. NemesisCharge
 * is a time-driven state machine: plain shots spaced by Interval build Hits, releasing the trigger
 * with six hits arms the pulse, and a fresh click fires it. The pulse empties the weapon and
 * starts a 1.5 s reload. NemesisWeapon holds two dart magazines, takes its spec from the owner's
 * energy-12 rank and fires only when a lock is held. Initialize must run first.
 */
using System.Linq;
using UnityEngine;

public sealed class NemesisCharge
{
    public const int Stars = 1, Level = 1, Energy = 12, Capacity = 6;
    public const int BaseBeamDamage = 700, BasePulseDamage = 3600;
    public const int BeamDamage = BaseBeamDamage, PulseDamage = BasePulseDamage;
    public const float Reload = 1.5f, Interval = 0.3821656f;
    public const float BeamRange = 50f, PulseRange = 30f;
    public const float BeamSpeed = 1000f, PulseSpeed = 700f;
    /// <summary>
    /// Plain shots do not lower Ammo; it drops to zero only when the pulse fires or an EMP lands.
    /// </summary>
    public int Ammo { get; private set; } = Capacity;
    public int Hits { get; private set; }
    public float ReloadAt { get; private set; }
    public bool PulseReady => pulsePending;
    public bool Charged => Hits >= Capacity;
    float nextShot;
    bool pulsePending;

    /// <summary>
    /// The remaining time is reported only while empty with no pulse armed; otherwise it is 0.
    /// </summary>
    public float ReloadRemaining(float now) => Ammo == 0 && !pulsePending
        ? Mathf.Max(0f, ReloadAt - now) : 0f;

    public void Step(float now)
    {
        if (Ammo == 0 && !pulsePending && now >= ReloadAt) Ammo = Capacity;
    }

    public void Release(float now)
    {
        Step(now);
        // The pulse is armed only with a full charge and ammo available, so releasing early arms
        // nothing.
        if (Charged && Ammo > 0) pulsePending = true;
    }

    public bool TryFire(float now, out bool pulse)
        => TryFire(now, false, out pulse);

    public bool TryFire(float now, bool newClick, out bool pulse)
    {
        Step(now);
        pulse = false;
        if (pulsePending)
        {
            // An armed pulse waits for a new click, so holding the trigger cannot fire it. It then
            // resets the cycle and blocks shots until now + Reload.
            if (!newClick) return false;
            pulse = true;
            pulsePending = false;
            Ammo = 0;
            Hits = 0;
            ReloadAt = nextShot = now + Reload;
            return true;
        }
        if (Ammo == 0 || now < nextShot) return false;
        // Hits stops at Capacity, so extra shots keep Charged true without counting further.
        Hits = Mathf.Min(Capacity, Hits + 1);
        nextShot = now + Interval;
        return true;
    }

    public void Hit() { }

    public void ApplyEMP(float now)
    {
        Ammo = 0; Hits = 0; pulsePending = false;
        nextShot = ReloadAt = now + Reload;
    }

    public void Reset()
    {
        Ammo = Capacity; Hits = 0; pulsePending = false; ReloadAt = nextShot = 0f;
    }
}

public sealed class NemesisWeapon : MonoBehaviour, IManualReloadWeapon
{
    public const int PairEnergy = NemesisCharge.Energy * 2, OctopusCapacity = 24;
    public const int PulseRadius = 0;
    public readonly NemesisDartMagazine Left = new NemesisDartMagazine(), Right = new NemesisDartMagazine();
    Transform[] mounts;
    PracticeTarget owner;
    GemelasTargetLock targeting;

    public void Initialize(Transform left, Transform right)
    {
        owner = GetComponent<PracticeTarget>();
        mounts = new[] { left, right };
        targeting = GemelasTargetLock.Prepare(gameObject, 100f);
    }

    /// <summary>
    /// Falls back to rank 1 when there is no owner, pilot or profile, or when the rank is below 1.
    /// </summary>
    public WeaponRankSpec Spec => NemesisCatalog.Spec(
        12, Mathf.Max(1, owner?.Pilot?.Profile?.NemesisRank(12) ?? 1));

    public bool ManualReload(int side)
    {
        if (side < 0 || side > 1) return false;
        NemesisDartMagazine magazine = side == 0 ? Left : Right;
        // Reload time is refreshed from the current spec before every use, so rank changes take
        // effect immediately.
        magazine.ReloadSeconds = Spec.ReloadSeconds;
        return magazine.ManualReload(Time.time);
    }

    public void Fire(bool left, bool right, Ray aim)
    {
        if (owner == null || !owner.IsAlive) return;
        bool overheat = owner.IsStunned || PrismaOverheat.Blocked(this);
        if (targeting == null) targeting = GemelasTargetLock.Prepare(gameObject, 100f);
        // Only non-human pilots steer the lock from the aim ray here.
        if (owner.Pilot?.IsHuman != true) targeting.Track(aim, Time.deltaTime);
        bool locked = targeting.enabled && targeting.InReach(100f);
        PracticeTarget target = locked ? targeting.Target : null;
        for (int side = 0; side < 2; side++)
        {
            NemesisDartMagazine magazine = side == 0 ? Left : Right;
            magazine.ReloadSeconds = Spec.ReloadSeconds;
            // Losing the lock while not overheated cancels the magazine's charge. Overheat or a
            // missing lock is passed on to TryFire as a block.
            if (!locked && !overheat) magazine.Cancel();
            int level;
            if (magazine.TryFire(Time.time, side == 0 ? left : right, overheat || !locked, out level, SpecterCurse.Torso(owner)))
            {
                // Darts launch from that side's mount toward the locked target, or toward null
                // when there is no lock.
                NemesisDart.Launch(mounts[side], owner, Spec, aim, level, target);
            }
        }
    }

    public void ResetWeapons()
    {
        Left.ReloadSeconds = Right.ReloadSeconds = Spec.ReloadSeconds;
        Left.Reset();
        Right.Reset();
    }

    public void ApplyEMP()
    {
        Left.ReloadSeconds = Right.ReloadSeconds = Spec.ReloadSeconds;
        Left.ApplyEMP(Time.time);
        Right.ApplyEMP(Time.time);
    }

    void OnDisable()
    {
        // Disabling the component cancels both magazines so no charge carries over.
        Left.Cancel();
        Right.Cancel();
    }
}
