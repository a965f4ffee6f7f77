/*
 * Keeps one combatant's hit points, timed status effects and deployment count, and moves it in one
 * of two ways. On the host, ApplyRemoteControls and ApplyRemoteAbility drive it directly from
 * submitted input. Otherwise, snapshots from ApplyRemoteBattleState are replayed in Update.
 * Initialize must run first: it binds the PilotState, caches renderers, collider and
 * CharacterController, and leaves the mech hidden at zero HP until Deploy succeeds. Damage enters
 * through Receive, which scales, absorbs and records it, and at zero HP hides the mech and
 * schedules the next deploy. LateUpdate derives a flat velocity from frame movement, and OnGUI
 * labels visible non-human pilots.
 */
using UnityEngine;

/// <summary>
/// Mech combatant: health, status effects, deployment and remote pilot synchronisation.
/// </summary>
[DefaultExecutionOrder(-50)]
public class PracticeTarget : MonoBehaviour
{
    /// <summary>
    /// Initialize overwrites this from the pilot. It is compared against attacker and candidate
    /// teams, and team 0 versus any other value picks label colours and the fallback 0° or 180°
    /// facing.
    /// </summary>
    public int Team = 1;
    /// <summary>
    /// Not serialized, so only Initialize sets it at runtime; the remote, deploy and damage paths
    /// read it.
    /// </summary>
    [System.NonSerialized] public PilotState Pilot;
    /// <summary>
    /// Deploy refills HP to this value. ConfigureDeploymentHealth and ApplyRemoteBattleState clamp
    /// it to at least 1, so the health-bar and heal divisions have a nonzero maximum.
    /// </summary>
    public int MaxHP = 12000;
    public float BaseMovementSpeed = 6f;
    /// <summary>
    /// Latest snapshot values, followed by exponential smoothing in Update only while the pose
    /// buffer is empty.
    /// </summary>
    private Vector3 remotePosition;
    private Quaternion remoteFacing;
    /// <summary>
    /// A null aim means no aim rotation is applied.
    /// </summary>
    private Quaternion? remoteAim;
    /// <summary>
    /// True only while the last remote snapshot reported HP above zero; Update does nothing
    /// otherwise.
    /// </summary>
    private bool smoothRemotePosition;
    private const int PoseCapacity = 6;
    /// <summary>
    /// Holds up to six snapshots in strictly ascending server time, oldest at index 0.
    /// </summary>
    private readonly RemotePose[] remotePoses = new RemotePose[PoseCapacity];
    private int remotePoseCount;
    /// <summary>
    /// Smallest seen gap between local real time and server time. Example: server 10.00 arriving at
    /// local 10.05 gives 0.05; a later server 10.20 arriving at 10.30 gives 0.10, so the offset
    /// stays 0.05, the least-delayed packet.
    /// </summary>
    private double clockOffset;
    /// <summary>
    /// Sprint reserve simulated for host-driven remote pilots; Deploy resets it.
    /// </summary>
    private readonly TurboCharge remoteTurbo = new();
    /// <summary>
    /// Last logged sprint states, so the debug line is written only when either changes.
    /// </summary>
    private bool loggedSprintHeld, loggedSprintBoosting;
    public int HP { get; private set; }
    public bool IsAlive => HP > 0;
    /// <summary>
    /// Falls back to the transform's forward when there is no loadout; rear damage uses this.
    /// </summary>
    public Vector3 ArmorForward => GetComponent<PlayerMechLoadout>()?.ArmorForward ?? transform.forward;
    public int DeploymentId { get; private set; }
    /// <summary>
    /// A dead mech whose DeathAngelAbility reports Returning stays trackable by launched missiles
    /// but, per IsTargetable, cannot be newly targeted or damaged.
    /// </summary>
    public bool CanTrackLaunchedMissile => IsAlive || GetComponent<DeathAngelAbility>()?.Returning == true;
    public bool IsTargetable => IsAlive && GetComponent<DeathAngelAbility>()?.Returning != true;
    public void SetReturnVisibility(bool visible) => SetVisible(visible);

    /// <summary>
    /// Only refills HP when the mech is alive; a dead mech gets the new maximum on its next Deploy.
    /// </summary>
    public void ConfigureDeploymentHealth(int maximum)
    {
        MaxHP = Mathf.Max(1, maximum);
        if (HP > 0) HP = MaxHP;
    }

    private struct RemotePose
    {
        public double Time;
        public Vector3 Position;
        public Quaternion Facing;
        public Quaternion? Aim;
    }

    /// <summary>
    /// Absolute Time.time deadlines: an effect is active while the current time is below its value.
    /// Deploy zeroes all of them.
    /// </summary>
    private float stunnedUntil, slowUntil, aimDisruptedUntil, chilledUntil, starNanobotUntil, healingNoticeUntil,
        arcNanobotUntil;
    /// <summary>
    /// Ranges 1 to 3 once chilled; ColdStacks reports it only while the chill lasts.
    /// </summary>
    private int coldStacks;
    public const float MinimumEffectMobility = 0.2f;
    /// <summary>
    /// -100 makes the first Chill fall outside the 3-second stacking window. Remote frost runs on
    /// unscaled time, unlike local chill.
    /// </summary>
    private float lastColdAt = -100f, remoteFrostUntil;
    private int remoteFrostStacks;
    public Vector3 LastThreat;
    public float LastHitAt = -100f;
    /// <summary>
    /// Component caches filled by Initialize.
    /// </summary>
    private Renderer[] parts;
    private Collider body;
    private CharacterController controller;
    /// <summary>
    /// Position at the end of the previous frame, the baseline LateUpdate uses for Velocity.
    /// </summary>
    private Vector3 previous;
    /// <summary>
    /// First base spawn of a human pilot, reused for later base deployments; Initialize clears it.
    /// </summary>
    private Vector3? initialBaseSpawn;

