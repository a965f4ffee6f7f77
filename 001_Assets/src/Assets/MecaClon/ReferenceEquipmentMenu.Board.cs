/*
 * Draw scales a 1920x1080 layout onto the given size and calls Board. Each frame, Board handles
 * section changes first. If an overlay is open (skins, mech table or weapon table), it draws only
 * that; otherwise it draws the header, navigation and the current section. Button sends every
 * board button to one of two renderers and disables those under the open filter panel.
 */
using UnityEngine;

// Tablero de equipamiento: botones y composición de sus partes sobre la referencia 1920x1080.
public partial class ReferenceEquipmentMenu
{
    // Con el panel de filtros abierto solo responden sus propios botones dentro de su zona.
    bool Button(Rect r,string label,int fontSize,bool primary,bool flag=false)
    {
        bool enabled=GUI.enabled;
        // This is a rect overlap test against FilterArea. Buttons drawn while drawingFilters is
        // set are exempt, and the previous enabled state is restored after the click is read.
        if(Filters&&!drawingFilters&&r.xMax>FilterArea.x&&r.x<FilterArea.xMax&&r.yMax>FilterArea.y&&r.y<FilterArea.yMax)GUI.enabled=false;
        bool clicked=ModernMechPresentation
            ?RocketArmoryButtons.Button(r,label,flag?3:primary?1:0,fontSize,flag)
            :HangarActionUI.Button(r,label,primary?new Color(.95f,.6f,.045f):new Color(.17f,.32f,.54f),fontSize,flag);
        GUI.enabled=enabled;
        return clicked;
    }

    public void Draw(BeaconMode mode,HangarWorkshop workshop,float width,float height)
    {
        this.mode=mode;host=workshop;
        if(mode==null||mode.Hangar==null||host==null)return;
        // An existing StormRackArsenal is reused; one is added only when absent.
        if(storm==null)storm=GetComponent<StormRackArsenal>(); if(storm==null)storm=gameObject.AddComponent<StormRackArsenal>();
        Matrix4x4 old=GUI.matrix;bool enabled=GUI.enabled;Color color=GUI.color;
        // The scale is multiplied onto the current matrix, so the board also respects any matrix
        // its caller set.
        GUI.matrix=old*Matrix4x4.Scale(new Vector3(width/1920f,height/1080f,1f));
        // The finally block restores matrix, enabled state and color even if drawing throws, so
        // later GUI in the frame is not left scaled or disabled.
        try{Board();}
        finally{GUI.matrix=old;GUI.enabled=enabled;GUI.color=color;}
    }

    void Board()
    {
        if(StoreMode)Section=1;
        if(Section!=previousSection)
        {
            // Entering section 2 or 3 from outside the weapon sections selects side 0 or 1.
            // Leaving them closes the weapon table and filters. Moving straight between 2 and 3 is
            // not a transition here; the Side check in that case handles it.
            bool weapons=Section==2||Section==3,wasWeapons=previousSection==2||previousSection==3;
            if(weapons&&!wasWeapons)SelectWeaponSide(Section-2);
            if(!weapons){ShowTable=false;Filters=false;}
            previousSection=Section;
        }
        Background();
        if(skins.IsOpen){skins.Draw(mode);return;}
        if(ShowMechTable){MechTable();return;}
        if(ShowTable){EnsureDraft();Table(Spec(Energy,Stars,Maxed));return;}
        // Header returns false when Volver was pressed this frame, so the rest of the board is
        // skipped.
        if(!Header())return;
        Navigation();
        switch(Section)
        {
            case 0:
            {
                EnsureDraft();WeaponRankSpec spec=Spec(Energy,Stars,Maxed);
                if(ModernMechPresentation||QuickMode)RenderQuickEquipment();else RenderEquipment(spec);
                Summary(spec);Actions(spec);Inventory();
                if(Filters)DrawModernFilter();
                Notice();
                break;
            }
            case 1:
                Mechs();DrawHangarMechAction();PlaceUnlock();
                break;
            case 2:
            case 3:
            {
                EnsureDraft();
                if(Side!=Section-2)SelectWeaponSide(Section-2);
                WeaponRankSpec spec=Spec(Energy,Stars,Maxed);
                if(ModernMechPresentation&&!QuickMode){DrawModernArmory(spec);break;}
                if(QuickMode)RenderQuickEquipment();else RenderEquipment(spec);
                Summary(spec);SideActions();
                if(QuickMode)SideInventory();else Inventory();
                if(Filters)DrawModernFilter();
                Notice();
                break;
            }
            default:
                if(ModernMechPresentation)MechMenuAppearance.Frame(new Rect(428,190,1084,497));
                // Section 4 reads as pilots; any other unknown section reads as mods.
                Label(new Rect(450,355,1040,70),Section==4?"PILOTOS":"MODS",30,White,TextAnchor.MiddleCenter);
                Label(new Rect(450,440,1040,55),"Todavía no hay contenido en esta sección.",24,Blue,TextAnchor.MiddleCenter);
                break;
        }
    }

    bool Header()
    {
        if(Button(new Rect(20,20,200,62),"‹ Volver",24,false))
        {
            // Setting previousSection to -1 makes the next visit count as a section change,
            // whichever section it opens on.
            skins.Close();LeaveEquipmentMenu();previousSection=-1;StoreMode=false;
            return false;
        }
        string title=StoreMode?"TIENDA":Section==1?"MECHS":Section==2||Section==3?"ARMAS · "+HangarWorkshop.MechName(Mech):Section==0?"RESUMEN · "+HangarWorkshop.MechName(Mech):"EQUIPAMIENTO";
        Label(new Rect(240,20,1040,62),title,30,White);
        Wallet();
        return true;
    }

    // Un espacio del hangar aún cerrado se abre aquí con su experiencia y su precio.
    void PlaceUnlock()
    {
        HangarProfile profile=mode.Hangar;int place=host.EditingHangarPlace;
        // Only a locked place (at or past UnlockedSlots) that has a price entry shows the offer,
        // and never in store mode.
        if(StoreMode||place<profile.UnlockedSlots||place>=HangarProfile.SlotPrice.Length)return;
        Paragraph(new Rect(1308,66,590,30),"Espacio "+(place+1)+" bloqueado · "+HangarProfile.SlotRequirement(profile.UnlockedSlots),18,Gold);
        // The button can only be enabled when it already was and the profile allows unlocking.
        bool enabled=GUI.enabled;GUI.enabled=enabled&&profile.CanUnlock;
        if(Button(new Rect(1308,98,590,52),"Desbloquear espacio "+(profile.UnlockedSlots+1),20,true))
            message=mode.UnlockHangar()?"Espacio "+profile.UnlockedSlots+" desbloqueado. Elige un mech para colocarlo.":"No cumples los requisitos para desbloquear el espacio.";
        GUI.enabled=enabled;
    }

    void Notice()
    {
        if(message.Length>0)Label(new Rect(440,1040,1060,36),message,20,Gold,TextAnchor.MiddleCenter);
    }
}
