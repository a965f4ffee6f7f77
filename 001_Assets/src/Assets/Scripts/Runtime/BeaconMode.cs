using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Created only when the game is launched with "-lanratix-botidentity175" followed by a path. After
/// a two-second real-time wait, Start checks every arena bot's loadout switching. It writes PASS or
/// FAIL with the error to that path and quits with exit code 0 or 1.
/// </summary>
public sealed class BotMechIdentity175SmokeCheck : MonoBehaviour
{
    /// <summary>
    /// File path taken from the argument right after the flag. Start writes its single result line
    /// here.
    /// </summary>
    string output;
    /// <summary>
    /// Counts every Check call, including one that fails, and is reported in the PASS line.
    /// </summary>
    int checks;
    /// <summary>
    /// Runs once after the first scene loads. With "-lanratix-botidentity175 out.txt", index points
    /// at the flag and index + 1 at out.txt. If the flag is the last argument, no object is created
    /// and nothing runs.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        string[] arguments = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(arguments, "-lanratix-botidentity175");
        if (index >= 0 && index + 1 < arguments.Length)
        {
            new GameObject("Bot mech identity verification").AddComponent<BotMechIdentity175SmokeCheck>().output = arguments[index + 1];
        }
    }
    /// <summary>
    /// Counts first, then throws on a false value, so the first failing condition aborts the whole
    /// run and becomes the FAIL text caught in Start.
    /// </summary>
    void Check(bool value, string message)
    {
        checks++;
        if (!value)
        {
            throw new Exception(message);
        }
    }
    /// <summary>
    /// Reads a non-public instance field of the loadout by name through reflection and casts it to
    /// Transform. An unknown name makes GetField return null, so GetValue throws, which Start
    /// reports as FAIL.
    /// </summary>
    static Transform Body(PlayerMechLoadout loadout, string field)
    {
        return (Transform)typeof(PlayerMechLoadout).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(loadout);
    }
    System.Collections.IEnumerator Start()
    {
        // The real-time wait is unaffected by Time.timeScale and gives scene bots time to finish
        // their own start-up first.
        yield return new WaitForSecondsRealtime(2f);
        try
        {
            // Inactive bots are included, so disabled bots must also pass.
            BeaconBot[] bots = FindObjectsByType<BeaconBot>(FindObjectsInactive.Include);
            Check(bots.Length > 0, "No arena bots found");
            foreach (BeaconBot bot in bots)
            {
                PlayerMechLoadout loadout = bot.GetComponent<PlayerMechLoadout>();
                Check(loadout != null, "Bot has no loadout");
                Check(loadout.TeslaAvailable, "Bot never initialized HeilerTesla");
                Transform tesla = Body(loadout, "tesla");
                Transform original = Body(loadout, "original");
                Check(tesla != null && tesla.GetComponentInChildren<SkinnedMeshRenderer>(true) != null, "Tesla body geometry missing");
                // Slots 1 and 4 must both resolve to the Tesla body. Each is selected in turn and
                // must show Tesla geometry, hide the Angel body, report the Tesla label and have
                // healing enabled.
                foreach (int slot in new[] { 1, 4 })
                {
                    loadout.Select(slot);
                    Check(loadout.IsTesla && loadout.SelectedSlot == slot, "Tesla selection flags disagree");
                    Check(tesla.gameObject.activeSelf, "Tesla body not selected");
                    Check(original == null || !original.gameObject.activeSelf, "Angel body visible on Tesla selection");
                    Check(HangarWorkshop.MechName(slot) == "HEILER TESLA", "Tesla label mismatch");
                    Check(loadout.Healing != null && loadout.Healing.enabled, "Tesla healing not enabled");
                }
                // Switching back to slot 0 checks that the Tesla selection is undone, not just
                // applied.
                loadout.Select(0);
                Check(!loadout.IsTesla && !tesla.gameObject.activeSelf, "Tesla persists after selecting Angel");
                Check(original != null && original.gameObject.activeSelf, "Angel body missing after selection");
                Check(HangarWorkshop.MechName(0) == "ÁNGEL DE LA MUERTE", "Angel label mismatch");
            }
            // Reaching this line means no Check threw. The report records the total checks and the
            // bot count.
            File.WriteAllText(output, "PASS checks=" + checks + " bots=" + bots.Length + "\nBoth Tesla slots display Tesla geometry and healing; Angel selection restores Angel geometry; catalogue labels match selections.");
            Application.Quit(0);
        }
        catch (Exception error)
        {
            File.WriteAllText(output, "FAIL " + error);
            Application.Quit(1);
        }
    }
}

