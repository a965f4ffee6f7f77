using System;
using UnityEngine;

/// <summary>Atributos de un arma en un rango de estrellas (campos públicos: viaja en JSON).</summary>
[Serializable]
public class WeaponRankSpec
{
    public string Family, Type, Rarity, Source;
    public int Energy, Stars, Level;
    public bool Maxed, Confirmed;
    public int DamagePerMissile, MagazineDamage, MagazineSize, Power, CadenceRPM, EquipmentLimit, PulseDamage;
    public float ReloadSeconds, OptimalRange, OptimalMinimumRange, MaximumRange, ProjectileSpeed, BlastRadius, DoubleDamageProbability, PulseRange, ShieldDamageBonus;
    internal WeaponRankSpec Copy() => (WeaponRankSpec)MemberwiseClone();
}

/// <summary>Ajustes globales de daño: escala el presupuesto de daño conservando el resto de atributos.</summary>
public static class WeaponDamageBalance
{
    public static WeaponRankSpec Scale(WeaponRankSpec spec, float factor)
    {
        if (spec == null) return null;
        WeaponRankSpec scaled = spec.Copy();
        scaled.MagazineDamage = Mathf.RoundToInt(spec.MagazineDamage * factor);
        scaled.DamagePerMissile = Mathf.RoundToInt(spec.DamagePerMissile * factor);
        scaled.PulseDamage = Mathf.RoundToInt(spec.PulseDamage * factor);
        return scaled;
    }
}

/// <summary>
/// Tabla de misiles: Gemelas (guiados), Star Breaker (explosivos) y Rocket Luncher, por energía y estrellas.
/// Star Breaker es además el presupuesto de daño de referencia de Forja, Prisma y Arco.
/// </summary>
public static class WeaponCatalog
{
    public static readonly int[] Energies = { 6, 8, 10, 12, 16 };
    // Daño por cargador a 1★ de cada energía y crecimiento por estrella (7º valor: MAX).
    static readonly int[] Budget = { 6000, 8400, 11000, 13800, 20000 };
    static readonly float[] Growth = { 1f, 1.25f, 1.55f, 1.9f, 2.3f, 2.75f, 3.3f };
    public const float StormReload = 11f, StormRange = 120f, RocketReload = 10.2f, RocketRange = 100f, GemelasRange = 170f;

    public static bool HasEnergy(int energy) => Array.IndexOf(Energies, energy) >= 0;

    static int MagazineBudget(int energy, int stars, bool maxed)
    {
        int i = Array.IndexOf(Energies, energy);
        int baseDamage = i >= 0 ? Budget[i] : Mathf.RoundToInt(1000f * Mathf.Max(1, energy));
        return Mathf.RoundToInt(baseDamage * Growth[maxed ? 6 : stars - 1]);
    }

    static int Power(int magazine, float reload) => Mathf.RoundToInt(magazine / Mathf.Max(1f, reload) / 10f);

    /// <summary>Gemelas: pareja de estrellas de plasma guiadas.</summary>
    public static WeaponRankSpec Find(int energy, int stars, bool maxed)
    {
        stars = Mathf.Clamp(stars, 1, 6); maxed &= stars == 6;
        int magazine = Mathf.RoundToInt(MagazineBudget(energy, stars, maxed) * .9f / 2f) * 2;
        return new WeaponRankSpec
        {
            Family = "Gemelas", Type = "Misil guiado", Rarity = "Exclusivo", Energy = energy, Stars = stars, Maxed = maxed,
            Confirmed = HasEnergy(energy), MagazineSize = 2, MagazineDamage = magazine, DamagePerMissile = magazine / 2,
            Power = Power(magazine, GemelasWeapon.Reload), ReloadSeconds = GemelasWeapon.Reload, CadenceRPM = 120,
            OptimalRange = GemelasRange, MaximumRange = GemelasRange, ProjectileSpeed = GemelasHoming.FlightSpeed, BlastRadius = 0f,
            DoubleDamageProbability = .05f + .01f * (stars - 1) + (maxed ? .05f : 0f), EquipmentLimit = 2,
            Source = "Gemelas: 90% del presupuesto de Star Breaker repartido en dos estrellas."
        };
    }

    /// <summary>Star Breaker de referencia: presupuesto previo a los ajustes de cada familia derivada.</summary>
    public static WeaponRankSpec FindStormReference(int energy, int stars, bool maxed)
    {
        stars = Mathf.Clamp(stars, 1, 6); maxed &= stars == 6;
        int rounds = StormRackWeapon.VisibleTips(energy);
        int magazine = MagazineBudget(energy, stars, maxed);
        return new WeaponRankSpec
        {
            Family = "Star Breaker", Type = "Misiles explosivos", Rarity = "Exclusivo", Energy = energy, Stars = stars, Maxed = maxed,
            Confirmed = HasEnergy(energy), MagazineSize = rounds, MagazineDamage = magazine, DamagePerMissile = magazine / rounds,
            Power = Power(magazine, StormReload), ReloadSeconds = StormReload, CadenceRPM = Mathf.RoundToInt(60f / StormRackWeapon.LaunchInterval),
            OptimalRange = StormRange, MaximumRange = StormRange, ProjectileSpeed = 45f, BlastRadius = 3.5f + .1f * (energy - 6),
            ShieldDamageBonus = .5f, EquipmentLimit = 2,
            Source = "Presupuesto de daño/cargador de referencia por energía y estrellas."
        };
    }

    public static WeaponRankSpec FindStorm(int energy, int stars, bool maxed) => FindStormReference(energy, stars, maxed);

    /// <summary>Rocket Luncher: doce misiles con el daño de Star Breaker ajustado a su cadencia.</summary>
    public static WeaponRankSpec FindRocket(int energy, int stars, bool maxed)
    {
        stars = Mathf.Clamp(stars, 1, 6); maxed &= stars == 6;
        int magazine = HangarProfile.RocketMagazineDamage(energy, stars, maxed);
        return new WeaponRankSpec
        {
            Family = "Rocket Luncher", Type = "Misiles explosivos", Rarity = energy == 6 ? "Común" : "Exclusivo", Energy = energy, Stars = stars, Maxed = maxed,
            Confirmed = HasEnergy(energy), MagazineSize = 12, MagazineDamage = magazine, DamagePerMissile = magazine / 12,
            Power = Power(magazine, RocketReload), ReloadSeconds = RocketReload, CadenceRPM = 300,
            OptimalRange = RocketRange, MaximumRange = RocketRange, ProjectileSpeed = 50f,
            BlastRadius = HangarProfile.RocketBlastRadius(energy, stars, maxed), EquipmentLimit = 2,
            Source = "Rocket Luncher: daño de Star Breaker por su cadencia y alcance (HangarProfile.RocketBalanceK)."
        };
    }
}
