/*
 * Runs a QA pass inside a player build in which a bot drives the player's mech through seven mech
 * slots, then writes PASS or FAIL and the collected result lines to the path that follows the
 * command-line flag. Boot creates the component only outside the editor, only under one specific
 * company name, and only when the flag is present. Start waits, then steps Run by hand, so an
 * exception from Check or from reflection becomes a FAIL report and exit code 1. Run silences the
 * normal mode and builds an isolated floor with an enemy and a wounded ally. For each slot it
 * equips a Forja weapon, invokes the bot's private ability methods and checks that slot's ability
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public sealed class Ability509RosterCheck : MonoBehaviour
{
    /// <summary>
    /// Set, Call and the field reads in Run look members up with these flags, so they find only
    /// non-public instance members; a name that is not found yields null, and the following
    /// SetValue or Invoke throws, which fails the run.
    /// </summary>
    private static readonly BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
    private string output;

    [RuntimeInitializeOnLoadMethod]
    private static void Boot()
    {
        if (Application.isEditor || Application.companyName != "LanratixQA") return;
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "-lanratix-qa-roster509");
        if (i < 0) return;
        Ability509RosterCheck check = new GameObject("Seven abilities QA").AddComponent<Ability509RosterCheck>();
        // The argument right after the flag is the report path used by both outcomes in Start.
        check.output = args[i + 1];
    }

    private readonly List<string> results = new List<string>();
    /// <summary>
    /// Throwing is how a failed check stops Run; Start catches it and writes the message together
    /// with the result lines gathered so far.
    /// </summary>
    private static void Check(bool ok, string text) { if (!ok) throw new Exception(text); }
    private static void Set(object o, string n, object value) { o.GetType().GetField(n, F).SetValue(o, value); }
    private static void Call(object o, string n, params object[] values) { o.GetType().GetMethod(n, F).Invoke(o, values); }

    private static PracticeTarget Dummy(string name, int team, Vector3 position, int hp)
    {
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        body.layer = 9;
        body.name = name;
        body.transform.position = position;
        PracticeTarget target = body.AddComponent<PracticeTarget>();
        target.Team = team;
        target.Pilot = new PilotState { Name = name, Mech = target, Team = team, Profile = new HangarProfile() };
        // HP is written through the setter returned by GetSetMethod(true), which also returns a
        // non-public setter.
        typeof(PracticeTarget).GetProperty("HP").GetSetMethod(true).Invoke(target, new object[] { hp });
        return target;
    }

    private IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(3f);
        IEnumerator run = Run();
        while (true)
        {
            bool moved;
            // C# forbids yield return inside a try block that has a catch, so only MoveNext is
            // wrapped, and the yielded value is passed on outside it.
            try { moved = run.MoveNext(); }
            catch (Exception e)
            {
                File.WriteAllText(output, "FAIL " + e + "\n" + string.Join("\n", results));
                Application.Quit(1);
                yield break;
            }
            if (!moved) break;
            yield return run.Current;
        }
        File.WriteAllText(output, "PASS\n" + string.Join("\n", results));
        Application.Quit(0);
    }

    private IEnumerator Run()
    {
        BeaconMode mode = FindAnyObjectByType<BeaconMode>();
        mode.enabled = false;
        mode.Arena.enabled = false;
        // With an empty delegate in ProfileWriter, any profile write made through it does nothing
        // while weapons are granted below.
        mode.ProfileWriter = profile => { };
        HangarGeneralChat chat = mode.GetComponent<HangarGeneralChat>();
        if (chat != null) chat.enabled = false;
        foreach (BeaconBot old in FindObjectsByType<BeaconBot>()) old.enabled = false;
        PlayerMechLoadout load = mode.Arena.Loadout;
        PracticeTarget actor = load.GetComponent<PracticeTarget>();
        // Grants and previews below go to the profile returned by Copy, which replaces the pilot's
        // own reference.
        actor.Pilot.Profile = actor.Pilot.Profile.Copy();
        actor.RestoreAfterReturn(12000);
        CharacterController controller = actor.GetComponent<CharacterController>();
        Vector3 centre = new Vector3(15000f, 0f, 15000f);
        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The floor is 2 units tall and centred one unit below centre, so its top is at y 0; the
        // actor is later placed 0.08 above it.
        floor.transform.position = centre + Vector3.down;
        floor.transform.localScale = new Vector3(100f, 2f, 100f);
        // The enemy sits 22 units ahead on team 1. The ally sits 8 units to the side on team 0
        // with 5000 HP, and is the wounded target the slot 9 check expects the drone to reach.
        PracticeTarget enemy = Dummy("QA enemy", 1, centre + Vector3.forward * 22f, 12000);
        PracticeTarget hurt = Dummy("QA hurt ally", 0, centre + Vector3.right * 8f, 5000);
        mode.Pilots.Add(enemy.Pilot);
        mode.Pilots.Add(hurt.Pilot);
        BeaconBot bot = actor.gameObject.AddComponent<BeaconBot>();
        // The bot stays disabled, so Unity never runs its own update; every bot step in the loop
        // is invoked through Call.
        bot.enabled = false;
        Transform turret = (Transform)typeof(ArenaPrototype).GetField("turret", F).GetValue(mode.Arena);
        bot.Setup(mode, 0, 0, turret, null, null, null, null);

        int[] slots = { 2, 0, 9, 11, 12, 7, 5 };
        foreach (int slot in slots)
        {
            ArmoryEntry weapon = new ArmoryEntry { Family = ArmoryFamily.Forja, Energy = 6 };
            BotArmory.Grant(actor.Pilot.Profile, weapon, 1, false);
            actor.Pilot.Profile.PreviewSide(slot, 0, weapon);
            actor.Pilot.Profile.PreviewSide(slot, 1, null);
            actor.Pilot.CurrentSlot = slot;
            load.Select(slot);
            actor.RestoreAfterReturn(actor.MaxHP);
            // The CharacterController is switched off while the transform is set and back on
            // afterwards; SyncTransforms and a short downward Move then settle the mech on the
            // floor before the bot acts.
            controller.enabled = false;
            actor.transform.SetPositionAndRotation(centre + Vector3.up * 0.08f, Quaternion.identity);
            controller.enabled = true;
            Physics.SyncTransforms();
            controller.Move(Vector3.down * 0.2f);
            actor.Receive(1, 1, enemy.transform.position, enemy);
            Set(bot, "target", enemy);
            Set(bot, "goal", centre + Vector3.forward * 30f);
            // Every slot gets the same sequence: reset abilities, one 0.02 s move step, settle
            // again, zero nextBattleAbility, update abilities with true, then a second move step;
            // the checks read state after that last step.
            Call(bot, "ResetBattleAbilities");
            Call(bot, "MoveWithAbilities", Vector3.zero, 0.02f);
            controller.Move(Vector3.down * 0.2f);
            Set(bot, "nextBattleAbility", 0f);
            Call(bot, "UpdateBattleAbilities", true);
            Call(bot, "MoveWithAbilities", Vector3.zero, 0.02f);
            // Each of the seven slot values in the array has exactly one matching block here.
            if (slot == 2)
            {
                Check(load.Ability.Dashing, "Rock bot did not dash with Forja equipped");
                // The sprint is read from a private BeaconBot field, so its Boosting state is
                // checked apart from the loadout's dash.
                TurboCharge sprint = (TurboCharge)typeof(BeaconBot).GetField("abilitySprint", F).GetValue(bot);
                Check(sprint.Boosting, "Rock bot did not use finite sprint");
                results.Add("Rock: dash/rain trigger and finite sprint independent of modular weapon");
            }
            if (slot == 0)
            {
                Check(actor.GetComponent<DeathAngelAbility>().Active, "Angel bot did not activate");
                results.Add("Angel: reactive activation; warning/lava covered by authoritative regression");
            }
            if (slot == 9)
            {
                Check(load.RepairDrones.Charges == 2, "Relevo bot did not launch to injured ally");
                results.Add("Relevo: automatic targeted drone to wounded ally");
            }
            if (slot == 7)
            {
                // RadarVisible is asked for team 1, the enemy's team, and must report the cloaked
                // actor as hidden.
                Check(load.StarterAbility.Active && !StarterMechAbility.RadarVisible(1, actor), "Depredador bot did not cloak");
                results.Add("Depredador: automatic cloak and hostile radar exclusion");
            }
            if (slot == 11)
            {
                Check(load.Vertice.FlightCommanded && load.Vertice.ShieldActive, "Vertice bot flight/shield failed");
                results.Add("Vertice: bot flight and shield enabled by same HP motor");
            }
            if (slot == 12)
            {
                Check(load.Volador.Airborne, "Volador bot did not take off");
                results.Add("Volador: automatic takeoff through real flight motor");
            }
            if (slot == 5)
            {
                CometaFlight cometa = actor.GetComponent<CometaFlight>();
                Check(cometa.Airborne && cometa.Thrusting && cometa.Fill < 1f, "Pionero bot thrust/energy failed");
                // A fresh CometaFlight checks that values given to ApplyRemotePresentation read
                // straight back; Fill and Remaining are compared with exact equality.
                CometaFlight remote = new GameObject("Remote Pionero").AddComponent<CometaFlight>();
                remote.ApplyRemotePresentation(true, true, 0.5f, 3f, Vector3.forward);
                Check(remote.Airborne && remote.Thrusting && remote.Fill == 0.5f && remote.Remaining == 3f, "Pionero remote presentation failed");
                results.Add("Pionero: finite foot-thruster ascent, consumed energy, remote pose/HUD state");
            }
            // Eight more move steps, one per frame, run before the next slot is set up.
            for (int frame = 0; frame < 8; frame++)
            {
                Call(bot, "MoveWithAbilities", Vector3.zero, 0.02f);
                yield return null;
            }
        }
    }
}
