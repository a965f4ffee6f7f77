/*
 * Points the scene's skybox, three-colour ambient light and sun at this object's settings and
 * children. It also turns off and untags every camera under it.
 */
using UnityEngine.Rendering;
using UnityEngine;

/// <summary>Cielo y luz ambiente de la Mina Espacial (y de los mapas de eliminación que la reutilizan).</summary>
public sealed class MinaMapPresentation : MonoBehaviour
{
    public Material Sky;
    public Color AmbientSky = new Color(.42f, .45f, .55f);
    public Color AmbientEquator = new Color(.30f, .29f, .30f);
    public Color AmbientGround = new Color(.16f, .15f, .15f);
    public void Apply()
    {
        // Includes inactive cameras. Clearing the MainCamera tag keeps Camera.main from returning
        // any of them.
        foreach (Camera camera in GetComponentsInChildren<Camera>(true)) { camera.enabled = false; camera.tag = "Untagged"; }
        RenderSettings.fog = false; RenderSettings.skybox = Sky; RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = AmbientSky; RenderSettings.ambientEquatorColor = AmbientEquator; RenderSettings.ambientGroundColor = AmbientGround;
        // Only active directional lights are searched, and the first one found becomes the sun. If
        // there is none, RenderSettings.sun keeps its previous value.
        foreach (Light light in GetComponentsInChildren<Light>()) if (light.type == LightType.Directional) { RenderSettings.sun = light; break; }
    }
}
