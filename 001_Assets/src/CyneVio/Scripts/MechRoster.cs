/*
 * Lookup tables for roster mech ids 0–12. They give availability by Catalogue membership, resource
 * path, height, radius and display name, plus a Resize helper for per-slot arrays. Each lookup is
 * a chain of id checks, and any unmatched id takes the final default.
 */
using System; using UnityEngine;

// Catalogue of roster mechs: availability, resource path, size and display name.
public static class MechRoster
{
    public const float VigiaFacingCorrection = 20.3f;
    /// <summary>
    /// Ids absent from Catalogue, such as 1, 6 and 8, are unavailable even though they are below
    /// Count.
    /// </summary>
    public static readonly int[] Catalogue = { 0, 2, 7, 9, 5, 11, 12 }; public const int Count = 13;
    public const int Pionero = 5, Vigia = 6, Depredador = 7, Aracnido = 8;
    /// <summary>
    /// Added is true for ids 5 through 12.
    /// </summary>
    public static bool Available(int id) => Array.IndexOf(Catalogue, id) >= 0; public static bool Added(int id) => id >= Pionero && id < Count;
    /// <summary>
    /// Ids without a branch, including 0–4 and 7, share the last value.
    /// </summary>
    public static string Resource(int id) => id == 10 ? "Cometa/Cometa" : id == 9 ? "Relevo/Body" : id == Aracnido ? "Aracnido" : id == Vigia ? "Vigia" : id == Pionero ? "Pionero" : id == 12 ? "Volador/Body" : id == 11 ? "Vertice/Body" : "Explorador";
    // Heights in metres; Pionero's legacy model measured 2.1 m.
    public static float Height(int id) => id == Aracnido ? 2.8f : id == 11 ? 3.25f : id == Pionero ? 3.1f : 3f;
    /// <summary>
    /// 3.1 / 2.1 ≈ 1.476, so Pionero's radius is about 0.43 × 1.476 ≈ 0.635.
    /// </summary>
    public static float PioneroScale => Height(Pionero) / 2.1f;
    public static float Radius(int id) => id == Aracnido ? 1.24f : id == 11 ? 1.2f : id == Pionero ? 0.43f * PioneroScale : 0.58f;
    public static string Name(int id) => id == 10 ? "COMETA" : id == 9 ? "RELEVO" : id == Aracnido ? "ARÁCNIDO" : id == Vigia ? "VIGÍA" : id == Pionero ? "PIONERO" : id == 12 ? "VOLADOR LIGERO" : id == 11 ? "VÉRTICE" : "DEPREDADOR";

    /// <summary>
    /// Returns the same array when the length already matches, so repeated calls don't allocate.
    /// Otherwise it copies the leading elements: 3 → 5 appends two defaults, 5 → 3 truncates, and
    /// null yields a fresh array.
    /// </summary>
    public static T[] Resize<T>(T[] previous, int count)
    {
        if (previous != null && previous.Length == count) return previous;
        T[] values = new T[count];
        if (previous != null) Array.Copy(previous, values, Mathf.Min(previous.Length, count));
        return values;
    }
}