    /// <summary>
    /// Appends a snapshot, refreshing clockOffset; when six are held the oldest is shifted out
    /// first.
    /// </summary>
    private void PushRemotePose(double serverTime, Vector3 position, Quaternion facing, Quaternion? aim)
    {
        // Rejects duplicate or out-of-order server times so Update's forward scan can rely on
        // ascending order.
        if (remotePoseCount > 0 && serverTime <= remotePoses[remotePoseCount - 1].Time) return;
        double offset = Time.realtimeSinceStartupAsDouble - serverTime;
        // The first snapshot in an empty buffer sets the offset outright instead of taking the
        // minimum.
        clockOffset = remotePoseCount == 0 ? offset : System.Math.Min(clockOffset, offset);
        if (remotePoseCount == PoseCapacity)
        {
            System.Array.Copy(remotePoses, 1, remotePoses, 0, PoseCapacity - 1);
            remotePoseCount--;
        }
        remotePoses[remotePoseCount++] = new RemotePose
        {
            Time = serverTime, Position = position, Facing = facing, Aim = aim
        };
    }

    /// <summary>
    /// With no starting aim, slerps from the target to itself, so the target is applied in full.
    /// Does nothing without a target aim or a loadout.
    /// </summary>
    private void ApplyRemoteAim(Quaternion? from, Quaternion? to, float weight)
    {
        if (to is not Quaternion b || GetComponent<PlayerMechLoadout>() is not { } loadout) return;
        loadout.ApplyRemoteAim(Quaternion.Slerp(from ?? b, b, weight));
    }

    private void Update()
    {
        // Host-simulated and dead mechs are not moved here.
        if (!smoothRemotePosition || !IsAlive) return;
        if (remotePoseCount > 0)
        {
            const double interpolationDelaySeconds = 0.11;
            // Replays 0.11 s behind the estimated server clock. Example: local 20.00 with offset
            // 0.05 gives server 19.95 and playback 19.84.
            double playbackTime = Time.realtimeSinceStartupAsDouble - clockOffset - interpolationDelaySeconds;
            RemotePose older = remotePoses[0];
            // Finds the first pose at or after playback time and blends from its predecessor.
            // Example: poses at 19.80 and 19.90 with playback 19.84 give weight 0.4.
            for (int index = 1; index < remotePoseCount; index++)
            {
                RemotePose newer = remotePoses[index];
                if (playbackTime <= newer.Time)
                {
                    // The clamp keeps a playback time earlier than the oldest pose at weight 0,
                    // holding that pose.
                    float weight = Mathf.Clamp01((float)((playbackTime - older.Time) / (newer.Time - older.Time)));
                    transform.SetPositionAndRotation(Vector3.Lerp(older.Position, newer.Position, weight),
                        Quaternion.Slerp(older.Facing, newer.Facing, weight));
                    ApplyRemoteAim(older.Aim, newer.Aim, weight);
                    return;
                }
                older = newer;
            }
            // Playback is past the newest pose, or only one is buffered: hold it without
            // extrapolating.
            transform.SetPositionAndRotation(older.Position, older.Facing);
            ApplyRemoteAim(older.Aim, older.Aim, 1f);
            return;
        }
        // Frame-rate independent smoothing. At 60 fps, t ≈ 1 − e^(−0.267) ≈ 0.23 of the remaining
        // gap per frame.
        float t = 1f - Mathf.Exp(-16f * Time.unscaledDeltaTime);
        transform.SetPositionAndRotation(Vector3.Lerp(transform.position, remotePosition, t),
            Quaternion.Slerp(transform.rotation, remoteFacing, t));
        if (remoteAim is Quaternion aim)
            ApplyRemoteAim(GetComponent<PlayerMechLoadout>()?.AimLocalRotation, aim, t);
    }
    public float RemoteTurboFraction => remoteTurbo.Fraction;
    public bool RemoteTurboBoosting => remoteTurbo.Boosting;

