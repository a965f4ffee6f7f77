/*
 * Builds the R7 mech's sockets, weapon ports and rack from cached JSON metadata, and holds a
 * player-build self-test of its turbine flame and aim stabilization. Data parses the metadata
 * resource once into a static field, and Socket, Port and InstantiateRack all read it from there.
 * The test object exists only when its command-line flag is given. Its Start coroutine steps Run,
 * writes a report plus PNG snapshots, then quits with exit code 0 or 1.
 */
using System.Collections.Generic;
using UnityEngine;

public static class AngelEspectroR7Model
{
    [System.Serializable] public class MaterialInfo{public string name;public float[] color,emission;public float metallic,roughness,strength;}
    /// <summary>
    /// JsonUtility fills these fields by name, so each field name must match its key in the
    /// metadata JSON.
    /// </summary>
    [System.Serializable] public class Metadata{public string source_sha256;public Vector3 socketL,socketR;public Vector3[]portsL,portsR;public MaterialInfo[]materials;}
    static Metadata metadata; static readonly Dictionary<string,Material> materials=new Dictionary<string,Material>();
    /// <summary>
    /// The result is cached only after a successful load, so a missing resource throws
    /// InvalidOperationException on every access.
    /// </summary>
    public static Metadata Data{get{if(metadata==null){TextAsset asset=Resources.Load<TextAsset>("JalvaTec/Metadata");if(asset==null)throw new System.InvalidOperationException("Faltan metadatos R7 propios");metadata=JsonUtility.FromJson<Metadata>(asset.text);}return metadata;}}
    /// <summary>
    /// Side 0 selects the left socket, and any other value selects the right one.
    /// </summary>
    public static Vector3 Socket(int side){return side==0?Data.socketL:Data.socketR;}
    /// <summary>
    /// The round wraps over the side's ports, so with 4 ports round 5 gives index 1. An empty array
    /// makes the modulo throw DivideByZeroException, and a negative round gives a negative index.
    /// </summary>
    public static Vector3 Port(int side,int round){Vector3[]ports=side==0?Data.portsL:Data.portsR;return ports[round%ports.Length];}
    public static GameObject InstantiateBody(Transform parent){return JalvaTecModel.Create(parent,false,0);}
    public static GameObject InstantiateRack(Transform parent,int side=0)
    {
        Vector3[] ports=side==0?Data.portsL:Data.portsR;GameObject original=StarBreakerCasing.Create(parent,ports);
        // Reuses the parent's StarBreakerPorts or adds one, then replaces its Points with a new
        // array sized to the port count.
        StarBreakerPorts set=parent.GetComponent<StarBreakerPorts>(); if(set==null)set=parent.gameObject.AddComponent<StarBreakerPorts>();set.Points=new Transform[ports.Length];
        // Markers keep their local pose under the parent, so each localPosition is the port
        // offset, and Points[i] matches ports[i].
        for(int i=0;i<ports.Length;i++){Transform marker=new GameObject("R7_Emitter_"+i).transform;marker.SetParent(parent,false);marker.localPosition=ports[i];set.Points[i]=marker;}
        StarBreakerMissileVisual.Populate(parent,side);return original;
    }
    /// <summary>
    /// Gives true only when the root or any descendant, active or inactive, is named exactly "Angel
    /// propio R7". A null root gives false.
    /// </summary>
    public static bool IsR7(Transform root){return root!=null&&root.GetComponentInChildren<Transform>(true)!=null&&Find(root,"Angel propio R7")!=null;}
    /// <summary>
    /// Searches the whole hierarchy, the root included, and returns the first exact match or null.
    /// </summary>
    static Transform Find(Transform root,string name){foreach(Transform child in root.GetComponentsInChildren<Transform>(true))if(child.name==name)return child;return null;}
}

