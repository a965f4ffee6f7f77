/*
 * Picks the enemy the player's camera can actually see and draws a red screen-space box around it.
 * TargetOutline takes a request from the arena in LateUpdate or from Select, rejects invalid or
 * same-team pairs, then asks TargetVisibility.HasVisiblePoint for a line of sight; OnGUI turns the
 * result into a pixel rectangle with TryRectangle. TargetVisibility casts rays to collider-based
 * core points first and then to sampled mesh vertices, skipping the target, the observer,
 * untargetable bodies and friendly barriers. Surface lists and per-frame results are stored on a
 * TargetVisibilityCache added to each target on first use.
 */
using UnityEngine;
[ExecuteAlways, RequireComponent(typeof(Camera))]
public sealed class TargetOutline : MonoBehaviour
{
    /// <summary>
    /// Last instance passed to Initialize; the static Player accessors read it, and OnDestroy
    /// clears it only if it still points here.
    /// </summary>
    static TargetOutline player;
    PracticeTarget requested,observer; ArenaPrototype arena;
    /// <summary>
    /// Frame stamps start at -1 so the first Refresh and the first OnGUI always compute; the
    /// checked fields remember the pair the last visibility test used, and the rectangle fields the
    /// selection the cached box was built for.
    /// </summary>
    int selectionFrame=-1,rectangleFrame=-1; Camera camera; PracticeTarget checkedTarget,checkedObserver,rectangleTarget; Rect cachedRectangle; bool hasRectangle;
    public static PracticeTarget PlayerObserver=>player?player.observer:null;
    public static PracticeTarget PlayerOrderAlly=>player&&player.arena?player.arena.SelectedOrderAlly:null;
    public static PracticeTarget PlayerSelected=>player?player.Selected:null;
    /// <summary>
    /// Non-null only while the cached box belongs to the current selection and is from this frame
    /// or the previous one: at frame 100 a box from 99 counts, one from 98 does not.
    /// </summary>
    public static PracticeTarget PlayerFramedTarget=>player&&player.hasRectangle&&player.rectangleTarget==player.Selected&&player.rectangleFrame>=Time.frameCount-1?player.Selected:null;
    public PracticeTarget Selected{get;private set;}
    public void Initialize(ArenaPrototype value){arena=value;player=this;}
    /// <summary>
    /// Resetting both stamps forces a new visibility test and a new box. When an arena is set,
    /// LateUpdate overwrites requested and observer on the next frame.
    /// </summary>
    public void Select(PracticeTarget target,PracticeTarget source){requested=target;observer=source;selectionFrame=rectangleFrame=-1;Refresh();}
    void Awake(){camera=GetComponent<Camera>();}
    void LateUpdate(){if(arena){requested=arena.BattleTargetingActive?arena.SelectedEnemy:null;observer=arena.PlayerHealth;}Refresh();}
    void Refresh()
    {
        if(!camera)camera=GetComponent<Camera>();
        // A failed precondition clears the selection at once, even within a frame that was already
        // evaluated.
        if(!camera||!requested||!requested.IsTargetable||!observer||requested.Team==observer.Team||!CombatAim.CanMark(requested,observer.Team)){Selected=null;selectionFrame=-1;return;}
        // LateUpdate and OnPreCull both call Refresh; this guard keeps the raycast test to once
        // per frame for the same pair.
        if(selectionFrame==Time.frameCount&&checkedTarget==requested&&checkedObserver==observer)return;
        selectionFrame=Time.frameCount;checkedTarget=requested;checkedObserver=observer;
        // Line of sight is measured from the camera position, not from the observer.
        Selected=TargetVisibility.HasVisiblePoint(camera.transform.position,requested,observer)?requested:null;
    }
    void OnPreCull(){Refresh();}
    /// <summary>
    /// Returns a GUI-space rectangle (origin top left) around the target's meshes, or false when no
    /// corner lies in front of the camera, the box is fully off screen, or the clamped box is one
    /// pixel or less on a side.
    /// </summary>
    public static bool TryRectangle(Camera view,PracticeTarget target,out Rect rectangle)
    {
        rectangle=default;
        if(!view||!target) return false;
        bool any=false;float minX=float.MaxValue,minY=float.MaxValue,maxX=float.MinValue,maxY=float.MinValue;
        Collider targetCollider=target.GetComponent<Collider>();
        var targetBounds=targetCollider?targetCollider.bounds:new Bounds(target.transform.position+Vector3.up*2f,new Vector3(3f,4f,3f));
        // Height is at least 2; with height 4, surfaces whose diagonal exceeds 12 or whose centre
        // is over 6 from the target centre are skipped below.
        float targetHeight=Mathf.Max(2f,targetBounds.size.y);
        foreach(var surface in TargetVisibility.Surfaces(target))
        {
            var renderer=surface.Renderer;
            if(!renderer||!surface.Mesh||!renderer.enabled||!renderer.gameObject.activeInHierarchy)continue;
            Bounds mesh=surface.Mesh.bounds;
            Matrix4x4 transform=renderer.localToWorldMatrix;
            var worldBounds=new Bounds(transform.MultiplyPoint3x4(mesh.center),Vector3.zero);
            // Bits 0–2 of i pick each extent's sign, so i=5 (binary 101) gives (+x, -y, +z);
            // transforming all eight corners keeps rotated meshes inside the box.
            for(int i=0;i<8;i++)
                worldBounds.Encapsulate(transform.MultiplyPoint3x4(mesh.center+Vector3.Scale(mesh.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1))));
            if(worldBounds.size.magnitude>targetHeight*3f||(worldBounds.center-targetBounds.center).magnitude>targetHeight*1.5f)continue;
            ProjectBounds(view,worldBounds,ref any,ref minX,ref minY,ref maxX,ref maxY);
        }
        // The collider or fallback box is used only when no surface contributed a corner.
        if(!any)ProjectBounds(view,targetBounds,ref any,ref minX,ref minY,ref maxX,ref maxY);
        if(!any||maxX<0f||minX>Screen.width||maxY<0f||minY>Screen.height)return false;
        // Pads 6 pixels per side and clamps into [1, screen size - 1]; a target spanning x 100–200
        // becomes 94–206.
        rectangle=Rect.MinMaxRect(Mathf.Clamp(minX-6,1,Screen.width-1),Mathf.Clamp(minY-6,1,Screen.height-1),Mathf.Clamp(maxX+6,1,Screen.width-1),Mathf.Clamp(maxY+6,1,Screen.height-1));
        return rectangle.width>1f&&rectangle.height>1f;
    }
    /// <summary>
    /// Widens the running min/max with the eight projected corners. Corners at or behind the near
    /// plane are skipped, and Y is flipped because screen points count from the bottom while GUI
    /// counts from the top.
    /// </summary>
    static void ProjectBounds(Camera view,Bounds bounds,ref bool any,ref float minX,ref float minY,ref float maxX,ref float maxY)
    {
        for(int i=0;i<8;i++)
        {
            Vector3 point=view.WorldToScreenPoint(bounds.center+Vector3.Scale(bounds.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1)));
            if(point.z<=view.nearClipPlane)continue;any=true;
            minX=Mathf.Min(minX,point.x);maxX=Mathf.Max(maxX,point.x);minY=Mathf.Min(minY,Screen.height-point.y);maxY=Mathf.Max(maxY,Screen.height-point.y);
        }
    }
    void OnGUI(){if(Event.current.type!=EventType.Repaint||!Application.isPlaying||!arena||!arena.BattleTargetingActive||AudioSettingsMenu.Open||BattleExitMenu.Open||!Selected)return;
        // The box is rebuilt once per frame or when the selection changes; PlayerFramedTarget
        // reads this cache.
        if(rectangleFrame!=Time.frameCount||rectangleTarget!=Selected){rectangleFrame=Time.frameCount;rectangleTarget=Selected;hasRectangle=TryRectangle(camera,Selected,out cachedRectangle);}
        if(!hasRectangle)return;
        var rectangle=cachedRectangle;
        // Identity matrix because the rectangle is in raw pixels; matrix and colour are restored
        // at the end.
        var old=GUI.matrix;var color=GUI.color;GUI.matrix=Matrix4x4.identity;
        bool nemesisSight=arena.NemesisTargetSightActive;
        if(nemesisSight)rectangle=NemesisImpactSight.MarkerBox(rectangle);
        // A dark border on a rectangle one pixel larger per side goes under the red one.
        MechMenuStyle.Border(new Rect(rectangle.x-1,rectangle.y-1,rectangle.width+2,rectangle.height+2),new Color(.06f,.01f,.015f,.9f),4);
        MechMenuStyle.Border(rectangle,new Color(1,.12f,.12f,.95f),2);
        if(nemesisSight)NemesisImpactSight.Draw(rectangle,observer,Selected);
        GUI.color=color;GUI.matrix=old;
    }
    void OnDisable(){Selected=null;}void OnDestroy(){if(player==this)player=null;}
}
public static class TargetVisibility
{
    sealed class MeshSamples { public Vector3[] Points; public BoneWeight[] Weights; public Matrix4x4[] Bind; }
    /// <summary>
    /// Samples are shared per mesh asset; unreadable or empty meshes are stored as null so they are
    /// not checked again.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<Mesh,MeshSamples> meshes=new System.Collections.Generic.Dictionary<Mesh,MeshSamples>();
    static RaycastHit[] hits=new RaycastHit[64];
    public sealed class Surface { public Renderer Renderer; public Mesh Mesh; public int Submeshes; public SkinnedMeshRenderer Skin; public Transform[] Bones; }