    // Host-authoritative remote pilot. Remote clients submit only controls.
    public void ApplyRemoteControls(Vector2 movement, Vector3 aimDirection,
        bool fireLeft, bool fireRight, bool reloadLeft, bool reloadRight, float deltaTime,
        bool abilityPressed = false, bool abilityHeld = false, Vector3? aimPoint = null,
        bool sprintHeld = false, PracticeTarget guidedTarget = null, int guidedDeployment = 0,
        bool hasGuidedTarget = false, PracticeTarget arcTarget = null, int arcDeployment = 0,
        bool hasArcTarget = false)
    {
        // Applies one tick of a remote party member's input: rotation, movement, then weapons. It
        // does nothing for unbound, local or dead pilots, or without a controller.
        if (Pilot == null || !Pilot.IsRemotePartyMember || !IsAlive || controller == null) return;
        Vector3 flatAim = new(aimDirection.x, 0f, aimDirection.z);
        // Body yaw follows the flattened aim; a near-vertical or zero aim keeps the current
        // rotation.
        if (flatAim.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(flatAim);
        // Limits diagonal input so it is no faster than a single axis.
        Vector2 input = Vector2.ClampMagnitude(movement, 1f);
        PlayerMechLoadout loadout = GetComponent<PlayerMechLoadout>();
        bool octopus = loadout != null && loadout.IsOctopus;
        // The third argument is true only when there is real movement, no stun, and no octopus
        // dash.
        remoteTurbo.Step(deltaTime, sprintHeld, input.sqrMagnitude > 0.01f && !IsStunned && (!octopus || !loadout.Ability.Dashing));
        if (sprintHeld != loggedSprintHeld || remoteTurbo.Boosting != loggedSprintBoosting)
        {
            loggedSprintHeld = sprintHeld;
            loggedSprintBoosting = remoteTurbo.Boosting;
            Debug.Log($"[CARRERA] HP piloto={Pilot.RemotePilotCode} mech={Pilot.CurrentSlot} shift={sprintHeld} activa={remoteTurbo.Boosting} reserva={remoteTurbo.Fraction:F2} velocidad={MechMovement.Speed(this, remoteTurbo.Boosting, octopus):F2}m/s factorEfectos={SpeedFactor:F2}");
        }
        Vector3 desiredVelocity = (transform.right * input.x + transform.forward * input.y) *
            MechMovement.Speed(this, remoteTurbo.Boosting, octopus);
        // The first matching loadout kind chooses the mover. CometaFlight is added on first use;
        // slot 5 uses the held ability, others use the press. A dashing octopus gets no movement
        // call here.
        if (loadout != null && loadout.IsVertice)
            loadout.Vertice.Move(controller, desiredVelocity, abilityPressed && !IsStunned, deltaTime);
        else if (loadout != null && loadout.IsVolador)
            loadout.Volador.Step(controller, desiredVelocity, input.y > 0f, abilityPressed && !IsStunned, deltaTime);
        else if (loadout != null && CometaFlight.Supports(loadout.SelectedSlot))
            (TryGetComponent(out CometaFlight cometaFlight) ? cometaFlight : gameObject.AddComponent<CometaFlight>()).Step(controller, desiredVelocity,
                transform.right * input.x + transform.forward * input.y,
                !IsStunned && (loadout.SelectedSlot == 5 ? abilityHeld : abilityPressed), deltaTime);
        else if (loadout == null || !loadout.IsOctopus || !loadout.Ability.Dashing)
            MechFallMotion.Move(controller, desiredVelocity, deltaTime);
        // Stun still lets the movement step run but blocks every weapon below.
        if (loadout == null || IsStunned) return;
        Vector3 direction = aimDirection.sqrMagnitude > 0.001f ? aimDirection.normalized : transform.forward;
        // Muzzle origin 2.25 m above the feet.
        Vector3 origin = transform.position + Vector3.up * 2.25f;
        if (aimPoint is Vector3 point)
        {
            Vector3 toPoint = point - origin;
            // A reported aim point overrides the direction only between 0.1 m and 200 m from the
            // origin; a point 250 m away keeps the plain direction.
            if (toPoint.sqrMagnitude > 0.01f && toPoint.sqrMagnitude <= 200f * 200f)
                direction = toPoint.normalized;
        }
        Ray aim = new(origin, direction);
        // The guided-target proposal is forwarded whatever the weapon type.
        GetComponent<GemelasTargetLock>()?.SetRemoteProposal(guidedTarget, guidedDeployment, hasGuidedTarget);
        // The first matching weapon fires. Manual reload exists only for the side weapons, and
        // Tesla uses Gemelas or Disruptor depending on TeslaGemelas.
        if (loadout.IsAracnido) loadout.SpiderArms.Fire(fireLeft, fireRight, aim);
        else if (loadout.UsesSides)
        {
            loadout.Sides.SetArcTargetProposal(arcTarget, arcDeployment, hasArcTarget);
            if (reloadLeft) loadout.Sides.ManualReload(0);
            if (reloadRight) loadout.Sides.ManualReload(1);
            loadout.Sides.Fire(fireLeft, fireRight, aim);
        }
        else if (loadout.UsesRocket) loadout.Rocket.Fire(fireLeft, fireRight, aim);
        else if (loadout.UsesStorm) loadout.Storm.Fire(fireLeft, fireRight, aim);
        else if (loadout.IsOctopus) loadout.Weapons.Fire(fireLeft, fireRight, aim);
        else if (loadout.IsGuardian || (loadout.IsTesla && loadout.TeslaGemelas)) loadout.Gemelas.Fire(fireLeft, fireRight, aim);
        else if (loadout.IsTesla) loadout.Disruptor.Fire(fireLeft, fireRight);
    }

    /// <summary>
    /// Host handling of a remote ability input. It rejects dead or stunned mechs, near-zero aims
    /// and mechs without a loadout. Relevo and Tesla track the ray even without a press. Relevo
    /// activates on a proposed repair target when one is given, and otherwise plainly. Flight
    /// loadouts take their ability through ApplyRemoteControls, so their branch is empty. The last
    /// branch falls back to DeathAngelAbility.
    /// </summary>
    public void ApplyRemoteAbility(Vector3 aim, bool pressed, PracticeTarget repairTarget = null,
        int repairDeployment = 0)
    {
        if (!IsAlive || IsStunned || aim.sqrMagnitude <= 0.001f ||
            GetComponent<PlayerMechLoadout>() is not { } loadout) return;
        Ray ray = new(transform.position + Vector3.up * 2.25f, aim.normalized);
        if (loadout.IsRelevo)
        {
            loadout.RepairDrones.Track(ray);
            if (pressed)
            {
                if (repairTarget != null) loadout.RepairDrones.ActivateProposed(repairTarget, repairDeployment, ray);
                else loadout.RepairDrones.Activate();
            }
        }
        else if (pressed && loadout.IsOctopus) loadout.Ability.Activate(CombatAim.Point(ray, Team));
        else if (loadout.IsTesla)
        {
            loadout.Healing.Track(ray);
            if (pressed) loadout.Healing.Activate();
        }
        else if (pressed && loadout.IsGuardian) loadout.GuardianAbility.Activate(CombatAim.Point(ray, Team));
        else if (pressed && loadout.IsAracnido) loadout.Web.Activate();
        else if (loadout.IsVertice || loadout.IsVolador || CometaFlight.Supports(loadout.SelectedSlot)) { }
        else if (pressed && loadout.IsStarter) loadout.StarterAbility.Activate();
        else if (pressed) GetComponent<DeathAngelAbility>()?.Activate();
    }

    /// <summary>
    /// Applies an authoritative snapshot: deployment, slot, health and pose.
    /// </summary>
    public void ApplyRemoteBattleState(int deployment, int slot, int hp, int maximum,
        Vector3 position, Quaternion facing, double serverTime = 0d, bool equipmentChanged = false,
        Quaternion? aim = null)
    {
        // Snapshots from an older deployment are ignored; the same or a newer number is accepted.
        if (Pilot == null || deployment < DeploymentId) return;
        bool newDeployment = slot != Pilot.CurrentSlot || deployment != DeploymentId;
        if (newDeployment || equipmentChanged || hp <= 0)
            GetComponent<DepredadorCloakVisual>()?.ResetRemoteState();
        if (newDeployment || equipmentChanged)
            remoteFrostUntil = 0f;
        DeploymentId = deployment;
        Pilot.CurrentSlot = slot;
        // Only slots 0 to 12 reselect the loadout.
        if ((newDeployment || equipmentChanged) && slot >= 0 && slot < 13)
            GetComponent<PlayerMechLoadout>()?.Select(slot);
        MaxHP = Mathf.Max(1, maximum);
        HP = Mathf.Clamp(hp, 0, MaxHP);
        remotePosition = position;
        remoteFacing = facing;
        remoteAim = aim;
        // A zero-HP snapshot stops smoothing and leads to the snap below.
        smoothRemotePosition = HP > 0;
        // Snaps and clears the buffer when dead, newly deployed, or more than 6 m from the last
        // pose. Example: last pose at x=0 and new at x=7 gives 49 > 36, so it snaps.
        if (!smoothRemotePosition || newDeployment || remotePoseCount > 0 &&
            (remotePoses[remotePoseCount - 1].Position - position).sqrMagnitude > 6f * 6f)
        {
            remotePoseCount = 0;
            transform.SetPositionAndRotation(position, facing);
            ApplyRemoteAim(aim, aim, 1f);
            if (newDeployment)
            {
                // Resets the velocity baseline so the teleport is not read as speed.
                previous = position; Velocity = Vector3.zero;
            }
        }
        // Only non-human pilots with a server timestamp enter the buffer; others use exponential
        // smoothing.
        if (smoothRemotePosition && !Pilot.IsHuman && serverTime > 0d)
            PushRemotePose(serverTime, position, facing, aim);
        // Visibility is reapplied on redeploy, or when the collider disagrees with the alive
        // state.
        if (newDeployment || body != null && body.enabled != HP > 0) SetVisible(HP > 0);
    }

    // Public deployment numbers are round-local and must not leak between entries.
    public void ResetRemoteDeploymentCounter() => DeploymentId = 0;

    /// <summary>
    /// The larger of local chill and remote frost remaining; never negative, because ChillRemaining
    /// is not.
    /// </summary>
    public float VisualChillRemaining =>
        Mathf.Max(ChillRemaining, remoteFrostUntil - Time.unscaledTime);
    public int VisualColdStacks =>
        Mathf.Max(ColdStacks, remoteFrostUntil > Time.unscaledTime ? remoteFrostStacks : 0);

    /// <summary>
    /// Records remote frost even for a dead mech or zero time. The visual component is added if
    /// missing, or refreshed only when the earlier remote frost had already expired.
    /// </summary>
    public void ApplyRemoteFrost(float remaining, int stacks)
    {
        bool previouslyInactive = remoteFrostUntil <= Time.unscaledTime;
        remoteFrostUntil = Time.unscaledTime + Mathf.Max(0f, remaining);
        remoteFrostStacks = stacks;
        if (remaining <= 0f || !IsAlive) return;
        MechFrost effect = GetComponent<MechFrost>();
        if (effect == null) gameObject.AddComponent<MechFrost>();
        else if (previouslyInactive) effect.RefreshActive();
    }

    public int ColdStacks => ChillRemaining > 0f ? coldStacks : 0;

    public float ChillRemaining => Mathf.Max(0f, chilledUntil - Time.time);

    /// <summary>
    /// Stacks grow by one, up to 3, if still chilled and last chilled within 3 s; otherwise they
    /// restart at 1. Example: chilledUntil at now+5 plus 4 s gives min(now+6, now+9) = now+6.
    /// </summary>
    public void Chill(float seconds)
    {
        if (seconds <= 0f || !IsAlive) return;
        FrozenStatusIcon.Ensure(this);
        coldStacks = ChillRemaining > 0f && Time.time - lastColdAt <= 3f
            ? Mathf.Min(3, coldStacks + 1)
            : 1;
        lastColdAt = Time.time;
        MechFrost effect = GetComponent<MechFrost>();
        if (effect == null) gameObject.AddComponent<MechFrost>();
        else effect.RefreshActive();
        // Refreshes can accumulate, but never beyond one complete icy period.
        chilledUntil = Mathf.Min(Time.time + 6f, Mathf.Max(chilledUntil, Time.time) + seconds);
    }

    public float StarBreakerEffectRemaining => Mathf.Max(0f, starNanobotUntil - Time.time);
    /// <summary>
    /// Keeps the later deadline, so a shorter or non-positive duration never shortens it; the icon
    /// appears only for positive durations.
    /// </summary>
    public void MarkStarBreakerNanobots(float seconds)
    {
        starNanobotUntil = Mathf.Max(starNanobotUntil, Time.time + seconds);
        if (seconds > 0f) StarBreakerStatusIcon.Ensure(this);
    }
    public void MarkArcNanobots(float seconds)
    {
        arcNanobotUntil = Mathf.Max(arcNanobotUntil, Time.time + seconds);
        if (seconds > 0f) ArcStatusIcon.Ensure(this);
    }

    /// <summary>
    /// Reports whichever of aim disruption and arc nanobots ends later.
    /// </summary>
    public float ArcEffectRemaining => Mathf.Max(0f, Mathf.Max(aimDisruptedUntil, arcNanobotUntil) - Time.time);
    public void DisruptAim(float seconds)
    {
        aimDisruptedUntil = Mathf.Max(aimDisruptedUntil, Time.time + seconds);
        if (seconds > 0f) ArcStatusIcon.Ensure(this);
    }
    /// <summary>
    /// Two sine waves at different frequencies give a wobble up to 1.4 horizontally and 0.9
    /// vertically.
    /// </summary>
    public Vector2 AimInterference => Time.time < aimDisruptedUntil
        ? new Vector2(Mathf.Sin(Time.time * 43f) * 1.4f, Mathf.Sin(Time.time * 57f) * 0.9f) : Vector2.zero;

    public bool IsStunned => Time.time < stunnedUntil;
    public float ColdSpeedFactor => ColdStacks switch
    {
        >= 3 => MinimumEffectMobility,
        2 => 0.35f,
        1 => 0.5f,
        _ => 1f
    };
    /// <summary>
    /// Stun or a zero web mobility returns 0, bypassing the floor. Otherwise the strongest slow,
    /// floored at 0.2, is capped by web mobility. Example: timed slow 0.5, two cold stacks 0.35,
    /// legs 1 gives 0.35.
    /// </summary>
    public float SpeedFactor
    {
        get
        {
            if (IsStunned || AracnidoWebAbility.Mobility(this) == 0f) return 0f;
            float timedSlow = Time.time < slowUntil ? 0.5f : 1f;
            float limitedMobility = Mathf.Min(timedSlow, ColdSpeedFactor, SpecterCurse.Legs(this));
            return Mathf.Min(AracnidoWebAbility.Mobility(this),
                Mathf.Max(MinimumEffectMobility, limitedMobility));
        }
    }
    /// <summary>
    /// Keeps the later stun end, so a shorter paralysis never cuts an existing one.
    /// </summary>
    public void Paralyze(float seconds) => stunnedUntil = Mathf.Max(stunnedUntil, Time.time + seconds);

    /// <summary>
    /// Ignored for untargetable mechs. Some components are hit only when enabled, others
    /// regardless. A human pilot also triggers the arena's player EMP.
    /// </summary>
    public void ApplyEMP()
    {
        if (!IsTargetable) return;
        GetComponent<SideArmoryWeapon>()?.EMP();
        GetComponent<StormRackWeapon>()?.EMP();
        GetComponent<RocketLuncherWeapon>()?.EMP();
        if (GetComponent<NemesisWeapon>() is NemesisWeapon nemesis && nemesis.enabled) nemesis.ApplyEMP();
        if (GetComponent<GemelasWeapon>() is GemelasWeapon gemelas && gemelas.enabled) gemelas.ApplyEMP();
        if (GetComponent<OctopusAbility>() is OctopusAbility octopus && octopus.enabled) octopus.ApplyEMP();
        if (GetComponent<DeathAngelAbility>() is DeathAngelAbility angel && angel.enabled) angel.ApplyEMP();
        if (GetComponent<GuardianBarrier>() is GuardianBarrier guardian && guardian.enabled) guardian.ApplyEMP();
        GetComponent<TeslaHealing>()?.ApplyEMP();
        GetComponent<DisruptorWeapon>()?.ApplyEMP();
        GetComponent<AracnidoWebAbility>()?.ApplyEMP();
        if (GetComponent<AracnidoMissileRacks>() is AracnidoMissileRacks racks && racks.enabled) racks.ApplyEMP();
        GetComponent<AracnidoArmament>()?.EMP();
        GetComponent<StarterMechAbility>()?.ApplyEMP();
        GetComponent<BeaconBot>()?.ApplyEMP();
        if (Pilot != null && Pilot.IsHuman) FindAnyObjectByType<ArenaPrototype>()?.ApplyPlayerEMP();
    }
    public void Slow(float seconds) => slowUntil = Mathf.Max(slowUntil, Time.time + seconds);
    /// <summary>
    /// Horizontal velocity measured in LateUpdate, not a physics value.
    /// </summary>
    public Vector3 Velocity { get; private set; }

    // ==================== SETUP / DEPLOY ====================

    public void Initialize(PilotState pilot)
    {
        // Drop the visual's cached remote state.
        GetComponent<DepredadorCloakVisual>()?.ResetRemoteState();
        // Rebinding both ways lets the pilot reach this mech through Mech.
        Pilot = pilot;
        // Forgets the base spawn, so the next human base deploy records a fresh one.
        initialBaseSpawn = null;
        smoothRemotePosition = false;
        remotePoseCount = 0;
        remoteFrostUntil = 0f;
        Team = pilot.Team;
        pilot.Mech = this;
        parts = GetComponentsInChildren<Renderer>(true);
        body = GetComponent<Collider>();
        controller = GetComponent<CharacterController>();
        HP = 0;                      // not alive until first deploy
        previous = transform.position;
        SetVisible(false);           // hidden until deployed (at title / selection / respawn wait)
    }

    /// <summary>
    /// Returns false when no spawn is found or the pilot refuses the slot; the mech is then left
    /// unchanged.
    /// </summary>
    public bool Deploy(int slot, Vector3? beaconCentre = null) => DeployInternal(slot, beaconCentre, true);

    /// <summary>
    /// Base deployments use the map facing. Beacon deployments face the nearest targetable enemy on
    /// the ground plane, else away from the initial base, else the map facing.
    /// </summary>
    private Quaternion DeploymentFacing(BattleMapRuntime map, Vector3 spawn, bool atBeacon)
    {
        if (!atBeacon) return map.Facing(spawn);

        Vector3 facing = initialBaseSpawn.HasValue ? spawn - initialBaseSpawn.Value : Vector3.zero;
        float nearestDistance = float.PositiveInfinity;
        foreach (PracticeTarget candidate in FindObjectsByType<PracticeTarget>())
        {
            if (candidate.Team == Team || !candidate.IsTargetable) continue;
            Vector3 toEnemy = candidate.transform.position - spawn; toEnemy.y = 0f;
            float distance = toEnemy.sqrMagnitude;
            // The minimum distance ignores enemies standing on the spawn point itself.
            if (distance > 0.001f && distance < nearestDistance)
            { facing = toEnemy; nearestDistance = distance; }
        }
        facing.y = 0f;
        return facing.sqrMagnitude > 0.001f ? Quaternion.LookRotation(facing) : map.Facing(spawn);
    }

    private bool DeployInternal(int slot, Vector3? beaconCentre, bool useMapSpawn)
    {
        // With no map, the pilot's stored spawn is the position used.
        Vector3 spawn = Pilot.Spawn;
        BattleMapRuntime map = useMapSpawn ? BattleMapRuntime.Current : null;
        bool humanBaseDeployment = Pilot.IsHuman && !beaconCentre.HasValue;
        // A human redeploying to base tries the remembered initial base first, then the general
        // spawn search.
        if (map != null && !(humanBaseDeployment && initialBaseSpawn.HasValue &&
                map.TryInitialBase(initialBaseSpawn.Value, controller, out spawn)) &&
            !map.TrySpawn(Team, slot, controller, beaconCentre, out spawn)) return false;
        if (!Pilot.Deploy(slot)) return false;
        if (map != null && humanBaseDeployment && !initialBaseSpawn.HasValue)
            initialBaseSpawn = spawn;
        // The incremented count lets snapshots be ordered against this deployment.
        DeploymentId++;
        coldStacks = 0;
        remoteTurbo.Reset();
        GetComponent<SpecterCurse>()?.Clear();
        HP = MaxHP;
        stunnedUntil = slowUntil = aimDisruptedUntil = chilledUntil = starNanobotUntil = healingNoticeUntil =
            arcNanobotUntil = 0f;
        GetComponent<OctopusAbility>()?.ResetDeployment();
        GetComponent<DeathAngelAbility>()?.ResetDeployment();
        LastHitAt = -100f;
        transform.position = spawn;
        // Without a map, team 0 faces 0° and any other team 180°.
        transform.rotation = map != null
            ? DeploymentFacing(map, spawn, beaconCentre.HasValue)
            : Quaternion.Euler(0f, Team == 0 ? 0f : 180f, 0f);
        if (map != null) Pilot.Spawn = spawn;
        previous = transform.position;
        Velocity = Vector3.zero;
        SetVisible(true);
        GetComponent<MechFallMotion>()?.ResetMotion();
        // A zero move lets the controller settle; the following line re-reads the position so the
        // first Velocity is zero.
        if (controller != null && controller.enabled) controller.Move(Vector3.zero);
        previous = transform.position;
        // Each barrier shield is reconfigured with its own team once this mech is placed.
        foreach (BarrierShield existing in FindObjectsByType<BarrierShield>())
            existing.Configure(existing.Team);
        BeaconBot bot = GetComponent<BeaconBot>();
        if (bot != null) bot.OnDeploy();
        return true;
    }

    /// <summary>
    /// Re-reads renderers each call, so children added after Initialize are toggled too. The
    /// collider and controller are disabled with the visuals.
    /// </summary>
    private void SetVisible(bool enabled)
    {
        parts = GetComponentsInChildren<Renderer>(true);
        if (parts != null) foreach (var r in parts) if (r != null) r.enabled = enabled;
        if (body != null) body.enabled = enabled;
        if (controller != null) controller.enabled = enabled;
    }

    /// <summary>
    /// Damage actually taken by the last Receive call, capped at remaining HP.
    /// </summary>
    public int LastAppliedDamage { get; private set; }

    // Sole damage intake.
    public bool Receive(int amount, int attackerTeam, Vector3 source,
        PracticeTarget attacker = null, MechBattleRun sourceRun = null,
        bool rearBonus = true, bool notifyAngel = true)
    {
        // Reset first, so rejected or fully absorbed hits report zero.
        LastAppliedDamage = 0;
        // Rejects untargetable mechs, non-positive amounts, own-team hits and an invulnerable
        // Death Angel.
        if (!IsTargetable || amount <= 0 || attackerTeam == Team ||
            GetComponent<DeathAngelAbility>() is DeathAngelAbility angel && angel.Invulnerable) return false;
        // Order: curse multiplier, rear bonus, then Vertice and Starter absorption. Example: 1000
        // × 1.2 = 1200, rear bonus → 1500.
        amount = Mathf.RoundToInt(amount * (GetComponent<SpecterCurse>()?.DamageMultiplier ?? 1f));
        if (rearBonus) amount = RearDamage(amount, ArmorForward, source - transform.position);
        amount = GetComponent<PlayerMechLoadout>()?.Vertice?.AbsorbDamage(amount, source) ?? amount;
        amount = GetComponent<StarterMechAbility>()?.Absorb(amount) ?? amount;
        // A fully absorbed hit still counts as a hit and updates threat data.
        if (amount <= 0) { LastHitAt = Time.time; LastThreat = source; return true; }
        // Records are capped at remaining HP: HP 300 hit for 500 records 300.
        int applied = Mathf.Min(HP, amount);
        LastAppliedDamage = applied;
        DamageHitMonitor.Record(attacker, this, applied);
        BattleRanking.RecordDamage(attacker?.Pilot, Pilot, applied, sourceRun);
        HP = Mathf.Max(0, HP - amount);
        LastHitAt = Time.time; LastThreat = source;
        if (HP > 0)
        { if (notifyAngel) GetComponent<DeathAngelAbility>()?.NotifyHit(attacker); }
        else GetComponent<DeathAngelAbility>()?.ResetDeployment();
        // Kill credit is recorded only when ConsumeCurrent succeeds. The next deploy waits 3 s,
        // and the mech is hidden.
        if (HP == 0)
        {
            GetComponent<BeaconBot>()?.RememberDefeat();
            MechDestruction.Explode(transform.position + Vector3.up * 2f, Team);
            if (Pilot.ConsumeCurrent()) BattleRanking.RecordKill(attacker?.Pilot, Pilot, sourceRun);
            Pilot.NextDeployAt = Time.time + 3f;
            SetVisible(false);
            BeaconMode mode = FindAnyObjectByType<BeaconMode>();
            if (mode != null) mode.Announce(Pilot.Team, Pilot.Name + ": mech destruido. Quedan " + Pilot.Remaining, 0);
        }
        return true;
    }

    /// <summary>
    /// Adds 25% when the source lies more than 120° from forward on the ground plane. Example: 1000
    /// from directly behind gives 1250. A source straight above flattens to zero and gets no bonus.
    /// </summary>
    public static int RearDamage(int amount, Vector3 forward, Vector3 toSource)
    {
        forward.y = toSource.y = 0f;
        return toSource.sqrMagnitude > 0.01f && Vector3.Dot(forward.normalized, toSource.normalized) < -0.5f
            ? Mathf.RoundToInt(amount * 1.25f) : amount;
    }
    public float HealingEffectRemaining => Mathf.Max(0f, healingNoticeUntil - Time.time);

    /// <summary>
    /// Example: MaxHP 12000 and fraction 0.1 heal 1200, capped at MaxHP. The notice shows only if
    /// HP actually rose.
    /// </summary>
    public void HealFraction(float fraction)
    {
        if (!IsAlive || fraction <= 0f) return;
        int before = HP;
        HP = Mathf.Min(MaxHP, HP + Mathf.RoundToInt(MaxHP * fraction));
        if (HP > before) { healingNoticeUntil = Time.time + 0.25f; HealingStatusIcon.Ensure(this); }
    }

    /// <summary>
    /// The lower clamp of 1 always leaves the mech alive.
    /// </summary>
    public void RestoreAfterReturn(int amount)
    {
        HP = Mathf.Clamp(amount, 1, MaxHP);
        previous = transform.position;
        Velocity = Vector3.zero;
    }

    /// <summary>
    /// The source is the mech's own position, so rear damage never applies.
    /// </summary>
    public void Damage(int amount) => Receive(amount, 1 - Team, transform.position, null);

    private void LateUpdate()
    {
        // The 0.001 s floor avoids dividing by a zero frame time.
        Velocity = (transform.position - previous) / Mathf.Max(Time.deltaTime, 0.001f);
        Velocity = new Vector3(Velocity.x, 0f, Velocity.z); previous = transform.position;
    }

    private void OnGUI()
    {
        // Labels only targetable non-human pilots, and only when radar and line of sight allow.
        if (!IsTargetable || Pilot == null || Pilot.IsHuman || Camera.main == null) return;
        PilotState observerHuman = FindAnyObjectByType<BeaconMode>()?.Human;
        if (observerHuman != null && !StarterMechAbility.RadarVisible(observerHuman.Team, this)) return;
        PracticeTarget observer = TargetOutline.PlayerObserver;
        if (observer != null && Team != observer.Team &&
            !TargetVisibility.HasVisiblePoint(Camera.main.transform.position, this, observer)) return;
        bool selected = TargetOutline.PlayerSelected == this;
        Vector3 sp = Camera.main.WorldToScreenPoint(transform.position + Vector3.up * 4.3f);
        // Skips anchors behind the camera or off screen, taken 4.3 m above the mech.
        if (sp.z <= 0 || sp.x < 0 || sp.x > Screen.width || sp.y < 0 || sp.y > Screen.height) return;
        // Screen y counts from the bottom; GUI y counts from the top.
        float y = Screen.height - sp.y;
        GUIStyle st = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 12 };
        st.normal.textColor = Team == 0 ? new Color(0.3f, 0.8f, 1f) : new Color(1f, 0.45f, 0.3f);
        BeaconBot bot = GetComponent<BeaconBot>();
        if (bot != null && bot.EMPReloadRemaining > 0f)
        {
            st.normal.textColor = new Color(0.85f, 0.45f, 1f);
            GUI.Label(new Rect(sp.x - 130, y + 10, 260, 25), "RECARGANDO POR PEM " + bot.EMPReloadRemaining.ToString("0.0") + " s", st);
            st.normal.textColor = Team == 0 ? new Color(0.3f, 0.8f, 1f) : new Color(1f, 0.45f, 0.3f);
        }
        // Enemy mech designation above the selected target. The outer dark
        // pass creates a subtle shadow.
        if (selected)
        {
            // The shadow pass is drawn offset by one pixel right and two pixels down.
            GUIStyle designationShadow = new GUIStyle(st) { fontSize = 18 };
            designationShadow.normal.textColor = new Color(0.04f, 0.01f, 0.015f);
            string designation = HangarWorkshop.MechName(Mathf.Max(0, Pilot.CurrentSlot));
            GUI.Label(new Rect(sp.x - 159, y - 58, 320, 28), designation, designationShadow);
            designationShadow.normal.textColor = new Color(1f, 0.1f, 0.13f);
            GUI.Label(new Rect(sp.x - 160, y - 60, 320, 28), designation, designationShadow);
            st.normal.textColor = new Color(1f, 0.3f, 0.3f);
        }
        // Party allies use the ally colour; the ordered ally gets a neon label.
        if (Pilot.IsPartyAllyOf(observerHuman) && TargetOutline.PlayerOrderAlly != this)
        {
            // Party allies, except the ordered ally, get the ally colour without the slot count.
            st.normal.textColor = PilotState.PartyAllyColor;
            GUI.Label(new Rect(sp.x - 100, y - 35, 200, 30), Pilot.Name, st);
        }
        else if (TargetOutline.PlayerOrderAlly == this)
        {
            CombatHUD.NeonText(new Rect(Mathf.Clamp(sp.x - 130f, 4f, Screen.width - 264f), y - 39f, 260, 33),
                Pilot.Name, 16, 12, TextAnchor.MiddleCenter);
        }
        else
        {
            // Shows the 1-based current slot over the equipped count.
            GUI.Label(new Rect(sp.x - 85, y - 30, 170, 25),
                Pilot.Name + "  [" + (Pilot.CurrentSlot + 1) + "/" + Pilot.Profile.EquippedCount + "]", st);
        }
        // HP bar, directly beneath the label rather than above the mech
        GUI.color = new Color(0.04f, 0.07f, 0.08f);
        GUI.DrawTexture(new Rect(sp.x - 40, y, 80, 6), Texture2D.whiteTexture);
        GUI.color = Team == 0 ? new Color(0.2f, 0.65f, 1f) : new Color(0.92f, 0.3f, 0.15f);
        // Fill width scales with health: 6000 of 12000 HP fills 39 of 78 pixels.
        GUI.DrawTexture(new Rect(sp.x - 39, y + 1, 78f * HP / MaxHP, 4), Texture2D.whiteTexture);
        GUI.color = Color.white;
    }
}
