/*
 * Runs a smoke test of the specter ability in a built player when the player is launched with a
 * flag followed by an output path. After scene load it spawns a test object that waits two seconds
 * and then steps Run. Run checks the specter visual's detail levels and geometry, locking and line
 * of sight, curse effects and timing, and cooldown and stale-result handling. Each Check bumps a
 * counter and records its label on failure. At the end the spawned objects are destroyed, a PASS
 * or FAIL report is written to the path, and the process exits with 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;

public sealed class VigiaSpecter179SmokeCheck : MonoBehaviour
{
    /// <summary>
    /// Holds failure labels and caught exception texts; an empty list at the end means PASS and
    /// exit code 0.
    /// </summary>
    private readonly List<string> errors = new List<string>();
    /// <summary>
    /// Every object the test spawns, so Start can destroy them once Run finishes or throws.
    /// </summary>
    private readonly List<GameObject> created = new List<GameObject>();
    private string output;
    private int checks;
    /// <summary>
    /// Only runs outside the editor. The argument after the flag is the report path, so no test
    /// object is made if the flag is missing or is the last argument; for example
    /// "-lanratix-specter-smoke out.txt" sets output to out.txt.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Boot() {
        if (Application.isEditor) return; string[] args=Environment.GetCommandLineArgs();
        int i=Array.IndexOf(args,"-lanratix-specter-smoke"); if(i<0||i+1>=args.Length)return;
        var object_=new GameObject("Prueba espectro179"); var check=object_.AddComponent<VigiaSpecter179SmokeCheck>(); check.output=args[i+1];
    }
    private void Check(bool value,string label){checks++;if(!value)errors.Add(label);}
    /// <summary>
    /// Writes a non-public instance field through reflection, looking the field up on the object's
    /// runtime type.
    /// </summary>
    private static void Set(object obj,string field,object value){obj.GetType().GetField(field,BindingFlags.NonPublic|BindingFlags.Instance).SetValue(obj,value);}
    /// <summary>
    /// Builds a practice target for the given team at p with a 4-unit capsule centred 2 units up,
    /// then raises MaxHP and HP to 100000, setting HP through reflection, so the damage checks
    /// cannot kill it.
    /// </summary>
    private PracticeTarget Dummy(int team,Vector3 p){var o=new GameObject("Espectro prueba team"+team);created.Add(o);o.transform.position=p;var c=o.AddComponent<CapsuleCollider>();c.center=Vector3.up*2;c.height=4;c.radius=0.7f;var t=o.AddComponent<PracticeTarget>();t.Initialize(new PilotState{Team=team,Profile=new HangarProfile()});c.enabled=true;t.MaxHP=100000;typeof(PracticeTarget).GetProperty("HP").SetValue(t,100000,null);return t;}
    private IEnumerator Start(){
        yield return new WaitForSecondsRealtime(2f);
        var run=Run();
        // Steps Run by hand rather than nesting it, so an exception is caught, logged as an error
        // and ends the test; each value Run yields is passed on so its waits still apply.
        while(true){bool next;try{next=run.MoveNext();}catch(Exception exception){errors.Add(exception.ToString());break;}if(!next)break;yield return run.Current;}
        // The report's first line reads like "PASS · 42 comprobaciones · <version>", followed by
        // one failure label per line.
        foreach(var object_ in created)Destroy(object_);System.IO.File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+" · "+checks+" comprobaciones · "+Application.version+"\n"+string.Join("\n",errors));Application.Quit(errors.Count==0?0:1);
    }
    private IEnumerator Run(){
        Check(SpecterAppearance.AssetsReady,"Faltan recursos Meshy/insignia originales");var visual=SpecterAppearance.Body("Control aspecto181");created.Add(visual);var group=visual.GetComponent<LODGroup>();Check(group!=null&&group.GetLODs().Length==2,"Faltan dos niveles de detalle");
        // A level's triangle count sums submesh 0's index count divided by 3 over its renderers;
        // level 0 must be above 500 and at most 70000, level 1 above 500 and at most 26000.
        if(group!=null){var lods=group.GetLODs();for(int level=0;level<lods.Length;level++){int triangles=0;foreach(var renderer in lods[level].renderers){var filter=renderer.GetComponent<MeshFilter>();if(filter!=null&&filter.sharedMesh!=null)triangles+=(int)(filter.sharedMesh.GetIndexCount(0)/3);}Check(triangles>500&&triangles<=(level==0?70000:26000),"Geometria fuera de presupuesto LOD"+level+":"+triangles);}}
        Check(visual.transform.Find("Ojo blanco sin vida")!=null,"Faltan ojos blancos");
        // The cloth's bounds must be about 2 units tall both before and 0.22 s into animation, and
        // their centre must stay within 0.2 of the root.
        var clothRenderer=visual.transform.Find("Manto detallado").GetComponentInChildren<Renderer>();Check(Mathf.Abs(clothRenderer.bounds.size.y-2f)<0.1f,"Escala FBX incorrecta del manto:"+clothRenderer.bounds.size);yield return new WaitForSeconds(0.22f);Check(clothRenderer.bounds.size.y>1.8f&&clothRenderer.bounds.size.y<2.2f,"Animacion pierde vertical del FBX");Check(Vector3.Distance(clothRenderer.bounds.center,visual.transform.position)<0.2f,"Manto se separa del centro al animar");
        visual.SetActive(false);
        var p=new Vector3(15000,0,15000);
        // Every dummy sits around a point far from the origin; the enemy starts 500 units ahead
        // and the team-0 ally 10 units to the side.
        var source=Dummy(0,p);var target=Dummy(1,p+Vector3.forward*500);var ally=Dummy(0,p+Vector3.right*10);
        var ability=source.gameObject.AddComponent<StarterMechAbility>();ability.Configure(6,1);
        var ghost=source.GetComponent<VigiaSpecter>();Check(ghost!=null&&ghost.Ready,"Vigia no configura habilidad nueva");
        Check(!ability.Activate(),"Lanza sin fijacion");
        // SyncTransforms pushes the moved dummies into physics before any ray test; the sight ray
        // starts 2 units above the source and aims at the target's torso.
        Physics.SyncTransforms();var sight=new Ray(p+Vector3.up*2,(GemelasTargetLock.Torso(target)-(p+Vector3.up*2)).normalized);
        ghost.Track(sight,0.5f);Check(ghost.Locked&&ghost.Target==target,"No fija a500m visibles");
        // A 10x10x2 cube halfway along the 500-unit sight line must drop the lock and block
        // activation.
        var wall=GameObject.CreatePrimitive(PrimitiveType.Cube);created.Add(wall);wall.transform.position=p+new Vector3(0,2,250);wall.transform.localScale=new Vector3(10,10,2);Physics.SyncTransforms();
        ghost.Track(sight,0.5f);Check(!ghost.Locked&&!ghost.Activate(),"Fija/dispara atravesando pared");
        wall.SetActive(false);Physics.SyncTransforms();
        ghost.Track(new Ray(p+Vector3.up*2,(GemelasTargetLock.Torso(ally)-(p+Vector3.up*2)).normalized),0.5f);Check(!ghost.Locked,"Fija aliado");
        target.transform.position=p+Vector3.forward*20;Physics.SyncTransforms();
        sight=new Ray(p+Vector3.up*2,(GemelasTargetLock.Torso(target)-(p+Vector3.up*2)).normalized);ghost.Track(sight,0.5f);
        // A successful launch must start a cooldown above 19.9 s and refuse an immediate second
        // launch.
        Check(ability.Activate(),"No activa con fijacion");Check(ability.CooldownRemaining>19.9f&&!ability.Activate(),"Recarga20/repeticion");
        // Gives the projectile time to reach the target, now 20 units away, before the curse is
        // read.
        yield return new WaitForSeconds(0.8f);
        var curse=target.GetComponent<SpecterCurse>();Check(curse!=null&&curse.Active,"Fantasma no aplica maldicion al impactar");
        if(curse==null)yield break;
        Check(Mathf.Abs(curse.DamageMultiplier-1.25f)<0.001f,"Bonus1estrella");
        // Reapplying to an already cursed target must return false and leave the multiplier at
        // 1.25.
        Check(!SpecterCurse.Apply(target,6)&&Mathf.Abs(curse.DamageMultiplier-1.25f)<0.001f,"Maldiciones acumulan/refrescan");
        Check(Mathf.Abs(target.SpeedFactor-0.2f)<0.001f&&Mathf.Abs(SpecterCurse.Torso(target)-0.3f)<0.001f&&!target.IsStunned,"No puede caminar/apuntar");
        // With the torso factor at 0.3, a 1.5 ratio requires a legs factor of 0.2.
        Check(Mathf.Abs(SpecterCurse.Torso(target)/SpecterCurse.Legs(target)-1.5f)<0.001f,"Torso no50%mas");
        // A 1000 hit must remove 1250 HP at the 1.25 multiplier; the same call with second
        // argument 1 must return false and change nothing.
        var before=target.HP;target.Receive(1000,0,source.transform.position,source,null,false,true);Check(before-target.HP==1250,"Daño de arma no incrementa25%");
        before=target.HP;Check(!target.Receive(1000,1,source.transform.position,source,null,false,true)&&target.HP==before,"Daño aliado afectado");
        // Stars 1–2 expect +0.25, star 3 +0.30, star 4 +0.35, stars 5–6 +0.40; for example, star 4
        // must give a multiplier of 1.35.
        for(int star=1;star<=6;star++){curse.Clear();Check(SpecterCurse.Apply(target,star),"No aplica estrella"+star);float expected=star<=2?.25f:star==3?.30f:star==4?.35f:.40f;Check(Mathf.Abs(curse.DamageMultiplier-1f-expected)<0.001f,"Tabla estrella"+star);}
        // The first shot at time 0 must succeed, a shot at 0.5 must fail, and one at 2 must
        // succeed again.
        var darts=new NemesisDartMagazine();Check(darts.TryFire(0f,true,false,out int sequence,0.3f),"No puede disparar maldito");Check(!darts.TryFire(.5f,false,false,out sequence,.3f),"Cadencia maldita no disminuye");Check(darts.TryFire(2,false,false,out sequence,.3f),"Cadencia bloqueada por completo");
        // After 5.1 s the slow must have worn off while the curse stays active; 3.1 s later the
        // curse and its damage bonus must be gone.
        yield return new WaitForSeconds(5.1f);Check(curse.Active&&Mathf.Abs(target.SpeedFactor-1)<.001f&&SpecterCurse.Torso(target)==1,"Lentitud persiste despues5s");
        yield return new WaitForSeconds(3.1f);Check(!curse.Active&&curse.DamageMultiplier==1,"Daño persiste despues8s");
        // Raising DeploymentId through reflection must end the curse and reset the legs factor to
        // 1.
        curse.Clear();SpecterCurse.Apply(target,6);typeof(PracticeTarget).GetProperty("DeploymentId").SetValue(target,target.DeploymentId+1,null);Check(!curse.Active&&SpecterCurse.Legs(target)==1,"Maldicion pasa a otro despliegue");
        ghost.ResetDeployment();Check(ghost.Ready,"Reinicio no limpia recarga");ghost.EMP();Check(!ghost.Ready&&ghost.CooldownRemaining>19.9f,"EMP no cancela habilidad");
        // Configure(7,1) must disable the specter and stop team 0 detecting the target;
        // configuration 6 is then restored.
        ability.Configure(7,1);Check(!ghost.enabled,"Espectro activo en Depredador");Check(!StarterMechAbility.TeamDetects(0,target),"Radar viejo sigue revelando");ability.Configure(6,1);
        // The wall is placed 10 units ahead only after launch, so the projectile must strike it.
        target.transform.position=p+Vector3.forward*40;Physics.SyncTransforms();ghost.Track(sight,.6f);Check(ghost.Activate(),"No lanza segunda prueba");wall.transform.position=p+new Vector3(0,2,10);wall.SetActive(true);Physics.SyncTransforms();yield return new WaitForSeconds(1);
        // A miss must cut the cycle to about 10 s from launch; one second has passed, so 8 to 9.5
        // s should remain.
        Check(!curse.Active,"Espectro atraviesa pared tras lanzamiento");Check(ghost.CooldownRemaining>8&&ghost.CooldownRemaining<9.5f,"Fallo no reduce ciclo20 a10 desde lanzamiento");
        // The first launch's castId is reported as missed after a newer launch and again after an
        // EMP; neither stale report may shorten the 20 s cooldown.
        var castId=(int)ghost.GetType().GetField("castId",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(ghost);wall.SetActive(false);ghost.ResetDeployment();Physics.SyncTransforms();ghost.Track(sight,.6f);Check(ghost.Activate(),"No prepara prueba de resultado viejo");ghost.Missed(castId);Check(ghost.CooldownRemaining>19.8f,"Fallo viejo reduce recarga de lanzamiento nuevo");ghost.EMP();ghost.Missed(castId);Check(ghost.CooldownRemaining>19.8f,"Resultado viejo cancela recarga PEM");
        // Moving the target into a new deployment mid-flight must count as a miss, leaving 9.5 to
        // 10 s.
        ghost.ResetDeployment();ghost.Track(sight,.6f);Check(ghost.Activate(),"No lanza prueba objetivo desaparecido");typeof(PracticeTarget).GetProperty("DeploymentId").SetValue(target,target.DeploymentId+1,null);yield return new WaitForSeconds(.1f);Check(ghost.CooldownRemaining>9.5f&&ghost.CooldownRemaining<=10f,"Cambio despliegue no informa fallo");
        // Picture mode, enabled by an extra flag, renders the cursed target and a sample shape to
        // a PNG next to the report.
        if(Array.IndexOf(Environment.GetCommandLineArgs(),"-lanratix-specter-picture")>=0){
            wall.SetActive(false);target.transform.position=p;var art=UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Vigia"),target.transform);created.Add(art);art.transform.localPosition=Vector3.zero;SpecterCurse.Apply(target,6);var mat=SpecterFlight.Glow();var sample=SpecterFlight.Shape(mat,"Muestra fantasma");created.Add(sample);sample.transform.position=p+new Vector3(-1.4f,2.6f,0);sample.transform.localScale=Vector3.one*1.4f;sample.GetComponent<LODGroup>().ForceLOD(0);yield return new WaitForSeconds(.15f);
        var badge=target.transform.Find("Insignia de condena");Check(badge!=null&&badge.gameObject.activeInHierarchy,"Insignia no visible");if(badge!=null){badge.rotation=Quaternion.identity;Check(badge.position.y>target.transform.position.y+4,"Insignia no sigue cabeza");Check(Mathf.Abs(badge.position.z-target.transform.position.z)<.01f,"Insignia usa AABB viejo tras mover objetivo");System.IO.File.WriteAllText(output+"-badge.txt",badge.position+" Active="+badge.gameObject.activeInHierarchy);}foreach(var tf in target.GetComponentsInChildren<Transform>(true))tf.gameObject.layer=30;foreach(var tf in sample.GetComponentsInChildren<Transform>(true))tf.gameObject.layer=30;
        // Camera and light cull everything except layer 30, onto which the target and sample were
        // moved; the camera is disabled, so it renders only on the explicit Render call.
        var cam=new GameObject("Camara prueba visual179").AddComponent<Camera>();created.Add(cam.gameObject);cam.enabled=false;cam.cullingMask=1<<30;cam.clearFlags=CameraClearFlags.SolidColor;cam.backgroundColor=new Color(.025f,.03f,.07f);cam.orthographic=true;cam.orthographicSize=3.3f;cam.transform.position=p+new Vector3(0,2.6f,8);cam.transform.LookAt(p+Vector3.up*2.1f);var light=new GameObject("Luz prueba179").AddComponent<Light>();created.Add(light.gameObject);light.type=LightType.Directional;light.intensity=1.3f;light.cullingMask=1<<30;light.transform.rotation=Quaternion.Euler(35,-20,0);
        // ReadPixels copies from the active render texture, so the temporary texture is made
        // active for the copy and the previous one is restored afterwards.
        var texture=RenderTexture.GetTemporary(900,900,24);var old=RenderTexture.active;cam.targetTexture=texture;cam.Render();RenderTexture.active=texture;var image=new Texture2D(900,900,TextureFormat.RGB24,false);image.ReadPixels(new Rect(0,0,900,900),0,0);image.Apply();System.IO.File.WriteAllBytes(output+".png",image.EncodeToPNG());UnityEngine.Object.Destroy(image);RenderTexture.active=old;cam.targetTexture=null;RenderTexture.ReleaseTemporary(texture);Destroy(mat);
        }
    }
}
