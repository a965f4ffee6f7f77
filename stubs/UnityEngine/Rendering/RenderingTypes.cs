// Stand-in for the UnityEngine.Rendering enums and CommandBuffer the game names (values as Unity's; nothing is drawn).
using System;

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Trilight = 1,
        Flat = 3,
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10,
    }

    public enum CameraEvent
    {
        BeforeImageEffects = 18,
    }

    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21,
    }

    public enum ReflectionProbeMode
    {
        Realtime = 1,
    }

    public enum ReflectionProbeRefreshMode
    {
        OnAwake = 0,
    }

    public enum ReflectionProbeTimeSlicingMode
    {
        IndividualFaces = 1,
    }

    public enum RenderQueue
    {
        Geometry = 2000,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public class CommandBuffer : IDisposable
    {
        /// <summary>
        /// This frees nothing, whereas Unity's Dispose releases the native command buffer.
        /// </summary>
        public void Dispose() { }
    }
}
