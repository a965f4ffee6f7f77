// Stand-in for Unity's Graphics and GL: nothing is drawn; Blit copies pixels and GL.Clear clears the active RenderTexture.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);

        /// <summary>
        /// The material is ignored and the pixels are only resampled, while Unity draws the source
        /// through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            if (source == null) return;
            var src = source.Internal_GetPixelBuffer();
            if (src == null) return;
            if (dest == null) return;   // to the screen: nothing to keep
            Texture.Resample(src, source.width, source.height, dest.Internal_GetPixelBuffer(), dest.width, dest.height);
        }

        public static void DrawTexture(Rect screenRect, Texture texture) { }

        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder,
            int topBorder, int bottomBorder) { }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (!clearColor) return;
            var target = RenderTexture.active;
            if (target != null) target.Internal_Fill(backgroundColor);
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
    }
}
