// Stand-in for Unity's Texture: size, filter, wrap and aniso settings over a pixel buffer held in memory (rows bottom-up).
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int Internal_Width;
        internal int Internal_Height;

        protected Texture() { name = ""; }

        public virtual int width
        {
            get => Internal_Width;
            set => throw new NotSupportedException("This texture's width can't be set.");
        }

        public virtual int height
        {
            get => Internal_Height;
            set => throw new NotSupportedException("This texture's height can't be set.");
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        // Pixels, width*height, row 0 at the bottom; null when the texture has none (e.g. a video's).
        internal virtual Color32[] Internal_GetPixelBuffer() => null;

        internal static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        internal static Color32 ToColor32(Color c) => new Color32
        {
            r = ToByte(c.r), g = ToByte(c.g), b = ToByte(c.b), a = ToByte(c.a),
        };

        static byte ToByte(float v)
        {
            if (float.IsNaN(v) || v <= 0f) return 0;
            if (v >= 1f) return 255;
            return (byte)Math.Round(v * 255f);
        }

        // Copies a rectangle of one buffer into another (clipped to both).
        internal static void CopyRect(Color32[] src, int srcW, int srcH, int sx, int sy, int w, int h,
            Color32[] dst, int dstW, int dstH, int dx, int dy)
        {
            if (src == null || dst == null) return;
            for (int row = 0; row < h; row++)
            {
                int ys = sy + row, yd = dy + row;
                if (ys < 0 || ys >= srcH || yd < 0 || yd >= dstH) continue;
                for (int col = 0; col < w; col++)
                {
                    int xs = sx + col, xd = dx + col;
                    if (xs < 0 || xs >= srcW || xd < 0 || xd >= dstW) continue;
                    dst[yd * dstW + xd] = src[ys * srcW + xs];
                }
            }
        }

        // Nearest-neighbour resample of a whole buffer into another of a different size.
        internal static void Resample(Color32[] src, int srcW, int srcH, Color32[] dst, int dstW, int dstH)
        {
            if (src == null || dst == null || srcW <= 0 || srcH <= 0) return;
            if (srcW == dstW && srcH == dstH) { Array.Copy(src, dst, Math.Min(src.Length, dst.Length)); return; }
            for (int y = 0; y < dstH; y++)
            {
                int ys = Math.Min(srcH - 1, (int)((y + 0.5) * srcH / dstH));
                for (int x = 0; x < dstW; x++)
                {
                    int xs = Math.Min(srcW - 1, (int)((x + 0.5) * srcW / dstW));
                    dst[y * dstW + x] = src[ys * srcW + xs];
                }
            }
        }
    }

    /// <summary>
    /// Only three of Unity's many formats, with Unity's numbers.
    /// </summary>
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    /// <summary>
    /// Unity also has Point, numbered 0, which this enum leaves out.
    /// </summary>
    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2,
    }

    /// <summary>
    /// Unity also has Mirror and MirrorOnce, which this enum leaves out; Wrap in Texture2D treats
    /// any mode but Repeat as Clamp.
    /// </summary>
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }
}
