/*
 * Draws the hangar home screen with immediate-mode GUI on a virtual 1920x1080 canvas that is
 * scaled to the real window. Draw either hands off to the responsive presentation while
 * approvedImageOnly is set, or builds the full layout: it attaches missing helper components,
 * repairs the selected mech, then draws the header, wallets, side menu, five hangar places and the
 * bottom action bar, followed by the modal overlays. Open modals (mech picker, unlock notice, map
 * selection, avatar picker, name editor) turn off the controls beneath them. Navigation works by
 * writing Page, Section and EditingHangarPlace on the HangarWorkshop host.
 */
using UnityEngine;

public class ReferenceHangarHome : MonoBehaviour {
  HangarDisplayPortraits display;
  HangarOrbitView orbit;
  HangarDailyView daily;
  PilotAvatarPicker avatarPicker;
  PilotNameEditor nameEditor;
  HangarMaintenanceRoom maintenance;
  /// <summary>
  /// Whenever notice is non-empty, it is shown in a strip just above the hangar places.
  /// </summary>
  bool approvedImageOnly = true; string notice = ""; MechSkinMenu homeSkins = new MechSkinMenu();
  /// <summary>
  /// choose, unlockedNotice and mapSelection each open a modal panel, and each one also disables
  /// the main controls.
  /// </summary>
  Texture2D approvedImage, room; bool choose, unlockedNotice, mapSelection;
  static readonly Color Blue = new Color(.66f,.83f,1), Gold = new Color(1,.78f,.34f);
  static Font font;
  /// <summary>
  /// Moves the host to page 2 and makes sure an equipment menu component exists. It then hides that
  /// menu's tables and filters, and hides the arsenal table if an arsenal is attached; quick is
  /// forwarded to SetAccess.
  /// </summary>
  public void OpenWeapons(HangarWorkshop host, bool quick = false) {
    host.Page = 2; host.AttributesOpen = false;
    ReferenceEquipmentMenu weapons = GetComponent<ReferenceEquipmentMenu>(); if (weapons == null) weapons = gameObject.AddComponent<ReferenceEquipmentMenu>();
    weapons.SetAccess(quick); weapons.ShowTable = false; weapons.ShowMechTable = false; weapons.Filters = false;
    StormRackArsenal arsenal = GetComponent<StormRackArsenal>(); if (arsenal != null) arsenal.Table = false;
  }
  /// <summary>
  /// This is true only when the flag is set and the responsive presentation reports Ready.
  /// </summary>
  public bool ShowingApprovedImage { get { return approvedImageOnly && HangarResponsivePresentation.Ready; } }
  /// <summary>
  /// A border width of 0 fills the rect, and a radius of 7 rounds its corners.
  /// </summary>
  static void Fill(Rect r, Color c) { GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, c, 0, 7); }
  /// <summary>
  /// The font is loaded once and shared by all instances. A fresh style is built on every call.
  /// </summary>
  static void Text(Rect r, string text, int size, Color c, TextAnchor align = TextAnchor.MiddleLeft) { if (font == null) font = Resources.Load<Font>("UI/MenuFont"); var st = new GUIStyle(GUI.skin.label){ font=font, fontSize=size, fontStyle=FontStyle.Bold, alignment=align, wordWrap=true}; st.normal.textColor=c; GUI.Label(r,text,st);}
  static bool Button(Rect r, string text, Color c, int size = 29) { return HangarActionUI.Button(r, text, c, size); }

  public void Draw(BeaconMode mode, HangarWorkshop host, float w, float h) {
    // Input is blocked only while the presentation draws, and the prior enabled state is passed to
    // the chat button.
    if (approvedImageOnly) { bool prior = GUI.enabled; GUI.enabled = prior && !CortanaLocalChat.BlocksInput; HangarResponsivePresentation.Draw(mode, w, h); GUI.enabled = prior; GUI.matrix *= Matrix4x4.Scale(new Vector3(w/1920f,h/1080f,1)); CortanaLocalChat.DrawButton(mode, prior); return; }
    // The scale maps canvas units to pixels; for example, a 1280x720 window gives 0.667, so canvas
    // x 960 lands at pixel 640.
    Matrix4x4 old = GUI.matrix; GUI.matrix = old * Matrix4x4.Scale(new Vector3(w/1920f,h/1080f,1)); Fill(new Rect(0,0,1920,1080),new Color(.035f,.052f,.08f));
    // Each helper is fetched or added only once and then cached, so repeated frames never add
    // duplicate components.
    if (orbit == null) { orbit = GetComponent<HangarOrbitView>(); if (orbit == null) orbit = gameObject.AddComponent<HangarOrbitView>(); }
    if (display == null) display = GetComponent<HangarDisplayPortraits>(); if (display == null) display = gameObject.AddComponent<HangarDisplayPortraits>();
    if (daily == null) { daily = GetComponent<HangarDailyView>(); if (daily == null) daily = gameObject.AddComponent<HangarDailyView>(); }
    if (avatarPicker == null) { avatarPicker = GetComponent<PilotAvatarPicker>(); if (avatarPicker == null) avatarPicker = gameObject.AddComponent<PilotAvatarPicker>(); }
    if (nameEditor == null) nameEditor = GetComponent<PilotNameEditor>(); if (nameEditor == null) nameEditor = gameObject.AddComponent<PilotNameEditor>();
    // The skin menu takes over the whole screen and returns early, and it restores the matrix
    // before doing so.
    if (homeSkins.IsOpen) { Fill(new Rect(0,0,1920,1080),new Color(.03f,.04f,.075f)); homeSkins.Draw(mode); GUI.matrix=old; return; }
    // enabled is saved so the overlays later in the method can restore it.
    bool enabled = GUI.enabled; bool interactive = enabled && !CortanaLocalChat.BlocksInput && !avatarPicker.Open && !choose && !unlockedNotice && !nameEditor.Open && !mapSelection; GUI.enabled = interactive;
    HangarProfile p = mode.Hangar; p.NormalizeHangarPlaces(); int[] places = p.HangarPlaces;
    // An out-of-range or unequipped selection falls back to the first occupied place. For example,
    // with places {-1,3,7,-1,-1} and selection 9, the result is 3; if every place is empty, it
    // becomes -1.
    if (host.SelectedMech < 0 || host.SelectedMech >= p.Equipped.Length || !p.Equipped[host.SelectedMech]) { host.SelectedMech = -1; foreach (int slot in places) if (slot >= 0) { host.SelectedMech = slot; break; } }
    // The maintenance room is drawn first, so the header and the places paint over it.
    if (maintenance == null) maintenance = GetComponent<HangarMaintenanceRoom>(); if (maintenance == null) maintenance = gameObject.AddComponent<HangarMaintenanceRoom>(); maintenance.Draw(mode, host, orbit);
    Fill(new Rect(0,0,1920,72),new Color(.025f,.026f,.035f,.98f)); Fill(new Rect(0,69,1920,3),new Color(.52f,.19f,.72f)); Text(new Rect(30,8,500,52),"LANNEFEN",38,Color.white);
    // If there is no human pilot, the label falls back to "Piloto".
    if (Button(new Rect(555,10,370,51),(mode.Human?.Name??"Piloto")+" · XP "+p.Experience.ToString("N0"),new Color(.09f,.085f,.12f),20)) nameEditor.Show(mode);
    // This invisible hit area covers the forge wallet column at x 1665.
    if (GUI.Button(new Rect(1665,6,240,56),GUIContent.none,GUIStyle.none)) ForgeCoreDetail.Show(p);
    int treasure = 0; foreach (string currency in new string[]{"copper","silver","gold","forge"}) {
      // The column x is 945 + n*240, which gives 945, 1185, 1425 and 1665 for copper, silver, gold
      // and forge.
      float x = 945 + treasure++ * 240f; Color c = currency == "gold" ? Gold : currency == "silver" ? Blue : currency == "copper" ? new Color(.84f,.54f,.33f) : new Color(.83f,.7f,1);
      string label = currency=="gold" ? "Lanratixes" : currency=="silver" ? "Pulsos" : currency=="copper" ? "Ferrones" : "Forja";
      Text(new Rect(x,6,230,22),label,17,c); Text(new Rect(x,27,230,36),daily.DisplayBalance(p, currency).ToString("N0"),24,Color.white);
    }
    string[] menu={"Mechs","Armas","Pilotos","Mods","Ajustes","Miras · F9"};
    // Only the first entry is highlighted. Mechs opens section 1, Pilotos section 4 and Mods
    // section 5, and each of these clears the place being edited.
    for(int i=0;i<menu.Length;i++) if(Button(new Rect(18,146+i*78,220,65),menu[i],i==0?new Color(.28f,.12f,.37f,.97f):new Color(.065f,.07f,.085f,.97f),25)){
      if(i==4) FindAnyObjectByType<AudioSettingsMenu>()?.Toggle(); else if(i==5) AudioSettingsMenu.ShowSights(); else if(i==1) OpenWeapons(host); else { host.EditingHangarPlace=-1; host.Page=2; var equipment=GetComponent<ReferenceEquipmentMenu>(); if(equipment==null)equipment=gameObject.AddComponent<ReferenceEquipmentMenu>(); equipment.Section=i==2?4:i==0?1:5; }
    }
    // The wallet targets are each column x plus 115, the middle of its 230-wide text rect.
    avatarPicker.DrawFrame(mode,new Rect(18,643,90,110)); daily.WalletTargets = new []{new Vector2(1060,42),new Vector2(1300,42),new Vector2(1540,42),new Vector2(1780,42)}; daily.DrawButton(mode,new Rect(18,767,220,75),16); Text(new Rect(22,847,215,32),"COMBATE · NIVEL "+p.CombatLevel,16,Blue,TextAnchor.MiddleCenter);
    Text(new Rect(1185,500,430,48), host.SelectedMech>=0?HangarWorkshop.MechName(host.SelectedMech):"HANGAR",28,Color.white);
    if (host.SelectedMech>=0) Text(new Rect(1185,548,550,36),"HP "+p.MechRank(host.SelectedMech).HP.ToString("N0")+" · Energía "+EquipmentEconomy.MechCapacity(host.SelectedMech,p),21,Blue);
    // Places sit at x = 430 + place*225, and any place below UnlockedSlots counts as unlocked.
    // Clicking an empty unlocked place opens equipment section 1 for that place. Clicking the
    // first locked place (place == UnlockedSlots) tries UnlockHangar and shows the unlock notice
    // if it succeeds. Clicking any other locked place puts its requirement into notice.
    for(int place=0;place<5;place++){ int slot=places[place]; bool unlocked=place<p.UnlockedSlots; Rect box=new Rect(430+place*225,880,215,110); bool active=slot==host.SelectedMech&&slot>=0; Fill(box,active?new Color(.22f,.075f,.3f,.97f):new Color(.035f,.04f,.055f,.97f)); MechMenuStyle.Border(box,active?new Color(.75f,.3f,1):new Color(.32f,.31f,.37f),active?3:1); Text(new Rect(box.x+9,box.y+5,197,28),(place+1).ToString("00")+"  "+(slot>=0?HangarWorkshop.MechName(slot):(unlocked?"VACÍO":"BLOQUEADO")),13,active?Color.white:Blue);
      if (slot>=0) { Texture2D tex; Rect uv; if (display.Get(mode,orbit,slot,out tex,out uv)) GUI.DrawTextureWithTexCoords(new Rect(box.x+65,box.y+36,85,68), tex, uv, true);
        // Clicking the box selects the mech and also records which place is being edited.
        if (GUI.Button(box,GUIContent.none,GUIStyle.none)) { host.SelectedMech = slot; host.EditingHangarPlace = place; }
        // Orbit drag input is handled only when no modal is open, and it uses the maintenance area
        // of this place.
        if (interactive) orbit.Handle(maintenance.Area(place),slot,()=>{host.SelectedMech=slot;host.EditingHangarPlace=place;});
      } else { Text(new Rect(box.x+8,box.y+35,199,68),unlocked?"+":HangarProfile.SlotRequirement(place),unlocked?40:16,Blue,TextAnchor.MiddleCenter); if (GUI.Button(box,GUIContent.none,GUIStyle.none)) { if(unlocked){ host.EditingHangarPlace=place; host.Page=2; (TryGetComponent(out ReferenceEquipmentMenu referenceEquipmentMenu) ? referenceEquipmentMenu : gameObject.AddComponent<ReferenceEquipmentMenu>()).Section=1; } else if (place==p.UnlockedSlots && mode.UnlockHangar()) unlockedNotice=true; else notice="Requisitos: "+HangarProfile.SlotRequirement(place); } }
    }
    Fill(new Rect(0,1005,1920,75),new Color(.025f,.026f,.035f,.97f)); Fill(new Rect(0,1003,1920,2),new Color(.48f,.19f,.65f)); Text(new Rect(20,1008,440,58),"NÚCLEO DE MANTENIMIENTO",20,Color.white);
    // Skins opens only when a mech is selected; otherwise it falls through to the else branch,
    // like Equipamiento and Centro, and opens equipment section 1. Tienda reuses OpenWeapons.
    string[] actions={"Inventario","Equipamiento","Skins","Centro","Tienda","Salir"}; for(int i=0;i<actions.Length;i++) if(Button(new Rect(490+i*172,1017,164,48),actions[i],new Color(.07f,.065f,.09f),21)){ if(i==5) mode.ExitGame(); else if(i==2&&host.SelectedMech>=0) homeSkins.Open(mode,host.SelectedMech); else if(i==0) HangarInventory.Open(host); else if(i==4) OpenWeapons(host); else { host.EditingHangarPlace=-1; host.Page=2; (TryGetComponent(out ReferenceEquipmentMenu referenceEquipmentMenu) ? referenceEquipmentMenu : gameObject.AddComponent<ReferenceEquipmentMenu>()).Section=1; } }
    Text(new Rect(1600,919,300,42),"Espacios: "+p.UnlockedSlots+"/5",22,Blue,TextAnchor.MiddleCenter);
    // Short-circuiting ensures Equipped is indexed only after SelectedMech is known to be
    // non-negative. Fighting also needs the mech to be equipped and CombatReady. LUCHAR only opens
    // map selection; the battle starts from there.
    GUI.enabled = interactive && host.SelectedMech>=0 && p.Equipped[host.SelectedMech] && p.CombatReady(host.SelectedMech); if (Button(new Rect(1580,980,322,88),"LUCHAR",new Color(.95f,.53f,.025f),42)) mapSelection = true; GUI.enabled=interactive;
    if (notice.Length>0){Fill(new Rect(450,830,1100,45),new Color(.04f,.035f,.075f,.96f)); Text(new Rect(470,832,1060,41),notice,20,Gold,TextAnchor.MiddleCenter);}
    // The mech picker and the unlock notice stay clickable even though they clear interactive;
    // only the avatar picker disables them.
    GUI.enabled = enabled && !avatarPicker.Open;
    // Models lie in a 4-column grid; for example, model 5 goes to column 1, row 1, at (727, 595).
    // Unowned models show their price, but clicking one does nothing because the action requires
    // ownership and a successful SetHangarMech.
    if (choose) { Fill(new Rect(470,235,980,675),new Color(.08f,.15f,.29f,.99f)); Text(new Rect(505,248,870,54),"Selecciona un mech",30,Gold); int index=0; foreach(int slot in MechRoster.Catalogue){ MechOffer offer=EquipmentEconomy.Mech(slot); int modelIndex=index++; Rect card=new Rect(492+(modelIndex%4)*235,315+(modelIndex/4)*280,220,210); Texture2D portrait=mode.HangarPortrait(slot); if(portrait!=null) GUI.DrawTexture(card,portrait,ScaleMode.ScaleToFit); if(Button(new Rect(card.x,card.yMax,220,58),p.OwnsMech(slot)?HangarWorkshop.MechName(slot):offer.Price+" "+EquipmentEconomy.CurrencyName(EquipmentEconomy.CurrencyForRarity(offer.Rarity)),new Color(.13f,.29f,.47f),17) && p.OwnsMech(slot) && mode.SetHangarMech(host.EditingHangarPlace,slot)) { host.SelectedMech=slot; choose=false; } } if(Button(new Rect(1310,245,110,45),"Cerrar",new Color(.15f,.28f,.45f),21)) choose=false; }
    // The coins are drawn after the picker, so they appear above it.
    daily.DrawCoins();
    if (unlockedNotice) { Fill(new Rect(0,0,1920,1080),new Color(.015f,.025f,.055f,.65f)); Rect notice=new Rect(650,415,620,250); Fill(notice,new Color(.08f,.16f,.29f,.99f)); MechMenuStyle.Border(notice,Blue,2); Text(new Rect(680,435,560,85),"Has desbloqueado otro espacio en el hangar",29,Gold,TextAnchor.MiddleCenter); Text(new Rect(685,523,550,42),"Haz clic en el espacio vacío para elegir un mech.",21,Blue,TextAnchor.MiddleCenter); if(Button(new Rect(835,590,250,52),"Aceptar",new Color(.13f,.33f,.58f),25)) unlockedNotice=false; }
    if (mapSelection) {
      // interactive is false while this overlay is open, so enabled is restored here to make its
      // buttons work.
      GUI.enabled = enabled;
      Fill(new Rect(0,0,1920,1080), new Color(.010f,.020f,.050f,.85f));
      Fill(new Rect(460,200,1000,730), new Color(.07f,.14f,.26f,.99f));
      Text(new Rect(490,230,940,58), "LUCHAR · SELECCIONAR MAPA", 32, Color.white, TextAnchor.MiddleCenter);
      // The maps are laid out 3 per row; for example, m = 4 sits at column 1, row 1, with its
      // button at (800, 510).
      BattleMapChoice[] maps = {BattleMapChoice.Aleatorio,BattleMapChoice.Marte,BattleMapChoice.Concordia,BattleMapChoice.CanteraBrasa,BattleMapChoice.MinaEspacial,BattleMapChoice.AstilleroOrbital};
      for (int m=0;m<maps.Length;m++) {
        BattleMapChoice map = maps[m]; bool chosen = BattleMapRuntime.Choice==map;
        string name = map==BattleMapChoice.Aleatorio?"Aleatorio":map==BattleMapChoice.Marte?"Marte":map==BattleMapChoice.Concordia?"Concordia":map==BattleMapChoice.CanteraBrasa?"Cantera Brasa":map==BattleMapChoice.MinaEspacial?"Mina Espacial":"Astillero Orbital";
        // Picking a map stores the choice, closes the overlay and starts a battle with the
        // selected mech in the same click.
        if (Button(new Rect(490+(m%3)*310,320+(m/3)*190,290,110), (chosen?"✓ ":"")+name, chosen?new Color(.06f,.48f,.59f):new Color(.13f,.27f,.44f), 28)) { BattleMapRuntime.Select(map); mapSelection=false; mode.BeginHangarBattle(host.SelectedMech); }
        // Each caption sits 115 units below the top of its button.
        Rect card = new Rect(490+(m%3)*310,435+(m/3)*190,290,60); Text(card, map==BattleMapChoice.Aleatorio?"Un mapa al azar entre los cinco.":map==BattleMapChoice.Marte?"Marte · 5 balizas":map==BattleMapChoice.Concordia?"Concordia · 5 balizas":map==BattleMapChoice.CanteraBrasa?"Cantera Brasa · 3 balizas":map==BattleMapChoice.MinaEspacial?"Mina Espacial · 5 balizas":"Astillero Orbital · 3 balizas", 20, Blue, TextAnchor.MiddleCenter);
      }
      Text(new Rect(490,728,940,64), "Titan / Emergent / Decoherence / Juggernaut — Scott Buckley · CC BY 4.0 · scottbuckley.com.au", 20, Blue, TextAnchor.MiddleCenter);
      if (Button(new Rect(810,820,300,62), "Volver al hangar", new Color(.13f,.27f,.44f),26)) mapSelection=false;
    }
    // The avatar modal and name editor are drawn last so they sit on top. GUI.enabled is reset
    // before each because the earlier code may have changed it, and the matrix is restored at the
    // end.
    GUI.enabled = enabled; avatarPicker.DrawModal(mode); GUI.enabled = enabled; nameEditor.Draw(mode); GUI.matrix = old;
  }
}
