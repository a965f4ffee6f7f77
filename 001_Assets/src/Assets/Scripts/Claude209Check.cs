/*
 * Runs only in a player build started with the -lanratix-claude209 flag followed by an output
 * path: the class's static Boot method then creates a GameObject carrying this component, and
 * Start runs the test coroutine. The test buys and upgrades every Rocket energy on a copy of the
 * pilot's profile and checks its stats and JSON persistence. It then previews the launcher visuals
 * on every mech and renders the six-energy prefab to a PNG. Finally it runs the Tesla healing and
 * co-op planner on two allied pilots in the live scene. The real profile is swapped back and
 * compared with its JSON snapshot, and a PASS/FAIL report is written before the player quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
/// <summary>Comprueba Rocket 12 realmente compilado y persistido sin tocar el perfil real.</summary>
public sealed class Claude209Check:MonoBehaviour{private readonly List<string> errors=new();private string output;[RuntimeInitializeOnLoadMethod]static void Boot(){if(Application.isEditor)return;var a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,"-lanratix-claude209");if(i>=0&&i+1<a.Length)new GameObject("Revision integracion Claude209").AddComponent<Claude209Check>().output=a[i+1];}
 /// <summary>
 /// Every call counts toward the reported total, and a failing check records only its label.
 /// </summary>
 void Check(bool good,string label){checks++;if(!good)errors.Add(label);}
/// <summary>
/// Number of Check calls made, written to the report as "Checks".
/// </summary>
int checks;
/// <summary>
/// Flags used to reach private instance methods on BeaconMode and BeaconBot through reflection.
/// </summary>
const BindingFlags F=BindingFlags.Instance|BindingFlags.NonPublic;
/// <summary>
/// Waits 2 real seconds, then steps Run by hand so an exception becomes an error line instead of
/// stopping the coroutine silently. Each yielded value, such as a wait, is passed on to Unity.
/// </summary>
IEnumerator Start(){yield return new WaitForSecondsRealtime(2);var e=Run();for(;;){bool next;try{next=e.MoveNext();}catch(Exception ex){errors.Add(ex.ToString());break;}if(!next)break;yield return e.Current;}
// The report's first line is PASS only with no errors, and the exit code is 0 on pass and 1
// otherwise.
File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nChecks: "+checks+"\n"+string.Join("\n",errors));Application.Quit(errors.Count==0?0:1);}
IEnumerator Run(){
 // Disables the mode and arena and installs a ProfileWriter that does nothing, so the test never
 // saves a profile. If no nodes exist yet, the mode's private Start is called through reflection.
 var mode=FindAnyObjectByType<BeaconMode>();mode.enabled=false;mode.Arena.enabled=false;mode.ProfileWriter=p=>{};mode.Director.Mode=mode;if(mode.Nodes.Count==0)typeof(BeaconMode).GetMethod("Start",F).Invoke(mode,null);
 // JSON snapshot of the real profile, compared again at the end.
 var loadout=mode.Arena.Loadout;var pilot=loadout.GetComponent<PracticeTarget>();var real=pilot.Pilot.Profile;var saved=JsonUtility.ToJson(real);
 // Works on a copy with ample currency and an empty rocket collection, so every purchase starts
 // from nothing.
 var first=real.Copy();first.AddCurrency("copper",10000000);first.AddCurrency("gold",10000000);first.AddCurrency("forge",10000000);first.RocketCollection.Clear();
 // Five armory entries must belong to the RocketLuncher family.
 Check(ArmorySearch.Entries().Count(e=>e.Family==ArmoryFamily.RocketLuncher)==5,"Faltan energias Rocket");
 // For each energy, the first purchase must succeed and a second must fail, and the entry must
 // then be rank 1 with a spec of that energy.
 foreach(int energy in WeaponCatalog.Energies){Check(first.BuyRocket(energy),"Compra Rocket "+energy);Check(!first.BuyRocket(energy),"Compra duplicada "+energy);var e=new ArmoryEntry{Family=ArmoryFamily.RocketLuncher,Energy=energy};Check(e.Rank(first)==1&&e.Spec(1,false).Energy==energy,"Catalogo/rango "+energy);
 // Stars 1 to 6: range is 100 m, inclusive at the HUD limit. Damage must equal the storm source
 // scaled by the velocity factor; with ReloadSeconds 10.2 and range 120 that is 1×(1−0.2×0.5)=0.9,
 // and ranges of 60 or less drop the penalty. Damage must also equal the sum of 12 round damages
 // and rise strictly per star.
 int previous=0;for(int star=1;star<=6;star++){var one=e.Spec(star,false);int serie=Enumerable.Range(0,12).Sum(i=>HangarProfile.RocketRoundDamage(energy,star,i));Check(one.MaximumRange==100,"Alcance Rocket 100 m "+energy+"/"+star);Check(WeaponRangeHUD.InRange(one,99.9f)&&WeaponRangeHUD.InRange(one,100f)&&!WeaponRangeHUD.InRange(one,100.1f),"Limite HUD Rocket "+energy+"/"+star);var source=WeaponCatalog.FindStorm(energy,star,false);float velocity=10.2f/source.ReloadSeconds*(1f-.2f*(1f-Mathf.Min(1f,60/source.MaximumRange)));Check(one.MagazineDamage==Mathf.RoundToInt(source.MagazineDamage*velocity),"Dano Rocket preservado "+energy+"/"+star);Check(one.Confirmed&&one.MagazineDamage==serie&&serie>previous,"Daño serie/estrella "+energy+"/"+star);previous=serie;Check(Mathf.Approximately(one.BlastRadius,WeaponCatalog.FindStorm(energy,star,false).BlastRadius),"Radio explosion "+energy+"/"+star);if(star<6)Check(first.UpgradeRocket(energy)&&first.RocketStars(energy)==star+1,"Mejora energia fija "+energy+"/"+star);}
 // After five upgrades the rocket has 6 stars; one more upgrade must succeed and mark it maxed,
 // and any further upgrade must fail.
 Check(first.UpgradeRocket(energy)&&first.RocketMaxed(energy)&&!first.UpgradeRocket(energy),"MAX "+energy);
 // The maxed six-star spec must deal more than the plain six-star series.
 Check(e.Maxed(first)&&e.Spec(6,true).MagazineDamage>previous,"MAX atributos "+energy);
 }
 // A JsonUtility round trip plus Normalize must keep every energy at 6 stars and maxed.
 var restored=JsonUtility.FromJson<HangarProfile>(JsonUtility.ToJson(first));restored.Normalize();foreach(int energy in WeaponCatalog.Energies)Check(restored.RocketStars(energy)==6&&restored.RocketMaxed(energy),"Persistencia "+energy);
 // The test profile drives the loadout visuals until the real one is restored.
 pilot.Pilot.Profile=first;
 var prefab=Resources.Load<GameObject>("RocketLuncher6");
 // Original scales of the 12 rounds named RocketRound00 to RocketRound11; First throws if one is
 // missing.
 var originalRounds=Enumerable.Range(0,12).Select(i=>prefab.GetComponentsInChildren<Transform>(true).First(t=>t.name=="RocketRound"+i.ToString("00")).localScale).ToArray();
 // Each mech gets the same energy on both sides and needs exactly two active rigs. Rig scales from
 // the energy-6 pass are the reference the other energies must match within 0.0001. Rounds keep
 // their prefab scale; ice rounds need blue over twice red, the others the reverse.
 foreach(int mech in MechRoster.Catalogue){Vector3[] scales=new Vector3[2];foreach(int energy in WeaponCatalog.Energies){var entry=new ArmoryEntry{Family=ArmoryFamily.RocketLuncher,Energy=energy};first.PreviewSide(mech,0,entry);first.PreviewSide(mech,1,entry);loadout.Select(mech);var rigs=loadout.Sides.Rig.Cast<Transform>().Where(t=>t.gameObject.activeSelf).ToArray();Check(rigs.Length==2,"Pareja "+mech+"/"+energy);for(int s=0;s<rigs.Length;s++){var visual=rigs[s].GetComponentInChildren<RocketLuncherVisual>();Check(visual!=null,"Visual Rocket");if(energy==6)scales[s]=rigs[s].localScale;else Check(Vector3.Distance(scales[s],rigs[s].localScale)<.0001f,"Lanzador crece por energia "+mech+"/"+energy);Check(rigs[s].GetComponent<StarterMountFollow>()!=null||rigs[s].GetComponent<WeaponMountAdapter>()!=null,"Falta anclaje");for(int i=0;i<12;i++){Check(Vector3.Distance(visual.Rounds[i].localScale,originalRounds[i]*1f)<.0001f,"Misil cargado no es original "+mech+"/"+energy+"/"+i);var r=visual.Rounds[i].GetComponentInChildren<Renderer>();var block=new MaterialPropertyBlock();r.GetPropertyBlock(block,0);var color=block.GetColor("_Color");Check(RocketLuncherVisual.Ice(i)?color.b>color.r*2:color.r>color.b*2,"Pintura completa "+i);}
 // Rounds 0 and 3 are fired: the flying copy must be 1.44 times the round's world scale and carry
 // no colliders.
 foreach(int i in new[]{0,3}){var shot=visual.Shot(i);Check(Vector3.Distance(shot.transform.localScale,visual.Rounds[i].lossyScale*1.44f)<.0001f,"Escala misil en vuelo");Check(shot.GetComponentsInChildren<Collider>().Length==0,"Colision visual añadida");Destroy(shot);}}}
 // The hangar model is disposed right after its Stage is checked.
 using(var model=loadout.CreateHomeModel(mech))Check(model.Stage!=null,"Reconstruccion hangar");}
 // Placed far from scene content, so the short camera range sees mostly this prefab.
 var show=Instantiate(prefab);show.transform.position=new Vector3(12000,12000,12000);show.transform.rotation=Quaternion.identity;
 // Bounds start from the first renderer and grow to cover all of them. The camera sits back by 1.1
 // times the bounds diagonal.
 var cameraObject=new GameObject("Camara revision Rocket209");var camera=cameraObject.AddComponent<Camera>();camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.06f,.07f,.12f);camera.cullingMask=~0;var bounds=show.GetComponentsInChildren<Renderer>().First().bounds;foreach(var r in show.GetComponentsInChildren<Renderer>())bounds.Encapsulate(r.bounds);camera.transform.position=bounds.center+new Vector3(.2f,.12f,bounds.size.magnitude*1.1f);camera.transform.LookAt(bounds.center);camera.nearClipPlane=.01f;camera.farClipPlane=100;
 var light=new GameObject("Luz revision").AddComponent<Light>();light.type=LightType.Directional;light.transform.rotation=Quaternion.Euler(30,20,0);light.intensity=1.7f;
 // Renders one frame to a 640×640 texture and writes it beside the report. Then it frees every
 // temporary object.
 var target=new RenderTexture(640,640,24);camera.targetTexture=target;camera.Render();RenderTexture.active=target;var image=new Texture2D(640,640,TextureFormat.RGB24,false);image.ReadPixels(new Rect(0,0,640,640),0,0);image.Apply();File.WriteAllBytes(output+"-rocket.png",image.EncodeToPNG());RenderTexture.active=null;camera.targetTexture=null;Destroy(target);Destroy(image);Destroy(cameraObject);Destroy(light.gameObject);Destroy(show);
 // The real profile must serialize exactly as it did before the test.
 pilot.Pilot.Profile=real;Check(JsonUtility.ToJson(real)==saved,"Perfil real modificado");

 // Prueba en escena real.
 var allies=mode.Pilots.Where(v=>!v.IsHuman&&v.Team==mode.Human.Team).Take(2).ToArray();Check(allies.Length==2,"Faltan pilotos de prueba");
 // Bots are disabled so only the reflection calls below drive them.
 foreach(var p in mode.Pilots){var b=p.Mech.GetComponent<BeaconBot>();if(b)b.enabled=false;}
 var tesla=allies[0];var patient=allies[1];
 // Both allies own mechs 1 and 3 on a copy of the test profile. The Tesla ally fields mech 1 and
 // the patient mech 3, each with an energy-6 rocket on side 0 and nothing on side 1.
 foreach(var p in allies){p.Profile=first.Copy();p.Profile.OwnedMechs[1]=true;p.Profile.OwnedMechs[3]=true;p.Profile.Equipped=new bool[13];int mech=p==tesla?1:3;p.Profile.Equipped[mech]=true;p.Profile.PreviewSide(mech,0,new ArmoryEntry{Family=ArmoryFamily.RocketLuncher,Energy=6});p.Profile.PreviewSide(mech,1,null);p.Profile.UnlockedSlots=5;p.Destroyed=new bool[13];p.Mech.Initialize(p);}
 Check(tesla.Mech.Deploy(1),"Despliegue Tesla de prueba");Check(patient.Mech.Deploy(3),"Despliegue paciente de prueba");
 // Controllers are turned off before teleporting so they don't override the positions. The patient
 // is set to 40% HP (MaxHP 1000 gives 400), and SyncTransforms pushes the moves to physics.
 var origin=mode.Navigation.SafePoint(mode.Nodes[0].position);var teslaController=tesla.Mech.GetComponent<CharacterController>();var patientController=patient.Mech.GetComponent<CharacterController>();teslaController.enabled=false;patientController.enabled=false;tesla.Mech.transform.position=origin;patient.Mech.transform.position=origin+Vector3.right*4;patient.Mech.RestoreAfterReturn(Mathf.RoundToInt(patient.Mech.MaxHP*.4f));int hurt=patient.Mech.HP;Physics.SyncTransforms();
 // Only the result of the fourth frame's SeekTesla call is checked.
 var teslaBot=tesla.Mech.GetComponent<BeaconBot>();var patientBot=patient.Mech.GetComponent<BeaconBot>();bool seeking=false;for(int i=0;i<4;i++){seeking=(bool)typeof(BeaconBot).GetMethod("SeekTesla",F).Invoke(patientBot,new object[]{Time.time,.4f,false});yield return null;}Check(seeking,"Aliado no busca Tesla humano/IA real");
 // The field must be active at once and raise the patient's HP within 2 seconds.
 typeof(BeaconBot).GetMethod("UseTesla",F).Invoke(teslaBot,null);Check(tesla.Mech.GetComponent<TeslaHealing>().ActiveRemaining>0,"Tesla no activa campo para herido");yield return new WaitForSecondsRealtime(2);Check(patient.Mech.HP>hurt,"Campo no cura aliado");
 // The battle is forced active and the planner seed fixed. After 3 seconds at least one ally must
 // hold a real intent.
 typeof(BeaconMode).GetProperty("IsBattleActive").SetValue(mode,true);var planner=CoopTeamPlanner.For(mode);CoopTeamPlanner.TestSeed=1234;yield return new WaitForSecondsRealtime(3);Check(planner.Profile!=null,"Planner no arranca");Check(allies.Any(v=>v.Mech.GetComponent<BeaconBot>().PlanOrder.Intent!=AlliedIntent.None),"Planner no reparte ordenes reales");
}}
