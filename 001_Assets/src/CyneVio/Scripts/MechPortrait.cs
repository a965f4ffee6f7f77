/*
 * Produces offscreen preview images of a mech. It copies the mech's visible meshes onto a hidden
 * stage on layer 30 far from the scene, renders that layer with its own orthographic camera and
 * directional light into a temporary render texture, and reads the result back into a Texture2D.
 * CreateModel builds the stage and returns it in a Model; that Model owns the meshes it created
 * and, after FreezeMaterials, its material copies, and Dispose releases them. RenderEquipment
 * calls CreateModel and frames the stage's bounds. It clears layer 30 from every scene light's
 * mask, renders, then destroys its temporary objects and restores the masks. Render is the
 * whole-mech shorthand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Renders a mech into a texture from a temporary clone placed away from the
/// hangar, with its own camera and light, all released afterwards.
/// </summary>
public static class MechPortrait
{
    /// <summary>
    /// Holds a stage from CreateModel plus the objects created for it; whoever keeps a Model must
    /// Dispose it to free them.
    /// </summary>
    public sealed class Model : IDisposable
    {
        public GameObject Stage;
        /// <summary>
        /// Only meshes created by CreateModel. Meshes taken from MeshFilters are shared and are not
        /// listed, so Dispose leaves them alone.
        /// </summary>
        public List<Mesh> Baked;

        // Give every clone renderer its own copy of each material so the
        // preview never edits the shared assets.
        public void FreezeMaterials()
        {
            // Maps each source material to its single copy, so a material used by several
            // renderers or slots is copied only once. The clones that shared it then keep sharing
            // the copy.
            Dictionary<Material, Material> replacements = new Dictionary<Material, Material>();
            foreach (Renderer renderer in Stage.GetComponentsInChildren<Renderer>(true))
            {
                // The array is edited in place and assigned back at the end; null slots are left
                // as they are.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material source = materials[i];
                    if (source == null) continue;
                    if (!replacements.TryGetValue(source, out Material copy))
                    {
                        copy = new Material(source);
                        replacements.Add(source, copy);
                        // Recorded so Dispose can destroy the copies.
                        ownedMaterials.Add(copy);
                    }
                    materials[i] = copy;
                }
                renderer.sharedMaterials = materials;
            }
        }

        public void Dispose()
        {
            if (Stage != null)
            {
                // Deactivating first hides the stage at once, because in play mode Destroy only
                // takes effect later. Nulling and clearing the lists let a second Dispose run
                // without destroying anything twice.
                Stage.SetActive(false);
                Release(Stage);
                Stage = null;
            }
            foreach (Mesh mesh in Baked) Release(mesh);
            Baked.Clear();
            foreach (Material material in ownedMaterials) Release(material);
            ownedMaterials.Clear();
        }

        private readonly List<Material> ownedMaterials = new List<Material>();
    }

    private static void Release(UnityEngine.Object value)
    {
        // Destroy is deferred and meant for play mode; edit mode needs DestroyImmediate.
        if (Application.isPlaying) UnityEngine.Object.Destroy(value);
        else UnityEngine.Object.DestroyImmediate(value);
    }

    public static Texture2D Render(Transform mech)
    {
        // Uses the mech itself as the only root, with no focus, zoom 1 and nothing excluded.
        return RenderEquipment(mech, new Transform[] { mech }, null, 1f, null);
    }

    public static Model CreateModel(Transform mech, Transform[] roots, Transform[] excluded = null,
                                    bool bakeSkin = false)
    {
        List<Mesh> baked = new List<Mesh>();
        // The stage sits far from the hangar so the clone never overlaps the scene.
        GameObject stage = new GameObject("Estudio de retrato");
        // At (1000, 0, 1000) the clones stay clear of the hangar geometry.
        stage.transform.position = new Vector3(1000f, 0f, 1000f);
        // Cloning runs inside the scope returned by BallPropulsionVisual.Preview, which is
        // disposed once every renderer has been copied.
        using (BallPropulsionVisual.Preview(roots))
        {
        foreach (Transform root in roots)
          if (root != null)
            foreach (Renderer source in root.GetComponentsInChildren<Renderer>(true))
            {
                // IsChildOf also returns true for ex itself, so an excluded transform drops its
                // own renderers as well as its descendants'.
                bool excludedShield = false;
                if (excluded != null)
                    foreach (Transform ex in excluded)
                        if (ex != null && source.transform.IsChildOf(ex)) excludedShield = true;
                if (excludedShield) continue;
                // The source renderer may remain disabled below it; duplicating it anyway would
                // resurrect a deliberately disabled shield/equipment detail.
                bool inactive = false;
                // Checks activeSelf from the renderer up to, but not including, root, so an
                // inactive root is still copied. A renderer's enabled flag is not checked.
                for (Transform parent = source.transform; parent != null && parent != root; parent = parent.parent)
                    if (!parent.gameObject.activeSelf) { inactive = true; break; }
                if (inactive) continue;
                MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
                SkinnedMeshRenderer skinned = source as SkinnedMeshRenderer;
                // Only MeshFilter-based and skinned renderers are copied; other renderer types are
                // skipped.
                if (sourceFilter == null && skinned == null) continue;
            GameObject clone = new GameObject(source.name);
                // Layer 30 is the only layer the portrait camera and key light see.
                clone.layer = 30;
                clone.transform.SetParent(stage.transform, false);
                // Placing each clone relative to the mech makes the stage origin stand in for the
                // mech's pivot. The stage is unrotated, so the world rotation equals the local
                // one.
                clone.transform.localPosition = mech.InverseTransformPoint(source.transform.position);
                clone.transform.rotation = Quaternion.Inverse(mech.rotation) * source.transform.rotation;
                clone.transform.localScale = source.transform.lossyScale;
                Mesh mesh;
                // BakeMesh captures the current pose in the renderer's own space, so the transform
                // set above still applies.
                if (skinned != null && bakeSkin)
                {
                    mesh = new Mesh { name = skinned.name + " - pose para hangar" };
                    skinned.BakeMesh(mesh);
                    baked.Add(mesh);
                }
                else if (skinned != null)
                {
                    // Without baking, a copy of the bind-pose mesh is skinned by hand using the
                    // bones' current transforms.
                    mesh = UnityEngine.Object.Instantiate(skinned.sharedMesh);
                    baked.Add(mesh);
                    Vector3[] vertices = mesh.vertices;
                    Vector3[] normals = mesh.normals;
                    BoneWeight[] weights = mesh.boneWeights;
                    Matrix4x4[] binds = mesh.bindposes;
                    // The clone sits beside (not inside) the mech. Use the
                    // mesh's bind poses, but express each bone in the
                    // mech's local space.
                    Matrix4x4[] localBind = new Matrix4x4[skinned.bones.Length];
                    for (int i = 0; i < localBind.Length; i++)
                        localBind[i] = mech.worldToLocalMatrix * skinned.bones[i].localToWorldMatrix * binds[i];
                    // Linear blend skinning over four weights. For example, weights 0.75 on bone A
                    // and 0.25 on bone B give 0.75·A(v) + 0.25·B(v). Normals use MultiplyVector,
                    // which ignores translation, and are renormalised.
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        BoneWeight w = weights[i]; Vector3 v = vertices[i]; Vector3 n = normals[i];
                        vertices[i] =
                            localBind[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 +
                            localBind[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1 +
                            localBind[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2 +
                            localBind[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
                        normals[i] = (localBind[w.boneIndex0].MultiplyVector(n) * w.weight0 +
                                      localBind[w.boneIndex1].MultiplyVector(n) * w.weight1 +
                                      localBind[w.boneIndex2].MultiplyVector(n) * w.weight2 +
                                      localBind[w.boneIndex3].MultiplyVector(n) * w.weight3).normalized;
                    }
                    // Bounds must be recalculated because the vertices moved; the framing step
                    // reads renderer bounds.
                    mesh.vertices = vertices; mesh.normals = normals; mesh.RecalculateBounds();
                    // Sample each submesh's winding against its normals and
                    // flip it when the skinning left it mirrored.
                    for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                    {
                        int[] triangles = mesh.GetTriangles(submesh);
                        int parity = 0;
                        // The step samples about 100 triangles. For 9000 indices the step is
                        // (9000/300)·3 = 90, giving 100 samples; below 300 indices the step is 3,
                        // so every triangle is checked.
                        for (int t = 0; t < triangles.Length; t += Mathf.Max(3, (triangles.Length / 300) * 3))
                        {
                            int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                            float cross = Vector3.Dot(Vector3.Cross(vertices[b] - vertices[a],
                                vertices[c] - vertices[a]), normals[a] + normals[b] + normals[c]);
                            // The edge cross product points along the normals when the winding
                            // matches them. Near-zero products from degenerate triangles are
                            // ignored, and the sign of the tally decides.
                            if (Mathf.Abs(cross) > 0.0000001f) parity += cross > 0f ? 1 : -1;
                        }
                        if (parity < 0)
                        {
                            // Swapping the first two indices of every triangle reverses the
                            // winding of the whole submesh.
                            for (int t = 0; t < triangles.Length; t += 3)
                            {
                                int swap = triangles[t];
                                triangles[t] = triangles[t + 1];
                                triangles[t + 1] = swap;
                            }
                            mesh.SetTriangles(triangles, submesh);
                        }
                    }
                    // The vertices already carry the mech-space placement, so an identity
                    // transform keeps it from being applied twice.
                    clone.transform.localPosition = Vector3.zero;
                    clone.transform.localRotation = Quaternion.identity;
                    clone.transform.localScale = Vector3.one;
                }
                else mesh = sourceFilter.sharedMesh;
            clone.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = clone.AddComponent<MeshRenderer>();
                // The clone shares the source materials until FreezeMaterials replaces them.
                renderer.sharedMaterials = source.sharedMaterials;
                // The whole-renderer property block is copied first. Per-material blocks are then
                // added only where non-empty, so per-instance overrides on the source also appear
                // on the clone.
                MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();
                source.GetPropertyBlock(propertyBlock);
                renderer.SetPropertyBlock(propertyBlock);
                for (int material = 0; material < source.sharedMaterials.Length; material++)
                {
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    source.GetPropertyBlock(block, material);
                    if (!block.isEmpty) renderer.SetPropertyBlock(block, material);
                }
            }
        }
        // Returned inactive so scene cameras never draw it; the caller activates it.
        stage.SetActive(false);
        return new Model { Stage = stage, Baked = baked };
    }

    public static Texture2D RenderEquipment(Transform mech, Transform[] roots, Transform focus = null,
                                            float zoom = 1f, Transform[] excluded = null, bool bakeSkin = false,
                                            bool frontFacing = false, bool rearFacing = false,
                                            bool topFacing = false)
    {
        Model model = CreateModel(mech, roots, excluded, bakeSkin);
        GameObject stage = model.Stage;
        stage.SetActive(true);
        List<Mesh> baked = model.Baked;

        GameObject camObject = new GameObject("Camara de retrato");
        Camera camera = camObject.AddComponent<Camera>();
        // Disabled, so the camera renders only on the explicit Render call below.
        camera.enabled = false;
        camera.cullingMask = 1 << 30;
        // A transparent background lets the menu card show through the portrait.
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0, 0, 0, 0);
        camera.fieldOfView = 34f;
        camera.allowHDR = false;
        camera.allowMSAA = true;
        // A 4:5 aspect matches the 1024×1280 target.
        camera.aspect = 4f / 5f;

        Renderer[] meshes = stage.GetComponentsInChildren<Renderer>();
        // With no active renderers, this falls back to a 1-unit cube 2 m above the stage origin.
        Bounds b = new Bounds(stage.transform.position + Vector3.up * 2f, Vector3.one);
        if (meshes.Length > 0) { b = meshes[0].bounds; foreach (Renderer r in meshes) b.Encapsulate(r.bounds); }
        camera.orthographic = true; camera.farClipPlane = Mathf.Max(100f, b.size.magnitude * 5f);
        // Direction priority is top, then rear, then front, then an oblique default. The distance
        // is the bounds diagonal × 2 + 5; bounds of size (2, 3, 2) give about 4.12 × 2 + 5 ≈ 13.2
        // m.
        camera.transform.position = b.center + (topFacing ? Vector3.up :
                                                rearFacing ? Vector3.back :
                                                             frontFacing ? Vector3.forward : new Vector3(5f, 3.2f, 9f).normalized) * (b.size.magnitude * 2f + 5f);
        // A top view uses forward as its up vector, because world up would be parallel to the view
        // direction.
        camera.transform.LookAt(b.center, topFacing ? Vector3.forward : Vector3.up);
        float vertical = 0;
        // Each index bit picks the sign of one axis, so the loop visits all eight bounds corners
        // in camera space. Horizontal offsets are divided by the aspect so they compare as
        // half-heights. For example, x = 2 at aspect 0.8 counts as 2.5, and the 6% margin makes
        // 2.65.
        for (int i = 0; i < 8; i++)
        {
            Vector3 p = b.center + Vector3.Scale(b.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            Vector3 lp = camera.transform.InverseTransformPoint(p);
            vertical = Mathf.Max(vertical, Mathf.Abs(lp.y), Mathf.Abs(lp.x) / camera.aspect);
        }
        camera.orthographicSize = Mathf.Max(0.5f, vertical * 1.06f);
        if (focus != null)
        {
            // Maps the focus point onto the stage the same way the clones were placed. The camera
            // then slides by the offset from the bounds centre and keeps its viewing distance.
            Vector3 target = stage.transform.position + mech.InverseTransformPoint(focus.position);
            Vector3 delta = target - b.center; camera.transform.position += delta;
            camera.transform.LookAt(target);
        }
        // Zoom 2 halves the visible height. Values below 0.1 count as 0.1.
        camera.orthographicSize /= Mathf.Max(0.1f, zoom);

        // Keep the scene's lights off the portrait layer while it renders.
        Light[] hangarLights = UnityEngine.Object.FindObjectsByType<Light>();
        // The original masks are saved so they can be restored after rendering; until then scene
        // lights skip the clones, leaving the key light as their only light.
        int[] masks = new int[hangarLights.Length];
        for (int l = 0; l < hangarLights.Length; l++)
        {
            masks[l] = hangarLights[l].cullingMask;
            hangarLights[l].cullingMask &= ~(1 << 30);
        }
        GameObject lightObject = new GameObject("Luz de estudio");
        Light key = lightObject.AddComponent<Light>();
        key.type = LightType.Directional;
        key.intensity = 1.05f;
        key.cullingMask = 1 << 30;
        key.transform.rotation = Quaternion.Euler(35f, -145f, 0f);

        // 24-bit depth and 4× MSAA at the same 1024×1280 size as the output.
        RenderTexture rt = RenderTexture.GetTemporary(new RenderTextureDescriptor(
            1024, 1280, RenderTextureFormat.ARGB32, 24) { msaaSamples = 4 });
        // The previous active texture is restored afterwards, because ReadPixels reads from
        // whatever render texture is active.
        RenderTexture previous = RenderTexture.active;
        camera.targetTexture = rt; camera.Render();
        RenderTexture.active = rt;
        Texture2D image = new Texture2D(1024, 1280, TextureFormat.RGBA32, false);
        image.ReadPixels(new Rect(0, 0, 1024, 1280), 0, 0); image.Apply();
        image.filterMode = FilterMode.Bilinear; image.anisoLevel = 4;
        RenderTexture.active = previous;
        // The camera's target is cleared before the temporary texture goes back to the pool.
        camera.targetTexture = null; RenderTexture.ReleaseTemporary(rt);

        // Deactivating before the deferred destroys keeps these objects out of any further
        // rendering this frame.
        stage.SetActive(false);
        lightObject.SetActive(false);
        foreach (Mesh mesh in baked) Release(mesh);
        Release(stage);
        Release(camObject);
        Release(lightObject);
        for (int l = 0; l < hangarLights.Length; l++)
            if (hangarLights[l] != null) hangarLights[l].cullingMask = masks[l];
        return image;
    }
}
