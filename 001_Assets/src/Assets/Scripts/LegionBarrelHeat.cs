/*
 * Gives a weapon's barrels a heat value from 0 to 1. It rises by 0.01 per shot and, after 0.2
 * seconds without firing, cools at 0.1 per second, so 100 shots saturate it and full heat fades in
 * 10 seconds. Initialize swaps matching materials for copies on a heat shader, and Refresh sends
 * heat and the weapon's world-to-local matrix to them every frame.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lanratix V3.1: local, visual-only color change on Legión's four barrels.
/// </summary>
public sealed class LegionBarrelHeat : MonoBehaviour
{
    Renderer[] surfaces;
    float lastShot = -100f;
    readonly List<Material> owned = new List<Material>();
    public float Heat { get; private set; }

    public static float AfterShot(float heat) => Mathf.Min(1f, heat + .01f);
    public static float Cool(float heat, float seconds) =>
        Mathf.MoveTowards(heat, 0f, Mathf.Max(0f, seconds) * .1f);

    void Awake() => Initialize();

    /// <summary>
    /// Clones the existing Legión material into each owner's four barrels.
    /// No particles, no gameplay, and no network state are associated with it.
    /// </summary>
    public void Initialize()
    {
        // Returns if already initialised; a missing shader leaves surfaces null, so a later call
        // can retry and Refresh does nothing.
        if (surfaces != null) return;
        var shader = Shader.Find("Lanratix/LegionBarrelHeat");
        if (shader == null) return;
        var list = new List<Renderer>();
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            bool usesLegionMaterial = false;
            for (int i = 0; i < mats.Length; i++)
            {
                // Only materials named with the LegionMeshy prefix are copied; other slots keep
                // their shared materials.
                if (mats[i] == null || !mats[i].name.StartsWith("LegionMeshy")) continue;
                var copy = new Material(mats[i]);
                copy.shader = shader;
                copy.name = "LegionMeshy · calentamiento del cañón";
                // Copies are tracked so OnDestroy can free them.
                owned.Add(copy);
                mats[i] = copy;
                usesLegionMaterial = true;
            }
            if (usesLegionMaterial)
            {
                r.sharedMaterials = mats;
                list.Add(r);
            }
        }
        surfaces = list.ToArray();
        Refresh();
    }

    public void RecordShot()
    {
        Heat = AfterShot(Heat);
        lastShot = Time.time;
        Refresh();
    }

    void Update()
    {
        if (Time.time - lastShot > .20f) Heat = Cool(Heat, Time.deltaTime);
        Refresh();
    }

    public void Refresh()
    {
        if (surfaces == null) return;
        var properties = new MaterialPropertyBlock();
        foreach (Renderer r in surfaces)
        {
            if (r == null) continue;
            // Reading the block first keeps any other per-renderer properties.
            r.GetPropertyBlock(properties);
            properties.SetFloat("_Heat", Heat);
            properties.SetMatrix("_HeatWorldToWeapon", transform.worldToLocalMatrix);
            r.SetPropertyBlock(properties);
        }
    }

    void OnDestroy()
    {
        foreach (Material material in owned)
            if (material != null) Object.Destroy(material);
    }
}
