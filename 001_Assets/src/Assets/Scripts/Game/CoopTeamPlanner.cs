/*
 * Plans the bots of both teams during a beacon battle. BeginBattle picks a level profile from the
 * experience of human and party pilots, resets both team planners and reseeds every bot. Update
 * then calls Plan for each team once per profile interval. Plan copies the free living bots, the
 * enemies any ally sees, the beacons, the busiest fight and a rally point into plain structs,
 * passes them to TeamPlanner.Step and writes the orders back. The reused scratch list and seen set
 * belong to one team's pass, and seen must be filled before Fight and the beacon counts read it.
 */
using System.Collections.Generic;
using UnityEngine;

// Coordinador cooperativo de la batalla: un TeamPlanner por equipo reparte cada cierto tiempo
// (según el nivel de los bots) balizas, refuerzos y reagrupamientos a los BeaconBot libres.
public sealed class CoopTeamPlanner : MonoBehaviour
{
    /// <summary>
    /// A value of zero or more fixes the seed shared by the bots; −1 draws a random one each
    /// battle.
    /// </summary>
    public static int TestSeed { get; set; } = -1;
    /// <summary>
    /// The fallback profile applies until BeginBattle replaces it.
    /// </summary>
    public CoopLevelProfile Profile { get; private set; } = CoopLevels.Get(CoopSkill.Fallback);
    BeaconMode mode;
    /// <summary>
    /// Index is the team number, so only teams 0 and 1 are planned.
    /// </summary>
    readonly TeamPlanner[] planners = { new TeamPlanner(), new TeamPlanner() };
    readonly List<BeaconBot> scratch = new List<BeaconBot>();
    readonly HashSet<PracticeTarget> seen = new HashSet<PracticeTarget>();
    float nextPlan, lastPlan;

    /// <summary>
    /// Reuses the component already on the mode's object or adds one; mode is set either way.
    /// </summary>
    public static CoopTeamPlanner For(BeaconMode mode)
    {
        var planner = mode.GetComponent<CoopTeamPlanner>();
        if (planner == null) planner = mode.gameObject.AddComponent<CoopTeamPlanner>();
        planner.mode = mode;
        return planner;
    }

    public void BeginBattle()
    {
        if (mode == null) mode = GetComponent<BeaconMode>();
        var experience = new List<int>();
        foreach (PilotState pilot in mode.Pilots)
            if ((pilot.IsHuman || pilot.IsRemotePartyMember) && pilot.Profile != null) experience.Add(pilot.Profile.Experience);
        Profile = CoopLevels.Get(CoopSkill.Estimate(experience, HangarProfile.RequiredXP));
        // Every bot gets the same seed for the battle.
        int seed = TestSeed >= 0 ? TestSeed : new System.Random().Next();
        foreach (TeamPlanner planner in planners) planner.Reset();
        foreach (PilotState pilot in mode.Pilots)
        {
            BeaconBot bot = pilot.Mech != null ? pilot.Mech.GetComponent<BeaconBot>() : null;
            if (bot != null) bot.ResetForNewBattle(seed);
        }
        // The first plan runs half a second after the battle starts.
        lastPlan = Time.time; nextPlan = Time.time + 0.5f;
    }

    void Update()
    {
        if (mode == null) mode = GetComponent<BeaconMode>();
        if (mode == null || !mode.IsBattleActive || mode.Navigation == null || Time.time < nextPlan) return;
        // No planning happens while the chat component reports a guest battle.
        if (GetComponent<HangarGeneralChat>() is { IsGuestBattle: true }) return;
        // Time since the last pass decays each bot's SupportLoad: with a 2 s interval, a load of 5
        // drops to 3.
        float elapsed = Mathf.Max(0f, Time.time - lastPlan);
        lastPlan = Time.time; nextPlan = Time.time + Profile.PlanIntervalSeconds;
        for (int team = 0; team < planners.Length; team++) Plan(team, elapsed);
    }

