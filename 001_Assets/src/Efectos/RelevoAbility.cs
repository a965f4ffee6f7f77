/*
 * Provides the Relevo ally-repair ability: the rank stats, a grid route planner for repair drones,
 * the drone's folding and rotor visuals, and the component that aims, charges and launches drones.
 * RelevoModel.Create builds the body and its visual rig, then hands the rig to RelevoAbility,
 * which places one folded drone in each battery socket. Keyboard space presses are queued by an
 * input-system callback, and ProcessLaunchInputs turns them into Activate calls. Activate needs a
 * lock set by Track or ActivateProposed, spends one charge and spawns a RelevoRepairDrone from the
 * carried drone's position. Update then refills charges one at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Unity.Netcode;

public static class RelevoDefinition
{
    public const int Slot = 9, Capacity = 3;
    public const float Height = 3f, Radius = .58f, Reach = 200f, AcquireSeconds = .15f;
    public const float RepairFraction = .25f, RepairSeconds = 5f, ChargeSeconds = 12f;
    public const float FlightSpeed = 18f, FlightLifetime = 12f;
    public const string Rarity = "Diferente";

    /// <summary>
    /// Parallel tables with seven entries: indices 0 to 5 are one to six stars, and index 6 is the
    /// maxed six-star rank.
    /// </summary>
    static readonly int[] RankHP = {12000, 41600, 64400, 93300, 129900, 175800, 227300},
        RankEnergy = {8, 12, 16, 20, 24, 28, 32};
    /// <summary>
    /// Stars are clamped to 1..6, and maxed only counts at six stars. For example, stars 8 with
    /// maxed gives s=6 and index 6, so HP 227300 and Energy 32. Stars 0 gives index 0, so HP 12000
    /// and Energy 8.
    /// </summary>
    public static DeathAngelRank Rank(int stars, bool maxed = false)
    {
        int s = Mathf.Clamp(stars, 1, 6);
        bool maximum = maxed && s == 6;
        int index = maximum ? 6 : s - 1;
        return new DeathAngelRank { Stars = s, Maxed = maximum, HP = RankHP[index], Energy = RankEnergy[index], SpeedKmh = 17.6f };
    }
}

public static class RelevoDroneNavigation
{
    public const float CruiseHeight = 4.5f, Clearance = .28f, Cell = 2.5f;
    const int Layers = 4, Budget = 1600;

    /// <summary>
    /// A segment counts as open when a sphere of radius Clearance swept from a to b hits no
    /// obstacle, and the sphere at b overlaps none. Layers 8 and 9 are left out of both queries. A
    /// near-zero segment returns true before casting with a degenerate direction.
    /// </summary>
    public static bool Clear(Vector3 a, Vector3 b, int team)
    {
        Vector3 d = b - a;
        if (d.sqrMagnitude < .00001f) return true;
        foreach (RaycastHit h in Physics.SphereCastAll(a, Clearance, d.normalized, d.magnitude,
            ~((1 << 8) | (1 << 9)), QueryTriggerInteraction.Ignore)) if (Obstacle(h.collider, team)) return false;
        // The endpoint check catches colliders that b sits inside, not only those crossed on the
        // way.
        foreach (Collider c in Physics.OverlapSphere(b, Clearance, ~((1 << 8) | (1 << 9)), QueryTriggerInteraction.Ignore))
            if (Obstacle(c, team)) return false;
        return true;
    }
    /// <summary>
    /// Practice targets never block. A barrier shield blocks only when its team differs from the
    /// given team. Any other collider blocks.
    /// </summary>
    static bool Obstacle(Collider c, int team)
    {
        if (c.GetComponentInParent<PracticeTarget>() != null) return false;
        BarrierShield barrier = c.GetComponentInParent<BarrierShield>();
        return barrier == null || barrier.Team != team;
    }
    /// <summary>
    /// Uses the battle map's ground height when a map is active. Otherwise it casts down from y=500
    /// against layer mask 1 and falls back to 0 on a miss.
    /// </summary>
    public static float Floor(float x, float z)
    {
        BattleMapRuntime map = BattleMapRuntime.Current;
        if (map != null) return map.Ground(x, z);
        return Physics.Raycast(new Vector3(x, 500f, z), Vector3.down, out RaycastHit h, 1000f,
            1, QueryTriggerInteraction.Ignore) ? h.point.y : 0f;
    }

    /// <summary>
    /// A* search over a 3D grid anchored at from. Cells are 2.5 units apart horizontally, in four
    /// layers 3 units apart above cruise height over the local ground. Returns the waypoints ending
    /// at goal, or null.
    /// </summary>
    public static List<Vector3> Plan(Vector3 from, Vector3 goal, int team)
    {
        Vector2 origin = new Vector2(from.x, from.z);
        // Caches ground height per column, so each x/z column is sampled once, whatever its layer.
        Dictionary<Vector2Int, float> ground = new Dictionary<Vector2Int, float>();
        Vector3 P(Vector3Int k)
        {
            Vector2Int g = new Vector2Int(k.x, k.z);
            if (!ground.TryGetValue(g, out float y))
            {
                y = Floor(origin.x + k.x * Cell, origin.y + k.z * Cell);
                ground[g] = y;
            }
            // For example, with origin (10,20), k=(2,1,-1) and ground 1, the point is (15,
            // 1+4.5+3=8.5, 17.5).
            return new Vector3(origin.x + k.x * Cell, y + CruiseHeight + k.y * 3f, origin.y + k.z * Cell);
        }

        int ax = Mathf.RoundToInt((goal.x - from.x) / Cell), az = Mathf.RoundToInt((goal.z - from.z) / Cell);
        // The search box is the goal's cell offset plus a six-cell margin. A goal 25 units along
        // +x gives ax=10, so x runs from -6 to 16.
        int minX = Mathf.Min(0, ax) - 6, maxX = Mathf.Max(0, ax) + 6, minZ = Mathf.Min(0, az) - 6, maxZ = Mathf.Max(0, az) + 6;
        var open = new List<Vector3Int>();
        var cost = new Dictionary<Vector3Int, float>();
        var parent = new Dictionary<Vector3Int, Vector3Int>();
        var closed = new HashSet<Vector3Int>();
        // Seeds the open list with up to 100 cells (5x5 around from, all four layers) that are
        // reachable in a straight line, costed by direct distance. Seeds get no parent, so
        // reconstruction stops at them and from itself is not in the route.
        for (int y = 0; y < Layers; y++)
            for (int x = -2; x <= 2; x++)
                for (int z = -2; z <= 2; z++)
                {
                    var k = new Vector3Int(x, y, z);
                    Vector3 p = P(k);
                    if (!Clear(from, p, team)) continue;
                    cost[k] = Vector3.Distance(from, p);
                    open.Add(k);
                }
        int explored = 0;
        // The budget caps how many entries are popped at 1600, bounding the work when the goal is
        // unreachable.
        while (open.Count > 0 && explored++ < Budget)
        {
            int best = 0;
            float bestScore = float.PositiveInfinity;
            // Linear scan for the lowest cost plus straight-line distance to goal; the open list
            // is not a heap.
            for (int i = 0; i < open.Count; i++)
            {
                Vector3Int candidate = open[i];
                float score = cost[candidate] + Vector3.Distance(P(candidate), goal);
                if (score < bestScore) { bestScore = score; best = i; }
            }
            Vector3Int key = open[best];
            open.RemoveAt(best);
            if (!closed.Add(key)) continue;
            Vector3 current = P(key);
            // Despite its name, this is the horizontal offset only. Finishing needs it within 6
            // units (36 is 6 squared) and a clear segment straight to goal.
            Vector3 vertical = goal - current;
            vertical.y = 0f;
            if (vertical.sqrMagnitude <= 36f && Clear(current, goal, team))
            {
                // Built backwards from goal through the parents and then reversed, so it runs from
                // a seed cell to goal.
                var route = new List<Vector3> { goal, current };
                Vector3Int n = key;
                while (parent.TryGetValue(n, out Vector3Int previous)) { route.Add(P(previous)); n = previous; }
                route.Reverse();
                // Drops the middle point whenever route[i] sees route[i+2], but never when
                // route[i+2] is the goal, so the first cell and the last cell before goal stay.
                // For example, A,B,C,D,goal becomes A,C,D,goal and then A,D,goal when the segments
                // are clear.
                for (int i = 0; i < route.Count - 2;)
                {
                    if (i + 2 < route.Count - 1 && Clear(route[i], route[i + 2], team)) route.RemoveAt(i + 1);
                    else i++;
                }
                return route;
            }
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    for (int y = -1; y <= 1; y++)
                    {
                        if (x == 0 && y == 0 && z == 0 || (y != 0 && (x != 0 || z != 0))) continue;
                        var next = key + new Vector3Int(x, y, z);
                        if (next.y < 0 || next.y >= Layers || next.x < minX || next.x > maxX ||
                            next.z < minZ || next.z > maxZ || closed.Contains(next)) continue;
                        Vector3 point = P(next);
                        float nextCost = cost[key] + Vector3.Distance(current, point);
                        // The cheaper-cost test runs before Clear, so a physics cast is spent only
                        // on improving edges.
                        if (cost.TryGetValue(next, out float previous) && nextCost >= previous) continue;
                        if (!Clear(current, point, team)) continue;
                        cost[next] = nextCost;
                        parent[next] = key;
                        if (!open.Contains(next)) open.Add(next);
                    }
        }
        return null;
    }
}

/// <summary>Pliegue, rotores, sonido y LED del dron de reparación.</summary>
public sealed class RelevoDroneVisual : MonoBehaviour
{
    /// <summary>
    /// desired is the fold target in 0..1, and fold moves toward it each frame. poseDirty forces
    /// one ApplyPose even when nothing is moving.
    /// </summary>
    float desired = 1f;
    bool poseDirty = true;
    float fold;
    float spin;
    bool initialized;
    bool hasLED;
    bool flying;
    GameObject model;
    AnimationClip clip;
    RuntimePoseSampler sampler;
    AudioSource sound;
    Renderer surface;
    MaterialPropertyBlock block;
    Transform[] poseNodes;
    Vector3[] restPositions, restScales;
    readonly List<Transform> rotors = new List<Transform>();

    /// <summary>
    /// Lazy, one-time setup, called from every entry point so SetFold works before Unity's own
    /// callbacks run. Animation and Animator components are disabled so that only ApplyPose drives
    /// the pose.
    /// </summary>
    void Initialize()
    {
        if (initialized) return;
        initialized = true;
        SkinnedMeshRenderer renderer = GetComponentInChildren<SkinnedMeshRenderer>();
        surface = renderer;
        if (renderer != null)
        {
            // The LED is treated as present when the skinned mesh has a second material, which
            // LateUpdate recolours at index 1.
            hasLED = renderer.sharedMaterials.Length > 1;
            model = renderer.transform.parent.gameObject;
            // Climbs from the renderer to the ancestor directly under this object, which becomes
            // the sampled model root.
            while (model.transform.parent != null && model.transform.parent != transform)
                model = model.transform.parent.gameObject;
        }
        foreach (Animation animation in GetComponentsInChildren<Animation>(true)) animation.enabled = false;
        foreach (Animator animator in GetComponentsInChildren<Animator>(true)) { animator.applyRootMotion = false; animator.enabled = false; }
        foreach (Transform transform in GetComponentsInChildren<Transform>(true))
            if (transform.name.StartsWith("RotorPivot_")) rotors.Add(transform);
        var nodes = new List<Transform>();
        foreach (Transform transform in GetComponentsInChildren<Transform>(true))
            if (transform != this.transform) nodes.Add(transform);
        poseNodes = nodes.ToArray();
        restPositions = new Vector3[poseNodes.Length];
        restScales = new Vector3[poseNodes.Length];
        // Rest positions and scales are stored so ApplyPose can restore them after sampling,
        // leaving only the clip's rotations applied.
        for (int i = 0; i < poseNodes.Length; i++) { restPositions[i] = poseNodes[i].localPosition; restScales[i] = poseNodes[i].localScale; }
        foreach (AnimationClip candidate in Resources.LoadAll<AnimationClip>("Relevo/Models/Drone"))
            if (!candidate.name.StartsWith("__preview")) { clip = candidate; break; }
        if (clip != null && model != null) sampler = RuntimePoseSampler.Create(model, clip);
        sound = gameObject.AddComponent<AudioSource>();
        sound.clip = Resources.Load<AudioClip>("Relevo/DroneLoop");
        sound.loop = true; sound.playOnAwake = false; sound.spatialBlend = 1f;
        sound.volume = .18f; sound.minDistance = 2f; sound.maxDistance = 35f;
        block = new MaterialPropertyBlock();
    }

    public void SetFold(float value, bool immediate = false)
    {
        Initialize();
        float clamped = Mathf.Clamp01(value);
        // Marks the pose dirty only when the clamped target actually changes.
        poseDirty |= desired != clamped;
        desired = clamped;
        if (immediate) { fold = desired; ApplyPose(); }
    }

    public void SetFlying(bool value)
    {
        Initialize();
        if (flying == value) return;
        flying = value;
        // The loop sound starts only when its clip loaded; turning flying off always stops it.
        if (value && sound.clip != null) sound.Play(); else sound.Stop();
    }

    void ApplyPose()
    {
        if (sampler != null)
        {
            // Fold maps to clip time at 1.8 seconds per unit, capped at the clip length. Fold 0.5
            // samples 0.9 s.
            sampler.Sample(Mathf.Min(clip.length, 1.8f * fold));
            for (int i = 0; i < poseNodes.Length; i++) { poseNodes[i].localPosition = restPositions[i]; poseNodes[i].localScale = restScales[i]; }
        }
        // Rotors are turned about their local up axis by the spin angle after the sampled pose is
        // applied.
        if (flying) foreach (Transform rotor in rotors) rotor.localRotation = rotor.localRotation * Quaternion.AngleAxis(spin, Vector3.up);
    }

    void LateUpdate()
    {
        Initialize();
        bool folding = fold != desired;
        // Fold moves at 2 units per second, so a full fold or unfold takes half a second.
        fold = Mathf.MoveTowards(fold, desired, Time.deltaTime * 2f);
        // Spin advances 2400 degrees per second and wraps at 360.
        if (flying) spin = Mathf.Repeat(spin + Time.deltaTime * 2400f, 360f);
        if (folding || flying || poseDirty) { ApplyPose(); poseDirty = false; }
        if (surface != null && hasLED && (flying || folding))
        {
            // The LED stays solid bright while folding on the ground, and blinks at 3 Hz with half
            // duty while flying. Emission is doubled when bright and zero when dark.
            bool bright = !flying || Mathf.Repeat(Time.time * 3f, 1f) < .5f;
            Color display = bright ? new Color(.08f, 1f, .015f) : new Color(.003f, .035f, .001f);
            block.Clear();
            block.SetColor("_Color", display);
            block.SetColor("_EmissionColor", display * (bright ? 2f : 0f));
            surface.SetPropertyBlock(block, 1);
        }
    }

    void OnDisable()
    {
        if (sound != null) sound.Stop();
    }
}

public sealed class RelevoAbility : MonoBehaviour
{
    public int Charges { get; private set; } = RelevoDefinition.Capacity;
    public PracticeTarget Target { get; private set; }
    /// <summary>
    /// A lock holds only while the target stays targetable and on the owner's team, with the
    /// deployment id captured when it was locked. A redeployed ally therefore drops the lock.
    /// </summary>
    public bool Locked => Target != null && Target.IsTargetable && owner != null && Target.Team == owner.Team &&
        Target.DeploymentId == targetDeployment;
    /// <summary>
    /// In remote presentation mode the remotely reported ready flag must also be true.
    /// </summary>
    public bool Ready => (!remotePresentation || remoteReady) && enabled && Charges > 0 && owner != null && owner.IsAlive && !owner.IsStunned;
    public float LockProgress => Locked ? 1f : Mathf.Clamp01(acquired / RelevoDefinition.AcquireSeconds);
    public PracticeTarget MarkerTarget => Locked ? Target : candidate;
    /// <summary>
    /// Zero at full charges; otherwise the time until the next charge.
    /// </summary>
    public float CooldownRemaining => Charges == RelevoDefinition.Capacity ? 0f : Mathf.Max(0f, chargeAt - Time.time);
    public int QueuedLaunches => queuedLaunches;

    /// <summary>
    /// One folded drone per battery socket. Index i is shown only when i &lt; Charges, and Activate
    /// launches from index Charges-1.
    /// </summary>
    readonly GameObject[] carried = new GameObject[RelevoDefinition.Capacity];
    readonly List<RelevoRepairDrone> launched = new List<RelevoRepairDrone>();
    /// <summary>
    /// Device ids of keyboards whose space key is held, used to tell a fresh press from a held key.
    /// </summary>
    readonly HashSet<int> heldKeyboards = new HashSet<int>();
    bool remotePresentation, remoteReady;
    PracticeTarget owner, candidate;
    int targetDeployment, candidateDeployment;
    float acquired, chargeAt, scanAt;
    PracticeTarget[] targets;
    RelevoVisualRig rig;
    bool inputListening;
    int queuedLaunches, queuedFrame;

    /// <summary>
    /// Switches to remote mode, where Update stops recharging locally. Charges are clamped to 0..3,
    /// and the carried drones are refreshed only on a change.
    /// </summary>
    public void ApplyRemotePresentation(int charges, bool ready)
    {
        remotePresentation = true;
        remoteReady = ready;
        int clamped = Mathf.Clamp(charges, 0, RelevoDefinition.Capacity);
        bool changed = Charges != clamped;
        Charges = clamped;
        if (changed) RefreshCarried();
    }

    void OnEnable()
    {
        queuedLaunches = 0;
        heldKeyboards.Clear();
        // Keyboards already holding space are recorded, so a press begun before enabling does not
        // launch.
        foreach (InputDevice device in InputSystem.devices)
            if (device is Keyboard keyboard && keyboard.spaceKey.isPressed) heldKeyboards.Add(device.deviceId);
        if (!inputListening)
        {
            InputSystem.onEvent += OnLaunchEvent;
            inputListening = true;
        }
    }

    void OnLaunchEvent(InputEventPtr evt, InputDevice device)
    {
        // Only keyboard state and delta events are inspected. A value below the press point counts
        // as a release.
        if (!(device is Keyboard keyboard) || (!evt.IsA<StateEvent>() && !evt.IsA<DeltaStateEvent>())) return;
        if (!keyboard.spaceKey.ReadValueFromEvent(evt, out float value)) return;
        if (value < InputSystem.settings.defaultButtonPressPoint) { heldKeyboards.Remove(device.deviceId); return; }
        // Only a new press creates launch intent; a key that stays held is ignored.
        if (!heldKeyboards.Add(device.deviceId) || !Ready || BattleExitMenu.Open || Time.timeScale <= 0f) return;
        // The queue is capped at Capacity, so extra presses in one frame are dropped.
        queuedLaunches = Mathf.Min(RelevoDefinition.Capacity, queuedLaunches + 1);
        queuedFrame = Time.frameCount;
    }

    public int ProcessLaunchInputs()
    {
        // Queued presses are honoured only if made this frame or the previous one; older ones are
        // discarded. Each queued press calls Activate once, and the return value counts successes.
        int count = Time.frameCount - queuedFrame <= 1 ? queuedLaunches : 0;
        queuedLaunches = 0;
        int activated = 0;
        for (int i = 0; i < count; i++) if (Activate()) activated++;
        return activated;
    }

    void StopLaunchInput()
    {
        if (inputListening) { InputSystem.onEvent -= OnLaunchEvent; inputListening = false; }
        heldKeyboards.Clear();
        queuedLaunches = 0;
    }

    void OnDestroy() { StopLaunchInput(); }

    void Awake()
    {
        owner = GetComponent<PracticeTarget>();
    }

    public void Initialize(RelevoVisualRig visual)
    {
        rig = visual;
        RefreshCarried();
    }

    /// <summary>Busca el aliado más cercano a la mira y lo fija tras una breve espera.</summary>
    public void Track(Ray sight)
    {
        if (!Ready)
        {
            ClearLock();
            return;
        }
        // An existing lock is kept as long as the ally stays within Reach and can be assisted.
        bool committedLock = Locked && CanMaintainLock(sight.origin);
        // Rescans the scene at most every 0.12 seconds and reuses the cached array in between.
        if (targets == null || Time.time >= scanAt)
        {
            targets = FindObjectsByType<PracticeTarget>();
            scanAt = Time.time + .12f;
        }
        PracticeTarget best = null;
        float bestAngle = 6f;
        foreach (PracticeTarget t in targets)
        {
            float bonus = t != null && t.HP < t.MaxHP ? 5f : 0f;
            // Damaged allies get a cone of at least 5 degrees, and every cone is capped by the
            // best angle so far. A healthy ally with LockCone 2 uses 2 degrees; damaged, it uses
            // 5.
            if (!Valid(t, sight, Mathf.Min(bestAngle, Mathf.Max(LockCone(t, sight), bonus)))) continue;
            float angle = Vector3.Angle(sight.direction, GemelasTargetLock.Torso(t) - sight.origin);
            if (angle < bestAngle) { best = t; bestAngle = angle; }
        }
        if (committedLock)
        {
            // A committed lock is replaced only by a different, damaged ally.
            if (best == null || best == Target || best.HP >= best.MaxHP) return;
        }
        Target = null;
        if (best != candidate || (best != null && best.DeploymentId != candidateDeployment))
        {
            candidate = best;
            candidateDeployment = best != null ? best.DeploymentId : 0;
            acquired = 0f;
        }
        if (candidate == null) { acquired = 0f; return; }
        acquired += Time.deltaTime;
        // A damaged candidate locks at once; a healthy one needs 0.15 seconds of continuous aim.
        if (candidate.HP < candidate.MaxHP || acquired >= RelevoDefinition.AcquireSeconds)
        {
            Target = candidate;
            targetDeployment = Target.DeploymentId;
        }
    }
    bool CanMaintainLock(Vector3 sightOrigin)
    {
        return Vector3.Distance(transform.position, Target.transform.position) <= RelevoDefinition.Reach &&
            CanAssist(Target, sightOrigin);
    }

    /// <summary>
    /// Angular radius of the ally's horizontal collider extent seen from the sight origin, plus
    /// 0.35 degrees, clamped to 1.1..4. A radius of 0.6 at 30 units gives about 1.15+0.35, or 1.5
    /// degrees. Distance is floored at 1.
    /// </summary>
    public static float LockCone(PracticeTarget ally, Ray sight)
    {
        if (ally == null) return 0f;
        Collider movementCollider = ally.GetComponent<Collider>();
        float radius = movementCollider != null ?
            Mathf.Max(movementCollider.bounds.extents.x, movementCollider.bounds.extents.z) : .6f;
        float distance = Vector3.Distance(sight.origin, GemelasTargetLock.Torso(ally));
        return Mathf.Clamp(Mathf.Atan2(radius, Mathf.Max(1f, distance)) * Mathf.Rad2Deg + .35f, 1.1f, 4f);
    }

    bool Valid(PracticeTarget t, Ray sight, float cone)
    {
        return t != null && t != owner && t.IsTargetable && t.Team == owner.Team &&
            Vector3.Distance(transform.position, t.transform.position) <= RelevoDefinition.Reach &&
            Vector3.Angle(sight.direction, GemelasTargetLock.Torso(t) - sight.origin) <= cone &&
            CanAssist(t, sight.origin);
    }
    bool CanAssist(PracticeTarget ally, Vector3 origin)
    {
        // A damaged ally can be assisted without a visible point; a healthy one needs line of
        // sight.
        return ally.HP < ally.MaxHP || TargetVisibility.HasVisiblePoint(origin, ally, owner);
    }

    /// <summary>Confirma un aliado propuesto si sigue en el mismo despliegue y dentro de la mira.</summary>
    public bool ActivateProposed(PracticeTarget ally, int deployment, Ray sight)
    {
        if (!Ready || ally == null || ally.DeploymentId != deployment) return false;
        Vector3 to = GemelasTargetLock.Torso(ally) - sight.origin;
        // Adds the angle that 3 units subtend at the ally's distance. At 30 units that is about
        // 5.7 degrees, so the cone is at least 11.7.
        float forgiveness = Mathf.Atan2(3f, Mathf.Max(1f, to.magnitude)) * Mathf.Rad2Deg;
        if (!Valid(ally, sight, Mathf.Max(6f, LockCone(ally, sight)) + forgiveness)) return false;
        Target = ally;
        targetDeployment = deployment;
        return Activate();
    }

    public bool Activate()
    {
        // A failed check or a null drone from Create leaves charges untouched.
        if (!Ready || !Locked || Vector3.Distance(transform.position, Target.transform.position) > RelevoDefinition.Reach) return false;
        int i = Charges - 1;
        // Launches from the last visible carried drone, or from 1.7 units above the owner when
        // none exists.
        RelevoRepairDrone drone = RelevoRepairDrone.Create(carried[i] != null ? carried[i].transform.position : transform.position + Vector3.up * 1.7f, Target, owner);
        if (drone == null) return false;
        (TryGetComponent(out RelevoSelfRepair selfRepair) ? selfRepair : gameObject.AddComponent<RelevoSelfRepair>()).Begin(owner);
        launched.Add(drone);
        // The recharge clock starts only when leaving full charges, so later launches do not push
        // it back.
        if (Charges == RelevoDefinition.Capacity) chargeAt = Time.time + RelevoDefinition.ChargeSeconds;
        Charges--;
        RefreshCarried();
        return true;
    }

    void Update()
    {
        if (remotePresentation || owner == null || !owner.IsAlive) return;
        if (Charges < RelevoDefinition.Capacity && Time.time >= chargeAt)
        {
            Charges++;
            // Advancing from the previous deadline keeps a steady 12-second cadence instead of
            // restarting from now.
            chargeAt += RelevoDefinition.ChargeSeconds;
            RefreshCarried();
        }
    }

    void RefreshCarried()
    {
        if (rig == null) return;
        string[] sockets = {"BatterySocket_L", "BatterySocket_R", "BatterySocket_Back"};
        for (int i = 0; i < RelevoDefinition.Capacity; i++)
        {
            if (carried[i] == null)
            {
                // Missing sockets or a missing prefab leave that slot empty, and it is retried on
                // the next refresh.
                Transform t = rig.Socket(sockets[i]);
                GameObject prefab = Resources.Load<GameObject>("Relevo/RepairDrone");
                if (t == null || prefab == null) continue;
                carried[i] = Instantiate(prefab, t, false);
                carried[i].transform.localScale = Vector3.one * .8f;
                carried[i].AddComponent<RelevoDroneVisual>().SetFold(1f, true);
            }
            carried[i].SetActive(i < Charges);
        }
    }

    public void ClearLock() { Target = candidate = null; acquired = 0f; }

    /// <summary>
    /// Leaves remote mode, destroys every launched drone, refills charges and clears the lock and
    /// recharge clock.
    /// </summary>
    public void ResetDeployment()
    {
        remotePresentation = false;
        remoteReady = false;
        (GetComponent<RelevoSelfRepair>())?.Clear();
        foreach (RelevoRepairDrone drone in launched) if (drone != null) Destroy(drone.gameObject);
        launched.Clear();
        Charges = RelevoDefinition.Capacity;
        chargeAt = 0f;
        ClearLock();
        RefreshCarried();
    }

    void OnDisable()
    {
        StopLaunchInput();
        // Disabling the component therefore also resets the whole deployment.
        ResetDeployment();
    }
}

public static class RelevoModel
{
    public static Transform Create(Transform chassis, Transform aim, out RelevoAbility ability)
    {
        GameObject prefab = Resources.Load<GameObject>("Relevo/Body");
        // Throws rather than returning a partial model when the body prefab is missing.
        if (prefab == null) throw new InvalidOperationException("Falta prefab Relevo/Body");
        GameObject model = GameObject.Instantiate(prefab, chassis, false);
        model.name = "Relevo · visual articulado";
        // Every part of the body is put on layer 8, which the drone route casts exclude.
        foreach (Transform child in model.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 8;
        RelevoVisualRig rig = model.AddComponent<RelevoVisualRig>();
        rig.Initialize(chassis, aim);
        // Reuses an existing ability on the chassis and leaves it disabled until something enables
        // it.
        ability = chassis.TryGetComponent(out RelevoAbility existing) ? existing : chassis.gameObject.AddComponent<RelevoAbility>();
        ability.Initialize(rig);
        ability.enabled = false;
        return model.transform;
    }

    public static Transform WeaponSocket(Transform owner, int side)
    {
        RelevoVisualRig rig = owner.GetComponentInChildren<RelevoVisualRig>(true);
        // Side 0 selects the left weapon socket and any other value the right; returns null when
        // no rig exists.
        return rig == null ? null : rig.Socket(side == 0 ? "WeaponSocket_L" : "WeaponSocket_R");
    }
}
