/*
 * Builds two shared 128x128 grayscale textures, metal and stone, from Perlin noise on the first
 * Apply, then assigns one to the material with uniform tiling.
 */
using UnityEngine;

public static class VisualSurfaces
{
    private static Texture2D steel, stone;
    public static void Apply(Material material, bool metal = true, float tiling = 1f)
    { if (steel==null){steel=Build(true);stone=Build(false);} material.mainTexture=metal?steel:stone; material.mainTextureScale=Vector2.one*tiling; }
    private static Texture2D Build(bool metal)
    {
        var t=new Texture2D(128,128,TextureFormat.RGB24,true); var pixels=new Color[128*128];
        for(int y=0;y<128;y++) for(int x=0;x<128;x++)
        {
            float noise=Mathf.PerlinNoise(x*.31f+17,y*.31f+43), fiber=Mathf.PerlinNoise(x*.07f,y*.07f);
            float v=metal?.77f+noise*.17f:.61f+noise*.22f+fiber*.15f;
            // Metal darkens seams every 64 pixels, brightens lines two pixels after them, adds
            // scratches on every 23rd row, and adds dark patches.
            if(metal){if(x%64==0||y%64==0)v*=.65f;if(x%64==2||y%64==2)v*=1.18f;if(y%23==0&&Mathf.Sin(x*.16f+y*1.7f)>.4f)v*=.64f;if(Mathf.PerlinNoise(x*.12f+81,y*.13f+4)>.65f)v*=.82f;}
            pixels[y*128+x]=new Color(v,v,v);
        } t.SetPixels(pixels); t.Apply(); t.wrapMode=TextureWrapMode.Repeat; t.anisoLevel=4; return t;
    }
}
