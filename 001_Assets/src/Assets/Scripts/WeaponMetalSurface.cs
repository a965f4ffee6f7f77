using UnityEngine;

/// <summary>Superficie de metal mecanizado de las armas: la textura de acero compartida, más fina.</summary>
public static class WeaponMetalSurface
{
    public static void Apply(Material material)
    {
        if (material != null) VisualSurfaces.Apply(material, true, 2f);
    }
}
