using UnityEngine;

/// <summary>Límite inferior de la mira: nunca excede el límite dado y, si la línea de vista desde la cámara
/// caería sobre el suelo detrás o debajo de los pies del mech, la levanta hasta el suelo que queda justo delante.
/// Desde un puente o una loma la vista sí puede bajar hacia el terreno inferior.</summary>
public static class GroundAimLimit
{
    public const float MinimumReach = 2.5f;
    public static float ClampPitch(Vector3 camera, Vector3 feet, float yaw, float pitch, float maximumDown)
    {
        pitch = Mathf.Min(pitch, maximumDown);
        if (pitch <= 0f) return pitch;
        Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        if (!Physics.Raycast(camera, Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward, out RaycastHit ground, 200f, 1,
                QueryTriggerInteraction.Ignore) || Vector3.Dot(ground.point - feet, forward) >= MinimumReach) return pitch;
        Vector3 ahead = feet + forward * MinimumReach - camera;
        float drop = -ahead.y, reach = new Vector2(ahead.x, ahead.z).magnitude;
        return drop <= 0f || reach < .01f ? pitch : Mathf.Min(pitch, Mathf.Atan2(drop, reach) * Mathf.Rad2Deg);
    }
}
