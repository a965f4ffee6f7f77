/*
 * Launch spawns the sphere on layer 2, aimed along the muzzle, and records its owner, team and
 * run. Each Update sphere-casts one step and checks hits nearest first. It skips the owner's own
 * colliders, untargetable or friendly targets and friendly shields; the first other hit makes it
 * burst. With no hit it moves on, makes the orb effect react to nearby enemies, and bursts on
 * reaching Range. Burst damages each enemy in BlastRadius once, applies EMP to those still alive,
 * then removes the sphere.
 */
using UnityEngine;

/// <summary>
/// Esfera radiactiva de la Radiactivas 16: vuela recta hasta 91 m, lanza rayos a los enemigos de su campo
/// y al chocar o agotar su alcance estalla, dañando y dejando sin armas (PEM) a los enemigos del radio.
/// </summary>
public sealed class DisruptorRound : MonoBehaviour
{
    public const float Speed = 38f, Range = 91f, Radius = .4f, BlastRadius = 4.5f;
    public const int Damage = 3200;
    PracticeTarget owner;
    MechBattleRun run;
    RadioactiveOrbFX orb;
    int team;
    Vector3 direction, origin;
    float traveled;

    public static DisruptorRound Launch(Transform muzzle, PracticeTarget owner)
    {
        // Layer 2 is the bit cleared by the ~4 mask in the casts below, so the sphere's own
        // collider is never found.
        var go = new GameObject("Radiactiva 16 · esfera disruptora") { layer = 2 };
        go.transform.SetPositionAndRotation(muzzle.position, Quaternion.LookRotation(muzzle.forward));
        var round = go.AddComponent<DisruptorRound>();
        round.owner = owner; round.team = owner.Team; round.run = owner.Pilot?.CurrentRun;
        round.direction = muzzle.forward; round.origin = muzzle.position;
        if (ForjaProjectile.RenderEffects)
        {
            round.orb = RadioactiveOrbFX.Attach(go.transform);
            // A media escala el campo de la esfera cubre el radio de la explosión.
            round.orb.transform.localScale = Vector3.one * .5f;
        }
        CombatAudio.Shot(muzzle.position, go, owner.Pilot != null && owner.Pilot.IsHuman);
        return round;
    }

    bool Ignore(Collider body)
    {
        if (owner != null && body.transform.IsChildOf(owner.transform)) return true;
        var target = body.GetComponentInParent<PracticeTarget>();
        if (target != null && (!target.IsTargetable || target.Team == team)) return true;
        var shield = body.GetComponent<BarrierShield>();
        return shield != null && shield.Team == team;
    }

    void Update()
    {
        // The step never carries the sphere past Range. Example: at 60 fps a step is about 0.63 m,
        // but with 0.3 m of range left it is 0.3 m.
        float step = Mathf.Min(Speed * Time.deltaTime, Range - traveled);
        var hits = Physics.SphereCastAll(transform.position, Radius, direction, step, ~4, QueryTriggerInteraction.Ignore);
        // SphereCastAll returns hits in no set order, so they are sorted to handle the closest one
        // first.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            if (Ignore(hit.collider)) continue;
            var shield = hit.collider.GetComponent<BarrierShield>();
            if (shield != null) shield.Receive(Damage, team);
            // A zero-distance hit overlaps at the cast start and carries no usable point, so the
            // burst happens at the current position.
            Burst(hit.distance > 0f ? hit.point : transform.position);
            return;
        }
        transform.position += direction * step; traveled += step;
        if (orb != null)
            foreach (var body in Physics.OverlapSphere(transform.position, BlastRadius, ~4, QueryTriggerInteraction.Ignore))
                if (body.GetComponentInParent<PracticeTarget>() is PracticeTarget near && near.IsTargetable && near.Team != team)
                    orb.Energize(near);
        // The small tolerance lets float rounding in traveled still reach the end of range.
        if (traveled >= Range - .001f) Burst(transform.position);
    }

    void Burst(Vector3 point)
    {
        var struck = new System.Collections.Generic.HashSet<PracticeTarget>();
        foreach (var body in Physics.OverlapSphere(point, BlastRadius, ~4, QueryTriggerInteraction.Ignore))
        {
            var target = body.GetComponentInParent<PracticeTarget>();
            // The set ensures that a target with several colliders takes damage only once.
            if (target == null || !target.IsTargetable || target.Team == team || !struck.Add(target)) continue;
            // EMP is applied only when Receive reports success and the target survived.
            if (target.Receive(Damage, team, origin, owner, run, true, true) && target.IsAlive) target.ApplyEMP();
        }
        if (ForjaProjectile.RenderEffects) RadioactiveOrbFX.Burst(point);
        CombatAudio.Explosion(point, false);
        // Deactivating first stops this object at once; Destroy completes at the end of the frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }
}
