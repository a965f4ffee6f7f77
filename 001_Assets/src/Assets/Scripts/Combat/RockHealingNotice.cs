/*
 * Flags a target as healing for a short window that expires on unscaled time. Report, for human or
 * remote party pilots, and ApplyRemoteState, for human pilots, add the component when needed and
 * refresh the window; IsHealing reads it. Storing the deployment id ties the flag to one life, so
 * a respawn clears it.
 */
using UnityEngine;

public sealed class RockHealingNotice : MonoBehaviour
{
    PracticeTarget owner;
    int deployment;
    float confirmedUntil = -1f;
    GUIStyle style;
    GUIStyle shadow;

    /// <summary>
    /// Holds only while the same deployment is alive and the window is open; a new DeploymentId
    /// ends it at once.
    /// </summary>
    public bool Active => owner != null && owner.IsAlive &&
                          owner.DeploymentId == deployment && Time.unscaledTime < confirmedUntil;

    public static bool IsHealing(PracticeTarget source)
    {
        return source != null && source.GetComponent<RockHealingNotice>() is { } notice && notice.Active;
    }

    public static void Report(PracticeTarget source, int restored)
    {
        if (source == null || restored <= 0 || source.Pilot == null ||
            (!source.Pilot.IsHuman && !source.Pilot.IsRemotePartyMember)) return;
        RockHealingNotice notice = source.GetComponent<RockHealingNotice>(); if (notice == null) notice = source.gameObject.AddComponent<RockHealingNotice>();
        notice.owner = source;
        notice.deployment = source.DeploymentId;
        // Each report keeps the flag up for 0.5 s, so steady healing must keep reporting.
        notice.confirmedUntil = Time.unscaledTime + 0.5f;
    }

    public static void ApplyRemoteState(PracticeTarget source, bool healing)
    {
        if (source == null || source.Pilot?.IsHuman != true) return;
        RockHealingNotice notice = source.GetComponent<RockHealingNotice>();
        // Avoids adding a component only to clear it.
        if (notice == null && !healing) return;
        if (notice == null) notice = source.gameObject.AddComponent<RockHealingNotice>();
        notice.owner = source;
        notice.deployment = source.DeploymentId;
        // A remote true lasts 0.25 s and must be resent to stay on; false ends it immediately.
        notice.confirmedUntil = healing ? Time.unscaledTime + 0.25f : -1f;
    }

    void OnDisable()
    {
        confirmedUntil = -1f;
    }
}
