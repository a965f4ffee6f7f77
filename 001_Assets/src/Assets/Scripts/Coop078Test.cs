/*
 * A quality-assurance harness is added to the scene only when the command line asks for it. It
 * steps through a sequence of checks and writes a PASS or FAIL report to the given path, then
 * quits with exit code 0 or 1. The first checks drive the pure decision code directly: battle
 * experience, beacon recovery, team planning and healing rules. The rest take over the live
 * BeaconMode arena by switching off its own updates, so that bot decisions run only when the
 * harness invokes them. Private members are reached by name through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public sealed class Coop078Check : MonoBehaviour {
    /// <summary>
    /// Path of the report file, set by Boot or SetOutput; Start writes to it after the run ends.
    /// </summary>
    string output;
    /// <summary>
    /// Counts every Check call, passed or failed, for the report's Checks line.
    /// </summary>
    int checks;
    /// <summary>
    /// Holds the labels of failed checks, plus the text of any exception that stopped the run.
    /// </summary>
    readonly List<string> failures = new List<string>();
    /// <summary>
    /// Matches non-public instance members only, for Field, Call and the direct write to the "goal"
    /// field.
    /// </summary>
    const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Runs after the first scene loads and creates the checker only when the flag is followed by
    /// another argument, which becomes the output path; with the flag last, nothing is created.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot() {
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "-lanratix-coop078");
        if (i >= 0 && i + 1 < args.Length) new GameObject("IA078 episodic QA").AddComponent<Coop078Check>().output = args[i + 1];
    }
    public void SetOutput(string value) { output = value; }
    void Check(bool condition, string label) { checks++; if (!condition) failures.Add(label); }
    /// <summary>
    /// Returns the value of a private field found by name; an unknown name makes GetField return
    /// null and the call throws.
    /// </summary>
    static object Field(object o, string name) { return o.GetType().GetField(name, F).GetValue(o); }
    static void Call(object o, string name) { o.GetType().GetMethod(name, F).Invoke(o, null); }
    /// <summary>
    /// Waits two unscaled seconds, then advances Run by hand, because C# forbids yield return
    /// inside a try that has a catch. An exception ends the run and is recorded as a failure
    /// instead of stopping the report.
    /// </summary>
    IEnumerator Start() {
        yield return new WaitForSecondsRealtime(2f);
        var run = Run();
        while (true) {
            bool next;
            try { next = run.MoveNext(); } catch (Exception e) { failures.Add(e.ToString()); break; }
            if (!next) break;
            yield return run.Current;
        }
        // Report format: PASS or FAIL, then "Checks: N", then one failure label per line.
        File.WriteAllText(output, (failures.Count == 0 ? "PASS" : "FAIL") + "\nChecks: " + checks + "\n" +
                                  string.Join("\n", failures));
        Application.Quit(failures.Count == 0 ? 0 : 1);
    }
    IEnumerator Run() {
        var exp = new BattleExperience();
        // With no observations the cost must be exactly zero.
        Check(exp.Cost(LearnedTactic.Beacon, 0, 1f) == 0f, "No invented experience");
        exp.Observe(LearnedTactic.Beacon, 0, false, 1f);
        Check(exp.Cost(LearnedTactic.Beacon, 0, 1f) > 0f, "Failure penalizes decision");
        // Eight successes at times 2 through 9 must outweigh the single failure at time 1 when
        // queried at time 10.
        for (int i = 0; i < 8; i++) exp.Observe(LearnedTactic.Beacon, 0, true, 2f + i);
        Check(exp.Cost(LearnedTactic.Beacon, 0, 10f) < 0f, "Successful retries reverse prior failure");
        Check(Math.Abs(exp.Cost(LearnedTactic.Beacon, 0, 10f)) <= 12f, "Learning influence bounded");
        // The same evidence queried at time 100 must have decayed fully back to zero.
        Check(exp.Cost(LearnedTactic.Beacon, 0, 100f) == 0f, "Old experience decays during battle");
        // Two hundred distinct keys (Cover with ids 0 to 199) must leave at most 128 stored
        // entries.
        for (int i = 0; i < 200; i++) exp.Observe(LearnedTactic.Cover, i, true, i);
        Check(exp.EntryCount <= 128, "Memory bounded");
        exp.Reset();
        Check(exp.EntryCount == 0 && exp.ObservationCount == 0, "New battle clears all evidence");
        var scored = new List<RecoveryBeaconCandidate> {
            new RecoveryBeaconCandidate { Index = 0, Reachable = true, Distance = 10f },
            new RecoveryBeaconCandidate { Index = 1, Reachable = true, Distance = 11f }
        };
        // With no learned cost, beacon 0 at distance 10 beats beacon 1 at distance 11.
        Check(BeaconRecoveryPolicy.Pick(scored, -1) == 0, "Initial nearest choice");
        exp.Observe(LearnedTactic.Beacon, 0, false, 1f);
        // The candidate is copied out, given the failure cost and stored back in the list.
        var learned = scored[0]; learned.ExperienceCost = exp.Cost(LearnedTactic.Beacon, 0, 1f); scored[0] = learned;
        // One failure's cost must outweigh beacon 0's one-unit distance lead.
        Check(BeaconRecoveryPolicy.Pick(scored, -1) == 1, "Acquired failure changes next beacon decision");
        // Three visible guards on beacon 1 must send the choice back to beacon 0 despite beacon
        // 0's learned cost.
        var danger = scored[1]; danger.VisibleGuards = 3; scored[1] = danger;
        Check(BeaconRecoveryPolicy.Pick(scored, -1) == 0, "Learning never overrides observed danger priority");
        danger.VisibleGuards = 0; danger.Reachable = false; scored[1] = danger;
        Check(BeaconRecoveryPolicy.Pick(scored, -1) == 0, "Learning never selects unreachable choice");
        // Beacon 1 is made reachable and safe again, and one ally is assigned to beacon 0, so the
        // spread rule alone should pick beacon 1.
        danger.Reachable = true; danger.AssignedAllies = 0; scored[1] = danger;
        var companion = scored[0]; companion.AssignedAllies = 1; scored[0] = companion;
        Check(BeaconRecoveryPolicy.Pick(scored, -1) == 1, "Recovering allies spread across equivalent beacons");
        // At each level a bot whose experience cost is 8 for beacon 0 and 0 for beacon 1 must
        // choose beacon 1, at distance 11 rather than 10, and two fresh planners must agree.
        foreach (CoopLevel level in new[] { CoopLevel.Novice, CoopLevel.Intermediate, CoopLevel.Expert }) {
            var level_profile = CoopLevels.Get(level);
            var timidBots = new PlanBot[] {
                new PlanBot {
                    Id = 0, Pos = new CoopPoint(0f, 0f), Hp = 1f, Free = true,
                    ExperienceCosts = new[] { 8f, 0f }
                }
            };
            var learnedBeacons = new PlanBeacon[] {
                new PlanBeacon { Pos = new CoopPoint(10f, 0f), Relation = BeaconRelation.Neutral },
                new PlanBeacon { Pos = new CoopPoint(11f, 0f), Relation = BeaconRelation.Neutral }
            };
            var firstPlan = new TeamPlanner().Step(1f, level_profile, timidBots, learnedBeacons,
                                                   default(PlanFight), new CoopPoint(0f, 0f));
            var secondPlan = new TeamPlanner().Step(1f, level_profile, timidBots, learnedBeacons,
                                                    default(PlanFight), new CoopPoint(0f, 0f));
            Check(firstPlan[0].Beacon == 1 && firstPlan[0].Beacon == secondPlan[0].Beacon,
                  "Same learned decision for both teams at " + level);
        }
        // From here the checks run against the live arena, and they stop early if it is not set
        // up.
        var mode = FindAnyObjectByType<BeaconMode>();
        Check(mode != null && mode.Navigation != null, "Real arena initialized");
        if (mode == null || mode.Navigation == null) yield break;
        // Profile writes become no-ops, and the mode and arena components are disabled so their
        // own updates do not interfere; IsBattleActive is then set through reflection.
        mode.ProfileWriter = _ => { };
        mode.enabled = false; mode.Arena.enabled = false;
        typeof(BeaconMode).GetProperty("IsBattleActive").SetValue(mode, true);
        var team_planner = mode.GetComponent<CoopTeamPlanner>();
        if (team_planner != null) team_planner.enabled = false;
        // Each pilot gets a copied profile. Its bot brain is disabled and its orders cleared, and
        // its CharacterController is disabled, so only the explicit calls below make decisions.
        foreach (var pilot in mode.Pilots) {
            pilot.Profile = pilot.Profile.Copy();
            var disabled = pilot.Mech.GetComponent<BeaconBot>();
            if (disabled != null) { disabled.enabled = false; disabled.ClearOrder(); }
            pilot.Mech.GetComponent<CharacterController>().enabled = false;
        }
        var human = mode.Human;
        var allies = mode.Pilots.Where(p => p.Team == human.Team && !p.IsHuman).Take(3).ToArray();
        Check(allies.Length == 3, "Three targeted-order peers available");
        var tesla = allies[0]; var guardian = allies[1]; var peer = allies[2];
        var medic = tesla.Mech.GetComponent<BeaconBot>(); var guard = guardian.Mech.GetComponent<BeaconBot>();
        // All three allies own slots 1 and 3; the first is equipped with slot 1 and the others
        // with slot 3, and each is restored to full health, made visible, and given a last-hit
        // time far in the past.
        foreach (var p in allies) {
            p.Profile.OwnedMechs[1] = true; p.Profile.OwnedMechs[3] = true;
            p.CurrentSlot = p == tesla ? 1 : 3;
            p.Mech.GetComponent<PlayerMechLoadout>().Select(p.CurrentSlot);
            p.Mech.RestoreAfterReturn(p.Mech.MaxHP); p.Mech.SetReturnVisibility(true);
            p.Mech.LastHitAt = -100f;
        }
        // Leaves the human at 40% health, below the 0.6 threshold in HealingPolicy.NeedsHealing.
        human.Mech.RestoreAfterReturn(Mathf.RoundToInt(human.Mech.MaxHP * .4f));
        human.Mech.SetReturnVisibility(true); human.Mech.LastHitAt = -100f;
        // The human stands at a safe point, with the slot-1 ally 10 units forward and the second
        // ally 12 units to the right.
        var safe = mode.Navigation.SafePoint(new Vector3(-60f, 0f, -55f));
        Put(human.Mech, safe); Put(tesla.Mech, mode.Navigation.SafePoint(safe + Vector3.forward * 10f));
        Put(guardian.Mech, mode.Navigation.SafePoint(safe + Vector3.right * 12f));
        // Waits one frame so the placements take effect before any message is sent.
        yield return null;
        mode.QuickMessage(human, 3, null, tesla, true);
        // Decide is invoked directly because the bot components are disabled.
        Call(medic, "Decide");
        Check(medic.Assigned && !guard.Assigned && !peer.Mech.GetComponent<BeaconBot>().Assigned,
              "Personal help goes only to selected Tesla");
        // Task texts are in Spanish and are matched by substring.
        Check(medic.Task.Contains("curar") || medic.Task.Contains("Curando"),
              "Tesla interprets directed healing, not generic escort: " + medic.Task);
        var healing = tesla.Mech.GetComponent<TeslaHealing>();
        Call(medic, "UseTesla");
        Check(healing.ActiveRemaining > 0f, "Ready Tesla activates near wounded requester");
        // After 0.3 seconds with the field active, the bot's private goal must stay within 0.1
        // units of its own position.
        yield return new WaitForSecondsRealtime(.3f);
        Call(medic, "Decide");
        Check(Vector3.Distance((Vector3)Field(medic, "goal"), tesla.Mech.transform.position) < .1f,
              "Tesla holds when patient is in active field");
        // ApplyEMP followed by a one-frame wait should move the ability out of its active state,
        // and the next decision must switch to the escort task text.
        healing.ApplyEMP(); yield return null;
        Call(medic, "Decide");
        Check(medic.Task == "Escoltar hasta recarga",
              "Recharging Tesla keeps useful escort instead of endless healing chase: " + medic.Task);
        medic.ClearOrder(); yield return null;
        mode.QuickMessage(human, 3, null, guardian, true);
        Call(guard, "Decide");
        Check(!guard.Task.Contains("curar") && !guard.Task.Contains("Curando"),
              "Guardian never claims healing it cannot perform");
        // Redeploying with ResetCoop must keep the observation count; ResetForNewBattle must clear
        // it, even when its argument is negative.
        medic.Experience.Observe(LearnedTactic.Beacon, 0, false, Time.time);
        int expectedAfterRestart = medic.Experience.ObservationCount;
        medic.ResetCoop(-1);
        Check(medic.Experience.ObservationCount == expectedAfterRestart, "Redeployment keeps battle experience");
        medic.ResetForNewBattle(-123);
        Check(medic.Experience.ObservationCount == 0, "New battle resets memory even with negative random seed");
        var target = mode.Pilots.First(p => p.Team != human.Team);
        target.Mech.RestoreAfterReturn(target.Mech.MaxHP); target.Mech.SetReturnVisibility(true);
        Put(target.Mech, mode.Navigation.SafePoint(safe + Vector3.forward * 25f));
        // The director is cleared before each message, so each check sees only the order from that
        // message.
        mode.Director.Clear(); mode.QuickMessage(human, 5, target.Mech, null, true);
        Check(allies.Any(p => p.Mech.GetComponent<BeaconBot>().AttackingMarked), "Attack order remains enemy-targeted");
        // The same message aimed at an allied mech must leave every ally unmarked for attack.
        mode.Director.Clear(); mode.QuickMessage(human, 5, guardian.Mech, null, true);
        Check(!allies.Any(p => p.Mech.GetComponent<BeaconBot>().AttackingMarked), "Attack order never attacks ally");
        var watch = new BotProgressWatch(); bool blocked = false;
        // Steps of 0.12 units every 0.1 seconds give 1.2 units per second, which must not count as
        // stalled.
        for (int i = 0; i < 20; i++) blocked |= watch.Blocked(Vector3.right * i * .12f, true, .1f); // 1.2u/s
        Check(!blocked, "20 percent movement is not a stall");
        watch.Reset(); blocked = false;
        // Twenty still samples with movement not intended must not count as a stall.
        for (int i = 0; i < 20; i++) blocked |= watch.Blocked(Vector3.zero, false, .1f);
        Check(!blocked, "Intentional hold is not a stall");
        // The watch is not reset here, so the stall check builds on the hold samples above.
        for (int i = 0; i < 20; i++) blocked |= watch.Blocked(Vector3.zero, true, .1f);
        Check(blocked, "Actual stall triggers without receiving damage");
        guard.ClearOrder(); guard.ResetForNewBattle(7);
        // Node 0 is given to the other team (1 - Team), and the guardian is placed 2 units from it
        // with an Objective order and goal on that node.
        int nearestIndex = 0;
        BeaconMode.Node nearest = mode.Nodes[nearestIndex];
        nearest.Rule.Owner = 1 - guard.Team;
        Put(guardian.Mech, mode.Navigation.SafePoint(nearest.position + Vector3.right * 2f));
        guard.PlanOrder = new CoopOrder { Intent = CoopIntent.Objective, Beacon = nearestIndex, Until = Time.time + 20f };
        typeof(BeaconBot).GetField("goal", F).SetValue(guard, nearest.position);
        Call(guard, "TrackExperience");
        // The owner flips to the guardian's team between TrackExperience and EvaluateExperience,
        // which should record exactly one observation with a negative cost for node 0.
        nearest.Rule.Owner = guard.Team;
        Call(guard, "EvaluateExperience");
        Check(guard.Experience.ObservationCount == 1 && guard.BeaconExperienceCosts(mode.Nodes.Count)[nearestIndex] < 0f,
              "Nearby completed capture automatically rewards its actual decision");
        guard.ResetForNewBattle(8);
        nearest.Rule.Owner = 1 - guard.Team;
        guard.PlanOrder = new CoopOrder { Intent = CoopIntent.Objective, Beacon = nearestIndex, Until = Time.time + 20f };
        Call(guard, "TrackExperience");
        // RememberDefeat after tracking the same order should record one observation with a
        // positive cost.
        guard.RememberDefeat();
        Check(guard.Experience.ObservationCount == 1 && guard.BeaconExperienceCosts(mode.Nodes.Count)[nearestIndex] > 0f,
              "Defeat automatically records failed objective");
        guard.ResetForNewBattle(9);
        Check(guard.BeaconExperienceCosts(mode.Nodes.Count).All(x => x == 0f),
              "Next match forgets automatically acquired outcome scores");
        // Pins this rank's HP at exactly 227300.
        Check(MechProgression.Rank(2, 6, true).HP == 227300, "AI changes preserve approved health balance");
    }

    /// <summary>
    /// Disables the CharacterController while moving the transform so the controller does not hold
    /// on to the old position. It then resets fall motion and calls Physics.SyncTransforms so
    /// physics sees the new position at once.
    /// </summary>
    static void Put(PracticeTarget target, Vector3 position) {
        var controller = target.GetComponent<CharacterController>(); controller.enabled = false;
        target.transform.position = position; controller.enabled = true;
        target.GetComponent<MechFallMotion>()?.ResetMotion(); Physics.SyncTransforms();
    }
}
