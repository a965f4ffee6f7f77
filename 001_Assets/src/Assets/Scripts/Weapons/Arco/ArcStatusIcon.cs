/*
 * Shows a floating quad over a robot while its ARC discharge lasts, driven either by the target's
 * own remaining ARC time or by a remote end time pushed in through ApplyRemote. Ensure adds at
 * most one component per target. LateUpdate builds the quad lazily on the first frame the effect
 * is active, and after that it only toggles the quad. All instances share one mesh and one
 * material held in static fields.
 */
using UnityEngine;

/// <summary>Indicador reutilizable de descarga ARC. Cada robot genera una instancia privada.</summary>
public sealed class ArcStatusIcon : MonoBehaviour
{
    /// <summary>
    /// Built by the first Create that finds both resources, then shared by every instance.
    /// </summary>
    static Mesh sharedMesh;
    static Material sharedMaterial;
    PracticeTarget actor;
    CharacterController body;
    Transform icon;
    Camera view;
    bool remote;
    /// <summary>
    /// Unscaled-time deadline used in remote mode; it only counts while deployment still matches
    /// the target's id, so a redeployed robot drops a stale icon.
    /// </summary>
    float remoteUntil;
    int deployment;

    public bool IsVisible => icon != null && icon.gameObject.activeSelf;

    public static ArcStatusIcon Ensure(PracticeTarget target)
    {
        // Returns null when effects aren't rendered, so callers must allow for having no
        // indicator.
        if (target == null || !ForjaProjectile.RenderEffects) return null;
        ArcStatusIcon existing = target.GetComponent<ArcStatusIcon>();
        return existing != null ? existing : target.gameObject.AddComponent<ArcStatusIcon>();
    }

    public static void ApplyRemote(PracticeTarget target, float remaining)
    {
        ArcStatusIcon indicator = target != null ? target.GetComponent<ArcStatusIcon>() : null;
        // A remaining of zero or less never creates an indicator, but it still shortens one that
        // already exists.
        if (indicator == null && remaining > 0f) indicator = Ensure(target);
        if (indicator == null) return;
        indicator.remote = true;
        indicator.deployment = target.DeploymentId;
        // Remote mode stays on once set; e.g. remaining 3 at unscaled time 50 shows the icon until
        // 53.
        indicator.remoteUntil = Time.unscaledTime + Mathf.Max(0f, remaining);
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
            var texture = Resources.Load<Texture2D>("ArcIndicator/ArcBlue");
            var shader = Resources.Load<Shader>("OverheatIndicator/OverheatStatus");
            // Leaves icon null, so LateUpdate retries every frame while the effect lasts.
            if (texture == null || shader == null) return;
            sharedMaterial = new Material(shader) { mainTexture = texture };
        }
        if (sharedMesh == null)
        {
            sharedMesh = new Mesh { name = "ARC · indicador compartido" };
            sharedMesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0),
                new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            sharedMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            sharedMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            sharedMesh.RecalculateBounds();
            sharedMesh.UploadMeshData(true);
        }

        var quad = new GameObject("Indicador descarga ARC azul");
        quad.layer = 2; // Ignore Raycast
        icon = quad.transform;
        icon.SetParent(transform, false);
        icon.localScale = Vector3.one * 1.05f;
        quad.AddComponent<MeshFilter>().sharedMesh = sharedMesh;
        var renderer = quad.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = sharedMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        MechStatusIconLayout.Register(actor, MechStatusKind.Arc, icon);
    }

    void LateUpdate()
    {
        bool burning = actor != null && actor.IsAlive && (remote
            ? deployment == actor.DeploymentId && Time.unscaledTime < remoteUntil
            : actor.ArcEffectRemaining > 0f);
        if (burning && icon == null) Create();
        if (icon == null) return;
        if (icon.gameObject.activeSelf != burning) icon.gameObject.SetActive(burning);
    }
}