    public static bool Solid(Renderer renderer)
    {
        if(!renderer||!(renderer is MeshRenderer||renderer is SkinnedMeshRenderer)||renderer.name.StartsWith("Escarcha"))return false;
        // Needs a material in a render queue below 2500, Unity's opaque range, so purely
        // transparent renderers neither block nor reveal.
        foreach(var material in renderer.sharedMaterials)if(material&&material.renderQueue<2500)return true;
        return false;
    }
    public static System.Collections.Generic.List<Surface> Surfaces(PracticeTarget target)
    {
        var cache=target.GetComponent<TargetVisibilityCache>(); if(cache==null)cache=target.gameObject.AddComponent<TargetVisibilityCache>();
        // Rebuilt when DeploymentId changes; Frame is reset so an old visibility result is not
        // reused.
        if(cache.Deployment!=target.DeploymentId||cache.Surfaces==null)
        {
            cache.Deployment=target.DeploymentId;cache.Surfaces=new System.Collections.Generic.List<Surface>();cache.Frame=-1;
            foreach(var renderer in target.GetComponentsInChildren<Renderer>(true))
            {
                if(!Solid(renderer))continue;
                var skin=renderer as SkinnedMeshRenderer;var filter=renderer.GetComponent<MeshFilter>();
                Mesh mesh=skin?skin.sharedMesh:filter?filter.sharedMesh:null;
                if(mesh){cache.Surfaces.Add(new Surface{Renderer=renderer,Mesh=mesh,Submeshes=mesh.subMeshCount,Skin=skin,Bones=skin?skin.bones:null});}
            }
        }
        return cache.Surfaces;
    }
    static bool Active(Surface surface)=>surface.Renderer&&surface.Renderer.enabled&&surface.Renderer.gameObject.activeInHierarchy;
    public static bool ClearLine(Vector3 from,Vector3 to,PracticeTarget target,PracticeTarget observer=null)
    {
        // Points under 0.03 apart count as clear; the ray stops 0.015 short so a collider touching
        // the end point is not reported.
        Vector3 delta=to-from;float distance=delta.magnitude;if(distance<.03f)return true;
        // A count equal to the buffer size may mean dropped hits, so the buffer doubles and the
        // cast repeats: 64, 128, … up to 1024, after which the line counts as blocked.
        int count;while((count=Physics.RaycastNonAlloc(from,delta/distance,hits,distance-.015f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))>=hits.Length)
        {if(hits.Length>=1024)return false;System.Array.Resize(ref hits,hits.Length*2);}
        // Hit order does not matter: any hit not skipped below blocks the line.
        for(int i=0;i<count;i++)
        {
            var collider=hits[i].collider;
            if(!collider)continue;
            if(collider.transform.IsChildOf(target.transform)) continue;
            if(observer&&collider.transform.IsChildOf(observer.transform)) continue;
            var hit=collider.GetComponentInParent<PracticeTarget>();
            if(hit&&!hit.IsTargetable) continue;
            var barrier=collider.GetComponent<BarrierShield>();
            if(barrier&&observer&&barrier.Team==observer.Team) continue;
            return false;
        }
        return true;
    }
    /// <summary>
    /// Index 0 is the bounds centre; 1–9 form a 3×3 grid at ±0.83 of the X and Y extents, snapped
    /// onto the collider. Index 1 gives (-0.83, -0.83), index 9 (+0.83, +0.83), and index 5 repeats
    /// the centre.
    /// </summary>
    static Vector3 CorePoint(PracticeTarget target,int index)
    {
        var collider=target.GetComponent<Collider>();
        var bounds=collider?collider.bounds:new Bounds(target.transform.position+Vector3.up*2f,new Vector3(2f,4f,2f));
        if(index==0)return bounds.center;
        int column=(index-1)%3,row=(index-1)/3;
        float x=(column-1)*.83f,y=(row-1)*.83f;
        var point=bounds.center+new Vector3(x*bounds.extents.x,y*bounds.extents.y,0);
        return collider?collider.ClosestPoint(point):point;
    }
    static MeshSamples Samples(Mesh mesh)
    {
        if(meshes.TryGetValue(mesh,out var cached))return cached;
        if(!mesh.isReadable||mesh.vertexCount==0){meshes[mesh]=null;return null;}
        var vertices=mesh.vertices;var selected=new System.Collections.Generic.List<int>();
        // With 1000 vertices, i*1000/72 picks 0, 13, 27, … 986; the axis extremes below add six
        // more, so at most 78 points.
        int count=Mathf.Min(72,vertices.Length);for(int i=0;i<count;i++)selected.Add(i*vertices.Length/count);
        for(int axis=0;axis<3;axis++)
        {
            int minimum=0,maximum=0;
            for(int i=1;i<vertices.Length;i++){if(vertices[i][axis]<vertices[minimum][axis])minimum=i;if(vertices[i][axis]>vertices[maximum][axis])maximum=i;}
            selected.Add(minimum);selected.Add(maximum);
        }
        var weights=mesh.boneWeights;
        // Weights are kept only with one weight per vertex; otherwise Vertex treats the surface as
        // rigid.
        var data=new MeshSamples{Points=new Vector3[selected.Count],Weights=weights.Length==vertices.Length?new BoneWeight[selected.Count]:null,Bind=mesh.bindposes};
        for(int i=0;i<selected.Count;i++){data.Points[i]=vertices[selected[i]];if(data.Weights!=null)data.Weights[i]=weights[selected[i]];}
        meshes[mesh]=data;return data;
    }
    static Vector3 Vertex(Surface surface,MeshSamples data,int index)
    {
        var skin=surface.Skin;var point=data.Points[index];
        if(!skin||data.Weights==null||surface.Bones.Length==0)return surface.Renderer.transform.TransformPoint(point);
        var weight=data.Weights[index];var bones=surface.Bones;Vector3 world=Vector3.zero;
        void AddBone(int bone,float amount)
        {
            if(amount<=0||bone>=bones.Length||bone>=data.Bind.Length||!bones[bone])return;
            // Blend skinning: bone world matrix times bind pose maps the bind-pose vertex to world
            // space, scaled by its weight.
            world+=(bones[bone].localToWorldMatrix*data.Bind[bone]).MultiplyPoint3x4(point)*amount;
        }
        AddBone(weight.boneIndex0,weight.weight0);AddBone(weight.boneIndex1,weight.weight1);AddBone(weight.boneIndex2,weight.weight2);AddBone(weight.boneIndex3,weight.weight3);
        return world;
    }
    public static bool GeometryBounds(Surface surface,out Bounds bounds)
    {
        bounds=default;var data=Samples(surface.Mesh);if(data==null||data.Points.Length==0)return false;
        bounds=new Bounds(Vertex(surface,data,0),Vector3.zero);
        for(int i=1;i<data.Points.Length;i++)bounds.Encapsulate(Vertex(surface,data,i));
        return true;
    }
    public static bool HasVisiblePoint(Vector3 from,PracticeTarget target,PracticeTarget observer=null)
    {
        if(!target||!target.IsTargetable||(observer&&!StarterMechAbility.RadarVisible(observer.Team,target)))return false;
        var surfaces=Surfaces(target);
        var cache=target.GetComponent<TargetVisibilityCache>();
        // Reuses this frame's answer for the same observer and a start point within 0.01 units.
        if(cache.Frame==Time.frameCount&&cache.Observer==observer&&(cache.From-from).sqrMagnitude<.0001f)return cache.Visible;
        bool visible=false;
        // Ten collider points first; mesh vertices are tried only if all are blocked, stopping at
        // the first clear line.
        for(int i=0;i<10&&!visible;i++)visible=ClearLine(from,CorePoint(target,i),target,observer);
        if(!visible)
        {
            foreach(var surface in surfaces)
            {
                if(!Active(surface)) continue;
                var data=Samples(surface.Mesh);if(data==null)continue;
                for(int i=0;i<data.Points.Length;i++)if(ClearLine(from,Vertex(surface,data,i),target,observer)){visible=true;break;}
                if(visible)break;
            }
        }
        cache.Frame=Time.frameCount;cache.From=from;cache.Observer=observer;cache.Visible=visible;
        return visible;
    }
    /// <summary>
    /// Finds the clear point closest in angle to the sight ray, strictly inside cone degrees; on
    /// failure point is the target centre, or 160 units along the ray without a target.
    /// </summary>
    public static bool TryAimPoint(Ray sight,PracticeTarget target,PracticeTarget observer,float cone,out Vector3 point,out float angle)
    {
        point=target?GemelasTargetLock.Centre(target):sight.GetPoint(160);angle=cone;
        if(!target||!target.IsTargetable||(observer&&!StarterMechAbility.RadarVisible(observer.Team,target)))return false;
        bool found=false;Vector3 best=point;float score=cone;
        void Consider(Vector3 candidate)
        {
            Vector3 ray=candidate-sight.origin;if(Vector3.Dot(ray,sight.direction)<=0)return;
            // Score only shrinks: with cone 10, a clear point at 4° replaces one at 6°; the angle
            // check comes first so most candidates skip the raycast.
            float value=Vector3.Angle(sight.direction,ray);if(value>=score||!ClearLine(sight.origin,candidate,target,observer))return;
            score=value;best=candidate;found=true;
        }
        for(int i=0;i<10;i++)Consider(CorePoint(target,i));
        if(!found)
        {
            foreach(var surface in Surfaces(target))
            {
                if(!Active(surface)) continue;
                var data=Samples(surface.Mesh);if(data==null)continue;
                for(int i=0;i<data.Points.Length;i++)Consider(Vertex(surface,data,i));
            }
        }
        point=best;angle=score;return found;
    }
    public static PracticeTarget ExactTarget(Ray ray,int team,PracticeTarget observer,float range,out Vector3 point)
    {
        point=ray.GetPoint(range);var hits=Physics.RaycastAll(ray,range,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits unordered, so they are sorted nearest first.
        System.Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
        foreach(var hit in hits)
        {
            if(observer&&hit.collider.transform.IsChildOf(observer.transform))continue;
            var target=hit.collider.GetComponentInParent<PracticeTarget>();
            // A radar-hidden target ends the search with null, also hiding anything behind it.
            if(target&&!StarterMechAbility.RadarVisible(team,target))return null;
            if(target&&!target.IsTargetable)continue;
            var barrier=hit.collider.GetComponent<BarrierShield>();
            if(barrier&&barrier.Team==team)continue;
            // The first remaining hit ends the search; walls and same-team targets give null.
            point=hit.point;return target&&target.Team!=team?target:null;
        }
        return null;
    }
}
