/*
 * Picks a graphics quality tier from the device's memory and shader level, restores or seeds the
 * player's saved choice before the first scene loads, and pushes the chosen tier, frame cap and
 * VSync into Unity's quality settings. Initialize computes Recommended, merges the PlayerPrefs
 * values stored under the Key prefix, and hands the result to Apply, the only method here that
 * writes Current. DrawPage is an immediate-mode menu that calls Apply on each click, and Save
 * persists whatever Current holds at that moment.
 */
using UnityEngine;
public static class GameGraphics
{
    /// <summary>
    /// Automatic makes Initialize replace the stored tier with Recommended on every launch.
    /// </summary>
    public struct Settings { public GraphicsTier Tier; public int Fps; public bool VSync; public bool Automatic; }
    public const string Key="Lanratix.Graphics.";
    public static Settings Current{get;private set;}
    public static GraphicsTier Recommended{get;private set;}
    public static string DeviceSummary{get;private set;}
    /// <summary>
    /// Memory values are in megabytes, as SystemInfo reports them, and the first rule that matches
    /// wins. Example: a desktop with a dedicated GPU, ram 16384, vram 8192 and shader 50 fails
    /// Ultra on vram and passes High. A mobile device with ram 8000 and shader 45 stops at the
    /// mobile rule and gets Medium. Mobile and integrated GPUs never reach High or Ultra.
    /// </summary>
    public static GraphicsTier Recommend(int ram,int vram,int shader,bool mobile,bool integrated)
    {
        if(ram <= 0 || shader < 35 || ram < 6000) return GraphicsTier.Low;
        if(mobile) return ram >= 8000 && shader >= 45 ? GraphicsTier.Medium : GraphicsTier.Low;
        if(integrated) return ram >= 12000 && shader >= 45 ? GraphicsTier.Medium : GraphicsTier.Low;
        if(vram >= 10000 && ram >= 24000 && shader >= 45) return GraphicsTier.Ultra;
        if(vram >= 6000 && ram >= 16000 && shader >= 45) return GraphicsTier.High;
        if(vram < 2000 || ram < 8000 || shader < 45) return GraphicsTier.Low;
        return GraphicsTier.Medium;
    }
    public static string Label(GraphicsTier t)=>t==GraphicsTier.High?"Alto":t==GraphicsTier.Medium?"Medio":t==GraphicsTier.Low?"Bajo":"Ultra";
    /// <summary>
    /// Only the low tier on mobile drops to 30 fps; VSync defaults to on for desktop and off for
    /// mobile.
    /// </summary>
    public static Settings ForTier(GraphicsTier tier,bool automatic=false)=>new Settings{Tier=tier,
        Fps=Application.isMobilePlatform && tier==GraphicsTier.Low ? 30 : 60,
        VSync=!Application.isMobilePlatform,Automatic=automatic};

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] static void Start()=>Initialize();
    public static void Initialize()
    {
        string device=SystemInfo.graphicsDeviceName ?? "GPU desconocida";
        string lower=device.ToLowerInvariant();
        // A substring match on the lowercased device name marks these GPUs as integrated, which
        // caps Recommend at Medium.
        bool integrated=lower.Contains("intel") || lower.Contains("iris") || lower.Contains("uhd")
                        || lower.Contains("radeon graphics") || lower.Contains("apple");
        Recommended=Recommend(SystemInfo.systemMemorySize,SystemInfo.graphicsMemorySize,
                              SystemInfo.graphicsShaderLevel,Application.isMobilePlatform,integrated);
        // 16384 MB becomes "RAM 16 GB" after dividing by 1024 and rounding.
        DeviceSummary=device+" · RAM "+Mathf.RoundToInt(SystemInfo.systemMemorySize/1024f)+" GB";
        // A missing Tier key marks a first launch, and then the recommended defaults from ForTier
        // stand as they are.
        bool first=!PlayerPrefs.HasKey(Key+"Tier");
        Settings s=ForTier(Recommended,true);
        if(!first)
        {
            // Stored values are range-checked before use; an fps value other than 30, 60 or 120
            // falls back to 60.
            s.Tier=(GraphicsTier)Mathf.Clamp(PlayerPrefs.GetInt(Key+"Tier"),0,3);
            int savedFps=PlayerPrefs.GetInt(Key+"Fps",60);
            s.Fps=savedFps==30||savedFps==60||savedFps==120?savedFps:60;
            s.VSync=PlayerPrefs.GetInt(Key+"VSync",1)==1;
            s.Automatic=PlayerPrefs.GetInt(Key+"Automatic",0)==1;
        }
        if(s.Automatic) s.Tier=Recommended;
        Apply(s);
        // Writes the first-run defaults outside the editor, so the next launch takes the saved
        // branch.
        if(first && !Application.isEditor) Save();
    }
    public static void Apply(Settings s)
    {
        // Apply validates again because DrawPage and other callers can pass any Settings; any fps
        // other than 30 or 120 becomes 60.
        s.Tier=(GraphicsTier)Mathf.Clamp((int)s.Tier,0,3);
        s.Fps=s.Fps==30||s.Fps==120?s.Fps:60;
        Current=s;
        int tier=(int)s.Tier;
        // Tier index 0 gets the lightest settings and 3 the heaviest. For example, tier 2 gets all
        // shadows at medium resolution out to 90 units with 2 cascades, 4x MSAA and 3 pixel
        // lights.
        QualitySettings.shadows=tier==0?ShadowQuality.Disable:tier==1?ShadowQuality.HardOnly:ShadowQuality.All;
        QualitySettings.shadowResolution=tier<=1?ShadowResolution.Low:tier==2?ShadowResolution.Medium:ShadowResolution.High;
        QualitySettings.shadowDistance=tier==0?0:tier==1?45:tier==2?90:150;
        QualitySettings.shadowCascades=tier<=1?1:2;
        QualitySettings.antiAliasing=tier==0?0:tier==1?2:4;
        // A mipmap limit of 1 skips the top mip level, so textures load at half resolution on tier
        // 0.
        QualitySettings.globalTextureMipmapLimit=tier==0?1:0;
        QualitySettings.anisotropicFiltering=tier<=1?AnisotropicFiltering.Disable:AnisotropicFiltering.Enable;
        QualitySettings.pixelLightCount=tier==0?1:tier==1?2:tier==2?3:4;
        QualitySettings.lodBias=tier==0?.6f:tier==1?1:tier==2?1.5f:2;
        QualitySettings.softParticles=tier>=2;
        QualitySettings.realtimeReflectionProbes=tier>=2;
        // When vSyncCount is 1, Unity ignores targetFrameRate, so the fps cap only takes effect
        // with VSync off; mobile always gets 0.
        QualitySettings.vSyncCount=s.VSync&&!Application.isMobilePlatform?1:0;
        Application.targetFrameRate=s.Fps;
    }
    /// <summary>
    /// Writes Current rather than a parameter, so it must be called after Apply to store a change.
    /// </summary>
    public static void Save()
    {
        var s=Current;
        PlayerPrefs.SetInt(Key+"Tier",(int)s.Tier);
        PlayerPrefs.SetInt(Key+"Fps",s.Fps);
        PlayerPrefs.SetInt(Key+"VSync",s.VSync?1:0);
        PlayerPrefs.SetInt(Key+"Automatic",s.Automatic?1:0);
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Must run inside OnGUI. The local copy s is replaced after each click, so controls drawn
    /// later in the same pass see the new value. Changes are applied here but not saved.
    /// </summary>
    public static void DrawPage()
    {
        CombatHUD.Text(new Rect(24,88,530,32),"CALIDAD GRÁFICA",21,MechMenuStyle.TextBlue,TextAnchor.MiddleCenter);
        GUIStyle body=new GUIStyle(GUI.skin.label){fontSize=14,wordWrap=true}; body.normal.textColor=MechMenuStyle.TextBlue;
        GUI.Label(new Rect(24,130,530,50),DeviceSummary,body);
        GUI.Label(new Rect(24,185,530,35),"Recomendado: "+Label(Recommended)+" · estimación según tu equipo",body);
        var s=Current;
        for(int i=0;i<4;i++)
        {
            GraphicsTier t=(GraphicsTier)i;
            // Choosing a tier resets fps and VSync to that tier's ForTier defaults and turns
            // Automatic off.
            if(MechMenuStyle.Button(new Rect(24+i*136,230,124,48),Label(t)+(s.Tier==t?" ✓":"")))
            { s=ForTier(t,false); Apply(s); }
        }
        GUI.Label(new Rect(24,300,530,35),"Límite de fotogramas por segundo",body);
        int[]rates={30,60,120};
        // Changing the frame cap keeps the tier but clears Automatic, so the next launch keeps the
        // saved tier.
        for(int i=0;i<3;i++)
            if(MechMenuStyle.Button(new Rect(24+i*180,340,168,42),rates[i]+" FPS"+(s.Fps==rates[i]?" ✓":"")))
            { s.Fps=rates[i]; s.Automatic=false; Apply(s); }
        if(!Application.isMobilePlatform)
        {
            bool vsync=GUI.Toggle(new Rect(24,408,530,30),s.VSync," Sincronización vertical (VSync)");
            if(vsync!=s.VSync){ s.VSync=vsync; s.Automatic=false; Apply(s); }
        }
        GUI.Label(new Rect(24,445,530,62),s.VSync&&!Application.isMobilePlatform?
            "Con VSync, la pantalla puede determinar los FPS. Desactívalo para usar el límite elegido.":
            "Bajo prioriza rendimiento. Alto y Ultra aumentan sombras, luces y detalle.",body);
        // Restores the recommended defaults with Automatic on, so later launches follow the
        // hardware again.
        if(MechMenuStyle.Button(new Rect(24,515,532,42),"Usar calidad recomendada")) Apply(ForTier(Recommended,true));
    }
}