public sealed class AngelFlame222Check:MonoBehaviour
{
    string output;int checks;List<string>errors=new List<string>();List<string>notes=new List<string>();const System.Reflection.BindingFlags F=System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot(){if(Application.isEditor)return;string[] args=System.Environment.GetCommandLineArgs();int at=System.Array.IndexOf(args,"-lanratix-angel222");if(at>=0&&at+1<args.Length){GameObject go=new GameObject("Angel stability221 QA");AngelFlame222Check check=go.AddComponent<AngelFlame222Check>();check.output=args[at+1];}}
    /// <summary>
    /// Every check is counted, but its label is recorded only when the check fails.
    /// </summary>
    void Check(bool ok,string text){checks++;if(!ok)errors.Add(text);}
    System.Collections.IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);System.Collections.IEnumerator run=Run();
        // Run is advanced by hand because a yield cannot sit inside a try with a catch. An
        // exception from any step is recorded as an error and ends the run. Each yielded value is
        // passed on, so the waits inside Run still apply.
        while(true){bool more;try{more=run.MoveNext();}catch(System.Exception ex){errors.Add(ex.ToString());break;}if(!more)break;yield return run.Current;}
        System.IO.File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+" Checks="+checks+"\n"+string.Join("\n",notes.ToArray())+"\n"+string.Join("\n",errors.ToArray()));Application.Quit(errors.Count==0?0:1);
    }
    void Image(Transform owner,string suffix,Vector3 offset)
    {
        Camera cam=new GameObject("Turbine QA camera").AddComponent<Camera>();cam.clearFlags=CameraClearFlags.SolidColor;cam.backgroundColor=new Color(.035f,.05f,.085f);cam.fieldOfView=36f;cam.aspect=1.3f;
        cam.transform.position=owner.position+offset;cam.transform.LookAt(owner.position+Vector3.up*1.6f);RenderTexture rt=new RenderTexture(1040,800,24);cam.targetTexture=rt;cam.Render();
        // ReadPixels copies from the active render target, so rt is made active first and cleared
        // afterwards.
        RenderTexture.active=rt;Texture2D image=new Texture2D(1040,800,TextureFormat.RGB24,false);image.ReadPixels(new Rect(0,0,1040,800),0,0);image.Apply();System.IO.File.WriteAllBytes(output+suffix+".png",image.EncodeToPNG());RenderTexture.active=null;cam.targetTexture=null;
        Destroy(image);Destroy(rt);Destroy(cam.gameObject);
    }
    System.Collections.IEnumerator Run()
    {
        // The hangar mode and arena are disabled, profile writes go to a no-op, and the pilot
        // works on a copy of its profile. The CharacterController is turned off before the
        // teleport, because an enabled controller can override a direct position change.
        BeaconMode hangarStandaloneMode=FindAnyObjectByType<BeaconMode>();hangarStandaloneMode.enabled=false;hangarStandaloneMode.Arena.enabled=false;hangarStandaloneMode.ProfileWriter=delegate(HangarProfile ignored){};ArenaPrototype e=hangarStandaloneMode.Arena;PlayerMechLoadout load=e.Loadout;PracticeTarget owner=load.GetComponent<PracticeTarget>();owner.Pilot.Profile=owner.Pilot.Profile.Copy();owner.GetComponent<CharacterController>().enabled=false;owner.transform.position=new Vector3(10000,100,10000);owner.transform.rotation=Quaternion.identity;
        // HoverMotion is disabled so that its private LateUpdate runs only when the test invokes
        // it.
        owner.RestoreAfterReturn(1000000);owner.SetReturnVisibility(true);load.Select(0);Transform turret=(Transform)typeof(ArenaPrototype).GetField("turret",F).GetValue(e),hull=turret.Find("DeathAngel visual");HoverMotion hover=hull.GetComponent<HoverMotion>();hover.enabled=false;System.Reflection.MethodInfo late=typeof(HoverMotion).GetMethod("LateUpdate",F);
        Check(hover.StabilizeAimPitch,"Angel stabilization enabled");int hp=owner.MaxHP;Transform turbine=hull.Find("Turbina dorsal Angel");Check(turbine!=null,"Rear turbine exists");Check(System.Linq.Enumerable.All(turbine.GetComponentsInChildren<Collider>(true),c=>!c.enabled),"Turbine is cosmetic, no collider");Check(System.Linq.Enumerable.Count(turbine.GetComponentsInChildren<Transform>(true),t=>t.name.StartsWith("Alabe "))==12,"Twelve rotor blades");Check(turbine.GetComponentInChildren<ParticleSystem>()!=null,"Blue propulsion particles");AngelTurbineFlame jet=turbine.GetComponentInChildren<AngelTurbineFlame>();yield return null;
        // With walking speed 6, a speed of 6 must give zero boost, while 7.2 (1.2 times walking)
        // must give near-full boost.
        Check(jet!=null,"Conical flame exists");Check(AngelTurbineFlame.Acceleration(6,6)==0,"Walking must not boost flame");Check(AngelTurbineFlame.Acceleration(7.2f,6)>.99f,"Turbo increases flame");Check(AngelTurbineFlame.Acceleration(0,6)==0,"Stopped flame remains idle");Check(AngelTurbineFlame.BoostColor(.25f).b>.9f,"First half blue");Check(AngelTurbineFlame.BoostColor(.75f).r>.9f&&AngelTurbineFlame.BoostColor(.75f).g>.7f,"Second half yellow");
        // Velocity is set through reflection to the same 1.2-times-walking ratio used by the
        // checks above.
        System.Reflection.PropertyInfo velocity=typeof(PracticeTarget).GetProperty("Velocity");System.Reflection.MethodInfo update=typeof(AngelTurbineFlame).GetMethod("Update",F);owner.enabled=false;owner.GetComponent<CharacterController>().enabled=false;velocity.SetValue(owner,Vector3.forward*MechMovement.Speed(owner,false,false)*1.2f);
        // Update is invoked 35 times about 0.02 s apart, and Thrust must then exceed 0.95. After
        // velocity is zeroed, the same loop must bring Thrust under 0.01.
        for(int i=0;i<35;i++){update.Invoke(jet,null);yield return new WaitForSeconds(.02f);}notes.Add("Jet bound="+((PracticeTarget)typeof(AngelTurbineFlame).GetField("owner",F).GetValue(jet)==owner)+" thrust="+jet.Thrust+" vel="+owner.Velocity+" walk="+MechMovement.Speed(owner,false,false)+" alive="+owner.IsAlive+" enabled="+owner.enabled+" dt="+Time.deltaTime);Check(jet.Thrust>.95f,"Actual turbo state grows flame");Transform cone=jet.transform.Find("Cono exterior");Check(cone.localScale.z>1.65f,"Turbo cone grows 80 percent");Image(owner.transform,"-boost",new Vector3(5,3,-3));velocity.SetValue(owner,Vector3.zero);for(int i=0;i<35;i++){update.Invoke(jet,null);yield return new WaitForSeconds(.02f);}Check(jet.Thrust<.01f,"Flame returns to idle after stopping");
        Light light=new GameObject("QA light").AddComponent<Light>();light.type=LightType.Directional;light.intensity=2;light.transform.eulerAngles=new Vector3(25,160,0);
        // Two yaws and four pitches give eight poses. Each pose runs the hover LateUpdate once,
        // then waits two frames before measuring.
        foreach(float yaw in new float[]{0,90})foreach(float pitch in new float[]{-45f,-20f,0,45f}){Quaternion wanted=Quaternion.Euler(pitch,yaw,0);turret.rotation=wanted;late.Invoke(hover,null);yield return null;yield return null;
            // The hull must stay within 0.1 degrees of upright and of the requested yaw, and the
            // turret must stay within 0.01 degrees of the requested aim.
            Check(Vector3.Angle(hull.up,Vector3.up)<.1f,"Hull leans with aiming pitch "+pitch+" yaw "+yaw);Check(Quaternion.Angle(turret.rotation,wanted)<.01f,"Stabilization changes weapon aim");Check(Mathf.Abs(Mathf.DeltaAngle(hull.eulerAngles.y,yaw))<.1f,"Hull loses heading");
            foreach(StarterMountFollow follower in owner.GetComponentsInChildren<StarterMountFollow>()){follower.Sync();Check(Vector3.Distance(follower.Socket.position,follower.transform.TransformPoint(follower.PinInWeapon))<.003f,"Weapon pin detached while aiming");}
            notes.Add("Aim pitch="+pitch+" yaw="+yaw+" hull tilt="+Vector3.Angle(hull.up,Vector3.up));
            if(yaw==0&&pitch==-20){Image(owner.transform,"-aim-up-rear",new Vector3(0,3,-6));Image(owner.transform,"-aim-up-side",new Vector3(5,3,-2));}
        }
        turret.rotation=Quaternion.identity;late.Invoke(hover,null);yield return null;Image(owner.transform,"-rear",new Vector3(0,2.8f,-5));Check(owner.MaxHP==hp,"Cosmetic turbine changes HP");Check(Mathf.Abs(turret.localScale.x-.7f)<.001f,"Angel size changed");
        // Switching to slot 1 and back three times must leave exactly one AngelBackTurbine,
        // inactive ones included.
        for(int i=0;i<3;i++){load.Select(1);load.Select(0);}Check(hull.GetComponentsInChildren<AngelBackTurbine>(true).Length==1,"Repeated selection duplicates turbine");Destroy(light.gameObject);
    }
}
