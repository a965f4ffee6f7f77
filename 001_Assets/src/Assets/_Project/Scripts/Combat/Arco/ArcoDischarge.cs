/*
 * Fires one round of the Arco weapon and shows where it lands. Fire picks an impact point from aim
 * assist when that resolves, otherwise from the first enemy on the aim ray, otherwise from the aim
 * end clamped to range. It then launches the flying swarm visual, plays audio, takes this round's
 * share of magazine damage and spawns the damaging nanobot cloud there. ArcoImpactCloud is a
 * lazily created singleton that pools up to 16 fog particle systems, and its Update hides each one
 * three unscaled seconds after its last burst.
 */
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine.InputSystem;

public static class ArcoDischarge
{
    public static void Fire(Vector3 origin, Vector3 end, PracticeTarget owner, WeaponRankSpec spec, int roundIndex, PracticeTarget selected = null, int selectedDeployment = 0)
    {
        Vector3 delta = end - origin;
        // A near-zero aim vector has no usable direction, so the shot is dropped instead of
        // normalized.
        if (delta.sqrMagnitude < 0.001f) return;
        Ray aim = new Ray(origin, delta.normalized);
        bool guided = ArcoAimAssist.TryResolve(owner, selected, selectedDeployment, origin, delta, spec.MaximumRange, out Vector3 guidedImpact);
        PracticeTarget enemy = guided ? selected : TargetVisibility.ExactTarget(aim, owner.Team, owner, spec.MaximumRange, out Vector3 _);
        // With no guided hit and no enemy, the impact sits along the aim at the shorter of the aim
        // distance and MaximumRange. A direct enemy hit aims one unit above its transform.
        Vector3 impact = guided ? guidedImpact : enemy != null ? enemy.transform.position + Vector3.up : origin + aim.direction * Mathf.Min(delta.magnitude, spec.MaximumRange);
        GameObject cloud = new GameObject("Arco - enjambre");
        cloud.AddComponent<ArcoSwarmVisual>().Launch(origin, impact, spec.Energy, owner, guided ? enemy : null);
        ArcoAudio.Launch(origin, owner.Pilot?.IsHuman == true);
        // Integer division spreads the remainder across rounds so they sum exactly to
        // MagazineDamage. With 100 damage over 3 rounds, rounds 0, 1 and 2 get 33, 33 and 34.
        int damage = (roundIndex + 1) * spec.MagazineDamage / spec.MagazineSize - roundIndex * spec.MagazineDamage / spec.MagazineSize;
        Object.FindAnyObjectByType<DedicatedBattleWorker>()?.RecordGuidedFamilyImpact(impact, true);
        StarBreakerNanobotCloud.Spawn(impact, owner.Team, damage, 2.5f, origin, owner, enemy, null, null, 1.2f);
    }
}
public sealed class ArcoImpactCloud : MonoBehaviour
{
    private const int Capacity = 16;
    private static ArcoImpactCloud instance;
    private readonly ParticleSystem[] systems = new ParticleSystem[Capacity];
    private readonly float[] until = new float[Capacity];
    private int count;
    public static int PoolCount => instance == null ? 0 : instance.count;
    public static int ActiveCount
    {
        get
        {
            int active = 0;
            if (instance != null)
                for (int i = 0; i < instance.count; i++)
                    if (instance.systems[i].gameObject.activeSelf)
                        active++;
            return active;
        }
    }
    public static void Show(Vector3 point, float radius)
    {
        if (!ForjaProjectile.RenderEffects) return;
        if (instance == null)
            instance = new GameObject("ARC · nubes reutilizables").AddComponent<ArcoImpactCloud>();
        instance.Emit(point, radius);
    }

    private void Emit(Vector3 point, float radius)
    {
        int slot = -1;
        for (int i = 0; i < count; i++)
            if (!systems[i].gameObject.activeSelf) { slot = i; break; }
        // The pool grows only while under Capacity, and slots are never released, so count only
        // rises.
        if (slot < 0 && count < Capacity)
        {
            slot = count++;
            systems[slot] = Bastion.MakeFog("ARC · nube de nanobots", point, true);
            systems[slot].transform.SetParent(transform, true);
            var Main = systems[slot].main;
            Main.maxParticles = 192;
            Main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
            Main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.18f);
            Main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.2f);
            Main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.02f, 0.25f, 1f, 0.85f), new Color(0.15f, 0.85f, 1f, 1f));
            var Emission = systems[slot].emission;
            Emission.enabled = true;
            Emission.rateOverTime = 50;
        }
        // When all 16 emitters are busy, the one whose hide time comes first (the oldest burst) is
        // taken over.
        if (slot < 0)
        {
            slot = 0;
            for (int i = 1; i < count; i++)
                if (until[i] < until[slot]) slot = i;
        }
        var system = systems[slot];
        var emitter = system.gameObject;
        emitter.SetActive(true);
        // Clearing before the move keeps a reused emitter's old particles from showing at its
        // previous spot.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        system.transform.position = point;
        var Shape = system.shape;
        Shape.enabled = true;
        Shape.shapeType = ParticleSystemShapeType.Sphere;
        Shape.radius = Mathf.Max(0.5f, radius);
        system.Play();
        system.Emit(120);
        // Unscaled time keeps the three-second lifetime fixed when the time scale changes. Update
        // hides the emitter once it passes.
        until[slot] = Time.unscaledTime + 3f;
    }

    private void Update()
    {
        for (int i = 0; i < count; i++)
            if (systems[i].gameObject.activeSelf && Time.unscaledTime >= until[i])
            {
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                systems[i].gameObject.SetActive(false);
            }
    }
}
