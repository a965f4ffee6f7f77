/*
 * Gives one joint renderer a single metallic Standard material, created on first use. It is
 * coloured with the skin's primary colour, or with the default primary when the skin's primary is
 * off.
 */
using UnityEngine;

public sealed class AracnidoUnionSurface : MonoBehaviour
{
    Material finish;

    public void Apply(MechSkin skin)
    {
        if (finish == null)
        {
            finish = new Material(Shader.Find("Standard")) { name = "Aracnido · unión de armadura" };
            finish.SetFloat("_Metallic", 0.45f);
            finish.SetFloat("_Glossiness", 0.35f);
        }
        finish.color = skin.PrimaryEnabled ? skin.Primary : MechSkin.Original(8).Primary;
        GetComponent<Renderer>().sharedMaterial = finish;
    }

    void OnDestroy()
    {
        if (finish == null) return;
        // Destroy isn't allowed outside play mode, so the editor path uses DestroyImmediate.
        if (Application.isPlaying) Destroy(finish);
        else DestroyImmediate(finish);
    }
}
