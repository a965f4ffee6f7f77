/*
 * Draws the forge-core wallet badge with IMGUI and places the icon without distortion.
 * ForgeWalletUI loads the icon and font on first use. It draws a rounded panel, the icon, an
 * invisible button that opens the detail view, and the balance. ForgeCoreArtwork reads the icon's
 * UV sub-rectangle once and fits that region into any given area.
 */
using UnityEngine;
public static class ForgeWalletUI
{
    static Font font;static Texture2D crystal;
    /// <summary>
    /// Retries the load on each access for as long as the texture is still missing.
    /// </summary>
    public static Texture2D Icon{get{if(crystal==null)crystal=Resources.Load<Texture2D>("UI/ForgeCore");return crystal;}}
    public static Rect IconArea(Rect badge)
    {
        return new Rect(badge.x+9,badge.y-3,76,88);
    }
    public static void Draw(Rect r,HangarProfile profile,HangarDailyView animation=null)
    {
        // The panel is drawn 32 pixels below the given rectangle, and IconArea uses this shifted
        // one.
        r.y+=32;
        HangarActionUI.Round(r,new Color(.12f,.075f,.055f,.97f),7);
        Rect iconArea=IconArea(r);
        HangarActionUI.Round(new Rect(iconArea.x-3,iconArea.y-3,iconArea.width+6,iconArea.height+6),new Color(.045f,.075f,.11f,.98f),12);
        ForgeCoreArtwork.Draw(iconArea);
        if(GUI.Button(iconArea,new GUIContent("","Ver Núcleo de Forja ampliado"),GUIStyle.none))ForgeCoreDetail.Show(profile);
        if(font==null)font=Resources.Load<Font>("UI/MenuFont");
        var style=new GUIStyle(GUI.skin.label){font=font,fontSize=20,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft};style.normal.textColor=new Color(1,.7f,.32f);
        // When an animation is given, it supplies the shown value in place of the stored forge
        // balance.
        int displayedBalance=animation!=null ? animation.DisplayBalance(profile,"forge"):profile.Balance("forge");
        GUI.Label(new Rect(r.x+101,r.y,r.width-109,r.height),"Núcleos de Forja   "+displayedBalance.ToString("N0"),style);
    }
}
public static class ForgeCoreArtwork
{
    [System.Serializable] public class BoundsData{public Rect UV;}
    static Rect uv;static bool loaded;
    public static Rect UV
    {
        get
        {
            if(!loaded)
            {
                // Set before loading, so a missing bounds asset gives the full 0..1 rectangle once
                // and is never retried.
                loaded=true;
                var artworkBounds=Resources.Load<TextAsset>("UI/ForgeCoreBounds");uv=artworkBounds!=null ? JsonUtility.FromJson<BoundsData>(artworkBounds.text).UV:new Rect(0,0,1,1);
            }
            return uv;
        }
    }
    public static Rect Fit(Rect area)
    {
        var icon=ForgeWalletUI.Icon;
        // width holds the pixel aspect ratio of the UV region, height the fitted width and
        // fittedWidth the fitted height. A square texture with full UV in a 76x88 area gives
        // 76x76, centred.
        float width=icon.width*UV.width/(icon.height*UV.height),height=Mathf.Min(area.width,area.height*width),fittedWidth=height/width;
        return new Rect(area.center.x-height*.5f,area.center.y-fittedWidth*.5f,height,fittedWidth);
    }
    public static void Draw(Rect area)
    {
        if(ForgeWalletUI.Icon!=null)GUI.DrawTextureWithTexCoords(Fit(area),ForgeWalletUI.Icon,UV,true);
    }
    public static Rect RewardArea(Vector2 position,float progress)
    {
        // Shrinks from 76 to 52 as progress goes from 0 to 1; the rectangle is 0.8 as wide as it
        // is tall and is centred on position. Progress 0.5 gives 51.2 by 64.
        float size=Mathf.Lerp(76,52,progress);
        return new Rect(position.x-size*.4f,position.y-size*.5f,size*.8f,size);
    }
}
