using UnityEngine;

/// <summary>Condena del espectro de VIGÍA sobre un enemigo: durante 8 s recibe más daño de armas y muestra la
/// insignia sobre la cabeza; los primeros 5 s camina al 20 % y gira torso y dispara al 30 %. Una condena activa no
/// se acumula ni se refresca, y termina si el mech cambia de despliegue.</summary>
public sealed class SpecterCurse : MonoBehaviour
{
    public const float Duration = 8f, SlowSeconds = 5f, LegFactor = .2f, TorsoFactor = .3f;
    PracticeTarget target;
    int deployment;
    float until, slowUntil, bonus;
    Transform badge;
    Material badgeMaterial;

    /// <summary>
    /// The curse ends on death, on redeploy, or when time runs out.
    /// </summary>
    public bool Active => target != null && target.IsAlive && target.DeploymentId == deployment && Time.time < until;
    public float DamageMultiplier => Active ? 1f + bonus : 1f;
    bool Slowed => Active && Time.time < slowUntil;

    public static bool Apply(PracticeTarget target, int stars)
    {
        if (target == null || !target.IsTargetable) return false;
        var curse = target.GetComponent<SpecterCurse>();
        if (curse == null) curse = target.gameObject.AddComponent<SpecterCurse>();
        // An active curse is neither stacked nor refreshed, and Apply returns false.
        if (curse.Active) return false;
        curse.target = target;
        curse.deployment = target.DeploymentId;
        curse.until = Time.time + Duration;
        curse.slowUntil = Time.time + SlowSeconds;
        curse.bonus = VigiaSpecter.Bonus(stars);
        curse.ShowBadge();
        return true;
    }

    static SpecterCurse Slowing(PracticeTarget target)
    {
        var curse = target != null ? target.GetComponent<SpecterCurse>() : null;
        return curse != null && curse.Slowed ? curse : null;
    }
    public static float Legs(PracticeTarget target) => Slowing(target) != null ? LegFactor : 1f;
    public static float Torso(PracticeTarget target) => Slowing(target) != null ? TorsoFactor : 1f;
    /// <summary>Intervalo de disparo de un mech condenado: sus armas se ralentizan como su torso.</summary>
    public static float Delay(PracticeTarget shooter, float seconds) => seconds / Torso(shooter);

    public void Clear()
    {
        // Zeroing the timers is enough to make Active false. Target and deployment stay as they
        // are.
        until = slowUntil = 0f;
        if (badge != null) badge.gameObject.SetActive(false);
    }

    void ShowBadge()
    {
        if (badge == null)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Insignia de condena";
            // The badge must not collide, and layer 2 also keeps it out of raycasts.
            Destroy(quad.GetComponent<Collider>());
            quad.layer = 2;
            badge = quad.transform;
            badge.SetParent(transform, false);
            badge.localScale = Vector3.one * 1.1f;
            badgeMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { mainTexture = AbilityGlyph.SpecterFace };
            badgeMaterial.SetColor("_TintColor", VigiaSpecter.Violet);
            var surface = quad.GetComponent<Renderer>();
            surface.sharedMaterial = badgeMaterial;
            surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        badge.gameObject.SetActive(true);
        Place();
    }

    void LateUpdate()
    {
        if (badge == null) return;
        bool shown = Active;
        if (badge.gameObject.activeSelf != shown) badge.gameObject.SetActive(shown);
        if (shown) Place();
    }

    /// <summary>Sobre la cabeza, medido cada cuadro con la forma actual del mech.</summary>
    void Place()
    {
        // The height is at least 3 m above the pivot. Example: a collider top 4.2 m up puts the
        // badge at 5.5 m.
        float top = 3f;
        foreach (var body in GetComponents<Collider>())
            if (body.enabled) top = Mathf.Max(top, body.bounds.max.y - transform.position.y);
        badge.position = transform.position + Vector3.up * (top + 1.3f);
        var view = Camera.main;
        // Facing away from the camera leaves the quad's front (-Z) side toward the viewer.
        if (view != null) badge.rotation = Quaternion.LookRotation(badge.position - view.transform.position);
    }

    /// <summary>
    /// Each curse owns its own material, so it is destroyed with the component.
    /// </summary>
    void OnDestroy() { if (badgeMaterial != null) Destroy(badgeMaterial); }
}
