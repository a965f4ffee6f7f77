/*
 * Builds a collision-free copy of the Némesis dart for display. It uses the prefab from Resources,
 * or an empty object if that prefab is missing, shrinks it, and adds a tapering cyan glow trail
 * and the shared smoke effect.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Dardo Némesis remoto: el mismo modelo, estela y humo que el dardo local, sin colisiones.</summary>
public static class NemesisFlightVisual
{
    public static GameObject Create()
    {
        var source = Resources.Load<GameObject>("NemesisDart");
        var root = source != null ? Object.Instantiate(source) : new GameObject("Némesis · dardo remoto");
        // Set after Instantiate, because a cloned prefab would otherwise carry the "(Clone)"
        // suffix.
        root.name = "Némesis · dardo remoto";
        root.transform.localScale *= .81818175f;
        // Colliders are disabled first because Destroy only takes effect at the end of the frame.
        foreach (var collider in root.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; Object.Destroy(collider); }
        foreach (var child in root.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 2;
        var trail = root.AddComponent<TrailRenderer>(); trail.sharedMaterial = NemesisDartEffects.Glow;
        trail.time = .16f; trail.minVertexDistance = .03f; trail.startWidth = .085f; trail.endWidth = 0;
        trail.startColor = new Color(.02f, 1, .9f, .7f); trail.endColor = new Color(.02f, .8f, .75f, 0);
        trail.shadowCastingMode = ShadowCastingMode.Off;
        NemesisDartEffects.Smoke(root.transform);
        return root;
    }
}
