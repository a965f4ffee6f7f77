/*
 * Animates a vehicle's exhaust on unscaled time, so the jets keep moving while the game is paused
 * or slowed. Awake sets every child particle system to unscaled time and caches the mesh
 * renderers, the direct children and the parent components. LateUpdate pushes the clock into each
 * renderer's property block and stretches every child whose name starts with "Plasma" according to
 * dash state or speed.
 */
using UnityEngine;

public sealed class RockExhaustVfx : MonoBehaviour
{
    MaterialPropertyBlock clock;
    Renderer[] jets;
    Transform[] plumes;
    PracticeTarget owner;
    OctopusAbility ability;

    void Awake()
    {
        clock = new MaterialPropertyBlock();
        jets = GetComponentsInChildren<MeshRenderer>();
        foreach (var system in GetComponentsInChildren<ParticleSystem>())
        {
            var main = system.main;
            main.useUnscaledTime = true;
        }
        owner = GetComponentInParent<PracticeTarget>();
        ability = GetComponentInParent<OctopusAbility>();
        plumes = new Transform[transform.childCount];
        for (int index = 0; index < plumes.Length; index++)
            plumes[index] = transform.GetChild(index);
    }

    void LateUpdate()
    {
        clock.SetFloat("_Clock", Time.unscaledTime);
        foreach (var jet in jets)
            jet.SetPropertyBlock(clock);
        // Looked up again each frame while null, so an ability component added after Awake is
        // still found.
        if (ability == null) ability = GetComponentInParent<OctopusAbility>();
        // Full length 1.48 while dashing; otherwise speed 0 to 10 maps 1.22 to 1.48, e.g. speed 5
        // gives 1.35.
        float length = ability != null && ability.Dashing ? 1.48f : owner != null ? Mathf.Lerp(1.22f, 1.48f, Mathf.Clamp01(owner.Velocity.magnitude / 10f)) : 1.22f;
        // Adds a fixed 0.025/0.048, about 0.52, to every length.
        length += 0.025f / 0.048f;
        foreach (var plume in plumes)
            if (plume.name.StartsWith("Plasma"))
                plume.localScale = new Vector3(1f, length * (1f + 0.045f * Mathf.Sin(Time.unscaledTime * 23f)), 1f);
    }
}
