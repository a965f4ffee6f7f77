/*
 * Gives an owner a rigged flying body that walks on the ground and can take off, hover at a fixed
 * height and land, all through the owner's CharacterController. Create loads the shared prefab,
 * pose clip and materials once, then builds one instance with thruster flames and two shoulder
 * socket pivots. Outside code calls Step each frame with movement and a toggle request: on the
 * ground it moves through MechFallMotion and animates a gait, while in the air it moves vertically
 * by phase and folds the legs with IK. Remote copies instead call ApplyRemoteFlightPose and are
 * animated in LateUpdate from how far they moved. Every LateUpdate ends by yawing the torso toward
 * the sight, relative to the neutral pose captured in ResetFlight.
 */
using System.Linq;
using UnityEngine;

/// <summary>
/// Unity runs this component's event functions, including LateUpdate, after those of scripts with a
/// lower order value.
/// </summary>
[DefaultExecutionOrder(130)]
public sealed class VoladorFlight : MonoBehaviour {
    public const int Slot = 12;
    /// <summary>
    /// Seconds after touchdown before another takeoff is allowed.
    /// </summary>
    public const float Recharge = 10f;
    /// <summary>
    /// Height in units above the takeoff point that the rise aims for.
    /// </summary>
    public const float Lift = 10f;
    const float AscentSpeed = 8f;
    const float DescentSpeed = 6f;
    enum Phase { Ground, Rising, Flying, Landing }
    /// <summary>
    /// Static assets are shared by all instances and loaded only by the first Create call.
    /// </summary>
    static GameObject prefab;
        static AnimationClip poses;
        RuntimePoseSampler poseSampler;
    static Material hull, metal, mint, bearing;

    GameObject model;
    Transform root, torso, sight;
    /// <summary>
    /// Index 0 is the left pivot and 1 the right, matching the thigh, shin and foot arrays.
    /// </summary>
    readonly Transform[] sockets = new Transform[2];
    readonly ParticleSystem[] liftJets = new ParticleSystem[2], driveJets = new ParticleSystem[2];
    readonly Transform[] thighs = new Transform[2], shins = new Transform[2], feet = new Transform[2];
    /// <summary>
    /// Bone rotations after the first clip sample; Pose restores them so procedural offsets never
    /// accumulate.
    /// </summary>
    readonly Quaternion[] thighRest = new Quaternion[2], shinRest = new Quaternion[2], footRest = new Quaternion[2];
    Vector3 rest;
    /// <summary>
    /// takeoffHeight is the controller's y at takeoff, readyAt is the Time.time when takeoff
    /// unlocks, and stride is the gait angle in radians wrapped to 2π.
    /// </summary>
    float takeoffHeight, readyAt, stride;
    float strideWeight;
    Phase phase;
    PracticeTarget pilot;
    /// <summary>
    /// Starts at -1, so the first Step resets the flight unless the pilot's DeploymentId is also
    /// -1.
    /// </summary>
    int deployment = -1;

    bool remotePresentation, remoteAirborne, remoteGrounded;
    Vector3 previousRemotePosition;

    Quaternion neutralTorso;
    Vector3 neutralForward;
    /// <summary>
    /// On the ground it counts down, so 4.2 seconds left shows "4.2 s". While flying it shows the
    /// landing prompt for the next toggle.
    /// </summary>
    public string Status => phase == Phase.Ground ? Time.time < readyAt ? $"{readyAt - Time.time:0.0} s" : "VUELO LISTO" : phase == Phase.Rising ? "DESPEGUE" : phase == Phase.Landing ? "ATERRIZAJE" : "ATERRIZAR";
    public bool Airborne => phase != Phase.Ground;
    public bool Ready => phase == Phase.Ground && Time.time >= readyAt;
    /// <summary>
    /// With 4 of 10 seconds left the value is 1 - 0.4 = 0.6. It stays 1 while airborne.
    /// </summary>
    public float Fill => phase == Phase.Ground ? 1 - Mathf.Clamp01((readyAt - Time.time) / Recharge) : 1;

