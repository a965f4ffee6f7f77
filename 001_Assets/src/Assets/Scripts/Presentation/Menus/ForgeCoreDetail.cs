/*
 * Shows one modal overlay for the forge core: a dimmed full-screen backdrop and a fixed 520×700
 * panel with the profile's forge balance, artwork and two close buttons. Show creates the single
 * static instance on its first call and afterwards only swaps the profile. Close clears the static
 * reference before destroying the object, and OnDestroy clears it as well if the object is
 * destroyed some other way.
 */
using UnityEngine;

/// <summary>
/// Amplía el Núcleo de Forja sin convertirlo en mercado ni taller.
/// </summary>
public sealed class ForgeCoreDetail : MonoBehaviour
{
    static ForgeCoreDetail instance;
    HangarProfile profile;
    Font font;
    public static bool IsOpen => instance != null;
    public static void Show(HangarProfile value)
    {
        // Repeated calls reuse the open overlay instead of stacking a second one.
        if (instance == null) instance = new GameObject("Vista ampliada · Núcleo de Forja").AddComponent<ForgeCoreDetail>();
        instance.profile = value;
    }
    /// <summary>
    /// The reference is cleared before Destroy, which is deferred, so IsOpen reads false at once.
    /// </summary>
    public static void Close() { if (instance != null) { var chosen = instance; instance = null; Destroy(chosen.gameObject); } }
    public static Rect ImageArea => new Rect(100, 120, 320, 440);
    void Text(Rect area, string text, int size, Color color)
    {
        if (font == null) font = Resources.Load<Font>("UI/MenuFont");
        var style = new GUIStyle(GUI.skin.label){font=font,fontSize=size,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,wordWrap=true};
        style.normal.textColor = color;
        GUI.Label(area, text, style);
    }
    void OnGUI()
    {
        var previousMatrix = GUI.matrix;
        int previousDepth = GUI.depth;
        // A strongly negative depth draws this GUI in front of other OnGUI layers; the previous
        // depth is restored afterwards.
        GUI.depth = -3500;
        // Layout uses a 1920×1080 virtual canvas; e.g. on 1280×720 the scale is 0.667. On wider
        // screens the virtual width exceeds 1920, and the panel stays centred.
        float scale = Mathf.Min(Screen.width/1920f, Screen.height/1080f);
        GUI.matrix = Matrix4x4.Scale(Vector3.one*scale);
        float width = Screen.width/scale, height = Screen.height/scale;
        GUI.DrawTexture(new Rect(0,0,width,height), Texture2D.whiteTexture, ScaleMode.StretchToFill,true,0,new Color(.005f,.01f,.025f,.78f),0,0);
        GUI.ModalWindow(47213,new Rect(width*.5f-260,height*.5f-350,520,700),Panel,"",GUIStyle.none);
        GUI.matrix = previousMatrix; GUI.depth = previousDepth;
    }
    void Panel(int id)
    {
        HangarActionUI.Round(new Rect(0,0,520,700),new Color(.07f,.12f,.2f,.99f),20);
        MechMenuStyle.Border(new Rect(2,2,516,696),new Color(.85f,.46f,.1f),2);
        Text(new Rect(25,22,425,48),"NÚCLEO DE FORJA",28,new Color(1,.73f,.35f));
        if (HangarActionUI.Button(new Rect(458,18,43,43),"×",new Color(.15f,.25f,.39f),24,false)) Close();
        // A null profile shows a balance of 0.
        Text(new Rect(30,74,460,34),"Disponibles: "+(profile?.Balance("forge")??0).ToString("N0"),23,Color.white);
        ForgeCoreArtwork.Draw(ImageArea);
        Text(new Rect(38,568,444,58),"Para mejorar tus mechs y armas.",23,new Color(.72f,.85f,1));
        if(HangarActionUI.Button(new Rect(140,638,240,46),"Cerrar",new Color(.14f,.31f,.49f),24,false))Close();
    }
    void OnDestroy(){if(instance==this)instance=null;}
}
