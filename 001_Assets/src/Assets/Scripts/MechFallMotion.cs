using UnityEngine;

/// <summary>Caída de los mechs que caminan: la velocidad vertical crece con la gravedad entre cuadros, se anula al
/// tocar suelo y también tras un salto de posición (despliegue, teletransporte), para no heredar una caída vieja.
/// Al aterrizar de una caída larga la cámara se hunde un instante (LandingOffset).</summary>
public sealed class MechFallMotion : MonoBehaviour
{
    public const float Gravity = 9.81f, TerminalSpeed = 18f;
    Vector3 settled;
    bool tracked, grounded = true;
    float landedAt = -100f, impact;
    public float VerticalSpeed { get; private set; }
    public float AirSeconds { get; private set; }
    public float LandingOffset
    {
        get
        {
            // The dip lasts .45 s and peaks at half time: .225 s after landing the offset equals
            // impact. Because landedAt starts at -100, the offset is 0 until the first hard
            // landing.
            float t = (Time.time - landedAt) / .45f;
            return t < 0f || t > 1f ? 0f : impact * Mathf.Sin(t * Mathf.PI);
        }
    }

    public static void Move(CharacterController controller, Vector3 velocity, float deltaTime)
    {
        // When disabled or given no time, it does nothing and does not add the component.
        if (controller == null || !controller.enabled || deltaTime <= 0f) return;
        var motion = controller.GetComponent<MechFallMotion>();
        if (motion == null) motion = controller.gameObject.AddComponent<MechFallMotion>();
        motion.Step(controller, velocity, deltaTime);
    }

    public void ResetMotion()
    {
        VerticalSpeed = AirSeconds = impact = 0f;
        grounded = true; tracked = false;
    }

    void Step(CharacterController controller, Vector3 velocity, float deltaTime)
    {
        // Otro código movió el mech desde el último paso: no conserva la caída anterior.
        if (tracked && (controller.transform.position - settled).sqrMagnitude > .25f) ResetMotion();
        // Speed is capped at 18 m/s downward. Starting from rest, one 1/60 s step gives a fall of
        // -0.1635 m/s.
        float fall = Mathf.Max(-TerminalSpeed, VerticalSpeed - Gravity * deltaTime);
        var flags = controller.Move(new Vector3(velocity.x, 0f, velocity.z) * deltaTime + Vector3.up * (fall * deltaTime));
        if (((flags & CollisionFlags.Below) != 0 || controller.isGrounded) && fall <= 0f)
        {
            // Only falls faster than 3 m/s count as a landing. Example: at terminal speed, (18 -
            // 3) * .035 = .525, which is clamped to .35.
            if (!grounded && -fall > 3f) { landedAt = Time.time; impact = Mathf.Clamp((-fall - 3f) * .035f, 0f, .35f); }
            grounded = true; VerticalSpeed = 0f; AirSeconds = 0f;
        }
        else
        {
            grounded = false; AirSeconds += deltaTime;
            VerticalSpeed = (flags & CollisionFlags.Above) != 0 && fall > 0f ? 0f : fall;
        }
        settled = controller.transform.position; tracked = true;
    }
}
