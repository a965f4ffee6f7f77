/*
 * A command-line flag turns this into a self-contained ice-effect test. The component waits for
 * the scene, finds or builds a living target and chills it, then checks particle presence and
 * budget. It also moves the mech to measure particle reach, waits for the effect to clear, and
 * fires five sky-bound projectiles to watch object growth. Every check goes through Check, and the
 * run writes PASS or FAIL plus collected notes to the given path before quitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
/// <summary>Checks the ice particle effect on a chilled mech: no 'Cristal' objects, particle budget, reach after moving and cleanup.</summary>
public sealed class IceFrost015Check : MonoBehaviour
{
 string output; bool diagnose; int checks;
 readonly List<string> errors=new List<string>();
 /// <summary>
 /// The output path is the argument after the flag; if both flags appear, the plain flag's position
 /// is used, and diagnose mode is on whenever its flag is present.
 /// </summary>
 [RuntimeInitializeOnLoadMethod] static void Boot() { var a=Environment.GetCommandLineArgs(); int i=Array.IndexOf(a,"-lanratix-ice015"), d=Array.IndexOf(a,"-lanratix-ice015-diagnose"); int n=i>=0?i:d; if(n<0||n+1>=a.Length)return; var c=new GameObject("Prueba hielo 015").AddComponent<IceFrost015Check>(); c.output=a[n+1]; c.diagnose=d>=0; }
 /// <summary>
 /// Every call counts toward the total, and only failures add their message.
 /// </summary>
 void Check(bool ok,string m){checks++; if(!ok)errors.Add(m);}
 /// <summary>
 /// Matching is by name prefix and includes inactive renderers.
 /// </summary>
 static List<Renderer> Shards(){var l=new List<Renderer>(); foreach(var r in Renderer.FindObjectsByType<Renderer>(FindObjectsInactive.Include))if(r.name.StartsWith("Cristal"))l.Add(r); return l;}
 static int Systems=>Renderer.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include).Length; static int Transforms=>UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include).Length;
 IEnumerator Start(){
  yield return new WaitForSecondsRealtime(2f);
  var sb=new System.Text.StringBuilder();
  // The first living target found is used.
  PracticeTarget mech=null; foreach(var c in FindObjectsByType<PracticeTarget>()) if(c.IsAlive){mech=c;break;}
  // Without a living target, build one so the whole ice path below runs
  // against the production PracticeTarget/renderer.
  if(mech==null&&!diagnose){var go=new GameObject("Ice verification fixture");go.transform.position=new Vector3(17000,100,17000);Instantiate(Resources.Load<GameObject>("HeilerTesla"),go.transform,false);mech=go.AddComponent<PracticeTarget>();mech.MaxHP=10000;mech.RestoreAfterReturn(10000);}    Check(mech!=null,"No hay PracticeTarget vivo para probar");
  // Diagnose mode reports every matching renderer's position, owner and distance, then quits with
  // code 0 without running the checks.
  if(diagnose){foreach(var s in Shards()){var o=s.GetComponentInParent<PracticeTarget>();var org=s.transform.parent&&s.transform.parent.parent?s.transform.parent.parent.GetComponent<Renderer>():null;sb.AppendLine(s.name+" activo="+s.gameObject.activeInHierarchy+" mundo="+s.transform.position+" duenyo="+(o?o.name+" en "+o.transform.position+" dist="+Vector3.Distance(o.transform.position,s.transform.position).ToString("0.00")+" m":"SIN DUENYO")+" malla del duenyo visible="+(org!=null&&org.enabled&&org.gameObject.activeInHierarchy)+" pooled/retrato="+(o==null));}File.WriteAllText(output,"DIAGNOSTICO (codigo antiguo)\nCristales: "+Shards().Count+"\n"+sb);Application.Quit(0);yield break;}
  // Baseline particle-system and transform counts are taken before anything is chilled, for the
  // final report.
  int baseSystems=Systems,baseTransforms=Transforms; Check(Shards().Count==0,"Existen objetos 'Cristal*' (codigo antiguo o regresion): "+Shards().Count);
  if(mech){
   // The component is looked up again after one frame because Chill may add it. AlwaysSimulate
   // keeps the particles simulating even when no camera sees them.
   var ice=mech.GetComponent<MechIceCrystals>();mech.Chill(3f);yield return null;ice=mech.GetComponent<MechIceCrystals>();if(ice)foreach(var particleSystem in ice.GetComponentsInChildren<ParticleSystem>()){var main=particleSystem.main;main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;}yield return new WaitForSeconds(.6f);
   // The upper bound allows one particle per emitter above the budget.
   Check(ice!=null,"Sin MechIceCrystals tras Chill");if(ice!=null){Check(ice.LiveParticles>0,"Sin particulas con frio activo (0 muestras)");Check(ice.LiveParticles<=MechIceCrystals.ParticleBudget+ice.EmitterCount,"Supera el presupuesto: "+ice.LiveParticles+" > "+MechIceCrystals.ParticleBudget);Check(Shards().Count==0,"Aparecieron 'Cristal*' al congelar");
    // The radius is the largest distance from the mech pivot to any of the 8 world-space corners
    // of each mesh's bounds; bits of i pick the sign per axis, so i=5 gives (+1, -1, +1).
    float radius=0;foreach(var r in mech.GetComponentsInChildren<Renderer>()){Mesh mesh=r is SkinnedMeshRenderer s?s.sharedMesh:r.GetComponent<MeshFilter>()?.sharedMesh;if(mesh==null)continue;var b=mesh.bounds;for(int i=0;i<8;i++)radius=Mathf.Max(radius,Vector3.Distance(r.transform.TransformPoint(b.center+Vector3.Scale(b.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1))),mech.transform.position));}
    // For example, with radius 3 and MaxParticleLife 2, the limit is 3 + 0.15 + 1 + 0.1 = 4.25 m.
    float allowedReach=radius+.15f+MechIceCrystals.MaxParticleLife*.5f+.1f;
    // Waiting longer than the maximum particle life lets particles emitted at the old spot die, so
    // any far-away survivors mean particles are not following the mech.
    var origin=mech.transform.position;mech.transform.position=origin+Vector3.right*30;yield return new WaitForSeconds(MechIceCrystals.MaxParticleLife+.3f);
    float reach=0;
    // Particles in local simulation space are converted to world space before measuring.
    foreach(var system in ice.GetComponentsInChildren<ParticleSystem>(true)){var particles=new ParticleSystem.Particle[Mathf.Max(1,system.main.maxParticles)];int n=system.GetParticles(particles);for(int i=0;i<n;i++){var p=system.main.simulationSpace==ParticleSystemSimulationSpace.World?particles[i].position:system.transform.TransformPoint(particles[i].position);reach=Mathf.Max(reach,Vector3.Distance(p,mech.transform.position));}}
    Check(reach<allowedReach,"Particulas a "+reach.ToString("0.0")+" m del mech tras moverlo, limite geometrico="+allowedReach.ToString("0.0"));sb.AppendLine("Alcance maximo de particulas: "+reach.ToString("0.00")+"m / limite de armadura y deriva: "+allowedReach.ToString("0.00")+"m");
    mech.transform.position=origin;
    // The wait covers the remaining chill, one full particle life and a 0.25 s margin, so no live
    // particle should remain.
    var clear=mech.ChillRemaining+MechIceCrystals.MaxParticleLife+.25f;yield return new WaitForSeconds(clear);Check(ice.LiveParticles==0,"Quedan "+ice.LiveParticles+" particulas tras fin de frio + vida maxima");}
  }
  var owner=mech;
  // Each repetition waits up to 3 s for the missile, found by name, to expire. The loop stops
  // early if the owner is destroyed. Only the transform counts after repetition 1 and repetition 4
  // are compared, with up to 2 extra allowed.
  int[] after=new int[5];for(int rep=0;rep<5&&owner!=null;rep++){GemelasProjectile.Launch(owner.transform.position+Vector3.up*4,Vector3.up,owner,null,true,0,40,60,16);float already=0;while(already<3&&GameObject.Find("Gemela azul · misil criogénico guiado")){already+=Time.deltaTime;yield return null;}Check(GameObject.Find("Gemela azul · misil criogénico guiado")==null,"El misil al cielo no expiro en 3 s (rep "+rep+")");yield return new WaitForSeconds(.5f);Check(Shards().Count==0,"Cristal tras disparo al cielo rep "+rep);after[rep]=Transforms;foreach(var m in FindObjectsByType<PracticeTarget>())Check(m.ColdStacks==0,"Hay frio activo tras disparo al cielo en "+m.name+" (el paso 3 ya espero el fin del frio)");}    if(owner!=null)Check(after[4]<=after[1]+2,"Crecimiento de objetos tras repeticiones: "+after[1]+" -> "+after[4]);
  sb.AppendLine("Sistemas de particulas base/final: "+baseSystems+"/"+Systems+"  Transforms base/final: "+baseTransforms+"/"+Transforms);
  // The process exit code is 0 on pass and 1 if any check failed.
  File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nComprobaciones: "+checks+"\n"+sb+string.Join("\n",errors));Application.Quit(errors.Count==0?0:1);
 }
}
