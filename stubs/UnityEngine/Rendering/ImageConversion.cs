// Stand-in for Unity's ImageConversion: PNG encoding (and decoding for the loader) of Texture2D pixels with BigGustave.
namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new System.ArgumentNullException(nameof(tex));
            return tex.Internal_EncodePng();
        }

        internal static bool LoadImage(Texture2D tex, byte[] data) => tex != null && tex.Internal_LoadImage(data);
    }
}
