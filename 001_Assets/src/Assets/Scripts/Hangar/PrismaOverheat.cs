/*
 * Turns the continuous seconds a Prisma hit has lasted into a 0..1 heat value, and blocks for
 * CoolingSeconds once the threshold is reached. LateUpdate cools the heat and clears it when the
 * owning PracticeTarget dies or changes deployment. CaptureVisual and ApplyRemoteVisual move heat,
 * point and remaining block time through a BattlePrismaHeat snapshot. Overlay copies of the
 * object's meshes share one heat material and are destroyed with the component.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class PrismaOverheat : MonoBehaviour
{
    public const float Threshold = 5f, CoolingSeconds = 5f;
    /// <summary>
    /// Holds the Time.time until which Blocks reports true; it is 0 after Clear.
    /// </summary>
    public float Until;
    public int Side;
    readonly List<Renderer> overlays = new List<Renderer>(); readonly List<Renderer> sources = new List<Renderer>();
    Material heatMaterial;
    Vector3 localPoint;
    float heat, lastHit;
    PracticeTarget owner;
    int deployment;
    /// <summary>
    /// Energy above 10 overheats after 5 s of continuous hits; 10 or below overheats after 3 s.
    /// </summary>
    public static float ThresholdFor(int energy) { return energy > 10 ? Threshold : 3f; }
    public bool Blocks(int side) { return Time.time < Until; }
    public static bool Blocked(Component weapon) { PrismaOverheat heatState = weapon.GetComponentInParent<PrismaOverheat>(); return heatState != null && heatState.Blocks(0); }
    public void Hit(Vector3 point, float continuousSeconds, float threshold = Threshold)
    {
        if (owner == null) { owner = GetComponent<PracticeTarget>(); deployment = owner == null ? 0 : owner.DeploymentId; }
        // A changed DeploymentId drops heat and blocking carried over from the earlier deployment.
        if (owner != null && owner.DeploymentId != deployment) { Clear(); deployment = owner.DeploymentId; }
        localPoint = transform.InverseTransformPoint(point); lastHit = Time.time;
        // With threshold 5, 2.5 s gives heat .5. From 5 s on, heat is 1 and every further hit
        // pushes Until to 5 s past now.
        heat = Mathf.Clamp01(continuousSeconds / threshold);
        if (continuousSeconds >= threshold) Until = Time.time + CoolingSeconds;
        if (ForjaProjectile.RenderEffects && heatMaterial == null) CreateVisual();
        if (Blocks(0)) OverheatStatusIcon.Ensure(owner);
        UpdateVisual();
    }
    public BattlePrismaHeat CaptureVisual(int pilot)
    {
        // Returns nothing when heat is negligible and no block remains.
        if (heat <= .001f && Until <= Time.time) return null;
        return new BattlePrismaHeat { pilot = pilot, deployment = owner == null ? 0 : owner.DeploymentId,
            point = transform.TransformPoint(localPoint), heat = heat, blocked = Mathf.Max(0f, Until - Time.time) };
    }
    public void ApplyRemoteVisual(BattlePrismaHeat state)
    {
        owner = GetComponent<PracticeTarget>(); deployment = owner == null ? 0 : owner.DeploymentId;
        localPoint = transform.InverseTransformPoint(state.point); heat = Mathf.Clamp01(state.heat);
        // The remaining block time is re-anchored to the local clock rather than copied as an
        // absolute time.
        lastHit = Time.time; Until = Time.time + Mathf.Max(0f, state.blocked);
        if (ForjaProjectile.RenderEffects && heatMaterial == null) CreateVisual();
        if (Blocks(0)) OverheatStatusIcon.Ensure(owner);
        UpdateVisual();
    }
    void CreateVisual()
    {
        heatMaterial = new Material(Resources.Load<Shader>("Prisma/PrismaHeat"));
        foreach (Renderer source in GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh = null; Renderer overlay = null;
            if (source is SkinnedMeshRenderer skin) mesh = skin.sharedMesh;
            else if (source is MeshRenderer) mesh = source.GetComponent<MeshFilter>()?.sharedMesh;
            // Skips renderers without a mesh and existing overlays, which are marked with
            // PrismaHeatOverlay.
            if (mesh == null || source.GetComponent<PrismaHeatOverlay>() != null) continue;
            GameObject go = new GameObject("Calor de impacto Prisma"); go.layer = source.gameObject.layer;
            go.transform.SetParent(source.transform, false); go.AddComponent<PrismaHeatOverlay>();
            if (source is SkinnedMeshRenderer sourceSkin)
            {
                SkinnedMeshRenderer duplicate = go.AddComponent<SkinnedMeshRenderer>(); duplicate.sharedMesh = mesh;
                // Sharing the source's bones makes the overlay deform with the animated mesh.
                duplicate.bones = sourceSkin.bones; duplicate.rootBone = sourceSkin.rootBone;
                duplicate.localBounds = sourceSkin.localBounds; overlay = duplicate;
            }
            else { go.AddComponent<MeshFilter>().sharedMesh = mesh; overlay = go.AddComponent<MeshRenderer>(); }
            Material[] materials = new Material[mesh.subMeshCount];
            for (int i = 0; i < materials.Length; i++) materials[i] = heatMaterial;
            overlay.sharedMaterials = materials; overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; overlay.receiveShadows = false;
            // sources and overlays stay index-aligned so UpdateVisual can mirror each source's
            // state onto its overlay.
            sources.Add(source); overlays.Add(overlay);
        }
    }
    void UpdateVisual()
    {
        if (heatMaterial == null) return;
        heatMaterial.SetVector("_Point", transform.TransformPoint(localPoint));
        // The radius grows from .12 at no heat to 1.5 at full heat, so heat .5 gives .81.
        heatMaterial.SetFloat("_Radius", Mathf.Lerp(.12f, 1.5f, heat)); heatMaterial.SetFloat("_Heat", heat);
        for (int i = 0; i < overlays.Count; i++)
            if (overlays[i] != null) { overlays[i].enabled = heat > .001f && sources[i] != null && sources[i].enabled;
                overlays[i].forceRenderingOff = sources[i] != null && sources[i].forceRenderingOff; }
    }
    void LateUpdate()
    {
        if (owner != null && (!owner.IsAlive || owner.DeploymentId != deployment)) { Clear(); deployment = owner.DeploymentId; }
        // Cooling starts 0.1 s after the last hit and removes 1 heat per CoolingSeconds, so full
        // heat fades in 5 s.
        if (Time.time - lastHit > .1f) heat = Mathf.MoveTowards(heat, 0f, Time.deltaTime / CoolingSeconds);
        if (Blocks(0)) OverheatStatusIcon.Ensure(owner);
        UpdateVisual();
    }
    void Clear() { Until = 0f; heat = 0f; }
    void OnDisable() { Clear(); UpdateVisual(); }
    void OnDestroy()
    {
        foreach (Renderer overlay in overlays) if (overlay != null) Destroy(overlay.gameObject);
        if (heatMaterial != null) Destroy(heatMaterial);
    }
}
public sealed class PrismaHeatOverlay : MonoBehaviour { }
