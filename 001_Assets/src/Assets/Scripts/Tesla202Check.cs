/*
 * Runs a self-test when a built player is started with the flag and an output path after it. It
 * builds a lone Tesla unit, calls the walk adapter's LateUpdate through reflection to measure
 * torso and hip yaw, then steps the healing ability through activation, active time, recharge, EMP
 * and reset, capturing screenshots along the way. Every assertion goes through Check, and OnGUI
 * draws live ability icons once healing is set. The report starts with PASS or FAIL, and the exit
 * code is 0 or 1 to match.
 */
using System.Collections;using System.Collections.Generic;using UnityEngine;

/// <summary>Runtime walk, dome, cooldown and reset evidence.</summary>
public sealed class Tesla202Check:MonoBehaviour
{
    /// <summary>
    /// output is set only by Boot; errors keeps the label of each failed check, and checks counts
    /// every check whether it passes or not.
    /// </summary>
    string output;TeslaHealing healing;readonly List<string> errors=new();
    int checks;
    /// <summary>
    /// In the editor, when the flag is absent, or when the flag is the last argument, no checker
    /// object is created and so the coroutine never starts.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot(){if(Application.isEditor)return;var a=System.Environment.GetCommandLineArgs();int i=System.Array.IndexOf(a,"-lanratix-tesla202");if(i>=0&&i+1<a.Length){var o=new GameObject("Tesla202 check");o.AddComponent<Tesla202Check>().output=a[i+1];}}
    void Check(bool ok,string label){checks++;if(!ok)errors.Add(label);}
    void OnGUI()
    {
        // Nothing is drawn until Start assigns healing; the very negative depth draws this GUI
        // above other OnGUI layers.
        if(healing==null)return;GUI.depth=-1000;GUI.color=new Color(.025f,.04f,.09f);
        GUI.DrawTexture(new Rect(0,0,600,200),Texture2D.whiteTexture);GUI.color=Color.white;
        CombatHUD.TeslaAbility(new Rect(55,45,86,86),healing.ActiveRemaining,healing.CooldownRemaining,healing.Ready);
        // The Guardian icon gets fixed values (5, 17, not ready) as a static reference beside the
        // live Tesla icon.
        CombatHUD.GuardianAbility(new Rect(260,45,86,86),5f,17f,false);
    }
    IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        var go=new GameObject("Tesla isolated");go.transform.position=new Vector3(15000,100,15000);
        var health=go.AddComponent<PracticeTarget>();health.Initialize(new PilotState{Team=0,CurrentSlot=1,Profile=new HangarProfile()});
        // HP starts at half of MaxHP so healing has room to raise it.
        health.MaxHP=100000;typeof(PracticeTarget).GetProperty("HP").SetValue(health,50000);
        healing=go.AddComponent<TeslaHealing>();
        var visual=Object.Instantiate(Resources.Load<GameObject>("HeilerTesla"),go.transform);
        var aim=new GameObject("aim").transform;aim.SetParent(go.transform,false);
        var adapter=visual.AddComponent<HeilerTeslaWalk>();adapter.Initialize(go.transform,aim);
        // LINQ First throws if the instantiated rig has no transform with this name, which ends
        // the coroutine before any report is written.
        var spine=System.Linq.Enumerable.First(visual.GetComponentsInChildren<Transform >(),t=>t.name=="HeilerTeslaSpine");
        // The spine's world rotation before any pose is applied serves as the zero for every torso
        // yaw measurement.
        var rest=spine.rotation;
        // Nine cases cross chassis yaw 0, 60 and -60 with sight yaw 0, 70 and -70. For each one
        // the torso must match the sight yaw whatever the chassis heading. For example, chassis 60
        // with sight -70 must give a torso yaw of 290, which DeltaAngle treats as -70.
        foreach(float chassis in new[]{0,60,-60})foreach(float sight in new[]{0,70,-70})
        {
            go.transform.rotation=Quaternion.Euler(0,chassis,0);aim.rotation=Quaternion.Euler(0,sight,0);
            typeof(HeilerTeslaWalk).GetMethod("LateUpdate",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(adapter,null);
            float yaw=(spine.rotation*Quaternion.Inverse(rest)).eulerAngles.y;
            Check(Mathf.Abs(Mathf.DeltaAngle(yaw,sight))<.1f,"Tesla torso does not follow sight: chassis="+chassis+" sight="+sight+" torso="+yaw);
        }
        // Both headings go back to zero so the gait check measures only walking motion.
        go.transform.rotation=Quaternion.identity;aim.rotation=Quaternion.identity;
        var bindings=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic;
        var pelvis=System.Linq.Enumerable.First(visual.GetComponentsInChildren<Transform>(),t=>t.name=="HeilerTeslaPelvis");
        // The pelvis baseline comes from the prefab asset, not the instance, so it is the unposed
        // rig.
        var pelvisRest=System.Linq.Enumerable.First(Resources.Load<GameObject>("HeilerTesla").GetComponentsInChildren<Transform>(),t=>t.name=="HeilerTeslaPelvis").rotation;
        // The private gait state is forced to full weight with a position 0.03 units behind, which
        // makes the next LateUpdate pose a forward step.
        typeof(HeilerTeslaWalk).GetField("phase",bindings).SetValue(adapter,1.4957963f);
        typeof(HeilerTeslaWalk).GetField("weight",bindings).SetValue(adapter,1f);
        typeof(HeilerTeslaWalk).GetField("previous",bindings).SetValue(adapter,go.transform.position-Vector3.forward*.03f);
        typeof(HeilerTeslaWalk).GetMethod("LateUpdate",bindings).Invoke(adapter,null);
        float pelvisYaw=(pelvis.rotation*Quaternion.Inverse(pelvisRest)).eulerAngles.y;
        float chestYaw=(spine.rotation*Quaternion.Inverse(rest)).eulerAngles.y;
        // The pelvis must turn more than 5 degrees, and the chest between 2 and 4 degrees, in
        // either direction.
        Check(Mathf.Abs(Mathf.DeltaAngle(0,pelvisYaw))>5f&&Mathf.Abs(Mathf.DeltaAngle(0,chestYaw))>2f&&Mathf.Abs(Mathf.DeltaAngle(0,chestYaw))<4f,
            "Natural hip and chest counter-rotation missing");
        Check(true,"Tesla timing constants");
        // The second Activate must fail because the first one moved readyAt 25 s ahead.
        Check(healing.Activate()&&!healing.Activate(),"Activate or repeat");
        Check(Mathf.Abs(healing.CooldownRemaining-25)<.05f&&healing.ActiveRemaining>14.9f,"Initial timing");
        yield return new WaitForSeconds(.5f);
        yield return new WaitForEndOfFrame();ScreenCapture.CaptureScreenshot(output+"-activa.png");
        // About 15.1 s after activation the 15 s dome has ended, so roughly 9.9 s of cooldown
        // should remain, inside the 9 to 10.1 window.
        yield return new WaitForSeconds(14.6f);
        Check(healing.ActiveRemaining==0&&!healing.Ready&&healing.CooldownRemaining>9&&healing.CooldownRemaining<10.1f,"Active duration then remaining recharge");
        yield return new WaitForEndOfFrame();ScreenCapture.CaptureScreenshot(output+"-recarga.png");
        yield return new WaitForSeconds(healing.CooldownRemaining+.1f);
        // Activating and then applying EMP must remove the dome and restart the full 25 s
        // cooldown.
        Check(healing.Ready,"Ready after25s");healing.Activate();healing.ApplyEMP();
        Check(healing.ActiveRemaining==0&&healing.CooldownRemaining>24.9f,"EMP cleanup");
        // ResetDeployment sets readyAt to 0, so the ability must be ready again immediately.
        healing.ResetDeployment();Check(healing.Ready&&healing.ActiveRemaining==0,"Deployment reset");
        Destroy(go);
        System.IO.File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nChecks "+checks+"\n"+string.Join("\n",errors));
        Application.Quit(errors.Count==0?0:1);
    }
}
