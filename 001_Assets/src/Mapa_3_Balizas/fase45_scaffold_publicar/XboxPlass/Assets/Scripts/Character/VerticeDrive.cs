/*
 * Runs a mech's flight cycle and its flight shield off one charge value. Each Move call either
 * hands ground motion to MechFallMotion or, after a toggle, steps through Rising, Flying and
 * Landing while draining charge in the air. AbsorbDamage spends that same charge, so hits shorten
 * the flight. LateUpdate turns the weapon-socket pivot with the aim and shows the field sphere
 * while the shield is active. ApplyRemoteFlightState overrides the reported state until the next
 * Move.
 */
using UnityEngine;

/// <summary>Propulsión de VÉRTICE (va en la raíz de Vertice/Body). ESPACIO despega y vuelve a aterrizar; en vuelo
/// un campo absorbe el daño y gasta la misma carga que sostiene el vuelo. Sin carga el mech baja solo; en tierra
/// la carga se recupera en 10 s. Los anclajes de arma giran con la mira.</summary>
public sealed class VerticeDrive : MonoBehaviour
{
    public const float Lift = 6f, AscentSpeed = 6f, DescentSpeed = 5f, FlightSeconds = 10f, Recharge = 10f, ShieldFraction = .3f;
    enum Phase { Ground, Rising, Flying, Landing }
    public Transform aim;
    Phase phase;
    float charge = 1f, takeoffHeight, rechargeUntil;
    /// <summary>
    /// Starts at -1; each Move with a pilot compares the pilot's deployment id and resets the drive
    /// when it differs.
    /// </summary>
    int deployment = -1;
    /// <summary>
    /// Non-null only while presenting a drive simulated elsewhere; it then decides FlightCommanded
    /// and ShieldActive.
    /// </summary>
    bool? remoteFlying;
    bool remoteShield;
    Transform pivot, field;
    readonly Transform[] sockets = new Transform[2];

    public bool FlightCommanded => remoteFlying ?? (phase == Phase.Rising || phase == Phase.Flying);
    public bool Landing => remoteFlying == null && phase == Phase.Landing;
    public float RechargeRemaining => phase == Phase.Ground ? Mathf.Max(0f, rechargeUntil - Time.time) : 0f;
    public bool ShieldActive => remoteFlying != null ? remoteShield : FlightCommanded && charge > 0f;
    /// <summary>
    /// In the air this is the remaining charge; on the ground during recharge it is the elapsed
    /// share, e.g. 4 s left gives 1 - 4/10 = 0.6.
    /// </summary>
    public float ShieldCharge => FlightCommanded || Landing ? charge : RechargeRemaining > 0f ? 1f - RechargeRemaining / Recharge : 1f;

    /// <summary>Anclaje de arma de un piloto con Vértice, aunque el cuerpo esté oculto.</summary>
    public static Transform Socket(Transform owner, int side)
    {
        var drive = owner != null ? owner.GetComponentInChildren<VerticeDrive>(true) : null;
        return drive != null ? drive.SocketFor(side) : null;
    }

    Transform SocketFor(int side)
    {
        if (sockets[side] != null) return sockets[side];
        string name = side == 0 ? "VerticeSocketLeft" : "VerticeSocketRight";
        foreach (var child in GetComponentsInChildren<Transform>(true))
            if (child.name == name) return sockets[side] = child;
        if (pivot == null)
        {
            pivot = new GameObject("Vértice · giro de mira").transform;
            pivot.SetParent(transform, false);
        }
        var socket = new GameObject(name).transform;
        socket.SetParent(pivot, false);
        socket.localPosition = new Vector3(side == 0 ? -1.3f : 1.3f, 2.55f, .35f);
        socket.gameObject.layer = gameObject.layer;
        return sockets[side] = socket;
    }

