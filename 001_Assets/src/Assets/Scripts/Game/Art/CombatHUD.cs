/*
 * Immediate-mode HUD drawing helpers for weapon cards, ability dials, the flight badge, the sight
 * picker and the health strip, all drawn with Unity's GUI calls and so meant to run inside OnGUI.
 * Procedural textures (disc, ring sweeps, mists, glass, plasma and nanobot clouds) are built on
 * first use and kept in static fields or dictionaries for the life of the process. Label styles
 * are cached in the same way, keyed by size and alignment. Layout helpers such as HealthRect and
 * WeaponRect derive every card position from screen size, so the weapon cards stay aligned to the
 * health strip. Each draw routine saves GUI.color or GUI.matrix and puts it back before returning.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Small high-contrast weapon HUD primitives: layered rings with readable
/// gaps, corner brackets, and small flight markings.
/// </summary>
public static class CombatHUD
{
    public static readonly Color Cyan = new Color(.42f, .82f, 1f);
    public static readonly Color Blue = new Color(.18f, .65f, 1f);
    /// <summary>
    /// Ring sweep textures keyed by step count (1..72, five degrees per step), filled by
    /// RingTexture and never evicted.
    /// </summary>
    static readonly Dictionary<int, Texture2D> arcs = new Dictionary<int, Texture2D>();
    /// <summary>
    /// Key is size*16+alignment; TextAnchor has nine values, so each size/alignment pair gets its
    /// own entry.
    /// </summary>
    static readonly Dictionary<int, GUIStyle> styles = new Dictionary<int, GUIStyle>();
    static readonly Dictionary<int, GUIStyle> flatStyles = new Dictionary<int, GUIStyle>();
    static Texture2D healthGlass, weaponMist, disc;
    /// <summary>
    /// These four constants stack the weapon card upward from the screen bottom: 18 px margin, 13
    /// px detail text, 4 px gap, then the 65 px panel.
    /// </summary>
    public const float WeaponBottomMargin = 18f;
    public const float WeaponPanelHeight = 65f;
    public const float WeaponTextGap = 4f;
    public const float WeaponTextHeight = 13f;
    /// <summary>
    /// Global flag read by Weapon on every draw; while set it turns the accents red and forces the
    /// "OVERHEAT" status.
    /// </summary>
    public static bool WeaponsOverheated;
    /// <summary>
    /// Loaded or generated on first use; a Resources path that yields null is tried again on later
    /// calls because the field stays null.
    /// </summary>
    static Texture2D forjaPlasmaIcon, starBreakerIcon, prismaIcon, bastionIcon, arcoHudIcon, flightBadge, barrierMist, teslaCloud, rocketHudIcon, pioneroLitIcon, pioneroUnlitIcon, verticeIcon;

    /// <summary>
    /// Builds the 128 px soft disc once; later calls return at once because the field is no longer
    /// null.
    /// </summary>
    static void Prepare()
    {
        if (disc != null) return;
        disc = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        var px = new Color[128*128];
        for (int y=0;y<128;y++) for (int x=0;x<128;x++)
        {
            // Alpha is clamp01((63 - distance) * 0.5): fully opaque inside radius 61, half at 62
            // (e = 1), and clear from 63 outward, which gives a two-pixel antialiased rim.
            float e = 63f - Vector2.Distance(new Vector2(x,y), new Vector2(63.5f,63.5f));
            px[y*128+x]=new Color(1,1,1,Mathf.Clamp01(e*.5f));
        }
        disc.SetPixels(px); disc.Apply();
    }

    static GUIStyle Style(int size, TextAnchor align)
    {
        // For example, size 9 with MiddleLeft (3) gives key 147.
        int k = size*16+(int)align;
        if (!styles.TryGetValue(k, out var s))
        {
            // Copies the current skin label, so it must first be called while GUI.skin is
            // available, that is, inside OnGUI.
            s = new GUIStyle(GUI.skin.label){fontSize=size,fontStyle=FontStyle.Bold,alignment=align,padding=new RectOffset(0,0,0,0)};
            styles[k]=s;
        }
        return s;
    }

    public static void Text(Rect r, string s, int size, Color c, TextAnchor align=TextAnchor.MiddleCenter)
    {
        // The cached style is shared, so its textColor is set before each of the two labels: a
        // dark copy one pixel down-right as a drop shadow, then the real colour on top.
        var st=Style(size,align);
        st.normal.textColor=new Color(0.025f,0.055f,0.08f,.9f);
        GUI.Label(new Rect(r.x+1,r.y+1,r.width,r.height),s,st);
        st.normal.textColor=c;
        GUI.Label(r,s,st);
    }

    public static void Line(Vector2 a, Vector2 b, Color c, float width=1f)
    {
        // Draws a line as a stretched white texture: the GUI matrix is translated to a and rotated
        // by the a-to-b angle, then a rect of length |ab| is drawn centred on the x axis.
        Matrix4x4 old=GUI.matrix; Color oc=GUI.color; GUI.color=c;
        float angle=Mathf.Atan2(b.y-a.y,b.x-a.x)*Mathf.Rad2Deg;
        GUI.matrix=old*Matrix4x4.TRS(a,Quaternion.Euler(0,0,angle),Vector3.one);
        GUI.DrawTexture(new Rect(0,-width/2,Vector2.Distance(a,b),width),Texture2D.whiteTexture);
        // Restoring the matrix and colour keeps later GUI calls from inheriting the rotation.
        GUI.matrix=old; GUI.color=oc;
    }

    static void Fill(Rect r, Color c)
    {
        Color old=GUI.color; GUI.color=c; GUI.DrawTexture(r,Texture2D.whiteTexture);
        GUI.color=old;
    }

    static void Arc(Vector2 c, float radius, float fraction, Color color, float thickness=1f, float start=-90f)
    {
        // Approximates the arc with five-degree chords: fraction 0.7 gives ceil(50.4) = 51
        // segments, and the last one is clipped to 252 degrees by the Min below.
        int steps=Mathf.CeilToInt(72*Mathf.Clamp01(fraction));
        for (int i=0;i<steps;i++)
        {
            // Angles run in GUI space, where y points down, so start -90 is the top and rising
            // angles go clockwise on screen.
            float a=(start+i*5)*Mathf.Deg2Rad;
            float b=(start+Mathf.Min((i+1)*5,360*fraction))*Mathf.Deg2Rad;
            Line(c+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*radius,c+new Vector2(Mathf.Cos(b),Mathf.Sin(b))*radius,color,thickness);
        }
    }

    public static Rect HealthRect(float w, float h)
    {
        // Centres a 284 x 22 strip 38 px above the bottom: on a 1920 x 1080 screen it starts at
        // (818, 1042).
        var r = new Rect(w * .5f - 142f, h - 38f, 284f, 22f);
        return r;
    }

    public static Rect WeaponRect(float w,float h,int side)
    {
        var h1=HealthRect(w,h);
        // Side 0 centres the card between the screen's left edge and 3 px left of the health
        // strip; any other side centres it between 6 px right of the strip and the right edge. At
        // 1920 wide that gives centres 407.5 and 1514.
        float x=side==0?(h1.xMin-3f)*.5f:(h1.xMax+6f+w)*.5f;
        // Top is h - 100 (980 at 1080 high), so the panel ends 35 px above the bottom and leaves
        // room for the detail line below.
        return new Rect(x-64f,h-WeaponBottomMargin-WeaponTextHeight-WeaponTextGap-WeaponPanelHeight,128f,WeaponPanelHeight);
    }

    /// <summary>
    /// Centred 144 px line set 4 px below the panel, matching WeaponTextGap and WeaponTextHeight.
    /// </summary>
    public static Rect WeaponDetailRect(Rect r)
        => new Rect(r.center.x-72f,r.yMax+WeaponTextGap,144f,WeaponTextHeight);

    public static Rect WeaponNameRect(Rect r)
        => new Rect(r.x+5f,r.y+31f,118f,WeaponTextHeight);

    /// <summary>Complete screen area used by a weapon card.</summary>
    public static Rect WeaponFootprint(Rect r)
        => Rect.MinMaxRect(r.x-12f,r.y-8f,r.xMax+12f,
            Mathf.Max(r.yMax + 21f, WeaponDetailRect(r).yMax));

    /// <summary>Non-wrapping, overflowing variants of the cached label styles.</summary>
    public static GUIStyle Flat(int size, TextAnchor align)
    {
        // Same key scheme as Style, held in a separate dictionary so that the wrapping and flat
        // variants never overwrite each other.
        int k=size*16+(int)align;
        if(!flatStyles.TryGetValue(k,out var s))
        {
            // Built from the wrapping style, so both share font size, weight and alignment; only
            // wrapping and clipping differ.
            s=new GUIStyle(Style(size,align)){wordWrap=false,clipping=TextClipping.Overflow};
            flatStyles[k]=s;
        }
        return s;
    }

    public static string FitString(
        string text, int start, int min, float width,
        TextAnchor align, out int size)
    {
        // A null text is measured and drawn as an empty string.
        text ??= "";
        size=start;
        // First lowers the font one point at a time, from start down to min, until the text fits
        // the width; size reports the final choice to the caller.
        while(size>min && Flat(size,align).CalcSize(new GUIContent(text)).x>width)
            size--;
        if(Flat(size,align).CalcSize(new GUIContent(text)).x<=width)
            return text;
        string value=text;
        // Still too wide at min size: characters are removed from the end until the text plus an
        // ellipsis fits. With one character left it stops, and the result can still overflow.
        while(value.Length>1 &&
              Flat(size,align).CalcSize(new GUIContent(value+"…")).x>width)
            value=value.Substring(0,value.Length-1);
        return value+"…";
    }

    public static void FitText(Rect r, string text, int start, int min,
        Color c, TextAnchor align = TextAnchor.MiddleCenter)
    {
        // Uses the flat style at the size FitString picked, so the label draws on one line at
        // exactly the measured width.
        string safe=FitString(text,start,min,r.width,align,out int size);
        var st=Flat(size,align);
        // Like Text, this sets the shared style's colour before each label, shadow first and main
        // colour second.
        st.normal.textColor=new Color(0.025f,0.055f,0.08f,.9f);
        GUI.Label(new Rect(r.x+1,r.y+1,r.width,r.height),safe,st);
        st.normal.textColor=c;
        GUI.Label(r,safe,st);
    }

    /// <summary>
    /// Readable neon sign.  Offset shadows keep the colour island soft while
    /// the pale core remains legible.
    /// </summary>
    public static void NeonText(
        Rect r,string text,int start,int min,
        TextAnchor align = TextAnchor.MiddleCenter)
    {
        // Layering: four faint cyan copies offset 2 px, then eight strong cyan copies on the ring
        // of 1 px neighbours, then the pale core at the true position.
        string safe=FitString(text,start,min,r.width,align,out int size);
        var st=Flat(size,align);
        Color old=GUI.color;
        // Set to white so the label colours come out unchanged; the caller's colour is restored at
        // the end.
        GUI.color=Color.white;
        st.normal.textColor=new Color(.05f,.8f,1f,.22f);
        foreach(Vector2 o in new[]{new Vector2(-2,0),new Vector2(2,0),
            new Vector2(0,-2),new Vector2(0,2)})
            GUI.Label(new Rect(r.position+o,r.size),safe,st);
        st.normal.textColor=new Color(.05f,.85f,1f,.95f);
        for(int y=-1;y<=1;y++)
            for(int x=-1;x<=1;x++)
                if(x!=0 || y!=0)
                    GUI.Label(new Rect(r.x+x,r.y+y,r.width,r.height),safe,st);
        st.normal.textColor=new Color(.93f,1,1);
        GUI.Label(r,safe,st);
        GUI.color=old;
    }

    static void WeaponMist(Rect r)
    {
        // Built once as a 384 x 224 bilinear, clamped texture.
        if (weaponMist == null)
        {
            weaponMist = new Texture2D(384, 224, TextureFormat.RGBA32, false)
            {
                name = "Bruma azul de instrumentos",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var colors = new Color[384 * 224];
            for (int y = 0; y < 224; y++)
            for (int x = 0; x < 384; x++)
            {
                float u = x / 383f, v = y / 223f;
                // Alpha fades in over the outer 17 % of the width on each side and the outer 22 %
                // of the height top and bottom.
                float edge = Mathf.SmoothStep(0,1,u/.17f)
                    * Mathf.SmoothStep(0,1,(1-u)/.17f);
                float band = Mathf.SmoothStep(0,1,v/.22f)
                    * Mathf.SmoothStep(0,1,(1-v)/.22f);
                // Fourth-power falloff centred slightly above mid-height (rows count from the
                // bottom); it pulls the tint toward a darker blue and raises alpha from 0.30 to up
                // to 0.77.
                float vignette = Mathf.Exp(-Mathf.Pow((u-.5f)/.55f, 4)
                    -Mathf.Pow((v-.55f)/.65f, 4));
                float grain = .94f + .06f*Mathf.Sin(u*8+v*3)*Mathf.Sin(v*6-u*2);
                var col = Color.Lerp(new Color(.025f,.24f,.48f),
                    new Color(.018f,.075f,.19f), vignette*.88f);
                col.a = edge*band*(.30f+.47f*vignette)*grain;
                colors[y*384+x] = col;
            }
            weaponMist.SetPixels(colors);
            // Passing true makes the texture no longer readable, which frees the CPU-side pixel
            // copy once it is on the GPU.
            weaponMist.Apply(false, true);
        }
        Color oldColor = GUI.color;
        GUI.color = Color.white;
        // Extends 12 px past each side, 8 px above and 21 px below the card, the same area
        // WeaponFootprint reports.
        GUI.DrawTexture(new Rect(r.x-12f,r.y-8f,r.width+24f,r.height+29f),
            weaponMist);
        GUI.color = oldColor;
    }

    /// <summary>
    /// Draws one weapon card in this order: mist, frame, icon or artwork, big value with unit,
    /// name, progress bar, status line.
    /// </summary>
    public static void Weapon(Rect r, string name, int icon, int ammo, int capacity, float cooldown, float reload, bool firing, string detail="", bool pulse=false, float charge=-1, string readyText=null, string artworkKey=null)
    {
        WeaponMist(r);
        // The accent colour is red while overheated, violet when pulse is set, and cyan otherwise.
        Color amber=WeaponsOverheated?new Color(1,.12f,.08f):pulse?new Color(.83f,.49f,1f):Cyan;
        Line(new Vector2(r.x,r.y+8),new Vector2(r.x,r.yMax-8),new Color(.4f,.8f,1,.25f));
        Line(new Vector2(r.x,r.yMax-8),new Vector2(r.x+9,r.yMax),amber,1.4f);
        Line(new Vector2(r.x+9,r.yMax),new Vector2(r.xMax-8,r.yMax),amber,1.4f);
        Line(new Vector2(r.xMax-8,r.yMax),new Vector2(r.xMax,r.yMax-12),amber,1.4f);
        bool offAspect =
            icon == 16 || icon == 17 || icon == 18;
        var ico=new Rect(r.x+4,r.y+4,offAspect?48:23,24);
        // Icon 14 with no artwork key picks a key from the name's trailing digits (16, 12, 10 or
        // 8); any other ending falls back to 6.
        if(icon==14 && string.IsNullOrEmpty(artworkKey))
            artworkKey=WeaponHudArtwork.NemesisKey(
                name.EndsWith("16")?16:name.EndsWith("12")?12:name.EndsWith("10")?10:name.EndsWith("8")?8:6);
        bool drewNemesisArt=WeaponHudArtwork.Draw(
            new Rect(r.x+3,r.y+1,55,31),artworkKey);
        // Fallback when no artwork was drawn: icon 15 gets the procedural plasma icon. Icon 13
        // tries the rocket texture and uses the vector icon only if that texture failed to load.
        // Every other kind uses the vector icon.
        if(!drewNemesisArt)
        {
            if(icon==15) ForjaPlasmaIcon(
                new Rect(r.x+4,r.y+3,61,25));
            else if(icon!=13 || !DrawHudTexture(ico,
                    rocketHudIcon ?? (rocketHudIcon=Resources.Load<Texture2D>(
                        "UI/RocketHUDMisiles"))))
                Icon(ico,icon,amber);
        }
        // Value priority: reload seconds ("1.5"), then "PEM" for pulse, then charge as a
        // rounded-up percent, then ∞ for negative capacity, else the ammo count.
        string n=cooldown>0?cooldown.ToString("0.0"):pulse?"PEM":charge>=0?Mathf.CeilToInt(Mathf.Clamp01(charge)*100).ToString():capacity<0?"∞":ammo.ToString();
        // The suffix follows its own chain: "s" while reloading, "%" for charge, "/ capacity" for
        // positive capacity, otherwise none, in which case unitW stays 0.
        string suffix=cooldown>0?"s":charge>=0?"%":capacity>0?"/ "+capacity:"";
        int unitSize=14;
        float unitW=string.IsNullOrEmpty(suffix)?0f:Style(unitSize,TextAnchor.MiddleLeft).CalcSize(new GUIContent(suffix)).x+1f;
        // Left offset of the value column depends on what sits in the icon slot: 62 px for
        // artwork, 65 px for the plasma icon, 56 px for the wide kinds 16 to 18, 32 px otherwise.
        float left = drewNemesisArt ? 62f : icon==15 ? 65f : (icon==16 || icon==17 || icon==18) ? 56f : 32f;
        // For example, with the 32 px icon and a 30 px suffix, 128 - 32 - 5 - 30 - 6 leaves 55 px,
        // and the font drops from 25 toward 16 until the value fits.
        float valueW=r.width-left-5f-unitW-(unitW>0?6:0);
        int valueSize=25;
        while(valueSize>16 && Style(valueSize,TextAnchor.MiddleRight).CalcSize(new GUIContent(n)).x>valueW) valueSize--;
        var number=new Rect(r.x+left,r.y+1,valueW,31f);
        // The value is right-aligned against the suffix when there is one, and left-aligned when
        // the value stands alone.
        Text(number,n,valueSize,WeaponsOverheated?amber:(cooldown>0?Blue:Color.white),unitW>0?TextAnchor.MiddleRight:TextAnchor.MiddleLeft);
        if(unitW>0) Text(new Rect(number.xMax+6,r.y+5,unitW,25f),suffix,unitSize,Cyan,TextAnchor.MiddleLeft);
        FitText(WeaponNameRect(r),name,9,7,
            WeaponsOverheated?amber:Cyan,TextAnchor.MiddleLeft);
        // The bar shows reload progress (cooldown 1.5 of reload 2 gives 0.25), charge, or
        // ammo/capacity; with no capacity it is full. A reload floor of 0.01 avoids dividing by
        // zero.
        float fraction=cooldown>0?1-Mathf.Clamp01(cooldown/Mathf.Max(.01f,reload)):charge>=0?Mathf.Clamp01(charge):capacity>0?(float)ammo/capacity:1;
        Fill(new Rect(r.x+7,r.y+49,110,3),new Color(.2f,.55f,.8f,.2f));
        Fill(new Rect(r.x+7,r.y+49,110*Mathf.Clamp01(fraction),3),amber);
        // The first true case wins: overheat, reloading, firing, then the ready text when the
        // weapon is not charge-based and has ammo, otherwise the caller's detail string.
        string status =
            WeaponsOverheated ? "OVERHEAT" :
            cooldown > 0 ? "RECARGANDO" :
            firing ? "DISPARANDO" :
            charge < 0 && ammo > 0 ?
                (readyText ?? "CARGADO") :
            detail;
        FitText(WeaponDetailRect(r),status,9,7,
            WeaponsOverheated?amber:cooldown>0?Blue:Cyan,TextAnchor.MiddleCenter);
    }
    static void ForjaPlasmaIcon(Rect r)
    {
        // Generates a 128 x 64 sprite once: a shaded ellipsoid set right of centre with a tapered
        // trail to its left, lit by a fixed light direction.
        if(forjaPlasmaIcon==null)
        {
            forjaPlasmaIcon=new Texture2D(128,64,TextureFormat.RGBA32,false)
            {name="Proyectil solar Forja H He",
             wrapMode=TextureWrapMode.Clamp,
             filterMode=FilterMode.Bilinear};
            var px=new Color[8192];
            Vector3 light=new Vector3(-.25f,.65f,.72f).normalized;
            Color amber=ForjaVisual.Amber.color;
            for(int y=0;y<64;y++)
            for(int x=0;x<128;x++)
            {
                float px2=(x+.5f-64)/64f,py=(y+.5f-32)/64f;
                // Rotates sample coordinates slightly so the sphere and trail lie on a gentle
                // diagonal.
                float rx=px2*.98f+py*.2f,ry=-px2*.2f+py*.98f;
                // The ellipse is centred at x 0.34 with radii 0.46 and 0.17; r2 below 1 is inside
                // the body, and depth gives the hemisphere height used for the normal.
                float ex=(rx-.34f)/.46f,ey=ry/.17f,r2=Mathf.Sqrt(ex*ex+ey*ey);
                float depth=Mathf.Sqrt(Mathf.Clamp01(1-r2*r2));
                Vector3 n=new Vector3(ex*.48f,ey,depth).normalized;
                float lit=Mathf.Clamp01(Vector3.Dot(n,light));
                // A ninth power turns the diffuse term into a small hot spot blended toward pale
                // yellow.
                float hot=Mathf.Pow(lit,9);
                float ripple=.5f+.5f*Mathf.Sin(ex*16+ey*5+depth*7);
                Color c=Color.Lerp(new Color(.72f,.18f,.015f),amber,
                    Mathf.Clamp01(.18f+lit*.73f+ripple*.09f));
                c=Color.Lerp(c,new Color(1f,.97f,.69f),hot*.92f);
                float edge=Mathf.Clamp01((1-r2)*38);
                // Thin lift-off trail behind the bright sphere.
                float taper=Mathf.InverseLerp(-.94f,.24f,rx);
                float width=Mathf.Lerp(.008f,.135f,taper);
                // The trail narrows from 0.135 to 0.008 toward the left and fades out near the
                // body's far side (rx 0.47).
                float stream=Mathf.Pow(Mathf.Clamp01(1-Mathf.Abs(ry)/width),1.6f)*taper*Mathf.Clamp01((.47f-rx)*8);
                float glow=.2f*Mathf.Exp(-Mathf.Max(0,r2-1)*8);
                c=Color.Lerp(new Color(1f,.43f,.02f),c,edge);
                // Opacity is the strongest of the solid body, the soft halo just outside it, and
                // the trail.
                c.a=Mathf.Max(edge,Mathf.Max(glow,stream));
                px[y*128+x]=c;
            }
            forjaPlasmaIcon.SetPixels(px);forjaPlasmaIcon.Apply(false,true);
        }
        Color old=GUI.color;GUI.color=Color.white;
        // The sprite fills the left 39 px and the short label the next 22 px, so the whole icon
        // spans the 61 px rect Weapon passes.
        GUI.DrawTexture(new Rect(r.x,r.y,39,r.height),forjaPlasmaIcon,ScaleMode.ScaleToFit);
        FitText(new Rect(r.x+39,r.y,22,r.height),"H He",10,8,new Color(1,.83f,.38f));
        GUI.color=old;
    }

    public static void Icon(Rect r, int kind, Color c)
    {
        // These local helpers map 0..1 coordinates inside r to screen points, so every glyph below
        // scales with the rect.
        float X(float a) => r.x + a * r.width;
        float Y(float a) => r.y + a * r.height;
        Vector2 P(float x,float y)=>new Vector2(X(x),Y(y));
        void Seg(float x,float y,float a,float b,float t=2)=>Line(P(x,y),P(a,b),c,t);
        // Kind 9 is delegated elsewhere; every other kind is drawn here.
        if (kind == 9) { GemelasHudGlyph.Draw(r); return; }
        if (kind == 14)
        {
            // Kind 14 ignores the caller's colour and always draws teal: an outer ring, a hub, and
            // six small rings at 60 degree steps starting at the top.
            c = new Color(.05f,1,.9f);
            Arc(r.center,r.width*.43f,1,c,1.3f);
            Arc(r.center,r.width*.07f,1,c,1.4f);
            for(int i=0;i<6;i++)
            {
                float a=(i*60-90)*Mathf.Deg2Rad;
                Arc(r.center+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*r.width*.27f,
                    r.width*.085f,1,c,1.2f);
            }
            return;
        }
        if (kind == 0) { Seg(.3f,.76f,.7f,.24f,4);Seg(.7f,.24f,.69f,.52f);Seg(.7f,.24f,.46f,.34f);Seg(.27f,.6f,.23f,.83f);Seg(.23f,.83f,.46f,.78f); return; } // Amper twin laser
        if (kind == 10)
        {
            // Pioneer's jagged twin lightning symbol.
            for (int i=0;i<3;i++)
            {
                // Each of the three bolts is shifted 0.25 right and 0.055 down from the previous
                // one.
                float x=.10f+i*.25f,y=.69f+i*.055f;
                Seg(x,y,x+.2f,y-.35f,2.6f);
                Seg(x+.2f,y-.35f,x+.25f,y-.51f,1.6f);
                Seg(x-.035f,y+.06f,x+.16f,y-.29f,1);
                Seg(x-.065f,y+.13f,x-.12f,y+.23f,1);
            }
            return;
        }
        if (kind == 18)
        {
            // Texture-backed kinds load once through the cached field; if the resource is missing,
            // DrawHudTexture draws nothing and the rect stays empty.
            Texture2D arco =
                arcoHudIcon ?? (arcoHudIcon =
                    Resources.Load<Texture2D>("UI/ArcoHUD"));
            DrawHudTexture(r, arco);
            return;
        }
        if (kind == 17)
        {
            Texture2D bastion =
                bastionIcon ?? (bastionIcon =
                    Resources.Load<Texture2D>("UI/BastionHUD"));
            DrawHudTexture(r, bastion);
            return;
        }
        if (kind==16)
        {
            Texture2D prisma=prismaIcon??(prismaIcon=Resources.Load<Texture2D>("UI/PrismaPreview"));
            DrawHudTexture(r,prisma);return;
        }
        if (kind == 11)
        {
            Texture2D art = starBreakerIcon ?? (starBreakerIcon =
                Resources.Load<Texture2D>("UI/StarBreakerHUD"));
            DrawHudTexture(r, art);
            return;
        }
        if (kind == 12) // Singh Repulsors.
        {
            Seg(.13f,.85f,.35f,.39f,2.8f);
            Seg(.3f,.92f,.52f,.46f,2.8f);
            Seg(.1f,.69f,.4f,.82f,2);
            Seg(.3f,.4f,.56f,.51f,1.4f);
            foreach(var p in new[]{new Vector2(.41f,.18f), new Vector2(.65f,.18f),new Vector2(.84f,.31f), new Vector2(.75f,.52f), new Vector2(.61f,.35f)})
                Seg(p.x-.025f,p.y,p.x+.025f,p.y,2.2f);
            return;
        }
        if (kind == 13) // Nemesis cannon/silo launcher.
        {
            Seg(.08f,.3f,.60f,.3f,1.3f); Seg(.60f,.3f,.60f,.92f,1.3f);
            Seg(.60f,.92f,.08f,.92f,1.3f); Seg(.08f,.92f,.08f,.30f,1.3f);
            // A 4 x 3 grid of short dashes stands for the silo cells inside the box.
            for (int row=0; row<4; row++)
                for (int col=0; col<3; col++)
                {
                    float x=.18f+col*.16f,y=.40f+row*.14f;
                    Seg(x-.012f,y,x+.012f,y,1.7f);
                }
            // Small visual reference to the palm-mounted rocket weapon.
            Seg(.69f,.57f,.69f,.22f,1.3f); Seg(.69f,.22f,.79f,.07f,1.3f);
            Seg(.79f,.07f,.89f,.22f,1.3f); Seg(.89f,.22f,.89f,.57f,1.3f);
            Seg(.69f,.57f,.89f,.57f,1.3f); Seg(.69f,.45f,.62f,.61f,1.2f);
            Seg(.89f,.45f,.96f,.61f,1.2f); Seg(.75f,.65f,.75f,.81f,1.2f);
            Seg(.83f,.65f,.83f,.91f,1.2f);
            return;
        }
        if (kind==1) // Specter beams.
        {
            // A full inner ring plus a 70 % outer arc starting at 30 degrees, with a chevron in
            // the middle.
            Arc(r.center, r.width*.24f, 1, c, 2, -90);
            Arc(r.center, r.width*.4f, .70f, c, 1, 30);
            Seg(.44f,.33f,.61f,.53f);Seg(.61f,.53f,.40f,.68f);
            return;
        }
        if (kind==2) { Seg(.6f,.12f,.31f,.54f,3);Seg(.31f,.54f,.58f,.48f,3);Seg(.58f,.48f,.40f,.88f,3);return; } // Amper bolt
        if (kind == 3) // Mark IV beam
        {
            Seg(.5f,.16f,.8f,.3f);Seg(.8f,.3f,.75f,.64f);Seg(.75f,.64f,.5f,.85f);
            Seg(.5f,.85f,.25f,.64f);Seg(.25f,.64f,.2f,.3f);Seg(.2f,.3f,.5f,.16f);
            // Reuses the kind 2 bolt at 46 % scale inside the hexagon outline.
            Icon(new Rect(X(.27f),Y(.26f),r.width*.46f,r.height*.46f), 2, c);
            return;
        }
        if (kind==4) { Seg(.5f,.2f,.5f,.8f,5);Seg(.2f,.5f,.8f,.5f,5);return; } // Prometheus
        if (kind==5) { for(int i=0;i<3;i++){float y=.3f+i*.2f;Seg(.25f,y+.1f,.5f,y-.08f,2.5f);Seg(.5f,y-.08f,.75f,y+.1f,2.5f);}return; }
        if (kind==6) { Arc(r.center,r.width*.3f,.8f,c,2,0);Seg(.5f,.2f,.32f,.22f,2);Seg(.5f,.2f,.46f,.40f,2);return; }
        if (kind==7)
        {
            // Three concentric 72 % arcs with radii growing by 0.10 of the width, each start
            // rotated 100 degrees further.
            for (int i = 0; i < 3; i++)
                Arc(r.center, r.width * (.13f + i * .10f), .72f,
                    c, 2, i * 100);
            return;
        }
        // Bang Mark II / exo-gauntlet modern hand symbol.
        Seg(.22f,.73f,.18f,.28f,2);Seg(.18f,.28f,.38f,.13f);
        Seg(.38f,.13f,.68f,.16f);Seg(.68f,.16f,.82f,.32f);Seg(.82f,.32f,.77f,.73f);
        Seg(.77f,.73f,.57f,.88f);Seg(.57f,.88f,.40f,.88f);Seg(.40f,.88f,.22f,.73f);
        Seg(.22f,.40f,.78f,.40f,3);Seg(.32f,.51f,.68f,.51f,2);
    }

    // Public cache observability keeps GC regressions measurable without
    // exposing the private dictionary or forcing artificial high ranges in
    // production rendering paths.
    public static int RingCacheCount { get { return arcs.Count; } }
    /// <summary>
    /// Accepts only steps 1..72, the range Ring can request, and builds that texture ahead of time.
    /// </summary>
    public static void WarmRingStep(int step)
    {
        if(step > 0 && step <= 72) RingTexture(step);
    }

    static Texture2D RingTexture(int step)
    {
        // Builds a 128 px ring texture for one step the first time it is requested.
        if (!arcs.TryGetValue(step,out Texture2D tex))
        {
            tex=new Texture2D(128,128,TextureFormat.RGBA32,false);
            var px=new Color[128*128];
            for(int y=0;y<128;y++) for(int x=0;x<128;x++)
            {
                // Atan2(dx, dy) measures from the texture's +y axis; rows count upward, so on
                // screen this runs clockwise from the top.
                float dx=x-63.5f,dy=y-63.5f,d=Mathf.Sqrt(dx*dx+dy*dy),
                    a=Mathf.Repeat(Mathf.Atan2(dx,dy)*Mathf.Rad2Deg,360);
                // The band is fully opaque within 2.2 px of radius 60 and clear beyond 3.2 px.
                // Pixels at angles up to step * 5 degrees are kept, so step 36 gives the right
                // half.
                float band=Mathf.Clamp01(3.2f-Mathf.Abs(d-60)),
                      angle=step>=72||a<=step*5?band:0;
                px[y*128+x]=new Color(1,1,1,angle);
            }
            tex.SetPixels(px);tex.Apply();arcs[step]=tex;
        }
        return tex;
    }

    public static void Ring(Rect r, float fraction, Color color)
    {
        // Snaps the fraction to 72 steps; anything under about 0.007 rounds to 0 and draws
        // nothing, and at most 72 textures are ever cached.
        int step=Mathf.RoundToInt(Mathf.Clamp01(fraction)*72f);
        if (step==0) return;
        Color old=GUI.color;GUI.color=color;
        GUI.DrawTexture(r,RingTexture(step));GUI.color=old;
    }

    public static void FlightAbility(Rect r, float fraction, string status, bool airborne)
    {
        // Shrinks the rect to 80 % of its size about the same centre.
        r = new Rect(r.center - r.size*.4f, r.size*.8f);
        Color old=GUI.color;
        // The dim full ring is drawn first as a track, then the progress ring over it, cyan while
        // airborne and blue on the ground.
        Ring(r,1,new Color(.12f,.32f,.48f,.9f));
        Ring(r,fraction,airborne?Cyan:Blue);
        flightBadge=flightBadge??Resources.Load<Texture2D>("Volador/FlightBadge");
        if (flightBadge!=null)
        {
            GUI.color=Color.white;
            // The badge itself carries the complete accepted mark: wings,
            // rings, and the green breach.  Preserve its native transparency.
            GUI.DrawTexture(new Rect(r.x+4,r.y+4,r.width-8,r.height-8),flightBadge);
            GUI.color=old;
        }
        else
        {
            // Without the badge, the fallback is Icon kind 16, which is itself texture-backed.
            Icon(new Rect(r.x+r.width*.26f,r.y+r.height*.13f,r.width*.48f,r.height*.48f),16,Cyan);
        }
        FitText(new Rect(r.x+4,r.y+r.height*.74f,r.width-8,WeaponTextHeight),status,10,8,Color.white,TextAnchor.MiddleCenter);
        Text(new Rect(r.x,r.yMax+4,r.width,16),"ESPACIO",10,Color.white);
    }

    // Active abilities differ only where the artwork demands it, but must
    // share an origin.  A fixed mirrored right edge is the source of the
    // flicker when an image is swapped while the condition variable changes.
    public static Rect AbilityRect(float w,float h)
        => new Rect(w - 130f,h - 206f,86f,86f);

    /// <summary>
    /// Draws the active-ability halo; the alpha-only texture is tinted through GUI.color.
    /// </summary>
    static void AbilityMist(Rect r,Color tint)
    {
        if(barrierMist==null)
        {
            barrierMist=new Texture2D(128,128,TextureFormat.RGBA32,false)
            {name="Bruma de habilidad activa",filterMode=FilterMode.Bilinear,
             wrapMode=TextureWrapMode.Clamp};
            var px=new Color[128*128];
            for(int y=0;y<128;y++)
            for(int x=0;x<128;x++)
            {
                // Keep the visible cloud independent of the UI's mirrored
                // left/right layout.  Otherwise the central sigil occupies
                // different pixels between Tesla and Pioneer.
                float u=(x+.5f-64)/64,v=(y+.5f-64)/64;
                float r2=Mathf.Sqrt(u*u+v*v),a=Mathf.Atan2(v,u);
                float ragged=.78f+.15f*Mathf.Sin(a*5+r2*13)+.07f*Mathf.Cos(a*9-r2*19);
                // A Gaussian band peaking at 0.66 of the half-size with width 0.19, roughened by
                // angle and radius terms and forced to zero at the texture edge.
                float outer=Mathf.Exp(-Mathf.Pow((r2-.66f)/.19f,2))*ragged
                    *Mathf.Clamp01((1-r2)*8);
                px[y*128+x]=new Color(1,1,1,outer);
            }
            barrierMist.SetPixels(px);barrierMist.Apply(false,true);
        }
        Color old=GUI.color;
        // Alpha breathes between 0.44 and 0.56 with a period of about 3.14 s.
        GUI.color=new Color(tint.r,tint.g,tint.b,
            .50f+.06f*Mathf.Sin(Time.time*2));
        // Extends 24 px past the dial on every side.
        GUI.DrawTexture(new Rect(r.x-24,r.y-24,r.width+48,r.height+48),
            barrierMist);
        GUI.color=old;
    }

    public static void TeslaAbility(
        Rect r,float activeRemaining,float cooldownRemaining,bool ready)
    {
        bool active=activeRemaining>0;
        var green=new Color(.22f,1,.43f);
        if(active) AbilityMist(r,green);
        float remaining=active?activeRemaining:cooldownRemaining;
        // These assume 15 s active and 25 s cooldown: 10 s of cooldown left gives 1 - 10/25 = 0.6.
        // The active ratio is not clamped here; Ability clamps it for the ring.
        float fraction=active?activeRemaining/15f
            :ready?1:1-Mathf.Clamp01(cooldownRemaining/25);
        // A ready dial passes an empty count, so Ability draws the glyph instead of a number; the
        // active state text reads "CURANDO".
        Ability(r,fraction,active||ready?green:Cyan,4,
            ready?"":Mathf.CeilToInt(remaining).ToString(),"ESPACIO",
            active,active?green:(Color?)null,active?"CURANDO":null);
        // The idle halo is drawn only when the ability is ready and not running.
        if(ready && !active) TeslaNanobotHalo(r,green);
    }

    // Texture-backed version of the HUD's repeated white cloud glyph.  The
    // nanobots occupy one bounded layer around the icon; the solid UI circle
    // remains intact and does not move or redraw within the idle cycle.
    static void TeslaNanobotHalo(Rect r,Color green)
    {
        if(teslaCloud==null)
        {
            // A 64 px radial puff with alpha (1 - r)^1.4 and slight fibrous variation, generated
            // once.
            teslaCloud=new Texture2D(64,64,TextureFormat.RGBA32,false)
            {name="Brisa nanobot del icono Tesla",filterMode=FilterMode.Bilinear,
             wrapMode=TextureWrapMode.Clamp};
            var px=new Color[64*64];
            for(int y=0;y<64;y++)
            for(int x=0;x<64;x++)
            {
                float u=(x+.5f-32)/32,v=(y+.5f-32)/32,
                    r2=Mathf.Sqrt(u*u+v*v);
                float ragged=.8f+.12f*Mathf.Sin(u*9+v*5)+.08f*Mathf.Cos(v*11-u*4);
                px[y*64+x]=new Color(1,1,1,
                    Mathf.Pow(Mathf.Clamp01(1-r2),1.4f)*ragged);
            }
            teslaCloud.SetPixels(px);teslaCloud.Apply(false,true);
        }
        Color old=GUI.color;
        // Keep the accepted locator glyph exactly centred over the Tesla
        // sphere, but use a dedicated nanobot-cloud texture whose fibrous
        // border matches the mockup.  No persistent ring is drawn.
        Vector2 center=new Vector2(r.center.x,r.y+r.height*.40f);
        // s scales the layout from the 86 px design size that AbilityRect uses.
        float s=r.width/86f,t=Time.time;
        for(int i=0;i<3;i++)
        {
            // Three large puffs, 120 degrees (2.094 rad) apart, orbit an ellipse of 10 x 7 px with
            // sizes swinging between 38 and 46.
            float a=t*.7f+i*2.094f;
            Vector2 c=center+new Vector2(Mathf.Cos(a)*10,Mathf.Sin(a)*7)*s;
            float cs=(42+4*Mathf.Sin(a*1.3f))*s;
            GUI.color=new Color(green.r,green.g,green.b,.2f);
            GUI.DrawTexture(new Rect(c.x-cs*.5f,c.y-cs*.5f,cs,cs),teslaCloud);
        }
        for(int i=0;i<16;i++)
        {
            // The sixteen specks are spaced by the golden angle (2.39996 rad) so they never line
            // up. Their radii cycle through 16, 19, 22 and 25 px, plus or minus 2.
            float a=t*.45f+i*2.39996f,
                radius=(16+i%4*3+Mathf.Sin(t*1.3f+i)*2)*s;
            Vector2 c=center+new Vector2(Mathf.Cos(a)*radius,
                Mathf.Sin(a)*radius*.85f);
            float pulse=.35f+.45f*(.5f+.5f*Mathf.Sin(t*2+i));
            GUI.color=new Color(.12f,1,.3f,pulse*.35f);
            GUI.DrawTexture(new Rect(c.x-3*s,c.y-3*s,6*s,6*s),teslaCloud);
            GUI.color=new Color(.35f,1,.55f,pulse);
            // Each speck is a soft 6 px cloud with a 2 px solid core on top.
            GUI.DrawTexture(new Rect(c.x-s,c.y-s,2*s,2*s),Texture2D.whiteTexture);
        }
        AbilityGlyph.Draw(new Rect(r.x+r.width*.27f,r.y+r.height*.17f,r.width*.46f,r.height*.46f),
            4,green);
        GUI.color=old;
    }

    public static void PioneroAbility(Rect r,int hp,int maximum,float cooldown,float recharge,bool ready)
    {
        // A positive shield HP means the shield is up.
        bool active=hp>0;
        var red=new Color(1f,.05f,.06f);
        if(active) AbilityMist(r,red);
        // The max HP floor of 1 avoids dividing by zero: hp 45 of 60 gives 0.75, so the count
        // reads "75%".
        float fraction=active?hp/(float)Mathf.Max(1,maximum):ready?1:1-Mathf.Clamp01(cooldown/Mathf.Max(.01f,recharge));
        string count=active?Mathf.CeilToInt(fraction*100)+"%":
            ready?"":Mathf.CeilToInt(cooldown).ToString();
        Ability(r,fraction,active?red:Cyan,6,count,"ESPACIO",active,active?red:(Color?)null,
            active ? "ESCUDO" : null);
    }

    public static void GuardianAbility(Rect r,float activeRemaining,float cooldownRemaining,bool ready)
    {
        bool active=activeRemaining>0;
        var gold=new Color(1,.79f,.12f);
        if(active) AbilityMist(r,gold);
        float remaining=active?activeRemaining:cooldownRemaining;
        // Uses an 8 s active window and a 12 s cooldown for the dial.
        float fraction=active?activeRemaining/8:ready?1:1-Mathf.Clamp01(cooldownRemaining/12);
        Ability(r,fraction,active?gold:Cyan,3,
            ready?"":Mathf.CeilToInt(remaining).ToString(),"ESPACIO",active,active?gold:(Color?)null);
    }

    public static void AngelAbility(
        Rect r,float activeRemaining,float cooldownRemaining,
        float returnRemaining,bool returning,bool ready)
    {
        SpecterAbilityHUD.Draw(r, activeRemaining > 0,
            activeRemaining, cooldownRemaining);
    }

    /// <summary>
    /// Returns false on a null texture so callers can fall back to drawing something else;
    /// ScaleToFit keeps the aspect ratio and draws nothing outside it.
    /// </summary>
    static bool DrawHudTexture(Rect rect, Texture2D texture)
    {
        if(texture==null) return false;
        Color old=GUI.color;GUI.color=Color.white;
        GUI.DrawTexture(rect,texture,ScaleMode.ScaleToFit,true);
        GUI.color=old;return true;
    }

    /// <summary>
    /// Shared dial: translucent disc, dim full track, progress ring (the colour when active,
    /// otherwise blue), then icon or count, state line, and key label. Prepare must run first
    /// because the disc is built lazily.
    /// </summary>
    public static void Ability(Rect r, float fraction, Color color, int icon, string count, string key, bool active=false, Color? countColor=null, string stateOverride=null, float stateInset=25f)
    {
        Prepare();
        Color old=GUI.color;
        GUI.color=new Color(.06f,.17f,.28f,.42f);
        GUI.DrawTexture(r,disc);GUI.color=old;
        Ring(r,1,new Color(.12f,.32f,.48f,.9f));
        Ring(r,Mathf.Clamp01(fraction),active?color:Blue);
        // Icon 8 is always drawn large and dims to 0.42 alpha while a count is shown over it.
        if(icon==8)
            AbilityGlyph.Draw(new Rect(r.x+r.width*.17f,r.y+r.height*.06f,
                r.width*.66f,r.height*.66f),icon,
                new Color(1,1,1,string.IsNullOrEmpty(count)?1:.42f));
        if (icon == 10)
        {
            // Pioneer art is lit while active, or when the dial is full, has no count and has no
            // state override.
            bool litPioneblade = active || (fraction >= .999f &&
                string.IsNullOrEmpty(count) && stateOverride == null);
            Texture2D pioneroArt=litPioneblade
                ? (pioneroLitIcon??=Resources.Load<Texture2D>(
                    "UI/PioneroHUDEncendido"))
                : (pioneroUnlitIcon??=Resources.Load<Texture2D>(
                    "UI/PioneroHUDApagado"));
            // Fit, never crop: a forged PNG may have a transparent border.
            DrawHudTexture(new Rect(r.x+r.width*.23f,r.y+r.height*.14f,
                r.width*.54f,r.height*.42f),pioneroArt);
            // The count sits under the art, and its text has " s" appended.
            if(!string.IsNullOrEmpty(count))
                Text(new Rect(r.x+4,r.y+r.height*.54f,r.width-8,15),count+" s",14,
                     countColor??Blue);
        }
        else if (string.IsNullOrEmpty(count))
        {if(icon!=8)AbilityGlyph.Draw(new Rect(r.x+r.width*.27f,r.y+r.height*.17f,r.width*.46f,r.height*.46f),icon,color);}
        else Text(new Rect(r.x+4,r.center.y-24,r.width-8,36),count,27,countColor??Blue);
        // With no override, the state reads "ACTIVA", "LISTA" from 0.999 up, or a floored percent:
        // 0.456 gives "45%".
        string st=active?"ACTIVA":fraction>=.999f?"LISTA":
            Mathf.FloorToInt(Mathf.Clamp01(fraction)*100)+"%";
        // stateInset sets how far above the bottom edge the state line sits.
        Text(new Rect(r.x+8,r.yMax-stateInset,r.width-16,14),stateOverride??st,10,
            active?color:Blue);
        Text(new Rect(r.x-10,r.yMax+4,r.width+20,16),key,10,Cyan);
    }

    public static bool SightChoice(Rect r,int style,bool selected)
    {
        Prepare();
        // The disc and ring brighten while selected.
        Color old=GUI.color;GUI.color=selected?new Color(.1f,.45f,.8f,.75f):new Color(.06f,.18f,.3f,.45f);
        GUI.DrawTexture(r,disc);GUI.color=old;
        Ring(r,1,selected?new Color(.4f,.85f,1):new Color(.3f,.55f,.75f));
        ModernSight.Draw(r.center,style,selected?Color.white:Cyan,1f);
        if(selected)Text(new Rect(r.xMax-8,r.y-5,22,20),"✓",13,Color.white);
        // An invisible button over the whole rect, drawn last; it returns true on the frame the
        // choice is clicked.
        return GUI.Button(r,GUIContent.none,GUIStyle.none);
    }

    static void HealthGlass(Rect r,Color state)
    {
        if(healthGlass==null)
        {
            // A 600 x 112 alpha texture tinted by the health state colour, built once.
            healthGlass=new Texture2D(600,112,TextureFormat.RGBA32,false)
            {name="Pantalla transparente de vida",filterMode=FilterMode.Bilinear,
             wrapMode=TextureWrapMode.Clamp};
            var px=new Color[600*112];
            for(int y=0;y<112;y++)for(int x=0;x<600;x++)
            {
                float u=x/599f,v=y/111f;
                // Alpha drops to zero past u = 1 - 0.06v; the factor 600 keeps that cutoff about a
                // pixel wide. With rows counting up, the top ends at 0.94 of the width, matching
                // the frame corner at x + 272 of its 296 px.
                float fade=Mathf.Clamp01((1-.06f*v-u)*600);
                // Opacity rises from 0.12 at the bottom to 0.19 at the top.
                float alpha=(.12f+.07f*v)*fade;
                px[y*600+x]=new Color(1,1,1,alpha);
            }
            healthGlass.SetPixels(px);healthGlass.Apply(false,true);
        }
        Color old=GUI.color;GUI.color=state;
        GUI.DrawTexture(r,healthGlass);GUI.color=old;
    }

    public static void Health(float w,float h,PracticeTarget health)
    {
        var main = HealthRect(w, h);
        float x = main.x, y = main.y;
        Color state=HealthStatus.BarColor(health.HP,health.MaxHP);
        // A max HP floor of 1 prevents dividing by zero; negative HP clamps to an empty bar.
        float f=Mathf.Clamp01(health.HP/(float)Mathf.Max(1,health.MaxHP));
        HealthGlass(new Rect(x-6,y-20,296,44),state);
        var c=new Color(state.r,state.g,state.b,.82f);
        var dim=new Color(state.r,state.g,state.b,.38f);
        // The top and slanted right edges use the stronger alpha, the bottom and left the dimmer
        // one.
        Line(new Vector2(x-6,y-20),new Vector2(x+272,y-20),c,.8f);
        Line(new Vector2(x+272,y-20),new Vector2(x+290,y+24),c,.8f);
        Line(new Vector2(x+290,y+24),new Vector2(x-6,y+24),dim,.8f);
        Line(new Vector2(x-6,y+24),new Vector2(x-6,y-20),dim,.8f);
        Line(new Vector2(x+4,y-2),new Vector2(x+276,y-2),
             new Color(state.r,state.g,state.b,.23f),.65f);
        var bar=new Rect(x+8,y+8,185,6);
        Fill(bar,new Color(state.r*.25f,state.g*.25f,state.b*.25f,.30f));
        Fill(new Rect(bar.x,bar.y,bar.width*f,bar.height),
             Color.Lerp(state,Color.white,.35f));
        // A 0.8 px highlight along the top of the fill, skipped when the bar is empty.
        if(f>0) Fill(new Rect(bar.x,bar.y,bar.width*f,.8f),new Color(1,1,1,.45f));
        // "N0" adds group separators in the current culture's format, so the width varies; the
        // loop below steps the font from 16 down to 11 until the number fits 74 px.
        string number = health.HP.ToString("N0");
        int nSize = 16;
        while (nSize > 11 && Style(nSize, TextAnchor.MiddleRight).CalcSize(
                   new GUIContent(number)).x > 74f) nSize--;
        Text(new Rect(x+204,y-1,74,24),number,nSize,Color.white,
             TextAnchor.MiddleRight);
        // Reuses WeaponBottomMargin as the 18 px offset above the bar.
        var headerRect = new Rect(x + 3, y - WeaponBottomMargin, 267, 14);
        // Level 2 from HealthStatus shows the critical warning; otherwise the pilot's name, or
        // "PILOTO" when there is no pilot or the name is null.
        string header = HealthStatus.Level(health.HP, health.MaxHP) == 2 ? "VIDA CRÍTICA" : (health.Pilot?.Name ?? "PILOTO");
        Text(headerRect,header,9,Color.Lerp(state,Color.white,.45f),TextAnchor.MiddleCenter);
    }

    // POWER (VERTICE) is touch-off: the field exists only while airborne
    // (or while the flight tank is draining after landing, charge part>0).
    // Grounded = off.  Ready = airborne or charging.
    public static void VerticeFlight(Rect r,bool flying,
        bool landing,float recharge,bool shieldActive,
        float shieldCharge)
    {
        // Grows the dial by 24 % of its width, but only up and left, so the bottom-right corner
        // stays where it was.
        float boost = r.width * .24f;
        var box = new Rect(r.x - boost, r.y - boost,
            r.width + boost, r.height + boost);
        Color status = shieldActive ? new Color(.34f, 1f, .9f)
            : new Color(.65f, .72f, .76f);
        Text(new Rect(box.x - 24, box.y - 16, box.width + 48, 15),
             shieldActive ? "CAMPO ACTIVO" :
             (flying || landing) ? "CAMPO AGOTADO" : "CAMPO APAGADO",
             10, status, TextAnchor.MiddleCenter);
        // While recharging, the dial fills over 10 s and shows whole seconds left, with the state
        // line pushed up to 32 % of the box height.
        if(recharge>0) Ability(box,1-Mathf.Clamp01(recharge/10f),Cyan,1,
            Mathf.CeilToInt(recharge).ToString(),"ESPACIO",false,null,
            "CARGANDO...",box.height * .32f);
        else
        {
            bool activeFlight = flying || landing;
            Color flightColor = activeFlight
                ? new Color(.34f, 1f, .9f) : Cyan;
            // The count " " is non-empty, so Ability draws neither glyph nor number, which leaves
            // the centre for the texture drawn next.
            Ability(box, activeFlight ? shieldCharge : 1f, flightColor, 1,
                " ", "ESPACIO", activeFlight, null,
                landing ? "BAJANDO" : (flying ? "EN VUELO" : "DESPEGAR"), 25f);
            Texture2D verticeArt = verticeIcon ?? (verticeIcon =
                Resources.Load<Texture2D>("UI/VerticeHUD"));
            // Drawn after Ability so it sits above the disc and rings; if the texture fails to
            // load, the centre stays empty.
            DrawHudTexture(new Rect(box.x+box.width*.17f,box.y+box.height*.06f,
                box.width*.66f,box.height*.66f),verticeArt);
            Text(new Rect(box.x - 12, box.yMax + 19, box.width + 24, 16),
                 flying ? "ATERRIZAR" : (landing ? "" : ""), 10, flightColor);
        }
    }
}
