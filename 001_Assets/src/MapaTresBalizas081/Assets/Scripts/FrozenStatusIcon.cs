/*
 * Shows the shared blue frozen marker over a mech. Locally it follows ChillRemaining; once a
 * remote update has arrived, it follows the last remote state for the current deployment. The quad
 * is built only when first needed, and every instance shares one mesh and material.
 */
using UnityEngine;

/// <summary>Indicador azul de congelación sobre el mecha mientras dura el frío, local o remoto.</summary>
public sealed class FrozenStatusIcon : MonoBehaviour
{
    static Mesh sharedMesh;
    static Material sharedMaterial;
    PracticeTarget actor;
    Transform icon;
    bool remote, remoteFrozen;
    int deployment;

    public static FrozenStatusIcon Ensure(PracticeTarget target)
    {
        if (target == null || !ForjaProjectile.RenderEffects) return null;
        return target.TryGetComponent(out FrozenStatusIcon existing) ? existing : target.gameObject.AddComponent<FrozenStatusIcon>();
    }

    public static void ApplyRemote(PracticeTarget target, bool frozen)
    {
        var status = target != null ? target.GetComponent<FrozenStatusIcon>() : null;
        // A component is added only for a frozen report; an unfrozen report for a mech without one
        // does nothing.
        if (status == null && frozen) status = Ensure(target);
        if (status == null) return;
        status.remote = true;
        status.remoteFrozen = frozen;
        // Storing the deployment hides the icon after a redeploy until a new remote report
        // arrives.
        status.deployment = target.DeploymentId;
    }

    void Awake() => actor = GetComponent<PracticeTarget>();

    void Create() => icon = StatusIconQuad.Create(actor, MechStatusKind.Frozen, "FrozenIndicator/FrozenBlue",
        "Congelación · indicador compartido", "Indicador congelación azul", ref sharedMesh, ref sharedMaterial);

    void LateUpdate()
    {
        bool show = actor != null && actor.IsAlive &&
                    (remote ? deployment == actor.DeploymentId && remoteFrozen : actor.ChillRemaining > 0f);
        if (show && icon == null) Create();
        if (icon == null) return;
        if (icon.gameObject.activeSelf != show) icon.gameObject.SetActive(show);
    }
}
