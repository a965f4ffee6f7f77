/*
 * When requested in a player build, walks several rigs through a scripted stride and checks hip
 * sway, thigh swing, torso aim and return to rest. It then checks the armor material and skin
 * colors on one prefab and, outside batch mode, renders before-and-after images. Boot creates the
 * component with an output path. Start drives Run, gathers failures from Check, writes a PASS or
 * FAIL report to that path and quits with exit code 0 or 1. The last check confirms that the
 * hangar profile JSON is unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
/// <summary>Prueba efímera: cinemática, acabado y vínculo de Lanratixes reales.</summary>
public sealed class GaitFinishSmokeCheck : MonoBehaviour
{
    string output;
    readonly List<string> errors = new List<string>();
    readonly List<string> notes = new List<string>();
    int checks;
    /// <summary>
    /// Lets reflection reach non-public instance members such as the walkers' LateUpdate.
    /// </summary>
    const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

    // Se activa tras cargar la escena inicial solo si hay argumento de línea de comandos o archivo temporal.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        // Never runs in the editor.
        if (Application.isEditor) return;
        var args = Environment.GetCommandLineArgs();
        int k = Array.IndexOf(args, "-lanratix-gait-finish-smoke");
        string fallback = Path.GetFullPath(Path.Combine(Application.dataPath, "../Gait-finish-test-pending.txt"));
        // The path is the argument after the flag, or else the trimmed text of the pending file
        // beside the data folder.
        string path = k >= 0 && k + 1 < args.Length ? args[k + 1]
            : File.Exists(fallback) ? File.ReadAllText(fallback).Trim() : null;
        if (path == null) return;
        // Deleting the pending file limits a file-triggered request to one run.
        if (File.Exists(fallback)) File.Delete(fallback);
        new GameObject("Prueba de caderas y materiales").AddComponent<GaitFinishSmokeCheck>().output = path;
    }
    /// <summary>
    /// Every call counts toward checks; only failures keep their label.
    /// </summary>
    void Check(bool ok, string label){ checks++; if(!ok) errors.Add(label); }
    static Transform Find(Transform root, string name)
    {
        return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    }

    IEnumerator Start()
    {
        // Real-time wait, unaffected by timeScale, before the run starts.
        yield return new WaitForSecondsRealtime(2f);
        var run = Run();
        // C# does not allow yield inside a try block that has a catch, so this loop steps Run by
        // hand. An exception is recorded as an error and ends the run, and the report is still
        // written.
        while (true)
        {
            bool next;
            try { next = run.MoveNext(); }
            catch(Exception ex){ errors.Add(ex.ToString()); break; }
            if(!next) break;
            yield return run.Current;
        }
        File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+
                          "\nComprobaciones: "+checks+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors)+
                          "\n"+string.Join("\n",notes));
        Application.Quit(errors.Count==0?0:1);
    }

    IEnumerator Run()
    {
        var mode=UnityEngine.Object.FindAnyObjectByType<BeaconMode>();
        // JSON snapshot compared at the end to detect changes to the real hangar profile.
        string profile=JsonUtility.ToJson(mode.Hangar);

        foreach(int id in new[]{7,5,6,3,1})
        {
            // Ids 3 and 1 use fixed resource names and their own walkers, and the rest come from
            // MechRoster; bone names are built from this root.
            string root=id==3?"Guardian":id==1?"HeilerTesla":MechRoster.Resource(id);
            var owner=new GameObject("Piloto de prueba "+id);
            owner.transform.position=new Vector3(17000,0,17000);
            var target=owner.AddComponent<PracticeTarget>();
            target.Initialize(new PilotState{Team=FactionTeam.Solaris,CurrentSlot=id,Profile=new HangarProfile()});
            typeof(PracticeTarget).GetProperty("HP").SetValue(target,100000);
            Transform upper=new GameObject("Mira independiente").transform;
            upper.SetParent(owner.transform,false);
            // The aim transform is yawed 90 degrees from the owner, so a correct torso must turn
            // 90 degrees to follow it.
            upper.rotation=Quaternion.Euler(0,90,0);
            GameObject rig=UnityEngine.Object.Instantiate(Resources.Load<GameObject>(root),owner.transform);
            MonoBehaviour visual;
            if(id==3){ var v=rig.AddComponent<GuardianWalk>(); v.Initialize(owner.transform,upper); visual=v; }
            else if(id==1){ var v=rig.AddComponent<HeilerTeslaWalk>(); v.Initialize(owner.transform,upper); visual=v; }
            else { var v=rig.AddComponent<StarterMechVisual>(); v.Initialize(id,owner.transform,upper); visual=v; }
            // Disabled so Unity does not call LateUpdate itself; the loop invokes it by reflection
            // once per frame.
            visual.enabled=false;

            var pelvis=Find(rig.transform,root+"Pelvis");
            var spine=Find(rig.transform,root+"Spine");
            var thigh=Find(rig.transform,root+"ThighLeft");
            Check(pelvis!=null && spine!=null && thigh!=null,"Faltan articulaciones "+id);
            Quaternion pelvisRest=pelvis.localRotation, thighRest=thigh.localRotation;
            Quaternion restSpineWorld=spine.rotation;
            float maxPelvis=0,maxThigh=0,maxAim=0;
            var tick=visual.GetType().GetMethod("LateUpdate",F);
            Quaternion savedOwner=owner.transform.rotation;
            // 64 frames of forward motion along the owner's facing: 0.075 per frame for the first
            // 32, then 0.11, which tests two speeds.
            for(int i=0;i<64;i++)
            {
                yield return null;
                owner.transform.position += owner.transform.forward*(i<32?0.075f:0.11f);
                tick.Invoke(visual,null);
                maxPelvis=Mathf.Max(maxPelvis,Quaternion.Angle(pelvisRest,pelvis.localRotation));
                maxThigh=Mathf.Max(maxThigh,Quaternion.Angle(thighRest,thigh.localRotation));
                // Compares the spine's world rotation with its rest rotation turned 90 degrees
                // about up, which faces the aim; maxAim keeps the largest deviation.
                maxAim=Mathf.Max(maxAim,Quaternion.Angle(spine.rotation,
                    Quaternion.AngleAxis(90,Vector3.up)*restSpineWorld));
                // On every frame the animation must leave the owner's rotation and upper's
                // 90-degree yaw unchanged, to within 0.01 degrees.
                Check(Quaternion.Angle(owner.transform.rotation,savedOwner)<0.01f &&
                      Mathf.Abs(Mathf.DeltaAngle(90,upper.eulerAngles.y))<0.01f,
                      "Animacion cambia controles "+id);
            }
            // Pelvis sway must peak between 2 and 8 degrees, thigh swing above 15, and torso aim
            // error below 0.1.
            Check(maxPelvis>2 && maxPelvis<8,"Cadera inmovil o exagerada "+id+" "+maxPelvis);
            Check(maxThigh>15,"Muslos no acompañan "+id);
            Check(maxAim<0.1f,"El balanceo aparta el torso de la mira "+id+" "+maxAim);
            // After 65 frames with no movement, the pelvis must be back within 0.25 degrees of
            // rest.
            for(int i=0;i<65;i++){ yield return null; tick.Invoke(visual,null); }
            Check(Quaternion.Angle(pelvisRest,pelvis.localRotation)<0.25f,"Cadera no vuelve a reposo "+id);
            notes.Add("Mech "+id+": cadera="+maxPelvis.ToString("F2")+" grados; muslo="+maxThigh.ToString("F2")+
                      "; error torso="+maxAim.ToString("F3"));
            UnityEngine.Object.Destroy(owner);
        }

        var src=Resources.Load<GameObject>("Explorador");
        var orig=src.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial;
        // The source prefab must already use the ArmorSkin shader with the finish flag at 1 and
        // keep its normal and metallic maps.
        Check(orig.shader.name=="Lanratix/ArmorSkin"&&orig.GetFloat("_ArmorFinish")==1,"Falta acabado nuevo");
        Check(orig.GetTexture("_BumpMap")!=null&&orig.GetTexture("_MetallicGlossMap")!=null,"Se perdieron texturas de detalle");
        var clone=UnityEngine.Object.Instantiate(src);
        var skin=new MechSkin{PrimaryEnabled=true,SecondaryEnabled=true,
                              Primary=new Color(.25f,.02f,.6f),Secondary=new Color(.02f,.7f,.25f)};
        // Applies both custom colors to a clone; the finish flag must stay on next to both color
        // flags.
        ArmorSkins.Apply(clone.transform,skin,7,false);
        var mat=clone.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial;
        Check(mat.GetFloat("_ArmorFinish")==1 && mat.GetFloat("_PrimaryOn")==1 && mat.GetFloat("_SecondaryOn")==1,
              "El acabado rompe colores elegidos");
        if(!Application.isBatchMode)
        {
            clone.SetActive(false);
            using(var model=MechPortrait.CreateModel(clone.transform,new[]{clone.transform},null,false))
            {
                model.FreezeMaterials();
                // Puts the stage at the middle entry of the mode's Nodes, or at the player if
                // there are none, then raises it by 0.08.
                model.Stage.transform.position=mode.Nodes.Count>0 ? mode.Nodes[mode.Nodes.Count/2].position : mode.Player.position;
                model.Stage.transform.position+=Vector3.up*0.08f;
                model.Stage.SetActive(true);
                var rends=model.Stage.GetComponentsInChildren<Renderer>(true);
                // Bounds start from the first renderer and grow to cover all of them; the camera
                // is placed at a fixed offset from their center.
                Bounds b=rends[0].bounds;
                foreach(var r in rends) b.Encapsulate(r.bounds);
                var cam=new GameObject("Camara comparacion Marte").AddComponent<Camera>();
                // Disabled so it draws only on the explicit Render call in Save; layer 8 is left
                // out of the culling mask.
                cam.enabled=false; cam.fieldOfView=34; cam.aspect=16f/9f; cam.cullingMask=~(1<<8);
                cam.clearFlags=CameraClearFlags.Skybox;
                cam.farClipPlane=500f;
                cam.transform.position=b.center+new Vector3(3.5f,1.25f,6.3f);
                cam.transform.LookAt(b.center);
                var target=new RenderTexture(1280,720,24);
                target.Create(); cam.targetTexture=target;
                foreach(var r in rends)foreach(var m in r.sharedMaterials)
                {
                    // The "-antes" image has the finish off with the other bump and gloss values,
                    // and "-despues" has it on; both write to the stage renderers' shared
                    // materials.
                    m.SetFloat("_ArmorFinish",0); m.SetFloat("_BumpScale",.4f); m.SetFloat("_GlossMapScale",.65f);
                }
                Save(cam,target,"-antes");
                foreach(var r in rends)foreach(var m in r.sharedMaterials)
                {
                    m.SetFloat("_ArmorFinish",1); m.SetFloat("_BumpScale",.65f); m.SetFloat("_GlossMapScale",.5f);
                }
                Save(cam,target,"-despues");
                cam.targetTexture=null; target.Release(); UnityEngine.Object.Destroy(target);
                UnityEngine.Object.Destroy(cam.gameObject);
            }
        }
        UnityEngine.Object.Destroy(clone);
        // The run must leave the real hangar profile exactly as it found it.
        Check(JsonUtility.ToJson(mode.Hangar)==profile,"Prueba cambia perfil real");
    }

    /// <summary>
    /// Renders the camera into target and reads it back through RenderTexture.active, which
    /// ReadPixels uses. It writes output plus suffix as a PNG, then restores the previous active
    /// texture.
    /// </summary>
    void Save(Camera cam,RenderTexture target,string suffix)
    {
        cam.Render();
        var previous=RenderTexture.active; RenderTexture.active=target;
        var image=new Texture2D(target.width,target.height,TextureFormat.RGB24,false);
        image.ReadPixels(new Rect(0,0,target.width,target.height),0,0); image.Apply();
        File.WriteAllBytes(output+suffix+".png",image.EncodeToPNG());
        RenderTexture.active=previous; UnityEngine.Object.Destroy(image);
    }
}
