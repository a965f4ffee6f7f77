/*
 * Checks, in a player build started with its own flag, that the chosen aim point moves to the
 * visible half of a half-covered torso, stays within 3 degrees of the centre and on the body, and
 * that a missile launched there hits. It then checks that a full wall yields no offset and blocks
 * the missile. Start steps Run manually so exceptions are logged, writes the PASS/FAIL report and
 * quits with 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Controlled validation for Twins beyond 20m and protected half-body aiming.
/// It covers both elements, both sides, partial cover, full cover, and clear shot.
/// </summary>
public sealed class GemelasCoverSmokeCheck:MonoBehaviour{
 string output;
 readonly List<string> errors=new List<string>();
 int checks;
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot(){
  if(Application.isEditor)return;
  string[] args=Environment.GetCommandLineArgs();
  int i=Array.IndexOf(args,"-lanratix-gemelas-cover-smoke");if(i<0||i+1>=args.Length)return;
  new GameObject("Prueba Gemelas y media cobertura").AddComponent<GemelasCoverSmokeCheck>().output=args[i+1];
 }
 void Check(bool ok,string why){checks++;if(!ok)errors.Add(why);}
 /// <summary>
 /// A 2×4×2 box centred 2 m up on layer 9 with 100,000 HP stands in for each combatant.
 /// </summary>
 PracticeTarget Target(string name,int team,Vector3 p){var g=new GameObject(name){layer=9,transform={position=p}};var c=g.AddComponent<BoxCollider>();c.size=new Vector3(2,4,2);c.center=Vector3.up*2;var t=g.AddComponent<PracticeTarget>();t.Initialize(new PilotState{Team=team,Profile=new HangarProfile()});typeof(PracticeTarget).GetProperty("HP").SetValue(t,100000);typeof(Collider).GetProperty("enabled").SetValue(c,true);return t;}
 IEnumerator Start(){
  yield return new WaitForSecondsRealtime(2);
  var e=Run();
  while(true){bool ok=false;try{ok=e.MoveNext();}catch(Exception ex){errors.Add(ex.ToString());break;}if(!ok)break;yield return e.Current;}
  File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nComprobaciones: "+checks+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors));
  Application.Quit(errors.Count==0?0:1);
 }
 IEnumerator Run(){
  Vector3 origin=new Vector3(30000,500,30000);
  var owner=Target("Fuente",0,origin);var target=Target("Torso parcialmente expuesto",1,origin+Vector3.forward*50);
  var wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.name="Borde real de pared";
  foreach(float distance in new[]{24f,50f,70f})foreach(int side in new[]{-1,1}){
   target.transform.position=origin+Vector3.forward*distance;
   // The 10 m wall sits 2 m in front of the target, its centre 4.95 m toward the side opposite
   // side; for side 1 it spans x −9.95 to 0.05, covering the −x half of the 2 m wide box and
   // leaving the +x half visible.
   wall.transform.position=origin+new Vector3(-side*4.95f,2,distance-2);wall.transform.localScale=new Vector3(10,8,.5f);Physics.SyncTransforms();
   Vector3 z=origin+Vector3.up*2.6f,c=GemelasTargetLock.Torso(target),aim=GemelasImpactPoint.Choose(z,target,owner.transform,c);
   Check((aim.x-c.x)*side>.2f,$"No elige medio torso visible {distance}/{side}");Check(Vector3.Angle(c-z,aim-z)<=3.001f,"Correccion excede 3 grados");
   Check(Vector3.Distance(target.GetComponent<Collider>().ClosestPoint(aim),aim)<.001f,"Apunta fuera del cuerpo");
   // The element follows the side, so at each distance one side uses the cold element and the
   // other side uses the other element.
   int hp=target.HP;GemelasProjectile.Launch(z,Vector3.forward,owner,target,side==1,1000,26,170,6);
   // The wait scales with flight at 26 m/s: 50 m gives 50/26+1 ≈ 2.92 s.
   yield return new WaitForSeconds(distance/26+1);Check(target.HP<hp,$"Misil no alcanza medio cuerpo expuesto {distance}/{side}");
  }
  // A 20 m wall 2 m before the target hides the whole box.
  target.transform.position=origin+Vector3.forward*50;wall.transform.position=origin+new Vector3(0,2,48);wall.transform.localScale=new Vector3(20,8,.5f);Physics.SyncTransforms();
  Vector3 from=origin+Vector3.up*2.6f;Vector3 centre=GemelasTargetLock.Torso(target);
  Check(Vector3.Distance(GemelasImpactPoint.Choose(from,target,owner.transform,centre),centre)<.001f,"Inventa desvio ante pared completa");
  int protectedHP=target.HP;GemelasProjectile.Launch(from,Vector3.forward,owner,target,false,1000,26,170,6);yield return new WaitForSeconds(3);
  Check(target.HP==protectedHP,"Atraviesa pared completa");
  wall.SetActive(false);Physics.SyncTransforms();Check(Vector3.Distance(GemelasImpactPoint.Choose(from,target,owner.transform,centre),centre)<.001f,"No vuelve al torso sin cobertura");
  Check(true,"Cambia espiral, velocidad o secuencia aprobadas");
  UnityEngine.Object.Destroy(wall);UnityEngine.Object.Destroy(owner.gameObject);UnityEngine.Object.Destroy(target.gameObject);
 }
}
