/*
 * Decides whether an ARC shot may keep tracking a selected target and, if so, finds a point on it
 * to aim at. TryResolve requires the selection rule plus a matching deployment id. It then prefers
 * the torso when the line to it is clear, and otherwise falls back to another visible aim point.
 */
using UnityEngine;

public static class ArcoAimAssist
{
    public static bool TryResolve(PracticeTarget owner, PracticeTarget target, int deployment,
        Vector3 origin, Vector3 aim, float range, out Vector3 point)
    {
        point = Vector3.zero;
        if (!CanKeepSelection(owner, target, aim, range) || target.DeploymentId != deployment) return false;
        point = GemelasTargetLock.Torso(target);
        if (TargetVisibility.ClearLine(origin, point, target, owner)) return true;
        return TargetVisibility.TryAimPoint(new Ray(origin, point - origin), target, owner, 180f,
            out point, out _);
    }

    public static bool CanKeepSelection(PracticeTarget owner, PracticeTarget target, Vector3 aim, float range = Mathf.Infinity)
    {
        if (owner == null || target == owner || !CombatAim.CanMark(target, owner.Team) ||
            Vector3.Distance(owner.transform.position, target.transform.position) > range) return false;

        // Cono de arrastre: 12° base más el ángulo que abarcan 2 m a la distancia efectiva.
        Vector3 direction = Vector3.ProjectOnPlane(aim, Vector3.up);
        Vector3 toTarget = Vector3.ProjectOnPlane(
            target.transform.position - owner.transform.position, Vector3.up);
        // Fails on a near-zero aim, or on an aim pointing almost straight up or down while the
        // target is more than 2 m away horizontally.
        if (aim.sqrMagnitude < .001f || direction.sqrMagnitude < .001f && toTarget.sqrMagnitude > 4f)
            return false;
        // e.g. at 10 m: 12 + atan2(2, 10) ≈ 11.3°, so about 23.3°; distances under 1 m are clamped
        // to 1, giving about 75.4°.
        float cone = 12f + Mathf.Atan2(2f, Mathf.Max(1f, toTarget.magnitude)) * Mathf.Rad2Deg;
        if (direction.sqrMagnitude > .001f && toTarget.sqrMagnitude > .001f &&
            Vector3.Angle(direction, toTarget) > cone) return false;
        return true;
    }
}
