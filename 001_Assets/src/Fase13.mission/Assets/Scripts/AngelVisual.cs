/*
 * Loads the textured body and weapon prefabs from Resources, gives them shared materials, and
 * keeps them placed on a moving owner. Create instantiates a prefab; for the body, it wraps the
 * clone in a container and hands it to JalvaTecGait.Build for skinning. FitWeapon scales a weapon
 * and records its seat point in a JalvaTecMount. Each frame, JalvaTecPose (order 100) first aligns
 * the visual to its owner and aims the upper body, then JalvaTecGait (order 150) poses the legs.
 * JalvaTecMount (order 200) runs last and shifts each weapon so its seat lands on the current
 * shoulder socket.
 */
using System;
using UnityEngine;

/// <summary>
/// Carga desde Resources la silueta Tripo texturada del Angel y sus armas.
/// </summary>
public static class JalvaTecModel
{
    /// <summary>
    /// Both materials are created lazily and cached statically, so every body and weapon shares
    /// them.
    /// </summary>
    private static Material original;
    private static Material bodySurface;

    /// <summary>Escala el arma a su hueco y la asienta en el socket del hombro.</summary>
    public static void FitWeapon(Transform anchor, int side, bool hangBelow = false)
    {
        // Includes inactive children. Renderers without a mesh are skipped, and if none has a mesh
        // the method returns without changing anything.
        MeshRenderer[] meshes = anchor.GetComponentsInChildren<MeshRenderer>(true);
        if (meshes.Length == 0) return;
        Bounds bounds = default; bool first = true;
        foreach (MeshRenderer visual in meshes)
        {
            Mesh mesh = visual.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            // Takes the eight corners of each mesh's local box into the anchor's own space, so the
            // combined box does not depend on the anchor's current scale.
            for (int n = 0; n < 8; n++)
            {
                Vector3 corner = mesh.bounds.center + Vector3.Scale(mesh.bounds.extents,
                    new Vector3((n & 1) == 0 ? -1 : 1, (n & 2) == 0 ? -1 : 1, (n & 4) == 0 ? -1 : 1));
                Vector3 local = anchor.InverseTransformPoint(visual.transform.TransformPoint(corner));
                if (first) { bounds = new Bounds(local, Vector3.zero); first = false; }
                else bounds.Encapsulate(local);
            }
        }
        if (first) return;
        // The uniform scale is the largest that fits the box within 0.58 wide, 0.65 tall and 1.15
        // deep. The 0.001 floor avoids dividing by zero on a flat side. A box of 1.16 × 0.5 × 1.15
        // gives min(0.5, 1.0, 1.3) = 0.5.
        float fit = Mathf.Min(0.58f / Mathf.Max(0.001f, bounds.size.x),
            1.15f / Mathf.Max(0.001f, bounds.size.z));
        fit = Mathf.Min(fit, 0.65f / Mathf.Max(0.001f, bounds.size.y));
        anchor.localScale = Vector3.one * fit;
        // The seat is the centre of the box's bottom face, or of its top face when the weapon
        // hangs below. Subtracting it times the scale places that point 2.25 below the socket.
        Vector3 handle = new Vector3(bounds.center.x, hangBelow ? bounds.max.y : bounds.min.y, bounds.center.z);
        anchor.localPosition = AngelEspectroR7Model.Socket(side) - Vector3.up * 2.25f - handle * fit;
        // Repeated calls reuse the existing mount. Seat stays in the anchor's local units, so the
        // mount can locate it with TransformPoint each frame.
        JalvaTecMount mount = anchor.GetComponent<JalvaTecMount>();
        if (mount == null) mount = anchor.gameObject.AddComponent<JalvaTecMount>();
        mount.Side = side;
        mount.Seat = handle;
    }

