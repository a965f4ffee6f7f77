/*
 * Plays a timed pre-battle intro in three phases, then pairs it with a looping music track.
 * Progress is measured in unscaled seconds since Begin. Update cancels the intro once the mode
 * leaves its pre-battle state and calls Skip when time runs out or the skip button is pressed,
 * which hands off to the arena overview and initial selection. Draw uses immediate-mode GUI, so it
 * must run inside an OnGUI pass. The music component keeps two AudioSources that alternate and
 * crossfade near the end of each pass of the clip; Begin starts it and Tick must be called every
 * frame to drive the fade and the looping.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Cinemática jugable de apertura: 5 s de marca, 3,5 s de mapa y 5 s de equipos. Salto manual.</summary>
public sealed class BattleEntryIntro : MonoBehaviour
{
    /// <summary>
    /// Phase lengths in seconds. Their 13.5 s total is when Active turns false and Update calls
    /// Skip.
    /// </summary>
    public const float BrandSeconds = 5f;
    public const float MapSeconds = 3.5f;
    public const float TeamsSeconds = 5f;
    public const float TotalSeconds = BrandSeconds + MapSeconds + TeamsSeconds;
    BeaconMode mode;
    /// <summary>
    /// Time.unscaledTime at Begin, so pausing timeScale does not stall the intro.
    /// </summary>
    float began;
    bool running;
    Texture2D emblem;
    Font font;
    Texture2D teamMist;
    /// <summary>
    /// Cached styles keyed by font size. Text overwrites alignment and colour on the shared style
    /// each call, so every caller must pass both.
    /// </summary>
    readonly Dictionary<int, GUIStyle> styles = new Dictionary<int, GUIStyle>();
    static readonly Color Ice = new Color(.25f,.82f,1f), Orange = new Color(1f,.48f,.08f);

    /// <summary>
    /// Clamped at zero so Age never goes negative.
    /// </summary>
    public float Age => Mathf.Max(0f, Time.unscaledTime - began);
    public bool Active => running && Age < TotalSeconds;
    public int Phase => PhaseAt(Age);

    /// <summary>
    /// Example: age 6 is at least 5 and below 8.5, so phase 1. Age 13.5 or more gives 3, which has
    /// no phase-specific drawing.
    /// </summary>
    public static int PhaseAt(float age) => age < BrandSeconds ? 0 : age < BrandSeconds + MapSeconds ? 1 : age < TotalSeconds ? 2 : 3;

    /// <summary>
    /// Unlocks and shows the cursor so the skip button can be clicked. The emblem may load as null;
    /// Draw checks for that before drawing it.
    /// </summary>
    public void Begin(BeaconMode value)
    {
        CombatAudio.BeginEntryMusic();
        mode = value; began = Time.unscaledTime; running = true;
        emblem = Resources.Load<Texture2D>("UI/LanratixEmblemCutout");
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
    /// <summary>
    /// Stops the intro without the arena and selection calls that Skip makes.
    /// </summary>
    public void Cancel() => running = false;

    public void Skip()
    {
        running = false;
        mode?.Arena.ShowDeploymentOverview();
        mode?.BeginInitialSelection();
    }

    void Update()
    {
        if (!running || mode == null) return;
        // Once the workshop, a battle or the finish screen is up, the intro is cancelled rather
        // than skipped, so the deployment overview and selection are not started.
        if (mode.WorkshopOpen || mode.IsBattleActive || mode.Finished) { Cancel(); return; }
        if (!Active) Skip();
        else if (Phase >= 1) mode.Arena.ShowEntryOverview(Phase == 1 ? (Age - BrandSeconds) / MapSeconds : 1f);
    }

    void Fill(Rect r, Color c)
    {
        // Restores GUI.color so the tint does not leak into later GUI calls.
        Color was = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = was;
    }

    GUIStyle Style(int size)
    {
        if (!styles.TryGetValue(size, out GUIStyle style))
        {
            if (font == null) font = Resources.Load<Font>("UI/MenuFont");
            // Zero padding lets text rects position the label exactly. The font is loaded lazily
            // on the first cache miss.
            style = new GUIStyle(GUI.skin.label){font=font,fontSize=size,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,padding=new RectOffset()};
            styles[size] = style;
        }
        return style;
    }
    void Text(Rect r, string text, int size, Color colour, TextAnchor align = TextAnchor.MiddleCenter)
    {
        var style = Style(size); style.alignment = align; style.normal.textColor = colour; GUI.Label(r, text, style);
    }
    void Frame(Rect r, Color c)
    {
        // Six segments outline the rect with 16 px cut corners at top-right and bottom-left.
        CombatHUD.Line(new Vector2(r.x,r.y), new Vector2(r.xMax-16,r.y), c, 0.8f);
        CombatHUD.Line(new Vector2(r.xMax-16,r.y), new Vector2(r.xMax,r.y+16), c, 0.8f);
        CombatHUD.Line(new Vector2(r.xMax,r.y+16), new Vector2(r.xMax,r.yMax), c, 0.8f);
        CombatHUD.Line(new Vector2(r.xMax,r.yMax), new Vector2(r.x+16,r.yMax), c, 0.8f);
        CombatHUD.Line(new Vector2(r.x+16,r.yMax), new Vector2(r.x,r.yMax-16), c, 0.8f);
        CombatHUD.Line(new Vector2(r.x,r.yMax-16), new Vector2(r.x,r.y), c, 0.8f);
    }

    void Network(float w, float h, float opacity)
    {
        // Perspective floor: 25 lines fan out from a row at 40% height. The 11 horizontal lines
        // scroll with Age, and z*z bunches them toward that row.
        for (int i = -12; i <= 12; i++) CombatHUD.Line(new Vector2(w / 2f + i * 17, h * .4f), new Vector2(w / 2f + i * 130, h), new Color(.12f,.55f,.9f,.13f*opacity), .8f);
        for (int i = 0; i < 11; i++) { float z=Mathf.Repeat(i/11f+Age*.025f,1), y=Mathf.Lerp(h*.4f,h,z*z); CombatHUD.Line(new Vector2(0,y), new Vector2(w,y), new Color(.12f,.55f,.9f,.17f*opacity), .8f); }
        for (int i = 0; i < 22; i++)
        {
            // Fixed multipliers give 22 node positions that are the same every frame. Node alpha
            // pulses between 0.1 and 0.6 times opacity.
            float x=Mathf.Repeat(i*173.3f+38,w), y=80+Mathf.Repeat(i*97.7f,h*.55f); Vector2 a=new Vector2(x,y), b=a+new Vector2(85+Mathf.Sin(i)*35,35+Mathf.Cos(i)*25); float p=.35f+.25f*Mathf.Sin(Age*2+i);
            CombatHUD.Line(a,b,new Color(.15f,.7f,1f,.18f*opacity),.7f); Fill(new Rect(a.x-2,a.y-2,4,4), new Color(.3f,.85f,1,p*opacity));
        }
        EnergyFlow(w, h, opacity);
    }
    void EnergyFlow(float w, float h, float opacity)
    {
        for (int side = 0; side < 2; side++) for (int lane = 0; lane < 6; lane++)
        {
            // Twelve diagonal lanes, six per side mirrored, starting above the top edge and ending
            // below the bottom.
            Vector2 a = new Vector2(side == 0 ? -w * .25f + lane * w * .24f : w * 1.25f - lane * w * .24f, -40), b = a + new Vector2(side == 0 ? w * .9f : -w * .9f, h + 80);
            CombatHUD.Line(a,b,new Color(.1f,.5f,.9f,.06f*opacity),.7f);
            for (int charge = 0; charge < 2; charge++)
            {
                // Each charge's front wraps over 0..1 along its lane. Charge 1 uses 1-f, so it
                // travels the opposite way.
                float front = Mathf.Repeat(Age*.14f+lane*.167f+charge*.47f+side*.23f,1);
                Color c = Color.Lerp(Ice,Orange,.5f+.5f*Mathf.Sin(Age*.65f+lane+side*2));
                for (int tail=0;tail<12;tail++)
                {
                    // Twelve tail segments, each 0.009 of the lane, trail the front. Segments that
                    // would fall below zero are dropped rather than wrapped, so the trail is short
                    // just after a wrap.
                    float f0=front-tail*0.009f,f1=f0-0.009f; if(f0<0||f1<0) continue;
                    float t0=charge==0?f0:1-f0,t1=charge==0?f1:1-f1;
                    Vector2 p=Vector2.Lerp(a,b,t0),q=Vector2.Lerp(a,b,t1);
                    float fade=(1-tail/12f)*opacity;
                    // A wide faint stroke under a thin bright one gives a glow.
                    CombatHUD.Line(p,q,new Color(c.r,c.g,c.b,.10f*fade),5); CombatHUD.Line(p,q,new Color(c.r,c.g,c.b,.58f*fade),1.2f);
                }
                Vector2 n=Vector2.Lerp(a,b,charge==0?front:1-front);
                CombatHUD.Ring(new Rect(n.x-3,n.y-3,6,6),1,new Color(c.r,c.g,c.b,.7f*opacity));
            }
        }
    }

    public void Draw(float w, float h)
    {
        Color restore = GUI.color; GUI.color = Color.white;
        float age = Age;
        if (Phase == 0)
        {
            Fill(new Rect(0,0,w,h), Color.black); Network(w,h,1f);
            // The emblem breathes by ±1.2% in size.
            float scale = 1 + Mathf.Sin(age * 1.8f) * .012f; Rect icon = new Rect(w/2-116*scale,h/2-177,232*scale,232*scale);
            if (emblem != null) GUI.DrawTexture(icon, emblem, ScaleMode.ScaleToFit, true);
            ReactorTitle(w,h,age);
            Text(new Rect(w/2-300,h/2+136,600,28), "COMBATE EN " + BattleMapRuntime.Current.MapName.ToUpperInvariant(), 16, Orange);
        }
        else if (Phase == 1)
        {
            Fill(new Rect(0,0,w,92), new Color(.01f,.025f,.06f,.86f)); Fill(new Rect(0,h-92,w,92), new Color(.01f,.025f,.06f,.86f));
            Text(new Rect(w/2-350,18,700,42), BattleMapRuntime.Current.MapName.ToUpperInvariant(), 34, Color.white);
            Text(new Rect(w/2-350,60,700,22), BattleMapRuntime.Current.Elimination ? "ELIMINACIÓN 5 CONTRA 5" : "CONTROL DE BALIZAS", 13, Ice);
            Frame(new Rect(28,108,w-56,h-218), new Color(.25f,.82f,1,.5f));
            float scan=108+Mathf.Repeat(age*.15f,1)*(h-218); CombatHUD.Line(new Vector2(30,scan),new Vector2(w-30,scan),new Color(.2f,.85f,1,.13f),1f);
            Text(new Rect(w/2-400,h-70,800,26), BattleMapRuntime.Current.Elimination ? "DOS EQUIPOS · 10 MINUTOS" : "DOS EQUIPOS · " + BattleMapRuntime.Current.BeaconCount + " BALIZAS", 17, Color.white);
        }
        else if (Phase == 2)
        {
            Fill(new Rect(0,0,w,h), new Color(.012f,.025f,.065f,.67f)); Network(w,h,.3f);
            Text(new Rect(w/2-400,20,800,45), "PILOTOS DE LA ARENA", 30, Color.white);
            Text(new Rect(w/2-300,68,600,22), BattleMapRuntime.Current.MapName.ToUpperInvariant() + (BattleMapRuntime.Current.Elimination ? " · ELIMINACIÓN 5 CONTRA 5" : " · CONTROL DE BALIZAS"), 12, Ice);
            float teamWidth=(w-110)/2, teamHeight=Mathf.Min(h-158,604);
            Team(new Rect(28,112,teamWidth,teamHeight),0,Ice,"EQUIPO AZUL"); Team(new Rect(w-28-teamWidth,112,teamWidth,teamHeight),1,new Color(1,.24f,.2f),"EQUIPO ROJO");
            Text(new Rect(w/2-25,112+teamHeight/2-26,50,52),"VS",22,new Color(.85f,.91f,1,.8f));
        }
        // Fades to black over the last 0.6 s of the brand phase. At age 4.7, SmoothStep(0,1,0.5)
        // gives alpha 0.5.
        if (Phase==0 && age>BrandSeconds-.6f) Fill(new Rect(0,0,w,h), new Color(0,0,0,Mathf.SmoothStep(0,1,(age-(BrandSeconds-.6f))/.6f)));
        string[] steps={"LANNEFEN",BattleMapRuntime.Current.MapName.ToUpperInvariant(),"EQUIPOS"};
        // Three step labels 125 px apart. The entry at index Phase is highlighted, so none is
        // highlighted in phase 3.
        for(int i=0;i<3;i++){ float x=w/2-185+i*125; Fill(new Rect(x,h-30,110,2), i==Phase?Ice:new Color(.25f,.45f,.6f,.3f)); Text(new Rect(x,h-24,110,14), steps[i],8,i==Phase?Color.white:new Color(.45f,.62f,.74f));}
        // The skip button appears after 0.5 s. In phase 2 it sits at y 62 instead of near the
        // bottom.
        if (age > .5f && RocketArmoryButtons.Button(new Rect(w-214,Phase==2?62:h-72,190,38), "Saltar presentación", 1, 14, true)) Skip();
        GUI.color = restore;
    }

    void ReactorTitle(float w,float h,float age)
    {
        // Measures both words in the 46-pt style so the pair, with an 18 px gap, is centred
        // horizontally.
        GUIStyle title=Style(46); float mw=title.CalcSize(new GUIContent("LANRATIX")).x,aw=title.CalcSize(new GUIContent("ARENA")).x,gap=18;
        float start=w/2-(mw+gap+aw)*.5f; Rect m=new Rect(start-3,h/2+65,mw+6,65), ar=new Rect(start+mw+gap-3,h/2+65,aw+6,65);
        float glow=.5f+.5f*Mathf.Sin(age*1.6f);
        // Eight-direction halo: a faint copy 7 px out and a brighter one 2 px out for the first
        // word, and a 3 px orange halo for the second. The alpha pulses with glow.
        foreach(Vector2 d in new[]{Vector2.up,Vector2.down,Vector2.left,Vector2.right,new Vector2(1,1).normalized,new Vector2(-1,1).normalized,new Vector2(1,-1).normalized,new Vector2(-1,-1).normalized})
        { Vector2 p=d*7; Text(new Rect(m.position+p,m.size),"LANRATIX",46,new Color(.01f,.18f,1,.085f+.025f*glow)); p=d*2; Text(new Rect(m.position+p,m.size),"LANRATIX",46,new Color(.4f,.65f,1,.1f+.08f*glow)); Text(new Rect(ar.position+d*3,ar.size),"ARENA",46,new Color(1,.25f,.015f,.1f)); }
        Text(m,"LANRATIX",46,new Color(.025f,.26f,.95f)); Text(ar,"ARENA",46,Orange);
        float topY=m.y+30+Mathf.Sin(age*1.6f)*5;
        // A thin clip band, 3.5 to 5.5 px tall, bobs by ±5 px. The highlight copy inside is offset
        // by m.y-topY so it lines up with the base text and only that slice shows.
        GUI.BeginGroup(new Rect(m.x,topY,m.width,MapSeconds+2*glow));
        Text(new Rect(0,m.y-topY,m.width,m.height),"LANRATIX",46,new Color(.8f,.96f,1,.7f+.2f*glow));
        GUI.EndGroup();
        // The sweep crosses from 60 px left of the word to 60 px right of it every 1/0.32 ≈ 3.1 s.
        float sweep=Mathf.Lerp(m.x-60,m.xMax+60,Mathf.Repeat(age*.32f,1));
        for(int i=3;i>=0;i--)
        {
            // Four clip windows 18, 37, 56 and 75 px wide, drawn widest first and each trimmed to
            // the word. Only the narrowest is bright.
            float w0=18+i*19, left=Mathf.Max(m.x,sweep-w0*.5f), right=Mathf.Min(m.xMax,sweep+w0*.5f);
            if(right<=left) continue;
            GUI.BeginGroup(new Rect(left,m.y,right-left,m.height));
            Text(new Rect(m.x-left,0,m.width,m.height),"LANRATIX",46,new Color(.85f,.98f,1,i==0?.65f:.1f));
            GUI.EndGroup();
        }
    }

    void GlassCard(Rect r,int seed)
    {
        // Mist texture built once on first use: Perlin noise alpha shaped by a sine band that
        // peaks at mid-height. Apply(false,true) marks it non-readable, and OnDestroy releases it.
        if(teamMist==null)
        {
            teamMist=new Texture2D(512,96,TextureFormat.RGBA32,false){name="Bruma de paneles de equipo",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Repeat};
            var pixels=new Color[512*96];
            for(int y=0;y<96;y++)for(int x=0;x<512;x++)
            {
                float v=y/95f,n=Mathf.PerlinNoise(x*.018f,y*.035f)*.65f+Mathf.PerlinNoise(x*.039f+11,y*.06f)*.35f,band=Mathf.Sin(v*Mathf.PI);
                pixels[y*512+x]=new Color(1,1,1,band*(.1f+.34f*n));
            }
            teamMist.SetPixels(pixels); teamMist.Apply(false,true);
        }
        MechMenuAppearance.Frame(r); Color was=GUI.color; GUI.color=new Color(.7f,.25f,1,.85f);
        // Scrolling the texture coordinates, with Repeat wrap, makes the mist drift. The seed
        // offsets each card's start.
        float drift=Age*0.05f+seed*0.137f;
        // Two 8 px strips, one along the top edge and one along the bottom.
        foreach(float y in new[]{r.y+1,r.yMax-9})
            GUI.DrawTextureWithTexCoords(new Rect(r.x+12,y,r.width-24,8),teamMist,new Rect(drift,0,1,1));
        GUI.color=was;
    }
    void OnDestroy(){if(teamMist!=null)Destroy(teamMist);}

    void Team(Rect r,int team,Color c,string title)
    {
        MechMenuAppearance.Frame(r); Fill(new Rect(r.x+1,r.y+1,r.width-2,52), new Color(c.r,c.g,c.b,.12f));
        Text(new Rect(r.x+20,r.y+10,r.width-40,34), title, 22, c);
        List<PilotState> pilots=mode.Pilots.FindAll(p=>p.Team==team);
        // Card height is capped at 104 px and shrinks to fit the team. Height 604 gives (604-74)/5
        // = 106, so 104. Max(1, …) guards an empty team. delay is the time into the teams phase,
        // so card i appears after i*0.12 s.
        float cardH=Mathf.Min(104,(r.height-74)/Mathf.Max(1,pilots.Count)), delay=Age-BrandSeconds-MapSeconds;
        for(int i=0;i<pilots.Count;i++) if(delay>=i*.12f)
        {
            // The seed i+team*5 gives each card its own mist offset.
            float y=r.y+69+i*cardH; GlassCard(new Rect(r.x+16,y,r.width-32,cardH-7),i+team*5);
            var avatar=PilotAvatarCatalog.Selected(pilots[i].Profile.PilotAvatarId); float size=cardH-11;
            Rect a=new Rect(r.x+22,y+2,size,size); Fill(a, new Color(c.r,c.g,c.b,.3f));
            if(avatar?.Image!=null) PilotAvatarPicker.DrawPortrait(new Rect(a.x+1,a.y+1,size-2,size-2),avatar.Image);
            float textX=a.xMax+18, textW=r.xMax-70-textX;
            string label=pilots[i].Name; int textSize=22;
            // Steps the font down from 22 while the name is wider than textW. At 11 it stops and
            // draws the name even if it still overflows.
            while(textSize>11&&Style(textSize).CalcSize(new GUIContent(label)).x>textW){textSize--;}
            Text(new Rect(textX,y+1,textW,cardH-9), label, textSize, Color.white, TextAnchor.MiddleLeft);
            if(pilots[i].IsHuman) Text(new Rect(r.xMax-60,y+4,40,cardH-15),"TÚ",11,c);
        }
    }
}
/// <summary>Música propia de presentación.</summary>
public sealed class BattleEntryMusic : MonoBehaviour
{
    AudioClip clip;
    /// <summary>
    /// Two sources alternate so that each new pass of the clip can overlap the previous one.
    /// </summary>
    readonly AudioSource[] sources = new AudioSource[2];
    bool requested;
    int front;
    /// <summary>
    /// A start far in the past makes cross clamp to 1, so the front source plays at full level
    /// until the first switch.
    /// </summary>
    double switched = -100;
    double nextLoop;
    public float Fade { get; private set; }
    public bool Requested => requested;
    public AudioClip Clip => clip;

    public void Initialize()
    {
        clip = Resources.Load<AudioClip>("Audio/BattleEntryMusic");
        // Preloads the sample data before the first Play.
        if (clip != null) clip.LoadAudioData();
        for (int i = 0; i < 2; i++)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false; source.spatialBlend = 0; source.priority = 10; source.volume = 0; source.clip = clip;
            sources[i] = source;
        }
    }

    public void Begin()
    {
        // Sources are created lazily. Begin only initializes when none exist yet.
        if (sources[0] == null) Initialize();
        foreach (var source in sources) source.Stop();
        requested = true; Fade = 0; front = 0; switched = -100;
        if (clip == null) return;
        sources[0].Play();
        // The next pass starts 2 s before the clip ends, with a 1 s minimum. A 60 s clip restarts
        // after 58 s.
        nextLoop = AudioSettings.dspTime + Mathf.Max(1, clip.length - 2);
    }

    public void Tick(BeaconMode mode, bool speaking)
    {
        bool allow = requested && mode != null && !mode.WorkshopOpen && !mode.IsBattleActive && !mode.Finished;
        // Once disallowed, requested stays false until Begin is called again, even if the mode
        // returns to a pre-battle state.
        if (!allow) requested = false;
        // Fade moves 2 units per second, so reaching full or silent takes 0.5 s.
        Fade = Mathf.MoveTowards(Fade, allow ? 1 : 0, Time.unscaledDeltaTime * 2);
        double now = AudioSettings.dspTime;
        if (allow && clip != null && now >= nextLoop)
        {
            // Flips the front index, restarts that source from the beginning and schedules the
            // next switch.
            front = 1 - front; sources[front].Stop(); sources[front].Play(); switched = now; nextLoop = now + Mathf.Max(1, clip.length - 2);
        }
        // cross rises from 0 to 1 over the 2 s after a switch, matching the 2 s overlap. Speaking
        // ducks the level to 42%, e.g. master 1 and music 1 give 0.85 normally and about 0.36
        // while speaking.
        float cross = Mathf.Clamp01((float)(now - switched) / 2), level = CombatAudio.Master * CombatAudio.Music * .85f * Fade * (speaking ? .42f : 1);
        sources[front].volume = level * cross; sources[1 - front].volume = level * (1 - cross);
        // Sources are stopped only after the fade-out reaches zero, so the music ends smoothly.
        if (!allow && Fade == 0) foreach(var source in sources) if(source.isPlaying) source.Stop();
    }
}
