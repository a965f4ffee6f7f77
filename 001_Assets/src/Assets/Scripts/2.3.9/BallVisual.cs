/*
 * Positions and animates the Ball body. Initialize stores the aim target and the parent ability,
 * then adds rear armour and propulsion visuals. LateUpdate turns the body to the aim's horizontal
 * facing, bobs it, and shows a dash flame. Execution order 100 runs this LateUpdate after
 * default-order scripts, so it sees the aim and dash state they set for the frame.
 */
using UnityEngine;

/// <summary>
/// Ball body visual: mount positions (0 = left, 1 = right), hover bob, aim
/// facing and dash flame.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class BallVisual : MonoBehaviour
{
    public const float SizeMultiplier = .64f;
    public const float HoverLift = .3f;
    public const float Clearance = .71599996f;
    public const float Height = 1.5999999f;
    public const float Radius = .7808f;

    Transform aim;
    OctopusAbility ability;
    Transform flame;
    Renderer[] flameRenderers;
    ParticleSystem flameParticles;

    /// <summary>
    /// Uses RockApprovedVisual's sockets whenever the RockApprovedBody resource exists; otherwise
    /// it scales a fixed mount and lifts it. For example, side 1 gives (1.415, 1.635, 0) × 0.64 +
    /// 0.3 up = (0.9056, 1.3464, 0).
    /// </summary>
    public static Vector3 Socket(int side) =>
        Resources.Load<GameObject>("RockApprovedBody") != null
            ? RockApprovedVisual.Socket(side)
            : new Vector3(side == 0 ? -1.415f : 1.415f, 1.635f, 0f) * SizeMultiplier + Vector3.up * HoverLift;

    /// <summary>
    /// Weapon seats sit 2.25 below the socket; the fallback also pushes them 0.435 × SizeMultiplier
    /// outward.
    /// </summary>
    public static Vector3 WeaponSeat(int side) =>
        Resources.Load<GameObject>("RockApprovedBody") != null
            ? RockApprovedVisual.Socket(side) - Vector3.up * 2.25f
            : Socket(side) + Vector3.right * (side == 0 ? -.435f : .435f) * SizeMultiplier - Vector3.up * 2.25f;

    public void Initialize(Transform target)
    {
        aim = target;
        ability = GetComponentInParent<OctopusAbility>();
        BallRearArmor.Apply(transform);
        gameObject.AddComponent<BallPropulsionVisual>().Initialize(ability);
    }

    public Transform SocketTransform(int side) =>
        transform.Find(side == 0 ? "BallSocketLeft" : "BallSocketRight");

    public void NeutralizeForPortrait()
    {
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        SetFlame(false);
    }

    void LateUpdate()
    {
        if (aim == null) return;
        // Flattening keeps the body to yaw only; a near-vertical aim leaves the previous rotation
        // in place.
        var forward = Vector3.ProjectOnPlane(aim.forward, Vector3.up);
        if (forward.sqrMagnitude > .0001f)
            transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        // The bob amplitude is 0.035 × 0.64 = 0.0224.
        transform.localPosition = Vector3.up * (.035f * SizeMultiplier * Mathf.Sin(Time.time * 2.4f));
        var dashing = ability != null && ability.enabled && ability.Dashing;
        // The flame is created on the first dash and reused afterwards.
        if (dashing && flame == null)
        {
            flame = BallDashFlame.Create(transform);
            flameRenderers = flame.GetComponentsInChildren<Renderer>();
            flameParticles = flame.GetComponent<ParticleSystem>();
        }
        SetFlame(dashing);
        if (dashing)
        {
            var direction = ability.DashDirection;
            // Placed at the fallback mount height, offset against the dash direction so it trails
            // behind the body.
            flame.position = transform.position + (Vector3.up * 1.635f - direction * 1.415f) * SizeMultiplier + Vector3.up * HoverLift;
            flame.rotation = Quaternion.LookRotation(-direction, Vector3.up);
            flame.localScale = new Vector3(1f, 1f, 1f + .035f * Mathf.Sin(Time.time * 65));
        }
    }

    void SetFlame(bool visible) => BallDashFlame.Show(flameRenderers, flameParticles, visible);
    /// <summary>
    /// Hides the flame whenever the body is disabled.
    /// </summary>
    void OnDisable() => SetFlame(false);
}
