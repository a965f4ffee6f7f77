using System.Collections.Generic;
using UnityEngine;

/// <summary>Paso procedural de Heiler Tesla: cadera que oscila, pecho que contragira con el paso y
/// torso que sigue la mira aunque el chasis gire. Lo mueve el desplazamiento real del piloto.</summary>
public sealed class HeilerTeslaWalk : MonoBehaviour
{
    public const float CycleRadiansPerMetre = 2.5f;
    Transform owner, aim;
    Vector3 previous;
    float phase, weight;
    LegacyWalkRig rig;
    public void Initialize(Transform pilot, Transform sight)
    {
        owner = pilot; aim = sight; previous = pilot.position;
        rig = new LegacyWalkRig(transform, "HeilerTesla", pilot, 1.3f, 23f);
    }
    void LateUpdate() { rig?.Step(owner, aim, ref previous, ref phase, ref weight, CycleRadiansPerMetre); }
}

/// <summary>Paso procedural del Guardián, con la misma cadera y mira que la Tesla pero zancada más larga.</summary>
public sealed class GuardianWalk : MonoBehaviour
{
    public const float CycleRadiansPerMetre = 2.3f;
    Transform owner, aim;
    Vector3 previous;
    float phase, weight;
    LegacyWalkRig rig;
    public void Initialize(Transform pilot, Transform sight)
    {
        owner = pilot; aim = sight; previous = pilot.position;
        rig = new LegacyWalkRig(transform, "Guardian", pilot, 1.1f, 21f);
    }
    void LateUpdate() { rig?.Step(owner, aim, ref previous, ref phase, ref weight, CycleRadiansPerMetre); }
}

/// <summary>Huesos de un mech heredado: HumanoidGait para cadera y torso, y piernas que acompañan la zancada.
/// El pecho contragira con la cadera solo cuando el torso mira hacia donde camina; si la mira va de lado, el torso
/// queda clavado en ella.</summary>
public sealed class LegacyWalkRig
{
    readonly HumanoidGait gait;
    readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
    readonly Dictionary<string, Quaternion> rest = new Dictionary<string, Quaternion>();
    readonly string prefix;
    readonly float pelvisGain, stride;
    public LegacyWalkRig(Transform body, string prefix, Transform pilot, float pelvisGain, float stride)
    {
        this.prefix = prefix; this.pelvisGain = pelvisGain; this.stride = stride;
        gait = new HumanoidGait(body, prefix, pilot);
        foreach (var bone in body.GetComponentsInChildren<Transform>(true))
            if (!bones.ContainsKey(bone.name)) { bones[bone.name] = bone; rest[bone.name] = bone.localRotation; }
    }
    void Rotate(string name, float degrees, Vector3 axis)
    {
        if (bones.TryGetValue(prefix + name, out var bone) && bone != null)
            bone.localRotation = Quaternion.AngleAxis(degrees, bone.parent.InverseTransformDirection(axis)) * rest[bone.name];
    }
    public void Step(Transform owner, Transform aim, ref Vector3 previous, ref float phase, ref float weight, float cycle)
    {
        if (owner == null) return;
        var delta = owner.position - previous; previous = owner.position; delta.y = 0;
        if (delta.sqrMagnitude > 25) { weight = 0; delta = Vector3.zero; }
        var target = owner.GetComponent<PracticeTarget>();
        if (target != null && !target.IsAlive) return;
        float dt = Mathf.Max(.0001f, Time.deltaTime), blend = 1 - Mathf.Exp(-12 * dt);
        bool walking = (target == null || !target.IsStunned) && (owner.GetComponent<MechFallMotion>()?.AirSeconds ?? 0) <= .12f;
        // Camina a plena zancada en cuanto avanza; la cadencia la marca la distancia, no el cuadro.
        weight = Mathf.Lerp(weight, walking && delta.magnitude / dt > .05f ? 1 : 0, blend);
        phase += delta.magnitude * cycle * (Vector3.Dot(delta, owner.forward) < -.001f ? -1 : 1);
        float torso = aim != null ? MechDrive.TorsoYaw(owner.eulerAngles.y, aim.eulerAngles.y) : 0;
        float counter = -HumanoidGait.PelvisAngles(phase, weight).y * pelvisGain * .55f * Mathf.Max(0, Mathf.Cos(torso * Mathf.Deg2Rad));
        gait.Apply(phase, weight, torso, counter, pelvisGain);
        for (int i = 0; i < 2; i++)
        {
            string side = i == 0 ? "Left" : "Right";
            float a = phase + i * Mathf.PI, sine = Mathf.Sin(a), floor = Mathf.Max(0, Mathf.Cos(a));
            Rotate("Thigh" + side, sine * stride * weight, owner.right);
            Rotate("Shin" + side, -floor * 36 * weight, owner.right);
            Rotate("Foot" + side, (-sine * 10 + floor * 16) * weight, owner.right);
        }
    }
}
