/*
 * Derives Prisma weapon stats from three other weapon specs. SpecReference averages the magazine
 * damage and power of the specs from WeaponCatalog.Find, WeaponCatalog.FindStormReference and
 * ForjaCatalog at the same energy and stars. It then applies energy-specific damage multipliers
 * and fixes the remaining fields. Spec passes that result through further
 * WeaponDamageBalance.Scale steps chosen by energy.
 */
using UnityEngine;

public static class PrismaCatalog
{
    public const int Price = 100;
    public const float BeamSeconds = 18f;
    public static readonly int[] Energies = { 6, 8, 10, 12, 16 };
    public static bool Supports(int energy) { return System.Array.IndexOf(Energies, energy) >= 0; }
    /// <summary>
    /// Energies 10, 12 and 16 need 10500, 20500 and 30500 XP; any other energy, supported or not,
    /// needs 0.
    /// </summary>
    public static int RequiredPurchaseXP(int energy) { return energy == 10 ? 10500 : energy == 12 ? 20500 : energy == 16 ? 30500 : 0; }
    public static WeaponRankSpec Spec(int energy, int stars = 1, bool maxed = false)
    {
        WeaponRankSpec spec = SpecReference(energy, stars, maxed);
        if (energy == 16) spec = WeaponDamageBalance.Scale(WeaponDamageBalance.Scale(spec, .85f), .8f);
        // Combined factors per energy: 16 gets .85, .8, .7 and 1.1 (product about .52), 12 gets .6
        // and .9 (.54), 10 gets .8, and 6 or 8 get none.
        float scale = energy == 16 ? .7f : energy == 12 ? .6f : energy == 10 ? .8f : 1f;
        if (scale != 1f) spec = WeaponDamageBalance.Scale(spec, scale);
        if (energy == 12) spec = WeaponDamageBalance.Scale(spec, .9f);
        else if (energy == 16) spec = WeaponDamageBalance.Scale(spec, 1.1f);
        return spec;
    }
    // Referencia previa a las reducciones y aumentos funcionales posteriores.
    internal static WeaponRankSpec SpecReference(int energy, int stars = 1, bool maxed = false)
    {
        // Stars outside 1..6 are clamped, and the maxed flag survives only at six stars.
        stars = Mathf.Clamp(stars, 1, 6); maxed &= stars == 6;
        WeaponRankSpec twin = WeaponCatalog.Find(energy, stars, maxed);
        WeaponRankSpec star = WeaponCatalog.FindStormReference(energy, stars, maxed);
        WeaponRankSpec forge = ForjaCatalog.SpecReference(energy, stars, maxed);
        // This is a plain average of the three, so 90, 120 and 150 give 120.
        int damage = Mathf.RoundToInt((twin.MagazineDamage + star.MagazineDamage + forge.MagazineDamage) / 3f);
        if (energy == 12 && maxed) damage = Mathf.RoundToInt(damage * 1.3f);
        // Before rounding drift, energy 12 ends at about 2.13 times the average (1.3 × 1.5 × 1.3 ×
        // 2 × 1.2 × .5 × .7), times another 1.3 when maxed. Energy 16 ends at about 2.49 times the
        // average (the same rises, then four × .8).
        if (energy == 12 || energy == 16) damage = Mathf.RoundToInt(damage * 1.3f);
        if (energy == 12 || energy == 16) damage = Mathf.RoundToInt(damage * 1.5f);
        if (energy == 12 || energy == 16) damage = Mathf.RoundToInt(damage * 1.3f);
        if (energy == 12 || energy == 16) damage *= 2;
        if (energy == 12 || energy == 16) damage = Mathf.RoundToInt(damage * 1.2f);
        if (energy == 16) { damage = Mathf.RoundToInt(damage*.8f); damage = Mathf.RoundToInt(damage*.8f); damage = Mathf.RoundToInt(damage*.8f); damage = Mathf.RoundToInt(damage*.8f); }
        if (energy == 12) damage = Mathf.RoundToInt(damage * .5f);
        if (energy == 12) damage = Mathf.RoundToInt(damage * .7f);
        return new WeaponRankSpec
        {
            Family = "Prisma", Type = "Láser de nanobots", Rarity = "Exclusivo",
            Energy = energy, Stars = stars, Maxed = maxed, Confirmed = Supports(energy) && twin.Confirmed && star.Confirmed && forge.Confirmed,
            MagazineSize = 1, Power = Mathf.RoundToInt((twin.Power + star.Power + forge.Power) / 3f),
            MagazineDamage = damage, DamagePerMissile = damage,
            ReloadSeconds = 11f, MaximumRange = 150f, EquipmentLimit = 2,
            Source = "Media de daño/cargador de Gemelas, Star Breaker y Forja a igual energía y estrellas. Daño distribuido en 18 s de haz. Prisma 12 MAX conserva su aumento previo del 30%. Prisma 12 y 16: Aumentos sucesivos del 30%, 50%, 30%, 100% y 20% en todos los niveles. Prisma 12 recibe reducciones sucesivas del 50% y 30%. Prisma 16 recibe cuatro reducciones sucesivas del 20% en todos sus niveles."
        };
    }
}