    /// <summary>
    /// Throws if the prefab or clip is missing. The First and Single lookups also throw when a
    /// named bone or socket is absent.
    /// </summary>
    public static VoladorFlight Create(Transform owner, Transform sight) {
        if (prefab == null) {
            prefab = Resources.Load<GameObject>("Volador/Body");
            // Clips whose names start with the preview prefix are skipped.
            poses = Resources.LoadAll<AnimationClip>("Volador/Body").FirstOrDefault(c => !c.name.StartsWith("__preview__"));
            if (prefab == null || poses == null) throw new System.InvalidOperationException("Falta el rig animado del Volador.");
            hull = new Material(Shader.Find("Standard")) { mainTexture = Resources.Load<Texture2D>("Volador/Color") };
            // Derived materials copy hull's shader and then override the texture and color.
            metal = new Material(hull) { mainTexture = null, color = new Color(.17f, .16f, .27f) };
            bearing = new Material(metal) { color = new Color(.42f, .46f, .48f) };
            mint = new Material(metal) { color = new Color(.13f, 1, .63f) };
            mint.EnableKeyword("_EMISSION");
            mint.SetColor("_EmissionColor", new Color(.13f, 1, .63f));
        }
        var visual = new GameObject("Volador ligero");
        visual.transform.SetParent(owner, false);
        var self = visual.AddComponent<VoladorFlight>();
        self.sight = sight;
        self.pilot = owner.GetComponent<PracticeTarget>();
        self.model = Instantiate(prefab, visual.transform, false);
        var all = self.model.GetComponentsInChildren<Transform>(true);
        self.root = all.First(t => t.name == "Raiz");
        self.torso = all.First(t => t.name == "Torso");
        foreach (var t in all) t.gameObject.layer = 8;
        // Animators are disabled so the only pose comes from the sampler plus procedural leg
        // offsets.
        foreach (var a in self.model.GetComponentsInChildren<Animator>()) a.enabled = false;
        foreach (var r in self.model.GetComponentsInChildren<Renderer>()) {
            string n = r.name.ToLowerInvariant();
            // Checks run in order: carcasa, then aro lateral, then empuje or menta, and anything
            // else gets metal.
            r.sharedMaterial = n.Contains("carcasa") ? hull : n.Contains("aro lateral") ? bearing : n.Contains("empuje") || n.Contains("menta") ? mint : metal;
        }
                self.poseSampler = RuntimePoseSampler.Create(self.model, poses);
        // Samples time 0 so that rest and the bone rest rotations record the clip's first frame.
        self.poseSampler.Sample(0);
        self.rest = self.root.localPosition;
        // Counters fill the two-slot jet arrays; a third vertical or horizontal thruster node
        // would index past the end and throw.
        int up = 0, back = 0;
        foreach (var n in all.Where(t => t.name.StartsWith("Empuje "))) {
            bool lifting = n.name.StartsWith("Empuje vertical");
            var flame = BallDashFlame.Create(self.torso);
            flame.position = n.position;
            // Lift flames point down along the body and drive flames point backward.
            flame.rotation = Quaternion.LookRotation(lifting ? -visual.transform.up : -visual.transform.forward, lifting ? visual.transform.forward : visual.transform.up);
            var lossy = self.torso.lossyScale;
            // Dividing by the torso's lossy scale keeps the flame's world size at .46 wide
            // regardless of the torso's scale.
            flame.localScale = new Vector3(.46f / Mathf.Abs(lossy.x), .46f / Mathf.Abs(lossy.y), (lifting ? .58f : .72f) / Mathf.Abs(lossy.z));
            var flameBlock = new MaterialPropertyBlock();
            foreach (var mesh in flame.GetComponentsInChildren<MeshRenderer>()) {
                mesh.GetPropertyBlock(flameBlock);
                flameBlock.SetFloat("_Turquoise", 1);
                mesh.SetPropertyBlock(flameBlock);
            }
            // Flames start inactive; SetJets turns them on.
            flame.gameObject.SetActive(false);
            var ps = flame.GetComponent<ParticleSystem>();
            var main = ps.main;
            main.startColor = new Color(.2f, 1, .84f, .72f);
            main.startSpeed = 10;
            if (lifting) self.liftJets[up++] = ps; else self.driveJets[back++] = ps;
            // Hides the thruster node's own mesh so only the flame shows.
            foreach (var r in n.GetComponents<Renderer>()) r.enabled = false;
        }
        for (int i = 0; i < 2; i++) {
            string side = i == 0 ? ".L" : ".R";
            self.thighs[i] = all.First(t => t.name == "Muslo" + side);
            self.shins[i] = all.First(t => t.name == "Pierna" + side);
            self.feet[i] = all.First(t => t.name == "Pie" + side);
            self.thighRest[i] = self.thighs[i].localRotation;
            self.shinRest[i] = self.shins[i].localRotation;
            self.footRest[i] = self.feet[i].localRotation;
            var pivot = new GameObject(i == 0 ? "VoladorSocketLeft" : "VoladorSocketRight").transform;
            pivot.SetParent(self.torso, true);
            float sign = i == 0 ? -1 : 1;
            // Exactly one Encaje. node must lie on each side of the owner's local x axis, with the
            // left side at negative x.
            var socket = all.Single(t => t.name.StartsWith("Encaje.") && visual.transform.InverseTransformPoint(t.position).x * sign > 0);
            pivot.position = socket.position;
            pivot.rotation = visual.transform.rotation;
            self.sockets[i] = pivot;
        }
        return self;
    }

