/*
 * Shows a green quad over a target while it is being healed. Ensure adds at most one icon per
 * target, and only when effects are rendered. ApplyRemote switches the icon to a deadline measured
 * in unscaled time and tied to the target's current deployment. Each LateUpdate decides visibility
 * from whether the target is alive and from either the local healing timer or the remote deadline.
 * On the first show it builds a child quad that uses a mesh and material shared by all icons, and
 * registers it with MechStatusIconLayout.
 */
using UnityEngine;

/// <summary>Green healing marker shown over a mech while its repair effect lasts, either from
/// the local effect timer or from a remote update.</summary>
public sealed class HealingStatusIcon : MonoBehaviour
{
    static Mesh sharedMesh;
    static Material sharedMaterial;

    PracticeTarget actor;
    CharacterController body;
    Transform icon;
    Camera view;
    /// <summary>
    /// Once set, remote never goes back to false, so the local HealingEffectRemaining is ignored
    /// from then on.
    /// </summary>
    bool remote;
    float remoteUntil;
    int deployment;

    public bool IsVisible { get { return icon != null && icon.gameObject.activeSelf; } }

    public static HealingStatusIcon Ensure(PracticeTarget target)
    {
        // Returns null when effects are off; ApplyRemote then gives up.
        if (target == null || !ForjaProjectile.RenderEffects) return null;
        var existing = target.GetComponent<HealingStatusIcon>();
        return existing != null ? existing : target.gameObject.AddComponent<HealingStatusIcon>();
    }

    public static void ApplyRemote(PracticeTarget target, float remaining)
    {
        var status = target != null ? target.GetComponent<HealingStatusIcon>() : null;
        // A zero or negative remaining time creates nothing, but on an existing icon it sets the
        // deadline to now, which hides it.
        if (status == null && remaining > 0f) status = Ensure(target);
        if (status == null) return;
        status.remote = true;
        // Snapshots the deployment, so the icon hides once the target's DeploymentId changes.
        status.deployment = target.DeploymentId;
        status.remoteUntil = Time.unscaledTime + Mathf.Max(0f, remaining);
    }

    void Awake()
    {
        actor = GetComponent<PracticeTarget>();
        body = GetComponent<CharacterController>();
    }

    void Create()
    {
        if (sharedMaterial == null)
        {
            var texture = Resources.Load<Texture2D>("HealingIndicator/HealingGreen");
            var shader = Resources.Load<Shader>("OverheatIndicator/OverheatStatus");
            // When either resource is missing, no icon is made; LateUpdate retries every frame
            // while the icon should be shown.
            if (texture == null || shader == null) return;
            sharedMaterial = new Material(shader) { mainTexture = texture };
        }
        if (sharedMesh == null)
        {
            sharedMesh = new Mesh { name = "Curación · indicador compartido" };
            sharedMesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            sharedMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            // Two triangles cover the unit quad, with UVs mapping the texture's corners onto its
            // corners.
            sharedMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            sharedMesh.RecalculateBounds();
            // Passing true frees the CPU copy, so the mesh is no longer readable from scripts.
            sharedMesh.UploadMeshData(true);
        }
        var go = new GameObject("Indicador curación verde");
        // Unity's built-in Ignore Raycast layer.
        go.layer = 2;
        icon = go.transform;
        icon.SetParent(transform, false);
        icon.localScale = Vector3.one * 1.05f;
        go.AddComponent<MeshFilter>().sharedMesh = sharedMesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = sharedMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        MechStatusIconLayout.Register(actor, MechStatusKind.Healing, icon);
    }

    void LateUpdate()
    {
        // Requires a living target plus either the local timer or a remote deadline that is still
        // running for the same deployment.
        bool show = actor != null && actor.IsAlive &&
                    (remote ? deployment == actor.DeploymentId && Time.unscaledTime < remoteUntil
                            : actor.HealingEffectRemaining > 0f);
        if (show && icon == null) Create();
        if (icon == null) return;
        // Toggles the object only when visibility actually changes.
        if (icon.gameObject.activeSelf != show) icon.gameObject.SetActive(show);
    }
}