/// <summary>
/// Detects a mover that wants to move but makes no horizontal progress. Call Blocked every frame.
/// It returns true once movement stays within 0.15 units of the anchor for 1.2 seconds of
/// accumulated dt.
/// </summary>
public sealed class BotProgressWatch
{
    Vector3 anchor;
    float stalled;
    bool tracking;
    /// <summary>
    /// Clears tracking, so the next Blocked call re-anchors at whatever position it is given.
    /// </summary>
    public void Reset()
    {
        tracking = false;
        stalled = 0f;
    }
    /// <summary>
    /// Example with dt 0.1 and no motion: the first call anchors, and stalled grows by 0.1 per call
    /// until it reaches 1.2 after about twelve calls. Only then does the method return true.
    /// </summary>
    public bool Blocked(Vector3 position, bool wantsMove, float dt)
    {
        if (!wantsMove)
        {
            Reset();
            return false;
        }
        if (!tracking)
        {
            anchor = position;
            tracking = true;
        }
        Vector3 delta = position - anchor;
        // Vertical change is ignored, so bobbing or falling in place still counts as stalled.
        delta.y = 0f;
        // Comparing squared lengths avoids a square root. Moving farther than 0.15 re-anchors and
        // clears the timer, so progress is measured from the last point where real movement was
        // seen.
        if (delta.sqrMagnitude > .15f * .15f)
        {
            anchor = position;
            stalled = 0f;
            return false;
        }
        stalled += dt;
        if (stalled < 1.2f)
        {
            return false;
        }
        // Resetting after a report means true comes once per stall window rather than on every
        // following frame.
        Reset();
        return true;
    }
}
/// <summary>
/// Built only outside the editor when launched with the flag and a path. Places two allies near a
/// building wall, drives their Update by hand for ten seconds and requires them to reach the human.
/// It then tests TacticalNavigation.CanAdvance on synthetic ground, a wall and a gap far from the
/// arena.
/// </summary>
public sealed class BotStall214Check : MonoBehaviour
{
    string output;
    /// <summary>
    /// Lines are written in order to the output file. An exception ends the run and is appended
    /// here as an EXCEPTION line.
    /// </summary>
    readonly List<string> notes = new List<string>();
    const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        if (Application.isEditor) return;
        string[] a = Environment.GetCommandLineArgs();
        int at = Array.IndexOf(a, "-lanratix-botstall214");
        if (at >= 0 && at + 1 < a.Length)
        {
            new GameObject("Diagnostico bloqueo214").AddComponent<BotStall214Check>().output = a[at + 1];
        }
    }
    /// <summary>
    /// Run is stepped manually because C# forbids yield inside a try with catch. This way an
    /// exception thrown inside Run is caught, the notes gathered so far are still written, and the
    /// app quits. Quit uses the default exit code, so the outcome shows only in the notes.
    /// </summary>
    IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        IEnumerator steps = Run();
        while (true)
        {
            bool more;
            try { more = steps.MoveNext(); }
            catch (Exception error) { notes.Add("EXCEPTION " + error); break; }
            if (!more) break;
            // Forwards whatever Run yields, null here, so Unity resumes the loop on the next
            // frame.
            yield return steps.Current;
        }
        File.WriteAllText(output, string.Join("\n", notes));
        Application.Quit();
    }
    /// <summary>
    /// Teleports a target. The CharacterController is disabled during the move because an enabled
    /// controller can override a direct transform change. It is re-enabled afterwards, and fall
    /// motion is reset if that component exists.
    /// </summary>
    static void Put(PracticeTarget h, Vector3 p)
    {
        Collider collider = h.GetComponent<CharacterController>();
        collider.enabled = false;
        h.transform.position = p;
        h.RestoreAfterReturn(1000000);
        h.SetReturnVisibility(true);
        collider.enabled = true;
        h.GetComponent<MechFallMotion>()?.ResetMotion();
    }
    /// <summary>
    /// Reads a non-public instance field from the object's runtime type. It is used only to log bot
    /// internals.
    /// </summary>
    static object Field(object o, string name) => o.GetType().GetField(name, F).GetValue(o);
    System.Collections.IEnumerator Run()
    {
        // Mode and arena updates are switched off, and ProfileWriter is replaced with a no-op, so
        // the mode's own loop does not interfere with the scripted scenario.
        BeaconMode m = FindAnyObjectByType<BeaconMode>();
        m.enabled = false;
        m.Arena.enabled = false;
        m.ProfileWriter = p => { };
        m.Director.Mode = m;
        // Start is invoked by reflection only when no nodes exist yet, so navigation data is
        // available without running it twice.
        if (m.Nodes.Count == 0) typeof(BeaconMode).GetMethod("Start", F).Invoke(m, null);
        typeof(BeaconMode).GetProperty("IsBattleActive").SetValue(m, true);
        CoopTeamPlanner coop = m.GetComponent<CoopTeamPlanner>();
        if (coop != null) coop.enabled = false;
        // Every pilot's AI and controller is disabled, so the chosen allies move only through the
        // manual Update calls below. Put re-enables the controller for each mech it moves.
        foreach (PilotState s in m.Pilots)
        {
            BeaconBot off = s.Mech.GetComponent<BeaconBot>();
            if (off != null) off.enabled = false;
            s.Mech.GetComponent<CharacterController>().enabled = false;
        }
        DesertRelief relief = FindAnyObjectByType<DesertSurvey>().Relief;
        // Takes the first building with a six-point outline whose name contains "02". First throws
        // if there is none, and Start records that as an exception note.
        DesertBuilding aim = FindObjectsByType<DesertBuilding>().First(item => item.Outline.Length == 6 && item.name.Contains("02"));
        Vector2 left = aim.Outline[1], right = aim.Outline[2];
        Vector2 along = (right - left).normalized;
        // Rotates along by -90 degrees: along (1,0) gives beyond (0,-1). This is perpendicular to
        // the wall edge from outline point 1 to point 2.
        Vector2 beyond = new Vector2(along.y, -along.x);
        Vector2 wallCenter = (left + right) * .5f;
        PilotState human = m.Human;
        // The human stands 15 units out from the middle of that edge, 0.08 above the relief
        // height, facing away from the wall.
        Vector3 hpos = new Vector3(wallCenter.x + beyond.x * 15f, 0f, wallCenter.y + beyond.y * 15f);
        hpos.y = relief.Height(hpos.x, hpos.z) + .08f;
        Put(human.Mech, hpos);
        human.Mech.transform.rotation = Quaternion.LookRotation(new Vector3(beyond.x, 0f, beyond.y));
        notes.Add("Version " + Application.version + " mural edge " + left + " -> " + right + " human " + hpos + " walkable " + m.Navigation.WalkableCount);
        Vector3? closest = null;
        // Probes a 6 × 3 grid: 0.75 to 2.4 units out from the wall, shifted -2, 0 and 2 along it.
        // The first probe with no route to the human becomes the allies' start, so they begin
        // where routing fails.
        foreach (float step in new[] { .75f, .9f, 1.1f, 1.4f, 1.8f, 2.4f })
            foreach (float slide in new[] { -2f, 0f, 2f })
            {
                Vector2 ground = wallCenter + beyond * step + along * slide;
                Vector3 probe = new Vector3(ground.x, relief.Height(ground.x, ground.y) + .08f, ground.y);
                var pathAttempt = m.Navigation.Route(probe, hpos);
                Vector3 escapeAttempt = m.Navigation.EscapePoint(probe, hpos, 0);
                notes.Add("PROBE " + probe + " clearance " + step + " path " + pathAttempt.Count + " escape " + escapeAttempt);
                if (pathAttempt.Count == 0 && closest == null) closest = probe;
            }
        // Takes the first two non-human pilots on the human's team.
        PilotState[] team = m.Pilots.Where(p => p.Team == human.Team && !p.IsHuman).Take(2).ToArray();
        // If every probe found a route, the start falls back to 1.1 units out from the wall
        // centre.
        Vector3 origin0 = closest ?? new Vector3(wallCenter.x + beyond.x * 1.1f, 0f, wallCenter.y + beyond.y * 1.1f);
        origin0.y = relief.Height(origin0.x, origin0.z) + .08f;
        for (int index = 0; index < 2; index++)
        {
            PilotState pilot = team[index];
            pilot.Profile = pilot.Profile.Copy();
            // Slot 1 is granted, then set on both the pilot state and the loadout so the two
            // agree.
            pilot.Profile.OwnedMechs[1] = true;
            pilot.CurrentSlot = 1;
            pilot.Mech.GetComponent<PlayerMechLoadout>().Select(1);
            // The second ally starts 1.5 units along the wall from the first, so both begin side
            // by side against it.
            Vector3 offset = origin0 + new Vector3(along.x, 0f, along.y) * index * 1.5f;
            offset.y = relief.Height(offset.x, offset.z) + .08f;
            Put(pilot.Mech, offset);
            pilot.Mech.LastHitAt = -100f;
            pilot.Mech.GetComponent<BeaconBot>().ResetCoop(123);
            m.QuickMessage(human, 4, null, pilot, true);
        }
        // Start positions are recorded after placement so the result measures only movement made
        // during the loop.
        Vector3[] origins = team.Select(p => p.Mech.transform.position).ToArray();
        var update = typeof(BeaconBot).GetMethod("Update", F);
        // Bots are disabled, so Update is invoked by reflection every frame for ten seconds of
        // game time.
        float end = Time.time + 10;
        float nextLog = 0;
        while (Time.time < end)
        {
            foreach (PilotState pilot in team) update.Invoke(pilot.Mech.GetComponent<BeaconBot>(), null);
            // Logs each ally's state once per game-time second rather than every frame.
            if (Time.time >= nextLog)
            {
                nextLog = Time.time + 1;
                foreach (PilotState pilot in team)
                {
                    BeaconBot bot = pilot.Mech.GetComponent<BeaconBot>();
                    notes.Add("LIVE " + Time.time.ToString("F1") + " " + pilot.Name + " pos " + pilot.Mech.transform.position + " task " + bot.Task + " goal " + Field(bot, "goal") + " path " + ((List<Vector3>)Field(bot, "path")).Count + " waypoint " + Field(bot, "waypoint") + " escape " + Field(bot, "escapeGoal") + " assigned " + bot.Assigned);
                }
            }
            yield return null;
        }
        for (int index = 0; index < 2; index++)
        {
            float displacement = Vector3.Distance(origins[index], team[index].Mech.transform.position);
            float distance = Vector3.Distance(hpos, team[index].Mech.transform.position);
            notes.Add("RESULT " + team[index].Name + " displacement " + displacement.ToString("F2") + " distance to pilot " + distance.ToString("F2"));
            // Each ally must have moved at least 5 units and ended within 10 of the human. For
            // example, moving 6 units but ending 12 away still throws.
            if (displacement < 5 || distance > 10) throw new Exception("El aliado no acudio tras la orden");
        }
        // Synthetic test geometry sits far from the arena at x and z 16000.
        Vector3 witnessBase = new Vector3(16000f, 100f, 16000f);
        GameObject witnessGround = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // A 12 × 1 × 12 cube centred 0.5 below the base puts its top face at the base height. Both
        // endpoints lie 2 units to either side, 0.08 above it.
        witnessGround.transform.position = witnessBase + Vector3.down * .5f;
        witnessGround.transform.localScale = new Vector3(12f, 1f, 12f);
        // Syncs transforms so physics queries see the new colliders before the next simulation
        // step.
        Physics.SyncTransforms();
        if (!TacticalNavigation.CanAdvance(witnessBase + Vector3.left * 2f + Vector3.up * .08f,
            witnessBase + Vector3.right * 2f + Vector3.up * .08f)) throw new Exception("Rechaza suelo despejado");
        notes.Add("PASS suelo despejado");
        // A wall 0.4 thick in x, 4 tall from the ground top and 8 long in z crosses the line
        // between the two endpoints.
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = witnessBase + Vector3.up * 2f;
        wall.transform.localScale = new Vector3(.4f, 4f, 8f);
        Physics.SyncTransforms();
        if (TacticalNavigation.CanAdvance(witnessBase + Vector3.left * 2f + Vector3.up * .08f,
            witnessBase + Vector3.right * 2f + Vector3.up * .08f)) throw new Exception("Atajo atraviesa pared");
        notes.Add("PASS no atraviesa pared");
        // Deactivating the wall and ground leaves only the platforms for the gap test.
        wall.SetActive(false);
        witnessGround.SetActive(false);
        // Platforms 2 wide centred at x = ±3 cover 2 to 4 and -4 to -2. This leaves a floorless
        // gap from -2 to 2, while the endpoints at ±3 stand on the platforms.
        foreach (int side in new[] { -1, 1 })
        {
            GameObject platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            platform.transform.position = witnessBase + Vector3.right * side * 3f + Vector3.down * .5f;
            platform.transform.localScale = new Vector3(2f, 1f, 8f);
        }
        Physics.SyncTransforms();
        if (TacticalNavigation.CanAdvance(witnessBase + Vector3.left * 3f + Vector3.up * .08f,
            witnessBase + Vector3.right * 3f + Vector3.up * .08f)) throw new Exception("Atajo cruza hueco sin suelo");
        notes.Add("PASS no cruza hueco");
        notes.Add("PASS regresion bloqueo de dos aliados y obstaculos");
    }
}
/// <summary>
/// Launched by flag outside the editor. Puts the player on a test bridge and checks that the camera
/// rises when aiming down and settles back when aiming forward. Errors from checks and from the log
/// decide PASS or FAIL and the exit code.
/// </summary>
public sealed class BridgeCameraSmokeCheck : MonoBehaviour
{
    /// <summary>
    /// Holds both failed checks and logged errors, exceptions and asserts. Any entry makes the run
    /// FAIL.
    /// </summary>
    readonly List<string> errors = new List<string>();
    string output;
    int checks;
    const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        if (Application.isEditor) return;
        string[] arguments = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(arguments, "-lanratix-bridge-camera-smoke");
        if (index < 0 || index + 1 >= arguments.Length) return;
        BridgeCameraSmokeCheck check = new GameObject("Prueba cámara puente").AddComponent<BridgeCameraSmokeCheck>();
        check.output = arguments[index + 1];
        // Subscribing at boot also captures errors raised during scene start. Start unsubscribes
        // before quitting.
        Application.logMessageReceived += check.Log;
    }
    void Log(string message, string stack, LogType type)
    {
        // Ignores one PlayerPrefs storage exception coming from BeaconMode.Awake, so it does not
        // fail the run.
        if (type == LogType.Exception && message.StartsWith("PlayerPrefsException: Could not store preference value") && stack.Contains("BeaconMode.Awake")) return;
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors.Add(message + "\n" + stack);
    }
    /// <summary>
    /// Records failures without throwing, so the report lists every failing check.
    /// </summary>
    void Check(bool value, string text)
    {
        checks++;
        if (!value) errors.Add(text);
    }
    /// <summary>
    /// Writes (0, pitch) into the private aim field. The checks treat 35 as aiming down and 8 as
    /// normal forward aim.
    /// </summary>
    void Aim(ArenaPrototype arena, float pitch)
    {
        typeof(ArenaPrototype).GetField("aim", Private).SetValue(arena, new Vector2(0, pitch));
    }
    /// <summary>
    /// Calls the private camera update directly, so each step updates the camera exactly once.
    /// </summary>
    void Refresh(ArenaPrototype arena)
    {
        typeof(ArenaPrototype).GetMethod("UpdateCamera", Private).Invoke(arena, null);
    }
    System.Collections.IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        BeaconMode mode = FindAnyObjectByType<BeaconMode>();
        ArenaPrototype arena = mode.Arena;
        Transform robot = arena.PlayerHealth.transform;
        CharacterController controller = robot.GetComponent<CharacterController>();
        controller.enabled = false;
        // The bridge is centred at 6.25 with half thickness 0.25, so its top is at 6.5, where the
        // robot stands. The lower ground's top is at 0.
        robot.position = new Vector3(15000, 6.5f, 15000);
        robot.rotation = Quaternion.identity;
        mode.Human.CurrentSlot = 0;
        mode.Human.Spawn = robot.position;
        arena.ResetPlayerDeployment();
        Camera camera = (Camera)typeof(ArenaPrototype).GetField("cameraRig", Private).GetValue(arena);
        GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "Suelo inferior de prueba";
        ground.transform.position = new Vector3(15000, -.5f, 15005);
        ground.transform.localScale = new Vector3(100, 1, 100);
        GameObject bridge = GameObject.CreatePrimitive(PrimitiveType.Cube);
        bridge.name = "Puente de prueba";
        bridge.transform.position = new Vector3(15000, 6.25f, 15000);
        bridge.transform.localScale = new Vector3(4, .5f, 6);
        Physics.SyncTransforms();
        // The baseline camera position comes from a single refresh at pitch 8.
        Aim(arena, 8);
        Refresh(arena);
        Vector3 normal = camera.transform.position;
        Aim(arena, 35);
        // Sixty refreshes, one per frame, let the camera settle before it is required to rise by
        // more than 1.5.
        for (int i = 0; i < 60; i++) { Refresh(arena); yield return null; }
        Check(camera.transform.position.y > normal.y + 1.5f, "La cámara no sube al apuntar abajo del puente");
        Check(arena.MaximumDownAim > 60, "No permite mirar suficientemente hacia abajo");
        // The private aim ray must miss the mech's body bounds, or the mech still blocks the aim.
        Ray ray = (Ray)typeof(ArenaPrototype).GetMethod("AimRay", Private).Invoke(arena, null);
        Bounds body = AdaptiveCombatCamera.BodyBounds(robot.position, controller.height, controller.radius);
        float distance;
        Check(!body.IntersectRay(ray, out distance), "El mech todavía tapa la mira al apuntar abajo");
        // With identity rotation the robot faces +z, so a lower z means the camera is behind it.
        Check(camera.transform.position.z < robot.position.z, "Cámara dejó de estar detrás del mech");
        Aim(arena, 8);
        for (int i = 0; i < 60; i++) { Refresh(arena); yield return null; }
        // After another sixty frames back at pitch 8, the camera must be within 0.2 of the
        // baseline.
        Check(Vector3.Distance(camera.transform.position, normal) < 0.2f, "No regresa suavemente a cámara normal");
        Check(arena.MaximumDownAim < 46, "Inclinación ampliada queda activa al mirar al frente");
        Vector3 origin = new Vector3(16000, 0, 16000);
        Vector3 raised = origin + new Vector3(0.25f, 5.37f, -4.75f);
        // Static calls with fixed inputs, independent of the scene. Desired must return 0 at pitch
        // 8 and more than 0.8 at pitch 35.
        Check(AdaptiveCombatCamera.Desired(origin, raised, 0, new Vector2(0, 8), 3.7f, .9f, 0) == 0, "Cambia cámara de avance normal");
        Check(AdaptiveCombatCamera.Desired(origin, raised, 0, new Vector2(0, 35), 3.7f, .9f, 0) > .8f, "No detecta obstrucción del propio mech");
        Check(GroundAimLimit.ClampPitch(new Vector3(0, 10, -4), Vector3.zero, 0, 65, 45) <= 45, "Cambia límite predeterminado de otros controles");
        Check(FrontAimSector.Direction(Quaternion.identity, new Vector3(0, -1, .3f), 70).y < -.8f, "Armas no pueden orientarse hacia abajo con la cámara elevada");
        // Test geometry is removed before the report is written.
        Destroy(ground);
        Destroy(bridge);
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nVersion: " + Application.version + "\nComprobaciones: " + checks + "\nErrores: " + errors.Count + "\n" + string.Join("\n", errors));
        Application.logMessageReceived -= Log;
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }
}
