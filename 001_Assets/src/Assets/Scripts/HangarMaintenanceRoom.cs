/*
 * Renders the mech models parked in the hangar's five places into a transparent render texture and
 * draws it over a static backdrop. The scene sits far from the world origin on its own layer, with
 * a disabled camera and two lights, and it stays inactive except while Render draws it. Draw
 * builds the scene lazily and rebuilds the models only when a signature of the profile, selected
 * mech and orbit angles changes. It re-renders only on a Repaint event after something has
 * changed. Area and Centre expose the screen rectangles computed for each place during the last
 * rebuild.
 */
using System;
using UnityEngine;

public sealed class HangarMaintenanceRoom : MonoBehaviour
{
    /// <summary>
    /// Only the camera and the two lights below use this layer mask, and Render removes the layer
    /// from every other light.
    /// </summary>
    const int Layer = 29;
    static readonly Vector3 Origin = new Vector3(24000,2000,24000);
    readonly MechPortrait.Model[] models = new MechPortrait.Model[5];
    readonly Rect[] areas = new Rect[5];
    /// <summary>
    /// signature holds the last state string, and dirty marks that the texture needs rendering on
    /// the next Repaint event.
    /// </summary>
    GameObject room; Camera view; Light key,fill; RenderTexture target; string signature=""; bool dirty=true;
    Texture2D backdrop;
    public int GeometryCount { get { return room==null?0:room.GetComponentsInChildren<MeshRenderer>(true).Length; } }
    public bool HasApprovedBackground { get { return backdrop != null; } }
    /// <summary>
    /// Out-of-range places are clamped to 0–4, so callers always get one of the five rectangles.
    /// </summary>
    public Rect Area(int place) { return areas[Mathf.Clamp(place,0,4)]; }
    public Vector2 Centre(int place) { return Area(place).center; }
    void Build()
    {
        backdrop = Resources.Load<Texture2D>("UI/HangarApprovedR66");
        room = new GameObject("Hangar R66 - modelos de presentacion"); room.transform.position = Origin;
        GameObject co = new GameObject("Camara de modelos hangar R66"); co.transform.SetParent(room.transform,false);
        // The camera stays disabled and renders only on demand through Render, onto a transparent
        // clear colour.
        view = co.AddComponent<Camera>(); view.enabled=false; view.cullingMask=1<<Layer;
        view.clearFlags = CameraClearFlags.SolidColor; view.backgroundColor = Color.clear;
        view.fieldOfView=40; view.nearClipPlane=.3f; view.farClipPlane=100; view.allowHDR=false; view.allowMSAA=true;
        view.aspect=1920f/900f;
        view.transform.localPosition = new Vector3(0, 7.3f, 20); view.transform.LookAt(Origin + new Vector3(0, 4f, -3f));
        key = MakeLight("Luz principal modelos",1.25f,new Color(.94f,.91f,.84f),new Vector3(45,-145,0));
        fill = MakeLight("Relleno modelos",.65f,new Color(.55f,.67f,1),new Vector3(20,40,0));
        room.SetActive(false);
    }
    Light MakeLight(string name,float intensity,Color colour,Vector3 angles)
    {
        GameObject g=new GameObject(name); g.transform.SetParent(room.transform,false); Light l=g.AddComponent<Light>();
        l.type=LightType.Directional; l.intensity=intensity; l.color=colour; l.cullingMask=1<<Layer; g.transform.localRotation=Quaternion.Euler(angles); l.shadows=LightShadows.None; return l;
    }
    public void Draw(BeaconMode mode,HangarWorkshop host,HangarOrbitView orbit)
    {
        if(room==null) Build();
        if (backdrop != null)
            GUI.DrawTexture(new Rect(0,-54,1920,1080), backdrop, ScaleMode.StretchToFill, false);
        // The signature combines the serialized profile, the selected mech, and the angle and tilt
        // of each mech placed in a hangar place, so turning one model also triggers a rebuild.
        HangarProfile p=mode.Hangar; string s=JsonUtility.ToJson(p)+"|"+host.SelectedMech;
        foreach(int id in p.HangarPlaces) if(id>=0) s+="|"+orbit.Angle(id)+","+orbit.Tilt(id);
        if(s!=signature){signature=s;RebuildModels(mode,host,orbit);dirty=true;}
        // The texture keeps the 1920:900 aspect ratio with its width clamped to 960–1920; e.g. a
        // 1280 px screen gives 1280×600.
        int width=Mathf.Clamp(Screen.width,960,1920), height=Mathf.RoundToInt(width*900f/1920f);
        if(target==null || target.width!=width)
        {
            if(target!=null){target.Release();Destroy(target);}
            target=new RenderTexture(width,height,24,RenderTextureFormat.ARGB32){name="Hangar R66 modelos transparentes",antiAliasing=2};
            target.Create(); view.targetTexture=target; dirty=true;
        }
        // Rendering waits for a Repaint event so that layout passes don't render twice.
        if(Event.current.type==EventType.Repaint && dirty){Render();dirty=false;}
        if(target!=null) GUI.DrawTexture(new Rect(0,72,1920,900),target,ScaleMode.StretchToFill,true);
    }
    void RebuildModels(BeaconMode mode,HangarWorkshop host,HangarOrbitView orbit)
    {
        foreach(MechPortrait.Model m in models) if(m!=null) m.Dispose();
        Array.Clear(models,0,models.Length);
        // The place holding the selected mech becomes the large centre model, or place 0 when that
        // mech is not placed.
        int selected = Array.IndexOf(mode.Hangar.HangarPlaces, host.SelectedMech);
        if (selected < 0) selected = 0;
        Vector2[] side = { new Vector2(280,747), new Vector2(1720,747), new Vector2(230,470), new Vector2(1750,470) };
        int sideIndex = 0;
        for(int i = 0; i < 5; i++) {
            bool active = i == selected;
            // The remaining four places take the side positions in order, so the loop depends on
            // exactly one active place out of five.
            Vector2 at = active ? new Vector2(960,815) : side[sideIndex++];
            // Design coordinates are converted to viewport space with y flipped and offset by the
            // 72 px strip; e.g. (960,815) maps to (0.5, ≈0.174). The active model sits nearer, at
            // depth 9.5.
            Vector3 at3 = view.ViewportToWorldPoint(new Vector3(at.x/1920f,1-(at.y-72)/900f,active?9.5f:20));
            int slot = mode.Hangar.HangarPlaces[i];
            if(slot>=0 && mode.Arena?.Loadout != null)
            {
                MechPortrait.Model model=mode.Arena.Loadout.CreateHomeModel(slot); models[i]=model;
                model.Stage.transform.SetParent(room.transform,false); model.Stage.transform.localPosition=Vector3.zero;
                model.Stage.transform.localRotation=Quaternion.Euler(orbit.Tilt(slot),orbit.Angle(slot),0);
                // Every child is moved onto the private layer so that only this camera and these
                // lights see it.
                foreach(Transform child in model.Stage.GetComponentsInChildren<Transform>(true)) child.gameObject.layer=Layer;
                MeshRenderer[] renderers = model.Stage.GetComponentsInChildren<MeshRenderer>(true); bool first=true;
                Bounds bounds=new Bounds();
                foreach(MeshRenderer r in renderers) { if (first) { bounds=r.bounds; first=false; } else bounds.Encapsulate(r.bounds); }
                // The combined renderer bounds are shifted so that their bottom centre rests on
                // the target point; a model with no renderers stays at the room origin.
                if(!first) model.Stage.transform.position += at3 - new Vector3(bounds.center.x,bounds.min.y,bounds.center.z);
                model.Stage.SetActive(true);
            }
            float w=active?420:220;
            // The rectangle sits with its bottom edge at the anchor point, centred horizontally,
            // 0.9 times as tall as it is wide, and is set for empty places too.
            areas[i]=new Rect(at.x-w*.5f,at.y-w*.9f,w,w*.9f);
        }
    }
    void Render()
    {
        Light[] lights=FindObjectsByType<Light>(); int[] masks=new int[lights.Length];
        // Original masks are saved first so that the finally block can restore every light.
        for(int i=0;i<lights.Length;i++) { masks[i]=lights[i].cullingMask; if(lights[i]!=key&&lights[i]!=fill) lights[i].cullingMask &= ~(1<<Layer); }
        RenderTexture active=RenderTexture.active; var ah=RenderSettings.ambientMode; Color ac=RenderSettings.ambientLight; bool f=RenderSettings.fog;
        // Fog and ambient light are swapped for fixed values, and the room is activated only for
        // this render.
        try { RenderSettings.fog=false; RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Flat;
             RenderSettings.ambientLight=new Color(.22f,.24f,.29f); room.SetActive(true); view.Render(); }
        finally
        { room.SetActive(false); RenderSettings.ambientMode=ah; RenderSettings.ambientLight=ac; RenderSettings.fog=f; RenderTexture.active=active;
          for(int i=0;i<lights.Length;i++) if(lights[i]!=null) lights[i].cullingMask=masks[i]; }
    }
    /// <summary>
    /// Disposes the models, frees the render texture, and destroys the room together with its
    /// camera and lights.
    /// </summary>
    void OnDestroy()
    {
        foreach(MechPortrait.Model m in models) if(m!=null) m.Dispose();
        if(target!=null){target.Release();Destroy(target);} if(room!=null) Destroy(room);
    }
}
