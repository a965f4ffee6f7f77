/*
 * Paints a 128×128 glyph of an eight-point star with a curved trail, once and only on the first
 * Draw, then draws it with a white GUI tint and puts the old tint back afterwards.
 */
using UnityEngine;
public static class GemelasHudGlyph{static Texture2D texture;
 static float Segment(Vector2 p,Vector2 a,Vector2 b){var v=b-a;return Vector2.Distance(p,a+v*Mathf.Clamp01(Vector2.Dot(p-a,v)/v.sqrMagnitude));}
 /// <summary>
 /// A quadratic Bézier built from nested lerps over three control points.
 /// </summary>
 static Vector2 Curve(float t){return Vector2.Lerp(Vector2.Lerp(new(.09f,.87f),new(.44f,.84f),t),Vector2.Lerp(new(.44f,.84f),new(.65f,.35f),t),t);}
 /// <summary>
 /// The points alternate between radius 0.245 and 0.055, which gives four long and four short
 /// points.
 /// </summary>
 static void Prepare(){if(texture!=null)return;texture=new Texture2D(128,128,TextureFormat.RGBA32,false){name="Gemelas estrella con estela"};texture.filterMode=FilterMode.Bilinear;texture.wrapMode=TextureWrapMode.Clamp;var pixels=new Color[128*128];var sun=new Vector2(.67f,.31f);var stellate=new Vector2[8];for(int i=0;i<8;i++){float a=i*Mathf.PI/4;stellate[i]=sun+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*(i%2==0?.245f:.055f);}
  var trail=new Vector2[25];for(int i=0;i<trail.Length;i++)trail[i]=Curve(i/24f);
  // Inside the star is found by an even-odd crossing test; scaling the signed edge distance by 128
  // gives an edge blend about one pixel wide. The trail is 0.024 thick and fades in from x 0.04
  // over 0.35.
  for(int y=0;y<128;y++)for(int x=0;x<128;x++){var p=new Vector2((x+.5f)/128,1-(y+.5f)/128);float dist=1;for(int i=0;i<24;i++)dist=Mathf.Min(dist,Segment(p,trail[i],trail[i+1]));float dmin=1;bool inside=false;for(int i=0,j=7;i<8;j=i++){var va=stellate[i];var vb=stellate[j];dmin=Mathf.Min(dmin,Segment(p,va,vb));if((va.y>p.y)!=(vb.y>p.y)&&p.x<(vb.x-va.x)*(p.y-va.y)/(vb.y-va.y)+va.x)inside=!inside;}float star=Mathf.Clamp01(.5f+(inside?dmin:-dmin)*128);float path=Mathf.Clamp01((.024f-dist)*128);path*=Mathf.SmoothStep(0,1,(p.x-.04f)/.35f);float glow=Mathf.Exp(-Vector2.SqrMagnitude(p-sun)/.014f)*.27f+Mathf.Exp(-dist*dist/.0015f)*.15f;
   float alpha=Mathf.Max(star,Mathf.Max(path,glow));var col=Color.Lerp(new Color(.20f,.78f,1),Color.white,star*.9f);col.a=Mathf.Clamp01(alpha);pixels[y*128+x]=col;}
  // Passing true here drops the CPU-side copy of the pixels, so they can't be read back later.
  texture.SetPixels(pixels);texture.Apply(false,true);}
 public static void Draw(Rect r){Prepare();var old=GUI.color;GUI.color=Color.white;GUI.DrawTexture(r,texture);GUI.color=old;}}
