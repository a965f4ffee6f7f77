/*
 * Runs several battle-side components. A spectator camera follows living teammates once the
 * human's mech is dead and no reserves remain. A helper raises a viewport aim point. A dorsal
 * turbine with a spinning rotor, pulsing core and particle flame is built from primitives and
 * fitted to a hull mesh. A motion script keeps a spectral companion beside its owner while probing
 * for walls. The Espectro ability creates that companion in Begin, turns repeated hits from an
 * attacker into warnings and lava in OnHit, ages them out in LateUpdate and exports the live ones
 * through CaptureRemoteEffects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class AllySpectator : MonoBehaviour
{
    /// <summary>
    /// Rebuilt by every Refresh call and reused across frames instead of being reallocated.
    /// </summary>
    private readonly List<PilotState> allies = new List<PilotState>();
    private BeaconMode mode; private Camera view; private PilotState watched;
    public void Initialize(BeaconMode battle, Camera camera){mode=battle;view=camera;}
    /// <summary>
    /// True only during a battle when the human's mech is destroyed and Remaining is zero, so
    /// spectating starts after the last reserve is spent.
    /// </summary>
    public bool Active=>mode!=null&&mode.IsBattleActive&&mode.Human!=null&&!mode.Human.Mech.IsAlive&&mode.Human.Remaining==0;
    private void Refresh()
    {
        allies.Clear();
        foreach(PilotState pilot in mode.Pilots)if(pilot!=mode.Human&&pilot.Team==mode.Human.Team&&pilot.Mech!=null&&pilot.Mech.IsAlive)allies.Add(pilot);
        // The watched ally is kept while it is still a living teammate; otherwise it falls back to
        // the first ally, or to null when none are alive.
        if(!allies.Contains(watched))watched=allies.Count>0?allies[0]:null;
    }
    private void Cycle(int step)
    {
        // The index wraps in both directions. With three allies and index 0, a step of -1 gives
        // (0-1+3)%3=2. When nothing is watched, IndexOf returns -1, so a step of 1 selects index 0
        // and a step of -1 selects index 1.
        Refresh();if(allies.Count==0)return;int current=allies.IndexOf(watched);watched=allies[(current+step+allies.Count)%allies.Count];
    }
    private void LateUpdate()
    {
        // Clearing the watched ally makes the next spectating session start again from the first
        // ally.
        if(!Active){watched=null;return;}
        Refresh();
        // The cursor is unlocked every frame so the on-screen ally buttons stay clickable.
        Cursor.lockState=CursorLockMode.None;Cursor.visible=true;
        // Arrow keys are ignored while the audio settings menu holds combat input.
        if(!AudioSettingsMenu.BlocksCombatInput)
        {
            if(GameInput.GetKeyDown(KeyCode.RightArrow))Cycle(1);
            if(GameInput.GetKeyDown(KeyCode.LeftArrow))Cycle(-1);
        }
        if(watched==null)return;
        Transform target=watched.Mech.transform;
        // The camera is pitched 16 degrees down and shares the mech's yaw, ignoring its pitch and
        // roll.
        Quaternion look=Quaternion.Euler(16f,target.eulerAngles.y,0);
        Vector3 anchor=target.position+Vector3.up*3.6f;
        // The offset is 6 units behind along the look direction plus 0.6 to the mech's right, so
        // the full distance is about 6.03.
        Vector3 desired=look*Vector3.back*6f+target.right*.6f;float distance=desired.magnitude;
        // The sphere cast uses layer mask 1 (the Default layer) and pulls the camera in front of
        // walls. A hit at 2.0 gives 2.0-0.25=1.75, and the distance never drops below 0.35.
        if(Physics.SphereCast(anchor,.25f,desired.normalized,out RaycastHit hit,distance,1,QueryTriggerInteraction.Ignore))
            distance=Mathf.Max(.35f,hit.distance-.25f);
        view.transform.SetPositionAndRotation(anchor+desired.normalized*distance,look);
    }
    private void OnGUI()
    {
        if(!Active)return;
        // Resetting the GUI matrix makes the rects raw screen pixels; the previous matrix is
        // restored at the end.
        Matrix4x4 prior=GUI.matrix;GUI.matrix=Matrix4x4.identity;
        float center=Screen.width/2f;
        string name=watched!=null?watched.Name:"ESPERANDO DESPLIEGUE ALIADO";
        EnergyHUD.Text(new Rect(center-260,Screen.height-125,520,30),"ESPECTADOR · "+name,18,Color.white);
        EnergyHUD.Text(new Rect(center-260,Screen.height-94,520,25),"Sin mechs de reserva · Flechas izquierda / derecha: cambiar cámara",12,Color.white);
        // Both cycle buttons are greyed out unless there is more than one ally to switch between.
        GUI.enabled=allies.Count>1;
        if(EnergyHUD.Button(new Rect(center-170,Screen.height-60,160,32),"ALIADO ANTERIOR"))Cycle(-1);
        if(EnergyHUD.Button(new Rect(center+10,Screen.height-60,160,32),"SIGUIENTE ALIADO"))Cycle(1);
        GUI.enabled=true;GUI.matrix=prior;
    }
}

public static class AngelAimViewport
{
    /// <summary>
    /// Raises y by 0.15 inside [0.08, 0.92] and leaves x unchanged: 0.5 becomes 0.65, while 0.85 is
    /// capped at 0.92.
    /// </summary>
    public static Vector2 Raise(Vector2 value)=>new Vector2(value.x,Mathf.Clamp(value.y+.15f,.08f,.92f));
}

public sealed class AngelBackTurbine : MonoBehaviour
{
    /// <summary>
    /// These materials and the ring mesh are shared by every turbine and created once by Prepare.
    /// </summary>
    private static Material armor,dark,steel,glow,plume;private static Mesh ring;
    private Transform rotor;private Renderer core;private MaterialPropertyBlock block;
    private void Awake(){block=new MaterialPropertyBlock();}

    public static void Build(Transform hull,MeshFilter body)
    {
        // Returns when there is no mesh, or when the hull already has a child with the turbine's
        // name, so repeated calls never stack turbines.
        if(body==null||body.sharedMesh==null||hull.Find("Turbina dorsal Angel")!=null)return;
        Prepare();
        Bounds measured=default;bool boundsSet=false;List<Vector3> hullPoints=new List<Vector3>();
        // Vertices are brought into hull-local space so the bounds and the back-edge search share
        // the housing's coordinate frame.
        foreach(Vector3 raw in body.sharedMesh.vertices)
        {
            Vector3 local=hull.InverseTransformPoint(body.transform.TransformPoint(raw));
            hullPoints.Add(local);
            if(!boundsSet){measured=new Bounds(local,Vector3.zero);boundsSet=true;}else measured.Encapsulate(local);
        }
        // The mount height sits above the bounds centre by 4% of the hull's height.
        float height=measured.center.y+measured.size.y*.04f;
        float backEdge=float.PositiveInfinity;
        foreach(Vector3 point in hullPoints)
            if(Mathf.Abs(point.x-measured.center.x)<.4f&&Mathf.Abs(point.y-height)<.35f)backEdge=Mathf.Min(backEdge,point.z);
        if(float.IsInfinity(backEdge))backEdge=measured.min.z;
        GameObject housing=new GameObject("Turbina dorsal Angel");housing.layer=body.gameObject.layer;
        housing.transform.SetParent(hull,false);housing.transform.localPosition=new Vector3(measured.center.x,height,backEdge+.08f);
        AngelBackTurbine turbine=housing.AddComponent<AngelBackTurbine>();
        Part(housing.transform,"Base integrada",PrimitiveType.Cube,new Vector3(0,0,.03f),new Vector3(.73f,.83f,.18f),armor);
        Cylinder(housing.transform,"Carcasa blindada",0,.99f,.23f,armor);
        Cylinder(housing.transform,"Borde metalico",-.23f,.90f,.055f,steel);
        Cylinder(housing.transform,"Conducto oscuro",-.266f,.78f,.035f,dark);
        GameObject halo=new GameObject("Aro azul de la turbina"){ layer=housing.layer };halo.transform.SetParent(housing.transform,false);
        halo.transform.localPosition=Vector3.back*.293f;halo.AddComponent<MeshFilter>().sharedMesh=ring;halo.AddComponent<MeshRenderer>().sharedMaterial=glow;
        GameObject rotorAnchor=new GameObject("Rotor de doce alabes"){ layer=housing.layer };rotorAnchor.transform.SetParent(housing.transform,false);
        rotorAnchor.transform.localPosition=Vector3.back*.294f;turbine.rotor=rotorAnchor.transform;
        // Twelve blades are spaced 30 degrees apart on a 0.22 radius, and each is rolled 32
        // degrees short of its position angle.
        for(int i=0;i<12;i++)
        {
            float theta=i*30f*Mathf.Deg2Rad;
            Part(rotorAnchor.transform,"Alabe "+i,PrimitiveType.Cube,new Vector3(Mathf.Cos(theta)*.22f,Mathf.Sin(theta)*.22f,0),new Vector3(.09f,.29f,.025f),steel).localRotation=Quaternion.Euler(0,0,i*30f-32f);
        }
        turbine.core=Cylinder(housing.transform,"Nucleo azul",-.325f,.22f,.05f,glow).GetComponent<Renderer>();
        for(int side=-1;side<=1;side+=2)
            Part(housing.transform,"Anclaje lateral",PrimitiveType.Cube,new Vector3(side*.40f,-.22f,.04f),new Vector3(.13f,.29f,.18f),steel);
        GameObject ignition=new GameObject("Impulso azul contenido"){ layer=housing.layer };ignition.transform.SetParent(housing.transform,false);
        ignition.transform.localPosition=Vector3.back*.36f;ignition.transform.localRotation=Quaternion.Euler(12,180,0);
        AngelTurbineFlame.Build(ignition.transform);
        // The particle system is stopped and cleared while its modules are configured, then
        // started by the Play call at the end.
        ParticleSystem flame=ignition.AddComponent<ParticleSystem>();flame.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        var main=flame.main;main.startLifetime=.4f;main.startSpeed=4.5f;main.startSize=new ParticleSystem.MinMaxCurve(.22f,.38f);
        main.startColor=Color.white;main.simulationSpace=ParticleSystemSimulationSpace.Local;main.maxParticles=64;
        var emission=flame.emission;emission.rateOverTime=125f;var shape=flame.shape;
        shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=5f;shape.radius=.16f;
        var color=flame.colorOverLifetime;color.enabled=true;Gradient g=new Gradient();
        // Colour runs from blue at birth through pale yellow and orange to red, while alpha fades
        // from 0.85 to zero.
        g.SetKeys(new[]{new GradientColorKey(new Color(.2f,.65f,1),0),new GradientColorKey(new Color(1,.94f,.55f),.18f),new GradientColorKey(new Color(1,.48f,.06f),.55f),new GradientColorKey(new Color(.9f,.12f,.02f),1)},
            new[]{new GradientAlphaKey(.85f,0),new GradientAlphaKey(.7f,.5f),new GradientAlphaKey(0,1)});color.color=g;
        // Particle size shrinks linearly from full to zero over each particle's lifetime.
        var grow=flame.sizeOverLifetime;grow.enabled=true;grow.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,1,1,0));
        ParticleSystemRenderer renderer=flame.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=plume;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
        flame.Play();
    }

    /// <summary>
    /// Unity's primitive cylinder is 2 units tall along Y, so the Y scale is halved to match the
    /// requested length. It is then rotated 90 degrees on X to lie along the housing's Z axis.
    /// </summary>
    private static Transform Cylinder(Transform parent,string name,float z,float diameter,float length,Material mat)
    {
        Transform duct=Part(parent,name,PrimitiveType.Cylinder,new Vector3(0,0,z),new Vector3(diameter,length*.5f,diameter),mat);
        duct.localRotation=Quaternion.Euler(90,0,0);return duct;
    }

    private static Transform Part(Transform parent,string name,PrimitiveType shape,Vector3 position,Vector3 size,Material mat)
    {
        GameObject item=GameObject.CreatePrimitive(shape);item.name=name;item.layer=parent.gameObject.layer;
        item.transform.SetParent(parent,false);item.transform.localPosition=position;item.transform.localScale=size;
        // The collider is disabled before the deferred Destroy so the decorative part never
        // collides during the current frame.
        Collider collision=item.GetComponent<Collider>();collision.enabled=false;Destroy(collision);
        item.GetComponent<Renderer>().sharedMaterial=mat;return item.transform;
    }

    private static Material Metal(string name,Color c,float metallic,float smooth)
    {
        Material material=new Material(Shader.Find("Standard")){name=name,color=c};
        material.SetFloat("_Metallic",metallic);material.SetFloat("_Glossiness",smooth);return material;
    }

    private static void Prepare()
    {
        // Armor acts as the marker for all the shared assets, because Prepare creates them
        // together.
        if(armor!=null)return;
        armor=Metal("Angel turbina grafito",new Color(.075f,.10f,.15f),.65f,.45f);
        dark=Metal("Interior turbina",new Color(.012f,.020f,.035f),.20f,.25f);
        steel=Metal("Alabes titanio",new Color(.34f,.45f,.57f),.80f,.55f);
        glow=Metal("Nucleo de propulsion azul",new Color(.04f,.45f,1),.15f,.5f);
        glow.EnableKeyword("_EMISSION");glow.SetColor("_EmissionColor",new Color(.03f,.55f,1)*2f);
        // The flame sprite is a 32x32 radial falloff with alpha = (1 - d)^1.5. The centre is
        // opaque, d = 0.5 gives about 0.35, and the edges and corners are fully transparent.
        Texture2D texture=new Texture2D(32,32,TextureFormat.RGBA32,false);Color[] pixels=new Color[1024];
        for(int y=0;y<32;y++)for(int x=0;x<32;x++)
        {
            float offset=new Vector2((x-15.5f)/15.5f,(y-15.5f)/15.5f).magnitude;
            pixels[y*32+x]=new Color(1,1,1,Mathf.Pow(Mathf.Clamp01(1-offset),1.5f));
        }
        // The texture is uploaded without mipmaps and marked non-readable, so its CPU-side copy is
        // released.
        texture.SetPixels(pixels);texture.Apply(false,true);
        plume=new Material(Shader.Find("Lanratix/CombatGlow")){name="Fuego conico de propulsion",mainTexture=texture};
        List<Vector3> points=new List<Vector3>();List<int> indexes=new List<int>();
        // The ring has 48 segments. Even vertices lie on the 0.43 outer radius and odd vertices on
        // the 0.385 inner radius.
        for(int i=0;i<48;i++)
        {
            float theta=i*Mathf.PI*2f/48f;points.Add(new Vector3(Mathf.Cos(theta)*.43f,Mathf.Sin(theta)*.43f,0));
            points.Add(new Vector3(Mathf.Cos(theta)*.385f,Mathf.Sin(theta)*.385f,0));
        }
        // Each segment emits its two triangles in both windings, four in total, so the halo
        // renders from the front and the back.
        for(int i=0;i<48;i++)
        {
            int outer=i*2,inner=outer+1,nextOuter=((i+1)%48)*2,nextInner=nextOuter+1;
            indexes.Add(outer);indexes.Add(inner);indexes.Add(nextOuter);
            indexes.Add(nextOuter);indexes.Add(inner);indexes.Add(nextInner);
            indexes.Add(outer);indexes.Add(nextOuter);indexes.Add(inner);
            indexes.Add(nextOuter);indexes.Add(nextInner);indexes.Add(inner);
        }
        ring=new Mesh{name="Aro luminoso turbina"};ring.SetVertices(points);ring.SetTriangles(indexes,0);
        ring.RecalculateNormals();ring.RecalculateBounds();
    }

    private void Update()
    {
        // The rotor spins at 480 degrees per second; Repeat keeps the angle inside 0 to 360.
        if(rotor!=null)rotor.localRotation=Quaternion.Euler(0,0,Mathf.Repeat(Time.time*480f,360f));
        if(core!=null)
        {
            // Emission intensity oscillates between 1.45 and 1.95. A property block keeps the
            // shared glow material untouched.
            block.SetColor("_EmissionColor",new Color(.03f,.55f,1)*(1.7f+.25f*Mathf.Sin(Time.time*5f)));
            core.SetPropertyBlock(block);
        }
    }
}

public sealed class AngelCompanionMotion : MonoBehaviour
{
    /// <summary>
    /// Obstacles are re-probed every 0.2 seconds with a 0.5 radius sphere.
    /// </summary>
    private const float ProbeInterval=.2f,Radius=.5f;
    /// <summary>
    /// The non-alloc physics queries fill at most 24 entries per probe.
    /// </summary>
    private readonly RaycastHit[] hits=new RaycastHit[24];
    private readonly Collider[] overlaps=new Collider[24];
    private PracticeTarget owner;
    private float distance,angle=90,side=1,nextProbe,switchAt,clearance;
    private Vector3 velocity;
    private bool placed;

    public void Initialize(PracticeTarget source,float offset)
    {
        // The orbit distance is at least 2. Clearance starts at distance + 0.3 so nothing limits
        // movement before the first probe.
        owner=source;distance=Mathf.Max(2,offset);clearance=distance+.3f;placed=false;
    }

    /// <summary>
    /// Returns zero when the sphere at the path's end overlaps a solid collider. Otherwise it
    /// returns the nearest solid hit distance minus 0.15, floored at zero, or the full length when
    /// nothing is hit.
    /// </summary>
    public float ClearDistance(Vector3 origin,Vector3 direction,float length)
    {
        float free=length;
        int touching=Physics.OverlapSphereNonAlloc(origin+direction*length,Radius,overlaps,1,QueryTriggerInteraction.Ignore);
        for(int i=0;i<touching;i++)if(Solid(overlaps[i])){free=0;break;}
        int count=Physics.SphereCastNonAlloc(origin,Radius,direction,hits,length,1,QueryTriggerInteraction.Ignore);
        for(int i=0;i<count;i++)if(Solid(hits[i].collider))free=Mathf.Min(free,Mathf.Max(0,hits[i].distance-.15f));
        return free;
    }

    /// <summary>
    /// The owner's own colliders and any collider belonging to a PracticeTarget are ignored, so
    /// mechs never count as walls.
    /// </summary>
    private bool Solid(Collider c)=>c!=null&&(owner==null||!c.transform.IsChildOf(owner.transform))&&c.GetComponentInParent<PracticeTarget>()==null;

    public void Step(float now,float dt)
    {
        if(owner==null)return;
        // Forward is flattened onto the ground plane, and falls back to world forward when the
        // armor faces almost straight up or down.
        Vector3 forward=owner.ArmorForward;forward.y=0;if(forward.sqrMagnitude<.01f)forward=Vector3.forward;forward.Normalize();
        Vector3 right=Vector3.Cross(Vector3.up,forward).normalized;
        Vector3 origin=owner.transform.position+Vector3.up*1.8f;
        if(now>=nextProbe)
        {
            nextProbe=now+ProbeInterval;
            // The first probe checks the companion's current side and the second checks the
            // opposite side. With distance 2, a current side clear to 1.0 and an opposite side
            // clear to 1.8 trigger a swap, and another swap is blocked for 1.2 seconds.
            float leftClear=ClearDistance(origin,right*side,distance+.3f),rightClear=ClearDistance(origin,-right*side,distance+.3f);
            if(now>=switchAt&&leftClear<distance&&rightClear>leftClear+.65f){side=-side;switchAt=now+1.2f;}
            // The sweep follows the companion's current angle, so clearance limits how far out it
            // sits in its present direction.
            Vector3 sweep=Quaternion.AngleAxis(angle,Vector3.up)*forward;
            clearance=ClearDistance(origin,sweep,distance+.3f);
        }
        // The target angle is ±90 degrees around the owner with an 18 degree sway, and it is
        // approached at 70 degrees per second.
        float desiredAngle=side*90+Mathf.Sin(now*.65f)*18;
        angle=Mathf.MoveTowardsAngle(angle,desiredAngle,70*Mathf.Max(0,dt));
        Vector3 along=Quaternion.AngleAxis(angle,Vector3.up)*forward;
        // Distance breathes by ±0.2 but never exceeds the last probed clearance.
        float desiredDistance=Mathf.Min(distance+.2f*Mathf.Sin(now*.9f),clearance);
        Vector3 position=owner.transform.position+Vector3.up*(1.2f+.16f*Mathf.Sin(now*1.6f))+along*Mathf.Max(0,desiredDistance);
        // The first step snaps into place; later steps use SmoothDamp with a 0.18 second smoothing
        // time.
        if(!placed){transform.position=position;placed=true;}
        else transform.position=Vector3.SmoothDamp(transform.position,position,ref velocity,.18f,Mathf.Infinity,Mathf.Max(.001f,dt));
        // The exponential factor makes the turn rate independent of frame rate.
        transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(forward),1-Mathf.Exp(-8*Mathf.Max(0,dt)));
    }

    private void LateUpdate()=>Step(Time.time,Time.deltaTime);
}

public sealed class AngelEspectroAbility : MonoBehaviour
{
    /// <summary>
    /// ReactionProposal is the minimum gap in seconds between an attacker's first and triggering
    /// hits; WarningProposal is the length of the warning window.
    /// </summary>
    public const float ReactionProposal=.75f,WarningProposal=6f;
    private static int nextWarningId;
    /// <summary>
    /// Holds one warning per attacker, replaced when that attacker redeploys.
    /// </summary>
    private readonly Dictionary<PracticeTarget,Warning> warnings=new Dictionary<PracticeTarget,Warning>();
    private PracticeTarget owner;
    private GameObject companion;
    private float companionOffset=2f;
    public bool HasOwner=>owner!=null;
    /// <summary>
    /// Visuals are skipped on a null graphics device or while specter assets are not ready.
    /// </summary>
    private static bool CanRender=>SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null&&SpecterAppearance.AssetsReady;
    public int WarningCount=>warnings.Count;
    public int LavaCount
    {
        get{int count=0;foreach(Warning w in warnings.Values)if(w.lava!=null)count++;return count;}
    }

    private sealed class Warning
    {
        public int id;public PracticeTarget target;public int deployment;public float first,until;
        public GameObject body;public AngelLavaEffect lava;public bool triggered;
    }

    public void Begin(PracticeTarget source)
    {
        Clear();owner=source;companionOffset=2;
        if(!CanRender)return;
        Vector3 forward=source.ArmorForward,right=Vector3.Cross(Vector3.up,forward).normalized;
        // Absolute components of the right axis let a dot product with the bounds extents give
        // each box's half-width along that axis.
        Vector3 axis=new Vector3(Mathf.Abs(right.x),Mathf.Abs(right.y),Mathf.Abs(right.z));
        foreach(Renderer r in source.GetComponentsInChildren<Renderer>())
        {
            if(!r.enabled||!(r is MeshRenderer||r is SkinnedMeshRenderer))continue;
            // The offset is the farthest renderer edge to the right plus 0.65, never below 2. A
            // renderer centred 0.3 to the right with a 1.0 half-width gives 1.95, so 2 remains.
            companionOffset=Mathf.Max(companionOffset,Vector3.Dot(r.bounds.center-source.transform.position,right)+Vector3.Dot(r.bounds.extents,axis)+.65f);
        }
        companion=SpecterAppearance.Body("Angel - Espectro acompanante completo");
        companion.AddComponent<AngelCompanionMotion>().Initialize(source,companionOffset);
    }

    public void OnHit(PracticeTarget attacker)
    {
        // Hits are ignored when the owner is gone or dead, or the attacker is missing, dead or a
        // teammate.
        if(owner==null||!owner.IsAlive||attacker==null||!attacker.IsAlive||attacker.Team==owner.Team)return;
        // A repeat hit from the same deployment triggers lava once. With the first hit at t=10,
        // hits at 10.5 do nothing, 11 triggers lava, and 16.5 is past the window.
        if(warnings.TryGetValue(attacker,out Warning warning)&&warning.deployment==attacker.DeploymentId)
        {
            if(!warning.triggered&&Time.time<=warning.until&&Time.time-warning.first>=ReactionProposal)
            {
                warning.triggered=true;
                warning.lava=new GameObject("Angel - Lava atacante "+attacker).AddComponent<AngelLavaEffect>();
                warning.lava.Begin(owner,attacker);
            }
            // Repeat hits return without touching first or until, so they never extend the window.
            return;
        }
        // A warning left over from an earlier deployment is disposed before its replacement is
        // stored.
        if(warning!=null)Dispose(warning);
        warning=new Warning{id=++nextWarningId,target=attacker,deployment=attacker.DeploymentId,first=Time.time,until=Time.time+WarningProposal};
        // The visible warning figure is created only when the attacker is human-piloted.
        warning.body=CanRender&&attacker.Pilot!=null&&attacker.Pilot.IsHuman?
            SpecterAppearance.Body("Angel - Advertencia individual "+attacker):null;
        warnings[attacker]=warning;
    }

    public void CaptureRemoteEffects(IList<PilotState> pilots,List<BattleAngelEffect> result)
    {
        if(owner==null||!owner.IsAlive)return;
        // Pilot positions are exported 1-based; nothing is reported if the owner's pilot is not in
        // the list.
        int sourceIndex=pilots.IndexOf(owner.Pilot);if(sourceIndex<0)return;
        foreach(Warning w in warnings.Values)
        {
            if(w.target==null||!w.target.IsAlive||w.target.DeploymentId!=w.deployment)continue;
            int targetIndex=pilots.IndexOf(w.target.Pilot);if(targetIndex<0)continue;
            // Entries whose warning window and lava time are both used up are skipped.
            float remaining=Mathf.Max(0,w.until-Time.time),lava=w.lava!=null?w.lava.Remaining:0;
            if(remaining<=0&&lava<=0)continue;
            result.Add(new BattleAngelEffect{id=w.id,source=sourceIndex+1,target=targetIndex+1,
                sourceDeployment=owner.DeploymentId,targetDeployment=w.deployment,warning=remaining,lava=lava});
        }
    }

    private void LateUpdate()
    {
        if(owner==null||!owner.IsAlive){Clear();return;}
        if(warnings.Count==0)return;
        // Expired keys are collected and removed after the loop because the dictionary cannot
        // change during enumeration.
        List<PracticeTarget> expired=new List<PracticeTarget>();
        foreach(KeyValuePair<PracticeTarget,Warning> pair in warnings)
        {
            Warning w=pair.Value;
            if(w.target==null||!w.target.IsAlive||w.deployment!=w.target.DeploymentId){Dispose(w);expired.Add(pair.Key);continue;}
            if(w.body!=null)
            {
                // The figure disappears when the window ends, but the warning stays while its lava
                // is alive.
                if(Time.time>w.until)
                {
                    Destroy(w.body);w.body=null;
                }
                else if(w.target.Pilot!=null&&w.target.Pilot.IsHuman&&Camera.main!=null)
                {
                    Transform v=Camera.main.transform;
                    // The figure is held 2.8 units ahead of and 0.55 below the main camera, facing
                    // it.
                    w.body.transform.position=v.position+v.forward*2.8f-v.up*.55f;
                    w.body.transform.rotation=Quaternion.LookRotation(v.position-w.body.transform.position,Vector3.up);
                }
            }
            // Lava compares as null once its GameObject is destroyed, which lets the warning
            // expire.
            if(Time.time>w.until&&w.lava==null){Dispose(w);expired.Add(pair.Key);}
        }
        foreach(PracticeTarget target in expired)warnings.Remove(target);
    }

    /// <summary>
    /// Only visuals are removed; warning records and the owner remain, so lava and remote capture
    /// continue.
    /// </summary>
    public void EndWarning()
    {
        if(companion!=null){Destroy(companion);companion=null;}
        foreach(Warning w in warnings.Values)if(w.body!=null){Destroy(w.body);w.body=null;}
    }

    /// <summary>
    /// The dictionary entry is left in place; callers remove it themselves.
    /// </summary>
    private static void Dispose(Warning w)
    {
        if(w.body!=null)Destroy(w.body);
        if(w.lava!=null)Destroy(w.lava.gameObject);
    }

    public void Clear()
    {
        EndWarning();
        foreach(Warning w in warnings.Values)Dispose(w);
        warnings.Clear();owner=null;
    }

    /// <summary>
    /// Disabling the component releases every warning, the lava and the companion, and forgets the
    /// owner.
    /// </summary>
    private void OnDisable(){Clear();}
}
