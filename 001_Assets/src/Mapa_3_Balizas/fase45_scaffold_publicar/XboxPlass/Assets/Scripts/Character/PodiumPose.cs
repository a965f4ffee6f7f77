using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pose de estudio para retratos, modelos del hangar y podio: mientras dura, la torreta del mech apunta al frente
/// y su carpeta de catálogo vuelve a la pose de lanzamiento (la que tenía la primera vez que se posó). Al terminar
/// devuelve exactamente la pose viva de combate.
/// </summary>
public sealed class PodiumPose : IDisposable
{
    // Pose de lanzamiento de cada transform de catálogo, tomada la primera vez que se posa.
    static readonly Dictionary<Transform, (Vector3 position, Quaternion rotation)> launch = new Dictionary<Transform, (Vector3, Quaternion)>();
    readonly List<(Transform transform, Vector3 position, Quaternion rotation)> live = new List<(Transform, Vector3, Quaternion)>();
    bool disposed;

    public PodiumPose(Transform owner, Transform aim, int slot, Transform catalog, bool victory = false)
    {
        if (aim != null)
        {
            live.Add((aim, aim.localPosition, aim.localRotation));
            // El podio muestra al ganador con la mirada algo alzada; los retratos del hangar, al frente.
            aim.localRotation = victory ? Quaternion.Euler(-8f, 0f, 0f) : Quaternion.identity;
        }
        if (catalog == null) return;
        foreach (Transform part in catalog.GetComponentsInChildren<Transform>(true))
        {
            if (part == aim) continue;
            live.Add((part, part.localPosition, part.localRotation));
            if (!launch.TryGetValue(part, out var rest)) { launch[part] = (part.localPosition, part.localRotation); continue; }
            part.localPosition = rest.position; part.localRotation = rest.rotation;
        }
        if (launch.Count > 4096) Forget();
    }

    static void Forget()
    {
        var gone = new List<Transform>();
        foreach (var part in launch.Keys) if (part == null) gone.Add(part);
        foreach (var part in gone) launch.Remove(part);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        for (int i = live.Count - 1; i >= 0; i--)
        {
            var saved = live[i];
            if (saved.transform == null) continue;
            saved.transform.localPosition = saved.position; saved.transform.localRotation = saved.rotation;
        }
        live.Clear();
    }
}
