/*
 * Drives one computer-controlled mech every frame. On a fixed interval it picks a goal point and a
 * task label: cover, an assigned order, healing, beacon recovery, a cooperative plan, or the
 * mode's default of hunting or capturing. It then steers along a navigation route toward that goal
 * and fires whichever weapon set its loadout carries. Decide wraps the goal choice between
 * EvaluateExperience, which scores open learning episodes, and TrackExperience, which opens new
 * ones, so Experience costs steer later cover, beacon and healer choices. Setup must run before
 * Update, and OnDeploy resets per-life state. Route failures and stalls fail episodes, block the
 * beacon for a while and send the bot to an escape point.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class BeaconBot : MonoBehaviour
{
    private BeaconMode mode;
    /// <summary>
    /// Magazine count for the fallback missile volley; each shot spends one and fires a pair, and
    /// OnDeploy and the reload step refill it to 8.
    /// </summary>
    private int index, ammo = 8;
    private Vector3 goal;
    /// <summary>
    /// target is the threat chosen by Threat on each decision; health is this mech's own
    /// PracticeTarget component, read for hit points, team, hit times and speed.
    /// </summary>
    private PracticeTarget target, health;
    private CharacterController controller;
    private Vector3 lastAim;
    private bool burst;
    /// <summary>
    /// Each of these is an absolute Time.time deadline, compared against the current time rather
    /// than counted down.
    /// </summary>
    private float nextDecision, repath, ready, reload, alertCooldown, shieldReady;
    /// <summary>
    /// Waypoints returned by Navigation.Route for routeGoal; the waypoint field indexes the next
    /// one to steer toward.
    /// </summary>
    private List<Vector3> path = new List<Vector3>();
    public string Task { get; private set; } = "Capturar";
    public PilotState Pilot => health.Pilot;
    /// <summary>
    /// Seconds left of the EMP weapon lockout set by ApplyEMP, clamped to zero once it has passed.
    /// </summary>
    public float EMPReloadRemaining => Mathf.Max(0f, empWeaponsUntil - Time.time);
    private Transform turret;
    private PlayerMechLoadout loadout;
    private Material glow, gold, dark, tracer;
    private float empWeaponsUntil;
    /// <summary>
    /// Team id compared against PilotState.Team and PracticeTarget.Team to tell allies from foes.
    /// </summary>
    public int Team;
    private PracticeTarget markedEnemy;
    private int markedSlot = -1;
    private Vector3 markedLastSeen;
    private float markedSeenAt;
    /// <summary>
    /// True only while the current order is code 5 and the marked enemy is still targetable,
    /// radar-visible and in the same loadout slot it had when marked; a slot change ends the order
    /// on the next decision.
    /// </summary>
    public bool AttackingMarked => Assigned && requestCode == 5
        && markedEnemy != null && markedEnemy.IsTargetable && markedEnemy.Pilot.CurrentSlot == markedSlot
        && StarterMechAbility.RadarVisible(Team, markedEnemy);
    private PilotState requester;
    private int requestCode, requestPosition;
    private float requestUntil;
    /// <summary>
    /// End time of an alert window during which DecideCore takes cover from any current threat;
    /// ClearOrder zeroes it.
    /// </summary>
    public float AlertUntil;
    /// <summary>
    /// An order lapses by time alone: once requestUntil passes, every code-specific property reads
    /// false even though requester stays set.
    /// </summary>
    public bool Assigned => requester != null && Time.time < requestUntil;
    public bool RecoveringBeacons => Assigned && requestCode == 6;
    public int RecoveryNode => recoveryNode;
    /// <summary>
    /// Expired blocks read as zero here even though planBlockedBits is only wiped on the next
    /// BlockBeacon call.
    /// </summary>
    public int PlanBlockedMask => Time.time < planBlockedUntil ? planBlockedBits : 0;
    private float nextRecoveryScan;
    private CoopTeamPlanner coop;
    /// <summary>
    /// Cooperative order read by HasPlan, DecideCore and TrackExperience; ResetCoop sets it back to
    /// default, which has no intent.
    /// </summary>
    [NonSerialized] public CoopOrder PlanOrder;
    public float SupportLoad;
    public bool HasPlan => PlanOrder.Intent != CoopIntent.None && Time.time < PlanOrder.Until;
    /// <summary>
    /// Orders can be handed out only to a living bot with no player request, not hiding in cover
    /// and not busy seeking or giving heals.
    /// </summary>
    public bool PlannerFree => health != null && health.IsAlive && !Assigned && !surviving && !seek.Asking && !pursue.Asking;
    private float planBlockedUntil;
    private int planBlockedBits;
    /// <summary>
    /// Without a planner the bot uses the Intermediate profile for reaction time, cover quality,
    /// lead and spread.
    /// </summary>
    private CoopLevelProfile Profile => coop != null ? coop.Profile : CoopLevels.Get(CoopLevel.Intermediate);

    private PracticeTarget healTarget, patient, lastTarget;
    private float nextHealScan, nextPatientScan, nextAbilityCheck, nextGuardCheck;
    private float acquiredAt;
    private float coverRollUntil;
    private bool coverBest = true;
    private bool surviving;
    /// <summary>
    /// Static, so the probe budget is shared by every bot instance.
    /// </summary>
    private static int probeFrame, probesUsed;
    /// <summary>
    /// Allows at most two route probes per frame across all bots; the first call in a new frame
    /// resets the counter, and the third and later calls in that frame return false.
    /// </summary>
    private static bool TakeProbe()
    {
        if (probeFrame != Time.frameCount) { probeFrame = Time.frameCount; probesUsed = 0; }
        return ++probesUsed <= 2;
    }
    /// <summary>
    /// Cached route-probe result: At of zero means never probed, and Deployment ties a mech entry
    /// to one life of the target.
    /// </summary>
    private struct Reach { public bool Ok; public float At; public int Deployment; }
    private readonly Dictionary<PracticeTarget, Reach> reach = new Dictionary<PracticeTarget, Reach>();
    private readonly Dictionary<int, Reach> beaconReach = new Dictionary<int, Reach>();
    private readonly List<RecoveryBeaconCandidate> recoveryChoices = new List<RecoveryBeaconCandidate>();
    /// <summary>
    /// Seeded with 1 until ResetCoop receives a non-negative seed.
    /// </summary>
    private System.Random rng = new System.Random(1);
    /// <summary>
    /// seek drives this bot's search for a healer, pursue drives its own healing of allies; each
    /// keeps separate asking and blocking state.
    /// </summary>
    private readonly HealSeekState seek = new HealSeekState();
    private readonly HealSeekState pursue = new HealSeekState();
    /// <summary>
    /// Reused scratch lists; teslaRefs and patientRefs stay index-aligned with the candidate lists
    /// so a picked index maps back to a mech.
    /// </summary>
    private readonly List<TeslaCandidate> teslaScratch = new List<TeslaCandidate>();
    private readonly List<PracticeTarget> teslaRefs = new List<PracticeTarget>();
    private readonly List<PatientCandidate> patientScratch = new List<PatientCandidate>();
    private readonly List<PracticeTarget> patientRefs = new List<PracticeTarget>();
    private readonly List<float> fractionScratch = new List<float>();
    public readonly BattleExperience Experience = new BattleExperience();
    private LearningEpisode beaconEpisode, coverEpisode, healingEpisode;
    /// <summary>
    /// One attempted tactic awaiting an outcome; Context is the key under which Experience records
    /// the result.
    /// </summary>
    private struct LearningEpisode
    {
        public bool Active;
        public LearnedTactic Tactic;
        public int Context, Beacon;
        public float At, Fraction, ReachedAt;
        public Vector3 Point;
        public PracticeTarget Partner;
    }
    /// <summary>
    /// Clears learned costs and reseeds cooperative state for a fresh match.
    /// </summary>
    public void ResetForNewBattle(int seed)
    {
        Experience.Reset();
        ResetCoop(seed);
    }
    /// <summary>
    /// Reports the result once and then clears the episode, so repeated calls for the same episode
    /// do nothing.
    /// </summary>
    private void FinishEpisode(ref LearningEpisode episode, bool success)
    {
        if (!episode.Active) return;
        Experience.Observe(episode.Tactic, episode.Context, success, Time.time);
        episode = default;
    }
    /// <summary>
    /// Dying counts as a failure for every episode still open.
    /// </summary>
    public void RememberDefeat()
    {
        FinishEpisode(ref beaconEpisode, false);
        FinishEpisode(ref coverEpisode, false);
        FinishEpisode(ref healingEpisode, false);
    }
    /// <summary>
    /// Scores open episodes each decision. A beacon succeeds when the team owns it while this bot
    /// is near it. Cover succeeds after two unhit seconds on the spot. Healing succeeds after a 0.1
    /// gain in health while a dome is active nearby.
    /// </summary>
    private void EvaluateExperience()
    {
        float now = Time.time;
        if (beaconEpisode.Active)
        {
            // A beacon index past the current node list is dropped without being scored.
            if (beaconEpisode.Beacon >= mode.Nodes.Count) beaconEpisode = default;
            else if (mode.Nodes[beaconEpisode.Beacon].owner == Team)
            {
                // Ownership gained while the bot is farther than capture radius plus 2 was earned
                // by someone else, so the episode is dropped rather than counted.
                if (Vector3.Distance(transform.position, mode.Nodes[beaconEpisode.Beacon].position) <= mode.ActiveCaptureRadius + 2f)
                    FinishEpisode(ref beaconEpisode, true);
                else beaconEpisode = default;
            }
            else if (now - beaconEpisode.At > 30f) FinishEpisode(ref beaconEpisode, false);
        }

        if (coverEpisode.Active)
        {
            // The cover point counts as reached within 2 units.
            if (Vector3.Distance(transform.position, coverEpisode.Point) < 2f)
            {
                // Arrival time is recorded once, so later hits are compared against the first
                // arrival.
                if (coverEpisode.ReachedAt <= 0f) coverEpisode.ReachedAt = now;
                // Any hit after arriving marks the cover as failed; otherwise two seconds in place
                // marks it a success.
                if (health.LastHitAt > coverEpisode.ReachedAt) FinishEpisode(ref coverEpisode, false);
                else if (now - coverEpisode.ReachedAt >= 2f) FinishEpisode(ref coverEpisode, true);
            }
            else if (now - coverEpisode.At > 12f) FinishEpisode(ref coverEpisode, false);
        }

        if (healingEpisode.Active)
        {
            PracticeTarget partner = healingEpisode.Partner;
            // A dead or missing partner ends the healing episode as a failure.
            if (partner == null || !partner.IsAlive) { FinishEpisode(ref healingEpisode, false); return; }
            // When seeking heals the bot tracks its own health fraction; when giving heals it
            // tracks the partner's.
            float fraction = healingEpisode.Tactic == LearnedTactic.SeekHealing
                ? (float)health.HP / health.MaxHP : (float)partner.HP / partner.MaxHP;
            // The dome that must be active belongs to the healer, which is the partner when
            // seeking and this bot when giving.
            TeslaHealing activeField = healingEpisode.Tactic == LearnedTactic.SeekHealing
                ? partner.GetComponent<TeslaHealing>() : GetComponent<TeslaHealing>();
            // Success needs a gain of at least 0.1 over the start fraction; for example a start of
            // 0.35 succeeds at 0.45 or more while within 16 units of an active dome.
            if (fraction >= healingEpisode.Fraction + 0.1f && activeField != null
                && activeField.ActiveRemaining > 0f && Vector3.Distance(transform.position, partner.transform.position) <= 16f)
                FinishEpisode(ref healingEpisode, true);
            else if (now - healingEpisode.At > 20f) FinishEpisode(ref healingEpisode, false);
        }
    }

    /// <summary>
    /// Maps a point's x and z to one of 90 grid cells, 10 columns by 9 rows, with coordinates
    /// outside the grid clamped to edge cells.
    /// </summary>
    private int Sector(Vector3 point)
    {
        // Example: the point (0, y, 0) gives gridX = floor(120/24) = 5 and gridZ = floor(90/20) =
        // 4, so the sector is 4*10+5 = 45.
        int gridX = Mathf.Clamp(Mathf.FloorToInt((point.x + 120f) / 24f), 0, 9);
        int gridZ = Mathf.Clamp(Mathf.FloorToInt((point.z + 90f) / 20f), 0, 8);
        return gridZ * 10 + gridX;
    }

    /// <summary>
    /// Combines the bot's current sector with a beacon index, giving for example 45*8+2 = 362; ids
    /// stay distinct across sectors for node indices 0 to 7.
    /// </summary>
    private int BeaconContext(int node) { return Sector(transform.position) * 8 + node; }

    /// <summary>
    /// Returns the learned beacon cost for each node index, measured from the bot's current sector.
    /// </summary>
    public float[] BeaconExperienceCosts(int count)
    {
        float[] costs = new float[count];
        for (int node = 0; node < count; node++)
            costs[node] = Experience.Cost(LearnedTactic.Beacon, BeaconContext(node), Time.time);
        return costs;
    }

    /// <summary>
    /// Opens episodes for what DecideCore just chose: a beacon under a recovery or objective order,
    /// a cover move, or a healing partner.
    /// </summary>
    private void TrackExperience()
    {
        // A recovery order takes precedence over an objective plan when choosing which beacon to
        // track.
        int trackedBeacon = RecoveringBeacons ? recoveryNode
            : HasPlan && PlanOrder.Intent == CoopIntent.Objective ? PlanOrder.Beacon : -1;
        // An episode opens only when the goal sits on the beacon itself, so fallback goals such as
        // holding in place while routing do not count as attempts.
        if (trackedBeacon >= 0 && trackedBeacon < mode.Nodes.Count && mode.Nodes[trackedBeacon].owner != Team
            && Vector3.Distance(goal, mode.Nodes[trackedBeacon].position) < 1f)
        {
            // Re-choosing the same beacon keeps the existing episode, so its 30-second timeout
            // runs from the first choice.
            if (!beaconEpisode.Active || beaconEpisode.Beacon != trackedBeacon)
                beaconEpisode = new LearningEpisode { Active = true, Tactic = LearnedTactic.Beacon,
                    Context = BeaconContext(trackedBeacon), Beacon = trackedBeacon, At = Time.time, Point = goal };
        }

        // A new cover episode opens only when the bot is actually moving to cover and the point
        // has shifted more than 3 units from the tracked one.
        if (surviving && Vector3.Distance(goal, transform.position) > 1f && (!coverEpisode.Active || Vector3.Distance(coverEpisode.Point, goal) > 3f))
            coverEpisode = new LearningEpisode { Active = true, Tactic = LearnedTactic.Cover,
                Context = Sector(goal), At = Time.time, Point = goal };

        // The partner is the chosen Tesla when seeking heals; when giving heals it is the
        // requester under a code 3 order, otherwise the chosen patient.
        PracticeTarget healingPartner = seek.Asking ? healTarget
            : pursue.Asking ? (Assigned && requestCode == 3 ? requester.Mech : patient) : null;
        if (healingPartner != null && (!healingEpisode.Active || healingEpisode.Partner != healingPartner))
        {
            LearnedTactic tactic = seek.Asking ? LearnedTactic.SeekHealing : LearnedTactic.GiveHealing;
            // Context is the partner's index in mode.Pilots, the same id PickTesla and PickPatient
            // pass to Experience.Cost.
            healingEpisode = new LearningEpisode { Active = true, Tactic = tactic, Context = PilotIndex(healingPartner),
                Partner = healingPartner, At = Time.time,
                Fraction = tactic == LearnedTactic.SeekHealing ? (float)health.HP / health.MaxHP
                    : (float)healingPartner.HP / healingPartner.MaxHP };
        }
    }

    private int recoveryNode = -1;
    /// <summary>
    /// Caches the mode, team, slot index, turret and materials together with sibling components;
    /// Update does nothing useful until this has run.
    /// </summary>
    public void Setup(BeaconMode m, int team, int i, Transform upper, Material engine, Material trim, Material armor, Material trail)
    {
        mode = m; Team = team; index = i; turret = upper; glow = engine; gold = trim; dark = armor; tracer = trail;
        health = GetComponent<PracticeTarget>();
        controller = GetComponent<CharacterController>();
        loadout = GetComponent<PlayerMechLoadout>();
        // The planner is looked up per mode, so bots in the same mode share it.
        coop = CoopTeamPlanner.For(m);
    }
    /// <summary>
    /// Drops the request, alert window, mark and recovery target; a zero nextRecoveryScan forces a
    /// full rescan if a recovery order arrives later.
    /// </summary>
    public void ClearOrder() { requester = null; requestUntil = 0f; AlertUntil = 0f; markedEnemy = null; recoveryNode = -1; nextRecoveryScan = 0f; }
    /// <summary>
    /// Installs an order and discards the current route, escape and stall state so travel starts
    /// fresh; a zero nextDecision makes the next Update decide at once.
    /// </summary>
    public void Assign(PilotState p, int code, int position, float until, PracticeTarget marked = null)
    {
        path.Clear(); waypoint = 0; repath = 0f; escapeUntil = 0f; progress.Reset();
        requester = p; requestCode = code; requestPosition = position; requestUntil = until;
        // The slot snapshot lets AttackingMarked end the order when the marked enemy changes mech
        // slot.
        markedEnemy = marked; markedSlot = marked != null ? marked.Pilot.CurrentSlot : -1;
        // Without a marked enemy the last-seen point starts at the bot's own position.
        markedLastSeen = marked != null ? marked.transform.position : transform.position; markedSeenAt = Time.time;
        recoveryNode = -1; nextRecoveryScan = 0f;
        nextDecision = 0f;
    }
    /// <summary>
    /// A negative seed keeps the current random generator, which OnDeploy relies on; otherwise the
    /// seed is mixed with slot index and team so teammates roll differently.
    /// </summary>
    public void ResetCoop(int seed)
    {
        if (seed >= 0) rng = new System.Random(seed * 397 ^ (index + 1) * 7919 ^ Team * 104729);
        beaconEpisode = coverEpisode = healingEpisode = default;
        seek.Clear(); pursue.Clear(); healTarget = null; patient = null; lastTarget = null;
        PlanOrder = default; SupportLoad = 0f; planBlockedBits = 0; planBlockedUntil = 0f;
        reach.Clear(); beaconReach.Clear(); surviving = false; acquiredAt = 0f; coverRollUntil = 0f;
        nextHealScan = nextPatientScan = nextAbilityCheck = nextGuardCheck = 0f;
    }

    /// <summary>
    /// Per-life reset on respawn: abilities, weapons, timers, route and orders.
    /// </summary>
    public void OnDeploy()
    {
        ResetBattleAbilities();
        loadout?.Select(Pilot.CurrentSlot);
        empWeaponsUntil = 0f; ammo = 8; burst = false; reload = 0f;
        // Firing waits one second after spawning, and decision times are staggered by index%5*0.07
        // s so bots do not all decide in the same frame.
        ready = Time.time + 1f; shieldReady = 0f; nextDecision = Time.time + (index % 5 * 0.07f);
        path.Clear(); waypoint = 0; repath = 0f; progress.Reset(); escapeUntil = 0f; escapeAttempt = 0;
        // Goal and routeGoal start at the spawn point, so the bot stands still until its first
        // decision.
        goal = routeGoal = transform.position; ClearOrder();
        ResetCoop(-1);
    }

    /// <summary>
    /// Empties the magazine and locks the weapon for 11 s; reload and ready are pushed to the same
    /// time so the refill step cannot restore ammo early, and the barrier waits 16 s.
    /// </summary>
    public void ApplyEMP()
    {
        ammo = 0; burst = false;
        empWeaponsUntil = Time.time + 11f;
        reload = ready = empWeaponsUntil;
        shieldReady = Time.time + 16f;
    }
    /// <summary>
    /// True when the aim transform's forward is within 6 degrees of the point; a null aim or a
    /// point almost at the aim's origin returns false.
    /// </summary>
    public static bool FacingTarget(Transform aim, Vector3 point)
    {
        if (aim == null || (point - aim.position).sqrMagnitude <= 0.0001f) return false;
        return Vector3.Angle(aim.forward, point - aim.position) <= 6f;
    }
    /// <summary>
    /// Shared sight test: radar visibility, a targetable enemy on another team, no ink cloud
    /// between eye and chest, under 75 units, and no default-layer geometry on the linecast,
    /// checked in that order.
    /// </summary>
    public static bool Sees(Vector3 position, int team, PracticeTarget enemy)
    {
        if (enemy == null || !StarterMechAbility.RadarVisible(team, enemy)) return false;
        if (!enemy.IsTargetable || enemy.Team == team) return false;
        // Eye height 2.6 and chest height 2 set the endpoints for the range, ink and line-of-sight
        // checks.
        Vector3 eye = position + Vector3.up * 2.6f;
        Vector3 chest = enemy.transform.position + Vector3.up * 2f;
        if (InkCloud.Obscures(eye, chest, team)) return false;
        return (chest - eye).sqrMagnitude < 75f * 75f
            && !Physics.Linecast(eye, chest, 1, QueryTriggerInteraction.Ignore);
    }
    private bool Visible(PracticeTarget enemy) { return Sees(transform.position, Team, enemy); }
    /// <summary>
    /// A marked enemy under attack wins outright; otherwise the nearest visible enemy by squared
    /// distance is chosen.
    /// </summary>
    private PracticeTarget Threat()
    {
        if (AttackingMarked && StarterMechAbility.RadarVisible(Team, markedEnemy)) return markedEnemy;
        PracticeTarget best = null; float bestD = float.MaxValue;
        foreach (PilotState p in mode.Pilots)
        {
            if (!Visible(p.Mech)) continue;
            float d = (p.Mech.transform.position - transform.position).sqrMagnitude;
            // While escorting, enemies within 22 units of the requester have their squared
            // distance scaled by 0.35; for example one at 30 units (900 scaled to 315) beats an
            // unrelated one at 20 (400).
            if (Assigned && requester.Mech.IsAlive && Vector3.Distance(p.Mech.transform.position, requester.Mech.transform.position) < 22f) d *= 0.35f;
            if (d < bestD) { bestD = d; best = p.Mech; }
        }
        return best;
    }
    /// <summary>
    /// Samples 48 points, 12 spokes at 30 degrees across four distances, snaps each to the navmesh
    /// and scores it; the lowest score is best, and the runner-up is kept for lower-skill profiles.
    /// </summary>
    private Vector3 Cover(Vector3 threat)
    {
        Vector3 bestCover = transform.position, secondBest = bestCover;
        float bestScore = float.MaxValue, secondScore = float.MaxValue;
        foreach (float distance in new[] { 4f, 8f, 12f, 18f })
        {
            for (int spoke = 0; spoke < 12; spoke++)
            {
                // Offsetting spokes by index*13 degrees spreads teammates across different cover
                // points.
                Vector3 direction = Quaternion.Euler(0f, spoke * 30 + index * 13, 0f) * Vector3.forward;
                Vector3 candidate = transform.position + direction * distance;
                Vector3 candidatePoint = mode.Navigation.SafePoint(candidate);
                float travel = Vector3.Distance(transform.position, candidatePoint);
                // Snapped points less than 1 or more than 24 units away are discarded.
                if (travel < 1 || travel > 24) continue;
                bool blocked = Physics.Linecast(threat + Vector3.up * 2f, candidatePoint + Vector3.up * 2f,
                    1, QueryTriggerInteraction.Ignore);
                // gained is how much closer the candidate is to the threat than the bot is now;
                // moving away scores zero here.
                float gained = Mathf.Max(0f, Vector3.Distance(transform.position, threat) - Vector3.Distance(candidatePoint, threat));
                // Example: a point 8 units away, shielded from the threat and 3 units closer to
                // it, with zero learned cost, scores 8+0+6 = 14; the same point in the open scores
                // 44.
                float score = travel + (blocked ? 0 : 30) + gained * 2f + Experience.Cost(LearnedTactic.Cover, Sector(candidatePoint), Time.time);
                if (score < bestScore) { secondBest = bestCover; secondScore = bestScore; bestCover = candidatePoint; bestScore = score; }
                else if (score < secondScore) { secondBest = candidatePoint; secondScore = score; }
            }
        }
        // Every 3 s a roll against CoverQuality decides whether to use the best point; a failed
        // roll uses the second best if one was found.
        if (Time.time >= coverRollUntil) { coverBest = rng.NextDouble() < Profile.CoverQuality; coverRollUntil = Time.time + 3f; }
        return !coverBest && secondScore != float.MaxValue ? secondBest : bestCover;
    }
    /// <summary>
    /// Restarts the reaction clock when the target changes; firing waits until
    /// Profile.ReactionSeconds have passed on the same target.
    /// </summary>
    private bool Reacted(PracticeTarget t)
    {
        if (t == null) { lastTarget = null; return false; }
        if (t != lastTarget) { lastTarget = t; acquiredAt = Time.time; }
        return Time.time - acquiredAt >= Profile.ReactionSeconds;
    }
    /// <summary>
    /// Point at the given radius from centre on the bot's own side, snapped to the navmesh; if the
    /// bot is nearly on the centre, the centre itself is used.
    /// </summary>
    private Vector3 StandOff(Vector3 centre, float radius)
    {
        Vector3 flat = transform.position - centre; flat.y = 0f;
        return mode.Navigation.SafePoint(flat.sqrMagnitude < 0.01f ? centre : centre + flat.normalized * radius);
    }
    /// <summary>
    /// Position of the mech's pilot in mode.Pilots, or -1 for null or an unlisted pilot.
    /// </summary>
    private int PilotIndex(PracticeTarget m) { return m == null ? -1 : mode.Pilots.IndexOf(m.Pilot); }
    /// <summary>
    /// Cached route test to another mech, refreshed after 3 s or when the target has redeployed,
    /// but only while probe budget remains; known is false only when no entry exists for this life.
    /// </summary>
    private bool Reachable(PracticeTarget other, out bool known)
    {
        Reach entry; reach.TryGetValue(other, out entry);
        bool fresh = entry.At > 0f && entry.Deployment == other.DeploymentId;
        // When the budget is spent, a stale entry from the same deployment is still returned as
        // known.
        if (!fresh || Time.time - entry.At >= 3f)
            if (TakeProbe()) { entry = new Reach { Ok = mode.Navigation.Route(transform.position, other.transform.position).Count > 0, At = Time.time, Deployment = other.DeploymentId }; reach[other] = entry; fresh = true; }
        known = fresh;
        return fresh && entry.Ok;
    }
    /// <summary>
    /// Inside means the Tesla's dome is running and the bot is within 14 units.
    /// </summary>
    private bool InsideField(PracticeTarget tesla, float distance)
    {
        PlayerMechLoadout owner = tesla.GetComponent<PlayerMechLoadout>();
        return owner != null && owner.Healing != null && owner.Healing.ActiveRemaining > 0f && distance <= 14f;
    }
    /// <summary>
    /// Returns true when it set a goal toward a healer or told the bot to hold inside a dome; false
    /// leaves goal selection to later branches.
    /// </summary>
    private bool SeekTesla(float now, float fraction, bool underFire)
    {
        // Once healing is no longer needed, the seek state and chosen healer are cleared.
        if (!HealingPolicy.NeedsHealing(fraction, seek.Asking))
        { seek.Reset(); healTarget = null; return false; }
        if (seek.Blocked(now)) return false;
        // Healer choice is refreshed every 0.9 s, or immediately if there is none or it has died.
        if (now >= nextHealScan || healTarget == null || !healTarget.IsAlive)
        { nextHealScan = now + 0.9f; healTarget = PickTesla(); }
        if (healTarget == null) { seek.Reset(); return false; }
        float d = Vector3.Distance(transform.position, healTarget.transform.position);
        HealSeekOrder order = seek.Step(now, new HealSeekInput {
            Fraction = fraction, Distance = d, InDanger = underFire,
            InsideDome = InsideField(healTarget, d), TargetId = PilotIndex(healTarget) });
        // Position is read before healTarget can be cleared below.
        Vector3 target = healTarget.transform.position;
        if (!seek.Asking) healTarget = null;
        if (order == HealSeekOrder.Approach)
        { Task = "Buscar curación"; goal = StandOff(target, 5.5f); return true; }
        if (order == HealSeekOrder.Hold)
        { Task = "Curándose"; goal = transform.position; return true; }
        return false;
    }
    /// <summary>
    /// Builds candidate Teslas (allied, targetable, not self, ability not unavailable, within 70
    /// units) and lets HealingPolicy pick one, passing the current choice's id.
    /// </summary>
    private PracticeTarget PickTesla()
    {
        teslaScratch.Clear(); teslaRefs.Clear();
        for (int i = 0; i < mode.Pilots.Count; i++)
        {
            PilotState pilot = mode.Pilots[i];
            PracticeTarget candidate = pilot.Mech;
            if (pilot.Team != Team || candidate == null || candidate == health || !candidate.IsTargetable) continue;
            PlayerMechLoadout owner = candidate.GetComponent<PlayerMechLoadout>();
            if (owner == null || !owner.IsTesla || owner.Healing == null) continue;
            TeslaHealing heal = owner.Healing;
            TeslaAbilityState state = HealingPolicy.State(heal.enabled, candidate.IsAlive, candidate.IsStunned, heal.CooldownRemaining, heal.ActiveRemaining);
            if (state == TeslaAbilityState.Unavailable) continue;
            float d = Vector3.Distance(transform.position, candidate.transform.position);
            if (d > 70f) continue;
            // A route that has never been probed counts as unreachable here.
            bool known, fresh = Reachable(candidate, out known);
            teslaScratch.Add(new TeslaCandidate { Id = i, Distance = d, Reachable = known && fresh, State = state,
                Cooldown = heal.CooldownRemaining, Active = heal.ActiveRemaining,
                ExperienceCost = Experience.Cost(LearnedTactic.SeekHealing, i, Time.time) });
            teslaRefs.Add(candidate);
        }
        int picked = HealingPolicy.PickTesla(teslaScratch, health.BaseMovementSpeed, PilotIndex(healTarget));
        return picked >= 0 ? teslaRefs[picked] : null;
    }
    /// <summary>
    /// Healer-side counterpart of SeekTesla for a bot that carries a Tesla dome itself.
    /// </summary>
    private bool PursuePatient(float now, bool underFire)
    {
        TeslaHealing heal = loadout.Healing;
        TeslaAbilityState state = HealingPolicy.State(heal.enabled, health.IsAlive, health.IsStunned, heal.CooldownRemaining, heal.ActiveRemaining);
        // An unusable dome or a blocked pursuit drops the current patient.
        if (state == TeslaAbilityState.Unavailable || pursue.Blocked(now))
        { pursue.Reset(); patient = null; return false; }
        if (now >= nextPatientScan || patient == null || !patient.IsAlive)
        { nextPatientScan = now + 0.9f; patient = PickPatient(heal, state); }
        if (patient == null) { pursue.Reset(); return false; }
        float d = Vector3.Distance(transform.position, patient.transform.position);
        HealSeekOrder order = pursue.Step(now, new HealSeekInput {
            Fraction = (float)patient.HP / patient.MaxHP, Distance = d, InDanger = underFire,
            InsideDome = heal.ActiveRemaining > 0f && d <= 14f, TargetId = PilotIndex(patient) });
        // Name and position are read before patient can be cleared below.
        string name = patient.Pilot.Name;
        Vector3 position = patient.transform.position;
        if (!pursue.Asking) patient = null;
        if (order == HealSeekOrder.Approach)
        { Task = "Curar a " + name; goal = StandOff(position, 4.8f); return true; }
        if (order == HealSeekOrder.Hold)
        { Task = "Curar a " + name; goal = transform.position; return true; }
        return false;
    }
    /// <summary>
    /// Allies are candidates only if they need healing, are within 70 units, and
    /// HealingPolicy.Delay is not negative for the travel time at base speed.
    /// </summary>
    private PracticeTarget PickPatient(TeslaHealing heal, TeslaAbilityState state)
    {
        patientScratch.Clear(); patientRefs.Clear();
        for (int i = 0; i < mode.Pilots.Count; i++)
        {
            PilotState pilot = mode.Pilots[i];
            PracticeTarget candidate = pilot.Mech;
            if (pilot.Team != Team || candidate == null || candidate == health || !candidate.IsTargetable) continue;
            float fraction = (float)candidate.HP / candidate.MaxHP;
            // The current patient is passed as already asking, so it is judged with its existing
            // status.
            if (!HealingPolicy.NeedsHealing(fraction, candidate == patient)) continue;
            float d = Vector3.Distance(transform.position, candidate.transform.position);
            if (d > 70f) continue;
            if (HealingPolicy.Delay(state, heal.CooldownRemaining, heal.ActiveRemaining,
                HealingPolicy.EtaSeconds(d, health.BaseMovementSpeed)) < 0f) continue;
            bool known, fresh = Reachable(candidate, out known);
            patientScratch.Add(new PatientCandidate { Id = i, Fraction = fraction, Distance = d, Reachable = known && fresh,
                InsideDome = heal.ActiveRemaining > 0f && d <= 14f,
                ExperienceCost = Experience.Cost(LearnedTactic.GiveHealing, i, Time.time) });
            patientRefs.Add(candidate);
        }
        int picked = HealingPolicy.PickPatient(patientScratch, PilotIndex(patient));
        return picked >= 0 ? patientRefs[picked] : null;
    }
    /// <summary>
    /// The bot's own healing need is handled before any duty as a healer.
    /// </summary>
    private bool HealGoal(float now, bool underFire)
    {
        float fraction = (float)health.HP / health.MaxHP;
        if (SeekTesla(now, fraction, underFire)) return true;
        return loadout != null && loadout.IsTesla && loadout.Healing != null && loadout.Healing.enabled
            && PursuePatient(now, underFire);
    }
    /// <summary>
    /// Checked every 0.25 s while the dome is ready; the health fractions of living allies within
    /// 14 units, self included, decide whether to activate.
    /// </summary>
    private void UseTesla()
    {
        TeslaHealing tesla = loadout.Healing;
        if (tesla == null || !tesla.enabled || Time.time < nextAbilityCheck) return;
        nextAbilityCheck = Time.time + 0.25f;
        TeslaAbilityState state = HealingPolicy.State(tesla.enabled, health.IsAlive, health.IsStunned, tesla.CooldownRemaining, tesla.ActiveRemaining);
        if (state != TeslaAbilityState.Ready) return;
        fractionScratch.Clear();
        // Starting worst at 2 lets any ally other than self become the aim point; with none the
        // dome is aimed along the turret.
        PracticeTarget trigger = null; float worst = 2f;
        foreach (PilotState pilot in mode.Pilots)
        {
            PracticeTarget ally = pilot.Mech;
            if (pilot.Team != Team || ally == null || !ally.IsAlive) continue;
            if (Vector3.Distance(ally.transform.position, transform.position) > 14f) continue;
            float allyFraction = (float)ally.HP / ally.MaxHP;
            fractionScratch.Add(allyFraction);
            if (ally != health && allyFraction < worst) { worst = allyFraction; trigger = ally; }
        }
        if (!HealingPolicy.ShouldActivate(state, fractionScratch)) return;
        Vector3 origin = turret.position;
        tesla.Track(new Ray(origin, trigger != null ? (GemelasTargetLock.Centre(trigger) - origin).normalized : turret.forward));
        tesla.Activate();
    }
    /// <summary>
    /// Nearest foe within 45 units that this team can see from the ally's position.
    /// </summary>
    private PracticeTarget NearestFoeOf(PracticeTarget ally)
    {
        PracticeTarget best = null; float bestDistance = 45f;
        foreach (PilotState pilot in mode.Pilots)
        {
            PracticeTarget foe = pilot.Mech;
            if (foe == null || foe.Team == Team || !Sees(ally.transform.position, Team, foe)) continue;
            float d = Vector3.Distance(foe.transform.position, ally.transform.position);
            if (d < bestDistance) { bestDistance = d; best = foe; }
        }
        return best;
    }
    /// <summary>
    /// Every 0.3 s while the Guardian ability is ready, looks for an ally hit in the last 2.5 s
    /// within 35 units who has a visible foe; the requester overrides any earlier pick.
    /// </summary>
    private void UseGuardianSupport()
    {
        if (!loadout.IsGuardian || loadout.GuardianAbility == null || !loadout.GuardianAbility.Ready || Time.time < nextGuardCheck) return;
        nextGuardCheck = Time.time + 0.3f;
        PracticeTarget ally = null, foe = null;
        foreach (PilotState pilot in mode.Pilots)
        {
            PracticeTarget candidate = pilot.Mech;
            if (pilot.Team != Team || candidate == null || candidate == health || !candidate.IsAlive) continue;
            if (Time.time - candidate.LastHitAt > 2.5f || Vector3.Distance(candidate.transform.position, transform.position) > 35f) continue;
            PracticeTarget candidateFoe = NearestFoeOf(candidate);
            if (candidateFoe != null && (ally == null || (Assigned && pilot == requester)))
            { ally = candidate; foe = candidateFoe; }
        }
        if (ally == null) return;
        CoopPoint aggressor = new CoopPoint(transform.position.x, transform.position.z);
        CoopPoint wounded = new CoopPoint(ally.transform.position.x, ally.transform.position.z);
        CoopPoint threat = new CoopPoint(foe.transform.position.x, foe.transform.position.z);
        CoopPoint placed; float depth;
        // The barrier is planned on the ground plane from this bot, the ally and the foe; no plan
        // means no activation.
        if (!BarrierPolicy.TryPlan(aggressor, wounded, threat, out placed, out depth)) return;
        Vector3 direction = new Vector3(placed.X - transform.position.x, 0f, placed.Z - transform.position.z).normalized;
        Vector3 origin = transform.position + Vector3.up * 1.5f;
        // Geometry within depth+3 along the direction cancels the cast; otherwise it is placed 10
        // units along that direction from chest height.
        if (Physics.Raycast(origin, direction, depth + 3f, 1, QueryTriggerInteraction.Ignore)) return;
        loadout.GuardianAbility.Activate(origin + direction * 10f);
    }
    /// <summary>
    /// Marks a beacon unusable for 10 s; indexes outside 0 to 30 are ignored so the shift stays
    /// within an int.
    /// </summary>
    private void BlockBeacon(int beacon)
    {
        if (beacon < 0 || beacon >= 31) return;
        // Expired bits are cleared before adding; each call extends every set bit, so blocking
        // beacons 2 and 5 in one window leaves both blocked until 10 s after the second call.
        if (Time.time >= planBlockedUntil) planBlockedBits = 0;
        planBlockedBits |= 1 << beacon;
        planBlockedUntil = Time.time + 10f;
    }
    /// <summary>
    /// Same probe cache as Reachable but keyed by node index, refreshed every 6 s and never
    /// invalidated by redeployment.
    /// </summary>
    private bool ReachableBeacon(int node, out bool known)
    {
        Reach entry; beaconReach.TryGetValue(node, out entry);
        bool fresh = entry.At > 0f;
        if (!fresh || Time.time - entry.At >= 6f)
            if (TakeProbe()) { entry = new Reach { Ok = mode.Navigation.Route(transform.position, mode.Nodes[node].position).Count > 0, At = Time.time }; beaconReach[node] = entry; fresh = true; }
        known = fresh;
        return fresh && entry.Ok;
    }
    /// <summary>
    /// Handles only heal orders (code 3) for a Tesla bot; returns true whenever it has set a goal.
    /// </summary>
    private bool HelpRequester(float now, bool underFire)
    {
        if (requestCode != 3 || loadout == null || !loadout.IsTesla || loadout.Healing == null
            || requester == null || requester.Mech == null) return false;
        PracticeTarget wounded = requester.Mech;
        float fraction = (float)wounded.HP / wounded.MaxHP;
        if (!HealingPolicy.NeedsHealing(fraction, pursue.Asking)) { pursue.Reset(); return false; }
        bool known, fresh = Reachable(wounded, out known);
        // An unprobed route makes the bot wait and re-decide in 0.15 s.
        if (!known) { Task = "Comprobar ruta de ayuda"; goal = transform.position; nextDecision = now + 0.15f; return true; }
        // A known unreachable requester makes the bot hold position instead of falling back to
        // following.
        if (!fresh) { Task = "Ayuda sin ruta segura"; goal = transform.position; return true; }
        TeslaHealing heal = loadout.Healing;
        float distance = Vector3.Distance(transform.position, wounded.transform.position);
        TeslaAbilityState state = HealingPolicy.State(heal.enabled, health.IsAlive, health.IsStunned,
            heal.CooldownRemaining, heal.ActiveRemaining);
        if (state == TeslaAbilityState.Unavailable) return false;
        // If the dome is recharging and Delay is negative for the travel time, the bot escorts at
        // 10 units, or takes cover when under fire.
        if (state == TeslaAbilityState.Recharging && HealingPolicy.Delay(state, heal.CooldownRemaining,
            heal.ActiveRemaining, HealingPolicy.EtaSeconds(distance, health.BaseMovementSpeed)) < 0f)
        {
            pursue.Reset();
            Task = "Escoltar hasta recarga"; goal = underFire ? Cover(health.LastThreat) : StandOff(wounded.transform.position, 10f);
            return true;
        }
        HealSeekOrder order = pursue.Step(now, new HealSeekInput {
            Fraction = fraction, Distance = distance, InDanger = underFire,
            InsideDome = heal.ActiveRemaining > 0f && distance <= 14f, TargetId = PilotIndex(wounded) });
        // HealSeekOrder.None returns false so DecideCore falls back to following the requester.
        if (order == HealSeekOrder.None) return false;
        Task = order == HealSeekOrder.Hold ? "Curando a " + requester.Name : "Acudir a curar a " + requester.Name;
        goal = order == HealSeekOrder.Hold ? transform.position : StandOff(wounded.transform.position, 4.8f);
        return true;
    }
    /// <summary>
    /// Chooses which hostile or neutral beacon to retake. A still-valid cached choice is reused for
    /// up to 1.5 s; otherwise every non-owned node is scored on guards, helpers, contest,
    /// reachability, distance and experience.
    /// </summary>
    private bool RecoveryGoal()
    {
        if (Time.time < nextRecoveryScan && recoveryNode >= 0 && recoveryNode < mode.Nodes.Count
            && mode.Nodes[recoveryNode].owner != Team && (PlanBlockedMask & (1 << recoveryNode)) == 0)
        {
            Task = "Recuperar " + mode.Nodes[recoveryNode].name; goal = mode.Nodes[recoveryNode].position; return true;
        }

        nextRecoveryScan = Time.time + 1.5f;
        bool unowned = false;
        recoveryChoices.Clear();
        for (int candidateIndex = 0; candidateIndex < mode.Nodes.Count; candidateIndex++)
        {
            BeaconMode.Node candidate = mode.Nodes[candidateIndex];
            if (candidate.owner == Team) continue;
            unowned = true;
            // A guard counts only if it is within capture radius plus 10 of the beacon on the
            // ground plane and at least one living ally can see it.
            int visibleGuards = 0;
            foreach (PilotState pilot in mode.Pilots)
            {
                PracticeTarget enemy = pilot.Mech;
                if (pilot.Team == Team || enemy == null || !enemy.IsTargetable) continue;
                Vector3 fromBeacon = enemy.transform.position - candidate.position; fromBeacon.y = 0f;
                if (fromBeacon.magnitude > mode.ActiveCaptureRadius + 10f) continue;
                bool permitted = false;
                foreach (PilotState ally in mode.Pilots)
                    if (ally.Team == Team && ally.Mech != null && ally.Mech.IsAlive
                        && Sees(ally.Mech.transform.position, Team, enemy)) { permitted = true; break; }
                if (permitted) visibleGuards++;
            }
            Vector3 toBeacon = candidate.position - transform.position; toBeacon.y = 0f;
            bool canReach = ReachableBeacon(candidateIndex, out bool beaconKnown);
            // An unprobed route shortens the rescan to 0.2 s so the result is used soon.
            if (!beaconKnown) nextRecoveryScan = Mathf.Min(nextRecoveryScan, Time.time + 0.2f);
            // Counts other living teammates already recovering this same beacon.
            int assignedAllies = 0;
            foreach (PilotState ally in mode.Pilots)
            {
                BeaconBot candidateBot = ally.Mech != null ? ally.Mech.GetComponent<BeaconBot>() : null;
                if (ally.Team == Team && candidateBot != null && candidateBot != this && ally.Mech.IsAlive
                    && candidateBot.RecoveringBeacons && candidateBot.RecoveryNode == candidateIndex)
                    assignedAllies++;
            }
            // Owned is always false because owned nodes were skipped; beacons blocked by the plan
            // mask count as unreachable.
            recoveryChoices.Add(new RecoveryBeaconCandidate {
                Index = candidateIndex, VisibleGuards = visibleGuards, AssignedAllies = assignedAllies,
                Contested = candidate.Rule.Contested, Owned = false, Reachable = canReach && (PlanBlockedMask & (1 << candidateIndex)) == 0,
                Distance = toBeacon.magnitude, ExperienceCost = Experience.Cost(LearnedTactic.Beacon, BeaconContext(candidateIndex), Time.time) });
        }
        // When the team owns every beacon, the order ends with an announcement and DecideCore
        // moves on to later branches.
        if (!unowned)
        {
            ClearOrder();
            mode.Announce(Team, Pilot.Name + ": balizas recuperadas.", 6);
            return false;
        }

        // The previous choice is passed in; a negative result means no beacon can be picked, and
        // the bot holds while routes resolve.
        recoveryNode = BeaconRecoveryPolicy.Pick(recoveryChoices, recoveryNode);
        if (recoveryNode < 0) { Task = "Buscar ruta a balizas"; goal = transform.position; return true; }
        BeaconMode.Node chosenBeacon = mode.Nodes[recoveryNode];
        Task = "Recuperar " + chosenBeacon.name; goal = chosenBeacon.position;
        return true;
    }
    /// <summary>
    /// Experience is scored before the new choice and new episodes are opened after it, so they
    /// compare against the freshly set goal.
    /// </summary>
    private void Decide()
    {
        EvaluateExperience();
        DecideCore();
        TrackExperience();
    }
    /// <summary>
    /// Priority chain in which the first matching branch sets goal and Task and returns: survival
    /// cover, recovery, marked attack, requester, healing, alert, non-objective plan, elimination
    /// hunting, then beacon capture or combat support.
    /// </summary>
    private void DecideCore()
    {
        float now = Time.time;
        // A mark order whose target has become invalid is cleared before anything else runs.
        if (Assigned && requestCode == 5 && !AttackingMarked) ClearOrder();
        target = Threat();
        bool alert = now - health.LastHitAt < 2.5f;
        surviving = false;
        // Hit within 2.5 s and below 60% health means cover from the last attacker, with quick
        // message 3 sent at most once every 25 s.
        if (alert && health.HP < health.MaxHP * 0.6f)
        {
            surviving = true;
            Task = "Cubrirse"; goal = Cover(health.LastThreat);
            if (Time.time >= alertCooldown) { mode.QuickMessage(Pilot, 3); alertCooldown = Time.time + 25f; }
            return;
        }
        if (RecoveringBeacons)
        {
            // While recovering, healing takes priority; if RecoveryGoal returns false after all
            // beacons are retaken, later branches run.
            if (HealGoal(now, alert)) return;
            if (RecoveryGoal()) return;
        }
        if (AttackingMarked)
        {
            bool seen = Visible(markedEnemy);
            if (seen) { markedLastSeen = markedEnemy.transform.position; markedSeenAt = now; }
            Vector3 gap = markedLastSeen - transform.position; gap.y = 0f;
            // The chase ends when the enemy is unseen, the bot is within 6 units of the last
            // sighting and more than 3 s have passed; otherwise the bot keeps searching.
            if (!seen && gap.magnitude < 6f && now - markedSeenAt > 3f) { ClearOrder(); nextDecision = 0f; }
            else
            {
                Task = seen ? "Atacar a " + markedEnemy.Pilot.Name : "Buscar ultimo contacto";
                // requestPosition 0 flanks on one side and any other value on the opposite side.
                Vector3 side = Vector3.Cross(Vector3.up, gap.normalized) * (requestPosition == 0 ? -1 : 1);
                // When seen, the goal stands 12 units short of the enemy on the bot's side and 3
                // units to the flank; when unseen, it heads to the last sighting.
                goal = seen ? markedLastSeen - gap.normalized * 12f + side * 3f : mode.Navigation.SafePoint(markedLastSeen);
                return;
            }
        }
        // Follows a living requester: code 4 trails 6 units behind, and every code keeps 3 units
        // to the side given by requestPosition.
        if (Assigned && requester.Mech != null && requester.Mech.IsAlive)
        {
            if (HelpRequester(now, alert)) return;
            Vector3 follow = requester.Mech.transform.position + (requestCode == 4 ? -requester.Mech.transform.forward * 6f : Vector3.zero)
                + requester.Mech.transform.right * (requestPosition == 0 ? -3 : 3);
            // Within 6 units of the follow point with a visible threat, the bot stops and fights
            // in place.
            bool escortFight = target != null && Visible(target) && Vector3.Distance(transform.position, follow) < 6f;
            Task = escortFight ? "Escoltar y disparar" : requestCode == 3 ? "Ayudar a " + requester.Name : "Cubrir retaguardia";
            goal = escortFight ? transform.position : mode.Navigation.SafePoint(follow);
            return;
        }
        if (HealGoal(now, alert)) return;
        // During an alert window with a threat, the bot takes cover from that threat.
        if (Time.time < AlertUntil && target != null) { Task = "Alerta"; goal = Cover(target.transform.position); return; }
        if (HasPlan && PlanOrder.Intent != CoopIntent.Objective)
        {
            Vector3 destination = mode.Navigation.SafePoint(new Vector3(PlanOrder.Point.X, transform.position.y, PlanOrder.Point.Z));
            if (PlanOrder.Intent == CoopIntent.Regroup)
            {
                Task = "Reagrupar";
                // Regroup points sit 3 units from the plan point at index*72 degrees, so five
                // consecutive indexes form a ring.
                goal = mode.Navigation.SafePoint(destination + Quaternion.Euler(0f, index * 72f, 0f) * Vector3.forward * 3f);
            }
            else
            {
                Vector3 offset = destination - transform.position; offset.y = 0f;
                // Reinforcing stops 8 units short when more than 10 away; closer than that the bot
                // holds position.
                Task = "Reforzar"; goal = offset.magnitude > 10f ? mode.Navigation.SafePoint(destination - offset.normalized * 8f) : transform.position;
            }
            return;
        }
        // Eclipse has its own ring-based positioning in elimination mode.
        if (mode.Elimination && BattleMapRuntime.Current.ActiveMap == BattleMapId.Eclipse)
            { DecideEclipsePosition(); return; }
        if (mode.Elimination)
        {
            Task = "Buscar rivales";
            // Per-map rally points for elimination; other maps rally at the world origin, and a
            // known threat replaces the rally as the goal.
            Vector3 rally = BattleMapRuntime.Current.ActiveMap == BattleMapId.Terminal ? BattleMapRuntime.TerminalRally
                : BattleMapRuntime.Current.ActiveMap == BattleMapId.Pueblo ? new Vector3(8f, 6f, 0f)
                : BattleMapRuntime.Current.ActiveMap == BattleMapId.Jardin ? new Vector3(0f, 0f, 24f) : Vector3.zero;
            goal = target != null ? target.transform.position : mode.Navigation.SafePoint(rally);
            return;
        }
        // An objective plan names the beacon; otherwise the slot index picks one by modulo over
        // the node list.
        BeaconMode.Node node = HasPlan && PlanOrder.Intent == CoopIntent.Objective && PlanOrder.Beacon >= 0
            && PlanOrder.Beacon < mode.Nodes.Count ? mode.Nodes[PlanOrder.Beacon] : mode.Nodes[index % mode.Nodes.Count];
        float distance = Vector3.Distance(transform.position, node.position);
        // Slots with index%5 of 2, 3 or 4 break off to fight a threat within 18 units, or any
        // threat while alerted, unless already within 3 units of the beacon.
        if (index % 5 >= 2 && target != null && (Vector3.Distance(target.transform.position, transform.position) < 18f || alert) && distance > 3f)
        {
            Task = "Apoyar combate";
            Vector3 away = target.transform.position - transform.position; away.y = 0f;
            // A threat over 24 units away is approached to 17 units; closer threats send the bot
            // to cover.
            goal = Vector3.Distance(target.transform.position, transform.position) > 24f ? target.transform.position - away.normalized * 17f : Cover(target.transform.position);
        }
        else { Task = node.owner == Team ? "Defender " + node.name : "Capturar " + node.name; goal = node.position; }
    }
    /// <summary>
    /// Eclipse elimination positioning: without a target, bots advance along per-slot approach
    /// points; with a target they hold a clear firing spot or move to a flanking firing angle.
    /// </summary>
    private void DecideEclipsePosition()
    {
        Vector3 position = transform.position;
        // role ranges from -2 to 2 for non-negative indexes and sets the side and size of the
        // flank offset.
        int role = Mathf.Abs(index % 5) - 2;
        TacticalNavigation navigation = mode.Navigation;
        if (target == null)
        {
            Task = "Avanzar por el anillo";
            Vector3 approach = BattleMapRuntime.EclipseApproach(index, Team);
            // Within 8 units of its approach point, the bot rotates that point 38 degrees around
            // the world origin, toward a side set by role, to keep moving along the ring.
            if ((position - approach).sqrMagnitude < 64f)
                approach = Quaternion.Euler(0f, role < 0 ? -38f : 38f, 0f) * approach;
            goal = navigation.SafePoint(approach);
            return;
        }

        Vector3 facing = target.transform.position - position; facing.y = 0f;
        Vector3 side = Vector3.Cross(Vector3.up, facing.normalized);
        bool occupied = false;
        foreach (PilotState pilot in mode.Pilots)
        {
            PracticeTarget ally = pilot.Mech;
            if (ally == null || ally == health || !ally.IsAlive || ally.Team != Team) continue;
            // A teammate within 6 units makes the current spot count as crowded.
            if ((ally.transform.position - position).sqrMagnitude < 36f) { occupied = true; break; }
        }
        // The bot holds when uncrowded with a visible target between 12 and 30 units away.
        if (!occupied && facing.sqrMagnitude >= 144f && facing.sqrMagnitude <= 900f && Visible(target))
        {
            Task = "Mantener posición de tiro";
            goal = position;
            return;
        }

        Task = "Buscar ángulo de tiro";
        // Candidate firing spot 16 units short of the target, shifted sideways by role*5; role -2,
        // for example, shifts it 10 units.
        Vector3 candidate = target.transform.position - facing.normalized * 16f + side * (role * 5f);
        Vector3 aim = navigation.SafePoint(candidate);
        // If snapping moved the candidate more than 6 units or no route reaches it, the bot heads
        // toward the target instead.
        if ((aim - candidate).sqrMagnitude > 36f || navigation.Route(position, aim).Count == 0)
            aim = navigation.SafePoint(target.transform.position);
        goal = aim;
    }
    /// <summary>
    /// Per-frame driver: decide on the timer, then steer along the route, detect stalls, use
    /// support abilities and fire with the loadout's weapon branch.
    /// </summary>
    private void Update()
    {
        if (Pilot != null && Pilot.IsRemotePartyMember) return;
        var _atRig = mode != null ? mode.GetComponent<HangarGeneralChat>() : null;
        if (_atRig != null && _atRig.IsGuestBattle) return;
        if (mode == null || !mode.IsBattleActive || !health.IsAlive || mode.Navigation == null || (!mode.Elimination && mode.Nodes.Count == 0)) return;
        // A stunned bot cancels its burst, resets stall tracking and still passes zero velocity
        // through the movement step.
        if (health.IsStunned)
        { burst = false; progress.Reset(); MoveWithAbilities(Vector3.zero, Time.deltaTime); return; }
        // Decisions run at most every 0.45 s, or sooner when another step zeroes nextDecision.
        if (Time.time >= nextDecision) { nextDecision = Time.time + 0.45f; Decide(); }
        bool reacted = Reacted(target);
        UpdateBattleAbilities(reacted);
        // While escaping, the escape point replaces the decided goal.
        Vector3 active = Time.time < escapeUntil ? escapeGoal : goal;
        Vector3 arrival = active - transform.position; arrival.y = 0f;
        // Arrival means within 0.25 units on the ground plane, since 0.0625 is 0.25 squared.
        bool arrived = arrival.sqrMagnitude < 0.0625f;
        // During an octopus dash the bot neither steers nor calls the movement step.
        bool dashFrozen = loadout != null && loadout.IsOctopus && loadout.Ability.Dashing;
        if (!arrived && !dashFrozen)
        {
            // A new route is requested when the timer expires, or when the goal has moved more
            // than 3 units and at least 0.5 s have passed since the last route, since the timer is
            // set 1.8 s ahead.
            if (Time.time >= repath || (active - routeGoal).sqrMagnitude > 9f && Time.time >= repath - 1.3f)
            {
                path = mode.Navigation.Route(transform.position, active); waypoint = 0;
                routeGoal = active; repath = Time.time + 1.8f;
                if (path.Count == 0 && Time.time >= escapeUntil)
                {
                    // A failed search means the instruction itself is not travelable.
                    FinishEpisode(ref beaconEpisode, false);
                    FinishEpisode(ref coverEpisode, false);
                    FinishEpisode(ref healingEpisode, false);
                    if (RecoveringBeacons && recoveryNode >= 0) BlockBeacon(recoveryNode);
                    else if (HasPlan && PlanOrder.Intent == CoopIntent.Objective) BlockBeacon(PlanOrder.Beacon);
                }
            }
            // Waypoints within 0.23 units are skipped, since 0.0529 is 0.23 squared.
            while (waypoint < path.Count) { var d = path[waypoint] - transform.position; d.y = 0; if (d.sqrMagnitude >= 0.0529f) break; waypoint++; }
            while (waypoint + 1 < path.Count && TacticalNavigation.CanAdvance(transform.position, path[waypoint + 1])) waypoint++;
            if (waypoint < path.Count)
            {
                Vector3 direction = path[waypoint] - transform.position; direction.y = 0;
                // Speed is capped at distance divided by the frame time so the bot does not
                // overshoot, and under 1 unit the clamped direction shrinks it further: 0.1 units
                // at 0.02 s and base speed 8 gives 0.1*5 = 0.5 units/s.
                Vector3 velocity = Vector3.ClampMagnitude(direction, 1f) * health.SpeedFactor
                    * Mathf.Min(health.BaseMovementSpeed, direction.magnitude / Mathf.Max(Time.deltaTime, 0.001f));
                MoveWithAbilities(velocity, Time.deltaTime);
                // Turning speed scales with SpeedFactor, so a slowed mech also turns slowly.
                if (direction.sqrMagnitude > 0.001f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction), Time.deltaTime * 6 * health.SpeedFactor);
            }
            else MoveWithAbilities(Vector3.zero, Time.deltaTime);
        }
        else if (!dashFrozen) MoveWithAbilities(Vector3.zero, Time.deltaTime);
        // A stall counts only while trying to move; it fails open episodes, blocks an objective
        // beacon, and sends the bot toward a new escape point for 1.8 s with an immediate
        // re-decision.
        if (progress.Blocked(transform.position, !arrived && !dashFrozen && health.SpeedFactor > 0.01f, Time.deltaTime))
        {
            FinishEpisode(ref beaconEpisode, false);
            FinishEpisode(ref coverEpisode, false);
            FinishEpisode(ref healingEpisode, false);
            if (HasPlan && PlanOrder.Intent == CoopIntent.Objective) BlockBeacon(PlanOrder.Beacon);
            // The rising attempt count lets EscapePoint return a different point on repeated
            // stalls.
            escapeGoal = mode.Navigation.EscapePoint(transform.position, goal, escapeAttempt++);
            escapeUntil = Time.time + 1.8f; path.Clear(); waypoint = 0; repath = 0f; nextDecision = 0f;
        }
        // Support abilities run every frame but throttle themselves with their own timers.
        if (loadout != null && loadout.IsTesla) UseTesla();
        if (loadout != null && loadout.IsGuardian) UseGuardianSupport();
        // Each of the first four weapon branches returns early, so the barrier check at the end of
        // Update is reached only by the fallback volley branch.
        if (loadout != null && loadout.IsAracnido)
        {
            burst = false;
            // Spider arms fire only after the EMP lockout, after the reaction delay, and while the
            // target is visible.
            bool firing = EMPReloadRemaining <= 0f && reacted && Visible(target);
            Vector3 aim = firing ? GemelasTargetLock.Centre(target) : turret.position + turret.forward * 70f;
            if (firing) turret.rotation = Quaternion.Slerp(turret.rotation, Quaternion.LookRotation(aim - turret.position),
                Time.deltaTime * 20f * SpecterCurse.Torso(health));
            Ray ray = new Ray(turret.position, turret.forward);
            // Shots are released only once the turret is within 6 degrees of the aim point.
            bool ready = firing && FacingTarget(turret, aim);
            loadout.SpiderArms.Fire(ready, ready, ray);
            // The web is cast on a target within 9 units.
            if (firing && Vector3.Distance(transform.position, target.transform.position) <= 9f && loadout.Web.Ready) loadout.Web.Activate();
            return;
        }
        else if (loadout != null && loadout.IsOctopus && !loadout.UsesSides)
        {
            burst = false;
            bool shooting = reacted && Visible(target);
            // Octopus weapons fire only within 50 units.
            bool inRange = shooting && Vector3.Distance(transform.position, target.transform.position) <= 50f;
            if (shooting)
            {
                Vector3 d = GemelasTargetLock.Centre(target) - (transform.position + Vector3.up * 2.25f);
                turret.rotation = Quaternion.Slerp(turret.rotation, Quaternion.LookRotation(d),
                    Time.deltaTime * 20f * health.SpeedFactor / SpecterCurse.Legs(health) * SpecterCurse.Torso(health));
            }
            Ray ray = new Ray(turret.position, shooting ? (GemelasTargetLock.Centre(target) - turret.position).normalized : turret.forward);
            // Each arm fires when its pulse is ready or it has no charge mechanic.
            bool l = inRange && (loadout.Weapons.Left.PulseReady || !loadout.Weapons.Left.Charged);
            bool r = inRange && (loadout.Weapons.Right.PulseReady || !loadout.Weapons.Right.Charged);
            loadout.Weapons.Fire(l, r, ray);
            return;
        }
        else if (loadout != null && (loadout.UsesSides || loadout.UsesStorm || loadout.UsesRocket))
        {
            // Shared path for the side, storm and rocket weapons; with no target the turret aim
            // stays at a point far ahead.
            bool shooting = EMPReloadRemaining <= 0f && reacted && Visible(target);
            Vector3 aim = target != null ? target.transform.position + Vector3.up * 2f : turret.position + turret.forward * 160f;
            Vector3 pose;
            // Side weapons may replace the aim with a pose point while firing.
            if (shooting && loadout.UsesSides && loadout.Sides.PrismaPosePoint(out pose)) aim = pose;
            if (shooting) turret.rotation = Quaternion.Slerp(turret.rotation, Quaternion.LookRotation(aim - turret.position),
                Time.deltaTime * 20f * health.SpeedFactor / SpecterCurse.Legs(health) * SpecterCurse.Torso(health));
            // Slot 6 starters keep their VigiaSpecter tracking the turret ray.
            if (loadout.IsStarter && loadout.SelectedSlot == 6)
                GetComponent<VigiaSpecter>()?.Track(new Ray(turret.position, turret.forward), Time.deltaTime);
            // Starter ability fires whenever ready on slot 6; on other non-Cometa slots only while
            // shooting or within 2 s of being hit.
            if (loadout.IsStarter && !CometaFlight.Supports(loadout.SelectedSlot) && loadout.StarterAbility.Ready
                && ((loadout.SelectedSlot == 6) || (shooting || Time.time - health.LastHitAt < 2f)))
                loadout.StarterAbility.Activate();
            // The facing check is applied after the ability decision, so the ability can trigger
            // before the turret lines up.
            shooting &= FacingTarget(turret, aim);
            Ray ray = new Ray(turret.position, turret.forward);
            if (loadout.UsesSides) loadout.Sides.Fire(shooting, shooting, ray);
            else if (loadout.UsesRocket)
            {
                // Rockets also need the target within 100 units.
                shooting &= target != null && Vector3.Distance(transform.position, target.transform.position) <= 100f;
                loadout.Rocket.Fire(shooting, shooting, ray);
            }
            else loadout.Storm.Fire(shooting, shooting, ray);
            // A Guardian using these weapons casts at the aim point when the target is under 45
            // units.
            if (shooting && loadout.IsGuardian && loadout.GuardianAbility.Ready && Vector3.Distance(transform.position, target.transform.position) < 45f)
                loadout.GuardianAbility.Activate(aim);
            return;
        }
        else if (loadout != null && loadout.IsGuardian)
        {
            burst = false;
            bool shooting = reacted && Visible(target);
            GemelasTargetLock gemelas = GetComponent<GemelasTargetLock>();
            if (shooting)
            {
                Vector3 d = GemelasTargetLock.Centre(target) - turret.position;
                turret.rotation = Quaternion.Slerp(turret.rotation, Quaternion.LookRotation(d),
                    Time.deltaTime * 20f * health.SpeedFactor / SpecterCurse.Legs(health) * SpecterCurse.Torso(health));
            }
            Ray ray = new Ray(turret.position, turret.forward);
            gemelas.Track(ray, Time.deltaTime);
            loadout.Gemelas.Fire(shooting && gemelas.Locked, shooting && gemelas.Locked, ray);
            if (shooting && loadout.GuardianAbility.Ready && Vector3.Distance(transform.position, target.transform.position) < 45f)
                loadout.GuardianAbility.Activate(GemelasTargetLock.Centre(target));
            return;
        }
        else
        {
            if (EMPReloadRemaining > 0f) burst = false;     // EMP lockout: keep bot aim but no volley
            if (EMPReloadRemaining <= 0f && reacted && Visible(target))
            {
                // Flight time assumes 80 units per second; at 40 units that is 0.5 s, so a target
                // moving at 6 with LeadFactor 1 is led by 3 units.
                float travel = Vector3.Distance(transform.position, target.transform.position) / 80f;
                lastAim = target.transform.position + Vector3.up * 2f
                    + target.Velocity * travel * Profile.LeadFactor;
                Vector2 errorDeg = health.AimInterference;
                Vector3 aimDir = lastAim - (transform.position + Vector3.up * 2.25f);
                // Aim interference rotates the aim by pitch and yaw degrees.
                aimDir = Quaternion.Euler(errorDeg.y, errorDeg.x, 0f) * aimDir;
                // The turret turns at rate 5 while chilled and 40 otherwise.
                turret.rotation = Quaternion.Slerp(turret.rotation, Quaternion.LookRotation(aimDir),
                    Time.deltaTime * (health.ChillRemaining > 0f ? 5 : 40));
                // A burst starts 0.45 s plus index%3*0.13 s after acquisition, which staggers
                // teammates.
                if (!burst && ammo > 0 && Time.time >= ready) { burst = true; ready = Time.time + 0.45f + (index % 3 * 0.13f); }
            }
            // An empty magazine refills to 8 once the reload time passes, with a 0.6 s delay
            // before firing.
            if (ammo == 0 && Time.time >= reload) { ammo = 8; ready = Time.time + 0.6f; }
            // Each shot launches a pair of missiles from both sides of the turret with random
            // spread of up to AimSpreadDegrees plus interference; 0.32 s between pairs, and the
            // eighth pair starts an 11 s reload.
            if (EMPReloadRemaining <= 0f && burst && ammo > 0 && Time.time >= ready)
            {
                float spread = Profile.AimSpreadDegrees;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 origin = turret.TransformPoint(new Vector3(side * 1.55f, 0, 1.75f));
                    Vector3 direction = (lastAim - origin).normalized;
                    Vector2 err = health.AimInterference;
                    direction = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread) + err.y,
                        UnityEngine.Random.Range(-spread, spread) + err.x, 0f) * direction;
                    StormMissile.Launch(origin, direction, turret.forward, glow, gold, dark, tracer, null, Team, transform);
                }
                ammo--; ready = Time.time + 0.32f;
                if (ammo == 0) { burst = false; reload = Time.time + 11f; }
            }
        }
        // Without a DeathAngel component, a hit in the last second below 50% health raises a
        // barrier at most once every 16 s.
        if (GetComponent<DeathAngelAbility>() == null && Time.time - health.LastHitAt < 1f && health.HP < health.MaxHP * 0.5f && Time.time >= shieldReady)
        { mode.Arena.CreateBarrier(health); shieldReady = Time.time + 16f; }
    }
    /// <summary>
    /// Sprint charge for octopus loadouts; MoveWithAbilities multiplies velocity by 1.2 while it is
    /// boosting.
    /// </summary>
    private readonly TurboCharge abilitySprint = new TurboCharge();

    /// <summary>
    /// Per-life ability reset; the first ability tick is staggered like decisions.
    /// </summary>
    private void ResetBattleAbilities()
    {
        abilitySprint.Reset();
        nextBattleAbility = Time.time + (index % 5 * 0.07f);
        airborneSince = thrustUntil = nextRepairAbility = 0f;
        flightToggle = false;
    }

    /// <summary>
    /// True if any other living mech, on either team, has an enabled octopus ability dashing or
    /// raining, so two do not run at once.
    /// </summary>
    private bool AnotherRockActive()
    {
        foreach (PilotState pilot in mode.Pilots)
        {
            PracticeTarget actorMech = pilot.Mech;
            if (actorMech == null || actorMech == health || !actorMech.IsAlive) continue;
            OctopusAbility abilityRec = actorMech.GetComponent<OctopusAbility>();
            if (abilityRec != null && abilityRec.enabled && (abilityRec.Dashing || abilityRec.RainRemaining > 0f)) return true;
        }
        return false;
    }

    /// <summary>
    /// Sets flightToggle and thrust timing for MoveWithAbilities later in the same frame. Sprint is
    /// stepped every frame; the other abilities are considered every 0.35 s.
    /// </summary>
    private void UpdateBattleAbilities(bool reacted)
    {
        flightToggle = false;
        if (loadout == null || !health.IsAlive || health.IsStunned) return;

        // The route counts as far beyond 12 units, which lets the octopus sprint charge boost.
        bool routeFar = (goal - transform.position).sqrMagnitude > 12f * 12f;
        abilitySprint.Step(Time.deltaTime, loadout.IsOctopus && routeFar, !loadout.IsOctopus || !loadout.Ability.Dashing);
        if (Time.time < nextBattleAbility) return;
        nextBattleAbility = Time.time + 0.35f;
        bool recentDamage = Time.time - health.LastHitAt < 2.5f;
        bool closeFoe = reacted && target != null && target.IsTargetable && Visible(target);
        float foeDistance = closeFoe ? Vector3.Distance(transform.position, target.transform.position) : float.MaxValue;
        // The octopus ability fires at a visible target between 5 and 40 units when no other rock
        // is active.
        if (loadout.IsOctopus && closeFoe && foeDistance < 40f && foeDistance > 5f
            && loadout.Ability.Ready && !AnotherRockActive())
            loadout.Ability.Activate(target.transform.position);

        DeathAngelAbility angel = GetComponent<DeathAngelAbility>();
        // DeathAngel activates after recent damage or with a visible foe within 30 units.
        if (angel != null && angel.enabled && angel.Ready && (recentDamage || (closeFoe && foeDistance < 30f))) angel.Activate();
        // Slot 7 starters activate after recent damage or with a visible foe within 65 units.
        if (loadout.SelectedSlot == 7 && loadout.StarterAbility.Ready
            && (recentDamage || (closeFoe && foeDistance < 65f)))
            loadout.StarterAbility.Activate();

        // Repair drones go to the lowest-scoring ally below 85% health within 200 units, scored by
        // distance plus health fraction times 40.
        if (loadout.IsRelevo && loadout.RepairDrones.Ready && Time.time >= nextRepairAbility)
        {
            PracticeTarget mended = null; float bestScore = float.MaxValue;
            foreach (PilotState pilot in mode.Pilots)
            {
                PracticeTarget mech = pilot.Mech;
                if (mech == null || mech == health || mech.Team != Team || !mech.IsAlive || mech.HP >= mech.MaxHP * 0.85f) continue;
                float d = Vector3.Distance(transform.position, mech.transform.position);
                if (d > 200f) continue;
                float score = d + (float)mech.HP / mech.MaxHP * 40f;
                // A heal requester gets -200, which beats any unmodified score; otherwise an ally
                // 50 units away at 50% scores 70 and loses to one 30 units away at 80%, which
                // scores 62.
                if (Assigned && requestCode == 3 && pilot == requester) score -= 200f;
                if (score < bestScore) { bestScore = score; mended = mech; }
            }
            if (mended != null)
            {
                Vector3 origin = transform.position + Vector3.up * 2.25f;
                // The 4 s retry delay is set only when the proposal is accepted.
                if (loadout.RepairDrones.ActivateProposed(mended, mended.DeploymentId,
                        new Ray(origin, GemelasTargetLock.Torso(mended) - origin)))
                    nextRepairAbility = Time.time + 4f;
            }
        }

        if (loadout.IsVertice)
        {
            // Takeoff needs no flight in progress, no landing and no recharge; an airborne bot
            // lands after 5 s or below 20% health.
            bool canLift = !loadout.Vertice.FlightCommanded && !loadout.Vertice.Landing && loadout.Vertice.RechargeRemaining <= 0f;
            if (canLift && (recentDamage || (closeFoe && foeDistance > 12f && foeDistance < 90f)))
            { flightToggle = true; airborneSince = Time.time; }
            else if (loadout.Vertice.FlightCommanded && (Time.time - airborneSince > 5f || health.HP < health.MaxHP * 0.2f))
                flightToggle = true;
        }
        // A Volador takes off on the same triggers and lands after 6 s aloft.
        if (loadout.IsVolador)
        {
            bool airborne = loadout.Volador.Airborne;
            if (loadout.Volador.Ready && (recentDamage || (closeFoe && foeDistance > 12f && foeDistance < 90f)))
            { flightToggle = true; airborneSince = Time.time; }
            else if (airborne && Time.time - airborneSince > 6f) flightToggle = true;
        }

        // Slot 5 uses CometaFlight, adding it if missing, and thrusts for 1.25 s when grounded
        // with over 0.9 fill and a trigger, here a foe between 12 and 70 units.
        if (loadout.SelectedSlot == 5)
        {
            CometaFlight flight = GetComponent<CometaFlight>(); if (flight == null) flight = gameObject.AddComponent<CometaFlight>();
            if (!flight.Airborne && flight.Fill > 0.9f && (recentDamage || (closeFoe && foeDistance > 12f && foeDistance < 70f)))
                thrustUntil = Time.time + 1.25f;
        }
    }

    /// <summary>
    /// Goal the current path was computed for, compared with the active goal to decide early
    /// repathing.
    /// </summary>
    private Vector3 routeGoal;
    private int waypoint, escapeAttempt;
    private Vector3 escapeGoal;
    private float escapeUntil;
    /// <summary>
    /// Tracks whether the bot is making progress while trying to move; Blocked reports a stall.
    /// </summary>
    private readonly BotProgressWatch progress = new BotProgressWatch();
    private float nextBattleAbility, airborneSince, thrustUntil;
    private float nextRepairAbility;
    private bool flightToggle;

    /// <summary>
    /// Applies velocity through the loadout's movement model and consumes flightToggle, so a toggle
    /// set for this frame is applied at most once.
    /// </summary>
    private void MoveWithAbilities(Vector3 velocity, float dt)
    {
        if (loadout == null) { MechFallMotion.Move(controller, velocity, dt); return; }
        bool rise = flightToggle && !health.IsStunned;
        flightToggle = false;
        // The octopus sprint boost raises speed by 20% while active.
        if (loadout.IsOctopus && abilitySprint.Boosting) velocity *= 1.2f;
        if (loadout.IsVertice) loadout.Vertice.Move(controller, velocity, rise, dt);
        else if (loadout.IsVolador) loadout.Volador.Step(controller, velocity, velocity.sqrMagnitude > 0.01f, rise, dt);
        else if (loadout.SelectedSlot == 5)
            (TryGetComponent(out CometaFlight cometaFlight) ? cometaFlight : gameObject.AddComponent<CometaFlight>()).Step(
                controller, velocity, velocity.sqrMagnitude > 0.01f ? velocity.normalized : Vector3.zero,
                Time.time < thrustUntil && !health.IsStunned, dt);
        else MechFallMotion.Move(controller, velocity, dt);
    }
}
