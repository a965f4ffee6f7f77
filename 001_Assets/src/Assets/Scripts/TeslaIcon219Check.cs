/*
 * Runs a HUD self-test for the Tesla icon, only in a built player started with the flag and an
 * output path. After 2 s it turns on preview so OnGUI draws the icon in its ready, active and
 * recharging states and captures the screen. It then counts the pixels with alpha above 0.9 in the
 * glyph from AbilityGlyph.Texture(4), checks that the capture exists and that Duration and
 * Recharge are still 15 and 25. Any failure text, including exception text, goes into a PASS/FAIL
 * report with a matching exit code.
 */
using System;using System.Collections;using UnityEngine;

public sealed class TeslaIcon219Check:MonoBehaviour
{
    string output;bool preview;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot(){if(Application.isEditor)return;var a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,"-lanratix-teslaicon219");if(i>=0&&i+1<a.Length){var o=new GameObject("Tesla HUD219 QA");o.AddComponent<TeslaIcon219Check>().output=a[i+1];}}
    IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        // The first 0.7 s let OnGUI draw the preview before the capture.
        preview=true;yield return new WaitForSecondsRealtime(.7f);
        ScreenCapture.CaptureScreenshot(output+".png");
        // CaptureScreenshot writes its file later, so the check waits 1 s before looking for it.
        yield return new WaitForSecondsRealtime(1f);
        string failures="";int opaque=0;
        try
        {
            var icon=(Texture2D)typeof(AbilityGlyph).GetMethod("Texture",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.NonPublic).Invoke(null,new object[]{4});
            var pixels=icon.GetPixels();for(int i=0;i<pixels.Length;i++)if(pixels[i].a>.9f)opaque++;
            // Fewer than 4500 opaque pixels counts as an underfilled cross.
            if(opaque<4500)failures+="Cross not filled enough: "+opaque+"\n";
            if(!System.IO.File.Exists(output+".png"))failures+="UI capture not produced\n";
            const float expectedActive=15f;const float expectedRecharge=25f;
            if(TeslaHealing.Duration!=expectedActive||TeslaHealing.Recharge!=expectedRecharge)failures+="Tesla mechanics changed\n";
        }
        catch(Exception ex){failures+=ex;}
        System.IO.File.WriteAllText(output,(failures.Length==0?"PASS":"FAIL")+"\nOpaque cross pixels="+opaque+"\n"+failures);
        Application.Quit(failures.Length==0?0:1);
    }
    void OnGUI()
    {
        if(!preview)return;
        GUI.depth=-10000;var old=GUI.matrix;var color=GUI.color;
        GUI.matrix=Matrix4x4.identity;GUI.color=new Color(.035f,.055f,.09f);
        GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture);GUI.color=Color.white;
        // Layout uses a reference height of 540, so on a 1080 pixel tall screen the scale is 2.
        float s=Screen.height/540f;GUI.matrix=Matrix4x4.Scale(new Vector3(s,s,1));
        CombatHUD.Text(new Rect(80,70,800,40),"TESLA · CRUZ Y BRISA DE NANOBOTS",24,Color.white,TextAnchor.MiddleCenter);
        // The three slots pass active and cooldown time: 0 and 0 ready, 9 and 19 active, 0 and 7
        // recharging.
        var slot=new Rect(200,220,129,129);CombatHUD.TeslaAbility(slot,0,0,true);
        CombatHUD.Text(new Rect(170,400,190,25),"LISTA",16,Color.white,TextAnchor.MiddleCenter);
        slot.x=420;CombatHUD.TeslaAbility(slot,9,19,false);
        CombatHUD.Text(new Rect(390,400,190,25),"CURACION ACTIVA",16,Color.white,TextAnchor.MiddleCenter);
        slot.x=640;CombatHUD.TeslaAbility(slot,0,7,false);
        CombatHUD.Text(new Rect(610,400,190,25),"RECARGANDO",16,Color.white,TextAnchor.MiddleCenter);
        // The matrix and colour are restored so later GUI code draws unscaled.
        GUI.matrix=old;GUI.color=color;
    }
}
