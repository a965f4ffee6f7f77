/*
 * Turns shield hits published by the host into short particle bursts on the guest. Hit ids must
 * increase: lastId holds the newest one seen, so repeated or older ids are skipped until Clear
 * resets it to 0.
 */
using System;
using UnityEngine;

/// <summary>Impacto absorbido por el escudo de un Vértice, tal como lo publica el anfitrión.</summary>
[Serializable]
public sealed class BattleVerticeHit
{
    public int id, pilot, deployment, amount;
    public Vector3 point;
    public double time;
}

/// <summary>Destello en el invitado de cada impacto que absorbió el escudo de un Vértice. Sólo visual.</summary>
public sealed class RemoteVerticeShieldImpacts : MonoBehaviour
{
    int lastId;

    public void Clear() => lastId = 0;

    public void Apply(BattleVerticeHit[] hits, PracticeTarget[] actors, double serverTime)
    {
        foreach (var hit in hits ?? Array.Empty<BattleVerticeHit>())
        {
            if (hit == null || hit.id <= lastId) continue;
            // Advanced before the checks below, so a hit rejected here is never shown later.
            lastId = hit.id;
            // Drops hits more than 1.1 s behind server time. pilot is a 1-based index into actors.
            if (!ForjaProjectile.RenderEffects || actors == null || serverTime - hit.time > 1.1 ||
                hit.pilot < 1 || hit.pilot > actors.Length) continue;
            var shielded = actors[hit.pilot - 1];
            // The deployment must match, so a hit from an earlier deployment of that pilot is not
            // drawn on the current one.
            if (shielded == null || !shielded.IsAlive || shielded.DeploymentId != hit.deployment) continue;
            var flash = Bastion.MakeFog("Vértice · impacto en escudo", hit.point);
            flash.transform.SetParent(shielded.transform, true);
            var outward = (hit.point - shielded.transform.position - Vector3.up * 1.85f).normalized;
            // One particle per 100 points absorbed, kept between 12 and 60: 2500 gives 25, and 500
            // gives 12.
            int count = Mathf.Clamp(hit.amount / 100, 12, 60);
            for (int i = 0; i < count; i++)
                flash.Emit(new ParticleSystem.EmitParams { position = hit.point, velocity = (outward + UnityEngine.Random.insideUnitSphere * .6f) * 6f,
                    startSize = UnityEngine.Random.Range(.25f, .7f), startLifetime = .3f, startColor = new Color(.35f, .85f, 1f, .7f) }, 1);
            // Removed after .5 s, once the .3 s particles have died out.
            Destroy(flash.gameObject, .5f);
        }
    }
}
