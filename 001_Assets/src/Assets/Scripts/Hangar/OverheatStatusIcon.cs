using UnityEngine;

/// <summary>Indicador rojo de sobrecalentamiento sobre el mecha: bloqueo Prisma o plasma Forja adherido.</summary>
public sealed class OverheatStatusIcon : MonoBehaviour
{
    static Mesh sharedMesh;
    static Material sharedMaterial;
    PracticeTarget actor;
    Transform icon;
    ForjaPlasma plasma;
    bool remote;
    float remoteUntil;
    int deployment;

    public static OverheatStatusIcon Ensure(PracticeTarget target)
    {
        if (target == null || !ForjaProjectile.RenderEffects) return null;
        return target.TryGetComponent(out OverheatStatusIcon existing) ? existing : target.gameObject.AddComponent<OverheatStatusIcon>();
    }

    public static void ApplyRemotePlasma(PracticeTarget target, float remaining)
    {
        var status = target != null ? target.GetComponent<OverheatStatusIcon>() : null;
        // A report of no time left creates nothing on a mech that has no icon yet.
        if (status == null && remaining > 0f) status = Ensure(target);
        if (status == null) return;
        status.remote = true;
        status.deployment = target.DeploymentId;
        // Unscaled time keeps the icon's lifetime independent of Time.timeScale. A negative
        // remaining clamps to 0 and hides the icon at once.
        status.remoteUntil = Time.unscaledTime + Mathf.Max(0f, remaining);
    }

    public void ApplyLocalPlasma(ForjaPlasma source) => plasma = source;

    void Awake() => actor = GetComponent<PracticeTarget>();

    void Create() => icon = StatusIconQuad.Create(actor, MechStatusKind.Overheat, "OverheatIndicator/OverheatRed",
        "Sobrecalentamiento · indicador compartido", "Indicador sobrecalentamiento rojo", ref sharedMesh, ref sharedMaterial);

    void LateUpdate()
    {
        // Once a remote report has arrived, local plasma is never checked again. A Prisma block
        // still shows the icon either way.
        bool show = actor != null && actor.IsAlive &&
            (GetComponent<PrismaOverheat>() is PrismaOverheat heat && heat.Blocks(0) ||
             (remote ? deployment == actor.DeploymentId && Time.unscaledTime < remoteUntil : plasma != null && plasma.Stacks > 0));
        // The icon is built lazily. If resources are missing, Create returns null and is retried
        // on each shown frame.
        if (show && icon == null) Create();
        if (icon == null) return;
        if (icon.gameObject.activeSelf != show) icon.gameObject.SetActive(show);
    }
}

/// <summary>Cuadro del indicador de estado sobre el mecha (sobrecalentamiento, congelación): textura propia, malla y
/// material compartidos por cada clase de indicador.</summary>
static class StatusIconQuad
{
    public static Transform Create(PracticeTarget actor, MechStatusKind kind, string texturePath, string meshName, string objectName,
        ref Mesh sharedMesh, ref Material sharedMaterial)
    {
        // The refs point to the caller's statics, so each indicator class builds its material and
        // mesh once. A missing texture or shader returns null before the mesh is made.
        if (sharedMaterial == null)
        {
            var texture = Resources.Load<Texture2D>(texturePath);
            var shader = Resources.Load<Shader>("OverheatIndicator/OverheatStatus");
            if (texture == null || shader == null) return null;
            sharedMaterial = new Material(shader) { mainTexture = texture };
        }
        if (sharedMesh == null)
        {
            sharedMesh = new Mesh { name = meshName };
            sharedMesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            sharedMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            sharedMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            sharedMesh.RecalculateBounds();
            // Passing true frees the CPU copy, so the shared mesh can no longer be read or edited
            // afterwards.
            sharedMesh.UploadMeshData(true);
        }
        // Layer 2 is Unity's Ignore Raycast layer.
        var go = new GameObject(objectName) { layer = 2 };
        var icon = go.transform;
        icon.SetParent(actor.transform, false);
        icon.localScale = Vector3.one * 1.05f;
        go.AddComponent<MeshFilter>().sharedMesh = sharedMesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = sharedMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        MechStatusIconLayout.Register(actor, kind, icon);
        return icon;
    }
}
