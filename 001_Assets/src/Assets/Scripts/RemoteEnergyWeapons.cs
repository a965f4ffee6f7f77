/*
 * Shows on a guest the energy weapons the host simulates, each time Apply receives a snapshot.
 * Bastión pulses, keyed by id, become fog rings that Update re-emits every frame. Prisma beams are
 * held briefly and drawn through the source's SideArmoryWeapon, and heat goes to PrismaOverheat.
 * All of this state persists across frames until Clear or OnDisable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Presentación en el invitado de las armas de energía que simula el anfitrión: ondas de Bastión,
/// haces de Prisma y calor de Prisma sobre el blanco. Sólo visual: no hace daño ni mueve nada.
/// </summary>
public sealed class RemoteEnergyWeapons : MonoBehaviour
{
    const float BeamHold = .25f;
    /// <summary>
    /// Seen is reset before each snapshot; a pulse still unseen after the loop has left the host's
    /// list and expires.
    /// </summary>
    sealed class Pulse { public ParticleSystem Wave; public BattleBastionPulse State; public bool Seen; }
    /// <summary>
    /// Deployment is kept so the beam stops drawing once its source is redeployed.
    /// </summary>
    sealed class Beam { public PracticeTarget Source; public int Deployment, Side; public Vector3 Point; public float Until; }
    readonly Dictionary<int, Pulse> pulses = new Dictionary<int, Pulse>();
    readonly List<Beam> beams = new List<Beam>();
    readonly List<int> expired = new List<int>();
    /// <summary>
    /// Holds every pulse id started since the last Clear, so an id that expired and then reappears
    /// is skipped rather than relaunched.
    /// </summary>
    readonly HashSet<int> seenPulses = new HashSet<int>();

    public void Apply(BattleBastionPulse[] bastion, BattlePrismaBeam[] prisma, BattlePrismaHeat[] heat,
                      List<PilotState> pilots, PracticeTarget[] actors)
    {
        foreach (var pulse in pulses.Values) pulse.Seen = false;
        foreach (var state in bastion ?? Array.Empty<BattleBastionPulse>())
        {
            if (state == null || state.id <= 0) continue;
            if (!pulses.TryGetValue(state.id, out Pulse pulse))
            {
                if (!seenPulses.Add(state.id)) continue;
                pulse = new Pulse();
                // The fog is built only when effects render, but RemoteLaunch still runs; Update
                // skips any pulse without a Wave.
                if (ForjaProjectile.RenderEffects) pulse.Wave = Bastion.MakeFog("Onda de Bastión remota", state.centre);
                Bastion.RemoteLaunch(state.centre);
                pulses.Add(state.id, pulse);
            }
            pulse.State = state; pulse.Seen = true;
        }
        // Keys are collected first because removing entries while enumerating the dictionary would
        // throw.
        expired.Clear();
        foreach (var item in pulses) if (!item.Value.Seen) expired.Add(item.Key);
        foreach (int id in expired) { DisposePulse(pulses[id]); pulses.Remove(id); }

        // Beams are rebuilt from each snapshot, so a beam missing from the latest one stops
        // drawing even if its hold had not ended.
        beams.Clear();
        foreach (var state in prisma ?? Array.Empty<BattlePrismaBeam>())
        {
            // A null entry maps to index 0, which Actor rejects, so the next line never
            // dereferences a null state.
            PracticeTarget source = Actor(actors, pilots, state?.pilot ?? 0);
            if (source == null || source.DeploymentId != state.deployment || !source.IsAlive) continue;
            // Unscaled time keeps the 0.25 s hold independent of time scale.
            beams.Add(new Beam { Source = source, Deployment = state.deployment, Side = state.side, Point = state.point, Until = Time.unscaledTime + BeamHold });
            PracticeTarget target = Actor(actors, pilots, state.target);
            if (target != null && target.DeploymentId == state.targetDeployment)
                source.GetComponent<SideArmoryWeapon>()?.ApplyRemotePrismaLock(state.side, target, state.targetDeployment);
        }
        foreach (var state in heat ?? Array.Empty<BattlePrismaHeat>())
        {
            PracticeTarget target = Actor(actors, pilots, state?.pilot ?? 0);
            if (target == null || target.DeploymentId != state.deployment || !target.IsAlive) continue;
            (target.TryGetComponent(out PrismaOverheat prismaOverheat) ? prismaOverheat : target.gameObject.AddComponent<PrismaOverheat>()).ApplyRemoteVisual(state);
        }
    }

    /// <summary>
    /// Indices are 1-based, and 0 or below means none. A non-null actors array is used alone, even
    /// when pilots is longer; for example, index 3 reads actors[2].
    /// </summary>
    static PracticeTarget Actor(PracticeTarget[] actors, List<PilotState> pilots, int index)
    {
        if (index < 1) return null;
        if (actors != null) return index <= actors.Length ? actors[index - 1] : null;
        return pilots != null && index <= pilots.Count ? pilots[index - 1]?.Mech : null;
    }

    void Update()
    {
        foreach (var pulse in pulses.Values)
        {
            if (pulse.Wave == null || pulse.State == null || pulse.State.radius <= .15f) continue;
            // One particle per quarter metre of radius, clamped to 16–80. Radius 10 gives 40;
            // radius 2 gives 8, raised to 16.
            int count = Mathf.Clamp(Mathf.CeilToInt(pulse.State.radius * 4), 16, 80);
            for (int i = 0; i < count; i++)
            {
                // A random offset within each angular slot keeps the ring from repeating the same
                // points every frame.
                float angle = (i + UnityEngine.Random.value) * Mathf.PI * 2f / count;
                var horizontal = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                pulse.Wave.Emit(new ParticleSystem.EmitParams { position = pulse.State.centre + horizontal * pulse.State.radius,
                    velocity = horizontal * 22f, startSize = UnityEngine.Random.Range(.65f, 2.1f), startLifetime = .1f,
                    startColor = new Color(1, .7f, .08f, .2f) }, 1);
            }
        }
        foreach (var beam in beams)
        {
            // Skipped once the hold ends or the source is gone, dead or on another deployment.
            if (Time.unscaledTime > beam.Until || beam.Source == null || !beam.Source.IsAlive || beam.Source.DeploymentId != beam.Deployment) continue;
            beam.Source.GetComponent<SideArmoryWeapon>()?.ShowRemotePrismaBeam(beam.Side, beam.Point);
        }
    }

    static void DisposePulse(Pulse pulse)
    {
        // Destruction waits 0.3 s, longer than the 0.1 s lifetime of the particles emitted in
        // Update.
        if (pulse.Wave != null) Destroy(pulse.Wave.gameObject, .3f);
    }

    public void Clear()
    {
        foreach (var pulse in pulses.Values) DisposePulse(pulse);
        // Clearing seenPulses lets a previously used id launch again.
        pulses.Clear(); beams.Clear(); seenPulses.Clear();
    }

    void OnDisable() { Clear(); }
}
