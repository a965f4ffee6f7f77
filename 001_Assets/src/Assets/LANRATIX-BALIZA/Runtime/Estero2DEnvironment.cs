/*
 * Applies the estero's lighting by switching off child cameras, setting a trilight ambient and
 * skybox, turning fog off and choosing a child light as the sun.
 */
using UnityEngine.Rendering;
using UnityEngine;

/// <summary>Sky and ambient lighting for the playable estero.</summary>
public sealed class EsteroMapPresentation : MonoBehaviour
{
    public Material Sky;
    public Color AmbientSky;
    public Color AmbientEquator;
    public Color AmbientGround;
    public void Apply()
    {
        // The true argument includes inactive cameras, and dropping the tag keeps them from being
        // picked up as Camera.main.
        foreach (Camera camera in GetComponentsInChildren<Camera>(true)) { camera.enabled = false; camera.tag = "Untagged"; }
        RenderSettings.fog = false; RenderSettings.skybox = Sky; RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = AmbientSky; RenderSettings.ambientEquatorColor = AmbientEquator; RenderSettings.ambientGroundColor = AmbientGround;
        // Only active child lights are searched, so with none active the sun is set to null.
        RenderSettings.sun = GetComponentInChildren<Light>();
    }
}
