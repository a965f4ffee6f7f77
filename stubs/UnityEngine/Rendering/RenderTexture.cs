// Stand-in for Unity's RenderTexture: size, format and descriptor over a pixel buffer that cameras clear and ReadPixels copies from.
using System;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        static RenderTexture activeTexture;

        Color32[] buffer;
        internal int Internal_Depth;
        internal RenderTextureFormat Internal_Format;
        int antiAliasingValue = 1;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Internal_Width = Math.Max(0, width);
            Internal_Height = Math.Max(0, height);
            Internal_Depth = depth;
            Internal_Format = format;
        }

        public static RenderTexture active
        {
            get => activeTexture != null ? activeTexture : null;
            set => activeTexture = value;
        }

        public override int width
        {
            get => Internal_Width;
            set { if (value != Internal_Width) { Internal_Width = Math.Max(0, value); buffer = null; } }
        }

        public override int height
        {
            get => Internal_Height;
            set { if (value != Internal_Height) { Internal_Height = Math.Max(0, value); buffer = null; } }
        }

        public int antiAliasing
        {
            get => antiAliasingValue;
            set => antiAliasingValue = Math.Max(1, value);
        }

        internal RenderTextureDescriptor Internal_Descriptor =>
            new RenderTextureDescriptor(Internal_Width, Internal_Height, Internal_Format, Internal_Depth) { msaaSamples = antiAliasingValue };

        public bool Create()
        {
            Internal_GetPixelBuffer();
            return true;
        }

        public void Release() => buffer = null;

        internal bool Internal_IsCreated => buffer != null;

        internal override Color32[] Internal_GetPixelBuffer()
        {
            int size = Internal_Width * Internal_Height;
            if (buffer == null || buffer.Length != size) buffer = new Color32[size];
            return buffer;
        }

        internal void Internal_Fill(Color color)
        {
            var c = ToColor32(color);
            var pixels = Internal_GetPixelBuffer();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
        }

        internal override void Internal_AfterClone()
        {
            base.Internal_AfterClone();
            if (buffer != null) buffer = (Color32[])buffer.Clone();
        }

        /// <summary>
        /// Each call makes a new texture, and ReleaseTemporary only drops its pixel buffer. Unity
        /// keeps a pool and hands back released temporaries that match the description.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            var texture = new RenderTexture(desc.Internal_Width, desc.Internal_Height, desc.Internal_Depth, desc.Internal_Format);
            texture.antiAliasing = desc.msaaSamples;
            texture.name = "TempBuffer";
            return texture;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) =>
            GetTemporary(width, height, depthBuffer, RenderTextureFormat.ARGB32);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer));

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            temp.Release();
        }
    }

    public struct RenderTextureDescriptor
    {
        internal int Internal_Width;
        internal int Internal_Height;
        internal RenderTextureFormat Internal_Format;
        internal int Internal_Depth;
        int msaa;

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            Internal_Width = width;
            Internal_Height = height;
            Internal_Format = colorFormat;
            Internal_Depth = depthBufferBits;
            msaa = 1;
        }

        public int msaaSamples
        {
            get => msaa;
            set => msaa = value;
        }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }
}
