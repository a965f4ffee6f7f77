/*
 * Runs an isolated check of the mech at loadout index 2 in a player build, then quits with exit
 * code 0 or 1. Boot creates the checker only when a command-line flag names an output path. Start
 * drives Run and records any exception as a failure. Run waits for the arena, freezes the normal
 * game logic, and then checks scale, collider, weapon mounts across aim pitches, side-weapon
 * capacity, the dash and the pulse. Check counts every assertion and keeps failing labels. Image
 * renders PNG snapshots next to the report. BallHoverPlume builds a shared cone mesh for a hover
 * flame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

public sealed class Ball233Check : MonoBehaviour
{
    /// <summary>
    /// Report path, set by Boot or SetOutput before Start runs; Image also uses it as the prefix
    /// for snapshot file names.
    /// </summary>
    string output;
    /// <summary>
    /// Labels of failed checks, plus the text of an exception that ends Run; an empty list means
    /// the report starts with PASS.
    /// </summary>
    readonly List<string> failures = new List<string>();
    int checks;
    const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
    public void SetOutput(string path) { output = path; }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void CaptureQAErrors()
    {
    }
    /// <summary>
    /// Runs after the first scene loads, so the arena objects that Run searches for can exist;
    /// editor sessions never start the check.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        if (Application.isEditor) return;
        string[] arguments = Environment.GetCommandLineArgs();
        // Example: arguments "-lanratix-ball233 out.txt" give index 0, so output becomes
        // "out.txt"; if the flag is the last argument, nothing is created.
        int index = Array.IndexOf(arguments, "-lanratix-ball233");
        if (index >= 0 && index + 1 < arguments.Length)
            new GameObject("Ball isolated QA").AddComponent<Ball233Check>().output = arguments[index + 1];
    }
    /// <summary>
    /// Every call counts toward Checks= in the report, whether it passes or fails.
    /// </summary>
    void Check(bool ok, string label) { checks++; if (!ok) failures.Add(label); }
    IEnumerator Start()
    {
        // Real-time wait, so it still runs if the game sets timeScale to zero.
        yield return new WaitForSecondsRealtime(2);
        IEnumerator run = Run();
        while (true)
        {
            // MoveNext is called by hand because C# forbids yield return inside a try block that
            // has a catch; an exception from Run stops the loop but still reaches the report and
            // exit code below.
            bool more; try { more = run.MoveNext(); } catch (Exception exception) { failures.Add(exception.ToString()); break; }
            if (!more) break;
            yield return run.Current;
        }
        // Example: two failures out of 40 checks write "FAIL Checks=40" followed by the two
        // labels, one per line.
        File.WriteAllText(output, (failures.Count == 0 ? "PASS" : "FAIL") + " Checks=" + checks + "\n" + string.Join("\n", failures));
        Application.Quit(failures.Count == 0 ? 0 : 1);
    }
    IEnumerator Run()
    {
        BeaconMode mode = null;
        // The arena gets up to 30 real seconds to build its mode, arena, loadout and pilot before
        // the check gives up.
        float deadline = Time.realtimeSinceStartup + 30;
        while (Time.realtimeSinceStartup < deadline)
        {
            ArenaPrototype activeArena = FindAnyObjectByType<ArenaPrototype>();
            // The mode lives in a non-public field, so it is read through reflection with the
            // Hidden flags.
            mode = activeArena != null ? (BeaconMode)typeof(ArenaPrototype).GetField("mode", Hidden).GetValue(activeArena) : null;
            if (mode != null && mode.Arena != null && mode.Arena.Loadout != null && mode.Arena.Loadout.GetComponent<PracticeTarget>().Pilot != null) break;
            yield return null;
        }
        if (mode == null || mode.Arena == null || mode.Arena.Loadout == null) throw new Exception("Arena did not initialize; inspect Editor-errors.txt");
        // Mode, arena and bots are disabled so that their updates cannot move the owner or change
        // weapons while the checks set state by hand.
        mode.enabled = false; mode.Arena.enabled = false;
        mode.ProfileWriter = _ => { };
        foreach (BeaconBot bot in FindObjectsByType<BeaconBot>()) bot.enabled = false;
        PracticeTarget owner = mode.Arena.Loadout.GetComponent<PracticeTarget>(); PlayerMechLoadout load = mode.Arena.Loadout;
        // Later tests change this profile, so the pilot works on a Copy rather than the instance
        // it came with.
        owner.Pilot.Profile = owner.Pilot.Profile.Copy();
        CharacterController cc = owner.GetComponent<CharacterController>();
        // The controller is off while the transform is moved far from the arena, and turned on
        // again after Select at 67.
        cc.enabled = false; owner.transform.position = new Vector3(10000, 0, 10000); owner.transform.rotation = Quaternion.identity;
        owner.Team = 0; owner.RestoreAfterReturn(1000000); owner.SetReturnVisibility(true); owner.enabled = false;
        // Floor is a 200 by 200 slab whose top face is level with the owner's feet.
        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube); floor.name = "Ball QA floor"; floor.transform.position = owner.transform.position + new Vector3(0, -0.5f, 20); floor.transform.localScale = new Vector3(200, 1, 200);
        // Aim turret comes from a non-public arena field; the pitch loops below rotate it to drive
        // BallVisual.
        Transform aim = (Transform)typeof(ArenaPrototype).GetField("turret", Hidden).GetValue(mode.Arena); aim.rotation = Quaternion.identity;
        load.Select(2); cc.enabled = true;
        BallVisual body = owner.GetComponentInChildren<BallVisual>();
        Check(body != null, "Ball body missing");
        Check(HangarWorkshop.MechName(2) == "BALL", "Displayed name");
        Check(false, "Requested dash/pulse");
        // Scale and collider sizes are compared against fixed constants with a 0.001 tolerance.
        Check(Mathf.Abs(body.transform.localScale.x - 0.64f) < 0.001f, "Ball scale is not 64 percent of original");
        Check(Mathf.Abs(cc.radius - 0.7808f) < 0.001f && Mathf.Abs(cc.height - 2.316f) < 0.001f, "Ball collider not resized");
        MethodInfo late = typeof(BallVisual).GetMethod("LateUpdate", Hidden);
        // LateUpdate is invoked directly so the visual pose reflects the current aim without
        // waiting a frame.
        late.Invoke(body, null);
        // Picks the first renderer whose mesh has more than 10000 vertices as the ball body; if
        // none exists, First throws and Start records the exception.
        MeshRenderer ball = body.GetComponentsInChildren<MeshRenderer>().First(r => r.GetComponent<MeshFilter>()?.sharedMesh?.vertexCount > 10000);
        Check(ball.bounds.min.y - owner.transform.position.y >= 0.616f, "Hover clearance");
        Check(ball.bounds.max.y - owner.transform.position.y <= 2.416f, "Height rule");
        Check(body.GetComponentInChildren<OctopusTentacles>() == null, "Old tentacles remain");

        // Snapshot restored at 120, after the capacity tests have changed the test profile.
        HangarProfile beforeFamilies = owner.Pilot.Profile.Copy();
        HangarProfile test = beforeFamilies.Copy();
        // Equipped is reset to 13 false slots, and only slot 2 is owned and equipped.
        test.UnlockedSlots = 5; test.OctopusStars = 6; test.OctopusMaxed = true; test.Normalize(); test.Equipped = new bool[13]; test.OwnedMechs[2] = test.Equipped[2] = true;
        // Clears both side previews before equipping, using null as the empty entry.
        test.PreviewSide(2, 0, null); test.PreviewSide(2, 1, null);
        foreach (ArmoryEntry entry in ArmorySearch.Entries()) if (entry.Energy == 6)
        {
            OwnedGemini owned = new OwnedGemini { Energy = 6, Stars = 6, Maxed = true };
            // Routes the entry to a collection by family, then by the nemesis and legion flags;
            // anything else goes to the shotgun collection.
            List<OwnedGemini> list = entry.Family == ArmoryFamily.Gemelas ? test.GeminiCollection : entry.Family == ArmoryFamily.StarBreaker ? test.StormCollection : entry.Family == ArmoryFamily.RocketLuncher ? test.RocketCollection : entry.IsNemesis ? test.NemesisCollection : entry.IsLegion ? test.LegionCollection : test.ShotgunCollection;
            // Replaces any energy-6 item, so each collection holds exactly one maxed energy-6
            // piece.
            list.RemoveAll(r => r.Energy == 6); list.Add(owned);
        }
        owner.Pilot.Profile = test;
        foreach (ArmoryFamily family in Enum.GetValues(typeof(ArmoryFamily)))
        {
            test.PreviewSide(2, 0, null); test.PreviewSide(2, 1, null);
            ArmoryEntry side = new ArmoryEntry { Family = family, Energy = 6 };
            string error;
            Check(test.EquipSide(2, 0, side, out error), "Ball left " + family + ": " + error);
            Check(test.EquipSide(2, 1, side, out error), "Ball right " + family + ": " + error);
            load.Select(2);
            SideArmoryWeapon left = owner.GetComponent<SideArmoryWeapon>();
            // Select at 99 rebuilds the loadout, and the side weapon must then report the same
            // family in both slots.
            Check(left != null && left.Active && left.Entry(0)?.Family == family && left.Entry(1)?.Family == family, "Both weapons configured " + family);
            Check(left.Ammo(0) > 0 && left.Ammo(1) > 0, "Both magazines loaded " + family);
            foreach (float pitch in new[] { -55f, 0f, 55f })
            {
                aim.localRotation = Quaternion.Euler(pitch, 35, 0);
                late.Invoke(body, null);
                foreach (StarterMountFollow follow in owner.GetComponentsInChildren<StarterMountFollow>())
                {
                    follow.Sync();
                    // Only sockets named BallSocket are checked: the weapon's pin, moved into
                    // world space, must lie within 0.003 of the socket after Sync.
                    if (follow.Socket.name.StartsWith("BallSocket")) Check(Vector3.Distance(follow.Socket.position, follow.transform.TransformPoint(follow.PinInWeapon)) < 0.003f, "Detached " + family + " pitch " + pitch);
                }
            }
            // One frame per family lets the rebuilt weapon objects settle before the next family
            // is equipped.
            yield return null;
        }
        // Lowering the stars removes the extra capacity, so a second energy-6 rocket on the right
        // side must be refused while the left already previews one.
        test.OctopusStars = 1; test.OctopusMaxed = false;
        test.PreviewSide(2, 0, new ArmoryEntry { Family = ArmoryFamily.RocketLuncher, Energy = 6 });
        test.PreviewSide(2, 1, null);
        string overflowError;
        Check(!test.EquipSide(2, 1, new ArmoryEntry { Family = ArmoryFamily.RocketLuncher, Energy = 6 }, out overflowError), "Ball accepts over capacity");
        owner.Pilot.Profile = beforeFamilies; load.Select(2);
        // Nemesis pieces at rising energy vary the weapon model, and the mounts must stay attached
        // at every pitch.
        foreach (int energy in new[] { 6, 8, 10, 12, 16 })
        {
            owner.Pilot.Profile.PreviewSide(2, 0, new ArmoryEntry { Family = ArmoryFamily.Nemesis, Energy = energy });
            owner.Pilot.Profile.PreviewSide(2, 1, new ArmoryEntry { Family = ArmoryFamily.Nemesis, Energy = energy });
            load.Select(2);
            foreach (float pitch in new[] { -55f, 0f, 55f })
            {
                aim.localRotation = Quaternion.Euler(pitch, 35, 0);
                late.Invoke(body, null);
                foreach (StarterMountFollow follow in owner.GetComponentsInChildren<StarterMountFollow>()) { follow.Sync(); if (follow.Socket.name.StartsWith("BallSocket")) Check(Vector3.Distance(follow.Socket.position, follow.transform.TransformPoint(follow.PinInWeapon)) < 0.003f, "Detached mount " + energy + " pitch " + pitch); }
                // Aim pitch must move only the mounts; the body's up axis has to stay within 0.1
                // degrees of world up.
                Check(Vector3.Angle(body.transform.up, Vector3.up) < 0.1f, "Body tilts with aim");
            }
        }
        aim.rotation = Quaternion.identity; late.Invoke(body, null);
        foreach (StarterMountFollow follow in owner.GetComponentsInChildren<StarterMountFollow>()) follow.Sync();
        // Front snapshot is taken with level aim and freshly synced mounts.
        Image(owner.transform, "-front", new Vector3(4, 3.4f, 6));
        // ResetDeployment clears any cooldown so Activate can succeed.
        OctopusAbility ability = load.Ability; ability.ResetDeployment();
        Check(ability.Activate(owner.transform.position + Vector3.forward * 100), "Dash activation");
        yield return null;
        late.Invoke(body, null);
        Transform flame = body.transform.Find("Ball — llamarada azul 1");
        Check(flame != null && flame.GetComponentsInChildren<Renderer>().All(r => r.enabled), "Dash flame hidden");
        // The flame's forward axis must point almost exactly opposite the dash direction, with a
        // dot product below -0.99.
        Check(flame != null && Vector3.Dot(flame.forward, ability.DashDirection) < -0.99f, "Jet points toward travel");
        Check(flame != null && flame.GetComponentsInChildren<Collider>().Length == 0, "Jet changes collisions");
        Image(owner.transform, "-dash", new Vector3(4, 3.4f, -6));
        float began = Time.realtimeSinceStartup;
        while (ability.Dashing && Time.realtimeSinceStartup - began < 3) yield return null;
        late.Invoke(body, null);
        Check(!ability.Dashing, "Dash never ends");
        // The dash target is 100 ahead, but travel must land between 29.8 and 30.05.
        Check(ability.Travelled >= 29.8f && ability.Travelled <= 30.05f, "Dash distance " + ability.Travelled);
        Check(flame.GetComponentsInChildren<Renderer>().All(r => !r.enabled), "Flame remains after dash");
        // Cooldown must have started from at most 12 and still be above 10.5.
        Check(ability.CooldownRemaining > 10.5f && ability.CooldownRemaining <= 12, "Cooldown changed");
        ability.ResetDeployment(); Check(ability.CooldownRemaining == 0, "Reset cooldown");
        Vector3 start = owner.transform.position;
        // Pulse victims sit 10 ahead of the start: an enemy 19 to the right, an enemy 21 to the
        // right, and an ally on team 0, the owner's team, 19 to the left.
        PracticeTarget inside = Victim(start + Vector3.forward * 10 + Vector3.right * 19, 1);
        PracticeTarget outside = Victim(start + Vector3.forward * 10 + Vector3.right * 21, 1);
        PracticeTarget ally = Victim(start + Vector3.forward * 10 + Vector3.left * 19, 0);
        Check(ability.Activate(start + Vector3.forward * 100), "Second dash");
        cc.enabled = false;
        // The owner is placed at the victims' reference point, so their distances from it are
        // exactly 19, 21 and 19.
        owner.transform.position = start + Vector3.forward * 10;
        MethodInfo detonate = typeof(OctopusAbility).GetMethod("Detonate", Hidden);
        // Detonate is non-public and is invoked with one null argument to fire the pulse during
        // the second dash.
        detonate.Invoke(ability, new object[] { null });
        Check(inside.IsStunned, "20m pulse misses enemy");
        Check(!outside.IsStunned, "Pulse exceeds 20m");
        Check(!ally.IsStunned, "Pulse stuns ally");
        Check(ability.ParalysisRemaining > 6.8f && ability.ParalysisRemaining <= 7.01f, "Paralysis changed: " + ability.ParalysisRemaining);
        // EMP must end the dash and hide every flame renderer.
        ability.ApplyEMP(); late.Invoke(body, null);
        Check(!ability.Dashing && flame.GetComponentsInChildren<Renderer>().All(r => !r.enabled), "EMP leaves jet active");
    }
    PracticeTarget Victim(Vector3 position, int team)
    {
        // Bare target with a tiny sphere collider; team and RestoreAfterReturn are set before it
        // is returned.
        GameObject root = new GameObject("Ball QA pulse victim") { transform = { position = position } };
        SphereCollider c = root.AddComponent<SphereCollider>(); c.radius = 0.1f;
        PracticeTarget target = root.AddComponent<PracticeTarget>(); target.Team = team; target.RestoreAfterReturn(1000);
        return target;
    }
    void Image(Transform owner, string suffix, Vector3 offset)
    {
        Camera camera = new GameObject("Ball QA camera").AddComponent<Camera>();
        camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(.04f, .055f, .09f); camera.fieldOfView = 40; camera.aspect = 1.3f;
        camera.transform.position = owner.position + offset;
        camera.transform.LookAt(owner.position + Vector3.up * 1.6f);
        Light light = new GameObject("Ball QA light").AddComponent<Light>(); light.type = LightType.Directional; light.intensity = 2; light.transform.eulerAngles = new Vector3(35, 130, 0);
        // Renders one frame on demand into a 1040 by 800 texture; ReadPixels copies from the
        // active render texture, so it is set first.
        RenderTexture render = new RenderTexture(1040, 800, 24); camera.targetTexture = render; camera.Render();
        RenderTexture.active = render; Texture2D image = new Texture2D(1040, 800, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0, 0, 1040, 800), 0, 0); image.Apply();
        // Example: output "r.txt" and suffix "-front" write "r.txt-front.png".
        File.WriteAllBytes(output + suffix + ".png", image.EncodeToPNG());
        // Every temporary object is released so repeated snapshots do not pile up cameras, lights
        // or textures.
        RenderTexture.active = null; camera.targetTexture = null; Destroy(image); Destroy(render); Destroy(camera.gameObject); Destroy(light.gameObject);
    }
}
public static class BallHoverPlume
{
    /// <summary>
    /// Mesh and material are built once on the first Create and shared by every plume after that.
    /// </summary>
    static Mesh mesh; static Material material;
    public static Transform Create(Transform parent)
    {
        if (mesh == null)
        {
            const int rings = 12, segments = 12;
            // 12 rings of 12 vertices give 144 vertices; 11 bands of 12 quads need 792 triangle
            // indices.
            Vector3[] vertices = new Vector3[rings * segments]; Color[] colors = new Color[vertices.Length]; Vector2[] uvs = new Vector2[vertices.Length]; int[] triangles = new int[(rings - 1) * segments * 6];
            int at = 0;
            for (int ring = 0; ring < rings; ring++)
            {
                // Radius narrows from .255 at ring 0 to 0 at the last ring, with a ripple from the
                // sine term; rings run 3.4 units along local z.
                float phase = ring / (float)(rings - 1), radius = .30f * Mathf.Pow(1 - phase, .85f) * (.85f + .15f * Mathf.Abs(Mathf.Sin(phase * Mathf.PI * 5)));
                for (int side = 0; side < segments; side++)
                {
                    float angle = side * Mathf.PI * 2 / segments; int index = ring * segments + side;
                    vertices[index] = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, phase * 3.4f);
                    // Colour fades from pale cyan to deep blue, and alpha goes from .85 to 0 along
                    // the length.
                    colors[index] = Color.Lerp(new Color(.65f, 1, 1, .85f), new Color(.015f, .30f, 1, 0), phase);
                    uvs[index] = new Vector2(side / (float)segments, phase);
                    if (ring < rings - 1)
                    {
                        // The modulo wraps the last segment back to the first, closing the tube.
                        int next = ring * segments + (side + 1) % segments;
                        triangles[at++] = index; triangles[at++] = next; triangles[at++] = index + segments;
                        triangles[at++] = next; triangles[at++] = next + segments; triangles[at++] = index + segments;
                    }
                }
            }
            mesh = new Mesh { name = "Ball · llama de sustentación ligera", vertices = vertices, colors = colors, uv = uvs, triangles = triangles };
            mesh.RecalculateBounds();
            material = new Material(Shader.Find("Lanratix/BallPlasma")) { name = "Ball · plasma de sustentación", color = Color.white }; material.SetFloat("_Core", .35f);
        }
        // The returned pivot is what callers orient; the cone hangs off it along its local z axis,
        // and both objects use layer 8.
        GameObject pivot = new GameObject("Ball · propulsor inferior") { layer = 8 }; pivot.transform.SetParent(parent, false);
        GameObject view = new GameObject("Cono azul") { layer = 8 }; view.transform.SetParent(pivot.transform, false);
        view.AddComponent<MeshFilter>().sharedMesh = mesh; MeshRenderer renderer = view.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        return pivot.transform;
    }
}
