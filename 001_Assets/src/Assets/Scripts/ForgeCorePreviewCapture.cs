/*
 * In a standalone build started with -lanratix-forge-preview and an output path, renders the
 * forge-core icon to a BMP and quits. Boot creates the capture object after the first scene loads.
 * Start waits, then draws the icon at badge size and at a large size into a 1280x720 render
 * texture. Picture saves that texture, and Start then writes a text report with the icon size and
 * UV rectangle.
 */
using System;using System.Collections;using System.IO;using UnityEngine;
public sealed class ForgeCorePreviewCapture:MonoBehaviour
{
    string output;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        if(Application.isEditor)return;
        string[] args=Environment.GetCommandLineArgs();int index=Array.IndexOf(args,"-lanratix-forge-preview");
        // A flag given as the last argument, with no path after it, does nothing.
        if(index<0||index+1>=args.Length)return;
        new GameObject("Vista de detalle del núcleo").AddComponent<ForgeCorePreviewCapture>().output=args[index+1];
    }
    void Picture(Texture image,string suffix)
    {
        RenderTexture previous=RenderTexture.active;RenderTexture.active=(RenderTexture)image;
        var read=new Texture2D(image.width,image.height,TextureFormat.RGBA32,false);read.ReadPixels(new Rect(0,0,image.width,image.height),0,0);read.Apply();
        var pixels=read.GetPixels32();
        using(var bmp=new BinaryWriter(File.Create(output+suffix+".bmp")))
        {
            // Rows are padded to a multiple of four bytes: width 5 gives 15 bytes, rounded up to
            // 16.
            int rowSize=read.width*3+3&~3;
            // The 54-byte header is a 14-byte file header plus a 40-byte info header. A positive
            // height marks bottom-up rows, which matches GetPixels32, whose first row is the
            // bottom one.
            bmp.Write((byte)'B');bmp.Write((byte)'M');bmp.Write(54+rowSize*read.height);bmp.Write(0);bmp.Write(54);bmp.Write(40);bmp.Write(read.width);bmp.Write(read.height);bmp.Write((short)1);bmp.Write((short)24);bmp.Write(0);bmp.Write(rowSize*read.height);bmp.Write(0);bmp.Write(0);bmp.Write(0);bmp.Write(0);
            for(int row=0;row<read.height;row++)
            {
                for(int x=0;x<read.width;x++)
                {
                    var c=pixels[row*read.width+x];
                    // The BMP has no alpha, so each pixel is blended over RGB 16,22,28 and written
                    // in B, G, R order.
                    float alpha=c.a/255f;
                    bmp.Write((byte)(c.b*alpha+28*(1-alpha)));bmp.Write((byte)(c.g*alpha+22*(1-alpha)));bmp.Write((byte)(c.r*alpha+16*(1-alpha)));
                }
                for(int padding=read.width*3;padding<rowSize;padding++)bmp.Write((byte)0);
            }
        }
        Destroy(read);RenderTexture.active=previous;
    }
    IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        const int width=1280,height=720;
        var texture=RenderTexture.GetTemporary(width,height,0,RenderTextureFormat.ARGB32);var previous=RenderTexture.active;
        // This pixel matrix puts y = 0 at the top, so the rectangles below use GUI-style
        // coordinates.
        RenderTexture.active=texture;GL.Clear(true,true,new Color(.05f,.09f,.16f));GL.PushMatrix();GL.LoadPixelMatrix(0,width,height,0);
        Rect uv=ForgeCoreArtwork.UV;
        Graphics.DrawTexture(ForgeCoreArtwork.Fit(new Rect(82,84,76,88)),ForgeWalletUI.Icon,uv,0,0,0,0);
        Graphics.DrawTexture(ForgeCoreArtwork.Fit(new Rect(550,100,340,500)),ForgeWalletUI.Icon,uv,0,0,0,0);
        GL.PopMatrix();Picture(texture,"-detalle");RenderTexture.active=previous;RenderTexture.ReleaseTemporary(texture);
        File.WriteAllText(output,"Captura visual del icono ampliado y la vista de detalle.\nTextura: "+ForgeWalletUI.Icon.width+" x "+ForgeWalletUI.Icon.height+"\nUV: "+uv+"\n");
        Application.Quit();
    }
}
