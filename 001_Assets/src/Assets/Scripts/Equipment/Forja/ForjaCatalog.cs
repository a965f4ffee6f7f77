/*
 * Holds Forja's fixed timing and range, and builds its rank specs from a storm reference plan. The
 * plan's magazine damage budget becomes a four-missile spec, which is then scaled down.
 * RoundDamage splits that budget per missile so that the four shots add up to the full magazine
 * damage.
 */
using UnityEngine;

/// <summary>
/// Parámetros aprobados de Forja.
/// </summary>
public static class ForjaCatalog
{
    public const float FabricationSeconds = .325f, ShotInterval = .6f, Range = 100;
    public static readonly int[] Energies = { 6, 8, 10, 12, 16 };
    public static WeaponRankSpec Spec(int stars = 1, bool maxed = false)
    {
        // The overload without an energy value uses the lowest tier, 6.
        return Spec(6, stars, maxed);
    }
    public static WeaponRankSpec Spec(int energy,int stars,bool maxed=false)
    {
        var spec = WeaponDamageBalance.Scale(SpecReference(energy, stars, maxed), .8f);
        // Only the 16-energy tier gets this second scaling by .75, on top of the .8 applied to
        // every tier.
        if (energy == 16) spec = WeaponDamageBalance.Scale(spec, .75f);
        return spec;
    }
    internal static WeaponRankSpec SpecReference(int energy,int stars,bool maxed=false)
    {
        // Stars are clamped to 1–6, and maxed counts only at 6 stars.
        var plan=WeaponCatalog.FindStormReference(energy,Mathf.Clamp(stars,1,6),maxed&&stars>=6);
        int damage=plan.MagazineDamage;
        // DamagePerMissile uses integer division by 4, so any remainder is dropped here and made
        // up by RoundDamage.
        return new WeaponRankSpec {Family="Forja",Type="Misil guiado de plasma H / He",Rarity="Exclusivo",Energy=energy,Stars=plan.Stars,Maxed=plan.Maxed,Confirmed=plan.Confirmed,DamagePerMissile=damage/4,MagazineDamage=damage,Power=plan.Power,MagazineSize=4,ReloadSeconds=7,CadenceRPM=100,OptimalRange=Range,MaximumRange=Range,ProjectileSpeed=55,BlastRadius=0,EquipmentLimit=2,Source="Exclusiva: presupuesto de daño/cargador de referencia; recarga propia de7s aprobada por Ixtetro. 60% impacto / 40% plasma en3s; hasta3cargas. Requiere fijacion, intervalo0.6s."};
    }
    /// <summary>
    /// The last missile gets what is left over; e.g. a magazine of 103 gives 25, 25 and 25, then
    /// 103 − 75 = 28.
    /// </summary>
    public static int RoundDamage(WeaponRankSpec spec, int index)
        => index == spec.MagazineSize - 1 ? spec.MagazineDamage - spec.DamagePerMissile * (spec.MagazineSize - 1) : spec.DamagePerMissile;
}