    void Plan(int team, float elapsed)
    {
        scratch.Clear();
        foreach (PilotState pilot in mode.Pilots)
        {
            // Only living bots, not humans or party members, are planned.
            if (pilot.Team != team || pilot.IsHuman || pilot.IsRemotePartyMember || pilot.Mech == null || !pilot.Mech.IsAlive) continue;
            BeaconBot bot = pilot.Mech.GetComponent<BeaconBot>();
            if (bot != null) scratch.Add(bot);
        }
        if (scratch.Count == 0) return;
        seen.Clear();
        foreach (PilotState enemy in mode.Pilots)
            if (enemy.Team != team && enemy.Mech != null && enemy.Mech.IsTargetable && Seen(team, enemy.Mech)) seen.Add(enemy.Mech);
        var bots = new PlanBot[scratch.Count];
        for (int i = 0; i < bots.Length; i++)
        {
            BeaconBot bot = scratch[i];
            bot.SupportLoad = Mathf.Max(0f, bot.SupportLoad - elapsed);
            PracticeTarget mech = bot.Pilot.Mech;
            // Id is the pilot's index in mode.Pilots; Hp is a fraction, with MaxHP floored at 1 to
            // avoid dividing by zero.
            bots[i] = new PlanBot { Id = mode.Pilots.IndexOf(bot.Pilot), Pos = Flat(mech.transform.position),
                Hp = (float)mech.HP / Mathf.Max(1, mech.MaxHP), Load = bot.SupportLoad,
                ExperienceCosts = bot.BeaconExperienceCosts(mode.Nodes.Count), Free = bot.PlannerFree, BlockedMask = bot.PlanBlockedMask };
        }
        var beacons = new PlanBeacon[mode.Nodes.Count];
        for (int b = 0; b < beacons.Length; b++)
        {
            BeaconMode.Node node = mode.Nodes[b];
            // Guards are seen enemies within the capture radius plus 10 m of the beacon.
            int guards = 0;
            foreach (PilotState enemy in mode.Pilots)
                if (enemy.Team != team && seen.Contains(enemy.Mech)
                    && Vector3.Distance(enemy.Mech.transform.position, node.position) <= mode.ActiveCaptureRadius + 10f)
                    guards++;
            beacons[b] = new PlanBeacon { Pos = Flat(node.position), Contested = node.Rule.Contested, VisibleEnemies = guards,
                Relation = node.owner == team ? BeaconRelation.Own : node.owner < 0 ? BeaconRelation.Neutral : BeaconRelation.Enemy };
        }
        PlanFight fight = Fight(team);
        // Orders come back in the same order as bots and scratch, so index i matches both.
        CoopOrder[] orders = planners[team].Step(Time.time, Profile, bots, beacons, fight, Rally(team, fight));
        for (int i = 0; i < bots.Length; i++)
        {
            // Busy bots keep their current order.
            if (!bots[i].Free) continue;
            BeaconBot bot = scratch[i];
            // Support load is charged only when Reinforce is newly assigned, not when a bot
            // already reinforcing keeps it.
            if (orders[i].Intent == CoopIntent.Reinforce && !(bot.HasPlan && bot.PlanOrder.Intent == CoopIntent.Reinforce))
                bot.SupportLoad += CoopTuning.SupportHoldSeconds;
            bot.PlanOrder = orders[i];
        }
    }

    static CoopPoint Flat(Vector3 position) { return new CoopPoint(position.x, position.z); }

    bool Seen(int team, PracticeTarget enemy)
    {
        foreach (PilotState ally in mode.Pilots)
            if (ally.Team == team && ally.Mech != null && ally.Mech.IsAlive && BeaconBot.Sees(ally.Mech.transform.position, team, enemy)) return true;
        return false;
    }

    // El combate más poblado que ve el equipo: el aliado que más enemigos ve dentro de su atención.
    PlanFight Fight(int team)
    {
        float awareness = Profile.AwarenessMetres;
        PracticeTarget centre = null; int most = 0;
        foreach (PilotState ally in mode.Pilots)
        {
            if (ally.Team != team || ally.Mech == null || !ally.Mech.IsTargetable) continue;
            int count = 0;
            foreach (PilotState enemy in mode.Pilots)
                if (enemy.Team != team && seen.Contains(enemy.Mech)
                    && Vector3.Distance(enemy.Mech.transform.position, ally.Mech.transform.position) <= awareness
                    && BeaconBot.Sees(ally.Mech.transform.position, team, enemy.Mech)) count++;
            // Strictly greater, so ties keep the earlier ally; if no ally sees anyone, the default
            // fight has Exists false.
            if (count > most) { most = count; centre = ally.Mech; }
        }
        if (centre == null) return default;
        var fight = new PlanFight { Exists = true, Pos = Flat(centre.transform.position) };
        foreach (PilotState pilot in mode.Pilots)
        {
            PracticeTarget mech = pilot.Mech;
            // Strengths cover every targetable mech within awareness of the centre, the centre
            // included; enemies count only if seen.
            if (mech == null || !mech.IsTargetable || Vector3.Distance(mech.transform.position, centre.transform.position) > awareness) continue;
            float strength = (float)mech.HP / Mathf.Max(1, mech.MaxHP);
            if (pilot.Team == team) fight.AllyStrength += strength;
            else if (seen.Contains(mech)) fight.EnemyStrength += strength;
        }
        return fight;
    }

    // Punto de reunión: el centro de los aliados que están fuera del combate; si no hay, la base.
    CoopPoint Rally(int team, PlanFight fight)
    {
        float x = 0f, z = 0f; int count = 0; PilotState home = null;
        foreach (PilotState pilot in mode.Pilots)
        {
            if (pilot.Team != team) continue;
            // Home is the first pilot of the team in list order, even without a mech.
            if (home == null) home = pilot;
            if (pilot.Mech == null || !pilot.Mech.IsTargetable) continue;
            CoopPoint at = Flat(pilot.Mech.transform.position);
            // Allies inside the fight are left out so the rally point gathers the others.
            if (fight.Exists && CoopPoint.Distance(at, fight.Pos) <= Profile.AwarenessMetres) continue;
            x += at.X; z += at.Z; count++;
        }
        // Returns the average position of those allies, else the home pilot's spawn, else the
        // default point.
        return count > 0 ? new CoopPoint(x / count, z / count) : home != null ? Flat(home.Spawn) : default;
    }
}
