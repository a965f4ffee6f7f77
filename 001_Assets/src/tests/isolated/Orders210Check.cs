/*
 * Runs as an isolated check in a player build launched with a flag followed by an output path.
 * After two real-time seconds it tests BeaconRecoveryPolicy.Pick on hand-built candidates. It then
 * drives the scene's BeaconMode directly, sending quick messages to two allied bots and calling
 * private members through reflection. Last, it tests CombatAim.Ally against colliders built far
 * from the scene. It writes PASS or FAIL with the number of checks and the failure texts, then
 * quits with exit code 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections;
using UnityEngine;
public sealed class Orders210Check:MonoBehaviour{
 string output;const BindingFlags F=BindingFlags.Instance|BindingFlags.NonPublic;readonly List<string> errors=new List<string>();int checks;
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
 static void Boot(){if(Application.isEditor)return;var a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,"-lanratix-orders210");if(i>=0&&i+1<a.Length)new GameObject("Ordenes210 prueba aislada").AddComponent<Orders210Check>().output=a[i+1];}
 void Check(bool ok,string text){checks++;if(!ok)errors.Add(text);}
 IEnumerator Start(){
  // An exception from Run becomes one failure, so the report is still written and the process
  // still exits.
  yield return new WaitForSecondsRealtime(2f);try{Run();}catch(Exception e){errors.Add(e.ToString());}
  File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nChecks: "+checks+"\n"+string.Join("\n",errors));
  Application.Quit(errors.Count==0?0:1);
 }
 void Run(){
  // Candidate 0 is close but watched by 3 guards, 1 is far and unwatched, and 2 is already owned.
  // The first check expects Pick to choose 1.
  var items=new List<RecoveryBeaconCandidate>();
  items.Add(new RecoveryBeaconCandidate{Index=0,Reachable=true,Distance=5,VisibleGuards=3});
  items.Add(new RecoveryBeaconCandidate{Index=1,Reachable=true,Distance=60});
  items.Add(new RecoveryBeaconCandidate{Index=2,Reachable=true,Owned=true,Distance=1});
  Check(BeaconRecoveryPolicy.Pick(items,-1)==1,"Priorizar menos vigilada sobre cercania");
  // Each change is written back into the list so the next Pick sees it.
  var disputed=items[1];disputed.Owned=true;items[1]=disputed;Check(BeaconRecoveryPolicy.Pick(items,-1)==0,"Dejar combate disputado para final");
  disputed.Owned=false;disputed.Reachable=false;items[1]=disputed;Check(BeaconRecoveryPolicy.Pick(items,-1)==0,"Ignorar sin ruta");
  disputed.Reachable=true;disputed.VisibleGuards=3;disputed.Distance=4;disputed.Contested=true;items[1]=disputed;
  Check(BeaconRecoveryPolicy.Pick(items,-1)==0,"Mismos guardias: preferir no disputada");
  disputed.Contested=false;disputed.Distance=8;items[1]=disputed;
  // The second argument is the current choice. Candidates 0 and 1 now tie on guards, and passing 1
  // must keep 1.
  Check(BeaconRecoveryPolicy.Pick(items,1)==1,"Evitar oscilacion entre equivalentes");
  Check(BeaconRecoveryPolicy.Pick(new List<RecoveryBeaconCandidate>(),-1)==-1,"Sin objetivos");
  var mode=UnityEngine.Object.FindAnyObjectByType<BeaconMode>();
  // Turns off the mode's own updates and profile writing so that only the test changes state.
  mode.enabled=false;mode.Arena.enabled=false;mode.ProfileWriter=profile=>{};mode.Director.Mode=mode;
  // Builds the nodes by invoking the private Start when they do not exist yet.
  if(mode.Nodes.Count==0){typeof(BeaconMode).GetMethod("Start",F).Invoke(mode,null);}
  typeof(BeaconMode).GetProperty("IsBattleActive").SetValue(mode,true);
  var planner=mode.GetComponent<CoopTeamPlanner>();if(planner!=null)planner.enabled=false;
  // Every bot is disabled and its order cleared, so only this test's messages assign tasks.
  foreach(var foreign in mode.Pilots){var b=foreign.Mech.GetComponent<BeaconBot>();if(b!=null){b.enabled=false;b.ClearOrder();}}
  // Expects at least two non-human pilots on the human's team.
  var pair=mode.Pilots.Where(p=>p.Team==mode.Human.Team&&!p.IsHuman).Take(2).ToArray();
  PilotState first=pair[0],second=pair[1];first.Mech.RestoreAfterReturn(1000);second.Mech.RestoreAfterReturn(1000);
  var bot=first.Mech.GetComponent<BeaconBot>();var quiet=second.Mech.GetComponent<BeaconBot>();
  mode.QuickMessage(mode.Human,6,null,first,true);Check(bot.RecoveringBeacons&&!quiet.Assigned,"Orden6 solo destinatario");
  // Every node belongs to first's team except node 0, which is unowned (-1), and node 1, which
  // belongs to the other team.
  foreach(var node in mode.Nodes)node.Rule.Owner=first.Team;mode.Nodes[0].Rule.Owner=-1;mode.Nodes[1].Rule.Owner=1-first.Team;
  first.Mech.transform.position=mode.Nodes[0].position;
  var goal=typeof(BeaconBot).GetMethod("RecoveryGoal",F);
  Check((bool)goal.Invoke(bot,null)&&bot.RecoveryNode==0,"IA elige primera libre");
  mode.Nodes[0].Rule.Owner=first.Team;Check((bool)goal.Invoke(bot,null)&&bot.RecoveryNode==1,"Captura y continua siguiente");
  mode.Nodes[1].Rule.Owner=first.Team;Check(!(bool)goal.Invoke(bot,null)&&!bot.Assigned,"Termina al recuperar todas");
  mode.QuickMessage(mode.Human,3,null,first,true);Check(bot.Assigned&&!quiet.Assigned,"Ayuda directa no recluta otros");
  bot.ClearOrder();mode.QuickMessage(mode.Human,4,null,first,true);Check(bot.Assigned&&!quiet.Assigned,"Retaguardia directa");
  bot.ClearOrder();mode.QuickMessage(mode.Human,2,null,first,true);Check(bot.AlertUntil>Time.time&&quiet.AlertUntil<=Time.time,"Alerta directa");
  bot.ClearOrder();mode.QuickMessage(mode.Human,1,null,first,true);Check(!bot.Assigned&&!quiet.Assigned,"Felicitacion no cambia tarea");
  mode.QuickMessage(mode.Human,6,null,null,true);Check(!bot.Assigned&&!quiet.Assigned,"6 sin aliado no manda todo equipo");
  var foe=mode.Pilots.First(p=>p.Team!=mode.Human.Team);foe.Mech.RestoreAfterReturn(1000);
  mode.QuickMessage(mode.Human,6,null,foe,true);Check(!foe.Mech.GetComponent<BeaconBot>().Assigned,"No ordenar equipo enemigo");
  // Drops HP to 0 through reflection so that the next order targets a dead ally.
  first.Mech.RestoreAfterReturn(0);typeof(PracticeTarget).GetProperty("HP").SetValue(first.Mech,0);
  mode.QuickMessage(mode.Human,6,null,first,true);Check(!bot.Assigned,"No ordenar aliado muerto");
  first.Mech.RestoreAfterReturn(1000);
  mode.QuickMessage(mode.Human,5,first.Mech,null,true);Check(!bot.AttackingMarked,"Orden5 no ataca aliado");
  mode.QuickMessage(mode.Human,5,foe.Mech,null,true);Check(bot.AttackingMarked||quiet.AttackingMarked,"5 conserva objetivo enemigo");
  bot.ClearOrder();mode.QuickMessage(mode.Human,6,null,first,true);Check(bot.RecoveringBeacons,"Nueva orden6");
  // Setting a slot and calling OnDeploy stands for a redeploy, which must drop the order.
  first.CurrentSlot=0;bot.OnDeploy();Check(!bot.Assigned&&bot.RecoveryNode<0,"Orden no sobrevive redespliegue");
  var caster=new GameObject("Emisor210");var firing=caster.AddComponent<PracticeTarget>();firing.Team=0;firing.Pilot=new PilotState{Team=0,Mech=firing};firing.RestoreAfterReturn(1000);
  // The caster is placed far away so that scene colliders cannot affect the aim tests.
  caster.transform.position=new Vector3(14000,14000,14000);
  var target=new GameObject("Receptor210");target.transform.position=caster.transform.position+Vector3.forward*12;
  var cap=target.AddComponent<CapsuleCollider>();cap.height=3;cap.radius=.7f;cap.center=Vector3.up*1.5f;
  var candidate=target.AddComponent<PracticeTarget>();candidate.Team=0;candidate.Pilot=new PilotState{Team=0,Mech=candidate};candidate.RestoreAfterReturn(1000);
  // SyncTransforms lets physics queries in this same frame see the new colliders.
  Physics.SyncTransforms();var ray=new Ray(caster.transform.position+Vector3.up*1.5f,Vector3.forward);
  Check(CombatAim.Ally(ray,firing)==candidate,"Mira identifica aliado");
  var group=new List<GameObject>();
  // Adds thinner allies 1.2 units to each side of the target and aims a ray at each one.
  for(int offset=-1;offset<=1;offset+=2){
   var sibling=new GameObject("Aliado agrupado "+offset);group.Add(sibling);
   sibling.transform.position=target.transform.position+Vector3.right*offset*1.2f;
   var capsule=sibling.AddComponent<CapsuleCollider>();capsule.height=3;capsule.radius=.35f;capsule.center=Vector3.up*1.5f;
   var mech=sibling.AddComponent<PracticeTarget>();mech.Team=0;mech.Pilot=new PilotState{Team=0,Name="Aliado "+offset,Mech=mech};mech.RestoreAfterReturn(1000);
   Physics.SyncTransforms();
   var perSibling=new Ray(ray.origin,(sibling.transform.position+Vector3.up*1.5f-ray.origin).normalized);
   Check(CombatAim.Ally(perSibling,firing)==mech,"Distinguir tres aliados juntos "+offset);
  }
  Check(CombatAim.Ally(ray,firing)==candidate,"Centro de tres aliados conserva destinatario");
  // An 8 by 8 wall sits 6 units along the ray, halfway to the target at 12.
  var blocker=GameObject.CreatePrimitive(PrimitiveType.Cube);blocker.transform.position=ray.GetPoint(6);blocker.transform.localScale=new Vector3(8,8,1);
  Physics.SyncTransforms();
  Check(CombatAim.Ally(ray,firing)==null,"No seleccionar tras pared");
  foreach(var piece in group)UnityEngine.Object.Destroy(piece);UnityEngine.Object.Destroy(blocker);
  UnityEngine.Object.Destroy(target);UnityEngine.Object.Destroy(caster);
 }
}
