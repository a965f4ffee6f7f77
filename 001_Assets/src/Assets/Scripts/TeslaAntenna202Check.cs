/*
 * Runs a self-test of the Tesla recharge antenna effect, but only in a built player given the flag
 * and an output path. It builds a Tesla on its own layer and sets the private readyAt 25 s ahead,
 * so TeslaRechargeVisual should appear without any dome being created. It then checks that both
 * tips exist above the unit, stand apart and emit particles, and renders a close-up through its
 * own camera to a PNG. The effect must also clear after ResetDeployment and after HP drops to
 * zero, and the result goes to a PASS/FAIL file and the exit code.
 */
using System.Collections;using System.Linq;using UnityEngine;

public sealed class TeslaAntenna202Check:MonoBehaviour
{
    string output;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot(){if(Application.isEditor)return;var a=System.Environment.GetCommandLineArgs();int i=System.Array.IndexOf(a,"-lanratix-antenna202");if(i>=0&&i+1<a.Length){var o=new GameObject("Antenna202 check");o.AddComponent<TeslaAntenna202Check>().output=a[i+1];}}
 IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        var root=new GameObject("Tesla closeup");root.transform.position=new
        Vector3(19000f,100f,19000f);
        var health=root.AddComponent<PracticeTarget>();health.Initialize(new PilotState{Team=0,Profile=new
        HangarProfile(),CurrentSlot=1});
        typeof(PracticeTarget).GetProperty("HP").SetValue(health,100000);
        var a=Object.Instantiate(Resources.Load<GameObject>("HeilerTesla"),root.transform);
        // Every transform of the instance moves to layer 30, so the proof light, masked to that
        // layer, lights only this unit.
        foreach(var t in a.GetComponentsInChildren<Transform>())t.gameObject.layer=30;
        var heal=root.AddComponent<TeslaHealing>();
        var visual=root.AddComponent<TeslaRechargeVisual>();visual.Initialize(a,heal);
        // Setting readyAt directly puts the ability into recharge without calling Activate.
        typeof(TeslaHealing).GetField("readyAt",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).SetValue(heal,Time.time+25f);
        var cam=new GameObject("Antenna proof camera").AddComponent<Camera>();cam.depth=100;
        cam.clearFlags=CameraClearFlags.SolidColor;cam.backgroundColor=new Color(.025f,.04f,.09f);
        // The camera draws only layers 30 and 2, over a solid dark background.
        cam.cullingMask=(1<<30)|(1<<2);cam.fieldOfView=35;
        cam.transform.position=root.transform.position+new Vector3(.65f,3.5f,-2.5f);
        cam.transform.LookAt(root.transform.position+Vector3.up*3.3f);
        var light=new GameObject("Antenna proof light").AddComponent<Light>();
        light.type=LightType.Directional;light.intensity=1.5f;light.cullingMask=1<<30;
        light.transform.eulerAngles=new Vector3(35,-25,0);
        // This pause gives the visual time to show and its particle systems time to emit.
        yield return new WaitForSeconds(.6f);
        var tips=(Transform[])typeof(TeslaRechargeVisual).GetField("tips",
        System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(visual);
        // The diagnostic is built before the checks and prints NULL for missing tips, so the
        // report still says what was found.
        string diagnostic="Showing="+visual.Showing+" tips="+string.Join(";",tips.Select(t=>t==null?"NULL":t.position.ToString("F3")+" particles="+t.GetComponent<ParticleSystem>().particleCount));
        // The check requires that each tip sit more than 3 units above the root, that the first
        // two tips be more than 0.2 apart and that each tip have live particles.
        bool valid=visual.Showing
        && tips.All(t => t != null && t.position.y > root.transform.position.y + 3f)
        && Vector3.Distance(tips[0].position,tips[1].position) > .2f
        && tips.All(t => t.GetComponent<ParticleSystem>().particleCount > 0);
        yield return new WaitForEndOfFrame();
        // The camera renders once into a temporary 1000x800 target; ReadPixels copies from
        // whichever RenderTexture is active, so the previous one is restored and the temporary
        // released afterwards.
        var rt=RenderTexture.GetTemporary(1000,800,24);var prev=RenderTexture.active;
        cam.targetTexture=rt;cam.Render();RenderTexture.active=rt;
        var shot=new Texture2D(1000,800,TextureFormat.RGB24,false);
        shot.ReadPixels(new Rect(0,0,1000,800),0,0);shot.Apply();
        System.IO.File.WriteAllBytes(output+"-cargando.png",shot.EncodeToPNG());
        cam.targetTexture=null;RenderTexture.active=prev;RenderTexture.ReleaseTemporary(rt);Object.Destroy(shot);
        // Reset sets readyAt to 0, ending the recharge, and one frame later the effect must be
        // hidden.
        heal.ResetDeployment();yield return new WaitForEndOfFrame();
        valid &= !visual.Showing;
        // After the recharge restarts, HP is set to 0 a frame later to simulate death, and the
        // effect must hide again.
        typeof(TeslaHealing).GetField("readyAt",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).SetValue(heal,Time.time+25f);
        yield return null;typeof(PracticeTarget).GetProperty("HP").SetValue(health,0);
        yield return new WaitForEndOfFrame();valid &= !visual.Showing;
        System.IO.File.WriteAllText(output,(valid?"PASS":"FAIL")+"\nTwo independent measured tips, particles while charging; cleared on ready and death.\n"
        +diagnostic+"\nDetails: "+diagnostic+"\nSeparation: "+Vector3.Distance(tips[0].position,tips[1].position));
        Destroy(root);Destroy(cam.gameObject);Destroy(light.gameObject);
        Application.Quit(valid?0:1);
    }
}
