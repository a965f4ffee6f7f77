/*
 * Holds three static helpers. The first is an immediate-mode GUI kit that draws its own buttons,
 * cards, sliders and toggles from textures it generates pixel by pixel and caches on first use.
 * The second is a self-removing muzzle light for each shotgun barrel. The third is the shotgun's
 * damage, price and upgrade tables, stored as parallel arrays. The GUI methods call GUI functions
 * and read Event.current, so they belong inside OnGUI.
 */
using UnityEngine;

public static class SettingsVisualStyle {
    static readonly Texture2D[] buttons = new Texture2D[3];
    static readonly Texture2D[] cards = new Texture2D[2];
    static Texture2D frame, metalThumb; static Font font;
    public static void Fill(Rect r,Color c){GUI.DrawTexture(r,Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,c,0,0);}
    /// <summary>
    /// Starts at the requested size and drops one point at a time until the unwrapped text fits
    /// both the width and the height, stopping at size 1. It uses the font that Text caches.
    /// </summary>
    public static void FittedButtonText(Rect area,string text,int size){if(string.IsNullOrEmpty(text))return;var s=new GUIStyle(GUI.skin.label){font=font,fontSize=size,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,wordWrap=false,clipping=TextClipping.Clip};s.normal.textColor=Color.white;var content=new GUIContent(text);while(s.fontSize>1){var measured=s.CalcSize(content);if(measured.x<=area.width&&measured.y<=area.height)break;s.fontSize--;}GUI.Label(area,content,s);}
    public static void Text(Rect r,string text,int size=24,bool bold=false,TextAnchor align=TextAnchor.MiddleLeft,Color? color=null){
        if(font==null)font=Resources.Load<Font>("UI/MenuFont");
        var s=new GUIStyle(GUI.skin.label){font=font,fontSize=size,fontStyle=bold?FontStyle.Bold:FontStyle.Normal,alignment=align,wordWrap=true};
        s.normal.textColor=color??Color.white;GUI.Label(r,text,s);
    }
    public static void Frame(Rect r){
        if(frame==null)frame=Resources.Load<Texture2D>("UI/ApprovedPopupFrame");
        if(frame==null)return;
        // Draws the frame as nine slices. The source is cut at 22% and 78% of its width and 23%
        // and 77% of its height, while the destination corners stay 190 by 88 pixels, so a rect
        // 1000 wide gets columns of 190, 620 and 190. V is flipped because texture coordinates
        // start at the bottom.
        float[] u={0,frame.width*.22f,frame.width*.78f,frame.width},v={0,frame.height*.23f,frame.height*.77f,frame.height};
        float[] x={r.x,r.x+190,r.xMax-190,r.xMax},y={r.y,r.y+88,r.yMax-88,r.yMax};
        for(int row=0;row<3;row++)for(int col=0;col<3;col++)
            GUI.DrawTextureWithTexCoords(new Rect(x[col],y[row],x[col+1]-x[col],y[row+1]-y[row]),frame,new Rect(u[col]/frame.width,1-v[row+1]/frame.height,(u[col+1]-u[col])/frame.width,(v[row+1]-v[row])/frame.height));
    }
    static Texture2D MakeButton(int tone){
        var t=new Texture2D(440,108,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};var p=new Color[440*108];
        // dy counts rows down from the top. oct insets the sides more the further a row is from
        // the centre line at 53.5, giving angled ends: the top edge starts at x 35, the middle at
        // x 8. d is the distance inside that outline. Negative d gets a fading purple glow,
        // followed inward by a rim band, a dark band, a bevel lit on its top half, and then a
        // gradient whose colours depend on tone.
        for(int y=0;y<108;y++)for(int x=0;x<440;x++){float dy=107-y,oct=27*Mathf.Abs((dy-53.5f)/45.5f),d=Mathf.Min(Mathf.Min(x-8-oct,431-x-oct),Mathf.Min(dy-8,99-dy));
            Color c;
            if(d<0)c=new Color(.65f,.08f,1,Mathf.Exp(d*.45f)*(tone==1?.4f:.12f));
            else if(d<2)c=tone==0?new Color(.65f,.65f,.69f):new Color(.90f,.50f,1);
            else if(d<5)c=tone==0?new Color(.18f,.18f,.20f):new Color(.40f,.03f,.60f);
            else if(d<8)c=dy<54?new Color(.7f,.67f,.75f):new Color(.035f,.02f,.045f);
            else{float gy=Mathf.Clamp01((dy-16)/76);c=tone==2?Color.Lerp(new Color(.16f,.39f,.59f),new Color(.025f,.07f,.14f),gy):tone==1?Color.Lerp(new Color(.61f,.035f,.85f),new Color(.16f,.004f,.29f),gy):Color.Lerp(new Color(.15f,.15f,.17f),new Color(.025f,.025f,.03f),gy);}
            p[y*440+x]=c;}
        // Passing true as the second argument drops the CPU copy of the pixels, so the texture
        // cannot be read back afterwards.
        t.SetPixels(p);t.Apply(false,true);return t;
    }
    public static bool Button(Rect r,string label,int tone=0,int size=26){
        // Tone indexes a three-slot cache, so only 0, 1 and 2 are valid.
        if(buttons[tone]==null)buttons[tone]=MakeButton(tone);
        var c=GUI.color;GUI.color=r.Contains(Event.current.mousePosition)?new Color(1.12f,1.12f,1.12f):Color.white;
        GUI.DrawTexture(r,buttons[tone]);GUI.color=c;
        Text(r,label,size,true,TextAnchor.MiddleCenter);
        // The invisible click area is inset 15 pixels at the sides and 5 at the top and bottom, so
        // clicks on the outer glow do not count.
        return GUI.Button(new Rect(r.x+15,r.y+5,r.width-30,r.height-10),GUIContent.none,GUIStyle.none);
    }
    static Texture2D MakeCard(bool selected){
        var t=new Texture2D(256,192,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear};var p=new Color[256*192];
        // d is the distance from a border inset 3 pixels and from diagonal cuts at each corner.
        // This gives the card clipped corners and makes it transparent outside them.
        for(int y=0;y<192;y++)for(int x=0;x<256;x++){float d=Mathf.Min(Mathf.Min(x-3,252-x),Mathf.Min(y-3,188-y));d=Mathf.Min(d,Mathf.Min(x+y-21,255-x+y-21));d=Mathf.Min(d,Mathf.Min(x+192-1-y-21,255-x+192-1-y-21));
            p[y*256+x]=d<0?new Color(0,0,0,0):d<2?(selected?new Color(.8f,.26f,1):new Color(.65f,.64f,.69f)):d<5?new Color(.1f,.09f,.12f):Color.Lerp(new Color(.025f,.025f,.03f),new Color(.12f,.115f,.13f),y/192f);}
        t.SetPixels(p);t.Apply(false,true);return t;
    }
    public static void Card(Rect r,bool selected){int i=selected?1:0;if(cards[i]==null)cards[i]=MakeCard(selected);GUI.DrawTexture(r,cards[i]);}
    public static void Sight(Vector2 centre,int style){ModernSight.Draw(centre,style,Color.white,2.5f);}
    static Texture2D Thumb(){
        var t=new Texture2D(32,36,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear};var p=new Color[32*36];
        for(int y=0;y<36;y++)for(int x=0;x<32;x++){
            int edge=Mathf.Min(Mathf.Min(x,31-x),Mathf.Min(y,35-y));
            // Pixels within 5 of a corner diagonal are transparent. Texture rows start at the
            // bottom, so y>18 lights the upper half of the bezel.
            int corner=Mathf.Min(Mathf.Min(x+y,31-x+y),Mathf.Min(x+36-1-y,31-x+36-1-y));
            p[y*32+x]=corner<5?Color.clear:edge<2?new Color(.18f,.18f,.21f):edge<5?(y>18?new Color(.93f,.93f,.97f):new Color(.35f,.36f,.4f)):Color.Lerp(new Color(.45f,.46f,.51f),new Color(.73f,.74f,.79f),y/36f);
        }
        t.SetPixels(p);t.Apply(false,true);return t;
    }
    public static float Slider(string title,float value,float y,float min=0,float max=1){
        Text(new Rect(80,y,700,36),title,28,true);
        // The label shows value*100 whatever min and max are, so 0.75 shows 75%.
        Text(new Rect(810,y,150,36),Mathf.RoundToInt(value*100)+"%",28,true,TextAnchor.MiddleRight);
        float t=Mathf.InverseLerp(min,max,value);var r=new Rect(85,y+49,870,14);
        Fill(new Rect(r.x-2,r.y-2,r.width+4,18),new Color(.025f,.025f,.03f));
        Fill(r,new Color(.075f,.075f,.09f));Fill(new Rect(r.x,r.y,r.width*t,r.height),new Color(.58f,.025f,.87f));
        Fill(new Rect(r.x,r.y,r.width*t,3),new Color(.87f,.48f,1));
        if(metalThumb==null)metalThumb=Thumb();
        // The drawn thumb follows t across the 846 pixels the 24-wide grip can travel. Input comes
        // from the HorizontalSlider below, whose styles draw nothing.
        GUI.DrawTexture(new Rect(r.x+t*(r.width-24)-3,r.y-11,32,36),metalThumb);
        var track=new GUIStyle();var thumb=new GUIStyle{fixedWidth=24,fixedHeight=28};
        return GUI.HorizontalSlider(new Rect(r.x,r.y-7,r.width,28),value,min,max,track,thumb);
    }
    public static bool Toggle(Rect r,bool value,string label){
        Fill(new Rect(r.x,r.y+7,25,25),new Color(.65f,.64f,.71f));Fill(new Rect(r.x+2,r.y+9,21,21),value?new Color(.48f,.025f,.68f):new Color(.03f,.03f,.04f));
        if(value)Text(new Rect(r.x,r.y+3,26,30),"✓",23,true,TextAnchor.MiddleCenter);
        Text(new Rect(r.x+38,r.y,r.width-38,r.height),label,24);
        // The whole rect is an invisible button, and a click flips the value that is returned.
        if(GUI.Button(r,GUIContent.none,GUIStyle.none))value=!value;return value;
    }
}
public sealed class ShotgunBarrelFlash:MonoBehaviour{
    Light flash;PracticeTarget owner;int deployment;float at;
    /// <summary>
    /// The light hangs under the muzzle and turns on at once only when delay is zero or less;
    /// otherwise Update turns it on later. The object lives for delay plus 0.06 seconds.
    /// </summary>
    public static void Emit(Transform muzzle,PracticeTarget pilot,float delay){
        var g=new GameObject("Fogonazo Shotgun · cañón");g.transform.SetParent(muzzle,false);
        var self=g.AddComponent<ShotgunBarrelFlash>();self.owner=pilot;self.deployment=pilot.DeploymentId;self.at=Time.time+delay;
        self.flash=g.AddComponent<Light>();self.flash.color=new Color(1,.68f,.2f);self.flash.range=3;self.flash.intensity=1.8f;
        self.flash.enabled=delay<=0;Destroy(g,delay+.06f);
    }
    /// <summary>
    /// The flash is removed early if its pilot is gone, dead, or redeployed with a different
    /// DeploymentId.
    /// </summary>
    void Update(){if(owner==null||!owner.IsAlive||owner.DeploymentId!=deployment){Destroy(gameObject);return;}flash.enabled=Time.time>=at;}
}
public static class ShotgunCatalog {
    /// <summary>
    /// Prices shares the index of Energies, while Damage and UpgradeCopper are indexed by star
    /// level minus one.
    /// </summary>
    public static readonly int[] Energies = { 4, 6, 8, 10, 12, 16 };
    static readonly int[] Damage = { 2400, 4200, 6500, 9000, 12000, 16000 };
    static readonly int[] Prices = { 500, 1000, 2000, 3500, 5500, 9000 };
    static readonly int[] UpgradeCopper = { 0, 300, 900, 2400, 6000, 15000 };
    public const float ReloadSeconds = 2.5f;
    public static bool HasEnergy(int energy) => System.Array.IndexOf(Energies, energy) >= 0;
    public static int Price(int energy) { int i = System.Array.IndexOf(Energies, energy); return i < 0 ? int.MaxValue : Prices[i]; }
    /// <summary>
    /// Maps energy 4 to 0.7 and energy 16 to 1.1, clamped outside that range, so energy 10 gives
    /// 0.9.
    /// </summary>
    public static float Scale(int energy) => Mathf.Lerp(.7f, 1.1f, Mathf.InverseLerp(4, 16, energy));
    public static WeaponRankSpec Spec(int energy, int stars) {
        // Stars are clamped to 1..6, and the magazine is the star's damage scaled by energy/4. For
        // example, energy 8 at 3 stars gives 6500*2 = 13000, or 6500 per shell. An unlisted energy
        // still builds a spec, with Confirmed set to false.
        stars = Mathf.Clamp(stars, 1, 6); int magazine = Mathf.RoundToInt(Damage[stars - 1] * (energy / 4f));
        return new WeaponRankSpec { Family = "Shotgun", Type = "Perdigones", Rarity = "Común", Energy = energy, Stars = stars, Level = 1, Confirmed = HasEnergy(energy), MagazineSize = 2, MagazineDamage = magazine, DamagePerMissile = magazine / 2, ReloadSeconds = ReloadSeconds, OptimalRange = 15f, MaximumRange = 33f, EquipmentLimit = 2, CadenceRPM = 30, ProjectileSpeed = 0, BlastRadius = 0, DoubleDamageProbability = 0, Source = "Tarsino · escopeta normal, valores iniciales de prueba" };
    }
    /// <summary>
    /// next is the star level being bought, from 2 to 6, so the first UpgradeCopper entry is never
    /// read here.
    /// </summary>
    public static int UpgradePrice(int next) => next < 2 || next > 6 ? int.MaxValue : UpgradeCopper[next - 1];
    public static string UpgradeLabel(int next) => UpgradePrice(next) + " Ferrones" + EquipmentEconomy.ForgeLabel(EquipmentEconomy.UpgradeForge(next, 0, 6));
    public static bool CanUpgrade(HangarProfile p, int next) => next >= 2 && next <= 6 && p.Balance("copper") >= UpgradePrice(next) && p.Balance("forge") >= EquipmentEconomy.UpgradeForge(next, 0, 6);
    /// <summary>
    /// Nothing is spent unless CanUpgrade passes first, and copper is then spent before forge.
    /// </summary>
    public static bool SpendUpgrade(HangarProfile p, int next) => CanUpgrade(p, next) && p.TrySpend("copper", UpgradePrice(next)) && p.TrySpend("forge", EquipmentEconomy.UpgradeForge(next, 0, 6));
}
