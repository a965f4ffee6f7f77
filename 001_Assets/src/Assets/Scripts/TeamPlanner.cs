/*
 * Produces one order per bot each step. Busy bots are skipped, then reinforcement and regrouping
 * claim bots, and the remaining bots are spread greedily over beacons. Beacon holds keyed by bot
 * id and the regroup window carry over between calls until Reset. Ties are broken by index.
 */
using System.Collections.Generic;

// Plan de un equipo: reparte a los bots libres entre balizas, refuerzos del combate y reagrupamiento.
// Lógica pura y determinista: el mismo estado produce el mismo plan para ambos equipos.
public sealed class TeamPlanner
{
    /// <summary>
    /// The beacon a bot was given and the time it first got it.
    /// </summary>
    struct Held { public int Beacon; public float Since; }
    readonly Dictionary<int, Held> held = new Dictionary<int, Held>();
    /// <summary>
    /// regroupUntil ends the current regroup window; regroupReady is the earliest time a new window
    /// may start.
    /// </summary>
    float regroupUntil = float.NegativeInfinity, regroupReady;
    CoopPoint regroupFight;

    public void Reset() { held.Clear(); regroupUntil = float.NegativeInfinity; regroupReady = 0f; }

    public CoopOrder[] Step(float now, CoopLevelProfile profile, PlanBot[] bots, PlanBeacon[] beacons, PlanFight fight, CoopPoint rally)
    {
        var orders = new CoopOrder[bots.Length];
        var planned = new bool[bots.Length];
        // Busy bots get no order this step and lose their beacon hold.
        for (int i = 0; i < bots.Length; i++)
            if (!bots[i].Free) { planned[i] = true; held.Remove(bots[i].Id); }

        // Fight runs first so its orders take bots before beacons are scored. A bot that ends up
        // with no option keeps an unset entry.
        Fight(now, profile, bots, fight, rally, orders, planned);
        Objectives(now, bots, beacons, orders, planned);
        return orders;
    }

    void Fight(float now, CoopLevelProfile profile, PlanBot[] bots, PlanFight fight, CoopPoint rally, CoopOrder[] orders, bool[] planned)
    {
        float awareness = profile.AwarenessMetres;
        if (fight.Exists && fight.EnemyStrength > 0f && now >= regroupUntil
            && fight.AllyStrength < fight.EnemyStrength * CoopTuning.ReinforceRatio)
        {
            var helpers = new List<int>();
            float reach = fight.AllyStrength;
            for (int i = 0; i < bots.Length; i++)
            {
                if (planned[i] || bots[i].Hp < CoopTuning.SupportMinHp) continue;
                float d = CoopPoint.Distance(bots[i].Pos, fight.Pos);
                // Only bots more than one and at most three awareness radii from the fight count
                // as candidates.
                if (d <= awareness || d > awareness * 3f) continue;
                helpers.Add(i); reach += bots[i].Hp;
            }
            helpers.Sort((a, b) =>
            {
                int order = (CoopPoint.Distance(bots[a].Pos, fight.Pos) + bots[a].Load)
                    .CompareTo(CoopPoint.Distance(bots[b].Pos, fight.Pos) + bots[b].Load);
                return order != 0 ? order : a.CompareTo(b);
            });
            // reach includes every candidate. If even that falls short, a regroup window starts,
            // but only once regroupReady has passed.
            if (reach < fight.EnemyStrength * CoopTuning.ReinforceRatio)
            {
                // Ni con todos los refuerzos se iguala el combate: el grupo se retira y se reúne.
                if (now >= regroupReady)
                {
                    regroupUntil = now + CoopTuning.RegroupMaxSeconds;
                    regroupReady = regroupUntil + CoopTuning.RegroupCooldownSeconds;
                    regroupFight = fight.Pos;
                }
            }
            else
            {
                float strength = fight.AllyStrength;
                // Helpers go in sorted order until strength reaches enemy strength times
                // HoldRatio. For example, with ally strength 100, a target of 180 and helpers of
                // 50, 40 and 30 HP, the first two are sent (150, then 190) and the third is not.
                foreach (int i in helpers)
                {
                    if (strength >= fight.EnemyStrength * CoopTuning.HoldRatio) break;
                    orders[i] = new CoopOrder { Intent = CoopIntent.Reinforce, Beacon = -1, Point = fight.Pos,
                        Until = now + CoopTuning.SupportHoldSeconds };
                    planned[i] = true; held.Remove(bots[i].Id); strength += bots[i].Hp;
                }
            }
        }
        // While the window is open, on this and later steps, every still-free bot within awareness
        // of the fight position saved at its start is sent to the rally point.
        if (now >= regroupUntil) return;
        for (int i = 0; i < bots.Length; i++)
        {
            if (planned[i] || CoopPoint.Distance(bots[i].Pos, regroupFight) > awareness) continue;
            orders[i] = new CoopOrder { Intent = CoopIntent.Regroup, Beacon = -1, Point = rally, Until = regroupUntil };
            planned[i] = true; held.Remove(bots[i].Id);
        }
    }

