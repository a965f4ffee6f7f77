/*
 * Combat camera helpers: Desired gives a 0 to 1 blend weight, and ExtraLift gives a height in
 * units to raise the camera.
 */
using UnityEngine;

public static class AdaptiveCombatCamera
{
    public static Bounds BodyBounds(Vector3 feet, float height, float radius)
    {
        // A generous torso proxy.
        return new Bounds(feet + Vector3.up * ((height + .75f) * .5f),
            new Vector3((radius + .25f) * 2f, height + .75f, (radius + .25f) * 2f));
    }

    public static float Desired(Vector3 feet, Vector3 baseCamera, float hullYaw, Vector2 aim,
        float height, float radius, float spawnHeight, PracticeTarget target = null)
    {
        // The weight is the pitch factor (0 at 12 degrees or less, 1 at 32) times a rise factor,
        // which becomes 1 when the aim ray meets the body within 15 units or a live target is more
        // than 1.5 below.
        float pitch = Mathf.InverseLerp(12f, 32f, aim.y);
        if (pitch <= 0f) return 0f;
        float rise = Mathf.InverseLerp(2f, 5f, feet.y - spawnHeight);
        Ray look = new Ray(baseCamera, Quaternion.Euler(aim.y, aim.x, 0f) * Vector3.forward);
        if (BodyBounds(feet, height, radius).IntersectRay(look, out float torso) && torso < 15f) rise = 1f;

        if (target != null && target.IsAlive && feet.y - target.transform.position.y > 1.5f) rise = 1f;

        Vector3 forward = Quaternion.Euler(0f, aim.x, 0f) * Vector3.forward;
        // Ground under points 4, 8 and 14 ahead is probed on layer mask 1 only; a drop of 1.5 to 4
        // raises rise from 0 to 1.
        foreach (float distance in new[] { 4f, 8f, 14f })
        {
            if (!Physics.Raycast(feet + forward * distance + Vector3.up, Vector3.down,
                out RaycastHit ground, 35f, 1, QueryTriggerInteraction.Ignore)) continue;
            rise = Mathf.Max(rise, Mathf.InverseLerp(1.5f, 4f, feet.y - ground.point.y));
        }
        return pitch * rise;
    }

    public static float ExtraLift(Vector3 feet, Vector3 camera, float yaw, float pitch, float height, float radius)
    {
        if (pitch <= 0f) return 0f;
        Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        Vector3 off = feet - camera; off.y = 0f;
        float along = Vector3.Dot(off, forward);
        Vector3 side = off - forward * along;
        // Lift applies only when the feet are ahead of the camera and within radius plus 0.5
        // sideways; pitch is capped at 70 degrees and the result at 7.
        if (along <= 0f || side.magnitude > radius + .5f) return 0f;
        return Mathf.Clamp(feet.y + height + .85f + along * Mathf.Tan(Mathf.Min(pitch, 70f) * Mathf.Deg2Rad) - camera.y, 0f, 7f);
    }
}
