/*
 * Exercises the R7 mech's weapon mounts in a player build when a command-line flag supplies a
 * report path. Run previews weapon families and energy levels on both sides of slot 0. For each
 * pitch it realigns the mounts through AngelMountPose.Sync, then Dump checks every pin against its
 * socket. Image renders isolated orthographic snapshots. Start writes a PASS or FAIL header, the
 * notes and the failure labels to the report, then exits with 0 or 1.
 */
using System.Collections.Generic;using System.IO;using UnityEngine;

public sealed class AngelMount223Check:MonoBehaviour
{
    string output;const System.Reflection.BindingFlags F=System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance;
    int checks,failures;List<string>notes=new List<string>();
    /// <summary>
    /// Failures are counted separately from checks and logged with a FAIL prefix among the notes.
    /// </summary>
    void Check(bool ok,string label){checks++;if(!ok){failures++;notes.Add("FAIL "+label);}}
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]static void Boot(){if(Application.isEditor)return;string[] args=System.Environment.GetCommandLineArgs();int i=System.Array.IndexOf(args,"-lanratix-mount223");if(i>=0&&i+1<args.Length)new GameObject("Angel mount223 QA").AddComponent<AngelMount223Check>().output=args[i+1];}
    /// <summary>
    /// Run contains no yields, so a plain try and catch covers it. Any exception counts as one
    /// failure, and the summary line is inserted ahead of all notes.
    /// </summary>
    System.Collections.IEnumerator Start(){yield return new WaitForSecondsRealtime(2f);try{Run();}catch(System.Exception e){failures++;notes.Add(e.ToString());}notes.Insert(0,(failures==0?"PASS":"FAIL")+" Checks="+checks+" Failures="+failures);File.WriteAllLines(output,notes);Application.Quit(failures==0?0:1);}
    void Dump(PracticeTarget owner,string stage)
    {
        foreach(StarterMountFollow f in owner.GetComponentsInChildren<StarterMountFollow>())
        {
            Check(Vector3.Distance(f.Socket.position,f.transform.TransformPoint(f.PinInWeapon))<.003f,stage+" pin/socket separated");
            // The socket's local height must lie strictly between 2.8 and 3.4.
            Check(f.Socket.localPosition.y>2.8f&&f.Socket.localPosition.y<3.4f,stage+" socket outside shoulder armor frame "+f.Socket.localPosition);
            // Positions are expressed in the owner's local space, so the notes stay comparable
            // wherever the mech stands.
            notes.Add(stage+" "+f.name+" position="+owner.transform.InverseTransformPoint(f.transform.position)+" socket="+owner.transform.InverseTransformPoint(f.Socket.position)+" error="+Vector3.Distance(f.Socket.position,f.transform.TransformPoint(f.PinInWeapon)));
        }
        foreach(HoverMotion hover in owner.GetComponentsInChildren<HoverMotion>())notes.Add(stage+" hull="+hover.transform.localPosition+" rot="+hover.transform.localEulerAngles);
    }
    void Image(GameObject stage,string suffix)
    {
        // Moving every renderer to layer 30 lets the camera and light below, which cull everything
        // else, show only this stage.
        stage.SetActive(true);foreach(Renderer r in stage.GetComponentsInChildren<Renderer>())r.gameObject.layer=30;
        // The bounds start from the first mesh renderer, so a stage with no MeshRenderer throws
        // here.
        MeshRenderer[] renderers=stage.GetComponentsInChildren<MeshRenderer>();Bounds b=renderers[0].bounds;foreach(MeshRenderer r in renderers)b.Encapsulate(r.bounds);
        // The orthographic half-height is 1.2 times the half-height of the bounds, which leaves a
        // margin. The camera sits 10 units forward of the bounds center and looks back at it.
        Camera cam=new GameObject("QA camera").AddComponent<Camera>();cam.cullingMask=1<<30;cam.clearFlags=CameraClearFlags.SolidColor;cam.backgroundColor=new Color(.02f,.04f,.08f);cam.orthographic=true;cam.orthographicSize=b.extents.y*1.2f;cam.aspect=1f;cam.transform.position=b.center+Vector3.forward*10f;cam.transform.LookAt(b.center);
        Light light=new GameObject("QA light").AddComponent<Light>();light.type=LightType.Directional;light.cullingMask=1<<30;light.intensity=2;light.transform.rotation=Quaternion.Euler(25,-155,0);
        RenderTexture rt=new RenderTexture(800,800,24);cam.targetTexture=rt;cam.Render();RenderTexture.active=rt;Texture2D image=new Texture2D(800,800,TextureFormat.RGB24,false);image.ReadPixels(new Rect(0,0,800,800),0,0);image.Apply();File.WriteAllBytes(output+suffix+".png",image.EncodeToPNG());RenderTexture.active=null;Destroy(image);Destroy(rt);Destroy(cam.gameObject);Destroy(light.gameObject);
    }
    void Run()
    {
        // Profile writes are discarded, and both sides of slot 0 preview an energy-16
        // RocketLuncher before the first dump.
        BeaconMode hangarStandaloneMode=FindAnyObjectByType<BeaconMode>();hangarStandaloneMode.enabled=false;hangarStandaloneMode.Arena.enabled=false;hangarStandaloneMode.ProfileWriter=(p)=>{};PlayerMechLoadout load=hangarStandaloneMode.Arena.Loadout;PracticeTarget owner=load.GetComponent<PracticeTarget>();HangarProfile profile=owner.Pilot.Profile.Copy();owner.Pilot.Profile=profile;profile.PreviewSide(0,0,new ArmoryEntry{Family=ArmoryFamily.RocketLuncher,Energy=16});profile.PreviewSide(0,1,new ArmoryEntry{Family=ArmoryFamily.RocketLuncher,Energy=16});load.Select(0);owner.SetReturnVisibility(true);Dump(owner,"initial");
        using(MechPortrait.Model model=load.CreateHomeModel(0))Image(model.Stage,"-home");Dump(owner,"after home");
        Transform turret=(Transform)typeof(ArenaPrototype).GetField("turret",F).GetValue(hangarStandaloneMode.Arena);
        // Each pitch is applied to the turret locally, then Sync realigns the mounts before
        // dumping and portrait rendering.
        foreach(float pitch in new[]{-20f,0f,45f}){turret.localRotation=Quaternion.Euler(pitch,0,0);AngelMountPose.Sync(owner);Dump(owner,"pitch "+pitch);using(MechPortrait.Model model=MechPortrait.CreateModel(owner.transform,load.PortraitRoots(0),null))Image(model.Stage,"-pitch"+pitch);}
        // Five families times five energies times three pitches gives 75 dumps.
        foreach(ArmoryFamily family in new[]{ArmoryFamily.RocketLuncher,ArmoryFamily.StarBreaker,ArmoryFamily.Gemelas,ArmoryFamily.Shotgun,ArmoryFamily.Legion})
            foreach(int energy in new[]{6,8,10,12,16})
            {
                ArmoryEntry entry=new ArmoryEntry{Family=family,Energy=energy};profile.PreviewSide(0,0,entry);profile.PreviewSide(0,1,entry);load.Select(0);
                foreach(float pitch in new[]{-20f,0f,45f}){turret.localRotation=Quaternion.Euler(pitch,0,0);AngelMountPose.Sync(owner);Dump(owner,family+" "+energy+" "+pitch);}
                // The home model is built for every entry, but an image is saved only at energy
                // 16, which gives one per family.
                using(MechPortrait.Model model=load.CreateHomeModel(0))if(energy==16)Image(model.Stage,"-"+family);
            }
    }
}
