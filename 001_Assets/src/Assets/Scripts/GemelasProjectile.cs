/*
 * Flies a guided missile for a launching target, in a red explosive or a blue chilling form.
 * Launch builds the object, sets up its homing flight and visuals, and tells the launcher's target
 * lock the shot was fired. Each frame, Update splits the elapsed time into substeps. For each
 * substep it asks the flight for a move, then tests for contact. The first collider not ignored
 * triggers Impact, which damages a shield or everything in the blast, plays effects and removes
 * the missile through Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class GemelasProjectile : MonoBehaviour
{
    public const float BlastRadius = 5f;
    public const float ColdSeconds = 3f;

    private MechBattleRun sourceRun;
    private GemelasHoming flight;
    private PracticeTarget owner;
    private bool blue;
    private int damage;

    /// <summary>
    /// Non-positive speed or range falls back to the defaults, so speed 0 flies at 26. The run is
    /// captured once here and is null when the source has no pilot.
    /// </summary>
    public static void Launch(Vector3 position, Vector3 direction, PracticeTarget source, PracticeTarget locked, bool cold, int hitDamage, float speed = 26f, float range = 170f, int energy = 16, Vector3? aimPoint = null)
    {
        GameObject host = new GameObject(cold
            ? "Gemela azul · misil criogénico guiado"
            : "Gemela roja · misil explosivo guiado");
        host.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction));
        GemelasProjectile projectile = host.AddComponent<GemelasProjectile>();
        projectile.owner = source;
        projectile.sourceRun = source.Pilot?.CurrentRun;
        projectile.blue = cold;
        projectile.damage = hitDamage;
        projectile.flight = host.AddComponent<GemelasHoming>();
        projectile.flight.Initialize(direction, locked,
            speed > 0f ? speed : 26f, range > 0f ? range : 170f, aimPoint);
        projectile.flight.SetOwner(source.transform);
        projectile.flight.SetElement(cold);
        GemelasStarVisual.Attach(host.transform, cold, energy);
        CombatAudio.GuidedShot(position, host, source.Pilot != null && source.Pilot.IsHuman);
        source.GetComponent<GemelasTargetLock>()?.ConfirmShot(locked);
    }

    /// <summary>
    /// Returns true when the owner is gone and for the owner's own colliders. Untargetable targets
    /// are skipped unless the flight still retains them, and so are shields of the owner's team.
    /// </summary>
    private bool Ignore(Collider body)
    {
        if (owner == null || body.transform.IsChildOf(owner.transform))
        {
            return true;
        }

        PracticeTarget target = body.GetComponentInParent<PracticeTarget>();
        if (target != null && !target.IsTargetable &&
            (flight == null || !flight.Retains(target)))
        {
            return true;
        }

        BarrierShield shield = body.GetComponent<BarrierShield>();
        return shield != null && shield.Team == owner.Team;
    }

    private void Update()
    {
        // A missile whose owner was destroyed is removed, since Impact needs the owner's team and
        // position.
        if (owner == null)
        {
            Dispose();
            return;
        }

        // Caps each substep at 1/120 s so fast missiles cannot skip past thin colliders; a 0.02 s
        // frame runs as about 0.0083, 0.0083 and 0.0033 s.
        const float fixedPeriod = 1f / 120f;
        float time = Time.deltaTime;
        while (time > 0f)
        {
            float releasedSeconds = Mathf.Min(time, fixedPeriod);
            time -= releasedSeconds;
            Vector3 step = flight.NextStep(releasedSeconds);
            // The overlap catches colliders already inside the 0.2 radius before the sweep runs,
            // using ClosestPoint as the contact; the mask leaves out layer 2, which Unity names
            // Ignore Raycast.
            foreach (Collider body in Physics.OverlapSphere(transform.position, 0.2f, ~(1 << 2), QueryTriggerInteraction.Ignore))
            {
                if (!Ignore(body))
                {
                    Impact(body.ClosestPoint(transform.position), body);
                    return;
                }
            }

            RaycastHit[] sweep = Physics.SphereCastAll(transform.position, 0.2f, step.normalized, step.magnitude, ~(1 << 2), QueryTriggerInteraction.Ignore);
            // SphereCastAll results are unordered, so they are sorted to make the nearest collider
            // that is not ignored count as the hit.
            Array.Sort(sweep, (RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in sweep)
            {
                if (!Ignore(hit.collider))
                {
                    Impact(hit.point, hit.collider);
                    return;
                }
            }

            // The missile only moves once the substep found no hit; the expiry check follows the
            // move.
            transform.position += step;
            if (flight.Expired)
            {
                Dispose();
                return;
            }
        }
    }

    private void Impact(Vector3 point, Collider contact)
    {
        BarrierShield barrier = contact.GetComponent<BarrierShield>();
        // A shield hit absorbs the whole shot, with no blast damage behind it.
        if (barrier != null)
        {
            barrier.Receive(damage, owner.Team);
            Effects(point);
            Dispose();
            return;
        }

        PracticeTarget directHit = contact.GetComponentInParent<PracticeTarget>();
        // Tracks damaged targets so a target with several colliders in the sphere is hit only
        // once.
        HashSet<PracticeTarget> hurt = new HashSet<PracticeTarget>();
        foreach (Collider body in Physics.OverlapSphere(point, BlastRadius, ~0, QueryTriggerInteraction.Ignore))
        {
            PracticeTarget enemy = body.GetComponentInParent<PracticeTarget>();
            if (enemy == null || !enemy.IsTargetable || enemy.Team == owner.Team || hurt.Contains(enemy))
            {
                continue;
            }

            // Only the directly hit target skips the line-of-sight test.
            if (enemy != directHit && Blocked(point, enemy))
            {
                continue;
            }

            hurt.Add(enemy);
            if (blue)
            {
                enemy.Chill(ColdSeconds);
            }

            enemy.Receive(damage, owner.Team, owner.transform.position, owner, sourceRun, true, true);
        }

        // Covers a direct hit that the blast sphere did not return, so it still takes damage once.
        if (directHit != null && directHit.IsTargetable && directHit.Team != owner.Team && !hurt.Contains(directHit))
        {
            if (blue)
            {
                directHit.Chill(ColdSeconds);
            }

            directHit.Receive(damage, owner.Team, owner.transform.position, owner, sourceRun, true, true);
        }

        Effects(point);
        Dispose();
    }

    private bool Blocked(Vector3 point, PracticeTarget enemy)
    {
        // Starts the ray 0.03 units back from the impact, away from the enemy's centre, so it
        // begins off the struck surface; layer 8 is masked out.
        Vector3 escaped = point - (GemelasTargetLock.Centre(enemy) - point).normalized * 0.03f;
        Vector3 toEnemy = GemelasTargetLock.Centre(enemy) - escaped;
        foreach (RaycastHit hit in Physics.RaycastAll(escaped, toEnemy.normalized, toEnemy.magnitude, ~(1 << 8), QueryTriggerInteraction.Ignore))
        {
            // Targets' own colliders never block the blast.
            if (hit.collider.GetComponentInParent<PracticeTarget>() != null)
            {
                continue;
            }

            BarrierShield shield = hit.collider.GetComponent<BarrierShield>();
            // Any other geometry or a foreign shield blocks, while a shield of the owner's team
            // lets the blast through.
            if (shield == null || shield.Team != owner.Team)
            {
                return true;
            }
        }

        return false;
    }

    private void Effects(Vector3 point)
    {
        if (blue)
        {
            CombatParticles.CryoExplosion(point, BlastRadius);
            CombatAudio.CryoImpact(point);
        }
        else
        {
            CombatParticles.Explosion(point);
            CombatAudio.Explosion(point, true);
        }
    }

    private void Dispose()
    {
        GemelasFlightVisual.Detach(transform);
        StormSmokeTail tail = GetComponentInChildren<StormSmokeTail>();
        // The smoke tail is unparented with its world position kept, so destroying the missile
        // does not destroy it too.
        if (tail != null)
        {
            tail.transform.SetParent(null, true);
        }

        Destroy(gameObject);
    }
}
