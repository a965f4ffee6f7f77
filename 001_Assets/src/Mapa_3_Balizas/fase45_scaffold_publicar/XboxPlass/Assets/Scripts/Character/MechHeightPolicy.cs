using UnityEngine;

/// <summary>Alturas de referencia de los mechs heredados (Heiler Tesla, Guardián): se modelaron para una cápsula
/// de 3,5 m; la Tesla es la referencia de sus anclajes de hombro.</summary>
public static class MechHeight
{
    public const int Reference = 1;
    public const float Legacy = 3.5f;
    public static bool IsLegacy(int id) => id == 1 || id == 3 || id == 4;
    public static float Of(int id) => IsLegacy(id) ? Legacy : MechRoster.Height(id);
}

/// <summary>Escala que lleva un mech heredado desde la altura con la que se modeló hasta la que usa en combate.</summary>
public static class MechHeightPolicy
{
    public static bool Resized(int id) => MechHeight.IsLegacy(id) && !Mathf.Approximately(MechHeight.Of(id), MechHeight.Legacy);
    public static float LegacyScale(int id) => Resized(id) ? MechHeight.Of(id) / MechHeight.Legacy : 1f;
}
