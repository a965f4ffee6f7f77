/*
 * Runs only in a player build started with -lanratix-cloak-focus-smoke and an output path. It
 * builds two test mechs far from the scene and checks that cloaking (ability 7) drops and blocks
 * lock-on and marking, while a homing missile already fired keeps guiding. It also checks command
 * 5 and the arena's SelectedEnemy while the cloaked mech is marked, and that an allied radar
 * (ability 6) reveals it. Errors logged by the engine also fail the run. CombatAim holds the
 * aiming helpers these checks use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
/// <summary>Prueba economica del comando 5 y ocultamiento con el proceso visible.</summary>
public sealed class CloakFocusSmokeCheck:MonoBehaviour{const BindingFlags F=BindingFlags.Instance|BindingFlags.NonPublic;readonly List<string> errors=new();string output;int checks;
 /// <summary>
 /// Registers the log handler at creation so errors during the whole run are caught.
 /// </summary>
 [RuntimeInitializeOnLoadMethod]static void Boot(){if(Application.isEditor)return;var a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,"-lanratix-cloak-focus-smoke");if(i<0||i+1>=a.Length)return;var c=new GameObject("Prueba comando y ocultamiento").AddComponent<CloakFocusSmokeCheck>();c.output=a[i+1];Application.logMessageReceived+=c.Log;}
 /// <summary>
 /// One PlayerPrefs store exception raised from BeaconMode.Awake is ignored. Any other error,
 /// exception or assert counts as a failure.
 /// </summary>
 void Log(string m,string s,LogType t){if(t==LogType.Exception&&m.StartsWith("PlayerPrefsException: Could not store preference value")&&s.Contains("BeaconMode.Awake"))return;if(t==LogType.Error||t==LogType.Exception||t==LogType.Assert)errors.Add(m+"\n"+s);}
 /// <summary>
 /// Test mech: a 3 m capsule on layer 9, the only layer Mark's overlap search finds, with HP forced
 /// to 10000 through reflection.
 /// </summary>
 void Check(bool v,string m){checks++;if(!v)errors.Add(m);}PracticeTarget Target(int team,Vector3 p){var g=new GameObject("Mech prueba foco"){transform={position=p}};var c=g.AddComponent<CapsuleCollider>();c.height=3;c.radius=.6f;c.center=Vector3.up*1.5f;g.layer=9;var t=g.AddComponent<PracticeTarget>();t.Initialize(new PilotState{Team=team,Name="Depredador",Profile=new HangarProfile()});typeof(PracticeTarget).GetProperty("HP").SetValue(t,10000);c.enabled=true;return t;}
 /// <summary>
 /// Same stepping runner as the Rocket test; it also unhooks the log handler before quitting.
 /// </summary>
 IEnumerator Start(){yield return new WaitForSecondsRealtime(2);var e=Run();for(;;){bool next;try{next=e.MoveNext();}catch(Exception x){errors.Add(x.ToString());break;}if(!next)break;yield return e.Current;}File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nComprobaciones: "+checks+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors));Application.logMessageReceived-=Log;Application.Quit(errors.Count==0?0:1);}
 /// <summary>
 /// The cloaked enemy stands 30 m ahead of the human, and the ray starts at eye height 1.8 m.
 /// SyncTransforms lets raycasts see the new colliders at once.
 /// </summary>
 IEnumerator Run(){var origin=new Vector3(22000,500,22000);var human=Target(0,origin);var cloaked=Target(1,origin+Vector3.forward*30);var ability=cloaked.gameObject.AddComponent<StarterMechAbility>();ability.Configure(7,1);var ray=new Ray(origin+Vector3.up*1.8f,Vector3.forward);Physics.SyncTransforms();
 //Seleccionado con enfoque persistente antes de activar el ocultamiento.
 var lockOn=human.gameObject.AddComponent<GemelasTargetLock>();lockOn.Track(ray,1);Check(lockOn.Locked&&CombatAim.CanMark(cloaked,0),"No enfoca antes del ocultamiento");
 //Misil en disparo atraviesa el cambio de seguridad sin destruirse.
 var lanced=new GameObject("Misil que ya salio");lanced.transform.position=ray.origin;var lanceHoming=lanced.AddComponent<GemelasHoming>();lanceHoming.Initialize(Vector3.forward,cloaked,26,170,null);lanceHoming.SetElement(true);lanced.transform.position+=lanceHoming.NextStep(.05f);
 //Ocultamiento inmediato: no se puede enfocar, marcar ni readquirir el objetivo.
 Check(ability.Activate(),"No activa ocultamiento");Check(!CombatAim.CanMark(cloaked,0),"Seleccion permite objetivo oculto");Check(!CombatAim.NearMark(ray,cloaked,0),"Ayuda de seleccion conserva objetivo oculto");Check(CombatAim.Mark(ray,0,cloaked,human)==null,"Mark devuelve objetivo oculto");Check(!lockOn.Locked&&lockOn.MarkerTarget==null&&lockOn.AcquisitionProgress==0,"Marcador de fijacion persiste");lockOn.Track(ray,1);Check(!lockOn.Locked,"Readquiere oculto");
 // 120 steps of 1/120 s simulate one second of flight after cloaking.
 for(int i=0;i<120;i++)lanced.transform.position+=lanceHoming.NextStep(1/120f);
 Check(lanceHoming.IsGuiding,"Ocultamiento rompe misil lanzado");
 //Las confirmaciones de disparo y misil enfocado usan la misma revalidacion.
 var mode=FindAnyObjectByType<BeaconMode>();var arena=mode.Arena;var markedField=typeof(ArenaPrototype).GetField("markedTarget",F);var aimedField=typeof(ArenaPrototype).GetField("aimedTarget",F);
 var marked=markedField.GetValue(arena);var aimed=aimedField.GetValue(arena);
 // Marking the cloaked mech directly must still leave SelectedEnemy null.
 markedField.SetValue(arena,cloaked);aimedField.SetValue(arena,null);Check(arena.SelectedEnemy==null,"SelectedEnemy revela referencia antigua");
 var battleWasActive=mode.IsBattleActive;typeof(BeaconMode).GetProperty("IsBattleActive").SetValue(mode,true);var queue=(List<BeaconMode.Message>)typeof(BeaconMode).GetField("messages",F).GetValue(mode);
 // The newest queued message must be a FocusTarget command whose text starts with "Apunta".
 mode.QuickMessage(mode.Human,5,cloaked,null,true);Check(queue[queue.Count-1].Command==AlliedCommand.FocusTarget&&queue[queue.Count-1].Content.StartsWith("Apunta"),"Comando 5 acepta objetivo oculto");
 typeof(BeaconMode).GetProperty("IsBattleActive").SetValue(mode,battleWasActive);markedField.SetValue(arena,marked);aimedField.SetValue(arena,aimed);
 // EMP is used to end each ability: after the radar ends the cloaked mech hides again, and after
 // the cloak ends it is markable.
 var radar=human.gameObject.AddComponent<StarterMechAbility>();radar.Configure(6,1);Check(radar.Activate(),"No activa radar Vigia");Check(CombatAim.CanMark(cloaked,0),"Radar aliado no revela Depredador");radar.ApplyEMP();Check(!CombatAim.CanMark(cloaked,0),"Revelado persiste al terminar radar");ability.ApplyEMP();Check(CombatAim.CanMark(cloaked,0),"No vuelve a permitir seleccion al terminar ocultamiento");
 // Lock-on must return once the target is visible; then the test objects are removed.
 lockOn.Track(ray,1);Check(lockOn.Locked,"No readquiere objetivo visible");Destroy(human.gameObject);Destroy(cloaked.gameObject);Destroy(lanced);yield return null;}
}
public static class CombatAim{
    /// <summary>
    /// Scans all practice targets for teammates within 160 m. The value passed to TryAimPoint
    /// starts at 2.5 and is replaced by each accepted distance, and the last candidate accepted is
    /// returned. Scans over 20 ms are logged.
    /// </summary>
    public static PracticeTarget Ally(Ray ray,PracticeTarget observer){var started=Time.realtimeSinceStartupAsDouble;if(observer==null)return null;PracticeTarget best=null;float aimed=2.5f;foreach(var candidate in UnityEngine.Object.FindObjectsByType<PracticeTarget>()){if(candidate==observer||!candidate.IsTargetable||candidate.Team!=observer.Team||candidate.Pilot==null||Vector3.Distance(ray.origin,candidate.transform.position)>160||!TargetVisibility.TryAimPoint(ray,candidate,observer,aimed,out _,out var distance))continue;best=candidate;aimed=distance;}var elapsed=(Time.realtimeSinceStartupAsDouble-started)*1000;if(elapsed>20)Debug.Log($"[CPU-ASUS] selección aliado={elapsed:F1}ms frame={Time.frameCount}");return best;}
 /// <summary>
 /// Requires a live, targetable enemy that radar visibility allows for this team.
 /// </summary>
 public static bool CanMark(PracticeTarget target,int team)=>target!=null&&target.IsTargetable&&target.Team!=team&&StarterMechAbility.RadarVisible(team,target);
 //Punto del mundo al que apunta el rayo (o el alcance completo si no choca con nada).
 public static Vector3 Point(Ray ray,int team)
 {
  // Sorted because RaycastAll returns hits in no set order.
  var hits=Physics.RaycastAll(ray,160,~0,UnityEngine.QueryTriggerInteraction.Ignore);System.Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
  // Passes through untargetable or friendly mechs and own-team barriers; the nearest other hit
  // wins.
  foreach(var h in hits){var target=h.collider.GetComponentInParent<PracticeTarget>();if(target!=null&&(!target.IsTargetable||target.Team==team))continue;var barrier=h.collider.GetComponentInParent<BarrierShield>();if(barrier!=null&&barrier.Team==team)continue;return h.point;}
  return ray.GetPoint(160);
 }
 public static bool NearMark(Ray ray,PracticeTarget mech,int team,float scale=1)
 {
  if(!CanMark(mech,team))return false;
  // Aims at a point 2 m above the mech; along is its distance down the ray.
  var offset=mech.transform.position+Vector3.up*2-ray.origin;var along=Vector3.Dot(offset,ray.direction);
  // Targets behind the origin or past 160 m fail.
  if(along<=0||along>160)return false;
  // The cone widens with distance: 1.2 m at the origin, 7.7 m at 100 m, times scale.
  float radius=(1.2f+along*.065f)*scale;
  // Compares squared perpendicular distance from the ray with the squared radius.
  return(offset-ray.direction*along).sqrMagnitude<=radius*radius;
 }
 public static PracticeTarget Mark(Ray ray,int team,PracticeTarget current=null,PracticeTarget observer=null)
 {
  //Un impacto directo de disparo es la fuente autoritativa.
  var direct=TargetVisibility.ExactTarget(ray,team,observer,160,out _);if(direct!=null)return direct;
  // The aim tolerance is 6 with auto-targets on and 1 otherwise.
  PracticeTarget best=null;float score=float.MaxValue;float exact=AudioSettingsMenu.AutoTargets?6f:1f;
  // Mask 512 is layer 9 only.
  foreach(var collider in Physics.OverlapSphere(ray.origin,160,512,QueryTriggerInteraction.Ignore)){
   // The current target's distance is scaled by 0.6, so it stays selected: current at 10 m scores
   // 6 and beats another at 7 m.
   var target=collider.GetComponentInParent<PracticeTarget>();if(!NearMark(ray,target,team)||!TargetVisibility.TryAimPoint(ray,target,observer,exact,out _,out var distance))continue;if(target==current)distance*=.6f;if(distance<score){best=target;score=distance;}}
  return best;
 }
}
