/*
 * Draws the widescreen hangar home screen with Unity's immediate-mode GUI and turns clicks on it
 * into menu and battle actions. Draw is the per-event entry point: it crops the backdrop, adds
 * generated beam and shadow textures, places the owned mechs, then overlays atlas art scaled from
 * a 1920x1080 reference, with Calculate supplying the panel rectangles. Navigation buttons
 * configure the ReferenceEquipmentMenu and HangarWorkshop on the mode's GameObject, adding
 * components when absent. Textures, the favourites orbit view and the foot-contact cache live in
 * static fields, are built on first use and reused by every later call.
 */
using UnityEngine; using System;
using System.Collections.Generic;

public static class HangarResponsivePresentation {
 public struct Layout { public Rect Header, Navigation, Slots, Fight, Exit; }
 static Texture2D backdrop, atlas, hoverAtlas; public static bool Ready { get { return backdrop != null && atlas != null; } }
 /// <summary>
 /// Uses the smaller of the two axis ratios so the whole 1920x1080 design fits the screen; at
 /// 1280x720 s is about 0.667, so the slot bar is 636.7 wide and centred at x about 321.7. Exit
 /// shares the 1.27058827 vertical factor used by the hover hit areas.
 /// </summary>
 public static Layout Calculate(float width,float height){float s=Mathf.Min(width/1920f,height/1080f);Rect nav=new Rect(0,140*s,250*s,410*s);const float verticalScale=1.27058827f;return new Layout(){Header=new Rect(0,0,640*s,90*s),Navigation=nav,Slots=new Rect((width-955*s)*.5f,height-155*s,955*s,135*s),Fight=new Rect(width-440*s,height-190*s,440*s,190*s),Exit=new Rect(nav.x+9*verticalScale*s,552*s,166*verticalScale*s,49*verticalScale*s)};}
 /// <summary>
 /// Phone rows stack 96 reference units apart from 150, so row 3 sits at y 438*s.
 /// </summary>
 static Rect PhoneMenuRect(int row,float s){ return new Rect(16f*s,(150+row*96)*s,310f*s,84f*s); }
 /// <summary>
 /// On desktop the art is drawn by Draw, so only an invisible hit area is made here; on phone the
 /// row's atlas strip is redrawn into the stacked phone rectangle, with row 5 taking the exit
 /// strip.
 /// </summary>
 static bool MenuButton(Rect desktop,int row,string label,float s){ if(!GoogleAccountMenu.PhoneLayout) return GUI.Button(desktop,GUIContent.none,GUIStyle.none); Rect r=PhoneMenuRect(row,s); Rect source=row==5?new Rect(0,454,250,96):new Rect(0f,140f+row*76f,250,82); DrawRegion(r,source); bool pressed=GUI.Button(r,GUIContent.none,GUIStyle.none); return pressed; }
 /// <summary>
 /// Source rectangles are in atlas pixels measured from the top, while texture coordinates start at
 /// the bottom, so the v origin is 1 minus yMax over the atlas height.
 /// </summary>
 static void DrawRegion(Rect target,Rect source){GUI.DrawTextureWithTexCoords(target,atlas,new Rect(source.x/atlas.width,1-source.yMax/atlas.height,source.width/atlas.width,source.height/atlas.height),true);}
 /// <summary>
 /// Picks the mech to fight with in priority order: the workshop's selected mech, then the hangar
 /// places in their listed order, then the lowest equipped index; each must be equipped and combat
 /// ready, and -1 means none qualifies.
 /// </summary>
 public static int BattleSlot(BeaconMode mode){ if(mode==null||mode.Hangar==null)return -1; HangarProfile h=mode.Hangar; HangarWorkshop w=mode.GetComponent<HangarWorkshop>(); int selected=w==null?-1:w.SelectedMech; if(selected>=0&&selected<h.Equipped.Length&&h.Equipped[selected]&&h.CombatReady(selected))return selected; foreach(int slot in h.HangarPlaces) if(slot>=0&&slot<h.Equipped.Length&&h.Equipped[slot]&&h.CombatReady(slot))return slot; for(int slot=0;slot<h.Equipped.Length;slot++) if(h.Equipped[slot]&&h.CombatReady(slot))return slot; return -1; }
 /// <summary>
 /// The chosen slot only gates the call; map selection is shown with the mode alone.
 /// </summary>
 public static bool BeginFight(BeaconMode mode){ if(mode==null||!mode.WorkshopOpen||CortanaLocalChat.BlocksInput)return false; int slot=BattleSlot(mode); if(slot<0)return false; TemporaryMapSelection.Show(mode); return true; }
 static void DrawNavigationHover(Layout layout,float width,float height){
  if(!GUI.enabled||AudioSettingsMenu.Open||RocketArmoryMenu.Open||CortanaLocalChat.BlocksInput)return;
  // Index 0 gives desktopY 126 and scaledY about 160.09, so its hit area starts 20.09*s below the
  // navigation top and is about 62.26*s tall.
  float s=Mathf.Min(width/1920f,height/1080f);const float v=1.27058827f;
  for(int index=0;index<3;index++){
   float desktopY=126+index*60,scaledY=desktopY*v;
   Rect hit=new Rect(layout.Navigation.x+9*v*s,layout.Navigation.y+(scaledY-140)*s,166*v*s,49*v*s);
   if(hit.Contains(Event.current.mousePosition)){
    // The hover atlas loads only once the pointer is over an entry, and a failed load draws
    // nothing.
    if(hoverAtlas==null)hoverAtlas=Resources.Load<Texture2D>("UI/HangarWideHover");
    if(hoverAtlas==null)return;
    // The hover source carries the same 13 pixel headroom above and below the activation bounds.
    Rect source=new Rect(0,scaledY-13,250,49*v+26);
    Rect target=new Rect(layout.Navigation.x,layout.Navigation.y+(source.y-140)*s,source.width*s,source.height*s);
    GUI.DrawTextureWithTexCoords(target,hoverAtlas,new Rect(source.x/hoverAtlas.width,1-source.yMax/hoverAtlas.height,source.width/hoverAtlas.width,source.height/hoverAtlas.height),true);
    // Returning after the first hit keeps at most one hover highlight per call.
    return;
   }
  }
 }
 public static void Draw(BeaconMode mode,float width,float height){
  if(width <= 0f || height <= 0f) return;
  // Open overlay menus disable every control drawn below; the prior state is restored at the end.
  bool priorEnabled=GUI.enabled; if(LanratixWalletMenu.IsOpen||HangarProfileMenu.IsOpen||TemporaryMapSelection.IsOpen||GoogleAccountMenu.PanelOpen) GUI.enabled=false;
  if(backdrop==null)backdrop=Resources.Load<Texture2D>("UI/HangarWideBackground"); if(atlas==null)atlas=Resources.Load<Texture2D>("UI/HangarWideUI"); Color prior=GUI.color; GUI.color=Color.white;
  // Fills the screen by cropping the backdrop: a 2:1 screen on a 16:9 image keeps the bottom 88.9%
  // of the height, while a 4:3 screen keeps the middle 75% of the width starting at u 0.125.
  if(backdrop!=null){float screen=width/height,image=(float)backdrop.width/backdrop.height;Rect uv=screen>=image?new Rect(0,0,1,image/screen):new Rect((1-screen/image)*.5f,0,screen/image,1);GUI.DrawTextureWithTexCoords(new Rect(0,0,width,height),HomeHangarPlacement.Background(backdrop,mode.Hangar),uv,false);}
  // Draw order sets layering: backdrop, beams and mechs come first, so the atlas panels and
  // buttons always cover them.
  DrawPlatformLights(width,height);
  DrawPhysicalPlaces(mode,width,height);
  if(atlas!=null){Layout l=Calculate(width,height);DrawRegion(l.Header,new Rect(0,0,640,90));
  // The desktop navigation panel is drawn as two atlas pieces, the upper 246-unit block and the
  // exit block at 540*s; on phone each button draws its own strip instead.
  if(!GoogleAccountMenu.PhoneLayout){ DrawRegion(new Rect(l.Navigation.x,l.Navigation.y,l.Navigation.width,246*Mathf.Min(width/1920f,height/1080f)),new Rect(0,140,250,246)); }
  if(!GoogleAccountMenu.PhoneLayout){ DrawRegion(new Rect(l.Navigation.x,540*Mathf.Min(width/1920f,height/1080f),l.Navigation.width,96*Mathf.Min(width/1920f,height/1080f)),new Rect(0,454,250,96)); }
  if(!GoogleAccountMenu.PhoneLayout){ DrawNavigationHover(l,width,height); }
  DrawRegion(l.Slots,new Rect(470,925,955,135));DrawRegion(l.Fight,new Rect(1480,890,440,190));
  if(MenuButton(l.Exit,5,"Salir",Mathf.Min(width/1920f,height/1080f))) mode.ExitGame();
  float s=Mathf.Min(width/1920f,height/1080f);DrawFavoriteSlots(mode,l,s);
  HangarProfileMenu.Header(mode,s,height);LanratixWalletMenu.Header(mode,width,s);
  // Opens the equipment board on section 1 outside store mode, with the mech clamped to 0..12, and
  // switches the workshop to page 2 without a hangar place being edited.
  if(MenuButton(new Rect(l.Navigation.x+12*s,l.Navigation.y+18*s,220*s,65*s),0,"Mechs",s)){HangarWorkshop w=mode.GetComponent<HangarWorkshop>();ReferenceEquipmentMenu board=mode.GetComponent<ReferenceEquipmentMenu>(); if(board==null)board=mode.gameObject.AddComponent<ReferenceEquipmentMenu>();board.SetAccess(false);board.ModernMechPresentation=true;board.StoreMode=false;board.Section=1;board.Mech=Mathf.Clamp(w.SelectedMech,0,12);w.EditingHangarPlace=-1;w.Page=2;}
  Rect inv=new Rect(l.Navigation.x+12*s,390*s,210*s,62*s); if(HangarShopButton.DrawInventory(GoogleAccountMenu.PhoneLayout?PhoneMenuRect(3,s):inv) && !CortanaLocalChat.BlocksInput) HangarInventory.Open(mode.GetComponent<HangarWorkshop>());
  Rect shop=new Rect(l.Navigation.x+12*s,466*s,210*s,62*s); if(HangarShopButton.Draw(GoogleAccountMenu.PhoneLayout?PhoneMenuRect(4,s):shop)){HangarWorkshop w=mode.GetComponent<HangarWorkshop>();ReferenceEquipmentMenu board=mode.GetComponent<ReferenceEquipmentMenu>(); if(board==null)board=mode.gameObject.AddComponent<ReferenceEquipmentMenu>();board.SetAccess(false);board.ModernMechPresentation=true;board.StoreMode=true;board.Section=1;w.EditingHangarPlace=-1;w.Page=2;}
  // Weapons opens section 2; when the selected mech is not owned it falls back to the first
  // visible mech, or keeps the clamped index if none is visible, and copies the choice back to the
  // workshop.
  if(MenuButton(new Rect(l.Navigation.x+12*s,l.Navigation.y+94*s,220*s,65*s),1,"Armas",s)){
   HangarWorkshop w=mode.GetComponent<HangarWorkshop>();
   ReferenceEquipmentMenu board=mode.GetComponent<ReferenceEquipmentMenu>(); if(board==null)board=mode.gameObject.AddComponent<ReferenceEquipmentMenu>();
   board.SetAccess(false);
   board.ModernMechPresentation=true;
   board.Section=2;
   int newCombatMech=Mathf.Clamp(w.SelectedMech,0,12);
   if(!mode.Hangar.OwnsMech(newCombatMech)){
    int[] available=ReferenceEquipmentMenu.VisibleMechs(mode.Hangar,false);
    if(available.Length>0)newCombatMech=available[0];
   }
   board.Mech=newCombatMech;
   w.SelectedMech=newCombatMech;
   w.EditingHangarPlace=-1;
   w.Page=2;
   board.ShowAllWeapons();
  }
  // Reuses any settings menu in the scene before adding one to the mode, then flips its
  // visibility.
  if(MenuButton(new Rect(l.Navigation.x+12*s,l.Navigation.y+170*s,220*s,65*s),2,"Ajustes",s)){AudioSettingsMenu menu=UnityEngine.Object.FindAnyObjectByType<AudioSettingsMenu>();if(menu==null)menu=mode.gameObject.AddComponent<AudioSettingsMenu>(); menu.Toggle();}
  Rect fight=new Rect(l.Fight.x+70*s,l.Fight.y+45*s,350*s,100*s);
  // Combining with the previous state keeps overlay disabling in force while also disabling the
  // fight button when no battle-ready slot exists.
  bool priorFightEnabled=GUI.enabled;GUI.enabled=priorFightEnabled&&BattleSlot(mode)>=0&&!CortanaLocalChat.BlocksInput;
  DrawFightHover(l,fight,s);
  if(GUI.Button(fight,GUIContent.none,GUIStyle.none))BeginFight(mode);
  GUI.enabled=priorFightEnabled;
 }
  GUI.enabled=priorEnabled;GUI.color=prior;
  GUI.enabled=priorEnabled;}
 static void DrawFightHover(Layout layout,Rect hit,float s){
  if(!GUI.enabled||!hit.Contains(Event.current.mousePosition)||AudioSettingsMenu.Open||RocketArmoryMenu.Open||CortanaLocalChat.BlocksInput)return;
  // Colour components above 1 brighten the redrawn fight panel rather than tinting it.
  Color prior=GUI.color;GUI.color=new Color(1.35f,1.48f,1.04f,1f);
  DrawRegion(layout.Fight,new Rect(1480,890,440,190));
  GUI.color=prior;
 }
 /// <summary>
 /// Created on first use by the first mode drawn and then shared by every later call.
 /// </summary>
 static HangarOrbitView favoriteOrbit;static HangarDisplayPortraits favoritePortraits;
 static Texture2D groundShadow,platformBeam;
 static void DrawFavoriteSlots(BeaconMode mode,Layout l,float s){
  HangarWorkshop w=mode.GetComponent<HangarWorkshop>();
  for(int i=0;i<5;i++){
   // Five cells 180*s wide step 185*s apart, leaving a 5*s gap between them.
   Rect cell=new Rect(l.Slots.x+(12+i*185)*s,l.Slots.y+18*s,180*s,100*s);
   int slot=mode.Hangar.MechAt(i);
   if(slot>=0){
    // Keep the floor visible, but suppress the supplied center highlight.
    DrawRegion(new Rect(cell.x+65*s,cell.y+30*s,60*s,45*s),new Rect(530,973,1,45));
    if(favoriteOrbit==null){ favoriteOrbit=HangarOrbitView.CreateIsolated(mode.transform,"Vista frontal independiente de favoritos"); favoriteOrbit.ResetFacing(); }
    if(favoritePortraits==null)favoritePortraits=mode.gameObject.AddComponent<HangarDisplayPortraits>();
    Texture2D art;Rect uv;
    if(favoritePortraits.Get(mode,favoriteOrbit,slot,out art,out uv)){
     // The portrait box is 64*s tall and at most 100*s wide; with s 1 and ratio 2 the width caps
     // at 100, the height drops to 50 and the image is drawn 26 below the cell top, so portraits
     // share a bottom edge.
     float ratio=((float)art.width*uv.width)/((float)art.height*uv.height);
     float fixedHeight=64f*s;
     float fixedTop=12f*s;
     float height=fixedHeight;
     float width=Mathf.Min(100f*s,height*ratio);
     height=width/ratio;
     GUI.DrawTextureWithTexCoords(new Rect(cell.x+110*s-width*.5f,cell.y+fixedTop+fixedHeight-height,width,height),art,uv,true);
    }
    // The font size follows the scale but never falls below 7.
    SettingsVisualStyle.Text(new Rect(cell.x,cell.yMax+6*s,cell.width,24*s),HangarWorkshop.MechName(slot),Mathf.Max(7,Mathf.RoundToInt(14*s)),false,TextAnchor.MiddleCenter);
   }
   // Every cell is clickable even when empty; an empty cell opens the board on mech 7 and records
   // which hangar place is being edited.
   if(GUI.Button(cell,GUIContent.none,GUIStyle.none)){ReferenceEquipmentMenu b=mode.GetComponent<ReferenceEquipmentMenu>(); if(b==null)b=mode.gameObject.AddComponent<ReferenceEquipmentMenu>();b.SetAccess(false);b.ModernMechPresentation=true;b.Section=1;w.SelectedMech=slot>=0?slot:7;b.FocusMech(w.SelectedMech);w.EditingHangarPlace=i;w.Page=2;}
  }
 }
 static void DrawPhysicalPlaces(BeaconMode mode,float width,float height){
  HangarWorkshop host=mode.GetComponent<HangarWorkshop>();
  HangarDisplayPortraits portraits=mode.GetComponent<HangarDisplayPortraits>(); if(portraits==null)portraits=mode.gameObject.AddComponent<HangarDisplayPortraits>();
  HangarOrbitView orbit=portraits.HomeOrbit(mode.transform);
  // The world layer uses the larger ratio so mechs scale with the backdrop's cover cropping,
  // unlike the atlas UI.
  float scale=Mathf.Max(width/1920f,height/1080f);
  if(groundShadow==null){
   groundShadow=new Texture2D(96,32,TextureFormat.RGBA32,false);
   Color[] pixels=new Color[96*32];
   for(int y=0;y<32;y++)for(int x=0;x<96;x++){
    // d is the normalised elliptical distance, giving 0.55 alpha at the centre and zero at the
    // ellipse edge and beyond.
    float d=Mathf.Sqrt(Mathf.Pow((x-47.5f)/47.5f,2)+Mathf.Pow((y-15.5f)/15.5f,2));
    pixels[y*96+x]=new Color(0,0,0,Mathf.Clamp01(1-d)*.55f);
   }
   groundShadow.SetPixels(pixels);groundShadow.Apply(false,true);
  }
  // Drawing place 4 first leaves lower-numbered places on top where mechs overlap.
  for(int slot=4;slot>=0;slot--){
   int mechIndex=mode.Hangar.MechAt(slot);
   if(mechIndex<0)continue;
   Texture2D art;Rect uv;
   if(!MechRoster.Available(mechIndex) || !mode.Hangar.OwnsMech(mechIndex) || !portraits.Get(mode,orbit,mechIndex,out art,out uv))continue;
   float ratio=((float)art.width*uv.width)/((float)art.height*uv.height);
   Rect r=HomeHangarPlacement.Place(slot,mechIndex,ratio,portraits.BodyCentreFraction(mechIndex),width,height);
   // A real floor contact shadow at the model's feet, not a glowing pedestal ring.
   float cx=r.x+r.width*portraits.BodyCentreFraction(mechIndex),feet=r.yMax,bodyWidth=r.width;
   // The shadow spans 96% of the body width, centred on the body centre fraction, and starts
   // 3*scale above the feet.
   GUI.DrawTexture(new Rect(cx-bodyWidth*.48f,feet-3*scale,bodyWidth*.96f,12*scale),groundShadow);
   if(mechIndex!=2)DrawFootContacts(art,uv,r,scale);
   GUI.DrawTextureWithTexCoords(r,art,uv,true);
   // Pointer handling for a mech is skipped while overlays are open or the pointer is over
   // navigation; a hit selects that mech in the workshop.
   if(!HangarProfileMenu.IsOpen&&!TemporaryMapSelection.IsOpen&&!GoogleAccountMenu.PanelOpen&&!GoogleAccountMenu.NavigationHit(Event.current.mousePosition,width,height)) orbit.Handle(r,mechIndex,()=>host.SelectedMech=mechIndex,null);
  }
 }
 static void DrawPlatformLights(float width,float height){
  if(platformBeam==null){
   platformBeam=new Texture2D(960,540,TextureFormat.RGBA32,false){wrapMode=TextureWrapMode.Clamp};
   Color[] px=new Color[960*540];
   Vector2[] homes={new Vector2(691,854),new Vector2(717,812),new Vector2(1228,854),new Vector2(1203,812)};
   Vector2 centre=new Vector2(980,650);
   for(int y=0;y<540;y++)for(int x=0;x<960;x++){
    // Each texel maps to the 1920x1080 reference with y flipped, because texture rows start at the
    // bottom.
    Vector2 gp=new Vector2(x*2,1080-y*2);float v=0;
    foreach(Vector2 home in homes){
     Vector2 d=centre-home;float len=d.magnitude;Vector2 u=d/len;
     // t is the fraction of the way from a home point to the centre; pixels beyond either end get
     // no light from that beam.
     Vector2 rel=gp-home;float t=Vector2.Dot(rel,u)/len;
     if(t<0||t>1)continue;
     float side=Mathf.Abs(rel.x*u.y-rel.y*u.x);
     // The beam widens from 2 to 62 reference units along its length while its strength fades
     // toward the centre, and overlapping beams add up until alpha is capped at 0.32.
     float halfWidth=2+60*t;
     // Long leading edge with a narrow, soft beam that still reaches the bed.
     float seg=Mathf.Clamp01(1-side/halfWidth);v+=seg*seg*Mathf.Pow(1-t,.9f)*.23f;
    }
    px[y*960+x]=new Color(.68f,.91f,1,Mathf.Min(.32f,v));
   }
   platformBeam.SetPixels(px);platformBeam.Apply(false,true);
  }
  // Drawn with cover scaling centred on screen, so at 2560x1080 s is 1.333 and the 1440-tall
  // texture starts at y -180.
  float s=Mathf.Max(width/1920f,height/1080f),left=(width-1920*s)*.5f,top=(height-1080*s)*.5f;
  GUI.DrawTexture(new Rect(left,top,1920*s,1080*s),platformBeam,ScaleMode.StretchToFill,true);
 }
 static Texture2D contactSource,contactShadow;
 static readonly List<Vector3> footContacts=new List<Vector3>();
 static void DrawFootContacts(Texture2D picture,Rect uv,Rect cell,float scale){
  if(contactShadow==null){
   contactShadow=new Texture2D(96,32,TextureFormat.RGBA32,false);
   Color[] shade=new Color[96*32];
   for(int y=0;y<32;y++)for(int x=0;x<96;x++){
    // Without a square root this falloff stays darker over more of the ellipse than the ground
    // shadow, peaking at 0.88 alpha.
    float d=Mathf.Pow((x-47.5f)/47.5f,2)+Mathf.Pow((y-15.5f)/15.5f,2);
    shade[y*96+x]=new Color(0,0,0,Mathf.Clamp01(1-d)*.88f);
   }
   contactShadow.SetPixels(shade);contactShadow.Apply(false,true);
  }
  // Silhouette analysis is cached per texture and redone only when a different texture is passed.
  if(contactSource!=picture){
   contactSource=picture;footContacts.Clear();
   Color32[] pixels=picture.GetPixels32();
   int left=Mathf.RoundToInt(uv.xMin*picture.width),right=Mathf.Min(picture.width-1,Mathf.RoundToInt(uv.xMax*picture.width));
   // Texture rows count from the bottom, so the band from top to feetTop is the lowest tenth of
   // the portrait region.
   int top=Mathf.RoundToInt(uv.yMin*picture.height),feetTop=Mathf.Min(picture.height-1,top+Mathf.CeilToInt(uv.height*picture.height*.10f));
   // Find real silhouette runs inside the feet band.
   int run=-1,runBase=feetTop;
   // Scanning one column past the right edge closes a run that reaches the border.
   for(int x=left;x<=right+1;x++){
    bool open=false;int edge=feetTop;
    if(x<=right)for(int y=top;y<=feetTop;y++)if(pixels[y*picture.width+x].a>100){open=true;edge=y;break;}
    if(open){if(run<0){run=x;runBase=edge;}runBase=Mathf.Min(runBase,edge);}
    else if(run>=0){
     // Runs narrower than 3 columns are dropped; each kept run stores its centre, lowest opaque
     // row and width as fractions of the portrait region.
     if(x-run>=3)footContacts.Add(new Vector3(((run+x)*.5f-left)/(uv.width*picture.width),(runBase-top)/(uv.height*picture.height),(x-run)/(uv.width*picture.width)));
     run=-1;
    }
   }
  }
  for(int i=0;i<footContacts.Count;i++){
   Vector3 c=footContacts[i];
   // With a run width fraction of 0.1, a 200-wide cell and scale 1, the shadow is 26 wide and 5
   // tall, its height clamped between 5*scale and 10*scale.
   float width=cell.width*c.z+6*scale,height=Mathf.Clamp(width*.19f,5*scale,10*scale);
   // The stored height fraction counts from the bottom, so it is subtracted from the cell's lower
   // edge in GUI coordinates.
   float x=cell.x+c.x*cell.width,y=cell.yMax-c.y*cell.height;
   GUI.DrawTexture(new Rect(x-width*.5f,y-height*.45f,width,height),contactShadow);
  }
 }
}
