/*
 * Swaps every visible mesh renderer on the mech to one cloak material while the slot 7 ability is
 * active, or while a remote flag says it is. It hides those renderers fully when RadarVisible is
 * false. Initialize and ApplyRemoteState set the sources, LateUpdate refreshes each frame, and
 * Restore puts back the saved materials, shadows and forced-off flags.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// All owner and remote clients converge on this same local visibility rule.
public sealed class DepredadorCloakVisual : MonoBehaviour
{
    /// <summary>
    /// Keeps each renderer's original state so Restore can put it back exactly.
    /// </summary>
    struct Part { public Renderer Renderer; public Material[] Materials; public ShadowCastingMode Shadow; public bool Forced; }
    StarterMechAbility ability;
    PracticeTarget health;
    Material ghost;
    readonly List<Part> parts = new List<Part>();
    BeaconMode mode;
    bool applied;

    public void Initialize(StarterMechAbility source)
    {
        ability = source;
        health = GetComponent<PracticeTarget>();
        mode = Object.FindAnyObjectByType<BeaconMode>();
        Refresh();
    }

    /// <summary>
    /// Null lets the local ability decide; a value overrides it.
    /// </summary>
    public bool? RemoteActive { get; private set; }

    // Reused player hierarchies start from the shared visible default; active
    // authored state is restored after this reset.
    public void ResetRemoteState()
    {
        RemoteActive = null;
        Restore();
    }

    public void ApplyRemoteState(bool active, BeaconMode battle)
    {
        health = GetComponent<PracticeTarget>();
        mode = battle;
        RemoteActive = active;
        Refresh();
    }

    public void Refresh()
    {
        bool remote = RemoteActive ?? (ability != null && ability.Slot == 7 && ability.Active);
        // The cloak is dropped when it is inactive, when there is no health component or when the
        // pilot is dead.
        if (!remote || health == null || !health.IsAlive) { Restore(); return; }
        // Visibility is judged for the human player's team when BeaconMode has one; otherwise the
        // mech's own team is used.
        ApplyForTeam(mode != null && mode.Human != null ? mode.Human.Team : health.Team);
    }

    internal void ApplyForTeam(int team)
    {
        // Materials are swapped only once per application; later calls only update visibility.
        if (!applied)
        {
            if (ghost == null) ghost = new Material(Resources.Load<Shader>("DepredadorCloak"));
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy
                    || renderer.gameObject.layer == 2) continue;
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                parts.Add(new Part { Renderer = renderer, Materials = renderer.sharedMaterials, Shadow = renderer.shadowCastingMode, Forced = renderer.forceRenderingOff });
                // Every material slot gets the cloak material, and the slot count stays the same.
                Material[] materials = new Material[renderer.sharedMaterials.Length];
                for (int i = 0; i < materials.Length; i++) materials[i] = ghost;
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            applied = true;
        }

        bool fullVisual = StarterMechAbility.RadarVisible(team, health);
        foreach (Part part in parts)
            if (part.Renderer != null) part.Renderer.forceRenderingOff = part.Forced || !fullVisual;
    }

    // Idempotent stock restoration before any intentional loadout/pick swap;
    // the next Refresh applies from this pristine state only while active.
    public void Restore()
    {
        if (!applied) return;
        foreach (Part part in parts)
            if (part.Renderer != null)
            {
                part.Renderer.sharedMaterials = part.Materials;
                part.Renderer.shadowCastingMode = part.Shadow;
                part.Renderer.forceRenderingOff = part.Forced;
            }
        // Clearing parts makes the next application capture the renderers as they are then.
        parts.Clear();
        applied = false;
    }

    // Local evaluation after every renderer/chassis update prevents stock
    // combat visuals from overwriting concealment for the affected pilot.
    void LateUpdate() { Refresh(); }
    void OnDisable() { Restore(); }
    /// <summary>
    /// The cloak material was created with new, so it is destroyed here.
    /// </summary>
    void OnDestroy() { Restore(); if (ghost != null) Destroy(ghost); }
}
