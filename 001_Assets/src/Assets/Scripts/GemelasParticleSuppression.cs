/*
 * Clamps aim to the body's front sector: Heading limits yaw to ±90° using the shortest signed
 * difference, and Direction also limits pitch to 45° up and maximumDownPitch down.
 */
using UnityEngine;

public static class FrontAimSector
{
    public static float Heading(float body, float requested)
    {
        return body + Mathf.Clamp(Mathf.DeltaAngle(body, requested), -90f, 90f);
    }

    public static Vector3 Direction(Quaternion body, Vector3 requested, float maximumDownPitch = 45f)
    {
        Vector3 local = Quaternion.Inverse(body) * requested.normalized;
        float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -90f, 90f);
        float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -45f, maximumDownPitch);
        return body * Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
    }
}
