// Stand-in for Unity's RenderSettings: the scene's ambient, fog, skybox and sun settings, kept as set.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Here these are process-wide statics with fixed starting values; in Unity they belong to the
    /// active scene's lighting settings.
    /// </summary>
    public sealed class RenderSettings : Object
    {
        RenderSettings() { }

        static Color skyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
        static Material skyboxMaterial;
        static Light sunLight;

        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get => skyColor; set => skyColor = value; }
        public static Color ambientLight { get => skyColor; set => skyColor = value; }   // same setting as the sky colour
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = (FogMode)3;   // exponential squared, Unity's default
        public static Material skybox { get => skyboxMaterial != null ? skyboxMaterial : null; set => skyboxMaterial = value; }
        public static Light sun { get => sunLight != null ? sunLight : null; set => sunLight = value; }
    }

    public enum FogMode
    {
        Exponential = 2,
    }
}
