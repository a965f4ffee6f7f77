/*
 * Stores a mech's paint choices and applies them to the renderers of a mech or weapon model.
 * ArmorSkins.Apply walks the mesh and skinned renderers under a root and passes the skin to an
 * ArmorSkinSurface kept on each renderer. That component records the renderer's materials on its
 * first use. For each material slot it then either keeps the original or uses a cached clone,
 * painted in one of three ways: through TripoPaint switches, as a plain tint for AngelR7_/StarR7_
 * materials, or through the ArmorSkin shader driven by the code from Region. The clones are
 * destroyed together with the component.
 */
using System;
using UnityEngine;

/// <summary>Paleta persistente de una carcasa. Apagado siempre restaura el material nativo.</summary>
[Serializable]
public class MechSkin
{
    public int Mech; public Color Primary = Color.red; public Color Secondary = new Color(.12f, .14f, .17f);
    public bool PrimaryEnabled, SecondaryEnabled;
    public string Tattoo;
    /// <summary>
    /// Makes a deep copy through a JSON round trip.
    /// </summary>
    public MechSkin Copy() => JsonUtility.FromJson<MechSkin>(JsonUtility.ToJson(this));
    public static MechSkin Original(int slot)
    {
        int mech = HangarProfile.MechIdentity(slot);
        // Defaults depend on the slot's mech identity, and only identity 2 gets the dragon tattoo.
        // Both switches stay false, so an original skin keeps the native materials on TripoPaint
        // and tinted materials.
        return new MechSkin { Mech = mech, Primary = mech == 0 ? new Color(.86f, .85f, .8f) : mech == 1 ? new Color(.02f, .65f, .64f) : mech == 2 ? new Color(.07f, .18f, .3f) : new Color(.83f, .85f, .88f), Secondary = mech == 3 ? new Color(.055f, .1f, .21f) : mech == 0 ? new Color(.26f, .009f, .035f) : new Color(.12f, .14f, .17f), Tattoo = mech == 2 ? "dragon" : null };
    }
}

/// <summary>Uno por renderer real; guarda sus materiales originales y sus copias pintadas.</summary>
public sealed class ArmorSkinSurface : MonoBehaviour
{
    Material[] original, painted; Renderer surface;

