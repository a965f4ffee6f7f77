/*
 * Apply turns off and untags every camera under this object, inactive ones included, then replaces
 * the global render settings: no fog, the Sky skybox, trilight ambient from the three colour
 * fields, and the first directional light found among active children as the sun.
 */
using UnityEngine.Rendering;
using UnityEngine;

/// <summary>Cielo estelar y luz ambiente del Astillero Orbital.</summary>
public sealed class AstilleroMapPresentation : MonoBehaviour
{
    public Material Sky;
    public Color AmbientSky = new Color(.38f, .43f, .55f);
    public Color AmbientEquator = new Color(.27f, .28f, .32f);
    public Color AmbientGround = new Color(.12f, .12f, .14f);
    public void Apply()
    {
        // Clearing the tag keeps Camera.main from resolving to these cameras.
        foreach (Camera camera in GetComponentsInChildren<Camera>(true)) { camera.enabled = false; camera.tag = "Untagged"; }
        RenderSettings.fog = false; RenderSettings.skybox = Sky; RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = AmbientSky; RenderSettings.ambientEquatorColor = AmbientEquator; RenderSettings.ambientGroundColor = AmbientGround;
        foreach (Light light in GetComponentsInChildren<Light>()) if (light.type == LightType.Directional) { RenderSettings.sun = light; break; }
    }
}
