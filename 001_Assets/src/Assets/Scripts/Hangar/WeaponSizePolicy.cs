using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tamaño de las armas montadas: mide la pieza visible del modelo y la ajusta a la longitud del montaje,
/// sin tocar los acoples (pines, collares) que el montaje añade después de capturar las piezas.
/// </summary>
public static class WeaponSizePolicy
{
    // Piezas con malla del modelo tal como llega del prefab, antes de que el montaje añada sus acoples.
    public static Transform[] CaptureModelParts(Transform root)
    {
        var parts = new List<Transform>();
        if (root == null) return parts.ToArray();
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            if (!parts.Contains(renderer.transform)) parts.Add(renderer.transform);
        return parts.ToArray();
    }

    static bool Measure(Transform root, Transform[] parts, out Bounds bounds)
    {
        bounds = default; bool found = false;
        if (root == null) return false;
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (parts != null && System.Array.IndexOf(parts, renderer.transform) < 0) continue;
            if (!found) { bounds = renderer.bounds; found = true; } else bounds.Encapsulate(renderer.bounds);
        }
        return found;
    }

    /// <summary>Longitud mayor del arma en metros (caja de sus mallas en el mundo).</summary>
    public static float LongestMetres(Transform root, Transform[] parts = null)
    {
        if (!Measure(root, parts, out Bounds bounds)) return 0f;
        Vector3 size = bounds.size;
        return Mathf.Max(size.x, Mathf.Max(size.y, size.z));
    }

    /// <summary>Escala el modelo dentro de su montaje: su longitud queda en <paramref name="factor"/> veces la medida al montarlo.</summary>
    public static void ApplyMountedLength(Transform frame, Transform model, Transform[] parts, float factor)
    {
        if (frame == null || model == null || factor <= 0f) return;
        Vector3 pivot = frame.position;
        if (Measure(model, parts, out Bounds before)) pivot = before.center;
        Vector3 offset = model.position - pivot;
        model.localScale *= factor;
        model.position = pivot + offset * factor;
    }

    /// <summary>Némesis: revólver sobre el hombro de cada mech, con la boca hacia delante.</summary>
    public static void FitNemesis(Transform frame, int slot, int side)
    {
        if (frame == null) return;
        if (MechRoster.Added(slot))
            StarterWeaponMount.Fit(frame, slot, side, 12, true, WeaponVisualScale.Presence(ArmoryFamily.Nemesis), false, true, slot == 7);
        else WeaponMountAdapter.Fit(frame, slot, side, true);
    }
}
