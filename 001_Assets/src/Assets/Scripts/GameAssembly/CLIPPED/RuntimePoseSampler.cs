using System.Collections.Generic;
using UnityEngine;

/// <summary>Pose de un clip aplicada a mano sobre un modelo con Animator apagado. Guarda la pose de cada hueso al
/// crearse (la que trae el clip importado en su modelo) y la vuelve a poner al muestrear el instante pedido, ya
/// acotado a la duración del clip; el código que lo usa añade después sus giros procedurales.</summary>
public sealed class RuntimePoseSampler
{
    readonly AnimationClip clip;
    readonly List<Transform> bones = new List<Transform>();
    readonly List<Vector3> positions = new List<Vector3>(), scales = new List<Vector3>();
    readonly List<Quaternion> rotations = new List<Quaternion>();
    public float SampledTime { get; private set; }

    RuntimePoseSampler(GameObject model, AnimationClip clip)
    {
        this.clip = clip;
        foreach (var bone in model.GetComponentsInChildren<Transform>(true))
        {
            if (bone == model.transform) continue;
            bones.Add(bone); positions.Add(bone.localPosition); rotations.Add(bone.localRotation); scales.Add(bone.localScale);
        }
    }

    public static RuntimePoseSampler Create(GameObject model, AnimationClip clip) =>
        model == null ? null : new RuntimePoseSampler(model, clip);

    public void Sample(float time)
    {
        SampledTime = Mathf.Clamp(time, 0f, clip != null ? clip.length : 0f);
        for (int i = 0; i < bones.Count; i++)
        {
            var bone = bones[i];
            if (bone == null) continue;
            bone.localPosition = positions[i]; bone.localRotation = rotations[i]; bone.localScale = scales[i];
        }
    }
}