    public Transform Socket(int side) => sockets[side];

    /// <summary>
    /// toggle is a request to take off from the ground or to land from the air. A null or disabled
    /// controller, or a non-positive dt, does nothing.
    /// </summary>
    public void Step(CharacterController controller, Vector3 velocity, bool advancing, bool toggle, float dt) {
        if (controller == null || !controller.enabled || dt <= 0) return;
        // A new deployment of the pilot forces a grounded, ready state.
        if (deployment != pilot.DeploymentId) {
            ResetFlight();
            deployment = pilot.DeploymentId;
        }
        if (phase == Phase.Ground & toggle && controller.isGrounded && Time.time >= readyAt) {
            // Clearing toggle consumes the press, so the same frame cannot also trigger the
            // landing check below.
            takeoffHeight = controller.transform.position.y; phase = Phase.Rising; toggle = false;
        }
        if (phase == Phase.Ground) {
            Vector3 before = controller.transform.position;
            MechFallMotion.Move(controller, velocity, dt);
            Walk(controller.transform.position - before, controller.isGrounded, dt);
            return;
        }
        if (toggle && phase != Phase.Landing) phase = Phase.Landing;

        float height = controller.transform.position.y - takeoffHeight;
        // Rising speed is capped so the move stops at Lift exactly. At height 9.9 with dt .02, (10
        // - 9.9) / .02 = 5 is below 8, so it rises .1.
        float ySpeed = phase == Phase.Rising ? Mathf.Min(AscentSpeed, Mathf.Max(0, Lift - height) / dt)
                     : phase == Phase.Landing ? -DescentSpeed : 0;
        var flags = controller.Move((velocity + Vector3.up * ySpeed) * dt);
        height = controller.transform.position.y - takeoffHeight;

        // Hitting a ceiling ends the rise. Below .25 units there is no room to hover, so it lands
        // instead.
        if (phase == Phase.Rising && (height >= Lift - .02f || (flags & CollisionFlags.Above) != 0))
            phase = height > .25f ? Phase.Flying : Phase.Landing;
        if (phase == Phase.Landing && (flags & CollisionFlags.Below) != 0) {
            // Touchdown starts the recharge and clears the fall motion so it does not carry over.
            phase = Phase.Ground; readyAt = Time.time + Recharge;
            controller.GetComponent<MechFallMotion>()?.ResetMotion();
        }

        SetJets(liftJets, phase == Phase.Rising || phase == Phase.Flying || phase == Phase.Landing);
        // Ningún impulso lateral durante el despegue puro ni durante el vertical
        // de aterrizaje.
        SetJets(driveJets, phase == Phase.Flying);

        // Resets the legs before folding, because FoldLegs rotates them from their current pose.
        Pose(1);
        // Fold grows with height: at .8 units SmoothStep gives .5, and from 1.6 it is full.
        // Landing reuses this ramp as it descends.
        if (phase != Phase.Ground) FoldLegs(phase == Phase.Flying ? 1 : Mathf.SmoothStep(0, 1, height / 1.6f));
    }

