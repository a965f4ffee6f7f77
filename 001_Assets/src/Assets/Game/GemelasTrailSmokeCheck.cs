/*
 * Runs a standalone visual test of the Gemelas missile trails in player builds launched with a
 * command-line flag followed by an output path. Start builds four test missiles far from the scene
 * and checks their trail settings. It then flies them for 1.4 s and saves two BMP snapshots.
 * Finally it detaches and destroys them to check that the trails fade out and then disappear.
 * Errors logged in the meantime also count as failures, and the result file and the exit code
 * report PASS or FAIL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>Verificación visual aislada del largo y dibujo de las estelas.</summary>
public sealed class GemelasTrailSmokeCheck:MonoBehaviour
{
    string output;int checks;
    readonly List<string> errors=new();
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        // Editor runs never start the test.
        if(Application.isEditor)return;
        string[] args=Environment.GetCommandLineArgs();
        int index=Array.IndexOf(args,"-lanratix-gemelas-trail-smoke");
        // Needs the flag plus one following argument, used both as the result path and as the
        // prefix of the image files.
        if(index<0||index+1>=args.Length)return;
        var check=new GameObject("Prueba visual Gemelas").AddComponent<GemelasTrailSmokeCheck>();
        check.output=args[index+1];
        Application.logMessageReceived+=check.Log;
    }
    void Log(string message,string stack,LogType type)
    {
        // One PlayerPrefs exception raised from BeaconMode.Awake is ignored; every other error,
        // assert or exception is recorded as a failure.
        if(type==LogType.Exception&&message.StartsWith("PlayerPrefsException: Could not store preference value")&&
            stack.Contains("BeaconMode.Awake")) return;
        if(type==LogType.Error||type==LogType.Assert||type==LogType.Exception)
            errors.Add(message+"\n"+stack);
    }
    void Check(bool value,string message){checks++;if(!value)errors.Add(message);}
    /// <summary>
    /// Renders the camera once into a 1000x750 temporary texture, copies it to the CPU and writes
    /// an uncompressed 24-bit BMP at output plus name. It then restores the previously active
    /// texture and releases the temporary one.
    /// </summary>
    void Picture(Camera camera,string name)
    {
        RenderTexture previous=RenderTexture.active;
        RenderTexture texture=RenderTexture.GetTemporary(1000,750,24);
        camera.targetTexture=texture;camera.Render();RenderTexture.active=texture;
        Texture2D copy=new(1000,750,TextureFormat.RGBA32,false);
        copy.ReadPixels(new Rect(0,0,1000,750),0,0);copy.Apply();
        Color32[] pixels=copy.GetPixels32();
        // Rows are padded to a multiple of 4 bytes by (width*3+3)&~3: 1000 pixels give 3000 bytes
        // with no padding, while 999 would give 2997 rounded up to 3000.
        using(BinaryWriter writer=new(File.Create(output+name+".bmp"))){int rowSize=copy.width*3+3&~3;
            // Writes a 14-byte file header and then a 40-byte info header: size, reserved, pixel
            // offset 54, dimensions, 1 plane, 24 bits, no compression, image size and four zero
            // fields.
            writer.Write((byte)'B');writer.Write((byte)'M');writer.Write(54+rowSize*copy.height);
            writer.Write(0);writer.Write(54);writer.Write(40);writer.Write(copy.width);writer.Write(copy.height);
            writer.Write((short)1);writer.Write((short)24);writer.Write(0);writer.Write(rowSize*copy.height);
            for(int pad=0;pad<4;pad++)writer.Write(0);
            // ReadPixels rows start at the bottom, which matches BMP's bottom-up order for a
            // positive height; channels are written blue, green, red.
            for(int y=0;y<copy.height;y++)
            {
                for(int x=0;x<copy.width;x++)
                {
                    Color32 pixel=pixels[y*copy.width+x];
                    writer.Write(pixel.b);writer.Write(pixel.g);writer.Write(pixel.r);
                }
                for(int pad=copy.width*3;pad<rowSize;pad++)writer.Write((byte)0);
            }
        }
        RenderTexture.active=previous;camera.targetTexture=null;RenderTexture.ReleaseTemporary(texture);
        Destroy(copy);
    }
    IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2);
        // The far-off position keeps the test away from scene content.
        var stage=new GameObject("Zona visual aislada");stage.transform.position=new Vector3(30000,100,30000);
        var roots=new List<GameObject>();var trails=new List<TrailRenderer>();
        // Builds four missiles: cold and hot at energies 6 and 16. Cold ones sit at x -2 or -1 and
        // hot ones at 2 or 3, so the sign of x later tells which colour to expect.
        foreach(bool cold in new[]{true,false})foreach(int energy in new[]{6,16})
        {
            var root=new GameObject("Misil de prueba");root.transform.SetParent(stage.transform,false);
            root.transform.localPosition=new Vector3((cold?-2:2)+(energy==16?1:0),0,0);
            GemelasStarVisual.Attach(root.transform,cold,energy);
            root.AddComponent<GemelasHoming>().Initialize(Vector3.forward,null,
                26,170,null);roots.Add(root);
        }
        // Waits one frame so the attached visuals exist before they are inspected.
        yield return null;
        foreach(GameObject root in roots)
        {
            TrailRenderer[] attached=root.GetComponentsInChildren<TrailRenderer>();
            Check(attached.Length==2,"Falta halo o filamento");
            Check(root.GetComponentsInChildren<Collider>().Length==0,"El efecto añade colisiones");
            foreach(TrailRenderer trail in attached)
            {
                trails.Add(trail);
                Check(trail.sharedMaterial.shader.name=="Lanratix/CombatGlow","Shader incorrecto");
                Check(trail.numCornerVertices>=4&&trail.minVertexDistance<=.05f,"Curva poco definida");
                Check(trail.time>=.85f&&trail.time<=1.1f,"Estela demasiado corta o larga");
                Check(trail.colorGradient.Evaluate(1).a==0,"Cola no se desvanece");
                Color color=trail.colorGradient.Evaluate(.3f);bool isCold=root.transform.localPosition.x<0;
                Check(isCold?color.b>color.r:color.r>color.b,"Color de hielo/fuego incorrecto");
            }
        }
        float elapsed=0;
        // Steps are capped at 0.04 s, so a slow frame cannot make the trails skip recorded points.
        while(elapsed<1.4f)
        {
            float deltaTime=Mathf.Min(Time.deltaTime,.04f);elapsed+=deltaTime;
            foreach(GameObject root in roots)root.transform.position+=
                root.GetComponent<GemelasHoming>().NextStep(deltaTime);
            yield return null;
        }
        foreach(TrailRenderer trail in trails) Check(trail.positionCount>10,
            "La estela no registra el recorrido");
        // Disabled so it renders only when Picture calls Render.
        Camera camera=new GameObject("Camara de referencia").AddComponent<Camera>();camera.enabled=false;
        camera.clearFlags=CameraClearFlags.SolidColor;
        camera.backgroundColor=new Color(.025f,.045f,.08f);
        camera.orthographic=true;camera.orthographicSize=20;camera.aspect=4f/3;
        camera.transform.position=stage.transform.position+new Vector3(23,13,15);
        camera.transform.LookAt(stage.transform.position+new Vector3(0,3,21));
        foreach(GameObject root in roots)
        {
            Transform star=root.transform.Find("Estrella de hielo o fuego");
            Transform halo=root.transform.Find("Halo luminoso compacto");
            // Turns the star and halo to face the camera for the snapshots.
            star.rotation=camera.transform.rotation;halo.rotation=camera.transform.rotation;
        }
        Picture(camera,"-espacio");
        camera.backgroundColor=new Color(.64f,.46f,.24f);
        Picture(camera,"-arena");
        foreach(GameObject root in roots){GemelasFlightVisual.Detach(root.transform);Destroy(root);}
        yield return null;
        // Right after impact, each trail should be detached and stop emitting rather than vanish.
        foreach(TrailRenderer trail in trails) Check(trail!=null&&!trail.emitting&&
            trail.transform.parent==null,"La cola desaparece bruscamente al impactar");
        // Trails last at most 1.1 s according to the earlier check, so after 1.2 s they should all
        // have been destroyed.
        yield return new WaitForSeconds(1.2f);
        foreach(TrailRenderer trail in trails) Check(trail==null,"Queda una estela permanente");
        UnityEngine.Object.Destroy(stage);
        UnityEngine.Object.Destroy(camera.gameObject);
        // Writes the verdict, version, number of checks and every error to the output path, then
        // quits with 0 on a pass and 1 on a failure.
        File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+
            "\nComprobaciones: "+checks+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors));
        Application.logMessageReceived-=Log;
        Application.Quit(errors.Count==0?0:1);
    }
}