    public static GameObject Create(Transform parent, bool weapon, int side = 0)
    {
        string path = "JalvaTec/" + (weapon ? (side == 0 ? "StarBreaker_L" : "StarBreaker_R") : "Angel_Cuerpo");
        // A missing prefab throws rather than returning null.
        GameObject source = Resources.Load<GameObject>(path);
        if (source == null) throw new InvalidOperationException("Falta " + path);
        GameObject clone = UnityEngine.Object.Instantiate(source, parent, false);
        clone.name = weapon ? "StarBreaker Tripo R3" : "Angel propio R7";
        clone.transform.localRotation = Quaternion.identity;
        // The two-sided body material below is cloned from this one, so this material must be
        // created first.
        if (original == null)
        {
            original = new Material(Resources.Load<Shader>("JalvaTec/TripoPaint")) { name = "JalvaTec_TexturaOriginal" };
            original.mainTexture = Resources.Load<Texture2D>("JalvaTec/BaseColor");
            original.SetTexture("_BumpMap", Resources.Load<Texture2D>("JalvaTec/Normal"));
            original.SetTexture("_RM", Resources.Load<Texture2D>("JalvaTec/RoughMetal"));
            original.SetTexture("_PaintMask", Resources.Load<Texture2D>("JalvaTec/PaintMask"));
        }
        // El cuerpo usa una copia del material sin culling para que se vean
        // ambas caras de sus paneles.
        if (!weapon && bodySurface == null)
        {
            bodySurface = new Material(original) { name = "JalvaTec_ArmaduraDosCaras" };
            bodySurface.SetFloat("_Cull", 0f);
        }
        // Every object in the clone, inactive ones included, is moved to layer 8, and every
        // renderer's material is replaced.
        foreach (Transform child in clone.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 8;
        foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            renderer.sharedMaterial = weapon ? original : bodySurface;
        // The body is wrapped in a new container, which is returned in its place. Build adds the
        // skinned version there and deactivates the loaded clone.
        if (!weapon)
        {
            GameObject body = new GameObject("Angel propio R7");
            body.transform.SetParent(parent, false);
            clone.transform.SetParent(body.transform, false);
            JalvaTecGait.Build(body, clone);
            return body;
        }
        return clone;
    }
}

/// <summary>Mantiene el arma asentada en el socket del hombro.</summary>
[DefaultExecutionOrder(200)]
public sealed class JalvaTecMount : MonoBehaviour
{
    public int Side;
    public Vector3 Seat;
    private Transform hull;
    private JalvaTecGait gait;

    /// <summary>
    /// The hull search runs only while nothing named DeathAngel visual has been found under the
    /// root, so it repeats every frame until it succeeds.
    /// </summary>
    public void Sync()
    {
        if (hull == null)
            foreach (Transform candidate in transform.root.GetComponentsInChildren<Transform>(true))
                if (candidate.name == "DeathAngel visual")
                {
                    hull = candidate;
                    gait = hull.GetComponentInChildren<JalvaTecGait>();
                    break;
                }
        if (hull != null)
        {
            // Prefers the gait's socket, which follows the posed upper body. Without a gait, the
            // fixed socket in hull space is used.
            Vector3 target = gait != null ? gait.SocketWorld(Side) : hull.TransformPoint(AngelEspectroR7Model.Socket(Side));
            // Only the position changes: the offset moves the seat point onto the target and
            // leaves rotation and scale as they are.
            transform.position += target - transform.TransformPoint(Seat);
        }
    }

    private void LateUpdate() { Sync(); }
}

[DefaultExecutionOrder(100)]
public sealed class JalvaTecPose : MonoBehaviour
{
    private PracticeTarget owner;
    private JalvaTecGait gait;

    public void Sync()
    {
        // Copies the owner's position and turns to its facing flattened onto the ground. A
        // near-vertical facing keeps the previous rotation.
        if (owner == null) owner = GetComponentInParent<PracticeTarget>();
        if (owner == null) return;
        transform.position = owner.transform.position;
        Vector3 flat = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up);
        if (flat.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
        if (gait == null) gait = GetComponentInChildren<JalvaTecGait>();
        // The upper body is aimed along the parent's flattened forward, which can differ from the
        // owner's facing. JalvaTecGait runs later and preserves this rotation.
        Vector3 torso = Vector3.ProjectOnPlane(transform.parent.forward, Vector3.up);
        if (gait != null && torso.sqrMagnitude > 0.001f)
            gait.AimUpperBody(Quaternion.LookRotation(torso, Vector3.up));
    }

    // Repite la pose tras el movimiento publicado, antes de renderizar.
    private void LateUpdate() { Sync(); }
}
