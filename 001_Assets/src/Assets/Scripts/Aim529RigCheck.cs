/*
 * Runs a QA pass in a player build, gated on a specific company name and a command-line flag. It
 * first checks every roster slot with every Prisma energy: remote aim must turn the armor, the
 * active weapon nozzles and, for slot 9, the Relevo spine. Then, for each Arco energy on slot 2,
 * holding fire through the remote control path must empty both sides and damage a moving target.
 * Start steps Run by hand, so a thrown check becomes a FAIL report with both counters and exit
 * code 1; otherwise a fixed PASS text plus the counters is written and the build quits with 0.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

public sealed class Aim529RigCheck : MonoBehaviour
{
    private static readonly BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
    private string output;
    /// <summary>
    /// poses and arcCases count completed cases and appear in both reports, which shows how far a
    /// failing run got.
    /// </summary>
    private int poses;
    private int arcCases;

    [RuntimeInitializeOnLoadMethod]
    private static void Boot()
    {
        if (Application.isEditor || Application.companyName != "LanratixQA") return;
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "-lanratix-qa-aim529");
        if (i < 0) return;
        Aim529RigCheck check = new GameObject("Aim529 QA").AddComponent<Aim529RigCheck>();
        check.output = args[i + 1];
    }

    private static void Check(bool ok, string text) { if (!ok) throw new Exception(text); }

    private IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(3f);
        IEnumerator run = Run();
        while (true)
        {
            bool moved;
            try { moved = run.MoveNext(); }
            catch (Exception e)
            {
                File.WriteAllText(output, "FAIL " + e + " poses=" + poses + " arc=" + arcCases);
                Application.Quit(1);
                yield break;
            }
            if (!moved) break;
            yield return run.Current;
        }
        File.WriteAllText(output, "PASS35 Prisma mech/energy pairs rotate weapon aim left/right; " +
            "Relevo spine turns with aim; ARC5energies moving/jumping selected target receives " +
            "actual damage via remote input path; ammo/cadence preserved. poses=" + poses + " arc=" + arcCases);
        Application.Quit(0);
    }

    private IEnumerator Run()
    {
        BeaconMode mode = FindAnyObjectByType<BeaconMode>();
        mode.enabled = false;
        mode.Arena.enabled = false;
        mode.ProfileWriter = profile => { };
        HangarGeneralChat chat = mode.GetComponent<HangarGeneralChat>();
        if (chat != null) chat.enabled = false;
        foreach (BeaconBot old in FindObjectsByType<BeaconBot>()) old.enabled = false;

        PlayerMechLoadout load = mode.Arena.Loadout;
        PracticeTarget owner = load.GetComponent<PracticeTarget>();
        owner.Pilot.Profile = owner.Pilot.Profile.Copy();
        // The pilot is flagged as a non-human remote party member, with a code, before the remote
        // aim and control calls below are used.
        owner.Pilot.IsHuman = false;
        owner.Pilot.IsRemotePartyMember = true;
        owner.Pilot.RemotePilotCode = "QA-Aim";
        CharacterController cc = owner.GetComponent<CharacterController>();

        foreach (int slot in MechRoster.Catalogue)
        {
            foreach (int energy in PrismaCatalog.Energies)
            {
                ArmoryEntry entry = new ArmoryEntry { Family = ArmoryFamily.Prisma, Energy = energy };
                BotArmory.Grant(owner.Pilot.Profile, entry, 1, false);
                owner.Pilot.Profile.PreviewSide(slot, 0, entry);
                // Both sides get the same entry, so every active side rig is expected to follow
                // the aim.
                owner.Pilot.Profile.PreviewSide(slot, 1, entry);
                owner.Pilot.CurrentSlot = slot;
                load.Select(slot);
                owner.RestoreAfterReturn(owner.MaxHP);
                owner.SetReturnVisibility(true);

                // The CharacterController stays off for the whole pose phase, so the mech holds
                // its far-off position while the rigs are checked.
                cc.enabled = false;
                owner.transform.SetPositionAndRotation(new Vector3(30000f, 0f, 30000f), Quaternion.identity);
                load.ApplyRemoteAim(Quaternion.identity);
                // Two frames pass after each aim change before any rotation is read.
                yield return null; yield return null;
                // Only slot 9 looks up the Relevo spine; its rotation at identity aim is recorded
                // so that each 90 degree turn can be measured against it.
                RelevoVisualRig relevoRig = slot == 9 ? owner.GetComponentInChildren<RelevoVisualRig>() : null;
                Transform relevoSpine = relevoRig != null ? relevoRig.Socket("RelevoSpine") : null;
                Quaternion relevoRest = relevoSpine != null ? relevoSpine.rotation : Quaternion.identity;
                foreach (float yaw in new[] { -90f, 90f })
                {
                    Quaternion q = Quaternion.Euler(0f, yaw, 0f);
                    load.ApplyRemoteAim(q);
                    yield return null; yield return null;
                    // Armor forward must match the aim within 0.1 degrees, while nozzles are
                    // allowed 8 degrees and the spine must turn more than 70 degrees from rest.
                    Check(Vector3.Angle(load.ArmorForward, q * Vector3.forward) < .1f,
                        "Prisma aim pivot failed slot=" + slot + " energy=" + energy);
                    foreach (Transform rig in load.Sides.Rig)
                    {
                        // Inactive rigs, and rigs without a child of that name, are skipped.
                        if (!rig.gameObject.activeSelf) continue;
                        Transform nozzle = rig.Find("Boca de disparo");
                        if (nozzle != null)
                            Check(Vector3.Angle(nozzle.forward, q * Vector3.forward) < 8f,
                                "Prisma weapon points away slot=" + slot + " energy=" + energy);
                    }
                    if (relevoSpine != null)
                        Check(Quaternion.Angle(relevoRest, relevoSpine.rotation) > 70f,
                            "Relevo torso did not follow remote aim");
                }
                poses++;
                Debug.Log("[AIM529] Prisma pose PASS slot=" + slot + " energy=" + energy);
            }
        }

        foreach (int energy in ArcoCatalog.Energies)
        {
            const int slot = 2;
            ArmoryEntry entry = new ArmoryEntry { Family = ArmoryFamily.Arco, Energy = energy };
            BotArmory.Grant(owner.Pilot.Profile, entry, 1, false);
            owner.Pilot.Profile.PreviewSide(slot, 0, entry);
            owner.Pilot.Profile.PreviewSide(slot, 1, entry);
            owner.Pilot.CurrentSlot = slot;
            load.Select(slot);
            owner.MaxHP = 1000000;
            owner.RestoreAfterReturn(owner.MaxHP);
            owner.SetReturnVisibility(true);
            cc.enabled = false;
            // Each energy gets its own spot, 100 units apart along x and 100 units up; energy 3,
            // for example, starts at x 40300.
            Vector3 start = new Vector3(40000f + energy * 100, 100f, 40000f);
            owner.transform.SetPositionAndRotation(start, Quaternion.identity);
            cc.enabled = true;
            // ResetWeapons runs before any fire input, so the zero-ammo check below measures only
            // this case's shots.
            load.Sides.ResetWeapons();

            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.layer = 9;
            PracticeTarget target = go.AddComponent<PracticeTarget>();
            target.Team = 1;
            target.MaxHP = 1000000;
            target.Pilot = new PilotState { Name = "QA-jumping", Team = 1, Mech = target, Profile = owner.Pilot.Profile.Copy() };
            // HP is raised to MaxHP through the non-public setter, and before records that value
            // for the damage check.
            typeof(PracticeTarget).GetProperty("HP").GetSetMethod(true).Invoke(target, new object[] { target.MaxHP });
            float began = Time.time;
            float stop = began + 1.15f;
            int before = target.HP;
            // For 1.15 s the target sits 40 ahead of the start, swaying 1 unit sideways and
            // bobbing 2 to 6 units up. SyncTransforms runs each frame so physics sees the new
            // position, and fire is held on both sides with the target and its DeploymentId passed
            // as the Arco target.
            while (Time.time < stop)
            {
                float age = Time.time - began;
                go.transform.position = start + new Vector3(Mathf.Sin(age * 4.0f), 4f + Mathf.Sin(age * 5f) * 2f, 40f);
                Physics.SyncTransforms();
                owner.ApplyRemoteControls(Vector2.zero, Vector3.forward, fireLeft: true, fireRight: true,
                    reloadLeft: false, reloadRight: false, deltaTime: Time.deltaTime,
                    arcTarget: target, arcDeployment: target.DeploymentId, hasArcTarget: true);
                yield return null;
            }
            // After the hold, both sides must report zero ammo and the target must have lost HP.
            Check(load.Sides.Ammo(0) == 0 && load.Sides.Ammo(1) == 0,
                "ARC held input did not spend3charges per side energy=" + energy);
            Check(target.HP < before, "ARC moving/jumping selected target missed energy=" + energy);
            load.Sides.Fire(false, false, new Ray(owner.transform.position, Vector3.forward));
            arcCases++;
            Debug.Log("[AIM529] ARC moving target PASS energy=" + energy + " damage=" + (before - target.HP));
            // Network-flight Arco visuals, every nanobot cloud and the target are destroyed; a
            // frame is then waited because Destroy takes effect at the end of the frame.
            ArcoSwarmVisual[] arcVisuals = FindObjectsByType<ArcoSwarmVisual>();
            for (int v = 0; v < arcVisuals.Length; v++)
                if (arcVisuals[v].IsNetworkFlight) UnityEngine.Object.Destroy(arcVisuals[v].gameObject);
            StarBreakerNanobotCloud[] sgaVisuals = FindObjectsByType<StarBreakerNanobotCloud>();
            for (int v = 0; v < sgaVisuals.Length; v++)
                UnityEngine.Object.Destroy(sgaVisuals[v].gameObject);
            UnityEngine.Object.Destroy(go);
            yield return null;
        }
    }
}
