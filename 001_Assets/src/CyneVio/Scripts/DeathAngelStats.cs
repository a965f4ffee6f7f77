using UnityEngine;

/// <summary>Atributos de un mech en un rango de estrellas.</summary>
public class DeathAngelRank
{
    public int Stars { get; set; }
    public bool Maxed { get; set; }
    public int Energy { get; set; }
    public int HP { get; set; }
    public float SpeedKmh { get; set; }
    public int Power { get; set; }
    public float Recharge { get; set; }
    public float Duration { get; set; }
    public float Invulnerability { get; set; }
}

/// <summary>Progresión del Ángel de la Muerte: seis estrellas y el nivel MAX (séptima columna).</summary>
public static class DeathAngelStats
{
    static readonly int[] HP = { 12000, 41600, 64400, 93300, 129900, 175800, 227300 };
    static readonly int[] Energy = { 8, 12, 16, 20, 24, 28, 32 };
    static readonly float[] Invulnerability = { 2f, 2.5f, 3f, 3.5f, 4f, 4.5f, 5f };
    public static DeathAngelRank Rank(int stars, bool maxed)
    {
        int s = Mathf.Clamp(stars, 1, 6);
        bool maximum = maxed && s == 6;
        int i = maximum ? 6 : s - 1;
        return new DeathAngelRank
        {
            Stars = s, Maxed = maximum, HP = HP[i], Energy = Energy[i], SpeedKmh = MechSpeedTrial.Kmh(18f),
            Power = Mathf.RoundToInt(HP[i] / 100f), Recharge = 15f, Duration = 15f, Invulnerability = Invulnerability[i]
        };
    }
}

/// <summary>Guardián: marcha por estrellas y comprobación de su carga de prueba.</summary>
public static class GuardianStats
{
    const float StartingWalkKmh = 12f, WalkKmhPerStar = .8f;
    public static float WalkSpeedKmh(int stars) => StartingWalkKmh + (Mathf.Clamp(stars, 1, 6) - 1) * WalkKmhPerStar;
    // Carga de prueba: Gemelas del Guardián (12 de energía) dentro de su capacidad máxima.
    public static bool TestLoadoutFits => new HangarProfile().GuardianGemelasEnergy <= DeathAngelStats.Rank(6, true).Energy;
}
