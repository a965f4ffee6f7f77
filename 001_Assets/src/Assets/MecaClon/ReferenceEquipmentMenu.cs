/*
 * Runs an immediate-mode hangar menu where the player browses mechs, previews and installs a
 * weapon on each of a mech's two sides, buys and upgrades weapons and mechs, and reads attribute
 * tables. Edits go into a two-slot draft owned by the current mech. EnsureDraft reloads that draft
 * from mode.Hangar whenever Mech changes or draftSlot is reset to -1. Clicks on list cards are
 * only queued in pendingMech or pendingSelection, and LateUpdate applies them. ChooseWeapon stages
 * a weapon on a side and marks it dirty, while ApplySelectedWeapon buys the weapon or commits it
 * through mode.EquipHangarSide and then reloads both sides. PrepareQuickPreview builds a cached
 * copy of the hangar with the draft applied, so the 3D view can show unsaved choices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public partial class ReferenceEquipmentMenu : MonoBehaviour
{
    /// <summary>
    /// Chooses between the two drawing styles. When true, buttons go through RocketArmoryButtons,
    /// the background is a flat fill and navigation uses ModernNavigation. When false, the gradient
    /// background, the six-tab rail and HangarActionUI buttons are used.
    /// </summary>
    public bool ModernMechPresentation;
    /// <summary>
    /// When true, VisibleMechs lists mechs the player does not own, the hangar-place controls are
    /// skipped, and picking a mech does not change host.SelectedMech.
    /// </summary>
    public bool StoreMode;
    /// <summary>
    /// Staged values of the modern filter panel. OpenModernFilter copies them from Search, and only
    /// APLICAR writes them back, so closing the panel leaves the search unchanged.
    /// </summary>
    int filterEnergy;
    ArmoryCategory filterCategory;
    bool filterDescending;
    /// <summary>
    /// Walks MechRoster.Catalogue in order and keeps available slots whose ownership differs from
    /// store. With store false the result is the owned mechs, and with store true it is the ones
    /// still for sale.
    /// </summary>
    public static int[] VisibleMechs(HangarProfile profile,bool store)
    {
        List<int> result=new List<int>();
        foreach(int slot in MechRoster.Catalogue)
            if(MechRoster.Available(slot) && profile.OwnsMech(slot)!=store)result.Add(slot);
        return result.ToArray();
    }
    /// <summary>
    /// In the modern style the color argument is ignored and glow becomes the 1/0 highlight level
    /// of RocketArmoryButtons.
    /// </summary>
    bool ActionButton(Rect r,string label,Color color,int size,bool glow=false)
    {
        if(!ModernMechPresentation)return HangarActionUI.Button(r,label,color,size,glow);
        return RocketArmoryButtons.Button(r,label,glow?1:0,size,false);
    }
    /// <summary>
    /// Weapon side being edited: 0 is left and 1 is right. Every setter clamps it to that range.
    /// </summary>
    public int Side;
    /// <summary>
    /// draft holds the working weapon for each side, and null means the side is empty. dirtySide is
    /// true while that side differs from what the hangar has saved. draftSlot names the mech the
    /// draft was loaded for, and -1 forces EnsureDraft to reload.
    /// </summary>
    public int Mech;ArmoryEntry[]draft=new ArmoryEntry[2];bool[]dirtySide=new bool[2];int draftSlot=-1;
    /// <summary>
    /// Once mechPinned is set by a click or FocusMech, hovering over mech cards no longer moves the
    /// selection. lastMechPointer is used to notice pointer movement between repaints.
    /// </summary>
    bool mechPinned;bool weaponPinned;Vector2 lastMechPointer,lastWeaponPointer;
    /// <summary>
    /// Index of the navigation tab. Tabs 2 and 3 are the weapon sides, so Section is kept equal to
    /// Side+2 whenever a side is selected.
    /// </summary>
    public int Section=2;
    int previousSection=-1;
    /// <summary>
    /// pendingMech is the mech chosen by hover or click during GUI events, or -1. It is applied in
    /// LateUpdate.
    /// </summary>
    public bool ShowTable,Filters,ShowMechTable;Vector2 mechScroll;int pendingMech=-1;
    public readonly ArmorySearch Search=new ArmorySearch();
    /// <summary>
    /// liveKey is the cache key of previewProfile. Clearing it, or nulling previewProfile, makes
    /// PrepareQuickPreview rebuild the copy on its next call.
    /// </summary>
    Vector2 scroll;string message="";string portraitKey="";
    bool drawingFilters;
    Texture2D portrait,background;
    HangarWorkshop host;
    BeaconMode mode;
    StormRackArsenal storm;
    /// <summary>
    /// Family flags of the selected weapon, set together by SelectEntryFields. The Is* properties
    /// and Energy/Stars/Maxed/Copies read them to decide where each value is stored.
    /// </summary>
    bool shotgunSelected,legionSelected,prismaSelected,forjaSelected,rocketSelected,rocketMaxed,nemesisSelected,bastionSelected;
    ArmoryEntry pendingSelection;
    bool arcoSelected;
    /// <summary>
    /// Values used while a shotgun-type or Nemesis weapon is selected. The rocket fields below play
    /// the same role for rockets.
    /// </summary>
    int shotgunEnergy=4,shotgunStars=1,shotgunCopies=1;
    int rocketEnergy=6,rocketStars=1,rocketCopies=1;
    readonly MechSkinMenu skins=new MechSkinMenu();
    string liveKey="";
    int pendingSide=-1;
    /// <summary>
    /// Copy of mode.Hangar with the draft weapons applied. It is built by PrepareQuickPreview and
    /// used only for previews, never saved.
    /// </summary>
    HangarProfile previewProfile;
    HangarOrbitView weaponOrbit;
    /// <summary>
    /// In the 1920x1080 layout used by every Rect here, this panel covers the weapon list column,
    /// so list clicks are ignored while Filters is open.
    /// </summary>
    public static readonly Rect FilterArea=new Rect(1560,255,341,650);
    static readonly Color Blue=new Color(.65f,.81f,1),Gold=new Color(1,.76f,.4f),White=new Color(.97f,.98f,1);

    /// <summary>
    /// In quick mode each weapon appears as one card per side, which doubles the row height used
    /// when scrolling to the equipped weapon.
    /// </summary>
    public bool QuickMode{get;private set;}
    /// <summary>
    /// Drops every unsaved choice and queued click, so the next visit reloads both sides from the
    /// hangar. It also closes the tables and filters held here and on host and storm.
    /// </summary>
    public void LeaveEquipmentMenu()
    {
        pendingSelection=null;pendingSide=-1;
        draftSlot=-1;draft=new ArmoryEntry[2];dirtySide=new bool[2];previewProfile=null;
        portraitKey=liveKey="";message="";
        ShowTable=ShowMechTable=Filters=false;host.AttributesOpen=false;storm.Table=false;
        host.Page=0;
    }

    /// <summary>
    /// Resets to the first weapon side and tab 2 without touching the draft weapons. draftSlot=-1
    /// still makes the next EnsureDraft reload them from the hangar.
    /// </summary>
    public void SetAccess(bool quick)
    {
        StoreMode=false;
        pendingMech=-1;
        weaponPinned=mechPinned=false;QuickMode=quick;draftSlot=-1;Section=2;Side=0;ShowTable=ShowMechTable=Filters=false;message="";
    }
    /// <summary>
    /// Reloads only when the mech changed. For example, after FocusMech(3) sets draftSlot to -1,
    /// the next call copies mech 3's two saved side weapons, clears both dirty flags and drops the
    /// cached preview. Later calls for mech 3 return at once, which keeps staged choices.
    /// </summary>
    void EnsureDraft()
    {
        if(draftSlot==Mech)return;
        draftSlot=Mech;
        for(int side=0;side<2;side++){draft[side]=mode.Hangar.SideWeapon(Mech,side);dirtySide[side]=false;}
        previewProfile=null;liveKey="";
        // Loads the current side's weapon into the selection fields, so Energy, Stars and Summary
        // describe it.
        if(draft[Side]!=null)SelectEntryFields(draft[Side]);
    }
    public ArmoryEntry DraftWeapon(int side)=>draft[side];
    /// <summary>
    /// Switches the edited side in one of two ways. With revealEquipped false (used for queued list
    /// clicks), the list, filters and scroll stay as they are. With revealEquipped true (used by
    /// the tabs), the side shows its saved weapon and the list scrolls to it.
    /// </summary>
    public void SelectWeaponSide(int side,bool revealEquipped=true)
    {
        if(!revealEquipped)
        {
            EnsureDraft();
            int safe=Mathf.Clamp(side,0,1);
            // Leaving a side throws away that side's unsaved preview, so only one side is ever
            // staged at a time.
            if(Side!=safe)
            {
                draft[Side]=mode.Hangar.SideWeapon(Mech,Side);dirtySide[Side]=false;
                liveKey="";previewProfile=null;
            }
            Side=safe;Section=Side+2;
            if(draft[Side]!=null)SelectEntryFields(draft[Side]);
            return;
        }
        EnsureDraft();
        // The side being left is reset to its saved weapon before Side changes. Then the new side
        // is loaded the same way.
        draft[Side]=mode.Hangar.SideWeapon(Mech,Side);dirtySide[Side]=false;
        Side=Mathf.Clamp(side,0,1);Section=Side+2;
        ArmoryEntry equipped=mode.Hangar.SideWeapon(Mech,Side);
        draft[Side]=equipped;dirtySide[Side]=false;
        liveKey="";
        previewProfile=null;Filters=false;
        // An empty side has nothing to reveal, so the list returns to the top.
        if(equipped==null){scroll=Vector2.zero;return;}
        SelectEntryFields(equipped);
        // Finds the saved weapon in the current results. If a filter hides it, the search is reset
        // to show everything and the lookup is repeated.
        List<ArmoryEntry>results=Search.Results();
        int found=results.FindIndex(e=>HangarProfile.SameWeapon(e,equipped));
        if(found<0)
        {
            Search.ShowAll();
            results=Search.Results();
            found=results.FindIndex(e=>HangarProfile.SameWeapon(e,equipped));
        }
        // Quick mode draws two 202-pixel cards per weapon and the other list draws one 203-pixel
        // card, so the row heights are 404 and 203. For example, in quick mode with found=3 and
        // Side=1 the target is 3*404+202=1414. With 5 results the clamp allows at most
        // 5*404-592=1428, where 592 is the viewport height.
        int cardHeight=QuickMode?404:203;
        float target=found<0?0:found*cardHeight+(QuickMode?Side*202:0);
        scroll=new Vector2(0,Mathf.Clamp(target,0,Mathf.Max(0,results.Count*cardHeight-592)));
    }
    /// <summary>
    /// Sets the family flags first and the host page second. Energy, Stars and Maxed are assigned
    /// last because their setters use those flags and host.Page==2 to pick where to store the
    /// value. Gemelas entries go to page 1 and every other family goes to page 2.
    /// </summary>
    void SelectEntryFields(ArmoryEntry entry)
    {
        arcoSelected=entry.IsArco;
        bastionSelected=entry.IsBastion;
        prismaSelected=entry.IsPrisma;
        forjaSelected=entry.IsForja;
        nemesisSelected=entry.IsNemesis;
        shotgunSelected=entry.Normal;
        legionSelected=entry.IsLegion;
        rocketSelected=entry.Family==ArmoryFamily.RocketLuncher;
        host.Page=entry.Family==ArmoryFamily.Gemelas?1:2;
        // Stars is shown as at least 1 even for a weapon not yet bought, whose rank is 0.
        Energy=entry.Energy;Stars=Mathf.Max(1,entry.Rank(mode.Hangar));Maxed=entry.Maxed(mode.Hangar);
    }
    /// <summary>
    /// Only stages an empty side. Nothing is saved until ApplySelectedWeapon passes the null entry
    /// to EquipHangarSide.
    /// </summary>
    public void StageRemoval()
    {
        EnsureDraft();
        draft[Side]=null;dirtySide[Side]=true;liveKey="";
        message="Vista previa: quitar arma "+(Side==0?"izquierda":"derecha")+". Pulsa Añadir para confirmar.";
    }
    /// <summary>
    /// Removes the weapon from the hangar at once, unlike StageRemoval. If it fails, the draft
    /// stays and message holds the reason from EquipHangarSide. If it succeeds, both sides are
    /// reloaded because the hangar may have changed the other one too.
    /// </summary>
    public bool RemoveEquippedSide(int side)
    {
        EnsureDraft();
        side=Mathf.Clamp(side,0,1);
        if(!mode.EquipHangarSide(null,Mech,side,out message))return false;
        for(int index=0;index<2;index++)
        {
            draft[index]=mode.Hangar.SideWeapon(Mech,index);
            dirtySide[index]=false;
        }
        portraitKey=liveKey="";
        previewProfile=null;
        return true;
    }

    /// <summary>
    /// Total energy of the two draft weapons. On mech 8 an empty side counts 6, matching its
    /// built-in machine gun, while other mechs count 0. For example, mech 8 with the left side
    /// empty and a 10-energy weapon on the right gives 16.
    /// </summary>
    int DraftEnergy
    {
        get
        {
            int left=draft[0]==null?(Mech==8?6:0):draft[0].Energy;
            int right=draft[1]==null?(Mech==8?6:0):draft[1].Energy;
            return left+right;
        }
    }
    /// <summary>
    /// The key joins the mech, both draft names ("vacía" when empty) and the whole hangar as JSON,
    /// so any saved change also invalidates the cached copy. On a miss the hangar is copied, each
    /// side's draft is applied, and liveKey records the key.
    /// </summary>
    string PrepareQuickPreview()
    {
        EnsureDraft();
        string key="quick:"+Mech+":"+(draft[0]?.Name??"vacía")+":"+(draft[1]?.Name??"vacía")+":"+JsonUtility.ToJson(mode.Hangar);
        if(previewProfile==null || liveKey!=key)
        {
            previewProfile=mode.Hangar.Copy();
            for(int side=0;side<2;side++)
                previewProfile.PreviewSide(Mech,side,draft[side]);
            // Draft weapons with rank 0 in the copy are not owned yet, so a 1-star entry is added
            // to the matching collection so the preview can show them. Nemesis is tested before
            // Legion and Legion before Normal, so an entry reporting more than one family goes to
            // the first match. The first three collections are created if missing.
            foreach(var candidate in draft)
            {
                if(candidate==null || candidate.Rank(previewProfile)>0)continue;
                if(candidate.IsNemesis)
                {
                    previewProfile.NemesisCollection??=new();
                    previewProfile.NemesisCollection.Add(new(){Energy=candidate.Energy,Stars=1});
                }
                else if(candidate.IsLegion)
                {
                    previewProfile.LegionCollection??=new();
                    previewProfile.LegionCollection.Add(new(){Energy=candidate.Energy});
                }
                else if(candidate.Normal)
                {
                    previewProfile.ShotgunCollection??=new();
                    previewProfile.ShotgunCollection.Add(new(){Energy=candidate.Energy,Stars=1});
                }
                else if(candidate.Family==ArmoryFamily.RocketLuncher)
                    previewProfile.RocketCollection.Add(new(){Energy=candidate.Energy,Stars=1});
                else if(candidate.Family==ArmoryFamily.StarBreaker)
                    previewProfile.StormCollection.Add(new(){Energy=candidate.Energy,Stars=1});
                else
                    previewProfile.GeminiCollection.Add(new(){Energy=candidate.Energy,Stars=1});
            }
            liveKey=key;
        }
        return key;
    }
    /// <summary>
    /// Returns the preview copy only while the draft belongs to the current mech and at least one
    /// side has an unsaved change. Otherwise it returns the saved hangar.
    /// </summary>
    internal HangarProfile MechInspectionProfile()
    {
        if(draftSlot==Mech && (dirtySide[0]||dirtySide[1]))
        {
            PrepareQuickPreview();
            return previewProfile;
        }
        return mode.Hangar;
    }
    /// <summary>
    /// Draws the current mech with the draft weapons in the center view, using the key so the orbit
    /// view can tell when the profile changed.
    /// </summary>
    void RenderQuickEquipment()
    {
        string key=PrepareQuickPreview();
        Rect view=new Rect(440,155,1060,515);
        // Drag rotation is disabled while the filter panel is open.
        if(!Filters)Orbit.Handle(view,Mech,()=>{},null);
        Texture preview=Orbit.View(mode,Mech,previewProfile,key,false);
        if(preview!=null)GUI.DrawTexture(view,preview,ScaleMode.ScaleToFit);
        Label(new Rect(450,145,1040,43),HangarWorkshop.MechName(Mech)+" · EQUIPAMIENTO RÁPIDO",26,White,TextAnchor.MiddleCenter);
    }
    /// <summary>
    /// Draws the status text, the two remove buttons, the main action button and the upgrade block
    /// for the current side. A null entry counts as installed, so the main button then confirms an
    /// empty side. An owned mech with no hangar place overrides the reason, because weapons cannot
    /// be installed until the mech is placed.
    /// </summary>
    void SideActions()
    {
        EnsureDraft();
        ArmoryEntry entry=draft[Side];
        bool installed=entry==null||entry.Rank(mode.Hangar)>0;
        bool mechNeedsPlace=mode.Hangar.OwnsMech(Mech)&&!mode.Hangar.Equipped[Mech];
        string reason=installed?mode.Hangar.SideRequirement(Mech,Side,entry):ArmoryEquipmentAction.PurchaseRequirement(mode.Hangar,entry);
        if(mechNeedsPlace)reason=host.EditingHangarPlace>=0?"Este mech está en vista previa. Colócalo primero en el espacio "+(host.EditingHangarPlace+1)+" para instalar sus armas.":"Elige un espacio del hangar para colocar este mech antes de instalar armas.";
        Paragraph(new Rect(1560,857,328,54),reason.Length>0?reason:dirtySide[Side]?"Vista previa del lado "+(Side==0?"izquierdo":"derecho")+". Pulsa Añadir para confirmar.":"Selecciona un arma y el lado que quieres cambiar.",19,reason.Length>0?Gold:Blue);
        for(int side=0;side<2;side++)
        {
            // Each remove button is enabled only when that side has a saved weapon. GUI.enabled is
            // restored right after so it does not leak into later controls.
            bool enabled=GUI.enabled;GUI.enabled=enabled&&mode.Hangar.SideWeapon(Mech,side)!=null;
            if(Button(new Rect(1560+side*168,916,160,40),side==0?"Quitar izquierda":"Quitar derecha",17,false))
                RemoveEquippedSide(side);
            GUI.enabled=enabled;
        }
        // Label priority: placing the mech first, then Añadir for an owned or empty choice, then a
        // purchase price. Arco weapons say "par" because they are bought as a pair.
        string primary=mechNeedsPlace?(host.EditingHangarPlace>=0?"Colocar mech en espacio "+(host.EditingHangarPlace+1):"Elegir espacio del hangar"):installed?"Añadir "+(Side==0?"izquierda":"derecha"):(entry.IsArco?"Comprar par · ":"Comprar · ")+entry.Price+" "+EquipmentEconomy.CurrencyName(entry.Currency);
        if(Button(new Rect(1560,966,328,84),primary,24,true))
        {
            // Owned mechs apply the draft. If no hangar place is being edited, the user is sent to
            // the Mech tab. After a successful placement the draft is reloaded from the hangar,
            // and the weapon shown is staged again with ChooseWeapon so the next press of Añadir
            // installs it.
            if(!mechNeedsPlace)ApplySelectedWeapon();
            else if(host.EditingHangarPlace<0){Section=1;message="Selecciona el espacio del hangar para este mech.";}
            else if(mode.SetHangarMech(host.EditingHangarPlace,Mech)){draftSlot=-1;EnsureDraft();if(entry!=null)ChooseWeapon(entry);message="Mech colocado en el espacio "+(host.EditingHangarPlace+1)+". Ahora pulsa Añadir para instalar el arma seleccionada.";}
            else message="No se pudo colocar este mech. Revisa su capacidad de energía, si ya está en otro espacio o comparte armamento con otro mech.";
        }
        DrawWeaponUpgrade(entry);
    }
    /// <summary>
    /// Upgrades apply only to weapons already owned, meaning rank above 0.
    /// </summary>
    internal static bool UpgradeVisible(ArmoryEntry entry,HangarProfile profile)
        =>entry!=null && entry.Rank(profile)>0;
    /// <summary>
    /// Upgrades the current side's draft weapon by calling the mode method of its family. The
    /// checks run in the order Arco, Bastion, Prisma, Forja, Nemesis, Legion, Normal, rocket and
    /// Storm, and everything else goes to Gemini. On success the fields are reloaded and the
    /// preview is rebuilt so the new rank shows.
    /// </summary>
    public bool UpgradeSelectedWeapon()
    {
        EnsureDraft();
        ArmoryEntry entry=draft[Side];
        if(!UpgradeVisible(entry,mode.Hangar))return false;
        bool ok=entry.IsArco?mode.UpgradeHangarArco(entry.Energy):entry.IsBastion?mode.UpgradeHangarBastion(entry.Energy):entry.IsPrisma?mode.UpgradeHangarPrisma(entry.Energy):entry.IsForja?mode.UpgradeHangarForja(entry.Energy):entry.IsNemesis?mode.UpgradeHangarNemesis(entry.Energy):entry.IsLegion?mode.UpgradeHangarLegion(entry.Energy):entry.Normal?mode.UpgradeHangarShotgun(entry.Energy):entry.Family==ArmoryFamily.RocketLuncher?mode.UpgradeHangarRocket(entry.Energy):entry.Family==ArmoryFamily.StarBreaker?mode.UpgradeHangarStorm(entry.Energy):mode.UpgradeHangarGemini(entry.Energy);
        message=ok?"Mejora guardada. Atributos actualizados.":"Necesitas "+WeaponUpgradeCost(entry,mode.Hangar)+" para mejorar el arma.";
        if(ok)
        {
            SelectEntryFields(entry);
            portraitKey=liveKey="";
            previewProfile=null;
        }
        return ok;
    }
    internal static bool WeaponAtMaximum(ArmoryEntry entry,HangarProfile profile)
        =>entry.Maxed(profile);
    /// <summary>
    /// Price label for rank+1. Nemesis and Normal weapons use their own catalogs, and all others
    /// are priced by EquipmentEconomy from the rank and the weapon's energy.
    /// </summary>
    internal static string WeaponUpgradeCost(ArmoryEntry entry,HangarProfile profile)=>entry.IsNemesis?NemesisCatalog.UpgradeLabel(entry.Rank(profile)+1):entry.Normal?ShotgunCatalog.UpgradeLabel(entry.Rank(profile)+1):EquipmentEconomy.WeaponUpgradeLabel(entry.Rank(profile)+1,entry.Energy);
    /// <summary>
    /// Draws the cost text and an upgrade button, enabled only for an owned weapon below maximum
    /// that the matching catalog says can be afforded. Below maximum the button has an empty label,
    /// and its caption and star row are drawn over it afterwards.
    /// </summary>
    void DrawWeaponUpgrade(ArmoryEntry entry)
    {
        if(entry==null)return;
        bool visible=UpgradeVisible(entry,mode.Hangar);
        bool maximum=visible&&WeaponAtMaximum(entry,mode.Hangar);
        string label=visible?(maximum?"Nivel máximo alcanzado":WeaponUpgradeCost(entry,mode.Hangar)):"Compra esta arma para mejorarla";
        Paragraph(new Rect(1100,857,401,74),label,20,Gold);
        bool enabled=GUI.enabled;
        GUI.enabled=enabled && visible && !maximum && (entry.IsNemesis?NemesisCatalog.CanUpgrade(mode.Hangar,entry.Rank(mode.Hangar)+1):entry.Normal?ShotgunCatalog.CanUpgrade(mode.Hangar,entry.Rank(mode.Hangar)+1):EquipmentEconomy.CanUpgradeWeapon(mode.Hangar,entry.Rank(mode.Hangar)+1,entry.Energy));
        if(Button(new Rect(1100,944,401,80),maximum?"ARMA AL MÁXIMO":"",23,true,maximum))
            UpgradeSelectedWeapon();
        GUI.enabled=enabled;
        if(!maximum)
        {
            Label(new Rect(1100,950,401,30),"MEJORAR ARMA",21,White,TextAnchor.MiddleCenter);
            var style=new GUIStyle(GUI.skin.label){font=menuFont,fontSize=24,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,richText=true};
            GUI.Label(new Rect(1100,981,401,34),UpgradeStarsLabel(entry.Rank(mode.Hangar)),style);
        }
    }
    /// <summary>
    /// Rank is clamped to 0..6. The purple stars show the current rank, followed by one white star
    /// as the next step, or MAX at 6. For example, rank 3 gives three purple stars and one white
    /// star.
    /// </summary>
    internal static string UpgradeStarsLabel(int rank)
    {
        rank=Mathf.Clamp(rank,0,6);
        return $"<color=#DA64FF>{new string('★',rank)}</color>"+(rank<6?" <color=#FFFFFF>★</color>":" <color=#FFFFFF>MAX</color>");
    }
    /// <summary>
    /// Only queues the card. The selection is applied later by FlushWeaponSelection, so the draft
    /// does not change in the middle of a GUI pass. It returns whether anything was queued.
    /// </summary>
    internal bool PreviewWeaponFromList(ArmoryEntry entry,int side,bool clicked)
    {
        if(!clicked)return false;
        weaponPinned=true;pendingSelection=entry;pendingSide=side;
        return true;
    }
    /// <summary>
    /// Quick-mode list. Each result is drawn twice, as a left card and a right card, at a 202-pixel
    /// spacing, so the scroll content is 404 pixels per result. This matches the scroll target
    /// computed in SelectWeaponSide.
    /// </summary>
    void SideInventory()
    {
        EnsureDraft();
        var results=Search.Results();
        if(Button(new Rect(1560,194,263,57),"▼  Armas: "+results.Count,25,false))Filters=!Filters;
        if(Button(new Rect(1830,194,58,57),Search.Descending?"↓":"↑",30,false)){Search.Descending=!Search.Descending;scroll=Vector2.zero;}
        Rect view=new Rect(1560,261,341,592);
        scroll=GUI.BeginScrollView(view,scroll,new Rect(0,0,320,results.Count*404));
        int index=0;
        foreach(var result in results)
        {
            for(int side=0;side<2;side++)
            {
            // Shows at least one star so unowned weapons still have a star row.
            int rank=Mathf.Max(1,result.Rank(mode.Hangar));
            Rect card=new Rect(35,index++*202+5,265,187);
            // A card is highlighted only on the active side and only when it matches that side's
            // draft. rowEquipped compares with the saved weapon instead.
            bool selected=Side==side && HangarProfile.SameWeapon(draft[side],result);
            bool rowEquipped=HangarProfile.SameWeapon(mode.Hangar.SideWeapon(Mech,side),result);
            Color edge=result.Accent;bool hover=!Filters&&card.Contains(Event.current.mousePosition);
            HangarActionUI.Round(new Rect(card.x-3,card.y-3,card.width+6,card.height+6),selected?new Color(.42f,.82f,1):edge,21);
            HangarActionUI.Round(card,Color.Lerp(result.Normal?new Color(.07f,.18f,.34f):result.Epic?new Color(.055f,.29f,.15f):new Color(.5f,.29f,.075f),Color.white,hover?.14f:0),19);
            Label(new Rect(card.x+12,card.y+2,82,30),"ϟ "+result.Energy,25,edge);
            Label(new Rect(card.x+95,card.y+2,157,28),new string('★',rank),18,result.Maxed(mode.Hangar)?new Color(.96f,.32f,1):new Color(1,.84f,.22f),TextAnchor.MiddleRight);
            Texture2D icon=Resources.Load<Texture2D>(result.PreviewResource);
            if(icon!=null)
                ArmoryArtwork.Draw(new Rect(card.x+15,card.y+31,235,result.IsLegion?101:63),icon,result.PreviewResource);
            Label(new Rect(card.x+8,card.y+133,249,26),result.Name,20,White,TextAnchor.MiddleCenter);
            Label(new Rect(card.x+8,card.y+158,249,26),(side==0?"Izquierda":"Derecha")+(rowEquipped?" · Equipada":selected?" · Vista previa":" · "+result.CategoryName),17,edge,TextAnchor.MiddleCenter);
            // Card clicks are ignored while the filter panel covers the list.
            if(!Filters&&GUI.Button(card,GUIContent.none,GUIStyle.none))
                PreviewWeaponFromList(result,side,true);
            }
        }
        if(results.Count==0)Label(new Rect(0,25,320,85),"No hay armas con estos filtros",20,Blue,TextAnchor.MiddleCenter);
        GUI.EndScrollView();
    }
    /// <summary>
    /// Legion entries are told apart from shotguns by both flags together. IsNormal covers both, so
    /// the shotgun storage fields are shared by them.
    /// </summary>
    bool IsLegion=>shotgunSelected&&legionSelected;
    bool IsNormal=>shotgunSelected;
    bool IsShotgun=>shotgunSelected&&!legionSelected;
    bool IsForja=>forjaSelected;
    bool IsRocket=>rocketSelected;
    bool IsNemesis=>nemesisSelected;
    /// <summary>
    /// Storm has no flag of its own. It is the remaining case on host page 2, while page 1 with no
    /// flags set means Gemelas.
    /// </summary>
    bool IsStorm=>!arcoSelected&&!bastionSelected&&!prismaSelected&&!IsForja&&!IsNemesis&&!IsNormal&&!IsRocket&&host.Page==2;
    /// <summary>
    /// Builds a new entry on each read from the flags, with Energy taken through the routed
    /// property. Its family follows the same order as Spec and Rank.
    /// </summary>
    public ArmoryEntry SelectedWeapon=>new ArmoryEntry
    {
        Family=arcoSelected?ArmoryFamily.Arco:bastionSelected?ArmoryFamily.Bastion:prismaSelected?ArmoryFamily.Prisma:IsForja?ArmoryFamily.Forja:IsNemesis?ArmoryFamily.Nemesis:IsLegion?ArmoryFamily.Legion:IsShotgun?ArmoryFamily.Shotgun:IsRocket?ArmoryFamily.RocketLuncher:IsStorm?ArmoryFamily.StarBreaker:ArmoryFamily.Gemelas,
        Energy=Energy
    };
    public int SelectedCopies=>Copies;
    /// <summary>
    /// Shotgun, Legion and Nemesis share shotgunEnergy, rockets use rocketEnergy, Storm uses storm,
    /// and the rest use host. Because the routing depends on the flags, the flags must be set
    /// before a value is assigned.
    /// </summary>
    int Energy{get=>IsNormal||IsNemesis?shotgunEnergy:IsRocket?rocketEnergy:IsStorm?storm.Energy:host.SelectedEnergy;set{if(IsNormal||IsNemesis)shotgunEnergy=value;else if(IsRocket)rocketEnergy=value;else if(IsStorm)storm.Energy=value;else host.SelectedEnergy=value;}}
    int Stars{get=>IsNormal||IsNemesis?shotgunStars:IsRocket?rocketStars:IsStorm?storm.Stars:host.SelectedStars;set{if(IsNormal||IsNemesis)shotgunStars=value;else if(IsRocket)rocketStars=value;else if(IsStorm)storm.Stars=value;else host.SelectedStars=value;}}
    /// <summary>
    /// For shotgun-type and Nemesis weapons, maximum is derived from shotgunStars&gt;=6, so the
    /// setter does nothing for them.
    /// </summary>
    bool Maxed{get=>IsNormal||IsNemesis?shotgunStars>=6:IsRocket?rocketMaxed:IsStorm?storm.Maxed:host.SelectedMaxed;set{if(IsNormal||IsNemesis)return;if(IsRocket)rocketMaxed=value;else if(IsStorm)storm.Maxed=value;else host.SelectedMaxed=value;}}
    int Copies{get=>IsNormal||IsNemesis?shotgunCopies:IsRocket?rocketCopies:IsStorm?storm.Copies:host.SelectedCopies;set{if(IsNormal||IsNemesis)shotgunCopies=value;else if(IsRocket)rocketCopies=value;else if(IsStorm)storm.Copies=value;else host.SelectedCopies=value;}}
    /// <summary>
    /// Stats of the selected family at a given energy and star count. The Nemesis, Legion and
    /// shotgun catalogs do not take the maxed flag.
    /// </summary>
    WeaponRankSpec Spec(int energy,int stars,bool maxed=false)
    {
        if(arcoSelected)return ArcoCatalog.Spec(energy,stars,maxed);
        if(bastionSelected)return Bastion.Spec(energy,stars,maxed);
        if(prismaSelected)return PrismaCatalog.Spec(energy,stars,maxed);
        if(IsForja)return ForjaCatalog.Spec(energy,stars,maxed);
        if(IsNemesis)return NemesisCatalog.Spec(energy,stars);
        if(IsLegion)return LegionCatalog.Spec(energy,stars);
        if(IsShotgun)return ShotgunCatalog.Spec(energy,stars);
        if(IsRocket)return WeaponCatalog.FindRocket(energy,stars,maxed);
        return IsStorm?WeaponCatalog.FindStorm(energy,stars,maxed):WeaponCatalog.Find(energy,stars,maxed);
    }
    /// <summary>
    /// Saved rank of the selected family at this energy, read from mode.Hangar.
    /// </summary>
    int Rank(int energy)
    {
        if(arcoSelected)return mode.Hangar.ArcoRank(energy);
        if(bastionSelected)return mode.Hangar.BastionRank(energy);
        if(prismaSelected)return mode.Hangar.PrismaRank(energy);
        if(IsForja)return mode.Hangar.ForjaRankFor(energy);
        if(IsNemesis)return mode.Hangar.NemesisRank(energy);
        if(IsLegion)return mode.Hangar.LegionRank(energy);
        if(IsShotgun)return mode.Hangar.ShotgunRank(energy);
        if(IsRocket)return mode.Hangar.RocketStars(energy);
        return IsStorm?mode.Hangar.StormRank(energy):mode.Hangar.GeminiRank(energy);
    }
    /// <summary>
    /// Nemesis, Legion and shotgun weapons count as maximum at rank 6 or higher. The other families
    /// ask the hangar directly.
    /// </summary>
    bool Maximum(int energy)
    {
        if(arcoSelected)return mode.Hangar.ArcoAtMaximum(energy);
        if(bastionSelected)return mode.Hangar.BastionIsMaxed(energy);
        if(prismaSelected)return mode.Hangar.PrismaMaxed(energy);
        if(IsForja)return mode.Hangar.ForjaIsMaxed(energy);
        if(IsNemesis)return mode.Hangar.NemesisRank(energy)>=6;
        if(IsLegion)return mode.Hangar.LegionRank(energy)>=6;
        if(IsShotgun)return mode.Hangar.ShotgunRank(energy)>=6;
        if(IsRocket)return mode.Hangar.RocketMaxed(energy);
        return IsStorm?mode.Hangar.StormMaxed(energy):mode.Hangar.GeminiMaxed(energy);
    }
    string Family=>SelectedWeapon.FamilyName;
    HangarOrbitView orbit;
    /// <summary>
    /// Reuses a HangarOrbitView already on this object, or adds one on first use.
    /// </summary>
    HangarOrbitView Orbit
    {
        get
        {
            if(orbit==null)
            {
                orbit=GetComponent<HangarOrbitView>();
                if(orbit==null)orbit=gameObject.AddComponent<HangarOrbitView>();
            }
            return orbit;
        }
    }
    /// <summary>
    /// Whole number with the Spanish thousands separator, for example 12345 becomes "12.345".
    /// </summary>
    static string Number(int n)=>n.ToString("N0",CultureInfo.GetCultureInfo("es-ES"));
    /// <summary>
    /// Tints the white texture and restores GUI.color afterwards, so later controls keep their
    /// color.
    /// </summary>
    static void Fill(Rect r,Color c){var old=GUI.color;GUI.color=c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
    static Font menuFont;
    /// <summary>
    /// The menu font is loaded once into a static field. A new bold, non-wrapping style is built on
    /// every call.
    /// </summary>
    static void Label(Rect r,string text,int size,Color color,TextAnchor align=TextAnchor.MiddleLeft)
    {
        if(menuFont==null)menuFont=Resources.Load<Font>("UI/MenuFont");
        var style=new GUIStyle(GUI.skin.label){font=menuFont,fontSize=size,fontStyle=FontStyle.Bold,alignment=align,wordWrap=false};
        style.normal.textColor=color;GUI.Label(r,text,style);
    }
    static void Edge(Rect r,Color c,float n=2f)=>MechMenuStyle.Border(r,c,n);
    /// <summary>
    /// Selects a mech directly and pins it so hovering the list cannot replace it. draftSlot=-1
    /// makes the draft reload for the new mech.
    /// </summary>
    public void FocusMech(int slot)
    {
        Mech=slot;pendingMech=-1;mechPinned=true;draftSlot=-1;
        portraitKey=liveKey="";
    }
    /// <summary>
    /// Resets the search and scrolls the list to the top.
    /// </summary>
    public void ShowAllWeapons()
    {
        Search.ShowAll();scroll=Vector2.zero;Filters=false;message="";
    }
    /// <summary>
    /// Stages the entry on the current side and marks it dirty without saving anything. The message
    /// tells the user whether Añadir will install it or whether it must be bought first.
    /// </summary>
    public void ChooseWeapon(ArmoryEntry entry)
    {
        EnsureDraft();
        ShowTable=false;host.AttributesOpen=false;storm.Table=false;portraitKey=liveKey="";
        SelectEntryFields(entry);
        draft[Side]=entry;dirtySide[Side]=true;
        message="Vista previa: "+entry.Name+" · "+(Side==0?"izquierda":"derecha")+". "+(entry.Rank(mode.Hangar)>0?"Pulsa Añadir para confirmar.":"Debes comprarla antes de equiparla.");
    }
    /// <summary>
    /// Applies the queued mech and weapon choices outside OnGUI, so every GUI event of one frame
    /// works with the same mech and draft.
    /// </summary>
    void LateUpdate()
    {
        if(pendingMech>=0)
        {
            // In store mode the host's selected mech stays unchanged. Clearing draftSlot makes the
            // draft follow the new mech.
            Mech=pendingMech;if(!StoreMode)host.SelectedMech=Mech;pendingMech=-1;draftSlot=-1;portraitKey=liveKey="";message="";
        }
        FlushWeaponSelection();
    }
    /// <summary>
    /// The pending fields are cleared before acting, so each queued selection is applied only once.
    /// Cards from the single-side list queue no side (pendingSide -1), so the current side is kept.
    /// </summary>
    internal void FlushWeaponSelection()
    {
        if(pendingSelection!=null)
        {
            var selection=pendingSelection;
            pendingSelection=null;
            if(pendingSide>=0)
                SelectWeaponSide(pendingSide,false);
            pendingSide=-1;
            ChooseWeapon(selection);
        }
    }
    /// <summary>
    /// Accepts counts from 1 to the equipment limit at the current stars. For example, with a limit
    /// of 1 a request for 2 is rejected. With a limit of 2 and energy 6, choosing 2 reports 12
    /// energy.
    /// </summary>
    public bool ChooseCopies(int count)
    {
        int maxCopies=Spec(Energy,Stars,Maxed).EquipmentLimit;
        if(count<1 || count>maxCopies)
        {
            message="Esta arma admite un máximo de "+maxCopies+" arma"+(maxCopies==1?"":"s")+" en su nivel actual.";
            return false;
        }
        Copies=count;portraitKey=liveKey="";message="Selección: "+count+" arma"+(count==1?"":"s")+" · "+Energy*count+" de energía. Pulsa Añadir para confirmar.";return true;
    }
    /// <summary>
    /// Pending clicks are applied first, so the draft includes them. An unowned weapon is only
    /// bought, never equipped in the same call, and the user must press again to install it. An
    /// owned weapon or an empty side is committed with EquipHangarSide, after which both sides
    /// reload from the hangar.
    /// </summary>
    public bool ApplySelectedWeapon()
    {
        FlushWeaponSelection();
        EnsureDraft();
        ArmoryEntry entry=draft[Side];
        if(entry!=null && entry.Rank(mode.Hangar)<1)
        {
            // Checks the balance before dispatching, so a purchase the player cannot afford shows
            // the requirement text instead of a generic failure.
            if(mode.Hangar.Balance(entry.Currency)<entry.Price){message=ArmoryEquipmentAction.PurchaseRequirement(mode.Hangar,entry);return false;}
            bool bought=entry.IsArco?mode.BuyHangarArco(entry.Energy):entry.IsBastion?mode.BuyHangarBastion(entry.Energy):entry.IsPrisma?mode.BuyHangarPrisma(entry.Energy):entry.IsForja?mode.BuyHangarForja(entry.Energy):entry.IsNemesis?mode.BuyHangarNemesis(entry.Energy):entry.IsLegion?mode.BuyHangarLegion(entry.Energy):entry.Normal?mode.BuyHangarShotgun(entry.Energy):entry.Family==ArmoryFamily.RocketLuncher?mode.BuyHangarRocket(entry.Energy):entry.Family==ArmoryFamily.StarBreaker?mode.BuyHangarStorm(entry.Energy):mode.BuyHangarGemini(entry.Energy);
            message=bought?entry.Name+" comprada. Pulsa Añadir para instalarla.":"No se pudo completar la compra.";
            return bought;
        }
        bool result=mode.EquipHangarSide(entry,Mech,Side,out message);
        if(result)
        {
            for(int index=0;index<2;index++)
            {
                draft[index]=mode.Hangar.SideWeapon(Mech,index);
                dirtySide[index]=false;
            }
            if(entry!=null)SelectEntryFields(entry);
            portraitKey=liveKey="";
            previewProfile=null;
        }
        return result;
    }

    /// <summary>
    /// The legacy gradient is a 1x256 texture built once and stretched over the screen. Row 0 is
    /// the bottom of a Texture2D, so the darker color sits at the bottom. The texture is destroyed
    /// in OnDestroy.
    /// </summary>
    void Background()
    {
        if(ModernMechPresentation)
        {
            SettingsVisualStyle.Fill(new Rect(0,0,1920,1080),new Color(.055f,.05f,.065f));
            return;
        }
        if(background==null){background=new Texture2D(1,256);for(int y=0;y<256;y++){float v=y/255f;background.SetPixel(0,y,Color.Lerp(new Color(.055f,.052f,.145f),new Color(.105f,.13f,.29f),v));}background.Apply();}
        GUI.DrawTexture(new Rect(0,0,1920,1080),background);
        // The same four-segment glow line is drawn twice, the second copy shifted 18 pixels down.
        var glow=new Color(.19f,.36f,.64f,.22f);foreach(float offset in new[]{0,18f}){
            CombatHUD.Line(new Vector2(210,0+offset),new Vector2(620,110+offset),glow,2);
            CombatHUD.Line(new Vector2(620,110+offset),new Vector2(1000,560+offset),glow,2);
            CombatHUD.Line(new Vector2(1000,560+offset),new Vector2(280,792+offset),glow,2);
            CombatHUD.Line(new Vector2(280,792+offset),new Vector2(225,1080),glow,2);
        }
    }
    /// <summary>
    /// Three currency boxes, 200 pixels apart, starting at x=1308.
    /// </summary>
    void Wallet()
    {
        int i=0;
        foreach(string currency in new[]{"copper","silver","gold"})
        {
            Color c=currency=="gold"?new Color(.64f,.42f,.05f):currency=="silver"?new Color(.31f,.42f,.65f):new Color(.53f,.29f,.15f);
            Rect r=new Rect(1308+(i++)*200,20,190,40);Fill(r,c*.65f);Edge(r,c,2);
            Label(new Rect(r.x+11,r.y,30,r.height),currency=="gold"?"O":currency=="silver"?"P":"C",25,c*1.6f);
            Label(new Rect(r.x+44,r.y,140,r.height),Number(mode.Hangar.Balance(currency)),24,White);
        }
    }
    /// <summary>
    /// Legacy six-tab rail. Choosing tab 2 or 3 calls SelectWeaponSide with side 0 or 1 and the
    /// default reveal, so the list jumps to that side's equipped weapon.
    /// </summary>
    void Navigation()
    {
        if(ModernMechPresentation)
        {
            ModernNavigation();
            return;
        }
        string[] labels={"Resumen","Mech","Arma 1","Arma 2","Pilotos","Mods"};
        Rect rail=new Rect(12,232,210,704);Fill(rail,new Color(.13f,.22f,.38f,.96f));Edge(rail,new Color(.33f,.52f,.75f),2);
        for(int i=0;i<6;i++)
        {
            Rect r=new Rect(13,234+i*117,208,114);
            bool hover=r.Contains(Event.current.mousePosition)&&GUI.enabled;
            HangarActionUI.Round(r,i==Section?new Color(.31f,.67f,1):hover?new Color(.33f,.53f,.75f):new Color(.17f,.28f,.45f),18);
            HangarActionUI.Round(new Rect(r.x+2,r.y+2,r.width-4,r.height-4),i==Section?new Color(.13f,.35f,.61f):hover?new Color(.2f,.33f,.51f):new Color(.13f,.22f,.38f),16);
            EquipmentNavigationIcons.Draw(i,new Vector2(r.center.x,r.y+38),i==Section,hover);
            Label(new Rect(r.x,r.y+72,r.width,36),labels[i],26,i==Section||hover?White:Blue,TextAnchor.MiddleCenter);
            if(GUI.Button(r,GUIContent.none,GUIStyle.none))
            {
                Section=i;
                if(i==2||i==3)SelectWeaponSide(i-2);
                message="";
            }
        }
        if(Section==1&&ActionButton(new Rect(253,234,169,77),"Skins",new Color(.17f,.32f,.54f),28,false))skins.Open(mode,Mech);
    }

    /// <summary>
    /// In store mode only a title is drawn. Otherwise there are four tabs that behave like the
    /// legacy rail.
    /// </summary>
    void ModernNavigation()
    {
        if(StoreMode)
        {
            Label(new Rect(20,130,390,70),"TIENDA · MECHS",30,White);
            return;
        }
        string[] labels={"Resumen","Mech","Arma 1","Arma 2"};
        for(int i=0;i<labels.Length;i++)
        {
            Rect row=new Rect(13,234+i*117,208,114);
            bool hover=row.Contains(Event.current.mousePosition)&&GUI.enabled;
            bool clicked=RocketArmoryButtons.Button(row,"",i==Section||hover?1:0,26,false);
            EquipmentNavigationIcons.Draw(i,new Vector2(row.center.x,row.y+38),i==Section,hover);
            Label(new Rect(row.x,row.y+72,row.width,36),labels[i],26,White,TextAnchor.MiddleCenter);
            if(clicked)
            {
                Section=i;
                if(i==2||i==3)SelectWeaponSide(i-2);
                message="";
            }
        }
        // On phone layout the Skins button sits under the tabs instead of beside them.
        if(Section==1&&ActionButton(GoogleAccountMenu.PhoneLayout?new Rect(13,730,208,77):new Rect(253,234,169,77),"Skins",Color.white,28))
            skins.Open(mode,Mech);
    }

    /// <summary>
    /// Search results limited to the weapons that CurrentContent enables.
    /// </summary>
    List<ArmoryEntry> ModernResults()
    {
        var results=Search.Results();
        results.RemoveAll(e=>!CurrentContent.Weapon(e));
        return results;
    }
    /// <summary>
    /// Copies the live search into the staging fields before opening, so the panel starts from the
    /// current filters.
    /// </summary>
    void OpenModernFilter()
    {
        filterEnergy=Search.Energy;
        filterCategory=Search.Category;
        filterDescending=Search.Descending;
        Filters=true;
    }
    /// <summary>
    /// Modern armory. It shows the mech wearing the draft only when the mech and the current side's
    /// weapon are both owned, and otherwise it shows the lone weapon. While the filter panel is
    /// open, every control except the two list header buttons and the panel itself is disabled.
    /// </summary>
    void DrawModernArmory(WeaponRankSpec spec)
    {
        bool controlsEnabled=GUI.enabled;
        GUI.enabled=controlsEnabled&&!Filters;
        if(weaponOrbit==null)weaponOrbit=gameObject.AddComponent<HangarOrbitView>();
        Rect panel=new Rect(390,185,1120,480);
        MechMenuAppearance.Frame(new Rect(380,180,1140,500));
        bool previewing=mode.Hangar.OwnsMech(Mech)&&draft[Side]!=null&&draft[Side].Rank(mode.Hangar)>0;
        Texture preview;string subtitle;
        if(previewing)
        {
            string key=PrepareQuickPreview();
            if(!Filters)Orbit.Handle(panel,Mech,()=>{},null);
            preview=Orbit.View(mode,Mech,previewProfile,key,false);
        }
        else
        {
            if(!Filters)weaponOrbit.Handle(panel,0,()=>{},null);
            preview=draft[Side]==null?null:weaponOrbit.ViewWeapon(draft[Side]);
        }
        if(preview!=null)GUI.DrawTexture(panel,preview,ScaleMode.ScaleToFit);
        Label(new Rect(400,135,1100,45),previewing?HangarWorkshop.MechName(Mech)+" · "+draft[Side].Name+(Side==0?" · Izquierda":" · Derecha"):(draft[Side]?.Name??"Selecciona un arma"),28,Gold,TextAnchor.MiddleCenter);
        subtitle=previewing?(dirtySide[Side]?"VISTA PREVIA · Pulsa Añadir para guardar en este lado":"EQUIPAMIENTO GUARDADO")+" · Arrastra el mech para girarlo":"Arrastra el arma · 360° e inclinación ±50°";
        Label(new Rect(400,700,1100,40),subtitle,22,White,TextAnchor.MiddleCenter);
        MechMenuAppearance.Frame(new Rect(730,775,345,303));Summary(spec);SideActions();

        // The two header buttons are drawn with the outer enabled state, so the panel can still be
        // toggled and the order flipped while it is open.
        var results=ModernResults();
        GUI.enabled=controlsEnabled;
        if(Button(new Rect(1560,194,263,57),"ARMAS ▼ · "+results.Count,23,false))
        {
            if(Filters)Filters=false;else OpenModernFilter();
        }
        if(Button(new Rect(1830,194,58,57),Search.Descending?"↓":"↑",30,false))
        {Search.Descending=!Search.Descending;scroll=Vector2.zero;}
        GUI.enabled=controlsEnabled&&!Filters;
        // Measures the list with the same rules the drawing loop uses. A new energy adds a
        // 40-pixel header and restarts categories, a new category adds 32 pixels, and each result
        // adds 360 pixels for its two cards. For example, energies 4, 4, 6 with categories A, B, A
        // give 40+32+360+32+360+40+32+360=1256. Both loops must change together.
        float contentHeight=0;int previousEnergyBand=-1;ArmoryCategory previousCategory=(ArmoryCategory)(-1);
        foreach(var result in results)
        {
            if(previousEnergyBand!=result.Energy){contentHeight+=40;previousEnergyBand=result.Energy;previousCategory=(ArmoryCategory)(-1);}
            if(previousCategory!=result.Category){contentHeight+=32;previousCategory=result.Category;}
            contentHeight+=360;
        }
        // The content is at least the 585-pixel view height.
        scroll=GUI.BeginScrollView(new Rect(1560,261,341,585),scroll,new Rect(0,0,320,Mathf.Max(585,contentHeight)));
        float contentY=0;int renderedEnergyBand=-1;ArmoryCategory renderedCategory=(ArmoryCategory)(-1);
        foreach(var result in results)
        {
            if(renderedEnergyBand!=result.Energy)
            {
                Label(new Rect(10,contentY,300,38),"ϟ ENERGÍA "+result.Energy,24,Gold);
                contentY+=40;renderedEnergyBand=result.Energy;renderedCategory=(ArmoryCategory)(-1);
            }
            if(renderedCategory!=result.Category)
            {
                Label(new Rect(10,contentY,300,30),result.Category==ArmoryCategory.Missiles?"MISILES":result.CategoryName.ToUpperInvariant(),18,White);
                contentY+=32;renderedCategory=result.Category;
            }
            // Each weapon gets a left card and a right card, 180 pixels apart. A click queues that
            // weapon for that side.
            for(int side=0;side<2;side++)
            {
                Rect card=new Rect(20,contentY+3,285,172);
                bool aim=Side==side&&HangarProfile.SameWeapon(draft[side],result);
                MechMenuAppearance.Frame(card);
                if(aim)MechMenuStyle.Border(new Rect(card.x+4,card.y+4,card.width-8,card.height-8),new Color(.75f,.2f,1f),3);
                Label(new Rect(card.x+10,card.y+6,85,30),"ϟ "+result.Energy,23,Blue);
                Label(new Rect(card.x+95,card.y+6,175,30),new string('★',Mathf.Max(1,result.Rank(mode.Hangar))),19,Gold,TextAnchor.MiddleRight);
                Texture2D icon=Resources.Load<Texture2D>(result.PreviewResource);
                if(icon!=null)ArmoryArtwork.Draw(new Rect(card.x+40,card.y+30,205,80),icon,result.PreviewResource);
                Label(new Rect(card.x+5,card.y+111,275,28),result.Name,21,White,TextAnchor.MiddleCenter);
                Label(new Rect(card.x+5,card.y+139,275,27),side==0?"Izquierda":"Derecha",18,Blue,TextAnchor.MiddleCenter);
                if(GUI.Button(card,GUIContent.none,GUIStyle.none))
                    PreviewWeaponFromList(result,side,true);
                contentY+=180;
            }
        }
        if(results.Count==0)Paragraph(new Rect(20,30,280,130),"No hay armas habilitadas con estos filtros.",22,White);
        GUI.EndScrollView();
        GUI.enabled=controlsEnabled;
        // The filter panel is drawn after the list so it covers it, with controls enabled again.
        if(Filters)DrawModernFilter();
        if(message.Length>0)Paragraph(new Rect(390,745,1100,40),message,19,Gold);
    }
    /// <summary>
    /// Edits only the staged filter values. LIMPIAR resets the staged values, × closes without
    /// applying, and APLICAR copies the staged values into Search and scrolls the list to the top.
    /// </summary>
    void DrawModernFilter()
    {
        drawingFilters=true;
        MechMenuAppearance.Frame(FilterArea);
        Label(new Rect(1575,270,270,38),"FILTROS DE ARMAS",23,White);
        if(Button(new Rect(1850,268,42,40),"×",23,false))Filters=false;
        Label(new Rect(1575,320,305,30),"ORDEN POR ENERGÍA",20,Gold);
        if(Button(new Rect(1570,354,162,53),"Menor a mayor",16,!filterDescending,false))filterDescending=false;
        if(Button(new Rect(1732,354,162,53),"Mayor a menor",16,filterDescending,false))filterDescending=true;
        Label(new Rect(1575,415,305,30),"ENERGÍA",20,Gold);
        // Energy value 0 means no energy filter. The seven buttons wrap three per row.
        int[] energies={0,4,6,8,10,12,16};
        for(int index=0;index<energies.Length;index++)
            if(Button(new Rect(1570+index%3*108,451+index/3*46,106,43),energies[index]==0?"Todas":energies[index].ToString(),18,filterEnergy==energies[index],false))
                filterEnergy=energies[index];
        Label(new Rect(1575,595,305,30),"CATEGORÍA",20,Gold);
        // Categories and their labels are matched by index, two buttons per row.
        ArmoryCategory[] categories={ArmoryCategory.All,ArmoryCategory.Guided,ArmoryCategory.Automatic,ArmoryCategory.Shotguns,ArmoryCategory.Missiles,ArmoryCategory.Energy};
        string[] categoryNames={"Todas","Guiadas","Automáticas","Perdigones","Misiles","Fabricación"};
        for(int index=0;index<categories.Length;index++)
            if(Button(new Rect(1570+index%2*162,630+index/2*50,160,47),categoryNames[index],17,filterCategory==categories[index],false))
                filterCategory=categories[index];
        if(Button(new Rect(1570,818,160,60),"LIMPIAR",20,false))
        {
            filterEnergy=0;filterCategory=ArmoryCategory.All;filterDescending=false;
        }
        if(Button(new Rect(1732,818,160,60),"APLICAR",20,true))
        {
            Search.Energy=filterEnergy;Search.Category=filterCategory;Search.Descending=filterDescending;scroll=Vector2.zero;Filters=false;
        }
        drawingFilters=false;
    }

    /// <summary>
    /// Legacy weapon view. It shows the draft weapon on a turntable beside a portrait of the target
    /// mech and its energy capacity. For an empty side, mech 8 names its built-in machine gun, and
    /// mech 4 shows the portrait of slot 1.
    /// </summary>
    void RenderEquipment(WeaponRankSpec spec)
    {
        if(weaponOrbit==null)weaponOrbit=gameObject.AddComponent<HangarOrbitView>();
        Rect view=new Rect(440,175,710,490);
        if(!Filters)weaponOrbit.Handle(view,0,()=>{},null);
        Texture preview=draft[Side]==null?null:weaponOrbit.ViewWeapon(draft[Side]);
        if(preview!=null)GUI.DrawTexture(view,preview,ScaleMode.ScaleToFit);
        Label(new Rect(440,140,710,45),draft[Side]?.Name??(Mech==8?"Ametralladora de serie 6":"Sin arma en este lado"),29,Gold,TextAnchor.MiddleCenter);
        Rect panel=new Rect(1170,190,320,440);HangarActionUI.Round(panel,new Color(.075f,.14f,.25f,.96f),20);
        Label(new Rect(1180,205,300,40),"MECH DE DESTINO",23,Blue,TextAnchor.MiddleCenter);
        Texture2D target=CatalogPortrait(Mech==4?1:Mech);
        if(target!=null)GUI.DrawTexture(new Rect(1195,250,270,255),target,ScaleMode.ScaleToFit);
        Paragraph(new Rect(1185,510,290,65),HangarWorkshop.MechName(Mech),23,White);
        Label(new Rect(1185,580,290,35),"Capacidad: "+EquipmentEconomy.MechCapacity(Mech,mode.Hangar)+" energía",21,Blue,TextAnchor.MiddleCenter);
        Label(new Rect(440,740,1060,35),"Arrastra el arma · 360° e inclinación ±50°",22,Blue,TextAnchor.MiddleCenter);
    }
    /// <summary>
    /// True only for a mech that does not use rockets, is equipped, and whose Storm usage and
    /// installed energy match the selected family and the given energy.
    /// </summary>
    bool Equipped(int energy)
    {
        return !mode.Hangar.UsesRocket(Mech) && mode.Hangar.Equipped[Mech] && mode.Hangar.UsesStorm(Mech)==IsStorm
            && (IsStorm?mode.Hangar.StormEnergy(Mech):mode.Hangar.GemelasEnergy(Mech))==energy;
    }
    Texture2D Preview(int energy)=>Resources.Load<Texture2D>(IsStorm?"UI/StarBreakerPreview":"UI/GeminisPreview"+energy);
    /// <summary>
    /// Legacy list. Each result has one card at a 203-pixel spacing, matching the non-quick scroll
    /// in SelectWeaponSide. A click queues the weapon without a side, so it is applied to the
    /// current side.
    /// </summary>
    void Inventory()
    {
        var results=Search.Results();
        int shown=results.Count;
        if(Button(new Rect(1560,194,263,57),"▼  Resultados: "+shown,25,false))Filters=!Filters;
        if(Button(new Rect(1830,194,58,57),Search.Descending?"↓":"↑",30,false)){Search.Descending=!Search.Descending;scroll=Vector2.zero;}
        Rect view=new Rect(1560,261,341,592);
        scroll=GUI.BeginScrollView(view,scroll,new Rect(0,0,320,shown*203));
        int index=0;foreach(var result in results){
            int energy=result.Energy;int rank=Mathf.Max(1,result.Rank(mode.Hangar));bool maxed=result.Maxed(mode.Hangar);

            Rect card=new Rect(35,index++*203+5,265,188);
            // A card is highlighted when its family and energy match the current selection fields,
            // not the draft.
            bool selected=result.Family==SelectedWeapon.Family&&energy==Energy;
            bool hover=!Filters&&card.Contains(Event.current.mousePosition);
            Color edge=result.Epic?new Color(.23f,.78f,.43f):new Color(1,.79f,.35f);
            HangarActionUI.Round(new Rect(card.x-3,card.y-3,card.width+6,card.height+6),selected?new Color(.42f,.82f,1):edge,21);
            HangarActionUI.Round(card,Color.Lerp(result.Epic?new Color(.055f,.29f,.15f):new Color(.5f,.29f,.075f),Color.white,hover?.14f:0),19);
            Label(new Rect(card.x+12,card.y+2,82,35),"ϟ "+energy,27,edge);
            Label(new Rect(card.x+94,card.y+3,157,29),new string('★',rank),20,maxed?new Color(.96f,.32f,1):new Color(1,.84f,.22f),TextAnchor.MiddleRight);
            Texture2D image=Resources.Load<Texture2D>(result.PreviewResource);
            if(image!=null){if(result.IsLegion)ArmoryArtwork.Draw(new Rect(card.x+15,card.y+33,235,97),image,result.PreviewResource);else GUI.DrawTexture(new Rect(card.x+15,card.y+33,235,105),image,ScaleMode.ScaleToFit);}
            Label(new Rect(card.x+10,card.y+132,245,26),result.Name,21,Color.white,TextAnchor.MiddleCenter);
            Label(new Rect(card.x+10,card.y+159,245,23),selected?(result.Equipped(mode.Hangar,Mech)?"Seleccionada · Equipada":"Seleccionada · "+result.CategoryName):(result.Equipped(mode.Hangar,Mech)?"Equipado · "+result.CategoryName:result.CategoryName),17,edge,TextAnchor.MiddleCenter);
            if(!Filters&&GUI.Button(card,GUIContent.none,GUIStyle.none))
                pendingSelection=result;
        }
        if(shown==0)Label(new Rect(0,25,320,85),"No hay armas con estos filtros",20,Blue,TextAnchor.MiddleCenter);
        GUI.EndScrollView();
    }
    /// <summary>
    /// Stats panel for the current side. An empty side gets an explanation, with a special text for
    /// mech 8's built-in gun. Prisma, Bastion and Arco get a short sheet without a table button,
    /// and the other families get four stat rows and a button that opens the table.
    /// </summary>
    void Summary(WeaponRankSpec spec)
    {
        if(draft[Side]==null)
        {
            HangarActionUI.Round(new Rect(744,782,321,180),new Color(.075f,.14f,.25f),18);
            Paragraph(new Rect(764,802,281,140),Mech==8?"Ametralladora original de serie: 6 de energía. Selecciona otra arma para sustituirla. Las dos posiciones son intercambiables; no hay lanzadores superiores fijos.":"Sin arma "+(Side==0?"izquierda":"derecha")+".\nSelecciona una en la armería o pulsa Equipar para confirmar que este lado quede vacío.",21,Blue);
            return;
        }
        Rect r=new Rect(744,782,321,294);Fill(r,new Color(.06f,.05f,.075f,.98f));Edge(r,new Color(.65f,.18f,.9f),2);
        Label(new Rect(r.x+12,r.y+5,300,39),Family+" "+Energy,25,IsNormal?Blue:(IsRocket||IsNemesis)?EquipmentEconomy.RarityColor("Diferente"):Gold);
        if(prismaSelected||bastionSelected||arcoSelected)
        {
            Paragraph(new Rect(r.x+12,r.y+51,296,185),$"Láser de nanobots · Exclusivo\nDaño por carga: {Number(spec.MagazineDamage)}\nAlcance: {spec.MaximumRange} m\nRecarga: {spec.ReloadSeconds} s",21,Blue);
            return;
        }
        // The label and value of the first row depend on the family. Rockets, Forja, shotgun types
        // and Nemesis show magazine or cycle damage, and the rest show Power.
        string[] names={IsNemesis?"Daño / ciclo":IsLegion?"Daño / cargador":IsShotgun?"Daño / descarga":IsRocket||IsForja?"Daño / cargador":"Poder",IsShotgun?"Daño / cañón":"Daño / disparo","Alcance máximo","Recarga"};
        string[] values={Number(IsRocket||IsForja||IsNormal||IsNemesis?spec.MagazineDamage:spec.Power),Number(spec.DamagePerMissile),spec.MaximumRange+"m",spec.ReloadSeconds+"s"};
        for(int i=0;i<4;i++){Fill(new Rect(r.x+10,r.y+48+i*40,300,35),new Color(.025f,.02f,.035f));Label(new Rect(r.x+20,r.y+48+i*40,203,35),names[i],19,Blue);Label(new Rect(r.x+218,r.y+48+i*40,83,35),values[i],22,White,TextAnchor.MiddleRight);}
        if(Button(new Rect(r.x+10,r.y+216,300,61),IsForja?"Ver atributos · Exclusiva":IsNemesis?"Ver atributos · Diferente":IsNormal?"Ver atributos · Común":IsRocket?"Ver arma y atributos":IsStorm?"◉  Misiles explosivos":"◉  Misiles guiados",22,false))
        {
            // In the legacy style rockets open host page 3 instead of the table here.
            if(IsRocket&&!ModernMechPresentation){host.Page=3;return;}else ShowTable=true;
        }
    }
    /// <summary>
    /// Legacy action column, driven by SelectedWeapon (the selection fields) rather than the draft.
    /// It shows the equip or buy button, an upgrade button on tab 0 when below maximum, and buttons
    /// for 1 or 2 copies.
    /// </summary>
    void Actions(WeaponRankSpec spec)
    {
        ArmoryEntry entry=SelectedWeapon;
        bool equipped=entry.Rank(mode.Hangar)>0;string reason=equipped?ArmoryEquipmentAction.EquipRequirement(mode.Hangar,entry,Mech,Copies):ArmoryEquipmentAction.PurchaseRequirement(mode.Hangar,entry);
        Paragraph(new Rect(1560,866,328,86),reason.Length>0?reason:ArmoryEquipmentAction.AlreadyEquipped(mode.Hangar,entry,Mech,Copies)?"Esta arma ya está equipada.":"Seleccionada: "+entry.Name+". Pulsa Añadir.",19,reason.Length>0?Gold:Blue);
        if(Button(new Rect(1560,966,328,84),equipped?"Equipar":"Comprar · "+entry.Price+" "+EquipmentEconomy.CurrencyName(entry.Currency),equipped?32:24,true))ApplySelectedWeapon();
        if(Section==0&&equipped&&!Maximum(Energy))
        {
            int next=Rank(Energy)+1;GUI.enabled=IsNemesis?NemesisCatalog.CanUpgrade(mode.Hangar,next):IsNormal?ShotgunCatalog.CanUpgrade(mode.Hangar,next):EquipmentEconomy.CanUpgradeWeapon(mode.Hangar,next,Energy);
            if(Button(new Rect(1136,963,365,63),"Mejorar · "+WeaponUpgradeCost(entry,mode.Hangar),20,false))
            {
                // After a successful upgrade, Stars and Maxed are read back from the hangar so the
                // fields match the saved rank.
                if((arcoSelected?mode.UpgradeHangarArco(Energy):bastionSelected?mode.UpgradeHangarBastion(Energy):prismaSelected?mode.UpgradeHangarPrisma(Energy):IsForja?mode.UpgradeHangarForja(Energy):IsNemesis?mode.UpgradeHangarNemesis(Energy):IsLegion?mode.UpgradeHangarLegion(Energy):IsShotgun?mode.UpgradeHangarShotgun(Energy):IsRocket?mode.UpgradeHangarRocket(Energy):IsStorm?mode.UpgradeHangarStorm(Energy):mode.UpgradeHangarGemini(Energy)))
                {Stars=Rank(Energy);Maxed=Maximum(Energy);portraitKey=liveKey="";message="Mejora guardada.";}
            }
            GUI.enabled=true;
        }
        Label(new Rect(1136,811,365,45),"Cantidad de armas",22,Blue,TextAnchor.MiddleCenter);
        for(int copy=1;copy<=2;copy++)if(Button(new Rect(1136+(copy-1)*185,866,175,53),copy+" arma"+(copy==2?"s":"")+(Copies==copy?" ✓":""),23,Copies==copy,false))ChooseCopies(copy);
    }
    /// <summary>
    /// Per-slot portrait cache with the skin key each portrait was made for, indexed by mech slot 0
    /// to 12.
    /// </summary>
    readonly Texture2D[]catalogPortraits=new Texture2D[13];readonly string[]catalogKeys=new string[13];
    /// <summary>
    /// Crops a thumbnail to its visible pixels. The first call for a texture scans for alpha above
    /// 24, pads the box by 4 pixels and keeps it as UV coordinates. For example, a 256x128 image
    /// visible at x 50-150 and y 20-100 becomes 46-154 and 16-104. A fully transparent image draws
    /// nothing and is not cached.
    /// </summary>
    void DrawOctopusThumbnail(Rect area,Texture2D image)
    {
        if(octopusThumbnail!=image)
        {
            Color32[]pixels=image.GetPixels32();
            int minX=image.width,maxX=-1,minY=image.height,maxY=-1;
            for(int y=0;y<image.height;y++)for(int x=0;x<image.width;x++)
                if(pixels[y*image.width+x].a>24){minX=Mathf.Min(minX,x);maxX=Mathf.Max(maxX,x);minY=Mathf.Min(minY,y);maxY=Mathf.Max(maxY,y);}
            if(maxX<minX)return;
            minX=Mathf.Max(0,minX-4);maxX=Mathf.Min(image.width-1,maxX+4);minY=Mathf.Max(0,minY-4);maxY=Mathf.Min(image.height-1,maxY+4);
            octopusThumbnailUV=new Rect((float)minX/image.width,(float)minY/image.height,(float)(maxX-minX+1)/image.width,(float)(maxY-minY+1)/image.height);
            octopusThumbnail=image;
        }
        Rect uv=octopusThumbnailUV;
        // Fits the cropped area into the rectangle and centers it. With the example above the
        // aspect is 109/89 (about 1.22), so in a 183x113 area it is about 138 wide and 113 high.
        float aspect=image.width*uv.width/(image.height*uv.height),width=Mathf.Min(area.width,area.height*aspect),height=width/aspect;
        GUI.DrawTextureWithTexCoords(new Rect(area.center.x-width*.5f,area.center.y-height*.5f,width,height),image,uv);
    }
    Texture2D octopusThumbnail;Rect octopusThumbnailUV;
    /// <summary>
    /// Regenerates a slot's portrait only when its skin, serialized to JSON, changes. The old
    /// texture is destroyed first.
    /// </summary>
    Texture2D CatalogPortrait(int slot)
    {
        string key=JsonUtility.ToJson(mode.Hangar.Skin(slot));
        if(catalogPortraits[slot]==null||catalogKeys[slot]!=key)
        {
            if(catalogPortraits[slot]!=null)Destroy(catalogPortraits[slot]);
            catalogPortraits[slot]=mode.Arena.Loadout.CatalogPortrait(slot);
            catalogKeys[slot]=key;
        }
        return catalogPortraits[slot];
    }
    /// <summary>
    /// Like Label, but wrapped, aligned top-left and not bold.
    /// </summary>
    static void Paragraph(Rect r,string text,int size,Color color)
    {
        if(menuFont==null)menuFont=Resources.Load<Font>("UI/MenuFont");
        var style=new GUIStyle(GUI.skin.label){font=menuFont,fontSize=size,wordWrap=true,alignment=TextAnchor.UpperLeft};
        style.normal.textColor=color;GUI.Label(r,text,style);
    }
    internal static bool MechPreviewShowsEquipment(HangarProfile profile,int slot)
        =>profile!=null&&profile.OwnsMech(slot);
    /// <summary>
    /// True when place is a valid unlocked hangar place holding some other mech. An empty place
    /// also counts, because MechAt then returns a negative value.
    /// </summary>
    internal static bool IsMechReplacementPreview(HangarProfile profile,int slot,int place)
    {
        if(profile==null||place<0||place>=profile.UnlockedSlots)return false;
        int owned=profile.MechAt(place);
        return owned!=slot;
    }
    /// <summary>
    /// Owned mechs are keyed by the whole profile, so any equipment change redraws them. Catalog
    /// mechs are keyed only by their skin.
    /// </summary>
    internal static string MechPreviewKey(HangarProfile profile,int slot)
        =>MechPreviewShowsEquipment(profile,slot)?"equipped-catalog:"+slot+":"+JsonUtility.ToJson(profile):"catalog:"+slot+":"+JsonUtility.ToJson(profile.Skin(slot));
    /// <summary>
    /// Mech list and preview. If the current mech is not in the visible list, it switches to the
    /// first entry and unpins.
    /// </summary>
    void Mechs()
    {
        int[] owned=VisibleMechs(mode.Hangar,StoreMode);
        if(owned.Length==0)
        {
            pendingMech=-1;
            MechMenuAppearance.Frame(new Rect(428,190,1084,497));
            Label(new Rect(450,355,1040,70),StoreMode?"Ya tienes todos los mechs disponibles":"Todavía no tienes mechs adquiridos",30,White,TextAnchor.MiddleCenter);
            Label(new Rect(450,440,1040,55),StoreMode?"Los encontrarás en el menú Mechs.":"Visita la Tienda del hangar para obtener uno.",24,Blue,TextAnchor.MiddleCenter);
            return;
        }
        if(Array.IndexOf(owned,Mech)<0)
        {
            Mech=owned[0];pendingMech=-1;draftSlot=-1;portraitKey=liveKey="";mechPinned=false;
        }
        MechCatalogInfo.Entry info=MechCatalogInfo.For(Mech,mode.Hangar);Color color=EquipmentEconomy.RarityColor(info.Rarity);
        Rect mainArea=new Rect(440,150,1060,525);
        if(ModernMechPresentation)MechMenuAppearance.Frame(new Rect(428,190,1084,497));
        Orbit.Handle(mainArea,Mech,()=>{},null);
        // Mech 10 is always previewed from the saved hangar. Other mechs use the draft preview
        // while it has unsaved changes.
        HangarProfile preview=Mech==10?mode.Hangar:MechInspectionProfile();
        bool replacement=IsMechReplacementPreview(mode.Hangar,Mech,host.EditingHangarPlace);
        // The last argument asks for the body only in store mode, for a replacement preview, or
        // for an unowned mech.
        Texture mech=Orbit.View(mode,Mech,preview,(replacement?"replacement-body:":"")+MechPreviewKey(preview,Mech),StoreMode||replacement||!MechPreviewShowsEquipment(mode.Hangar,Mech));
        if(mech!=null)GUI.DrawTexture(mainArea,mech,ScaleMode.ScaleToFit);
        Label(new Rect(1560,200,330,55),(StoreMode?"Disponibles: ":"Adquiridos: ")+owned.Length,27,Blue);
        Rect row=new Rect(1560,261,341,StoreMode?685:600);Vector2 oldScroll=mechScroll;
        // Counted only on repaint events where the pointer moved inside the list, so a still
        // pointer does not change the selection.
        bool userScroll=Event.current.type==EventType.Repaint&&row.Contains(Event.current.mousePosition)&&lastMechPointer!=Event.current.mousePosition;
        if(Event.current.type==EventType.Repaint)lastMechPointer=Event.current.mousePosition;
        mechScroll=GUI.BeginScrollView(row,mechScroll,new Rect(0,0,320,owned.Length*188));
        int rowIndex=0;
        foreach(int slot in owned)
        {
            MechCatalogInfo.Entry item=MechCatalogInfo.For(slot,mode.Hangar);
            Color rare=EquipmentEconomy.RarityColor(item.Rarity);
            Rect card=new Rect(30,3+rowIndex++*188,285,178);
            bool hover=card.Contains(Event.current.mousePosition);
            if(ModernMechPresentation)
            {
                MechMenuAppearance.Frame(new Rect(card.x-3,card.y-3,card.width+6,card.height+6));
                if(slot==Mech)MechMenuStyle.Border(new Rect(card.x+3,card.y+3,card.width-6,card.height-6),new Color(.72f,.18f,1f),3f);
            }
            else
            {
                HangarActionUI.Round(new Rect(card.x-3,card.y-3,card.width+6,card.height+6),slot==Mech?new Color(.43f,.87f,1):rare,22);
                HangarActionUI.Round(card,Color.Lerp(new Color(.055f,.09f,.17f),rare,hover?.48f:.32f),19);
            }
            Texture2D thumb=CatalogPortrait(slot);
            if(thumb!=null)
            {
                Rect thumbArea=new Rect(card.x+51,card.y+7,183,113);
                if(slot==2)DrawOctopusThumbnail(thumbArea,thumb);
                else GUI.DrawTexture(thumbArea,thumb,ScaleMode.ScaleToFit);
            }
            Label(new Rect(card.x+7,card.y+119,270,28),item.Name,18,White,TextAnchor.MiddleCenter);
            HangarActionUI.Round(new Rect(card.x+5,card.y+147,card.width-10,28),new Color(.035f,.06f,.11f,.75f),10);
            Label(new Rect(card.x+7,card.y+146,270,32),StoreMode?item.PriceLabel:"ADQUIRIDO",21,rare,TextAnchor.MiddleCenter);
            if(mode.Hangar.PlaceOf(slot)>=0)Label(new Rect(card.x+249,card.y+9,30,30),"✓",23,White,TextAnchor.MiddleCenter);
            // Until a card is clicked, hovering a card while moving the pointer or scrolling
            // previews that mech.
            if(!mechPinned&&hover&&(userScroll||oldScroll!=mechScroll))
                pendingMech=slot;
            if(GUI.Button(card,GUIContent.none,GUIStyle.none))
            {
                mechPinned=true;pendingMech=slot;
            }
        }
        GUI.EndScrollView();

        MechDetails(info,color);
        bool owns=mode.Hangar.OwnsMech(Mech);
        int assignedPlace=host.EditingHangarPlace;
        // && binds tighter than ||, so the button is enabled for an owned mech, or for one with a
        // known price the player can afford.
        GUI.enabled=owns||info.Price>=0&&mode.Hangar.Balance(info.Currency)>=info.Price;
        string label=owns?(assignedPlace<0?"Ver equipamiento":"Añadir al espacio "+(assignedPlace+1)):(info.Price<0?"Precio pendiente":info.Price==0?"Obtener gratis":"Comprar · "+info.PriceLabel);
        if(ActionButton(new Rect(1520,956,380,94),label,new Color(.95f,.6f,.045f),24,true))
        {
            if(!owns)
            {
                // Buying only adds the mech to the inventory. Placing it needs another press with
                // a hangar place chosen.
                if(mode.BuyHangarMech(Mech)){portraitKey="";message="Comprado: ya está en tu inventario. Elige un espacio del hangar para colocarlo.";}
                else message="No se pudo completar la compra.";
            }
            else if(assignedPlace<0)
            {
                // Owned mech with no target place: it is selected and the view goes to the first
                // weapon tab.
                host.SelectedMech=Mech;
                Section=2;
                portraitKey="";
            }
            else if(mode.SetHangarMech(assignedPlace,Mech)){host.SelectedMech=Mech;Section=1;host.Page=0;draftSlot=-1;portraitKey=liveKey="";message="Mech colocado en el espacio "+(assignedPlace+1)+".";}
            else message="Este mech ya está en otro espacio o no puede colocarse aquí.";
        }
        GUI.enabled=true;
        Label(new Rect(440,1040,1060,36),message,20,Gold,TextAnchor.MiddleCenter);
    }
    /// <summary>
    /// Shows where the mech is placed and a remove button, enabled only when the mech has a place.
    /// After removal the draft is reloaded and the Mech tab is shown.
    /// </summary>
    void DrawHangarMechAction()
    {
        if(StoreMode)return;
        int current=mode.Hangar.PlaceOf(Mech);
        int target=host.EditingHangarPlace;
        string assignment=current>=0?"EN HANGAR · ESPACIO "+(current+1)+" · "+HangarWorkshop.MechName(Mech):target>=0?"DESTINO · ESPACIO "+(target+1)+" · "+(mode.Hangar.MechAt(target)>=0?HangarWorkshop.MechName(mode.Hangar.MechAt(target)):"VACÍO"):"MECH SIN ASIGNAR AL HANGAR";
        if(Section==1)Label(new Rect(440,110,1050,34),assignment,19,Gold,TextAnchor.MiddleCenter);
        bool enabled=GUI.enabled;GUI.enabled=enabled&&current>=0;
        bool remove=Button(Section==1?new Rect(1560,876,328,70):GoogleAccountMenu.PhoneLayout?new Rect(13,810,208,80):new Rect(253,332,169,80),"Quitar mech",Section==1?24:20,false);
        GUI.enabled=enabled;
        if(remove&&current>=0&&mode.RemoveHangarMech(current)){Section=1;draftSlot=-1;portraitKey=liveKey="";message=HangarWorkshop.MechName(Mech)+" retirado del espacio "+(current+1)+". Puedes seleccionar otro mech de la lista.";}
    }

    /// <summary>
    /// Mech info panel with four stats, ability text, an optional attribute table button and an
    /// upgrade button.
    /// </summary>
    void MechDetails(MechCatalogInfo.Entry info,Color color)
    {
        Rect panel=new Rect(440,718,1060,319);
        if(ModernMechPresentation)MechMenuAppearance.Frame(new Rect(426,704,1088,347));
        else
        {
            Fill(panel,new Color(.1f,.17f,.29f,.97f));Edge(panel,Color.Lerp(color,Color.white,.15f),2);Fill(new Rect(panel.x+2,panel.y+2,6,panel.height-4),color);
        }
        Label(new Rect(463,726,765,37),info.Name,27,White);
        Label(new Rect(1240,726,236,37),EquipmentEconomy.CategoryName(info.Rarity).ToUpperInvariant(),24,color,TextAnchor.MiddleRight);
        Label(new Rect(463,764,510,27),info.Role,18,Blue);
        Label(new Rect(1120,764,356,27),mode.Hangar.OwnsMech(Mech)?"EN TU INVENTARIO":info.PriceLabel,20,color,TextAnchor.MiddleRight);
        string[] stats={"RESISTENCIA · HP","CAPACIDAD DE ENERGÍA","VELOCIDAD","PODER"},
        values={Number(info.HP),info.Energy>0?info.Energy.ToString():"Por confirmar",info.Speed.ToString("0.#",CultureInfo.GetCultureInfo("es-ES"))+" km/h",info.Power.HasValue?Number(info.Power.Value):"Por confirmar"};
        for(int i=0;i<4;i++)
        {
            float x=463+(i%2)*252,y=801+(i/2)*65;
            Fill(new Rect(x,y,241,59),ModernMechPresentation?new Color(.025f,.022f,.035f):new Color(.055f,.105f,.19f));
            Label(new Rect(x+10,y+3,221,22),stats[i],15,Blue);
            Label(new Rect(x+10,y+25,221,30),values[i],23,White);
        }
        Label(new Rect(463,937,493,28),info.Rank,22,(Mech==0&&mode.Hangar.AngelMaxed)?new Color(.96f,.32f,1):Gold);
        Label(new Rect(990,800,488,31),info.Ability,23,color);
        Paragraph(new Rect(990,837,488,72),info.Description,19,White);
        Label(new Rect(990,909,488,29),"Recarga: "+info.Recharge+" s · Duración: "+info.Duration+" s",20,Blue);
        Paragraph(new Rect(990,951,488,70),info.Effect,18,Blue);
        // Only mechs 0, 3 and 5 have attribute tables.
        if(Mech==0||Mech==3||Mech==5)if(ActionButton(new Rect(463,978,203,45),"Ver atributos",new Color(.17f,.32f,.54f),20,false))ShowMechTable=true;
        // Mechs in MechRoster.Added, except mech 9, are priced by StarterMechs. All others use
        // EquipmentEconomy with energy 0.
        bool maximum=mode.Hangar.MechMaxed(Mech);GUI.enabled=mode.Hangar.OwnsMech(Mech)&&!maximum&&(MechRoster.Added(Mech)&&Mech!=9?StarterMechs.CanUpgrade(mode.Hangar,Mech,mode.Hangar.MechStars(Mech)+1):EquipmentEconomy.CanUpgrade(mode.Hangar,mode.Hangar.MechStars(Mech)+1,0));
        if(ActionButton(new Rect(679,978,277,45),maximum?"Mech al máximo":"Mejorar · "+(MechRoster.Added(Mech)&&Mech!=9?StarterMechs.UpgradeLabel(Mech,mode.Hangar.MechStars(Mech)+1):EquipmentEconomy.UpgradeLabel(mode.Hangar.MechStars(Mech)+1,0)),new Color(.17f,.32f,.54f),16,false)&&mode.UpgradeHangarMech(Mech))message="Mech actualizado.";
        GUI.enabled=true;
    }

    void AttributeBackdrop(){ Fill(new Rect(12,145,1888,908),new Color(.035f,.03f,.045f,.99f));MechMenuAppearance.Frame(new Rect(12,145,1888,908));Fill(new Rect(32,210,1850,3),new Color(.65f,.12f,.9f));}
    void AttributeDivider(float y)=>Fill(new Rect(32,y-1,1845,1),new Color(.27f,.23f,.32f,.5f));
    void AttributeColumn(float x,float y,float height,bool selected)
    {
        Rect body=new Rect(x+4,y,210,height);
        Fill(body,selected?new Color(.2f,.065f,.29f,.85f):new Color(.065f,.06f,.085f,.94f));
        MechMenuStyle.Border(body,selected?new Color(.76f,.22f,1f):new Color(.3f,.25f,.36f),selected?3:1);
        Fill(new Rect(body.x+2,body.y+2,body.width-4,6),selected?new Color(.8f,.25f,1f):new Color(.4f,.31f,.48f));
    }
    /// <summary>
    /// Full-screen progression table with seven columns 218 pixels apart. Columns 0 to 5 are 1 to 6
    /// stars, and column 6 is the maxed 6-star rank for the Guardián and Ángel layouts.
    /// </summary>
    void MechTable()
    {
        AttributeBackdrop();if(Button(new Rect(1730,159,145,48),"Cerrar",24,false))ShowMechTable=false;
        if(Mech==5)
        {
            Label(new Rect(32,156,1500,45),"PIONERO · RESISTENCIA DEL ESCUDO",24,White);
            string[] empty={"Rango","Capacidad Energía","HP del mech","Control de vuelo","Coste de frenado","Recarga al aterrizar","Duración"};
            for(int i=0;i<empty.Length;i++){float y=225+i*108;AttributeDivider(y+108);Label(new Rect(32,y,347,108),empty[i],23,Gold);}
            // For mech 5 the seventh column repeats 6 stars without a maxed variant, and no column
            // is highlighted.
            for(int j=0;j<7;j++)
            {
                int visualStar=Mathf.Min(6,j+1);DeathAngelRank rank=StarterMechs.Rank(Mech,visualStar);
                float x=383+j*218;AttributeColumn(x,225,756,false);
                string[] values={new string('★',visualStar),rank.Energy.ToString(),Number(rank.HP),"WASD","0,6 s",CometaFlight.Recharge(visualStar)+" s",CometaFlight.Duration(visualStar,false).ToString("0.0",CultureInfo.GetCultureInfo("es-MX"))+" s"};
                for(int r=0;r<7;r++)Label(new Rect(x+13,225+r*108,198,108),values[r],r==6?19:25,r==0?j==6?new Color(1,.3f,.92f):Gold:Blue);
            }
            return;
        }
        bool guardian=Mech==3;
        int rowHeight=guardian?95:76;
        Label(new Rect(32,156,1500,45),guardian?"GUARDIÁN · PROGRESIÓN POR ESTRELLAS":"ÁNGEL DE LA MUERTE · ATRIBUTOS",24,White);
        string[] rows=guardian?new[]{"Rango","Capacidad Energía","HP","Velocidad al caminar","Velocidad con turbo","Recarga de Habilidad","Duración de Habilidad","Recorrido de Barrera"}:new[]{"Rango","Capacidad Energía","HP","Velocidad","Poder","Recarga de Habilidad","Duración de Habilidad","Duración Invulnerabilidad","Impulso de Velocidad","Recuperación de HP"};
        for(int i=0;i<rows.Length;i++){float y=225+i*rowHeight;AttributeDivider(y+rowHeight);Label(new Rect(32,y,347,rowHeight),rows[i],23,Gold);}
        for(int j=0;j<7;j++)
        {
            DeathAngelRank r=guardian?MechProgression.Rank(3,Mathf.Min(6,j+1),j==6):DeathAngelStats.Rank(Mathf.Min(6,j+1),j==6);
            // The highlighted column is the one whose stars and maxed flag equal the mech's saved
            // values.
            float x=383+j*218;bool selectedColumn=r.Stars==mode.Hangar.MechStars(Mech)&&r.Maxed==mode.Hangar.MechMaxed(Mech);
            AttributeColumn(x,220,rows.Length*rowHeight+5,selectedColumn);
            // The turbo speed is the walking speed times 1.2, so 30 km/h shows as 36.
            string[] values=guardian?new[]{new string('★',r.Stars),r.Energy.ToString(),Number(r.HP),$"{r.SpeedKmh} km/h",(r.SpeedKmh*1.2f).ToString("0.#",CultureInfo.GetCultureInfo("es-ES"))+" km/h","12 s","8 s","40 m"}:new[]{new string('★',r.Stars),r.Energy.ToString(),Number(r.HP),$"{r.SpeedKmh} km/h",r.Power.ToString(),r.Recharge+" s",r.Duration+" s",r.Invulnerability+" s","+60%","5%"};
            for(int k=0;k<values.Length;k++)
            {
                Rect cell=new Rect(x+13,225+k*rowHeight,198,rowHeight);
                Label(cell,values[k],25,k==0?(j==6?new Color(1,.3f,.92f):Gold):(k==1||k==2||k==4?new Color(.62f,.95f,.22f):Blue));
            }
        }
    }
    /// <summary>
    /// Weapon attribute table with 14 rows of 58 pixels. Shotgun types and Nemesis get six columns.
    /// Other families get a seventh column for the maxed 6-star rank.
    /// </summary>
    void Table(WeaponRankSpec selected)
    {
        AttributeBackdrop();
        if(IsForja)Label(new Rect(32,159,1660,45),"RECARGA MANUAL · Q IZQUIERDA · E DERECHA",21,Blue);
        if(IsNemesis)Label(new Rect(32,159,1660,45),"RECARGA MANUAL Q/E · 1–2★: 7 s · 3★: 6.8 s · 4★: 5.8 s · 5★: 4.8 s · 6★: 3.8 s",21,Blue);
        if(Button(new Rect(1730,159,145,48),"Cerrar",24,false)){ShowTable=false;host.AttributesOpen=false;storm.Table=false;}
        string[] names={"Rango","Coste de Energía","Límite de Equipamiento","Poder",IsNemesis?"Daño / cargador":"Daño por Cargador","Daño por Disparo","Cadencia de Fuego","Cargador","Velocidad Recarga","Alcance Óptimo","Alcance Máximo","Velocidad de Proyectiles",IsNemesis?"Daño de explosión":"Radio de Daño",IsNemesis?"Retardo explosión":IsStorm?"Daño de Escudo":"Probabilidad Daño Doble"};
        float row=58,left=218;
        for(int i=0;i<14;i++){float y=220+i*row;AttributeDivider(y+row);Label(new Rect(33,y,340,row),names[i],24,Gold);}
        for(int i=0;i<(IsNormal||IsNemesis?6:7);i++){
            WeaponRankSpec r=Spec(Energy,Mathf.Min(6,i+1),i==6);
            float x=383+i*left;bool equipped=r.Stars==Stars&&r.Maxed==Maxed;AttributeColumn(x,216,14*row+5,equipped);
            // For Nemesis, the explosion damage is the per-shot damage minus the impact part. The
            // double-damage chance is shown as a rounded percentage, so 0.15 shows as 15%.
            string[] values={new string('★',r.Stars),r.Energy.ToString(),r.EquipmentLimit.ToString(),r.Power.ToString(),r.MagazineDamage.ToString(),r.DamagePerMissile.ToString(),r.CadenceRPM+" rpm",r.MagazineSize.ToString(),r.ReloadSeconds+" s","0–"+r.OptimalRange+"m",r.MaximumRange+" m",IsNormal?"Instantáneo":r.ProjectileSpeed.ToString(),IsNemesis?(r.DamagePerMissile-NemesisCatalog.ImpactDamage(r.DamagePerMissile)).ToString():r.BlastRadius.ToString(),IsNemesis?"0 s":IsStorm?"+50 %":(Mathf.RoundToInt(r.DoubleDamageProbability*100)+"%")};
            for(int j=0;j<14;j++)Label(new Rect(x+13,220+j*row,left-20,row),values[j],j==0?27:25,j==0?(i==6?new Color(1,.3f,.92f):new Color(1,.84f,.14f)):j>=3&&j<=5?new Color(.62f,.95f,.22f):Blue);
            // Clicking a column's top cell sets the shown Stars and Maxed to that column. This
            // changes the highlight and the stats used, not the saved rank.
            if(GUI.Button(new Rect(x,220,left,row),GUIContent.none,GUIStyle.none)){Stars=r.Stars;Maxed=r.Maxed;}
        }
    }
    /// <summary>
    /// Releases the textures this menu creates: the cached catalog portraits, the portrait and the
    /// gradient background.
    /// </summary>
    void OnDestroy()
    {
        skins.Close();
        foreach(Texture2D texture in catalogPortraits)if(texture!=null)Destroy(texture);
        if(portrait!=null)Destroy(portrait);if(background!=null)Destroy(background);
    }
}
