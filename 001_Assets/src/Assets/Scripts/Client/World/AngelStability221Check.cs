/*
 * Runs a stability check on the Angel hover motion, then quits. It only runs in a player build
 * started with the flag followed by an output path. Start waits two seconds, then steps Run by
 * hand so that an exception is recorded as an error instead of ending the check silently. Run
 * takes the arena out of normal updates and moves the owner far away. It then drives HoverMotion's
 * private LateUpdate by reflection across eight aim poses, checking that the hull stays level, aim
 * is untouched and the turbine is cosmetic. It also saves PNG snapshots. The report starts with
 * PASS or FAIL and the check count, and the exit code is 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// QA de estabilidad 221 sobre HoverMotion.StabilizeAimPitch. Usa la escena
/// técnica y mueve el DeathAngel fuera de la arena; comprueba que el casco
/// queda nivelado sin alterar la puntería y que la turbina dorsal es sólo
/// cosmética. Escribe el informe y sale.
/// </summary>
public sealed class AngelStability221Check : MonoBehaviour
{
    /// <summary>
    /// Reaches private instance members: the arena's turret field and HoverMotion.LateUpdate.
    /// </summary>
    const BindingFlags F = BindingFlags.Instance|BindingFlags.NonPublic;
    string output;
    int checks;
    readonly List<string> errors=new List<string>();
    readonly List<string> notes=new List<string>();

    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        if(Application.isEditor) return;
        var args=Environment.GetCommandLineArgs();
        int at=Array.IndexOf(args,"-lanratix-angel221");
        if(at<0||at+1>=args.Length) return;
        new GameObject("Angel stability221 QA").AddComponent<AngelStability221Check>()
            .output=args[at+1];
    }

    /// <summary>
    /// Every call counts toward Checks; only failures record text, so each message describes the
    /// failed condition.
    /// </summary>
    void Check(bool ok,string text){checks++;if(!ok)errors.Add(text);}

    IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        var run=Run();
        while(true)
        {
            bool step;
            // A yield cannot sit inside a try with a catch, so MoveNext is wrapped here. An
            // exception ends the run, but the report is still written.
            try{step=run.MoveNext();}
            catch(Exception ex){errors.Add(ex.ToString());break;}
            if(!step)break;
            yield return run.Current;
        }
        File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+" Checks="+
            checks+"\n"+string.Join("\n",notes.ToArray())+"\n"+
            string.Join("\n",errors.ToArray()));
        Application.Quit(errors.Count==0?0:1);
    }

    void Image(Transform owner,string suffix,Vector3 offset)
    {
        var cam=new GameObject("Turbine QA camera").AddComponent<Camera>();
        cam.clearFlags=CameraClearFlags.SolidColor;
        cam.backgroundColor=new Color(0.035f,0.05f,0.085f);
        cam.fieldOfView=36f;cam.aspect=1.3f;
        cam.transform.position=owner.position+offset;
        cam.transform.LookAt(owner.position+Vector3.up*1.6f);
        // 1040×800 matches the camera aspect of 1.3.
        var rt=new RenderTexture(1040,800,24);
        cam.targetTexture=rt;cam.Render();
        RenderTexture.active=rt;
        var tex=new Texture2D(1040,800,TextureFormat.RGB24,false);
        tex.ReadPixels(new Rect(0,0,1040,800),0,0);tex.Apply();
        File.WriteAllBytes(output+suffix+".png",tex.EncodeToPNG());
        RenderTexture.active=null;cam.targetTexture=null;
        Destroy(tex);Destroy(rt);Destroy(cam.gameObject);
    }

    IEnumerator Run()
    {
        var beacon=FindAnyObjectByType<BeaconMode>();
        // Both components are disabled so only this check moves things. ProfileWriter becomes a
        // no-op so any profile save does nothing.
        beacon.enabled=false;beacon.Arena.enabled=false;
        beacon.ProfileWriter=_=>{};
        var f=beacon.Arena;
        var load=f.Loadout;
        var owner=load.GetComponent<PracticeTarget>();
        owner.Pilot.Profile=owner.Pilot.Profile.Copy();
        // The CharacterController is disabled before the transform is placed directly, far outside
        // the arena.
        owner.GetComponent<CharacterController>().enabled=false;
        owner.transform.position=new Vector3(10000f,100f,10000f);
        owner.transform.rotation=Quaternion.identity;
        owner.RestoreAfterReturn(1000000);owner.SetReturnVisibility(true);
        load.Select(0);
        var turret=(Transform)typeof(ArenaPrototype).GetField("turret",F)
            .GetValue(f);
        var hull=turret.Find("DeathAngel visual");
        var hover=hull.GetComponent<HoverMotion>();
        // HoverMotion is disabled so its LateUpdate runs only through the explicit Invoke calls
        // below.
        hover.enabled=false;
        var late=typeof(HoverMotion).GetMethod("LateUpdate",F);
        Check(hover.StabilizeAimPitch,"Angel stabilization enabled");
        int hp=owner.MaxHP;
        var dorsal=hull.Find("Turbina dorsal Angel");
        Check(dorsal!=null,"Rear turbine exists");
        Check(dorsal.GetComponentsInChildren<Collider>(true).All(c=>!c.enabled),
            "Turbine is cosmetic, no collider");
        Check(dorsal.GetComponentsInChildren<Transform>(true).Count(t=>
            t.name.StartsWith("Alabe "))==12,"Twelve rotor blades");
        Check(dorsal.GetComponentInChildren<ParticleSystem>()!=null,
            "Blue propulsion particles");
        var light=new GameObject("QA light").AddComponent<Light>();
        light.type=LightType.Directional;light.intensity=2f;
        light.transform.eulerAngles=new Vector3(25,160,0);
        // Two yaws times four pitches give eight poses, each with three checks; a full run records
        // 32 checks.
        foreach(var yaw in new[]{0f,90f})
            foreach(var pitch in new[]{-45f,-20f,0f,45f})
        {
            var wanted=Quaternion.Euler(pitch,yaw,0);
            turret.rotation=wanted;
            late.Invoke(hover,null);
            // Two frames pass before measuring, so later updates have run on the pose.
            yield return null;yield return null;
            Check(Vector3.Angle(hull.up,Vector3.up)<0.1f,
                "Hull leans with aiming pitch "+pitch+" yaw "+yaw);
            Check(Quaternion.Angle(turret.rotation,wanted)<0.01f,
                "Stabilization changes weapon aim");
            Check(Mathf.Abs(Mathf.DeltaAngle(hull.eulerAngles.y,yaw))<0.1f,
                "Hull loses heading");
            notes.Add("Aim pitch="+pitch+" yaw="+yaw+" hull tilt="+
                Vector3.Angle(hull.up,Vector3.up));
            // Snapshots are taken only for yaw 0 with pitch -20.
            if(yaw==0&&pitch==-20)
            {
                Image(owner.transform,"-aim-up-rear",new Vector3(0,3,-6));
                Image(owner.transform,"-aim-up-side",new Vector3(5,3,-2));
            }
        }
        turret.rotation=Quaternion.identity;
        late.Invoke(hover,null);
        yield return null;
        Image(owner.transform,"-rear",new Vector3(0,2.8f,-5));
        Check(owner.MaxHP==hp,"Cosmetic turbine changes HP");
        // The turret's local x scale must still be 0.7.
        Check(Mathf.Abs(turret.localScale.x-0.7f)<.001f,"Angel size changed");
        // Switching selections three times must leave exactly one AngelBackTurbine under the hull.
        for(int i=0;i<3;i++){load.Select(1);load.Select(0);}
        Check(hull.GetComponentsInChildren<AngelBackTurbine>(true).Length==1,
            "Repeated selection duplicates turbine");
        Destroy(light.gameObject);
    }
}
