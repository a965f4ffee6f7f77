// Stand-in for Unity's Light: keeps type, colour, intensity, range, spot angles and shadow settings (nothing is lit).
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// Defaults to 0, Unity's Auto, which this stub's enum does not name.
        /// </summary>
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Soft = 2,
    }

    public enum LightRenderMode
    {
        ForcePixel = 1,
    }
}
