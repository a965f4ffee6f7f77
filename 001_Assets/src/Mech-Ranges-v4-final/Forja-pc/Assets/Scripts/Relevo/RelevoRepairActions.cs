/*
 * Sends a repair drone toward a point behind an ally and heals nearby teammates once it docks. The
 * drone flies by planned waypoints, then homes in on the dock point and attaches to the ally's
 * RelevoRepairDock, taking a slot. It then adds a RelevoNanobotField, which gives eligible
 * teammates within 15 units a quarter of their max HP over 5 s. When that time runs out the drone
 * destroys itself and frees its slot. RelevoRepairFieldVisual draws a timed ring and dots, and
 * RelevoSelfRepair heals its owner at the same rate in stackable pulses.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Round emerald nanobots swarming for five seconds.</summary>
public sealed class RelevoNanobotField : MonoBehaviour
{
    /// <summary>
    /// Healing reach in world units; Eligible compares squared distance against Radius squared
    /// (225) to avoid a square root.
    /// </summary>
    public const float Radius = 15f;
    public static readonly Color Emerald = new Color(.04f, 1f, .42f, 1f);
    /// <summary>
    /// Per-target carry of fractional HP between ticks; an entry whose Deployment no longer matches
    /// the target is replaced, so a redeployed unit starts from zero.
    /// </summary>
    readonly Dictionary<PracticeTarget, Credit> credits = new Dictionary<PracticeTarget, Credit>();
    PracticeTarget centre; int team; float elapsed, scanAt; PracticeTarget[] allies;
    Material mistMaterial, hazeMaterial; GameObject cloud;
    public float Remaining => Mathf.Max(0f, 5f - elapsed);
    /// <summary>
    /// Mist is built only when a real graphics device exists, so runs without a renderer skip all
    /// particle objects; Tick still heals either way.
    /// </summary>
    public void Initialize(PracticeTarget receiver, int side) { centre = receiver; team = side; if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) CreateMist(); }
    /// <summary>
    /// The receiver itself passes when targetable and on the team, since its distance is zero.
    /// </summary>
    public static bool Eligible(PracticeTarget t, PracticeTarget receiver, int team) => t != null && receiver != null && t.IsTargetable && t.Team == team && (t.transform.position - receiver.transform.position).sqrMagnitude <= Radius * Radius;
    public bool Tick(float seconds, PracticeTarget[] candidates)
    {
        // Clamps the step to the unspent part of the 5 s budget and treats negative time as zero;
        // with elapsed 4.9 and seconds 0.3, only 0.1 is used.
        float used = Mathf.Min(Mathf.Max(0f, seconds), Mathf.Max(0f, 5f - elapsed)); elapsed += used;
        // Heals 25% of MaxHP across 5 s (5% per second), banking fractions and applying only whole
        // HP; with MaxHP 400 and used 0.016 each tick adds 0.32, so the fourth tick heals 1 and
        // keeps 0.28. The 0.0001 nudge stops float drift such as 0.99999 from losing a point.
        if (centre != null && used > 0f) foreach (PracticeTarget target in candidates) if (Eligible(target, centre, team))
        { if (!credits.TryGetValue(target, out Credit credit) || credit.Deployment != target.DeploymentId) credits[target] = credit = new Credit { Deployment = target.DeploymentId }; credit.Pending += target.MaxHP * .25f * used / 5f; int whole = Mathf.FloorToInt(credit.Pending + .0001f); credit.Pending -= whole; if (whole > 0) target.HealFraction(whole / (float)target.MaxHP); }
        // True once the full 5 s has been consumed; the drone uses this to destroy itself.
        return elapsed >= 5f;
    }
    public bool Repair(float seconds)
    {
        // Targets are rescanned at most every 0.15 s of game time, so a newly spawned ally waits
        // until the next scan.
        if (allies == null || Time.time >= scanAt) { allies = FindObjectsByType<PracticeTarget>(); scanAt = Time.time + .15f; }
        // Keeps the cloud 1.5 units above the receiver on every call, matching the offset set at
        // creation.
        if (cloud != null && centre != null) cloud.transform.position = centre.transform.position + Vector3.up * 1.5f;
        return Tick(seconds, allies);
    }
    void CreateMist()
    {
        // The cloud is parented to the receiver with worldPositionStays false, so it follows the
        // receiver's transform.
        cloud = new GameObject("Nanobots · bruma esmeralda · diametro30m"); cloud.transform.SetParent(centre.transform, false); cloud.transform.localPosition = Vector3.up * 1.5f;
        mistMaterial = new Material(Resources.Load<Shader>("VFX/RelevoNanobotRound")) { name = "Nanobots redondos verde esmeralda", color = Emerald };
        hazeMaterial = new Material(Resources.Load<Shader>("VFX/RelevoNanobotMist")) { name = "Bruma esmeralda suave", color = Color.white };
        // Three layers: dense tiny dots over the full radius, soft large haze over the radius, and
        // haze packed within 1.2 units of the receiver.
        Dense("Miles de nanobots", 1500f, 6000, .012f, .035f, .65f); Dense("Bruma esmeralda superpuesta", 24f, 80, 3.2f, 4.6f, .2f, true); Dense("Bruma concentrada alrededor del receptor", 24f, 64, 2.4f, 3.2f, .2f, true, 1.2f);
    }
    void Dense(string name, float rate, int maximum, float minimumSize, float maximumSize, float alpha, bool haze = false, float area = Radius)
    {
        // A newly added system may already be playing, so it is stopped and cleared before
        // main.duration and other settings are changed.
        GameObject child = new GameObject(name); child.transform.SetParent(cloud.transform, false); ParticleSystem ps = child.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main; main.loop = true; main.duration = 5f; main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.4f); main.startSpeed = new ParticleSystem.MinMaxCurve(.05f, .25f); main.startSize = new ParticleSystem.MinMaxCurve(minimumSize, maximumSize); main.startColor = new Color(Emerald.r, Emerald.g, Emerald.b, alpha); main.maxParticles = maximum; main.simulationSpace = ParticleSystemSimulationSpace.Local; main.useUnscaledTime = false;
        var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = area; shape.radiusThickness = 1f; shape.rotation = new Vector3(90f, 0f, 0f);
        // An initial burst of half the cap fills the area at once; 6000 gives 3000 dots and 80
        // gives 40 haze puffs.
        var emission = ps.emission; emission.rateOverTime = rate; emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(maximum / 2)) });
        var noise = ps.noise; noise.enabled = true; noise.strength = .45f; noise.frequency = .65f; noise.scrollSpeed = .35f;
        // White colour keys keep the emerald start colour; alpha fades in by 15% of life, eases to
        // 0.65 at 70% and fades out at death.
        var colour = ps.colorOverLifetime; colour.enabled = true; Gradient gradient = new Gradient(); gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .15f), new GradientAlphaKey(.65f, .7f), new GradientAlphaKey(0f, 1f) }); colour.color = gradient;
        // maxParticleSize limits screen-relative size: 0.03 for the dots and 0.3 for the haze.
        var renderer = child.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = haze ? hazeMaterial : mistMaterial; renderer.maxParticleSize = haze ? .3f : .03f; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; ps.Play();
    }
    void OnDestroy() { Release(cloud); Release(mistMaterial); Release(hazeMaterial); }
    /// <summary>
    /// Destroy only works in play mode, so edit-mode teardown uses DestroyImmediate.
    /// </summary>
    static void Release(UnityEngine.Object value) { if (value == null) return; if (Application.isPlaying) Destroy(value); else DestroyImmediate(value); }
    /// <summary>
    /// A class rather than a struct, so changing the instance fetched from the dictionary updates
    /// the stored entry.
    /// </summary>
    sealed class Credit { public int Deployment; public float Pending; }
}

/// <summary>A distinct 0.8-scale drone approaches and behind-anchors on the ally.</summary>
[DefaultExecutionOrder(300)]
public sealed class RelevoRepairDrone : MonoBehaviour
{
    /// <summary>
    /// Deployment ids are captured at creation so a unit that is redeployed later counts as a
    /// different unit; dockIndex stays -1 until Attach.
    /// </summary>
    PracticeTarget target, source; int targetDeployment, sourceDeployment, team, dockIndex = -1;
    public bool MagnetActive { get; private set; }
    public int FlightId { get; private set; }
    /// <summary>True while the drone is physically reserved at the receiver; the actual 0–5 s field belongs only to this instance.</summary>
    public bool Docked => dock != null; RelevoNanobotField field; List<Vector3> route; int waypoint; float retryAt, flightClock; Vector3 plannedGoal; float magnetSpeed;
    bool cruised; RelevoDroneVisual visual; RelevoRepairDock dock; static int nextFlightId;
    public float RepairFieldRemaining => Docked && field != null ? field.Remaining : 0f;
    /// <summary>
    /// Falls back to the drone's own position once the target is gone.
    /// </summary>
    public Vector3 RepairFieldCentre => target == null ? transform.position : target.transform.position + Vector3.up * 1.5f;
    public static RelevoRepairDrone Create(Vector3 from, PracticeTarget ally, PracticeTarget owner)
    {
        // Returns null when the prefab cannot be loaded, so callers must check the result.
        GameObject prefab = Resources.Load<GameObject>("Relevo/RepairDrone"); if (prefab == null) return null; GameObject drone = Instantiate(prefab); drone.name = "Relevo · ambulancia aérea"; drone.transform.position = from; drone.transform.localScale = Vector3.one * 0.8f;
        // Colliders are disabled before being destroyed because Destroy only takes effect at frame
        // end.
        foreach (Collider collider in drone.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; if (Application.isPlaying) Destroy(collider); else DestroyImmediate(collider); }
        // FlightId comes from a static counter, so each drone made in the session gets a new
        // number; team is taken from the owner, not the ally.
        RelevoRepairDrone script = drone.AddComponent<RelevoRepairDrone>(); script.FlightId = ++nextFlightId; script.target = ally; script.source = owner; script.team = owner.Team; script.targetDeployment = ally.DeploymentId; script.sourceDeployment = owner.DeploymentId;
        // Starts unfolded and in flying mode; Attach switches both.
        script.visual = drone.AddComponent<RelevoDroneVisual>(); script.visual.SetFold(0f, true); script.visual.SetFlying(true); return script;
    }
    bool SourceValid => source != null && source.IsAlive && source.DeploymentId == sourceDeployment;
    /// <summary>
    /// A target stays valid only while targetable, on the drone's team and in the same deployment.
    /// </summary>
    bool TargetValid => target != null && target.IsTargetable && target.Team == team && target.DeploymentId == targetDeployment;
    bool Valid => SourceValid && TargetValid;
    bool TryRedirect()
    {
        PracticeTarget replacement = null; float best = float.PositiveInfinity;
        // Picks the damaged teammate whose dock point is nearest, excluding source and current
        // target; each Centre call adds a dock component to a candidate that lacks one.
        foreach (PracticeTarget candidate in FindObjectsByType<PracticeTarget>()) if (candidate != source && candidate != target && candidate.Team == team && candidate.IsTargetable && candidate.HP < candidate.MaxHP)
        { float distance = (RelevoRepairDock.Centre(candidate) - transform.position).sqrMagnitude; if (distance < best) { best = distance; replacement = candidate; } }
        if (replacement == null) return false;
        // Clears the route and magnet and sets retryAt to now, so the next flight step replans at
        // once toward the new target.
        target = replacement; targetDeployment = replacement.DeploymentId; route = null; waypoint = 0; retryAt = flightClock; MagnetActive = false; magnetSpeed = 0f;
        return true;
    }
    void Update()
    {
        // An invalid source always ends the drone; an invalid target ends it when docked, and
        // otherwise only if no redirect is found.
        if (!SourceValid || (!TargetValid && (Docked || !TryRedirect()))) { Destroy(gameObject); return; }
        if (!Docked) AdvanceFlight(Time.deltaTime);
        else
        {
            // Posed here and again in LateUpdate so the drone follows a receiver that moved
            // earlier in the frame; execution order 300 runs it after default-order scripts.
            dock.Pose(dockIndex, transform);
            // Destroying after the 5 s field triggers OnDestroy, which frees the dock slot.
            if (field != null && field.Repair(Time.deltaTime)) Destroy(gameObject);
        }
    }
    void LateUpdate() { if (Docked) dock.Pose(dockIndex, transform); }
    public void AdvanceFlight(float seconds)
    {
        // Does nothing for an invalid or already docked drone, so external callers can invoke it
        // freely.
        if (!Valid || Docked) return;
        flightClock += Mathf.Max(0f, seconds);
        Vector3 goal = RelevoRepairDock.Centre(target);
        // Cruise speed is 18 units per second.
        float distance = 18f * Mathf.Max(0f, seconds);
        // The cruise height is 4.5 units above the navigation floor, minus 0.25 tolerance; once it
        // is reached, cruised stays true for the rest of the flight.
        float required = RelevoDroneNavigation.Floor(transform.position.x, transform.position.z) + 4.5f - .25f;
        if (transform.position.y >= required) cruised = true;
        Vector3 delta = goal - transform.position; delta.y = 0f;
        // Direct approach needs cruise reached, horizontal distance within 8 (64 = 8²) and a clear
        // straight line; otherwise waypoints are used.
        if (cruised && delta.sqrMagnitude <= 64f && RelevoDroneNavigation.Clear(transform.position, goal, team))
        {
            if (Vector3.Distance(transform.position, goal) <= 1.5f)
            {
                // Within 1.5 units the magnet starts at 3 and accelerates 120 per second toward
                // 30; at 60 fps that is +2 per frame, reaching 30 after about 14 frames.
                if (!MagnetActive) { MagnetActive = true; magnetSpeed = 3f; }
                magnetSpeed = Mathf.MoveTowards(magnetSpeed, 30f, 120f * Mathf.Max(0f, seconds));
                // A blocked magnet step is skipped, so the drone holds its position that frame.
                Vector3 step = Vector3.MoveTowards(transform.position, goal, magnetSpeed * Mathf.Max(0f, seconds)); if (RelevoDroneNavigation.Clear(transform.position, step, team)) transform.position = step;
            }
            else { MagnetActive = false; Move(goal, distance); }
            // Docks once within 0.1 units of the dock point.
            if (Vector3.Distance(transform.position, goal) <= .1f) Attach();
            return;
        }
        // Replans when there is no route, the route is used up, or the goal has moved more than 3
        // units (9 = 3²), at most every 0.35 flight seconds; a null plan keeps the old route.
        if ((route == null || waypoint >= route.Count || (goal - plannedGoal).sqrMagnitude > 9f) && flightClock >= retryAt)
        { List<Vector3> plan = RelevoDroneNavigation.Plan(transform.position, goal, team); retryAt = flightClock + .35f; if (plan != null) { route = plan; waypoint = 0; plannedGoal = goal; } }
        if (route == null) return;
        // Up to 8 waypoints per call; leftover distance carries on, e.g. 18 × 0.016 = 0.288 units
        // may reach one waypoint and move on toward the next.
        for (int guard = 0; guard < 8 && waypoint < route.Count && distance > 0.00001f; guard++)
        {
            Vector3 next = route[waypoint]; float available = Vector3.Distance(transform.position, next);
            Vector3 step = Vector3.MoveTowards(transform.position, next, distance);
            // A blocked leg drops the route and allows replanning 0.05 s later.
            if (!RelevoDroneNavigation.Clear(transform.position, step, team)) { route = null; retryAt = flightClock + .05f; return; }
            // A waypoint counts as reached within 0.03 units; short of that, the loop stops for
            // this frame.
            Move(next, distance); distance -= Mathf.Min(distance, available); if (Vector3.Distance(transform.position, next) >= .03f) break; waypoint++;
        }
    }
    void Move(Vector3 goal, float distance)
    { Vector3 direction = goal - transform.position; transform.position = Vector3.MoveTowards(transform.position, goal, distance); if (direction.sqrMagnitude > .0001f) transform.rotation = Quaternion.LookRotation(direction.normalized); }
    void Attach()
    {
        if (Docked) return;
        // Creates the receiver's dock if needed, takes a slot and snaps into pose before the field
        // starts.
        dock = target.GetComponent<RelevoRepairDock>(); if (dock == null) dock = target.gameObject.AddComponent<RelevoRepairDock>(); dock.Ensure(); dockIndex = dock.Reserve(this); dock.Pose(dockIndex, transform);
        visual.SetFlying(false); visual.SetFold(1f, false);
        // The field lives on the drone object, so destroying the drone also removes the field and
        // its mist.
        field = gameObject.AddComponent<RelevoNanobotField>(); field.Initialize(target, team);
    }
    /// <summary>
    /// Frees the slot for later drones; a drone that never docked has no dock and skips this.
    /// </summary>
    void OnDestroy() { if (dock != null) dock.Release(this); }
}

public sealed class RelevoRepairDock : MonoBehaviour
{
    /// <summary>
    /// Occupant indices are slot numbers; null entries are freed slots kept so other drones'
    /// indices stay stable.
    /// </summary>
    PracticeTarget owner; Transform socket; readonly List<RelevoRepairDrone> occupants = new List<RelevoRepairDrone>();
    void Awake() { Ensure(); }
    public void Ensure()
    {
        if (owner == null) owner = GetComponent<PracticeTarget>();
        // Searches again when the socket is missing or inactive, and the search looks only at
        // active children.
        if (socket == null || !socket.gameObject.activeInHierarchy) FindSocket();
    }
    void FindSocket()
    {
        socket = null;
        var transforms = GetComponentsInChildren<Transform>(false);
        for (int i = 0; i < transforms.Length; i++) if (transforms[i].name == "RepairReceiver_Back") { socket = transforms[i]; return; }
    }
    public static Vector3 Centre(PracticeTarget target)
    {
        RelevoRepairDock dock = target.GetComponent<RelevoRepairDock>(); if (dock == null) dock = target.gameObject.AddComponent<RelevoRepairDock>(); dock.Ensure();
        // With a socket, the dock point sits 0.18 units along the socket's forward axis.
        if (dock.socket != null) return dock.socket.position + dock.socket.forward * .18f;
        Collider body = target.GetComponent<Collider>();
        float height = body != null ? body.bounds.size.y : 3f;
        // Armour facing comes from the loadout when present and is flattened; a nearly vertical
        // result falls back to the transform's forward.
        Vector3 armorFacing = Vector3.ProjectOnPlane(target.GetComponent<PlayerMechLoadout>()?.ArmorForward ?? target.transform.forward, Vector3.up).normalized; if (armorFacing.sqrMagnitude < .01f) armorFacing = target.transform.forward;
        Vector3 extents = body != null ? body.bounds.extents : new Vector3(.6f, 1.5f, .6f);
        // Horizontal depth of the bounds along the facing; extents (0.6, 1.5, 0.6) with facing
        // (0.6, 0, 0.8) give 0.36 + 0.48 = 0.84, so the point is 1.02 behind and at 65% of
        // collider height.
        float rearDistance = Mathf.Abs(armorFacing.x) * extents.x + Mathf.Abs(armorFacing.z) * extents.z;
        return target.transform.position + Vector3.up * (height * .65f) - armorFacing * (rearDistance + .18f);
    }
    public int Reserve(RelevoRepairDrone drone)
    {
        // Reuses the lowest freed slot before growing the list.
        for (int i = 0; i < occupants.Count; i++) if (occupants[i] == null) { occupants[i] = drone; return i; }
        occupants.Add(drone); return occupants.Count - 1;
    }
    public void Release(RelevoRepairDrone drone)
    {
        int index = occupants.IndexOf(drone);
        // Nulls the slot instead of removing it, so other drones keep their indices.
        if (index >= 0) occupants[index] = null;
    }
    public void Pose(int index, Transform battery)
    {
        Ensure();
        Quaternion rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(owner.GetComponent<PlayerMechLoadout>()?.ArmorForward ?? transform.forward, Vector3.up).normalized);
        // Three drones per row: centre, +0.34, -0.34; each further row is 0.3 lower, so index 4
        // sits 0.34 to the side and 0.3 down.
        float side = index % 3 == 0 ? 0f : index % 3 == 1 ? .34f : -.34f;
        Vector3 local = new Vector3(side, -(index / 3) * .3f, 0f);
        battery.position = Centre(owner) + rotation * local;
        // Turned 180° so the drone faces against the armour facing, toward the receiver's back.
        battery.rotation = rotation * Quaternion.Euler(0f, 180f, 0f);
    }
}

/// <summary>Light emerald nanobot dots and a 15 m radius ring around a receiver; no surface.</summary>
public sealed class RelevoRepairFieldVisual : MonoBehaviour
{
    /// <summary>
    /// Materials and ring points are static, built once and shared by every instance.
    /// </summary>
    static Material dotsMaterial, ringMaterial;
    static Vector3[] ringPoints;
    Transform field; ParticleSystem dots; float until; Vector3 centre;
    public bool IsVisible => field != null && field.gameObject.activeSelf;
    public void Apply(float remaining, Vector3 position)
    {
        if (!ForjaProjectile.RenderEffects) return;
        // Each call resets the expiry to now plus remaining in unscaled time; remaining ≤ 0 hides
        // the field and clears its dots.
        centre = position; until = Time.unscaledTime + Mathf.Max(0f, remaining);
        if (remaining > 0f && field == null) Create();
        if (field != null) { bool active = remaining > 0f; field.gameObject.SetActive(active); if (active && !dots.isPlaying) dots.Play(); if (!active) dots.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
    }
    void Create()
    {
        if (dotsMaterial == null) dotsMaterial = new Material(Resources.Load<Shader>("VFX/RelevoNanobotRound")) { color = RelevoNanobotField.Emerald };
        if (ringMaterial == null) ringMaterial = new Material(Shader.Find("Sprites/Default"));
        // Layer 2 is Unity's built-in Ignore Raycast layer.
        var root = new GameObject("Relevo · nanobots de curación ligeros") { layer = 2 }; field = root.transform; field.SetParent(transform, false);
        Vector3 parent = transform.lossyScale;
        // Cancels the parent's world scale so the 15-unit radius stays in world units; a parent at
        // 0.8 gives local scale 1.25.
        field.localScale = new Vector3(1f / Mathf.Max(.0001f, Mathf.Abs(parent.x)), 1f / Mathf.Max(.0001f, Mathf.Abs(parent.y)), 1f / Mathf.Max(.0001f, Mathf.Abs(parent.z)));
        field.position = centre;
        dots = root.AddComponent<ParticleSystem>(); dots.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // World simulation leaves emitted dots in place while the field moves.
        var main = dots.main; main.maxParticles = 160; main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.4f); main.startSpeed = new ParticleSystem.MinMaxCurve(.05f, .25f); main.startSize = new ParticleSystem.MinMaxCurve(.04f, .1f); main.startColor = new Color(.1f, 1f, .5f, .8f); main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = dots.emission; emission.rateOverTime = 48f;
        var shape = dots.shape; shape.shapeType = ParticleSystemShapeType.Circle; shape.rotation = new Vector3(90f, 0f, 0f); shape.radius = RelevoNanobotField.Radius;
        var renderer = dots.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = dotsMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        GameObject ringObject = new GameObject("Radio de curación 15m") { layer = 2 }; ringObject.transform.SetParent(field, false);
        LineRenderer line = ringObject.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.sharedMaterial = ringMaterial; line.startWidth = line.endWidth = .045f; line.startColor = line.endColor = new Color(.04f, 1f, .42f, .3f); line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.positionCount = 65;
        // 65 points for 64 segments, the last repeating the first to close the ring, drawn 1.3
        // units below the field centre.
        if (ringPoints == null) { ringPoints = new Vector3[65]; for (int i = 0; i < ringPoints.Length; i++) { float angle = i * Mathf.PI * 2f / 64f; ringPoints[i] = new Vector3(Mathf.Cos(angle) * RelevoNanobotField.Radius, -1.3f, Mathf.Sin(angle) * RelevoNanobotField.Radius); } }
        line.SetPositions(ringPoints);
        // Emits 64 dots at once so the field is not empty before emission builds up.
        dots.Play(); dots.Emit(64);
    }
    void LateUpdate()
    {
        if (field == null) return;
        // Expiry uses unscaled time, so the field hides on schedule even when time scale is zero.
        if (Time.unscaledTime >= until) { if (field.gameObject.activeSelf) { dots.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); field.gameObject.SetActive(false); } return; }
        // Resets world position and rotation each frame so the field ignores the parent's
        // rotation.
        field.SetPositionAndRotation(centre, Quaternion.identity);
    }
}

public sealed class RelevoSelfRepair : MonoBehaviour
{
    PracticeTarget owner; readonly List<Pulse> pulses = new List<Pulse>();
    /// <summary>
    /// Each Begin adds a separate pulse, so two overlapping pulses heal 10% of MaxHP per second.
    /// </summary>
    public void Begin(PracticeTarget target) { owner = target; pulses.Add(new Pulse { Deployment = target.DeploymentId }); }
    public void Tick(float seconds)
    {
        for (int i = pulses.Count - 1; i >= 0; i--)
        {
            Pulse pulse = pulses[i];
            // A pulse ends early if the owner dies or is redeployed.
            if (owner == null || !owner.IsAlive || owner.DeploymentId != pulse.Deployment) { pulses.RemoveAt(i); continue; }
            // Same rate and whole-HP banking as the nanobot field, clamped to the pulse's
            // remaining part of 5 s.
            float used = Mathf.Min(Mathf.Max(0f, seconds), 5f - pulse.Elapsed); pulse.Elapsed += used; pulse.Pending += owner.MaxHP * .25f * used / 5f;
            int whole = Mathf.FloorToInt(pulse.Pending + .0001f); pulse.Pending -= whole; if (whole > 0) owner.HealFraction(whole / (float)owner.MaxHP);
            if (pulse.Elapsed >= 5f) pulses.RemoveAt(i);
        }
    }
    public void Clear() => pulses.Clear();
    void Update() => Tick(Time.deltaTime);
    /// <summary>
    /// Disabling the component cancels every pulse in progress.
    /// </summary>
    void OnDisable() { Clear(); }
    sealed class Pulse { public int Deployment; public float Elapsed; public float Pending; }
}
