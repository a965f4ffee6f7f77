using UnityEngine;

/// <summary>Cuerpo aprobado de ROCK: gira hacia la mira, flota con un leve vaivén y enciende la llamarada
/// de embestida. Los anclajes de arma se miden desde los pies del piloto, de frente a la mira.</summary>
[DefaultExecutionOrder(100)]
public sealed class RockApprovedVisual : MonoBehaviour
{
    public const float BodyScale = .64f, BodyLift = .5f;
    public const float RocketScale = .8f;
    static readonly Vector3 RightSocket = new Vector3(1.05f, 2.2f, .05f);

    /// <summary>Anclaje del arma respecto a los pies del piloto, en el marco de la mira.</summary>
    public static Vector3 Socket(int side) => new Vector3(side == 0 ? -RightSocket.x : RightSocket.x, RightSocket.y, RightSocket.z);
    /// <summary>El mismo anclaje dentro del contenedor escalado del cuerpo.</summary>
    public static Vector3 LocalSocket(int side) => (Socket(side) - Vector3.up * BodyLift) / BodyScale;

    Transform aim;
    OctopusAbility ability;
    Vector3 rest;
    Transform flame;
    Renderer[] flameRenderers;
    ParticleSystem flameParticles;

    public void Initialize(Transform target)
    {
        aim = target;
        ability = GetComponentInParent<OctopusAbility>();
        rest = transform.localPosition;
    }

    void LateUpdate()
    {
        if (aim == null) return;
        var forward = Vector3.ProjectOnPlane(aim.forward, Vector3.up);
        if (forward.sqrMagnitude > .0001f) transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        transform.localPosition = rest + Vector3.up * (.035f * BodyScale * Mathf.Sin(Time.time * 2.4f));
        bool dashing = ability != null && ability.enabled && ability.Dashing;
        if (dashing && flame == null)
        {
            flame = BallDashFlame.Create(transform);
            flameRenderers = flame.GetComponentsInChildren<Renderer>();
            flameParticles = flame.GetComponent<ParticleSystem>();
        }
        SetFlame(dashing);
        if (!dashing) return;
        var direction = ability.DashDirection;
        flame.position = transform.parent.position + Vector3.up * (BodyLift + 1.1f) - direction * .95f;
        flame.rotation = Quaternion.LookRotation(-direction, Vector3.up);
    }

    void SetFlame(bool visible) => BallDashFlame.Show(flameRenderers, flameParticles, visible);
    void OnDisable() => SetFlame(false);
}
