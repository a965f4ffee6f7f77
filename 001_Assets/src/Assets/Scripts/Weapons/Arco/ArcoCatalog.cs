/*
 * Builds the ARC weapon's rank stats from the Forja reference numbers: three shots per magazine,
 * fixed range, reload and speed, with damage derived from Forja's magazine damage. Spec scales
 * that reference by 0.8, and energy 12 gets one further scale.
 */
using UnityEngine;

public static class ArcoCatalog
{
    public const float ShotInterval = 0.4f;
    public const float Range = 80f;
    public static readonly int[] Energies = { 6, 8, 10, 12, 16 };
    public static bool Supports(int energy) { return System.Array.IndexOf(Energies, energy) >= 0; }

    public static WeaponRankSpec Spec(int energy, int stars, bool maxed = false)
    {
        var source = WeaponDamageBalance.Scale(SpecReference(energy, stars, maxed), 0.8f);
        return energy == 12 ? WeaponDamageBalance.Scale(source, 0.86275977f) : source;
    }

    internal static WeaponRankSpec SpecReference(int energy, int stars, bool maxed = false)
    {
        var forja = ForjaCatalog.SpecReference(energy, stars, maxed);
        // Rounds to a multiple of three, at least 3; e.g. a Forja magazine of 1000 gives 333 × 3 =
        // 999, or 333 per missile.
        int roundDamage = Mathf.Max(1, Mathf.RoundToInt(forja.MagazineDamage / 3f)) * 3;
        // This adjustment can leave a total that isn't divisible by three, so DamagePerMissile is
        // rounded again below.
        if (energy == 16 && forja.Maxed) roundDamage = Mathf.RoundToInt((roundDamage - 20000) * 0.8f);
        return new WeaponRankSpec {
            Family = "Arco",
            Type = "Nanobots eléctricos",
            Rarity = "Exclusivo",
            Energy = energy,
            Stars = forja.Stars,
            Maxed = forja.Maxed,
            Confirmed = true,
            DamagePerMissile = Mathf.RoundToInt(roundDamage / 3f),
            MagazineDamage = roundDamage,
            MagazineSize = 3,
            Power = forja.Power,
            MaximumRange = Range,
            OptimalRange = 60f,
            ReloadSeconds = 5f,
            ProjectileSpeed = 75f,
            EquipmentLimit = 2,
            Source = "Balance provisional aprobado por Tobías: presupuesto por cargador de Forja / Star Breaker; tres nubes, recarga 5 s."
        };
    }
}