    public void Move(CharacterController controller, Vector3 velocity, bool toggle, float deltaTime)
    {
        if (controller == null || !controller.enabled || deltaTime <= 0f) return;
        var pilot = controller.GetComponent<PracticeTarget>();
        if (pilot != null && deployment != pilot.DeploymentId) { ResetDrive(); deployment = pilot.DeploymentId; }
        remoteFlying = null;
        if (toggle)
        {
            // Up to 0.25 s of air time still counts as standing, so a takeoff pressed just after
            // leaving a ledge is accepted.
            bool supported = controller.isGrounded || (controller.GetComponent<MechFallMotion>()?.AirSeconds ?? 0f) < .25f;
            // A toggle while Landing, or on the ground before the recharge ends, does nothing.
            if (phase == Phase.Ground && supported && Time.time >= rechargeUntil)
            {
                phase = Phase.Rising; takeoffHeight = controller.transform.position.y; charge = 1f;
            }
            else if (phase == Phase.Rising || phase == Phase.Flying) phase = Phase.Landing;
        }
        if (phase == Phase.Ground)
        {
            MechFallMotion.Move(controller, velocity, deltaTime);
            return;
        }
        if (phase != Phase.Landing)
        {
            // For example, 0.5 s of flight from full charge leaves 0.95.
            charge = Mathf.Max(0f, charge - deltaTime / FlightSeconds);
            if (charge <= 0f) phase = Phase.Landing;
        }
        float height = controller.transform.position.y - takeoffHeight;
        // Rising speed is capped by what remains to Lift: 0.03 m left at deltaTime 0.02 gives 1.5
        // m/s, so the mech stops at the height instead of overshooting it.
        float rise = phase == Phase.Rising ? Mathf.Min(AscentSpeed, Mathf.Max(0f, Lift - height) / deltaTime)
            : phase == Phase.Landing ? -DescentSpeed : 0f;
        var flags = controller.Move((new Vector3(velocity.x, 0f, velocity.z) + Vector3.up * rise) * deltaTime);
        height = controller.transform.position.y - takeoffHeight;
        // Hitting a ceiling also ends the climb, so a low roof does not keep the mech in Rising.
        if (phase == Phase.Rising && (height >= Lift - .02f || (flags & CollisionFlags.Above) != 0)) phase = Phase.Flying;
        if (phase == Phase.Landing && ((flags & CollisionFlags.Below) != 0 || controller.isGrounded))
        {
            // Touching down starts the 10 s recharge and clears the fall state, so ground motion
            // resumes from rest.
            phase = Phase.Ground; rechargeUntil = Time.time + Recharge;
            controller.GetComponent<MechFallMotion>()?.ResetMotion();
        }
    }

    /// <summary>Daño que atraviesa el campo; el campo gasta carga en proporción al HP del mech.</summary>
    public int AbsorbDamage(int amount, Vector3 source)
    {
        if (!isActiveAndEnabled || remoteFlying != null || !ShieldActive || amount <= 0) return amount;
        var pilot = GetComponentInParent<PracticeTarget>();
        // MaxHP 12000 gives capacity 3600. At charge 0.5 up to 1800 is absorbed, so 2000 damage
        // lets 200 through, empties the charge and forces Landing.
        float capacity = Mathf.Max(1f, (pilot != null ? pilot.MaxHP : 12000) * ShieldFraction);
        int absorbed = Mathf.Min(amount, Mathf.CeilToInt(charge * capacity));
        charge = Mathf.Max(0f, charge - absorbed / capacity);
        if (charge <= 0f) phase = Phase.Landing;
        return amount - absorbed;
    }

    /// <summary>Presentación de un Vértice simulado en otra máquina.</summary>
    public void ApplyRemoteFlightState(bool flying, bool shield)
    {
        // Move sets remoteFlying back to null at its start, so these flags hold only while Move is
        // not being called on this drive.
        remoteFlying = flying;
        remoteShield = shield;
    }

    void ResetDrive()
    {
        phase = Phase.Ground; charge = 1f; rechargeUntil = 0f; remoteFlying = null;
    }

    void OnEnable() => ResetDrive();

    void LateUpdate()
    {
        SocketFor(0); SocketFor(1);
        if (pivot != null && aim != null)
        {
            var forward = Vector3.ProjectOnPlane(aim.forward, Vector3.up);
            if (forward.sqrMagnitude > .0001f) pivot.rotation = Quaternion.LookRotation(forward, Vector3.up);
        }
        if (field == null)
        {
            var bubble = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bubble.name = "Vértice · campo de vuelo";
            // The sphere loses its collider and goes to layer 2, so it neither blocks movement nor
            // catches raycasts.
            Destroy(bubble.GetComponent<Collider>());
            bubble.layer = 2;
            field = bubble.transform;
            field.SetParent(transform, false);
            field.localPosition = Vector3.up * 1.7f;
            field.localScale = new Vector3(3.4f, 3.6f, 3.4f);
            var glow = new Material(Shader.Find("Legacy Shaders/Particles/Additive"));
            glow.SetColor("_TintColor", new Color(.34f, 1f, .9f, .18f));
            bubble.GetComponent<Renderer>().sharedMaterial = glow;
        }
        bool shown = ShieldActive;
        if (field.gameObject.activeSelf != shown) field.gameObject.SetActive(shown);
    }
}
