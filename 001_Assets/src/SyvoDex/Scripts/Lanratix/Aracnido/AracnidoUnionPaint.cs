/*
 * Recognises Aracnido joint renderers by name prefix and gives each one a reused or added
 * AracnidoUnionSurface with the skin applied. IsUnion is also what keeps these renderers out of
 * the regular paint pass.
 */
using UnityEngine;

public static class AracnidoUnionPaint
{
    public static bool IsUnion(Renderer r)
    {
        string n = r.name;
        return n.StartsWith("Cierre circular de socket")
            || n.StartsWith("Brazo estructural Aracnido")
            || n.StartsWith("Balero Arácnido")
            || n.StartsWith("Pin Arácnido")
            || n.StartsWith("Cintura Aracnido · armadura");
    }

    public static void Apply(Transform root, MechSkin skin)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            if (IsUnion(renderer))
                (renderer.TryGetComponent(out AracnidoUnionSurface surface) ? surface
                    : renderer.gameObject.AddComponent<AracnidoUnionSurface>()).Apply(skin);
    }
}
