/*
 * Turns server-reported damage hits into a confirmed-hit display for the viewing actor, consuming
 * each hit id once by tracking the highest id seen.
 */
using System;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public sealed class BattleDamageHit {
    public int id, pilot, deployment, amount;
    public bool ideal;
    public double time;
}

public sealed class RemoteDamageHitFeedback : MonoBehaviour {
    int lastId;

    public void Clear() => lastId = 0;

    public void Apply(BattleDamageHit[] hits, PracticeTarget[] actors,
                      PracticeTarget viewer, double serverTime) {
        if (!ForjaProjectile.RenderEffects || actors == null || viewer == null) return;
        foreach (var hit in hits ?? Array.Empty<BattleDamageHit>()) {
            if (hit == null || hit.id <= lastId) continue;
            lastId = hit.id;
            // The id is consumed before these checks, so stale (over 1.1 s) or out-of-range hits
            // are never retried; pilot is 1-based.
            if (serverTime - hit.time > 1.1 || hit.pilot < 1 || hit.pilot > actors.Length) continue;
            var target = actors[hit.pilot - 1];
            if (target == viewer && target.IsAlive && target.DeploymentId == hit.deployment)
                DamageHitMonitor.ShowConfirmed(target, hit.amount, hit.ideal, hit.deployment);
        }
    }
}
