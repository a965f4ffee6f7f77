/*
 * Produces IMGUI ability icons. Kind 8 draws a cropped region of a portrait loaded from Resources.
 * Every other kind draws a 128 by 128 white texture whose alpha traces line segments; it is built
 * once per kind and kept in a static cache. Texture collects segments in 0 to 1 coordinates for
 * the kind, falling back to a circular arrow for unlisted kinds, then rasterizes them; Draw tints
 * through GUI.color and restores it.
 */
using System.Collections.Generic;
using UnityEngine;

public static class AbilityGlyph
{
    /// <summary>
    /// Entries are only ever added, so each kind is rasterized once and kept while the static field
    /// lives.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> cache = new Dictionary<int, Texture2D>();
    private static Texture2D specterFace;
    public static Texture2D SpecterFace
    {
        // A null load result is not remembered, so the load is retried on each access until it
        // succeeds.
        get { return specterFace != null ? specterFace : specterFace = Resources.Load<Texture2D>("Specter/CursePortrait"); }
    }
    /// <summary>
    /// Covers u 0.20 to 0.80 and v 0.54 to 0.94 of the portrait.
    /// </summary>
    public static readonly Rect SpecterFaceUV = new Rect(0.20f, 0.54f, 0.60f, 0.40f);
    public const int FootThrusters = 10;

