/*
 * Simulates a two-barrel shotgun blast as hitscan pellets. Fire aims each barrel from its muzzle
 * toward the aim point, spreads that barrel's pellets with PelletDirection, raycasts each pellet
 * and stops it at the first hit it accepts. Damage is summed per enemy and per enemy barrier in
 * two dictionaries, then delivered once to each victim after both barrels have fired. Trace draws
 * short-lived lines for some pellets, and ShotgunBarrelFlash adds a light per barrel, with the
 * second barrel's light delayed.
 */
using UnityEngine;

/// <summary>
/// Shotgun pellet simulation. Pellets are raycasts and create no collider
/// or projectile object.
/// </summary>
public static class ShotgunFire {
    public const float Range = 33f, Reload = 2.5f, HalfAngle = 9f, SecondBarrelDelay = .26f;
    public const int PelletsPerBarrel = 10;
    static Material tracer;
    /// <summary>
    /// Pellet 0 flies straight along forward, and each later pellet is turned by a fixed angle
    /// step. Ring radius grows as a square root, so pellet 9 gets sqrt(8.5/9) ≈ 0.97 of the
    /// HalfAngle cone's edge. Barrel 1 adds a quarter turn so the two patterns interleave. The
    /// fallback for the right vector covers a forward that is nearly vertical.
    /// </summary>
    public static Vector3 PelletDirection(Vector3 forward, int barrel, int pellet) {
        var right = Vector3.Cross(Vector3.up, forward).normalized; if (right.sqrMagnitude < .01f) right = Vector3.right;
        var localUp = Vector3.Cross(forward, right).normalized;
        float ring = pellet == 0 ? 0 : Mathf.Sqrt((pellet - .5f) / (PelletsPerBarrel - 1));
        float angle = pellet * 2.3999632f + barrel * Mathf.PI * .5f;
        float radius = Mathf.Tan(HalfAngle * Mathf.Deg2Rad) * ring;
        return (forward + radius * (right * Mathf.Cos(angle) + localUp * Mathf.Sin(angle))).normalized;
    }
    public static void Fire(Transform gun, PracticeTarget owner, WeaponRankSpec spec, Vector3 aim) {
        if (gun == null || owner == null || !owner.IsAlive) return;
        var enemies = new System.Collections.Generic.Dictionary<PracticeTarget, int>();
        var barriers = new System.Collections.Generic.Dictionary<BarrierShield, int>();
        NormalWeaponSound.Play(gun.position, true, owner.Pilot?.IsHuman ?? false);
        for (int barrel = 0; barrel < 2; barrel++) {
            var origin = gun.Find(barrel == 0 ? "Boca Izquierda" : "Boca Derecha") ?? gun;
            var barrelForward = (aim - origin.position).normalized; if (barrelForward.sqrMagnitude < .01f) barrelForward = origin.forward;
            for (int pellet = 0; pellet < PelletsPerBarrel; pellet++) {
                int index = barrel * PelletsPerBarrel + pellet;
                // Distribution gives the exact magazine damage: 10 pellets =
                // half magazine damage, 20 pellets = full magazine damage.
                int damage = (index + 1) * spec.MagazineDamage / (2 * PelletsPerBarrel) - index * spec.MagazineDamage / (2 * PelletsPerBarrel);
                var direction = PelletDirection(barrelForward, barrel, pellet);
                var end = origin.position + direction * Range;
                var hits = Physics.RaycastAll(origin.position, direction, Range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no set order, so sorting by distance lets the loop
                // treat the first accepted hit as the nearest blocker.
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var hit in hits) {
                    // The pellet passes through the owner's own colliders, untargetable or
                    // same-team targets, and same-team barriers. Any other collider stops it, and
                    // only an enemy barrier, or an enemy within Range of the owner, receives its
                    // damage.
                    if (hit.collider.transform.IsChildOf(owner.transform)) continue;
                    var target = hit.collider.GetComponentInParent<PracticeTarget>();
                    if (target != null && (!target.IsTargetable || target.Team == owner.Team)) continue;
                    var barrier = hit.collider.GetComponent<BarrierShield>();
                    if (barrier != null && barrier.Team == owner.Team) continue;
                    end = hit.point;
                    if (barrier != null) { if (!barriers.ContainsKey(barrier)) barriers[barrier] = 0; barriers[barrier] += damage; break; }
                    if (target == null || Vector3.Distance(owner.transform.position, target.transform.position) > Range) break;
                    if (!enemies.ContainsKey(target)) enemies[target] = 0;
                    enemies[target] += damage;
                    break;
                }
                // Only even pellets draw a tracer, which makes five per barrel.
                if (pellet % 2 == 0) Trace(origin.position, end);
            }
            ShotgunBarrelFlash.Emit(origin, owner, barrel * SecondBarrelDelay);
        }
        // Barriers are paid before targets, and all damage lands in this call even though the
        // second barrel's flash is delayed.
        foreach (var shield in barriers) shield.Key.Receive(shield.Value, owner.Team);
        foreach (var hit in enemies) hit.Key.Receive(hit.Value, owner.Team, owner.transform.position, owner, owner.Pilot?.CurrentRun, true, true);
    }
    public static void Trace(Vector3 from, Vector3 to) {
        // The material is built once and shared by every tracer, and each line object is destroyed
        // after 0.055 seconds.
        if (tracer == null) tracer = new Material(Shader.Find("Lanratix/CombatGlow"));
        var go = new GameObject("Perdigón Shotgun · solo estela visual"); var line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = tracer; line.positionCount = 2; line.SetPosition(0, from); line.SetPosition(1, to);
        line.startWidth = .014f; line.endWidth = .004f; line.startColor = new Color(1, .81f, .48f, .75f);
        line.endColor = new Color(1, .65f, .23f, .1f); line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; Object.Destroy(go, .055f);
    }
}
