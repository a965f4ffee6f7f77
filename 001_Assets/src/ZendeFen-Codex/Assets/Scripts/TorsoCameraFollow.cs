using UnityEngine;

/// <summary>La cámara sigue el giro del torso con suavidad, sin quedar nunca más de <c>maximumLag</c> grados detrás.</summary>
public static class TorsoCameraFollow
{
    public const float Rate = 9f;
    public static float Step(float cameraYaw, float torsoYaw, float deltaTime, float maximumLag)
    {
        float yaw = cameraYaw + Mathf.DeltaAngle(cameraYaw, torsoYaw) * (1f - Mathf.Exp(-Rate * Mathf.Max(0f, deltaTime)));
        float lag = Mathf.DeltaAngle(yaw, torsoYaw);
        if (Mathf.Abs(lag) > maximumLag) yaw = torsoYaw - Mathf.Sign(lag) * maximumLag;
        return Mathf.Repeat(yaw, 360f);
    }
}