    /// <summary>Pliega las piernas hacia el cuerpo con IK de dos huesos; los pies conservan su orientación.</summary>
    void FoldLegs(float amount) {
        // Two-bone IK per leg: pick a target near the body, solve the knee with the law of
        // cosines, then rotate the hip and the knee.
        for (int side = 0; side < thighs.Length; side++) {
            var hip = thighs[side];
            var knee = shins[side];
            var foot = feet[side];
            Vector3 upper = knee.position - hip.position;
            Vector3 lower = foot.position - knee.position;
            Vector3 leg = foot.position - hip.position;
            Vector3 axis = transform.position + Vector3.Project(foot.position - transform.position, transform.up);
            // The hold point sits on the body's up axis at foot level, 24% of the foot's sideways
            // offset out, .18 back and 57% of leg length up.
            Vector3 hold = axis + Vector3.Project(foot.position - axis, transform.right) * .24f - transform.forward * .18f + transform.up * (leg.magnitude * .57f);
            Vector3 target = Vector3.Lerp(foot.position, hold, amount) - hip.position;
            // Clamps the reach to lengths a triangle with these two bones can form, so the square
            // root below stays real.
            float reach = Mathf.Clamp(target.magnitude, Mathf.Abs(upper.magnitude - lower.magnitude) + .001f, upper.magnitude + lower.magnitude - .001f);
            Vector3 toFoot = target.normalized;
            Vector3 bend = Vector3.ProjectOnPlane(upper, leg.normalized).normalized;
            bend = Vector3.ProjectOnPlane(bend, toFoot).normalized;
            // If the current bend direction is degenerate, falls back to the body's forward.
            if (bend.sqrMagnitude < .01f) bend = Vector3.ProjectOnPlane(transform.forward, toFoot).normalized;
            // This is the distance along the hip-to-target line to the knee's foot point. With
            // upper 1, lower 1 and reach 1.2, along = 1.44 / 2.4 = .6 and the knee offset is √(1 -
            // .36) = .8.
            float along = (upper.sqrMagnitude - lower.sqrMagnitude + reach * reach) / (2 * reach);
            Vector3 kneeTarget = toFoot * along + bend * Mathf.Sqrt(Mathf.Max(0, upper.sqrMagnitude - along * along));
            var footRotation = foot.rotation;
            hip.rotation = Quaternion.FromToRotation(upper, kneeTarget) * hip.rotation;
            // Turns the shin so the foot lands on the clamped target point.
            knee.rotation = Quaternion.FromToRotation(foot.position - knee.position, hip.position + toFoot * reach - knee.position) * knee.rotation;
            foot.rotation = footRotation;
        }
    }

