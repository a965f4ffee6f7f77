/*
 * Runs an automated framing check in a built player launched with -lanratix-presentation210
 * followed by an output path. After two real seconds it disables the arena's own update and gives
 * the loadout's PracticeTarget an energy-16 rocket setup. It moves that target far away and sets
 * the arena camera to a neutral pose through reflection. It then checks that the target's visible
 * bounds lie wholly inside the viewport. Next it fires one missile from a RocketLuncher6 prefab
 * and photographs it from the side and from behind. Results go to a PASS/FAIL text file at the
 * path and PNGs beside it, and the process exits with code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class Presentation210Check : MonoBehaviour
{
    readonly List<string> errors = new List<string>();
    readonly List<string> details = new List<string>();
    string output;
    int checks;
    /// <summary>
    /// Reflection flags for the private instance fields and the method of ArenaPrototype used in
    /// Run.
    /// </summary>
    const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        // Editor sessions never start the check; a player starts it only when the flag has a value
        // after it.
        if (Application.isEditor) return;
        string[] args = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(args, "-lanratix-presentation210");
        if (index >= 0 && index + 1 < args.Length)
            new GameObject("Presentacion210 prueba").AddComponent<Presentation210Check>().output = args[index + 1];
    }
    /// <summary>
    /// Every call counts toward the reported total; only failures record their text.
    /// </summary>
    void Check(bool ok, string text) { checks++; if (!ok) errors.Add(text); }
    IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        // Any exception from Run, such as a field that is not found, becomes an error line, so the
        // report is still written and the exit code is 1.
        try { Run(); } catch (Exception e) { errors.Add(e.ToString()); }
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nChecks: " + checks + "\n" +
            string.Join("\n", details) + "\n" + string.Join("\n", errors));
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }
    static Bounds BoundsOf(GameObject go)
    {
        // Only enabled mesh and skinned renderers count; with none, renderers[0] throws and Run
        // fails.
        Renderer[] renderers = go.GetComponentsInChildren<Renderer>().Where(r => r.enabled &&
            (r is MeshRenderer || r is SkinnedMeshRenderer)).ToArray();
        Bounds bounds = renderers[0].bounds;
        foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
        return bounds;
    }
    void Save(Camera c, string name)
    {
        RenderTexture rt = new RenderTexture(960, 540, 24);
        // ReadPixels reads from RenderTexture.active, so the target is made active after rendering
        // into it. Both settings are reset afterward so the camera draws to the screen again.
        c.targetTexture = rt; c.Render(); RenderTexture.active = rt;
        Texture2D image = new Texture2D(960, 540, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0, 0, 960, 540), 0, 0); image.Apply();
        File.WriteAllBytes(output + name + ".png", image.EncodeToPNG());
        RenderTexture.active = null; c.targetTexture = null;
        Destroy(rt); Destroy(image);
    }
    void Run()
    {
        BeaconMode mode = FindAnyObjectByType<BeaconMode>(); mode.enabled = false; mode.Arena.enabled = false;
        // Profile writes go to an empty handler, and the pilot gets a copy of its profile before
        // the loadout is changed.
        mode.ProfileWriter = p => { };
        PlayerMechLoadout loadout = mode.Arena.Loadout;
        PracticeTarget angel = loadout.GetComponent<PracticeTarget>();
        HangarProfile profile = angel.Pilot.Profile.Copy(); angel.Pilot.Profile = profile;
        profile.PreviewSide(0, 0, new ArmoryEntry { Family = ArmoryFamily.RocketLuncher, Energy = 16 });
        profile.PreviewSide(0, 1, new ArmoryEntry { Family = ArmoryFamily.RocketLuncher, Energy = 16 });
        if (profile.RocketStars(16) == 0) profile.RocketCollection.Add(new OwnedGemini { Energy = 16 });
        loadout.Select(0); angel.SetReturnVisibility(true);
        angel.GetComponent<CharacterController>().enabled = false;
        // Spawn is moved along with the body.
        angel.transform.position = new Vector3(10000f, 10000f, 10000f); angel.Pilot.Spawn = angel.transform.position;
        ArenaPrototype arena = mode.Arena;
        typeof(ArenaPrototype).GetField("aim", F).SetValue(arena, new Vector2(0, 0));
        typeof(ArenaPrototype).GetField("cameraYaw", F).SetValue(arena, 0f);
        typeof(ArenaPrototype).GetField("cameraTravelScale", F).SetValue(arena, MovementCameraZoom.WalkFor(0));
        typeof(ArenaPrototype).GetMethod("UpdateCamera", F).Invoke(arena, null);
        Camera camera = (Camera)typeof(ArenaPrototype).GetField("cameraRig", F).GetValue(arena);
        camera.aspect = 16f / 9f;
        Bounds bounds = BoundsOf(angel.gameObject);
        details.Add("Angel visible bounds " + bounds + " camera " + camera.transform.position + " height " + angel.GetComponent<CharacterController>().height);
        // These start values lie outside any real viewport coordinate, so the first corner
        // replaces them.
        Vector2 min = new Vector2(100, 100), max = new Vector2(-100, -100);
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 (binary 101) gives the
            // corner center + (+x, −y, +z) extents.
            Vector3 p = bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            Vector3 v = camera.WorldToViewportPoint(p);
            min = Vector2.Min(min, v); max = Vector2.Max(max, v);
            Check(v.z > 0f, "Cuerpo detras de camara");
        }
        details.Add("Viewport bounds " + min + " .. " + max);
        // Viewport coordinates run 0..1, so all eight corners inside means the bounding box is
        // fully in frame.
        Check(min.x >= 0f && max.x <= 1f && min.y >= 0f && max.y <= 1f, "Angel aun recortado en encuadre neutral");
        Save(camera, "-angel");
        GameObject prefab = Instantiate(Resources.Load<GameObject>("RocketLuncher6"));
        prefab.transform.position = new Vector3(16000f, 16000f, 16000f);
        GameObject missile = prefab.GetComponent<RocketLuncherVisual>().Shot(0);
        missile.transform.position = prefab.transform.position + Vector3.right * 10f;
        Bounds missileBounds = BoundsOf(missile);
        details.Add("Flight missile bounds " + missileBounds + " mesh vertices " + missile.GetComponent<MeshFilter>().sharedMesh.vertexCount + " scale " + missile.transform.localScale);
        foreach (MeshFilter filter in missile.GetComponentsInChildren<MeshFilter>())
            details.Add(filter.name + " local mesh " + filter.sharedMesh.bounds);
        GameObject missileCameraGo = new GameObject("Camara misil aislado"); Camera missileCamera = missileCameraGo.AddComponent<Camera>();
        missileCamera.clearFlags = CameraClearFlags.SolidColor; missileCamera.backgroundColor = new Color(0.08f, 0.09f, 0.13f);
        missileCamera.orthographic = true; missileCamera.aspect = 16f / 9f;
        missileCamera.nearClipPlane = 0.001f; missileCamera.farClipPlane = 100f;
        // The half-height is 0.65 of the bounds diagonal, and the camera stands three diagonals
        // away, first on +x and then on −z.
        missileCamera.orthographicSize = missileBounds.size.magnitude * 0.65f;
        Light light = new GameObject("Luz").AddComponent<Light>(); light.type = LightType.Directional; light.intensity = 2f;
        missileCamera.transform.position = missileBounds.center + Vector3.right * missileBounds.size.magnitude * 3f;
        missileCamera.transform.LookAt(missileBounds.center); light.transform.rotation = missileCamera.transform.rotation;
        Save(missileCamera, "-misil-lateral");
        missileCamera.transform.position = missileBounds.center + Vector3.back * missileBounds.size.magnitude * 3f;
        missileCamera.transform.LookAt(missileBounds.center); light.transform.rotation = missileCamera.transform.rotation;
        Save(missileCamera, "-misil-trasero");
        Destroy(prefab); Destroy(missile); Destroy(missileCameraGo); Destroy(light.gameObject);
    }
}