    /// <summary>Ambos switches apagados restauran cada material original sin asignaciones intermedias.</summary>
    public void Apply(MechSkin skin, int kind, bool weapon)
    {
        // The originals are captured only once, so later calls always start from them rather than
        // from painted clones.
        if (surface == null) { surface = GetComponent<Renderer>(); original = surface.sharedMaterials; painted = new Material[original.Length]; }
        var result = new Material[original.Length];
        for (int i = 0; i < original.Length; i++)
        {
            var mat = original[i];
            // El shader restaura cada valor cuando su interruptor está apagado: una instancia
            // propia por renderer no altera a los demás mechs que comparten material.
            if (mat != null && mat.shader != null && mat.shader.name == "Lanratix/TripoPaint")
            {
                // With both switches off, the shared original is kept and no clone is made.
                if (!skin.PrimaryEnabled && !skin.SecondaryEnabled) { result[i] = mat; continue; }
                // Each slot's clone is created once and reused across calls.
                if (painted[i] == null) painted[i] = new Material(mat);
                painted[i].SetFloat("_PrimaryOn", skin.PrimaryEnabled ? 1 : 0);
                painted[i].SetFloat("_SecondaryOn", skin.SecondaryEnabled ? 1 : 0);
                painted[i].SetColor("_Primary", skin.Primary);
                painted[i].SetColor("_Secondary", skin.Secondary);
                result[i] = painted[i]; continue;
            }
            // Estos materiales se tiñen directamente: no pasan por el shader procedural de los mechs clásicos.
            if (mat != null && (mat.name.StartsWith("AngelR7_") || mat.name.StartsWith("StarR7_"))) {
                bool primaryMaterial = mat.name.Contains("_Primary_"), secondaryMaterial = mat.name.Contains("_Secondary_");
                // Reads as primary ? PrimaryEnabled : (secondary && SecondaryEnabled), so a
                // material with neither marker is never tinted.
                if (primaryMaterial ? skin.PrimaryEnabled : secondaryMaterial && skin.SecondaryEnabled) {
                    if (painted[i] == null) painted[i] = new Material(mat);
                    painted[i].color = primaryMaterial ? skin.Primary : skin.Secondary;
                    result[i] = painted[i]; continue;
                }
                result[i] = mat; continue;
            }
            int region = Region(mat, weapon, kind);
            // Skinned kind-6 body renderers always get the ArmorSkin clone, even with both
            // switches off or no region.
            bool hipGraphite = !weapon && kind == 6 && this.surface is SkinnedMeshRenderer;
            if (mat == null || (region < 0 && !hipGraphite) || (!skin.PrimaryEnabled && !skin.SecondaryEnabled && !hipGraphite)) { result[i] = mat; continue; }
            if (painted[i] == null)
            {
                // The clone switches to the ArmorSkin shader, keeps the original tint in
                // _OriginalTint and sets its base color to white.
                painted[i] = new Material(mat) { name = mat.name + " · pintura del piloto" };
                painted[i].shader = Shader.Find("Lanratix/ArmorSkin");
                painted[i].SetColor("_OriginalTint", mat.HasProperty("_Color") ? mat.color : Color.white);
                painted[i].color = Color.white;
            }
            var surface = painted[i]; surface.SetFloat("_HipGraphite", hipGraphite ? 1 : 0);
            // The rocket's ribs begin on its robust hip band: protect a broader, non-rectangular contact area.
            if (weapon && mat.name.StartsWith("StarBreaker-Body")) {
                var filter = GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null) {
                    var size = filter.sharedMesh.bounds.size;
                    // Picks the axis of middle size. Bounds (1, 3, 2) give axis 2, and the band
                    // then runs along z with width 2 × .065 = .13.
                    int axis = size.x > size.y ? (size.y > size.z ? 1 : size.x > size.z ? 2 : 0) : (size.x > size.z ? 0 : size.y > size.z ? 2 : 1);
                    Vector4 band = Vector4.zero; band[axis] = 1f; band.w = size[axis] * .065f;
                    surface.SetVector("_ProtectedBand", band);
                }
            }
            // Non-weapon kind 7 uses mode 8 instead of its region.
            surface.SetFloat("_SkinMode", !weapon && kind == 7 ? 8 : region);
            // The switches only turn on for a real region, so a hip graphite surface with region
            // -1 has both off.
            surface.SetFloat("_PrimaryOn", region >= 0 && skin.PrimaryEnabled ? 1 : 0);
            surface.SetFloat("_SecondaryOn", region >= 0 && skin.SecondaryEnabled ? 1 : 0);
            surface.SetColor("_Primary", skin.Primary); surface.SetColor("_Secondary", skin.Secondary);
            result[i] = surface;
        }
        // All slots are assigned together in a single array.
        this.surface.sharedMaterials = result;
    }

    public static int Region(Material mat, bool weapon, int kind)
    {
        // Returns a shader mode code, or -1 when the material cannot be painted. The checks run in
        // order and the first match wins.
        if (mat == null) return -1; var material = mat.name;
        if (!weapon)
        {
            if (kind == 2 && (material == "Ball" || material.StartsWith("Ball · LED Ball"))) return 11;
            if (kind == 5 && material.StartsWith("PioneroMeshy")) return 9;
            if (kind == 6 && material.StartsWith("VigiaMeshy")) return 10;
            return material.StartsWith("Standard") || material.StartsWith("DeathAngel") || material.StartsWith("HeilerTesla") || material.StartsWith("Guardian") || material.StartsWith("OctopusPrime") || material.StartsWith("ExploradorMeshy") ? kind : -1;
        }
        if (material.StartsWith("Rocket-Armor")) return 12;
        if (material.StartsWith("StarBreaker-Body") || material.StartsWith("Disruptor16")) return 4;
        if (material.StartsWith("Lanratix/NemesisArmor")) return 7;
        if (material.Contains("Titanio dorado") || material.StartsWith("Nemesis-titanium")) return 5;
        if (material.Contains("Acero azulado") || material.Contains("Grafito violeta") || material.StartsWith("Nemesis-midnight-blue")) return 6;
        return -1;
    }

    /// <summary>
    /// Only the clones are destroyed; the captured originals are left alone.
    /// </summary>
    void OnDestroy() { if (painted != null) foreach (var mat in painted) if (mat != null) Destroy(mat); }
}

/// <summary>Aplica paletas a los renderers de malla de una carcasa o de un arma.</summary>
public static class ArmorSkins
{
    public static void Apply(Transform root, MechSkin skin, int kind, bool weapon = false)
    {
        if (root == null) return;
        // El Vigía prepara sus materiales de cadera antes de enganchar las superficies.
        if (!weapon && kind == 6) VigiaHipGraphite.Prepare(root);
        // Inactive children are included, so hidden parts are painted too.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is not MeshRenderer and not SkinnedMeshRenderer) continue;
            // Weapon renderers whose material name contains ShotgunMeshy or LegionMeshy are left
            // unpainted.
            if (weapon && renderer.sharedMaterial != null && (renderer.sharedMaterial.name.Contains("ShotgunMeshy") || renderer.sharedMaterial.name.Contains("LegionMeshy"))) continue;
            var surface = renderer.GetComponent<ArmorSkinSurface>();
            // The surface component is added once and reused on later calls.
            if (surface == null) surface = renderer.gameObject.AddComponent<ArmorSkinSurface>();
            surface.Apply(skin, kind, weapon);
        }
    }
}
