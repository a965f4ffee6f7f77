/*
 * Flies a rocket in a straight line and resolves its hit. Launch wraps the shot object in a new
 * parent that carries this component, the flight visuals and the launch sound. Each frame, Update
 * first checks what already touches the rocket, then sweeps ahead, and stops on the first collider
 * that Ignore does not skip, or after 100 units of travel. Impact then either damages a struck
 * shield or applies a radial blast through ApplyBlast and Blocked, reports the point to any
 * HangarGeneralChat and DedicatedBattleWorker, plays effects and destroys the rocket.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class RocketLuncherProjectile : MonoBehaviour
{
    PracticeTarget owner; MechBattleRun run;
    /// <summary>
    /// blastRadius keeps 3.5 unless Launch is given a positive radius; traveled is the distance
    /// flown so far and is capped at 100.
    /// </summary>
    Vector3 direction, origin; float traveled, blastRadius = 3.5f; bool ice;
    int damage;
    /// <summary>
    /// Shared by every projectile in the process; the pre-increment in Launch makes the first id 1.
    /// </summary>
    static int nextFlightId;
    int visualEnergy;
    int flightId;
    const int WorldMask = ~(1 << 2);

    /// <summary>
    /// Snapshot of this rocket's id, current pose, ice flag and visual energy.
    /// </summary>
    public HangarGeneralChat.BattleRocketState CaptureFlight()
    {
        return new HangarGeneralChat.BattleRocketState
        {
            id = flightId,
            position = transform.position,
            facing = transform.rotation,
            ice = ice,
            energy = visualEnergy
        };
    }

    // Wraps the shot in a flying projectile that belongs to the shooter.
    public static void Launch(GameObject shot, Vector3 direction, PracticeTarget owner,
                               bool ice, int damage, int energy = 6,
                               float blastRadius = 0f)
    {
        GameObject p = new GameObject(ice
            ? "Rocket Luncher Ã‚Â· misil azul"
            : "Rocket Luncher Ã‚Â· misil rojo");
        p.transform.SetPositionAndRotation(
            shot.transform.position, Quaternion.LookRotation(direction.normalized));
        // Keeping the world position leaves the shot mesh exactly where it was, now carried by the
        // moving parent.
        shot.transform.SetParent(p.transform, true);
        RocketFlightBody.Attach(p.transform, shot, ice);
        RocketLuncherProjectile projectile = p.AddComponent<RocketLuncherProjectile>();
        projectile.owner = owner;
        projectile.run = owner.Pilot?.CurrentRun;
        projectile.direction = direction;
        projectile.origin = p.transform.position;
        projectile.ice = ice; projectile.damage = damage;
        projectile.visualEnergy = energy;
        projectile.flightId = ++nextFlightId;
        if (owner.Pilot?.IsRemotePartyMember == true &&
            FindAnyObjectByType<DedicatedBattleWorker>() != null)
            Debug.Log($"[SERVIDOR] Proyectil creado correctamente | Rocket Luncher | id={projectile.flightId} | Time={Time.time:F3}");
        // A radius of 0 or less keeps the 3.5 default.
        if (blastRadius > 0f) projectile.blastRadius = blastRadius;
        GemelasFlightVisual.Attach(p.transform, ice, energy, true);
        CombatAudio.GuidedShot(
            p.transform.position, p, owner.Pilot != null && owner.Pilot.IsHuman);
    }

    /// <summary>
    /// Skips the shooter's own colliders, any rocket (this one included), untargetable or same-team
    /// targets, and same-team shields. The shield lookup is only on the collider itself, not its
    /// parents, and an enemy shield counts as a hit.
    /// </summary>
    bool Ignore(Collider body)
    {
        if (owner == null || body.transform.IsChildOf(owner.transform) ||
            body.GetComponentInParent<RocketLuncherProjectile>() != null)
            return true;
        PracticeTarget direct = body.GetComponentInParent<PracticeTarget>();
        if (direct != null && (!direct.IsTargetable || direct.Team == owner.Team))
            return true;
        BarrierShield shield = body.GetComponent<BarrierShield>();
        return shield != null && shield.Team == owner.Team;
    }

    void Update()
    {
        if (owner == null) { Dispose(); return; }
        const int mask = ~(1 << 2);
        // Catches colliders already touching the rocket before the sweep, using the closest point
        // on the collider as the impact point. Layer 2, Unity's Ignore Raycast layer, is excluded.
        foreach (Collider hit in Physics.OverlapSphere(
            transform.position, 0.1f, mask, QueryTriggerInteraction.Ignore))
        {
            if (!Ignore(hit))
            {
                Impact(hit.ClosestPoint(transform.position), hit);
                return;
            }
        }
        // Speed is 50 units per second, clipped so the total never passes 100. With traveled = 98
        // and a 0.1 s frame, 5 is cut to 2, traveled reaches 100, and the rocket bursts with no
        // contact.
        float step = Mathf.Min(50f * Time.deltaTime, 100f - traveled);
        RaycastHit[] rayHits = Physics.SphereCastAll(transform.position, 0.1f, direction,
                                                     step, mask,
                                                     QueryTriggerInteraction.Ignore);
        // The sweep results are not ordered, so sorting by distance makes the nearest non-ignored
        // collider the one struck.
        Array.Sort(rayHits,
            delegate(RaycastHit a, RaycastHit b)
            { return a.distance.CompareTo(b.distance); });
        foreach (RaycastHit hit in rayHits)
        {
            if (!Ignore(hit.collider))
            {
                Impact(hit.point, hit.collider);
                return;
            }
        }
        transform.position += direction * step; traveled += step;
        if (traveled >= 100f) Impact(transform.position, null);
    }

    // Any collider between the blast and the target, other than a target
    // or a friendly shield, protects it.
    public static bool Blocked(Vector3 point, PracticeTarget target, int team)
    {
        const int mask = ~(1 << 2);
        // The ray starts 0.04 units toward the target centre so it skips the surface at the blast
        // point. Colliders of any target are passed through, not just the aimed one.
        Vector3 toTarget = GemelasTargetLock.Centre(target) - point;
        foreach (RaycastHit h in Physics.RaycastAll(
            point + toTarget.normalized * 0.04f, toTarget.normalized,
            Mathf.Max(0f, toTarget.magnitude - 0.04f), mask, QueryTriggerInteraction.Ignore))
        {
            if (h.collider.GetComponentInParent<PracticeTarget>() != null) continue;
            BarrierShield shield = h.collider.GetComponent<BarrierShield>();
            if (shield != null && shield.Team == team) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns how many targets reported damage from Receive. The set stops a target with several
    /// colliders from being hit twice. owner must not be null.
    /// </summary>
    public static int ApplyBlast(Vector3 point, PracticeTarget direct,
                                  PracticeTarget owner, MechBattleRun run,
                                  bool ice, int damage, float radius = 3.5f)
    {
        HashSet<PracticeTarget> blastTargets = new HashSet<PracticeTarget>();
        int damaged = 0;
        foreach (Collider hit in Physics.OverlapSphere(
            point, radius, ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            PracticeTarget target = hit.GetComponentInParent<PracticeTarget>();
            if (target == null || target.Team == owner.Team ||
                !target.IsTargetable || blastTargets.Contains(target)) continue;
            // The directly struck target skips the cover check.
            if (target != direct && Blocked(point, target, owner.Team)) continue;
            blastTargets.Add(target);
            if (ice) target.Chill(3f);
            if (target.Receive(damage, owner.Team, owner.transform.position,
                               owner, run, true, true)) damaged++;
        }
        // Damages the direct target even when the sphere query did not find it; Add returns false
        // if it was already hit, so there is no double damage.
        if (direct != null && direct.Team != owner.Team &&
            direct.IsTargetable && blastTargets.Add(direct))
        {
            if (ice) direct.Chill(3f);
            if (direct.Receive(damage, owner.Team, owner.transform.position,
                               owner, run, true, true)) damaged++;
        }
        return damaged;
    }

    void Impact(Vector3 point, Collider contact)
    {
        BarrierShield shield = contact != null
            ? contact.GetComponent<BarrierShield>() : null;
        PracticeTarget direct = contact != null
            ? contact.GetComponentInParent<PracticeTarget>() : null;
        int damaged = 0;
        // A shield hit goes only to the shield: no blast, and damaged stays 0.
        if (shield != null) shield.Receive(damage, owner.Team);
        else damaged = ApplyBlast(
            point, direct, owner, run, ice, damage, blastRadius);
        if (Application.companyName == "LanratixQA" &&
            owner.Pilot?.IsRemotePartyMember == true)
            Debug.Log($"QA Rocket: {owner.Pilot.Name}, recorrido={traveled:F1} m, contacto={(contact != null ? contact.name : "alcance máximo")}, objetivos dañados={damaged}");
        FindAnyObjectByType<HangarGeneralChat>()?.RecordRocketImpact(
            point, ice, blastRadius, false);
        FindAnyObjectByType<DedicatedBattleWorker>()?.RecordRocketImpact(
            point, ice, blastRadius, false);
        ShowImpact(point, ice, blastRadius);
        Dispose();
    }

    public static void ShowImpact(Vector3 point, bool ice, float radius)
    {
        // GraphicsDeviceType.Null means there is no graphics device, as in a headless run, so
        // particles and sound are skipped.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        if (ice)
        {
            CombatParticles.CryoExplosion(point, radius);
            CombatAudio.CryoImpact(point);
        }
        else
        {
            CombatParticles.Explosion(point);
            CombatAudio.Explosion(point, false);
        }
    }

    void Dispose()
    {
        // The flight visual is detached before the object is destroyed.
        GemelasFlightVisual.Detach(transform);
        Destroy(gameObject);
    }
}
