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
        return target.GetComponent<FrozenStatusIcon>() ?? target.gameObject.AddComponent<FrozenStatusIcon>();
    }

    public static void ApplyRemote(PracticeTarget target, bool frozen)
    {
        var status = target != null ? target.GetComponent<FrozenStatusIcon>() : null;
        if (status == null && frozen) status = Ensure(target);
        if (status == null) return;
        status.remote = true;
        status.remoteFrozen = frozen;
        status.deployment = target.DeploymentId;
    }

    void Awake() => actor = GetComponent<PracticeTarget>();

    void Create()
    {
        if (sharedMaterial == null)
        {
            var texture = Resources.Load<Texture2D>("FrozenIndicator/FrozenBlue");
            var shader = Resources.Load<Shader>("OverheatIndicator/OverheatStatus");
            if (texture == null || shader == null) return;
            sharedMaterial = new Material(shader) { mainTexture = texture };
        }
        if (sharedMesh == null)
        {
            sharedMesh = new Mesh { name = "Congelación · indicador compartido" };
            sharedMesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            sharedMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            sharedMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            sharedMesh.RecalculateBounds();
            sharedMesh.UploadMeshData(true);
        }
        var go = new GameObject("Indicador congelación azul") { layer = 2 };
        icon = go.transform;
        icon.SetParent(transform, false);
        icon.localScale = Vector3.one * 1.05f;
        go.AddComponent<MeshFilter>().sharedMesh = sharedMesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = sharedMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        MechStatusIconLayout.Register(actor, MechStatusKind.Frozen, icon);
    }

    void LateUpdate()
    {
        bool show = actor != null && actor.IsAlive &&
                    (remote ? deployment == actor.DeploymentId && remoteFrozen : actor.ChillRemaining > 0f);
        if (show && icon == null) Create();
        if (icon == null) return;
        if (icon.gameObject.activeSelf != show) icon.gameObject.SetActive(show);
    }
}
