// Stand-in for Unity's Texture2D: real pixels in memory (GetPixel(s)/SetPixel(s), ReadPixels from the active RenderTexture), PNG in and out.
using System;

namespace UnityEngine
{
    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        internal TextureFormat Internal_Format;
        /// <summary>
        /// Stored only: no mip levels are kept here, whatever this flag says.
        /// </summary>
        internal bool Internal_MipChain;
        internal bool Internal_Linear;

        static Texture2D white, black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D size can't be negative.");
            Internal_Width = width;
            Internal_Height = height;
            Internal_Format = textureFormat;
            Internal_MipChain = mipChain;
            Internal_Linear = linear;
            pixels = new Color32[width * height];
            if (!HasAlpha)
                for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
        }

        bool HasAlpha => Internal_Format != TextureFormat.RGB24;

        internal override Color32[] Internal_GetPixelBuffer() => pixels;

        internal override void Internal_AfterClone()
        {
            base.Internal_AfterClone();
            pixels = (Color32[])pixels.Clone();
        }

        public static Texture2D whiteTexture => Solid(ref white, "UnityWhite", 255);
        public static Texture2D blackTexture => Solid(ref black, "UnityBlack", 0);

        static Texture2D Solid(ref Texture2D cache, string textureName, byte value)
        {
            if (cache == null)   // also recreated if someone destroyed it
            {
                cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = textureName };
                var c = new Color32 { r = value, g = value, b = value, a = 255 };
                for (int i = 0; i < cache.pixels.Length; i++) cache.pixels[i] = c;
            }
            return cache;
        }

        int Wrap(int v, int size)
        {
            if (size <= 0) return 0;
            if (wrapMode == TextureWrapMode.Repeat) { v %= size; return v < 0 ? v + size : v; }
            return v < 0 ? 0 : v >= size ? size - 1 : v;
        }

        public Color GetPixel(int x, int y)
        {
            if (pixels.Length == 0) return new Color(0, 0, 0, 0);
            return ToColor(pixels[Wrap(y, Internal_Height) * Internal_Width + Wrap(x, Internal_Width)]);
        }

        public Color[] GetPixels()
        {
            var result = new Color[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = ToColor(pixels[i]);
            return result;
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= Internal_Width || y >= Internal_Height) return;
            pixels[y * Internal_Width + x] = Store(ToColor32(color));
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels: the array holds " + colors.Length + " colors but the texture has " + pixels.Length + " pixels.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(ToColor32(colors[i]));
        }

        Color32 Store(Color32 c)
        {
            if (!HasAlpha) c.a = 255;
            return c;
        }

        /// <summary>
        /// Does nothing, since the pixels are read straight from memory, unlike Unity, which needs
        /// Apply to upload changes to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>
        /// makeNoLongerReadable is ignored here, so the texture stays readable, whereas in Unity
        /// reading its pixels afterwards fails.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies pixels from the active RenderTexture (or the screen when none is active) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int sw, sh;
            Color32[] src;
            var active = RenderTexture.active;
            if (active != null)
            {
                src = active.Internal_GetPixelBuffer();
                sw = active.width;
                sh = active.height;
            }
            else
            {
                // The screen here holds only the top camera's clear colour, not a rendered image
                // as in Unity.
                src = ScreenCapture.Internal_ScreenPixels(out sw, out sh);
            }
            int sx = (int)Math.Floor(source.x), sy = (int)Math.Floor(source.y);
            int w = (int)Math.Round(source.width), h = (int)Math.Round(source.height);
            CopyRect(src, sw, sh, sx, sy, w, h, pixels, Internal_Width, Internal_Height, destX, destY);
            if (!HasAlpha)
                for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
        }

        // For the Resources loader: a readable texture decoded from PNG bytes.
        internal static Texture2D Internal_FromPng(byte[] bytes, string name)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name ?? "" };
            texture.Internal_LoadImage(bytes);
            return texture;
        }

        // Replaces size and pixels with the decoded PNG; false (texture unchanged) when the bytes aren't a PNG.
        internal bool Internal_LoadImage(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return false;
            BigGustave.Png png;
            try { png = BigGustave.Png.Open(bytes); }
            catch (Exception) { return false; }
            int w = png.Width, h = png.Height;
            var data = new Color32[w * h];
            bool alpha = png.HasAlphaChannel;
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w;   // PNG rows run top-down, textures bottom-up
                for (int x = 0; x < w; x++)
                {
                    var p = png.GetPixel(x, y);
                    data[row + x] = new Color32 { r = p.R, g = p.G, b = p.B, a = alpha ? p.A : (byte)255 };
                }
            }
            Internal_Width = w;
            Internal_Height = h;
            Internal_Format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            pixels = data;
            return true;
        }

        internal byte[] Internal_EncodePng()
        {
            return EncodePng(pixels, Internal_Width, Internal_Height, HasAlpha);
        }

        // Always an 8-bit RGBA PNG (opaque when the texture has no alpha): BigGustave turns alpha-less images into palette
        // images that it can't write correctly for every size. Its "Bgra32" input is in fact taken in R, G, B, A order.
        internal static byte[] EncodePng(Color32[] data, int width, int height, bool withAlpha)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Can't encode an empty texture to PNG.");
            var rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int src = (height - 1 - y) * width;   // PNG rows run top-down, textures bottom-up
                int dst = y * width * 4;
                for (int x = 0; x < width; x++)
                {
                    var c = data[src + x];
                    rgba[dst++] = c.r; rgba[dst++] = c.g; rgba[dst++] = c.b; rgba[dst++] = withAlpha ? c.a : (byte)255;
                }
            }
            return BigGustave.PngBuilder.FromBgra32Pixels(rgba, width, height, true).Save();
        }
    }
}
