using UnityEngine;

/// <summary>Reducción de velocidad de prueba, en km/h, con un mínimo de 1 km/h.</summary>
public static class MechSpeedTrial
{
    public const float ReductionKmh = 4f;
    public static float Kmh(float original) => Mathf.Max(1f, original - ReductionKmh);
    /// <summary>
    /// The input is in m/s. For example, 10 m/s becomes 36 km/h, then 32 km/h, returned as about
    /// 8.89 m/s.
    /// </summary>
    public static float MetresPerSecond(float original) => Kmh(original * 3.6f) / 3.6f;
}
