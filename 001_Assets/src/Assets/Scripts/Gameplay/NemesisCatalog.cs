using System;
using UnityEngine;

/// <summary>
/// Némesis (épica, en Pulsos): seis dardos por ciclo y un pulso final. Némesis 12 a 1★ conserva el
/// daño del prototipo integrado (NemesisCharge: 700 por dardo, 3600 de pulso); el resto escala con la energía.
/// </summary>
public static class NemesisCatalog
{
    public static readonly int[] Energies = { 6, 8, 10, 12, 16 };
    static readonly int[] Prices = { 700, 1000, 1400, 1900, 2600 };
    static readonly float[] Growth = { 1f, 1.2f, 1.45f, 1.75f, 2.1f, 2.5f };
    static readonly float[] Reload = { 7f, 7f, 6.8f, 5.8f, 4.8f, 3.8f };
    public const float ImpactShare = .7f;

    public static int Price(int energy) { int i = Array.IndexOf(Energies, energy); return i < 0 ? int.MaxValue : Prices[i]; }

    public static WeaponRankSpec Spec(int energy, int stars)
    {
        stars = Mathf.Clamp(stars, 1, 6);
        float scale = energy / (float)NemesisCharge.Energy * Growth[stars - 1];
        int dart = Mathf.RoundToInt(NemesisCharge.BaseBeamDamage * scale), pulse = Mathf.RoundToInt(NemesisCharge.BasePulseDamage * scale);
        return new WeaponRankSpec
        {
            Family = "Némesis", Type = "Dardos guiados y pulso", Rarity = "Épico", Energy = energy, Stars = stars, Level = 1, Maxed = stars == 6,
            Confirmed = Array.IndexOf(Energies, energy) >= 0, MagazineSize = NemesisCharge.Capacity, DamagePerMissile = dart, PulseDamage = pulse,
            MagazineDamage = NemesisCharge.Capacity * dart + pulse, Power = Mathf.RoundToInt((NemesisCharge.Capacity * dart + pulse) / 100f),
            ReloadSeconds = Reload[stars - 1], CadenceRPM = Mathf.RoundToInt(60f / NemesisCharge.Interval),
            OptimalRange = NemesisCharge.PulseRange, MaximumRange = NemesisCharge.BeamRange, PulseRange = NemesisCharge.PulseRange,
            ProjectileSpeed = NemesisCharge.BeamSpeed, EquipmentLimit = 2,
            Source = "Prototipo integrado de Némesis 12; recarga manual Q/E por estrellas."
        };
    }
    // Dardos 0..5 con su daño; el índice siguiente es el pulso.
    public static int RoundDamage(WeaponRankSpec spec, int index) => index < spec.MagazineSize ? spec.DamagePerMissile : spec.PulseDamage;
    // Parte del dardo que golpea al clavarse; el resto explota alrededor.
    public static int ImpactDamage(int damage) => Mathf.RoundToInt(damage * ImpactShare);
    public static bool CanUpgrade(HangarProfile profile, int next) => StarterMechs.CanUpgrade(profile, MechRoster.Depredador, next);
    public static string UpgradeLabel(int next) => StarterMechs.UpgradeLabel(MechRoster.Depredador, next);
}
