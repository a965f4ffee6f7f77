/*
 * Runs only in a player build started with the lateral-drive flag and an output path. It checks
 * the pure lateral-travel maths, then drives the live player mech in the arena. Through reflection
 * it sets private camera and aim fields and calls private camera and weapon methods. It writes
 * PASS or FAIL with counts and messages, then quits with the matching exit code. Any logged error,
 * exception or assert captured through the log hook also fails the run, and the player's saved
 * profile is swapped for a copy during the test and then put back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>Limited local proof for ADR229: mouse priority plus full W/A/S/D lateral travel.</summary>
public sealed class MousePrioritySmokeCheck : MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        if (Application.isEditor) return;
        string[] arguments = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(arguments, "-lanratix-lateral-drive-smoke");
        if (index < 0 || index + 1 >= arguments.Length) return;
        MousePrioritySmokeCheck check = new GameObject("Prueba movimiento lateral")
            .AddComponent<MousePrioritySmokeCheck>();
        check.output = arguments[index + 1];
        // Hooked before any scene loads so errors raised during scene start are recorded; Start
        // removes the hook before quitting.
        Application.logMessageReceived += check.Log;
    }

    private string output;
    private readonly List<string> errors = new List<string>();
    private int checks;

    private void Log(string message, string stack, LogType type)
    {
        // Ignores only the PlayerPrefs store failure raised from BeaconMode.Awake; any other
        // exception, error or assert becomes a failure entry.
        if (type == LogType.Exception && message.StartsWith("PlayerPrefsException: Could not store preference value")
            && stack.Contains("BeaconMode.Awake")) return;
        if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
            errors.Add(message + "\n" + stack);
    }

    private void Check(bool value, string message)
    {
        checks++;
        if (!value) errors.Add(message);
    }

    private const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Looks up an instance non-public field on the object's runtime type; a wrong name gives null
    /// from GetField and throws.
    /// </summary>
    private void Set(object o, string key, object value)
    {
        o.GetType().GetField(key, F).SetValue(o, value);
    }

    /// <summary>
    /// Order matters: camera fields first, then UpdateCamera, then the aim ray built from that
    /// camera, then weapon orientation from that ray.
    /// </summary>
    private void Aim(ArenaPrototype a, float yaw)
    {
        Set(a, "cameraYaw", yaw);
        Set(a, "aim", new Vector2(yaw, 8));
        typeof(ArenaPrototype).GetMethod("UpdateCamera", F).Invoke(a, null);
        Ray ray = (Ray)typeof(ArenaPrototype).GetMethod("WeaponAimRay", F).Invoke(a, null);
        typeof(ArenaPrototype).GetMethod("OrientWeapons", F).Invoke(a, new object[] { ray });
    }

    private IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        IEnumerator run = Run();
        // Steps Run by hand because C# forbids yield return inside a try with a catch; an
        // exception thrown by Run is recorded and ends the loop so the report is still written.
        while (true) { bool proceed; try { proceed = run.MoveNext(); }
            catch (Exception exception) { errors.Add(exception.ToString()); break; }
            if (!proceed) break;
            yield return run.Current;
        }
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nVersion: " + Application.version
            + "\nComprobaciones: " + checks + "\nErrores: " + errors.Count + "\n" + string.Join("\n", errors));
        Application.logMessageReceived -= Log;
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }

    private IEnumerator Run()
    {
        // 6 yaws × 9 inputs give 108 checks. Turning the result back by -yaw must equal (z, 0, x)
        // clamped to length 1, so forward input x maps to local z and strafe input z to local x;
        // e.g. x = z = 1 expects about (0.707, 0, 0.707).
        foreach (float yaw in new[] { 0f, 45f, 90f, 180f, 270f, 359f })
            foreach (float x in new[] { -1f, 0f, 1f })
                foreach (float z in new[] { -1f, 0f, 1f })
                {
                    Vector3 d = MechDrive.LateralTravel(yaw, x, z);
                    Check(d.magnitude <= 1.00001f, "Diagonal aumenta velocidad");
                    Vector3 local = Quaternion.Euler(0, -yaw, 0) * d;
                    Check(Vector3.Distance(local, Vector3.ClampMagnitude(new Vector3(z, 0, x), 1)) < .001f,
                        "Movimiento vertical");
                }
        // At yaw 90, forward travel points to world +X; at yaw 0, strafing points along ±X.
        Check(Vector3.Dot(MechDrive.LateralTravel(90, 1, 0), Vector3.right) > .99f, "W no sigue rumbo raton");
        Check(Vector3.Dot(MechDrive.LateralTravel(90, -1, 0), Vector3.left) > .99f, "S no sigue rumbo raton");
        Check(Vector3.Dot(MechDrive.LateralTravel(0, 0, -1), Vector3.left) > .99f, "A no es lateral");
        Check(Vector3.Dot(MechDrive.LateralTravel(0, 0, 1), Vector3.right) > .99f, "D no es lateral");

        BeaconMode mode = FindAnyObjectByType<BeaconMode>();
        ArenaPrototype arena = mode.Arena;
        PracticeTarget owner = mode.Human.Mech;
        HangarProfile saved = mode.Human.Profile;
        // The saved profile's JSON is stored so that the final check can show the test copy left
        // the original unchanged.
        string beforeProfile = JsonUtility.ToJson(saved);
        HangarProfile p = saved.Copy();
        p.UnlockedSlots = 5; p.OwnedMechs = new bool[13];
        for (int i = 0; i < p.OwnedMechs.Length; i++) p.OwnedMechs[i] = true;
        mode.Human.Profile = p;
        CharacterController controller = owner.GetComponent<CharacterController>();
        // The controller is disabled while the test sets positions by hand; origin is placed far
        // from the arena, at 15000, 1000, 15000.
        controller.enabled = false;
        Vector3 origin = new Vector3(15000, 1000, 15000);
        owner.transform.position = origin; mode.Human.Spawn = origin;
        Camera camera = (Camera)typeof(ArenaPrototype).GetField("cameraRig", F).GetValue(arena);
        Transform upper = (Transform)typeof(ArenaPrototype).GetField("turret", F).GetValue(arena);
        foreach (int id in new[] { 3, 7, 5, 6, 1, 0, 2 })
        {
            p.Equipped = new bool[13]; p.Equipped[id] = true; mode.Human.CurrentSlot = id;
            arena.Loadout.Select(id);
            // HP is set through reflection so every mount starts each run with a very large health
            // value.
            typeof(PracticeTarget).GetProperty("HP").SetValue(owner, 1000000);
            owner.transform.position = origin; owner.transform.rotation = Quaternion.identity;
            Aim(arena, 0); yield return null;
            // Twenty strafe steps of 0.12 move 2.4 units, so the later check expects x to fall
            // more than 2 below origin.
            for (int i = 0; i < 20; i++)
            {
                Vector3 d = arena.ChassisDirection(0, -1, .05f);
                Check(d.x < -.99f && Mathf.Abs(d.z) < .01f, "A no desplaza a izquierda " + id);
                owner.transform.position += d * .12f;
                Aim(arena, 0); yield return null;
            }
            Check(owner.transform.position.x < origin.x - 2f, "A no mueve sin W " + id);
            // The legs must face 270° toward the strafe while the camera stays at yaw 0 and the
            // torso stays facing forward.
            Check(Mathf.Abs(Mathf.DeltaAngle(owner.transform.eulerAngles.y, 270)) < .1f, "Piernas no se orientan al desplazamiento " + id);
            Check(Mathf.Abs(Mathf.DeltaAngle(camera.transform.eulerAngles.y, 0)) < .1f, "A gira camara " + id);
            Check(Vector3.Dot(upper.forward, Vector3.forward) > .95f, "Torso pierde objetivo al desplazarse " + id);
            foreach (StarterMountFollow follow in owner.GetComponentsInChildren<StarterMountFollow>())
            {
                follow.Sync();
                // After Sync, each follower's pin, converted to world space, must lie within 0.02
                // of its socket.
                Check(follow.Socket == null || Vector3.Distance(follow.transform.TransformPoint(follow.PinInWeapon)
                    , follow.Socket.position) < .02f, "Arma se separa del torso " + id);
            }
            Aim(arena, 90);
            Check(Vector3.Dot(arena.ChassisDirection(1, 0, .05f), Vector3.right) > .99f, "W no cambia de rumbo con raton " + id);
            Check(Vector3.Dot(arena.ChassisDirection(-1, 0, .05f), Vector3.left) > .99f, "S no cambia con raton " + id);
            // With the mouse at yaw 90, D must map to world back, because strafing follows the aim
            // heading.
            Check(Vector3.Dot(arena.ChassisDirection(0, 1, .05f), Vector3.back) > .99f, "D se anula con torso girado " + id);
            Check(Mathf.Abs(arena.ChassisDirection(1, 1, .05f).magnitude - 1) < .001f, "Diagonal mas rapida " + id);
            Vector3 kept = owner.transform.position; float keptYaw = owner.transform.eulerAngles.y;
            Aim(arena, 180);
            // With zero input and the mouse turned to 180, the direction must be zero and the body
            // must neither move nor turn.
            Check(arena.ChassisDirection(0, 0, 1) == Vector3.zero && owner.transform.position == kept
                && Mathf.Abs(Mathf.DeltaAngle(keptYaw, owner.transform.eulerAngles.y)) < .01f, "Raton mueve piernas en reposo " + id);
        }
        owner.transform.position = origin; owner.transform.rotation = Quaternion.identity; Aim(arena, 0);
        controller.enabled = true;
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = origin + new Vector3(-4, 3, 0);
        wall.transform.localScale = new Vector3(.5f, 20, 40);
        // Re-enables the controller and syncs transforms so the moved body and the new wall are
        // seen by physics before Move runs.
        Physics.SyncTransforms();
        // The wall is 0.5 thick at x − 4, so its face is at x − 3.75; fifty 0.12 steps try 6
        // units, and the mech must stop between 3.8 and 1.5 units from origin.
        for (int i = 0; i < 50; i++) controller.Move(arena.ChassisDirection(0, -1, .02f) * .12f);
        Check(owner.transform.position.x > origin.x - 3.8f && owner.transform.position.x < origin.x - 1.5f,
            "Desplazamiento lateral atraviesa pared");
        controller.enabled = false; Destroy(wall);
        owner.Paralyze(1);
        float stunYaw = owner.transform.eulerAngles.y;
        Check(arena.ChassisDirection(1, 1, 1) == Vector3.zero && owner.transform.eulerAngles.y == stunYaw,
            "Inmovilizacion no bloquea desplazamiento lateral");
        // Clears the stun from Paralyze through reflection so the mech is not left stunned.
        Set(owner, "stunnedUntil", -1f);
        mode.Human.Profile = saved;
        Check(JsonUtility.ToJson(saved) == beforeProfile, "Prueba modifica progreso");
    }
}