    static void SetJets(ParticleSystem[] jets, bool active) {
        foreach (var j in jets) {
            // Acts only on a state change, so Play is not restarted every frame. Stopping also
            // clears live particles.
            if (j != null && j.gameObject.activeSelf != active) {
                if (active) { j.gameObject.SetActive(true); j.Play(); }
                else { j.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); j.gameObject.SetActive(false); }
            }
        }
    }

    void Walk(Vector3 displacement, bool grounded, float dt) {
        Pose(1);
        displacement.y = 0;
        float distance = displacement.magnitude;
        bool walking = grounded && distance > .001f;
        // The gait blends in or out at 7 per second, about .14 s from zero to full.
        strideWeight = Mathf.MoveTowards(strideWeight, walking ? 1 : 0, dt * 7);
        // Each unit of horizontal travel advances the gait 4.5 radians.
        if (walking) stride = Mathf.Repeat(stride + distance * 4.5f, Mathf.PI * 2);
        for (int i = 0; i < thighs.Length; i++) {
            // The two legs are half a cycle apart.
            float phase = stride + i * Mathf.PI;
            float swing = Mathf.Sin(phase) * strideWeight;
            // The knee bends only during the half of the cycle where the cosine is positive.
            float land = Mathf.Max(0, Mathf.Cos(phase)) * strideWeight;
            Transform leg = thighs[i], shin = shins[i], foot = feet[i];
            var footRotation = foot.rotation;
            Vector3 upper = shin.position - leg.position;
            Vector3 lower = foot.position - shin.position;
            Vector3 bend = Vector3.Cross(upper, lower).normalized;
            if (bend.sqrMagnitude < 0.01f) bend = transform.right;
            leg.localRotation *= Quaternion.AngleAxis(swing * 11, leg.InverseTransformDirection(transform.right));
            shin.localRotation *= Quaternion.AngleAxis(
                land * 18,
                shin.InverseTransformDirection(bend));
            foot.rotation = footRotation;
        }
    }

    void Pose(float frame) {
        for (int i = 0; i < thighs.Length; i++) {
            thighs[i].localRotation = thighRest[i];
            shins[i].localRotation = shinRest[i];
            feet[i].localRotation = footRest[i];
        }
        // frame is 1-based, so frame 1 samples time 0. The time is clamped to the clip length.
        poseSampler.Sample(Mathf.Min(poses.length, (frame - 1) / poses.frameRate));
        // Puts the root back at its rest position so sampled root motion cannot shift the body.
        root.localPosition = rest;
    }

    public bool WalkingVisual => strideWeight > 0.1f;
    public void ApplyRemoteFlightPose(bool airborne, bool grounded) {
        // The first call seeds the previous position so the first displacement is zero.
        if (!remotePresentation) previousRemotePosition = transform.position;
        remotePresentation = true;
        remoteAirborne = airborne;
        remoteGrounded = grounded;
    }

    void LateUpdate() {
        if (remotePresentation) {
            Vector3 displacement = transform.position - previousRemotePosition;
            previousRemotePosition = transform.position;
            if (remoteAirborne) {
                Pose(1);
                FoldLegs(1);
                strideWeight = 0;
            } else Walk(displacement.sqrMagnitude < 4 ? displacement : Vector3.zero, remoteGrounded, Time.deltaTime);
        }
        SyncAim();
    }



    public void SyncAim() {
        if (sight == null || torso == null) return;
        // Solamente añade el giro horizontal de la mira al Torso.
        Vector3 aim = Vector3.ProjectOnPlane(sight.forward, Vector3.up);
        if (aim.sqrMagnitude < .001f) return;
        // The neutral forward is stored in the parent's space, so it follows the parent's
        // rotation.
        Vector3 neutral = Vector3.ProjectOnPlane(torso.parent.TransformDirection(neutralForward), Vector3.up);
        torso.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(neutral, aim, Vector3.up), Vector3.up) * (torso.parent.rotation * neutralTorso);
    }

    void OnEnable() {
        // AddComponent in Create triggers OnEnable before the model exists, so the reset is
        // skipped then.
        if (model == null) return;
        ResetFlight();
    }

    void ResetFlight() {
        phase = Phase.Ground; readyAt = 0; stride = 0; strideWeight = 0;
        SetJets(liftJets, false); SetJets(driveJets, false);
        Pose(1);
        neutralTorso = torso.localRotation;
        // Records the torso pose that SyncAim yaws from.
        neutralForward = torso.parent.InverseTransformDirection(transform.forward);
    }

    /// <summary>
    /// Remote animation stays off until ApplyRemoteFlightPose is called again.
    /// </summary>
    void OnDisable() { remotePresentation = false; if (model != null) ResetFlight(); }
}
