// Stand-in for Unity's QualitySettings: quality values kept as set (vSyncCount is read by the frame loop if it wants).
namespace UnityEngine
{
    /// <summary>
    /// Here these start at fixed values; in Unity they come from the active quality level in the
    /// project's settings.
    /// </summary>
    public static class QualitySettings
    {
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int antiAliasing { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static float lodBias { get; set; } = 2f;
        public static int pixelLightCount { get; set; } = 4;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static int shadowCascades { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static bool softParticles { get; set; } = true;
        public static int vSyncCount { get; set; }
    }

    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2,
    }

    public enum ShadowResolution
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }

    public enum AnisotropicFiltering
    {
        Disable = 0,
        Enable = 1,
    }

    public enum SkinQuality
    {
        Bone2 = 2,
    }
}
