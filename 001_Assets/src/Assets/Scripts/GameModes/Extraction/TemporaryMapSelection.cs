/*
 * Shows a full-screen map picker over the workshop: first a choice between two battle modes, then
 * a card grid of that mode's maps, then a hangar battle with the chosen map. Show attaches or
 * reuses the component on the BeaconMode object and seeds a draft from BattleMapRuntime.Choice;
 * the static IsOpen flag gates drawing and is cleared by Escape, the close button, playing or
 * destroying the component. The choice reaches BattleMapRuntime.Select only when the play button
 * is pressed.
 */
using UnityEngine;
public sealed class TemporaryMapSelection : MonoBehaviour
{
    public const bool Enabled=true;
    /// <summary>
    /// Indexed by the integer value of the draft; index 0 is the random option.
    /// </summary>
    static readonly string[] Names={"Aleatorio","Marte","Concordia","Cantera Brasa","Mina Espacial","Astillero Orbital","Estero del Sol","Fundición Abandonada","Mesas del Viento","Terminal de Carga","Pueblo en Terrazas","Observatorio del Eclipse","Jardín de Vapor"};
    /// <summary>
    /// Loaded once and shared; without it cards are drawn without photos.
    /// </summary>
    static Texture2D mapAtlas;
    public static bool IsOpen;
    BeaconMode mode;
    BattleMapChoice draft;
    int modeSelection;
    public static void Show(BeaconMode mode)
    {
        var selector=mode.GetComponent<TemporaryMapSelection>();if(!selector)selector=mode.gameObject.AddComponent<TemporaryMapSelection>();selector.mode=mode;
        if(!mapAtlas)mapAtlas=Resources.Load<Texture2D>("UI/MapOverviewAtlas");
        // Each call returns to the mode screen with the current runtime choice.
        selector.modeSelection=0;
        selector.draft=BattleMapRuntime.Choice;IsOpen=true;
    }
    void Update(){if(IsOpen&&GameInput.GetKeyDown(KeyCode.Escape))IsOpen=false;}
    void OnGUI()
    {
        // Draws nothing unless the bound mode's workshop is open, even while IsOpen is set.
        if(!IsOpen||!mode||!mode.WorkshopOpen)return;
        GUI.depth=-210;
        var oldMatrix=GUI.matrix;GUI.matrix=Matrix4x4.identity;
        SettingsVisualStyle.Fill(new Rect(0,0,Screen.width,Screen.height),new Color(0,0,0,.72f));
        GUI.matrix=ApprovedPopupStyle.PhonePanelMatrix(new Rect(410,180,1100,740));
        MechMenuAppearance.Frame(new Rect(410,180,1100,740));
        SettingsVisualStyle.Text(new Rect(455,215,820,60),"LUCHAR · SELECCIONAR MAPA",32,true,TextAnchor.MiddleLeft);
        if(RocketArmoryButtons.Button(new Rect(1320,220,145,52),"Cerrar",0,22))IsOpen=false;
        if(modeSelection==0)
        {
            // Beacon capture lists maps 0–7, so a current choice of 8 or above becomes the random
            // option.
            if(RocketArmoryButtons.Button(new Rect(480,385,440,112),"Captura de balizas",1,28))
            {modeSelection=1;draft=(int)BattleMapRuntime.Choice>=8?BattleMapChoice.Aleatorio:BattleMapRuntime.Choice;}
            if(RocketArmoryButtons.Button(new Rect(1000,385,440,112),"Eliminación 5 contra 5",1,28))
            {modeSelection=2;draft=(BattleMapRuntime.Choice>=BattleMapChoice.Mesas?BattleMapRuntime.Choice:BattleMapChoice.Mesas);}
            SettingsVisualStyle.Text(new Rect(1000,505,440,45),"10 minutos · Sin balizas",22,false,TextAnchor.MiddleCenter);
        }
        else
        {
            // Mode 1 shows indices 0–7, mode 2 shows 8–12; cards are numbered from zero within
            // each mode.
            int first=modeSelection==1?0:8,last=modeSelection==1?7:12;
            for(int i=first;i<=last;i++)
            {
                var card=MapCardRect(i-first);bool selected=(int)draft==i;
                SettingsVisualStyle.Fill(card,selected?new Color(.26f,.035f,.37f,1):new Color(.045f,.04f,.065f,1));
                MechMenuAppearance.Frame(card);
                if(selected)MechMenuStyle.Border(new Rect(card.x+7,card.y+7,card.width-14,card.height-14),new Color(.82f,.22f,1),3);
                var photo=new Rect(card.x+14,card.y+15,card.width-28,115);
                if(mapAtlas)
                {
                    // The random card tiles atlas cells 0–3 in a 2×2 mosaic; map i uses cell i-1.
                    if(i==0)for(int cell=0;cell<4;cell++)DrawPhoto(new Rect(photo.x+cell%2*photo.width/2,photo.y+cell/2*photo.height/2,photo.width/2,photo.height/2),cell);
                    else DrawPhoto(photo,i-1);
                }
                ApprovedPopupStyle.Text(new Rect(card.x+12,card.y+134,card.width-24,58),Names[i],24,Color.white);
                if(selected)ApprovedPopupStyle.Text(new Rect(card.x+12,card.yMax-27,card.width-24,20),"SELECCIONADO",15,new Color(.85f,.58f,1));
                if(GUI.Button(card,GUIContent.none,GUIStyle.none))draft=(BattleMapChoice)i;
            }
            if(RocketArmoryButtons.Button(new Rect(455,815,290,65),"Volver",0,23))modeSelection=0;
            // Play is disabled while no battle slot is available.
            bool oldEnabled=GUI.enabled;GUI.enabled=oldEnabled&&HangarResponsivePresentation.BattleSlot(mode)>=0;
            if(RocketArmoryButtons.Button(new Rect(1050,815,415,65),"Jugar · "+Names[(int)draft],1,26,true))
            {
                BattleMapRuntime.Select(draft);IsOpen=false;
                int slot=HangarResponsivePresentation.BattleSlot(mode);
                if(slot>=0)mode.BeginHangarBattle(slot);
            }
            GUI.enabled=oldEnabled;
        }
        GUI.matrix=oldMatrix;
    }
    /// <summary>
    /// The atlas is 4 columns by 3 rows with V counted from the bottom: cell 5 maps to u 0.25, v
    /// 1/3.
    /// </summary>
    static void DrawPhoto(Rect rect,int index)=>GUI.DrawTextureWithTexCoords(rect,mapAtlas,new Rect(index%4/4f,(2-index/4)/3f,.25f,.33333334f),false);
    /// <summary>
    /// Four cards per row, 258 apart across and 238 down; card 5 sits at 713, 523.
    /// </summary>
    public static Rect MapCardRect(int index)=>new Rect(455+index%4*258,285+index/4*238,240,220);
    void OnDestroy(){IsOpen=false;}
}
