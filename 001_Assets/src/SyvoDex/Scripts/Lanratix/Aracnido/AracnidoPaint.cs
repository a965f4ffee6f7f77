/*
 * Paints every mesh renderer under an Aracnido root with a skin. Joint pieces go through
 * AracnidoUnionPaint, and every other mesh renderer gets a reused or newly added
 * AracnidoPaintSurface. Each surface keeps its renderer's first material set and one painted copy
 * per slot, so reapplying a skin recolours the same copies instead of stacking new materials.
 */
using UnityEngine;

public static class AracnidoPaint
{
    public static void Apply(Transform root, MechSkin skin, bool weapon = false)
    {
        AracnidoUnionPaint.Apply(root, skin);
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                && !AracnidoUnionPaint.IsUnion(renderer))
                (renderer.TryGetComponent(out AracnidoPaintSurface paint) ? paint
                 : renderer.gameObject.AddComponent<AracnidoPaintSurface>())
                    .Apply(skin, weapon || renderer.name.StartsWith("Aracnido_Arma_"));
    }
}

public sealed class AracnidoPaintSurface : MonoBehaviour
{
    Renderer surface;
    Material[] original;
    Material[] painted;

    public void Apply(MechSkin skin, bool weapon = false)
    {
        // The skin is copied so that forcing primary on for weapons doesn't change the caller's
        // skin.
        if (weapon) { skin = skin.Copy();
            if (!skin.PrimaryEnabled) { skin.Primary = MechSkin.Original(8).Primary; skin.PrimaryEnabled = true; } }
        // Originals are captured only on the first call, after which sharedMaterials hold painted
        // copies; later calls still start from the originals.
        if (surface == null) { surface = GetComponent<Renderer>(); original = surface.sharedMaterials; painted = new Material[original.Length]; }
        var result = new Material[original.Length];
        for (int i = 0; i < result.Length; i++)
        {
            var source = original[i];
            // Conservan su acabado de serie: oscuro hidráulico, cristales y transparencias.
            if (source == null || source.name.StartsWith("Aracnido-Hidraulica")
                || source.renderQueue >= 2500 || (!skin.PrimaryEnabled && !skin.SecondaryEnabled)) { result[i] = source; continue; }
            if (painted[i] == null) { painted[i] = new Material(source) { name = source.name + " · Arácnido pintado" };
                painted[i].shader = Shader.Find("Lanratix/ArmorSkin");
                // The copy keeps the source tint in _OriginalTint while its own base colour is set
                // to white.
                painted[i].SetColor("_OriginalTint", source.HasProperty("_Color") ? source.color : Color.white);
                painted[i].color = Color.white; }
            var m = painted[i];
            m.SetFloat("_SkinMode", weapon ? 14f : 13f);
            m.SetFloat("_PrimaryOn", skin.PrimaryEnabled ? 1f : 0f);
            m.SetFloat("_SecondaryOn", skin.SecondaryEnabled ? 1f : 0f);
            m.SetColor("_Primary", skin.Primary); m.SetColor("_Secondary", skin.Secondary);
            result[i] = m;
        }
        surface.sharedMaterials = result;
    }
    /// <summary>
    /// Only the copies this surface created are destroyed; the original materials are left alone.
    /// </summary>
    void OnDestroy() { if (painted != null) foreach (var m in painted) if (m != null) Destroy(m); }
}
