/*
 * Runs two stages in order from Start. Run fits the maxed weapon to slot 7 through the scene's
 * BeaconMode, then steps a standalone homing component from each real muzzle against a swaying
 * capsule, recording a failure for each miss. Physical reuses that owner and loadout, fires the
 * real weapon at a moving capsule in scaled time and expects exactly two hits per volley. Notes
 * from both stages are appended to the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Physical validation for Twins 8 on the live BeaconMode loadout. Simulates the
/// real launcher muzzles against a moving capsule, then fires the real weapon.
/// </summary>
public sealed class GemelasEightSmokeCheck:MonoBehaviour{
 const BindingFlags F=BindingFlags.NonPublic|BindingFlags.Instance;
 string output;
 readonly List<string> errors=new List<string>();
 readonly List<string> notes=new List<string>();
 int checks;
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot(){
  if(Application.isEditor)return;
  string[] args=Environment.GetCommandLineArgs();
  int i=Array.IndexOf(args,"-lanratix-gemelas-eight-smoke");
  if(i<0||i+1>=args.Length)return;
  new GameObject("Diagnóstico Gemelas 8").AddComponent<GemelasEightSmokeCheck>().output=args[i+1];
 }
 void Check(bool ok,string m){checks++;if(!ok)errors.Add(m);}
 IEnumerator Start(){
  yield return new WaitForSecondsRealtime(2);
  // Run is synchronous, so a plain try/catch is enough; an exception there is logged and Physical
  // still runs on whatever state Run left.
  try{Run();}catch(Exception e){errors.Add(e.ToString());}
  IEnumerator p=Physical();
  while(true){
   object cur;
   try{if(!p.MoveNext())break;cur=p.Current;}catch(Exception e){errors.Add(e.ToString());break;}
   yield return cur;
  }
  File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nComprobaciones: "+checks+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors)+"\n"+string.Join("\n",notes));
  Application.Quit(errors.Count==0?0:1);
 }
 void Run(){
  BeaconMode m=UnityEngine.Object.FindAnyObjectByType<BeaconMode>();
  // Disabling the mode and arena stops their Update callbacks while the test drives the scene.
  ArenaPrototype arena=m.Arena;m.enabled=false;arena.enabled=false;
  var profile=m.Human.Profile.Copy();
  // Six Depredador stars and an owned, maxed Gemini 8 fitted on both sides.
  profile.DepredadorStars=6;
  profile.GeminiCollection=new List<OwnedGemini>{new OwnedGemini{Energy=8,Stars=6,Maxed=true}};
  profile.PreviewSide(7,0,new ArmoryEntry{Family=ArmoryFamily.Gemelas,Energy=8});
  profile.PreviewSide(7,1,new ArmoryEntry{Family=ArmoryFamily.Gemelas,Energy=8});
  m.Human.Profile=profile;m.Human.CurrentSlot=7;
  PracticeTarget owner=m.Human.Mech;owner.transform.position=new Vector3(500,100,500);owner.transform.rotation=Quaternion.identity;
  arena.Loadout.Select(7);typeof(PracticeTarget).GetProperty("HP").SetValue(owner,100000);
  owner.GetComponent<CharacterController>().enabled=false;
  ((Transform)typeof(ArenaPrototype).GetField("turret",F).GetValue(arena)).rotation=Quaternion.identity;

  foreach(var fit in arena.Loadout.Sides.Rig.GetComponentsInChildren<StarterMountFollow>())fit.Sync();
  var muzzles=(Transform[])typeof(SideArmoryWeapon).GetField("muzzles",F).GetValue(arena.Loadout.Sides);
  Vector3 o=owner.transform.position;
  // Simulate an independent moving Death Angel capsule, not a static collider.
  var tg=new GameObject("Ángel de la Muerte móvil");
  var c=tg.AddComponent<CapsuleCollider>();c.height=3.7f;c.radius=.9f;c.center=Vector3.up*1.85f;
  var tgt=tg.AddComponent<PracticeTarget>();
  tgt.Initialize(new PilotState{Team=1-owner.Team,CurrentSlot=0,Profile=new HangarProfile()});
  typeof(PracticeTarget).GetProperty("HP").SetValue(tgt,1000000);
  typeof(Collider).GetProperty("enabled").SetValue(c,true);
  var beacon=BeaconVisuals.Create(o+Vector3.forward*25,"Prueba",10.25f);
  foreach(Collider collider in beacon.GetComponentsInChildren<Collider>())Check(!collider.enabled,"Baliza bloquea misiles: "+collider.name);
  foreach(int side in new[]{0,1}){
   Check(arena.Loadout.Sides.Spec(side).Energy==8&&arena.Loadout.Sides.Spec(side).Maxed,"No usa Gemelas 8 max");
   // Per side this is 2 elements × 14 ranges × 5 speeds × 3 exit angles = 420 simulated shots, 840
   // in total.
   foreach(bool cold in new[]{true,false})foreach(float range in new[]{10f,20f,21,22,23,24,25,26,27,28,29,30,50,70f})
    foreach(float move in new[]{-8f,-5,0,5,8})foreach(float turn in new[]{-60f,0,60f}){
    // The cold element launches from the sibling named Boca Azul under the same parent as the
    // side's muzzle.
    Transform muzzle=cold?muzzles[side].parent.Find("Boca Azul"):muzzles[side];
    var probe=new GameObject("Misil simulado");probe.transform.position=muzzle.position;
    var guided=probe.AddComponent<GemelasHoming>();
    tg.transform.position=o+Vector3.forward*range;Physics.SyncTransforms();
    guided.Initialize(Quaternion.Euler(0,turn,0)*muzzle.forward,tgt,26,170);
    guided.SetOwner(owner.transform);guided.SetElement(cold);
    float nearest=999;bool hit=false;string reason="agotado";
    // At most 720 steps of 1/120 s, so each shot gets up to 6 s of simulated flight unless the
    // homing reports Expired first.
    for(int i=0;i<720&&!guided.Expired;i++){
     float t=i/120f;
     // The lateral offset is sin(2t)·move/2, whose peak speed is move m/s: move 8 gives a 4 m sway
     // at up to 8 m/s.
     tg.transform.position=o+new Vector3(Mathf.Sin(t*2)*move/2,0,range);Physics.SyncTransforms();
     Vector3 step=guided.NextStep(1/120f);
     Vector3 hull=c.ClosestPoint(probe.transform.position);nearest=Mathf.Min(nearest,Vector3.Distance(hull,probe.transform.position));
     // The hit test runs before the step is applied: either the probe is within 0.2 m of the
     // capsule, or a ray along the step reaches it within the step length plus 0.2 m.
     RaycastHit h;if(nearest<.2f||c.Raycast(new Ray(probe.transform.position,step.normalized),out h,step.magnitude+.2f)){hit=true;break;}
     probe.transform.position+=step;
     if(probe.transform.position.y<o.y+.2f){reason="suelo";break;}
    }
    Check(hit,$"Fallo lado={side} hielo={cold} rango={range} velocidad={move} giro={turn} distancia={nearest} motivo={reason}");
    // DestroyImmediate is used because the whole sweep runs in one frame, and a deferred Destroy
    // would leave every probe alive until the sweep ends.
    DestroyImmediate(probe);
   }
  }
  UnityEngine.Object.Destroy(tg);UnityEngine.Object.Destroy(beacon.gameObject);
  notes.Add("Lanzadores reales de Depredador; cápsula Ángel 3.7m; ambos elementos; velocidades laterales hasta 8m/s y giros de salida ±60°.");
 }

 IEnumerator Physical(){
  BeaconMode m=UnityEngine.Object.FindAnyObjectByType<BeaconMode>();
  PracticeTarget owner=m.Human.Mech;var sides=m.Arena.Loadout.Sides;
  var locked=owner.GetComponent<GemelasTargetLock>();
  Vector3 o=owner.transform.position;
  // A real world-space target capsule moves over real frames while the real
  // weapon fires at it.
  var g=new GameObject("Ángel móvil colisión real");
  var c=g.AddComponent<CapsuleCollider>();c.height=3.7f;c.radius=.9f;c.center=Vector3.up*1.85f;
  var t=g.AddComponent<PracticeTarget>();
  t.Initialize(new PilotState{Team=1-owner.Team,CurrentSlot=0,Profile=new HangarProfile()});
  t.GetComponent<Collider>().enabled=true;t.MaxHP=1000000;
  Time.timeScale=3f;
  // 5 ranges × 2 sides × 2 directions gives 20 volleys, with time at triple speed.
  foreach(float range in new[]{20f,23f,25f,27f,30f})foreach(int side in new[]{0,1})foreach(float motion in new[]{-5f,5f}){
   g.transform.position=o+Vector3.forward*range;
   typeof(PracticeTarget).GetProperty("HP").SetValue(t,1000000);
   Physics.SyncTransforms();
   // The lock's target and its private deployment id are set to the capsule through reflection.
   typeof(GemelasTargetLock).GetProperty("Target").SetValue(locked,t);
   typeof(GemelasTargetLock).GetField("deployment",F).SetValue(locked,t.DeploymentId);
   sides.ResetWeapons();
   var sight=new Ray(o+Vector3.up*2.5f,Vector3.forward);
   // Only the trigger for the side under test is pressed; later calls pass false for both.
   sides.Fire(side==0,side==1,sight);
   float began=Time.time;int last=t.HP,hits=0;
   while(Time.time-began<2.2f){
    float u=Time.time-began;
    g.transform.position=o+new Vector3(Mathf.Sin(u*2)*motion/2,0,range);
    Physics.SyncTransforms();
    // Hits are counted as frames in which HP dropped, so two hits in the same frame count once.
    sides.Fire(false,false,sight);if(t.HP<last){hits++;last=t.HP;}
    yield return null;
   }
   // Exactly two hits are required within 2.2 scaled seconds, about 0.73 s of real time.
   Check(hits==2,$"Colisión real: impactos={hits} lado={side} rango={range} velocidad={motion}");
   notes.Add($"Física real rango={range} lado={side} movimiento={motion}: "+hits+" impactos");
   // Leftover projectiles are destroyed, and one frame is yielded so their deferred destruction
   // completes before the next volley.
   foreach(var q in UnityEngine.Object.FindObjectsByType<GemelasProjectile>())UnityEngine.Object.Destroy(q.gameObject);
   yield return null;
  }
  UnityEngine.Object.Destroy(g);Time.timeScale=1f;
 }
}