    static bool Quiet(PlanBeacon beacon)
    {
        return beacon.Relation == BeaconRelation.Own && !beacon.Contested && beacon.VisibleEnemies == 0;
    }

    void Objectives(float now, PlanBot[] bots, PlanBeacon[] beacons, CoopOrder[] orders, bool[] planned)
    {
        if (beacons.Length == 0) return;
        var crowd = new int[beacons.Length];
        // Una baliza recién asignada se mantiene el tiempo mínimo mientras siga teniendo sentido.
        for (int i = 0; i < bots.Length; i++)
        {
            // Keeps holds younger than PlanMinHoldSeconds unless the beacon index is out of range,
            // blocked for the bot, or quiet.
            if (planned[i] || !held.TryGetValue(bots[i].Id, out Held keep)) continue;
            if (keep.Beacon >= beacons.Length || now - keep.Since >= CoopTuning.PlanMinHoldSeconds
                || Blocked(bots[i], keep.Beacon) || Quiet(beacons[keep.Beacon])) continue;
            Assign(now, bots, beacons, orders, planned, crowd, i, keep.Beacon);
        }
        // Each round assigns the single lowest-scoring free bot and beacon pair, and the higher
        // crowd count then makes that beacon costlier for later rounds. The loop ends when no free
        // bot has an unblocked beacon.
        while (true)
        {
            int bestBot = -1, bestBeacon = -1; float bestScore = float.MaxValue;
            for (int i = 0; i < bots.Length; i++)
            {
                if (planned[i]) continue;
                for (int b = 0; b < beacons.Length; b++)
                {
                    if (Blocked(bots[i], b)) continue;
                    float score = Score(now, bots[i], b, beacons[b], crowd[b]);
                    // Strict < keeps the first pair found, lowest bot index then lowest beacon
                    // index, when scores tie.
                    if (score < bestScore) { bestScore = score; bestBot = i; bestBeacon = b; }
                }
            }
            if (bestBot < 0) return;
            Assign(now, bots, beacons, orders, planned, crowd, bestBot, bestBeacon);
        }
    }

    /// <summary>
    /// The mask covers beacon indices 0 to 30; beacons at 31 or above are never blocked.
    /// </summary>
    static bool Blocked(PlanBot bot, int beacon) { return beacon < 31 && (bot.BlockedMask & (1 << beacon)) != 0; }

    float Score(float now, PlanBot bot, int index, PlanBeacon beacon, int crowd)
    {
        // Lower is better: distance plus crowd, experience-cost and quiet-beacon penalties, minus
        // a bonus for keeping the held beacon within PlanMaxHoldSeconds.
        float score = CoopPoint.Distance(bot.Pos, beacon.Pos) + crowd * CoopTuning.CrowdMetres;
        if (bot.ExperienceCosts != null && index < bot.ExperienceCosts.Length) score += bot.ExperienceCosts[index];
        if (Quiet(beacon)) score += CoopTuning.QuietOwnPenaltyMetres;
        if (held.TryGetValue(bot.Id, out Held keep) && keep.Beacon == index && now - keep.Since < CoopTuning.PlanMaxHoldSeconds)
            score -= CoopTuning.StickyMetres;
        return score;
    }

    void Assign(float now, PlanBot[] bots, PlanBeacon[] beacons, CoopOrder[] orders, bool[] planned, int[] crowd, int i, int beacon)
    {
        // Since resets only when the beacon changes, so repeated assignments keep the hold's age
        // running.
        if (!held.TryGetValue(bots[i].Id, out Held keep) || keep.Beacon != beacon)
            held[bots[i].Id] = new Held { Beacon = beacon, Since = now };
        orders[i] = new CoopOrder { Intent = CoopIntent.Objective, Beacon = beacon, Point = beacons[beacon].Pos, Until = now + CoopTuning.OrderLifetimeSeconds };
        planned[i] = true; crowd[beacon]++;
    }
}
