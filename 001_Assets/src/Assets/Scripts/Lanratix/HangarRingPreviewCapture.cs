/*
 * Renders the three ring surfaces (white, mech colour and weapon colour) into an offscreen
 * 1280×720 texture and saves it twice as BMP files, then writes a short report and quits. Boot
 * acts only in a player build started with -lanratix-ring-preview followed by an output path.
 * Start waits two real seconds, draws the rings, and Picture turns each render into an
 * uncompressed 24-bit image.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// Toma aislada de los aros heráldicos y de su bruma sobre un fondo neutro. La prueba productiva del
/// selector ya confirma la posición; esta escena solo examina el acabado sin mechs, textos ni contadores.
/// </summary>
public sealed class HangarRingPreviewCapture : MonoBehaviour
{
	string output;

	[RuntimeInitializeOnLoadMethod]
	static void Boot()
	{
		if(Application.isEditor)return;
		string[] a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,"-lanratix-ring-preview");
		if(i<0||i+1>=a.Length)return;
		new GameObject("Vista de aros uniformes").AddComponent<HangarRingPreviewCapture>().output=a[i+1];
	}

	void Picture(Texture image,string suffix)
	{
		// ReadPixels copies from the active render texture, so the image is made active here and
		// the previous one is restored at the end; image must be a RenderTexture or the cast
		// throws.
		RenderTexture previous=RenderTexture.active;RenderTexture.active=(RenderTexture)image;
		Texture2D shot=new Texture2D(image.width,image.height,TextureFormat.RGBA32,false);
		shot.ReadPixels(new Rect(0,0,image.width,image.height),0,0);shot.Apply();Color32[] p=shot.GetPixels32();
		using(BinaryWriter b=new BinaryWriter(File.Create(output+suffix+".bmp")))
		{
			// BMP rows are padded to a multiple of four bytes: width 5 gives 15 bytes, rounded up
			// to 16, while 1280 pixels give 3840, which needs no padding.
			int stride=(shot.width*3+3)&~3;b.Write((byte)'B');b.Write((byte)'M');b.Write(54+stride*shot.height);b.Write(0);b.Write(54);b.Write(40);
			b.Write(shot.width);b.Write(shot.height);b.Write((short)1);b.Write((short)24);b.Write(0);b.Write(stride*shot.height);b.Write(0);b.Write(0);b.Write(0);b.Write(0);
			for(int y=0;y<shot.height;y++)
			{
				for(int x=0;x<shot.width;x++)
				{
					Color32 c=p[y*shot.width+x];float a=c.a/255f;
					// Alpha is flattened over a fixed backdrop colour, and the bytes are written
					// blue, green, red as BMP stores them, so a fully transparent pixel writes
					// only the backdrop.
					b.Write((byte)(c.b*a+28*(1-a)));b.Write((byte)(c.g*a+22*(1-a)));b.Write((byte)(c.r*a+16*(1-a)));
				}
				for(int x=shot.width*3;x<stride;x++)b.Write((byte)0);
			}
		}
		Destroy(shot);RenderTexture.active=previous;
	}

	IEnumerator Start()
	{
		yield return new WaitForSecondsRealtime(2);
		RenderTexture rt=RenderTexture.GetTemporary(1280,720,0,RenderTextureFormat.ARGB32);
		RenderTexture previous=RenderTexture.active;
		// Dos tomas del mismo dibujo de los tres aros, separadas por una pausa breve.
		for(int frame=0;frame<2;frame++)
		{
			if(frame>0)yield return new WaitForSecondsRealtime(.6f);
		RenderTexture.active=rt;GL.Clear(true,true,new Color(.08f,.1f,.19f));GL.PushMatrix();GL.LoadPixelMatrix(0,1280,720,0);
		// The rings sit 360 px apart, at x = 160, 520 and 880.
		int i=0;foreach(Color c in new[]{Color.white,HangarUpgradeHints.MechColour,HangarUpgradeHints.WeaponColour})
			{RenderTexture t=HangarPlatforms.Surface(c);Graphics.DrawTexture(new Rect(160+i++*360,315,228,108),t);}
		GL.PopMatrix();Picture(rt,frame==0?"-aros":"-bruma");RenderTexture.active=previous;
		}
		RenderTexture.ReleaseTemporary(rt);
		File.WriteAllText(output,"Una sola plataforma por mech. Aro original blanco, amarillo o verde; bruma del mismo color, sin superponer aros.\nVersión: "+Application.version);
		Application.Quit();
	}
}
