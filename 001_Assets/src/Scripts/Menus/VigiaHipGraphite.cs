using UnityEngine;

/// <summary>
/// La cadera del Vigía es una malla con piel: antes de que ArmorSkins enganche sus superficies, cada hueco de material
/// de esa malla recibe el grafito violeta de la carcasa, para que la pintura del piloto y el sombreado de cadera
/// (_HipGraphite) partan de un material real y no de un hueco vacío.
/// </summary>
public static class VigiaHipGraphite
{
    static Material graphite;

    public static void Prepare(Transform root)
    {
        if (root == null) return;
        foreach (var hip in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Una superficie ya enganchada conserva sus materiales originales: no se vuelve a preparar.
            if (hip.GetComponent<ArmorSkinSurface>() != null) continue;
            var materials = hip.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null) continue;
                materials[i] = Graphite(); changed = true;
            }
            if (materials.Length == 0) { materials = new[] { Graphite() }; changed = true; }
            if (changed) hip.sharedMaterials = materials;
        }
    }

    static Material Graphite()
    {
        if (graphite != null) return graphite;
        graphite = new Material(Shader.Find("Standard")) { name = "VigiaMeshy · Grafito violeta de cadera" };
        graphite.color = new Color(.16f, .13f, .22f);
        return graphite;
    }
}