    private static Texture2D Texture(int kind)
    {
        Texture2D cached;
        if (cache.TryGetValue(kind, out cached)) return cached;
        List<Vector4> lines = new List<Vector4>();
        System.Action<float, float, float, float> Line = (ax, ay, bx, by) =>
            lines.Add(new Vector4(ax, ay, bx, by));
        // Approximates an arc around the centre (0.5, 0.5) with 48 chords; angles are in degrees,
        // so a 275 degree sweep uses chords of about 5.7 degrees each.
        System.Action<float, float, float> Arc = (radius, start, sweep) =>
        {
            for (int s = 0; s < 48; s++)
            {
                float a0 = (start + sweep * s / 48f) * Mathf.Deg2Rad;
                float a1 = (start + sweep * (s + 1) / 48f) * Mathf.Deg2Rad;
                Line(0.5f + Mathf.Cos(a0) * radius, 0.5f + Mathf.Sin(a0) * radius,
                     0.5f + Mathf.Cos(a1) * radius, 0.5f + Mathf.Sin(a1) * radius);
            }
        };

        if (kind == 4) { Line(0.5f, 0.19f, 0.5f, 0.81f); Line(0.19f, 0.5f, 0.81f, 0.5f); }
        else if (kind == 5) for (int i = 0; i < 3; i++)
        {
            float x = 0.28f + i * 0.22f;
            Line(0.24f, x - 0.07f, 0.5f, x + 0.10f);
            Line(0.5f, x + 0.10f, 0.76f, x - 0.07f);
        }
        else if (kind == 3)
        {
            Line(0.5f, 0.86f, 0.80f, 0.72f); Line(0.80f, 0.72f, 0.75f, 0.38f);
            Line(0.75f, 0.38f, 0.50f, 0.15f); Line(0.50f, 0.15f, 0.25f, 0.38f);
            Line(0.25f, 0.38f, 0.20f, 0.72f); Line(0.20f, 0.72f, 0.50f, 0.86f);
        }
        else if (kind == 9)
        {
            Vector2[] bolt = {
                new Vector2(.50f,.93f), new Vector2(.75f,.75f), new Vector2(.81f,.50f),
                new Vector2(.67f,.25f), new Vector2(.63f,.46f), new Vector2(.50f,.08f),
                new Vector2(.35f,.36f), new Vector2(.29f,.56f), new Vector2(.22f,.44f),
                new Vector2(.20f,.69f), new Vector2(.33f,.85f), new Vector2(.50f,.93f)
            };
            for (int i = 1; i < bolt.Length; i++) Line(bolt[i - 1].x, bolt[i - 1].y, bolt[i].x, bolt[i].y);
            Line(.50f,.80f,.39f,.65f); Line(.39f,.65f,.50f,.42f);
            Line(.50f,.42f,.61f,.65f); Line(.61f,.65f,.50f,.80f);
        }
        else if (kind == FootThrusters)
        {
            foreach (float center in new[] { 0.29f, 0.71f })
            {
                Line(center - 0.12f, 0.85f, center + 0.12f, 0.85f);
                Line(center - 0.12f, 0.85f, center - 0.14f, 0.55f);
                Line(center + 0.12f, 0.85f, center + 0.14f, 0.55f);
                Line(center - 0.14f, 0.55f, center + 0.14f, 0.55f);
                Line(center - 0.08f, 0.45f, center, 0.17f);
                Line(center + 0.08f, 0.45f, center, 0.17f);
            }
        }
        else if (kind == 7) { Arc(.14f,20,275); Arc(.25f,140,275); Arc(.36f,260,275); }
        else
        {
            Arc(.32f,45,285);
            // Fallback shape: a 285 degree arc with an arrowhead at 330 degrees. d is the tangent
            // there and n the outward radial direction, so the barbs sit 0.16 back along the
            // tangent and 0.11 to either side.
            float a = 330f*Mathf.Deg2Rad; Vector2 tip=new Vector2(.5f+Mathf.Cos(a)*.32f,.5f+Mathf.Sin(a)*.32f);
            Vector2 d=new Vector2(-Mathf.Sin(a),Mathf.Cos(a)),n=new Vector2(Mathf.Cos(a),Mathf.Sin(a));
            Vector2 l=tip-d*.16f+n*.11f,r=tip-d*.16f-n*.11f;
            Line(l.x,l.y,tip.x,tip.y); Line(r.x,r.y,tip.x,tip.y);
        }

        Color[] pixels = new Color[128 * 128];
        // Half stroke width in texture units: 0.105 (about 13 pixels) for kind 4 and 0.022 (about
        // 3 pixels) otherwise. Alpha is 0.5 exactly at that distance and reaches 1 half a pixel
        // inside it.
        float half = kind == 4 ? 0.105f : 0.022f;
        for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
        {
            Vector2 p=new Vector2((x+.5f)/128,(y+.5f)/128);
            // Starting at 1 puts the initial distance far beyond either stroke width.
            float best=1f;
            foreach(Vector4 line in lines)
            {
                Vector2 a=new Vector2(line.x,line.y),d=new Vector2(line.z-line.x,line.w-line.y);
                // t projects the pixel onto the segment and is clamped to its ends; the Max keeps
                // a zero-length segment from dividing by zero.
                float t=Mathf.Clamp01(Vector2.Dot(p-a,d)/Mathf.Max(1e-5f,d.sqrMagnitude));
                best=Mathf.Min(best,Vector2.Distance(p,a+d*t));
            }
            // One destination pixel of anti-aliasing, enough to remove jagged lines without soft glyphs.
            pixels[y*128+x]=new Color(1,1,1,Mathf.Clamp01((half-best)*128f+.5f));
        }
        // Clamp wrapping stops the icon's edges from sampling the opposite side when scaled.
        Texture2D texture = new Texture2D(128,128,TextureFormat.RGBA32,false)
        { name = "Símbolo habilidad nítido " + kind, wrapMode=TextureWrapMode.Clamp };
        cached=texture; cached.SetPixels(pixels); cached.Apply(); cache[kind]=cached;
        return cached;
    }

    public static void Draw(Rect r, int kind, Color color)
    {
        var old=GUI.color;
        // The portrait is drawn with a white tint that keeps only the alpha of color; if it failed
        // to load, nothing is drawn.
        if(kind==8)
        {
            if(SpecterFace!=null) { GUI.color=new Color(1,1,1,color.a); GUI.DrawTextureWithTexCoords(r,SpecterFace,SpecterFaceUV); }
            GUI.color=old;return;
        }
        GUI.color=color; GUI.DrawTexture(r,Texture(kind)); GUI.color=old;
    }
}
