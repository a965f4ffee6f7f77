/*
 * Runs a headless check of shoulder-mounted twin weapons in a player build, started only when a
 * command-line flag is followed by an output path. Boot creates the component and hooks the log
 * before the scene loads, so errors raised while loading are also recorded. Start waits, then
 * steps Run by hand, catching any exception it throws. Run counts each Check, saves BMP snapshots
 * named with the output path as prefix, writes a PASS/FAIL report to that path, and quits with
 * exit code 0 on success or 1 on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public sealed class ShoulderGemelasSmokeCheck : MonoBehaviour {
    const BindingFlags F = BindingFlags.Instance|BindingFlags.NonPublic;
    /// <summary>
    /// Report file path, also used as the filename prefix for snapshots, e.g. "/tmp/r.txt" gives
    /// "/tmp/r.txt-jugador-6.bmp".
    /// </summary>
    string output;
    int checks;
    readonly List<string> errors=new List<string>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot () {
        if (Application.isEditor) {
            return;
        }

        string[] a=Environment.GetCommandLineArgs();
        int i=Array.IndexOf(a,"-lanratix-shoulder-gemelas-smoke");
        // The flag must have a following argument, or no check object is created.
        if (i<0 || i+1>=a.Length) {
            return;
        }

        ShoulderGemelasSmokeCheck c=new GameObject("Prueba cintura Depredador").AddComponent<ShoulderGemelasSmokeCheck>();
        c.output=a[i+1];
        Application.logMessageReceived += c.Log;
    }

    void Log (string m,string s,LogType t) {
        // This one exception from BeaconMode.Awake is not counted; every other Error, Assert or
        // Exception message is recorded with its stack trace.
        if (t==LogType.Exception && m.StartsWith ("PlayerPrefsException: Could not store preference value") && s.Contains ("BeaconMode.Awake")) {
            return;
        }
        if (t==LogType.Error || t==LogType.Assert || t==LogType.Exception) {
            errors.Add(m+"\n"+s);
        }
    }
    /// <summary>
    /// Counts every call, pass or fail, so the report's total includes the checks that passed.
    /// </summary>
    void Check (bool v,string m) {
        checks++;
        if (!v) {
            errors.Add(m);
        }
    }
    /// <summary>
    /// Skins the mesh on the CPU and returns each vertex in root's local space, blending up to four
    /// bone matrices by their weights. Each matrix is bone-to-world times the bind pose, so a
    /// vertex follows its bone's current pose. The bone array is indexed in step with the bind
    /// poses.
    /// </summary>
    static Vector3[] Points (SkinnedMeshRenderer skin,Transform root) {
        Mesh m=skin.sharedMesh;
        Vector3[] p=m.vertices;
        BoneWeight[] w=m.boneWeights;
        Matrix4x4[] linked=skin.bones.Select((b,i)=>root.worldToLocalMatrix*b.localToWorldMatrix*m.bindposes[i]).ToArray();
        for (int i=0;i<p.Length;i++) {
            Vector3 v=p[i];
            BoneWeight q=w[i];
            p[i]=linked[q.boneIndex0].MultiplyPoint3x4(v)*q.weight0+
                linked[q.boneIndex1].MultiplyPoint3x4(v)*q.weight1+
                linked[q.boneIndex2].MultiplyPoint3x4(v)*q.weight2+
                linked[q.boneIndex3].MultiplyPoint3x4(v)*q.weight3;
        }
        return p;
    }
    /// <summary>
    /// A yield cannot sit inside a try that has a catch, so Run is advanced by hand, one MoveNext
    /// at a time, to catch its exceptions. An exception ends the run and is added to the errors.
    /// </summary>
    IEnumerator Start () {
        yield return new WaitForSecondsRealtime(2f);
        IEnumerator run=Run();
        while (true) {
            bool next=false;
            try { next=run.MoveNext(); }
            catch (Exception e) { errors.Add(e.ToString()); break; }
            if (!next) { break; }
            yield return run.Current;
        }
        File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nComprobaciones: "+
            checks+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors));
        // Unhooked before quitting so no later log message is added after the report is written.
        Application.logMessageReceived-=Log;
        Application.Quit(errors.Count==0?0:1);
    }
    void Save (Texture2D tex,string name) {
        Color32[] px=tex.GetPixels32();
        // BMP rows are padded to a multiple of four bytes: width 1000 gives 3003&~3 = 3000 bytes,
        // and width 5 gives 18&~3 = 16, so one zero byte pads each row.
        int stride=((tex.width*3)+3)&~3;
        using (BinaryWriter bw=new BinaryWriter(File.Create(output+name+".bmp"))) {
            bw.Write((byte)66);bw.Write((byte)77);bw.Write((int)(54+stride*tex.height));
            bw.Write(0);bw.Write(54);bw.Write(40);bw.Write(tex.width);bw.Write(tex.height);
            bw.Write((short)1);bw.Write((short)24);bw.Write(0);bw.Write((int)(stride*tex.height));
            for (int i=0;i<4;i++) {
                bw.Write((int)0);
            }
            // Rows are written bottom first, the same order as the texture's pixel array, with
            // bytes in blue, green, red order. Translucent pixels are blended toward a fixed dark
            // colour; opaque ones keep their colour.
            for (int y=0;y<tex.height;y++) {
                for (int x=0;x<tex.width;x++) {
                    Color32 c=px[y*tex.width+x];
                    float a=c.a/255f;
                    bw.Write((byte)(c.b*a+36*(1-a)));
                    bw.Write((byte)(c.g*a+24*(1-a)));
                    bw.Write((byte)(c.r*a+20*(1-a)));
                }
                for (int x=tex.width*3;x<stride;x++) {
                    bw.Write((byte)0);
                }
            }
        }
    }
    void Picture (Camera c,string name) {
        RenderTexture old=RenderTexture.active;
        // 1000x750 keeps the 4:3 aspect that Run sets on the camera.
        RenderTexture target=RenderTexture.GetTemporary(1000,750,24);
        c.targetTexture=target;
        c.Render();
        RenderTexture.active=target;
        Texture2D tex=new Texture2D(1000,750,TextureFormat.RGB24,false);
        tex.ReadPixels(new Rect(0,0,1000,750),0,0);
        tex.Apply();
        Save(tex,name);
        // The previous active target is restored and the temporary texture released, so rendering
        // elsewhere is left as it was.
        RenderTexture.active=old;
        c.targetTexture=null;
        RenderTexture.ReleaseTemporary(target);
        Destroy(tex);
    }
    /// <summary>
    /// Returns the box, in frame's local space, around the eight transformed corners of every child
    /// mesh's bounds, inactive children included. The first corner seeds the box so it does not
    /// also enclose frame's origin. With no meshes it returns a zero-size box at the origin.
    /// </summary>
    static Bounds ModelBounds (Transform model,Transform frame) {
        bool first=true;
        Bounds b=new Bounds();
        foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true)) {
            if (f.sharedMesh==null) {
                continue;
            }
            Bounds mb=f.sharedMesh.bounds;
            for (int i=0;i<8;i++) {
                Vector3 corner=mb.center+Vector3.Scale(mb.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                Vector3 p=frame.InverseTransformPoint(f.transform.TransformPoint(corner));
                if (first) {
                    b=new Bounds(p,Vector3.zero);
                    first=false;
                } else {
                    b.Encapsulate(p);
                }
            }
        }
        return b;
    }

    IEnumerator Run () {
        BeaconMode mode=FindAnyObjectByType<BeaconMode>();
        ArenaPrototype arena=mode.Arena;
        PracticeTarget owner=mode.Human.Mech;
        HangarProfile saved=mode.Human.Profile;
        // A copy owning all 13 mechs is swapped in; the saved profile is put back when the run
        // ends.
        HangarProfile profile=saved.Copy();
        profile.OwnedMechs=new bool[13];
        for (int i=0;i<13;i++) {
            profile.OwnedMechs[i]=true;
        }
        mode.Human.Profile=profile;
        // The controller is turned off so the teleport to this far point holds, away from the rest
        // of the arena.
        owner.GetComponent<CharacterController>().enabled=false;
        owner.transform.position=new Vector3(18000f,500f,18000f);
        mode.Human.Spawn=owner.transform.position;
        owner.transform.rotation=Quaternion.identity;
        Transform aim=(Transform)typeof(ArenaPrototype).GetField("turret",F).GetValue(arena);
        aim.rotation=Quaternion.identity;
        Camera camera=new GameObject("Camara de hombros").AddComponent<Camera>();
        camera.enabled=false;
        // Only layer 30 is drawn, and the owner's hierarchy is moved onto it below, so the
        // snapshots show that mech alone.
        camera.cullingMask=1<<30;
        camera.clearFlags=CameraClearFlags.SolidColor;
        camera.backgroundColor=new Color(0.23f,0.32f,0.43f);
        camera.fieldOfView=42f;
        camera.aspect=4f/3f;
        Light light=new GameObject("Luz de hombros").AddComponent<Light>();
        light.type=LightType.Directional;
        light.transform.rotation=Quaternion.Euler(40f,-35f,0f);
        light.intensity=1.2f;

        // Each energy level fits slot 7 with Gemelas on both sides, then checks the armour mesh,
        // socket and weapon placement, aim at 16 poses, and takes two snapshots.
        foreach (int energy in new[] { 6,16 }) {
            profile.Equipped=new bool[13];
            profile.Equipped[7]=true;
            profile.PreviewSide(7,0,new ArmoryEntry { Family=ArmoryFamily.Gemelas,Energy=energy });
            profile.PreviewSide(7,1,new ArmoryEntry { Family=ArmoryFamily.Gemelas,Energy=energy });
            mode.Human.CurrentSlot=7;
            aim.rotation=Quaternion.identity;
            arena.Loadout.Select(7);
            typeof(PracticeTarget).GetProperty("HP").SetValue(owner,1000000);
            owner.SetReturnVisibility(true);
            // Two frames pass so the selected loadout is built before its weapons are read.
            yield return null;
            yield return null;

            Vector3[] p=Points(owner.GetComponentsInChildren<SkinnedMeshRenderer>().First(t=>t.name=="Explorador_Armor"),owner.transform);
            // Skinned armour vertices are tested in the owner's local space: above 2.16 nothing
            // may sit more than 0.45 out to either side, while the highest point must stay above
            // 2.95.
            Check(!p.Any(v=>v.y>2.16f && Mathf.Abs(v.x)>0.45f),"Quedan piezas de hombreras");
            Check(p.Max(v=>v.y)>2.95f,"La cabeza ha cambiado");
            SideArmoryWeapon w=arena.Loadout.Sides;
            Transform[] guns=(Transform[])typeof(SideArmoryWeapon).GetField("guns",F).GetValue(w);
            Transform[] muzzles=(Transform[])typeof(SideArmoryWeapon).GetField("muzzles",F).GetValue(w);
            foreach (Transform c in owner.GetComponentsInChildren<Transform>(true)) {
                c.gameObject.layer=30;
            }
            for (int i=0;i<2;i++) {
                Transform gun=guns[i];
                StarterMountFollow follow=gun.GetComponent<StarterMountFollow>();
                Check(follow!=null && follow.Socket.name=="Gemelas shoulder "+i,"No usa acople de hombro");
                follow.Sync();
                Vector3 s=owner.transform.InverseTransformPoint(follow.Socket.position);
                Check(Mathf.Abs(s.y-2.52f)<0.02f,"Altura no es de hombro "+s);
                Check(Mathf.Abs(s.z)<0.02f,"Acople no se retrasa "+s);
                // Gun 0 is the left side, at negative x; gun 1 the right, at positive x.
                Check(i==0?s.x<-0.4f:s.x>0.4f,"Acople cruzado");
                Check(Mathf.Abs(Mathf.Abs(s.x)-0.44f)<0.02f,"Acople sigue extendido");
                Bounds wb=ModelBounds(gun.GetChild(0),owner.transform);
                float expected=0.76f+wb.extents.x+0.07f;
                // The gun's box centre is compared against a reference distance built from its own
                // half-width, and must come more than 0.34 inside it.
                Check(expected-Mathf.Abs(wb.center.x)>0.34f,"No reduce separacion frente al montaje anterior: "+wb.center.x);
                Check(Mathf.Abs(wb.center.z-s.z)<0.02f,"Pin no queda a mitad de carcasa");
                Check(wb.min.z<-0.25f,"Parte trasera no se aprecia");
                // The near edge of the gun's box must clear the socket by 0.025 toward the
                // outside.
                Check(i==0?wb.max.x<s.x-0.025f:wb.min.x>s.x+0.025f,"Arma invade hombrera");
                Check(owner.transform.InverseTransformPoint(muzzles[i].position).y>2.35f,"Boca queda baja");
                Check(muzzles[i].position.z>follow.Socket.position.z+0.2f,"Boca detras del anclaje");
            }
            // Every yaw is paired with every pitch, 16 aim poses in all.
            foreach (float yaw in new[] { 0f,45f,90f,-90f }) {
                foreach (float pitch in new[] { -20f,0f,35f,70f }) {
                    aim.rotation=Quaternion.Euler(pitch,yaw,0);
                    // LateUpdate is called directly so the torso follows the new aim this same
                    // frame, before Sync moves the guns to their sockets.
                    foreach (StarterMechVisual v in owner.GetComponentsInChildren<StarterMechVisual>()) {
                        ((MethodInfo)typeof(StarterMechVisual).GetMethod("LateUpdate",F)).Invoke(v,null);
                    }
                    foreach (Transform gun in guns) {
                        StarterMountFollow follow=gun.GetComponent<StarterMountFollow>();
                        follow.Sync();
                        Check(Vector3.Distance(gun.TransformPoint(follow.PinInWeapon),follow.Socket.position)<0.002f,"Pin se separa con giro/inclinacion");
                        Check(Vector3.Angle(gun.forward,aim.forward)<0.1f,"Arma no apunta con torso");
                    }
                }
            }
            // Aim is reset and the poses reapplied so both snapshots show the mech facing forward.
            aim.rotation=Quaternion.identity;
            foreach (StarterMechVisual v in owner.GetComponentsInChildren<StarterMechVisual>()) {
                ((MethodInfo)typeof(StarterMechVisual).GetMethod("LateUpdate",F)).Invoke(v,null);
            }
            foreach (Transform gun in guns) {
                gun.GetComponent<StarterMountFollow>().Sync();
            }
            camera.transform.position=owner.transform.position+new Vector3(0.25f,3.5f,-5.2f);
            camera.transform.LookAt(owner.transform.position+new Vector3(0,2,2));
            Picture(camera,"-jugador-"+energy);
            camera.transform.position=owner.transform.position+new Vector3(4,3.7f,-5);
            camera.transform.LookAt(owner.transform.position+Vector3.up*1.8f);
            Picture(camera,"-tres-cuartos-"+energy);
        }
        // Con otro montaje, cada mech debe seguir usando su propio acople izquierdo.
        foreach (int other in new[] { 5,6,7 }) {
            profile.Equipped=new bool[13];
            profile.Equipped[other]=true;
            profile.PreviewSide(other,0,new ArmoryEntry { Family=ArmoryFamily.Legion,Energy=4 });
            // Only the left side gets a weapon.
            profile.PreviewSide(other,1,null);
            mode.Human.CurrentSlot=other;
            aim.rotation=Quaternion.identity;
            arena.Loadout.Select(other);
            Transform[] guns=(Transform[])typeof(SideArmoryWeapon).GetField("guns",F).GetValue(arena.Loadout.Sides);
            // The left gun's socket name must carry the slot's own resource name for each of slots
            // 5, 6 and 7.
            Check(guns[0].GetComponent<StarterMountFollow>().Socket.name==MechRoster.Resource(other)+"SocketLeft","Otro montaje cambia "+other);
        }
        Destroy(camera.gameObject);
        Destroy(light.gameObject);
        mode.Human.Profile=saved;
    }
}
