/*
 * Runs a combat scenario in a player build started with a given command-line flag, writes a
 * PASS/FAIL report to the path that follows the flag and quits with exit code 0 or 1. Boot creates
 * the component, Start steps Run by hand so exceptions become recorded errors, and Check counts
 * each assertion and keeps the failure messages. Run fires tracked missiles at a target that
 * carries the Angel ability, then tests that ability's return phase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
public sealed class GemelasAngelSmokeCheck:MonoBehaviour{
 string output;int checks;
 const BindingFlags F=BindingFlags.NonPublic|BindingFlags.Instance;
 readonly List<string> errors=new List<string>();
 /// <summary>
 /// Nothing is created in the editor, without the flag, or when the flag is the last argument.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot(){if(Application.isEditor)return;var a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,"-lanratix-gemelas-angel-smoke");if(i<0||i+1>=a.Length)return;new GameObject("Prueba Ángel activa habilidad con misiles en vuelo").AddComponent<GemelasAngelSmokeCheck>().output=a[i+1];}
 void Check(bool ok,string m){checks++;if(!ok)errors.Add(m);}
 /// <summary>
 /// The 3.7 m capsule is centred at 1.85 m so its base sits at the object's position; HP and MaxHP
 /// of 1,000,000 let hits register without killing the target.
 /// </summary>
 PracticeTarget Make(Vector3 p,int team){var go=new GameObject("Blanco controlado");go.transform.position=p;var c=go.AddComponent<CapsuleCollider>();c.height=3.7f;c.radius=.9f;c.center=Vector3.up*1.85f;var t=go.AddComponent<PracticeTarget>();t.Initialize(new PilotState{Team=team,CurrentSlot=0,Profile=new HangarProfile()});typeof(PracticeTarget).GetProperty("HP").SetValue(t,1000000);t.MaxHP=1000000;c.enabled=true;return t;}
 IEnumerator Start(){
  yield return new WaitForSecondsRealtime(2);
  // MoveNext is called inside try/catch because a yield cannot sit in a try block that has a
  // catch; an exception ends Run and is logged as one error.
  var e=Run();while(true){bool ok=false;try{ok=e.MoveNext();}catch(Exception ex){errors.Add(ex.ToString());break;}if(!ok)break;yield return e.Current;}
  Time.timeScale=1;File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nComprobaciones: "+checks+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors));
  Application.Quit(errors.Count==0?0:1);
 }
 IEnumerator Run(){
  // Waits and Time.time are scaled, so the 2 s flight window below takes about 0.67 s of real
  // time.
  Time.timeScale=3;
  Vector3 origin=new Vector3(600,100,600);
  var owner=Make(origin,0);var target=Make(origin+Vector3.forward*25,1);
  var ability=target.gameObject.AddComponent<DeathAngelAbility>();
  var spec=WeaponCatalog.Find(8,6,true);
  foreach(float range in new[]{20f,25f,30f})foreach(int side in new[]{-1,1})foreach(bool cold in new[]{true,false}){
  ability.ResetDeployment();typeof(PracticeTarget).GetProperty("HP").SetValue(target,1000000);
  target.transform.position=origin+Vector3.forward*range;Physics.SyncTransforms();
  // The new missile is found as the one absent from this snapshot.
  var before=new HashSet<GemelasProjectile>(UnityEngine.Object.FindObjectsByType<GemelasProjectile>());
  GemelasProjectile.Launch(origin+new Vector3(side*.9f,2.5f,0),Vector3.forward,owner,target,cold,1000,26,170,8);
  GemelasProjectile shot=null;foreach(var p in UnityEngine.Object.FindObjectsByType<GemelasProjectile>())if(!before.Contains(p))shot=p;
  Check(shot!=null,"Falta misil");
  // Lanzar a cada distancia y esperar que el misil lleve al menos 80 ms en vuelo.
  yield return new WaitForSeconds(.08f);
  Check(ability.Activate(),"No activa habilidad");
  // La habilidad debe preservar que el misil siga bajo guiado propio.
  Check(shot!=null&&shot.GetComponent<GemelasHoming>().IsGuiding,"Pierde guiado al activar");
  float began=Time.time;
  while(Time.time-began<2f){
   float t=Time.time-began;
   target.transform.position=origin+new Vector3(Mathf.Sin(t*2)*4,0,range);
   Physics.SyncTransforms();yield return null;
  }
  Check(target.HP<1000000,$"No impacta Ángel con habilidad activa: {range} lado={side} hielo={cold}");
  // Unity's overloaded == treats a destroyed object as null, so this passes only if the missile
  // removed itself.
  Check(shot==null,"Misil no termina tras impacto");
  if(shot!=null)UnityEngine.Object.Destroy(shot.gameObject);
  shot=null;
  }
  ability.ResetDeployment();target.transform.position=origin+Vector3.forward*25;typeof(PracticeTarget).GetProperty("HP").SetValue(target,1000000);
  Physics.SyncTransforms();Check(ability.Activate(),"No prepara retorno");
  GemelasProjectile.Launch(origin+new Vector3(-.9f,2.5f,0),Vector3.forward,owner,target,true,1000,26,170,16);
  yield return new WaitForSeconds(.08f);
  Check(ability.TryReturn(target),"No entra retorno");
  Check(target.CanTrackLaunchedMissile&&!target.IsTargetable,"Retorno no conserva seguimiento/prohibe nuevos blancos");
  yield return new WaitForSeconds(1.5f);
  // Survivors are found through the private owner field and destroyed; any one still present after
  // 1.5 s counts as passing through the protected body.
  int post=0;foreach(var p in UnityEngine.Object.FindObjectsByType<GemelasProjectile>())if((PracticeTarget)typeof(GemelasProjectile).GetField("owner",F).GetValue(p)==owner){post++;UnityEngine.Object.Destroy(p.gameObject);}
  Check(post==0,"Misil atraviesa el cuerpo protegido de Ángel durante retorno en lugar de detonar");
  Check(target.HP==1,"Impacto elimina proteccion temporal de retorno");
  yield return new WaitForSeconds(.8f);
  Check(!ability.Returning&&ability.Invulnerable&&target.HP==1000000,"Altera retorno o invulnerabilidad");
  Check(spec.ProjectileSpeed==26,"Modifica balance de Gemelas");
  UnityEngine.Object.Destroy(owner.gameObject);
  UnityEngine.Object.Destroy(target.gameObject);
 }
}
