/*
 * A runtime self-test that runs only in a built player, and only when the command line has the
 * flag "-lanratix-chassis215" followed by an output path. It poses a mech loadout, checks its
 * skinning and scaling, and writes a PASS/FAIL report plus PNG snapshots. Boot creates the
 * component and gives it the path. Start waits, steps the Run coroutine by hand so that an
 * exception becomes an error entry, writes the report, and quits with exit code 0 on success or 1
 * on failure. Check and notes gather the results as Run goes.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed class Chassis215Check : MonoBehaviour
{
    /// <summary>
    /// Report file path; snapshot files append a label and ".png" to this same string.
    /// </summary>
    string output;
    int checks;
    readonly List<string> errors = new List<string>();
    readonly List<string> notes = new List<string>();
    /// <summary>
    /// Used to read the non-public instance field aimPivot of PlayerMechLoadout through reflection.
    /// </summary>
    const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        if (Application.isEditor) return;
        var a = System.Environment.GetCommandLineArgs();
        int i = System.Array.IndexOf(a, "-lanratix-chassis215");
        // The flag must be followed by a value; if the flag is the last argument, no component is
        // created.
        if (i >= 0 && i + 1 < a.Length)
            new GameObject("Revision chasis215").AddComponent<Chassis215Check>().output = a[i + 1];
    }
    /// <summary>
    /// Every assertion is counted, pass or fail, so the report shows how many checks ran.
    /// </summary>
    void Check(bool ok, string label) { checks++; if (!ok) errors.Add(label); }
    IEnumerator Start()
    {
        // Real-time wait, so a time scale of zero cannot stall the test.
        yield return new WaitForSecondsRealtime(2f);
        var steps = Run();
        while (true)
        {
            bool more = false;
            // MoveNext is called inside the try because a yield cannot sit in a try with a catch.
            // An exception is logged, stepping stops, and the report is still written.
            try { more = steps.MoveNext(); } catch (System.Exception e) { errors.Add(e.ToString()); break; }
            if (!more) break;
            yield return steps.Current;
        }
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nChecks " + checks +
            "\n" + string.Join("\n", notes) + "\n" + string.Join("\n", errors));
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }
    static Transform Bone(Transform root, string name)
    {
        // Includes inactive children; First throws when no bone matches, and Start records that as
        // an error.
        return root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    }
    static Vector3[] SkinPositions(SkinnedMeshRenderer skin)
    {
        var mesh = skin.sharedMesh;
        var src = mesh.vertices;
        var weights = mesh.boneWeights;
        var binds = mesh.bindposes;
        var m = skin.bones.Select((b, i) => b.localToWorldMatrix * binds[i]).ToArray();
        var result = new Vector3[src.Length];
        for (int i = 0; i < src.Length; i++)
        {
            var w = weights[i];
            var p = src[i];
            result[i] = m[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0 +
                m[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1 +
                m[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2 +
                m[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
        }
        return result;
    }
    void Image(Transform body, string label)
    {
        // Only enabled renderers on active objects are framed; renderers[0] throws when there are
        // none.
        var renderers = body.GetComponentsInChildren<Renderer>().Where(r => r.enabled && r.gameObject.activeInHierarchy).ToArray();
        var bounds = renderers[0].bounds;
        foreach (var r in renderers) bounds.Encapsulate(r.bounds);
        var cam = new GameObject("Camara revision cintura").AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(.07f,.09f,.14f);
        cam.fieldOfView = 38;
        cam.transform.position = bounds.center + new Vector3(4f, 1f, 8f);
        cam.transform.LookAt(bounds.center);
        var rt = new RenderTexture(900, 700, 24);
        cam.targetTexture = rt;
        cam.Render();
        // ReadPixels copies from the active RenderTexture, so the texture must be made active
        // before the read.
        RenderTexture.active = rt;
        var tex = new Texture2D(900, 700, TextureFormat.RGB24, false);
        tex.ReadPixels(new Rect(0,0,900,700),0,0);
        tex.Apply();
        File.WriteAllBytes(output + label + ".png", tex.EncodeToPNG());
        RenderTexture.active = null;
        cam.targetTexture = null;
        Object.Destroy(tex); Object.Destroy(rt); Object.Destroy(cam.gameObject);
    }
    IEnumerator Run()
    {
        var test = Object.FindAnyObjectByType<BeaconMode>();
        // Turns off the mode and arena scripts and makes profile writes do nothing, so the test's
        // changes are not written back.
        test.enabled = false; test.Arena.enabled = false;
        test.ProfileWriter = p => {};
        var load = test.Arena.Loadout;
        var owner = load.GetComponent<PracticeTarget>();
        // The pilot works on a copy, so the previews below change only that copy.
        var profile = owner.Pilot.Profile.Copy();
        owner.Pilot.Profile = profile;
        owner.GetComponent<CharacterController>().enabled = false;
        owner.transform.position = new Vector3(14000, 100, 14000);
        owner.transform.rotation = Quaternion.identity;
        owner.RestoreAfterReturn(1000000); owner.SetReturnVisibility(true);
        profile.PreviewSide(1, 0, new ArmoryEntry { Family = ArmoryFamily.Legion, Energy = 6 });
        profile.PreviewSide(1, 1, new ArmoryEntry { Family = ArmoryFamily.Legion, Energy = 6 });
        load.Select(1);
        var walk = load.GetComponentsInChildren<HeilerTeslaWalk>(true).First();
        walk.enabled = false;
        var body = walk.transform;
        var skin = body.GetComponentInChildren<SkinnedMeshRenderer>();
        var pelvis = Bone(body, "HeilerTeslaPelvis");
        var spine = Bone(body, "HeilerTeslaSpine");
        // The spine must sit 3.08 units above the body's origin in body space, within 0.001.
        Check(Mathf.Abs(body.InverseTransformPoint(spine.position).y - 3.08f) < 0.001f, "Pivote Tesla fuera de cintura anatomica");
        // A fresh instance of the HeilerTesla resource is placed with the same local transform. It
        // is the reference the live skin is compared against.
        var raw = Object.Instantiate(Resources.Load<GameObject>("HeilerTesla"), body.parent);
        raw.transform.localPosition = body.localPosition;
        raw.transform.localRotation = body.localRotation;
        raw.transform.localScale = body.localScale;
        var oldSkin = raw.GetComponentInChildren<SkinnedMeshRenderer>();
        var gait = new HumanoidGait(body, "HeilerTesla", owner.transform);
        gait.Apply(0, 0, 0, 0, 1);
        skin.updateWhenOffscreen = true; oldSkin.updateWhenOffscreen = true;
        // Two frames let the gait pose and the skinned meshes update before sampling.
        yield return null; yield return null;
        var neutral = SkinPositions(skin);
        var oldNeutral = SkinPositions(oldSkin);
        float neutralDelta = 0;
        // Largest per-vertex gap between the live skin and the reference. It relies on both meshes
        // having the same vertex order and count.
        for (int i = 0; i < neutral.Length; i++) neutralDelta = Mathf.Max(neutralDelta, Vector3.Distance(neutral[i], oldNeutral[i]));
        notes.Add("Neutral shape max displacement " + neutralDelta.ToString("F6"));
        Check(neutralDelta < 0.002f, "Se cambio forma neutral de Tesla");
        var weights = oldSkin.sharedMesh.boneWeights;
        var newWeights = skin.sharedMesh.boneWeights;
        int pelvisIndex = System.Array.IndexOf(skin.bones, pelvis);
        var corrected = new List<int>();
        // A vertex counts as corrected when the live mesh binds it almost fully to the pelvis and
        // the reference mesh does not; more than 20 are required.
        for (int i = 0; i < newWeights.Length; i++)
        {
            if (newWeights[i].boneIndex0 == pelvisIndex && newWeights[i].weight0 > .999f)
            {
                if (weights[i].boneIndex0 != pelvisIndex || weights[i].weight0 < .999f) corrected.Add(i);
            }
        }
        notes.Add("Corrected waist vertices " + corrected.Count);
        Check(corrected.Count > 20, "No se corrigieron las placas de cintura");
        // Rest positions in pelvis space, so later drift measures motion relative to the pelvis,
        // not overall movement.
        var restLocal = corrected.Select(i => pelvis.InverseTransformPoint(neutral[i])).ToArray();
        raw.SetActive(false);
        var extraLight = new GameObject("Luz de revision").AddComponent<Light>();
        extraLight.type = LightType.Directional;
        extraLight.intensity = 2f;
        extraLight.transform.rotation = Quaternion.Euler(35, 15, 0);
        // Pose 0 is straight. Pose 1 turns the turret 60° and pose 2 turns the chassis 60°, so the
        // relative aim is 0, 60 and -60 degrees.
        for (int pose = 0; pose < 3; pose++)
        {
            float chassisYaw = pose == 2 ? 60 : 0;
            float turretYaw = pose == 1 ? 60 : 0;
            owner.transform.rotation = Quaternion.Euler(0, chassisYaw, 0);
            ((Transform)typeof(PlayerMechLoadout).GetField("aimPivot", F).GetValue(load)).rotation = Quaternion.Euler(0, turretYaw, 0);
            // DeltaAngle gives the turret's yaw relative to the chassis; for pose 2,
            // DeltaAngle(60, 0) = -60.
            gait.Apply(Mathf.PI * .5f, 1, Mathf.DeltaAngle(chassisYaw, turretYaw), 0, 1.6f);
            for (int i = 0; i < 2; i++)
            {
                // Each thigh is tilted ±25° about the owner's right axis, measured in its parent's
                // space, on top of the resource's rest rotation, so the legs split.
                var thigh = Bone(body, "HeilerTeslaThigh" + (i == 0 ? "Left" : "Right"));
                var axis = thigh.parent.InverseTransformDirection(owner.transform.right);
                thigh.localRotation = Quaternion.AngleAxis(i == 0 ? 25 : -25, axis) *
                    Resources.Load<GameObject>("HeilerTesla").GetComponentsInChildren<Transform>(true).First(t => t.name == thigh.name).localRotation;
            }
            yield return null; yield return null;
            // Spine yaw is taken relative to the hidden reference spine; its transform still
            // updates while inactive.
            float spineYaw = (spine.rotation * Quaternion.Inverse(Bone(raw.transform, "HeilerTeslaSpine").rotation)).eulerAngles.y;
            Check(Mathf.Abs(Mathf.DeltaAngle(spineYaw, turretYaw - chassisYaw)) < .1f, "Torso no sigue la mira " + pose);
            var pos = SkinPositions(skin);
            float drift = 0;
            for (int i = 0; i < corrected.Count; i++)
                drift = Mathf.Max(drift, Vector3.Distance(restLocal[i], pelvis.InverseTransformPoint(pos[corrected[i]])));
            notes.Add("Waist rigid drift pose " + pose + ": " + drift.ToString("F6"));
            // Drift is scaled by the pelvis's world scale so the 0.003 limit is in world units.
            Check(drift * pelvis.lossyScale.x < .003f, "Placas de cintura siguen girando con muslos " + pose);
            Image(body, "-tesla-pose" + pose);
        }
        Object.Destroy(raw);
        Object.Destroy(extraLight.gameObject);
        var turret = (Transform)typeof(PlayerMechLoadout).GetField("aimPivot", F).GetValue(load);
        // Four round trips catch scale that builds up. Selection 0 needs turret scale 0.70,
        // controller height 2.59 and turret height 1.575. Selection 1 needs unit scale and height
        // 3.5.
        for (int i = 0; i < 4; i++)
        {
            load.Select(0);
            Check(Mathf.Abs(turret.localScale.x - .70f) < .0001f &&
                Mathf.Abs(owner.GetComponent<CharacterController>().height - 2.59f) < .001f, "Angel70% no aplicado");
            Check(Mathf.Abs(turret.localPosition.y - 1.575f) < .001f, "Pivote Angel fuera de escala");
            load.Select(1);
            Check(turret.localScale == Vector3.one && Mathf.Abs(owner.GetComponent<CharacterController>().height - 3.5f) < .001f,
                "Cambiar Angel a Tesla deja escala contaminada");
        }
        load.Select(0);
        yield return null; yield return null;
        Image(owner.transform, "-angel70");
        // Shrinking Angel must not change its HP.
        Check(profile.AngelRank.HP == owner.MaxHP, "Reduccion visual cambia HP Angel");
    }
}
