/*
 * Derives Legión's rank stats from the shotgun catalogue, fires one hitscan round per call with
 * slight spread, and plays its shot sound. Fire warms the barrels and takes the nearest valid hit.
 * It damages a shield or target there, draws a tracer and calls NormalWeaponSound. That method
 * loads recorded clips and builds a short synthetic burst for Legión when none loads.
 */
using UnityEngine;

/// <summary>
/// Lanratix V3.1: Legión working ballistics and its local mechanical barrel heat.
/// </summary>
public static class LegionCatalog
{
    public const float ReloadSeconds = 10f;
    public static readonly int[] Energies = ShotgunCatalog.Energies;
    public static WeaponRankSpec Spec(int energy, int stars)
    {
        // Each round does a fortieth of the shotgun magazine damage, rounded: with 4000 that is
        // 100 per round and 20000 per 200-round magazine.
        int dpm = Mathf.RoundToInt(ShotgunCatalog.Spec(energy, stars).MagazineDamage / 40f);
        return new WeaponRankSpec {
            Family = "Legión", Type = "Automática", Rarity = "Común",
            Energy = energy, Stars = Mathf.Clamp(stars, 1, 6),
            Confirmed = ShotgunCatalog.HasEnergy(energy),
            DamagePerMissile = dpm, MagazineDamage = dpm * 200, MagazineSize = 200,
            ReloadSeconds = ReloadSeconds, CadenceRPM = 600, OptimalRange = 45f,
            MaximumRange = 140f, ProjectileSpeed = 0f, BlastRadius = 0f,
            EquipmentLimit = 2, Source = "Rommel · Legión normal, valores iniciales de prueba"
        };
    }
}

public static class LegionFire
{
    public static void Fire(Transform muzzle, PracticeTarget owner,
                            WeaponRankSpec spec, Vector3 aim)
    {
        if (muzzle == null || owner == null || !owner.IsAlive) return;
        // Heat is recorded on the nearest LegionBarrelHeat above the muzzle, if one exists.
        muzzle.GetComponentInParent<LegionBarrelHeat>()?.RecordShot();
        var direction = (aim - muzzle.position).normalized;
        // side and up are perpendicular to the aim and tilt the shot by at most 0.012 along each.
        var side = Vector3.Cross(Vector3.up, direction).normalized;
        var up = Vector3.Cross(direction, side);
        // Small random spread per shot.
        direction = (direction + Random.insideUnitCircle.x * .012f * side +
                     Random.insideUnitCircle.y * .012f * up).normalized;
        // Layer 2 is Unity's Ignore Raycast layer and is excluded, along with triggers; RaycastAll
        // returns hits unordered, so they are sorted next.
        var hits = Physics.RaycastAll(muzzle.position, direction, spec.MaximumRange,
                                     ~(1 << 2), QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        var end = muzzle.position + direction * spec.MaximumRange;
        foreach (var hit in hits)
        {
            // Own colliders, untargetable or friendly targets and friendly shields are passed
            // through; the first other hit stops the round.
            if (hit.collider.transform.IsChildOf(owner.transform)) continue;
            var target = hit.collider.GetComponentInParent<PracticeTarget>();
            if (target != null && (!target.IsTargetable || target.Team == owner.Team)) continue;
            var shield = hit.collider.GetComponent<BarrierShield>();
            if (shield != null && shield.Team == owner.Team) continue;
            end = hit.point;
            // A shield takes the damage first; a target is damaged only if its centre is within
            // maximum range of the owner, and any other collider just ends the tracer.
            if (shield != null) shield.Receive(spec.DamagePerMissile, owner.Team);
            else if (target != null && Vector3.Distance(owner.transform.position,
                                                        target.transform.position) <=
                                         spec.MaximumRange)
                target.Receive(spec.DamagePerMissile, owner.Team, owner.transform.position,
                               owner, owner.Pilot?.CurrentRun, true, true);
            break;
        }
        ShotgunFire.Trace(muzzle.position, end);
        NormalWeaponSound.Play(muzzle.position, false, owner.Pilot?.IsHuman ?? false);
    }
}

/// <summary>Synthetic local impact for the working normal weapons.</summary>
public static class NormalWeaponSound
{
    static AudioClip shotgun, legion;

    public static void Play(Vector3 point, bool doubleBarrel, bool own = false)
    {
        if (doubleBarrel)
        {
            if (shotgun == null) shotgun = Resources.Load<AudioClip>("Audio/ShotgunDouble203");
            // No legacy generated shotgun: a failed approved-resource load is an error,
            // never a reason to replace the approved shot with synthetic noise.
            if (shotgun == null) { Debug.LogError("Falta disparo aprobado ShotgunDouble203"); return; }
            CombatAudio.NormalShot(shotgun, point, own);
            return;
        }
        // Tries the mechanism recording first, then the plain shot; a clip that loads is cached
        // and used from then on.
        if (!doubleBarrel && legion == null)
        {
            legion = Resources.Load<AudioClip>("Audio/LegionShotMechanism") ??
                     Resources.Load<AudioClip>("Audio/LegionShot");
        }
        if (!doubleBarrel && legion != null) { CombatAudio.NormalShot(legion, point, own); return; }
        var clip = doubleBarrel ? shotgun : legion;
        if (clip == null)
        {
            // When neither Legión clip loads, 3000 samples at 24000 Hz make 0.125 seconds of
            // seeded noise plus a sine under a fast exponential decay, cached so it is built once.
            int n = doubleBarrel ? 12000 : 3000;
            var data = new float[n];
            var rnd = new System.Random(doubleBarrel ? 41 : 72);
            for (int i = 0; i < n; i++)
            {
                float t = i / 24000f;
                float env = Mathf.Exp(-t * (doubleBarrel ? 13f : 55f));
                data[i] = ((float)rnd.NextDouble() * 2f - 1f) * env * .48f +
                          Mathf.Sin(t * (doubleBarrel ? 480f : 820f)) * env * .40f;
            }
            clip = AudioClip.Create(doubleBarrel ? "Descarga doble escopeta" : "Ráfaga Legión",
                                    n, 1, 24000, false);
            clip.SetData(data, 0);
            if (doubleBarrel) shotgun = clip; else legion = clip;
        }
        // Only this synthetic path skips playback when master times effects volume is zero.
        if (CombatAudio.Master * CombatAudio.Effects > 0f)
            CombatAudio.NormalShot(clip, point, own);
    }
}
