/*
 * Ready gates Activate, which builds a translucent cube on layer 10 with a BarrierShield, 3 m
 * ahead toward the aim point, and sets the end and cooldown times. Update slides it along the
 * ground toward stop until Duration ends or the owner dies. If the shield is destroyed first, the
 * cooldown restarts from that moment. Dismiss destroys the wall and its material, and EMP, reset
 * and disabling all call it. GuardianForceFieldVisual repaints the material every frame with a
 * team tint and a hit flash.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Habilidad del GUARDIÁN: lanza hacia el punto de mira un campo de fuerza que avanza hasta 40 m,
/// frena proyectiles enemigos 8 s y deja pasar a los mechs. Recarga 12 s al terminar.</summary>
public sealed class GuardianBarrier : MonoBehaviour
{
    public const float Duration = 8f, Recharge = 12f, Travel = 40f, Speed = 16f, Width = 7f, Height = 5f;
    PracticeTarget owner;
    BarrierShield shield;
    Material field;
    Vector3 heading, stop;
    float activeUntil, readyAt;
    /// <summary>
    /// Reads zero once the shield is gone, even when activeUntil is still ahead.
    /// </summary>
    public float ActiveRemaining => shield != null ? Mathf.Max(0f, activeUntil - Time.time) : 0f;
    public float CooldownRemaining => Mathf.Max(0f, readyAt - Time.time);
    public bool Ready => enabled && Owner != null && Owner.IsAlive && !Owner.IsStunned && ActiveRemaining <= 0f && Time.time >= readyAt;
    /// <summary>
    /// Fetches the component lazily and caches it.
    /// </summary>
    PracticeTarget Owner => owner != null ? owner : owner = GetComponent<PracticeTarget>();

    public void Activate(Vector3 target)
    {
        if (!Ready) return;
        Vector3 origin = transform.position;
        // Flattened so the wall travels level whatever the height of the aim point.
        heading = target - origin; heading.y = 0f;
        // An aim point almost under the mech falls back to its facing.
        if (heading.sqrMagnitude < .01f) heading = transform.forward;
        // Reach stops 3 m short of the target, kept between 4 and Travel: 20 m away gives 17, 2 m
        // gives 4, and 60 m gives 40.
        float reach = Mathf.Clamp(heading.magnitude - 3f, 4f, Travel);
        heading.Normalize();
        stop = origin + heading * reach;
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = "Guardián · campo de fuerza";
        wall.layer = 10;
        // Raised by half the height so the cube's base sits at the owner's level.
        wall.transform.SetPositionAndRotation(origin + heading * 3f + Vector3.up * Height * .5f, Quaternion.LookRotation(heading));
        wall.transform.localScale = new Vector3(Width, Height, .3f);
        // A new material is made for each activation and destroyed in Dismiss.
        field = new Material(Shader.Find("Standard"));
        // These Standard-shader settings switch the material to alpha-blended transparency.
        field.SetFloat("_Mode", 3); field.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        field.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha); field.SetInt("_ZWrite", 0);
        field.EnableKeyword("_ALPHABLEND_ON"); field.EnableKeyword("_EMISSION"); field.renderQueue = 3000;
        wall.GetComponent<Renderer>().sharedMaterial = field;
        wall.AddComponent<GuardianForceFieldVisual>().Initialize(Owner.Team);
        shield = wall.AddComponent<BarrierShield>();
        shield.Configure(Owner.Team);
        CombatAudio.BeginBarrier(wall.transform);
        activeUntil = Time.time + Duration;
        // Cooldown counts from the planned end, so a full cycle lasts 20 s.
        readyAt = activeUntil + Recharge;
    }

    public void ApplyEMP()
    {
        Dismiss();
        // After an EMP the cooldown runs from now, replacing the one set at activation.
        readyAt = Time.time + Recharge;
    }

    public void ResetDeployment()
    {
        Dismiss();
        // Clearing both times makes the barrier ready at once.
        activeUntil = readyAt = 0f;
    }

    void Update()
    {
        if (shield == null)
        {
            // Destruida por daño: la recarga empieza ahora.
            if (activeUntil > Time.time) { activeUntil = Time.time; readyAt = Time.time + Recharge; }
            return;
        }
        if (Time.time >= activeUntil || !Owner.IsAlive) { Dismiss(); return; }
        // Movement uses the wall's ground point so it matches stop; MoveTowards never overshoots.
        Vector3 ground = Vector3.MoveTowards(shield.transform.position - Vector3.up * Height * .5f, stop, Speed * Time.deltaTime);
        shield.transform.position = ground + Vector3.up * Height * .5f;
    }

    void Dismiss()
    {
        if (shield != null) Destroy(shield.gameObject);
        shield = null;
        if (field != null) Destroy(field);
        field = null;
    }

    void OnDisable() => Dismiss();
}

/// <summary>Aspecto del campo de fuerza del Guardián: azul para el equipo de quien mira, rojo para el rival,
/// con un destello breve en cada impacto.</summary>
public sealed class GuardianForceFieldVisual : MonoBehaviour
{
    int team;
    float pulsedAt = -10f;
    Renderer surface;

    public static Color TeamColor(int team, int observerTeam) =>
        team == observerTeam ? new Color(.1f, .7f, 1f, .22f) : new Color(1f, .16f, .1f, .22f);

    public void Initialize(int owner) { team = owner; surface = GetComponent<Renderer>(); Paint(); }
    public void Pulse() { pulsedAt = Time.time; }
    void LateUpdate() => Paint();

    void Paint()
    {
        if (surface == null || surface.sharedMaterial == null) return;
        // Observer team falls back to 0 when no arena or player is found.
        var player = FindAnyObjectByType<ArenaPrototype>()?.PlayerHealth;
        Color tint = TeamColor(team, player != null ? player.Team : 0);
        // flash is 1 at a hit and fades to 0 over 0.25 s; 0.1 s after a hit it is 0.6.
        float flash = Mathf.Clamp01(1f - (Time.time - pulsedAt) / .25f);
        // Alpha moves from 0.22 toward 0.6 with the flash, then shimmers between 85% and 100%.
        // Example: flash 0.6 gives 0.448 before the shimmer.
        tint.a = Mathf.Lerp(tint.a, .6f, flash) * (.85f + .15f * Mathf.Sin(Time.time * 6f));
        surface.sharedMaterial.color = tint;
        // Emission strength runs from 0.6 when idle to 2.0 at the moment of a hit.
        surface.sharedMaterial.SetColor("_EmissionColor", new Color(tint.r, tint.g, tint.b) * (.6f + 1.4f * flash));
    }
}
