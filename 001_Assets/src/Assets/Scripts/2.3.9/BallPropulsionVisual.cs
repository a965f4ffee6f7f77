/*
 * Adds glowing reactor cores, downward hover jets and cyan eye emission to the Ball body, then
 * animates them from the linked ability and health. Initialize must run first: it builds the
 * shared static materials once through EnsureAssets, swaps emissive copies into the materials of
 * large meshes via IlluminateEyes, creates two emissive spheres, and adds one plume per entry in
 * the BallHoverSeats239 JSON resource. LateUpdate then calls Refresh each frame, and Refresh does
 * nothing until Initialize has filled charge. Preview forces the armed look on every initialized
 * instance under the given roots. The handle it returns restores the earlier property blocks, jet
 * activity and scales when disposed.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Cohetes de fusion nuclear y núcleo turquesa al fondo de Ball.</summary>
public sealed class BallPropulsionVisual : MonoBehaviour
{
    /// <summary>
    /// One hover jet seat as JsonUtility reads it: a local position, and Long selects base length
    /// 0.2 instead of 0.1.
    /// </summary>
    [System.Serializable]
    class Nozzle
    {
        public float x, y, z;
        public bool Long;
    }

    /// <summary>
    /// JsonUtility cannot parse a top-level array, so the JSON must be an object holding an Items
    /// array.
    /// </summary>
    [System.Serializable] class NozzleSet { public Nozzle[] Items; }
    OctopusAbility ability;
    PracticeTarget health;
    /// <summary>
    /// The two core renderers; null until Initialize runs, and Refresh and PreviewState use that
    /// null to skip the instance.
    /// </summary>
    Renderer[] charge;
    Transform[] jets;
    /// <summary>
    /// Base Z scale per jet, kept so Refresh scales from it each frame instead of compounding on
    /// the last frame's scale.
    /// </summary>
    float[] jetLengths;
    /// <summary>
    /// Shared by every instance and created once by EnsureAssets.
    /// </summary>
    static Material metal, glow;
    static Mesh rim;
    /// <summary>
    /// Keyed by the original material, so each source texture is scanned only once; litPixels holds
    /// the matching count of lit mask pixels.
    /// </summary>
    static readonly Dictionary<Material, Material> litMaterials =
        new Dictionary<Material, Material>();
    static readonly Dictionary<Material, int> litPixels =
        new Dictionary<Material, int>();

    public void Initialize(OctopusAbility source)
    {
        ability = source;
        health = GetComponentInParent<PracticeTarget>();
        EnsureAssets();
        IlluminateEyes();
        // Vertical offset added to the cores and to every nozzle position; BallRearArmor.Add uses
        // the same value for its parts.
        var rearY = 0.46875003f;
        charge = new Renderer[2];
        for (var i = 0; i < 2; i++)
        {
            // Core 0 sits at +Z and is named front; core 1 sits at -Z and is named rear.
            var z = i == 0 ? 1f : -1f;
            var reactor = Part("Ball · núcleo de energía " + (i == 0 ? "frontal" : "trasero"),
                PrimitiveType.Sphere,
                new Vector3(0f, 1.65f + rearY, z * 1.422f), new Vector3(0.22f, 0.22f, 0.06f), glow);
            charge[i] = reactor;
        }
        var asset = Resources.Load<TextAsset>("BallHoverSeats239");
        var nozzles = JsonUtility.FromJson<NozzleSet>(asset.text).Items;
        jets = new Transform[nozzles.Length];
        jetLengths = new float[nozzles.Length];
        for (var i = 0; i < nozzles.Length; i++)
        {
            var n = nozzles[i];
            var position = new Vector3(n.x, n.y + rearY, n.z);
            jets[i] = BallHoverPlume.Create(transform);
            jets[i].name = "Ball · propulsor inferior " + i;
            jets[i].localPosition = position;
            // With down as the look direction, each plume's local +Z points straight down, so the
            // Z scale sets how far the plume reaches below the body.
            jets[i].localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            jetLengths[i] = n.Long ? 0.2f : 0.1f;
            jets[i].localScale = new Vector3(0.32f, 0.32f, jetLengths[i]);
        }
    }

    /// <summary>
    /// Creates a primitive child on layer 8 with shadows off. Destroy only removes the collider at
    /// the end of the frame, so it is disabled first to take it out of physics at once.
    /// </summary>
    Renderer Part(string name, PrimitiveType shape, Vector3 pos, Vector3 scale, Material material)
    {
        var go = GameObject.CreatePrimitive(shape);
        go.name = name;
        go.layer = 8;
        go.transform.SetParent(transform, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        var collider = go.GetComponent<Collider>();
        collider.enabled = false;
        Destroy(collider);
        var renderer = go.GetComponent<Renderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return renderer;
    }

    /// <summary>
    /// The metal null check makes every call after the first return early. The rim is a torus of 32
    /// rings by 8 sides, with major radius 1 and tube radius 0.13.
    /// </summary>
    static void EnsureAssets()
    {
        if (metal != null) return;
        metal = new Material(Shader.Find("Standard")) { name = "Ball · titanio de toberas", color = new Color(0.19f, 0.24f, 0.25f) };
        metal.SetFloat("_Metallic", 0.85f); metal.SetFloat("_Glossiness", 0.7f);
        glow = new Material(Shader.Find("Standard")) { name = "Ball · energía turquesa", color = new Color(0.015f, 0.28f, 0.27f) };
        glow.EnableKeyword("_EMISSION");
        glow.SetColor("_EmissionColor", new Color(0.02f, 1.8f, 1.55f));
        const int rings = 32, sides = 8;
        var v = new Vector3[rings * sides];
        var tri = new int[rings * sides * 6];
        var n = 0;
        for (var a = 0; a < rings; a++)
        {
            for (var b = 0; b < sides; b++)
            {
                var θ = a * Mathf.PI * 2 / rings;
                var φ = b * Mathf.PI * 2 / sides;
                var i = a * sides + b;
                v[i] = new Vector3(Mathf.Cos(θ) * (1 + 0.13f * Mathf.Cos(φ)), 0.13f * Mathf.Sin(φ),
                    Mathf.Sin(θ) * (1 + 0.13f * Mathf.Cos(φ)));
                // n2, j and k are the next vertex along the ring, along the tube, and diagonally.
                // The modulo wraps the last row back to the first: for a = 31, n2 uses ring 0.
                var n2 = (a + 1) % rings * sides + b;
                var j = a * sides + (b + 1) % sides;
                var k = (a + 1) % rings * sides + (b + 1) % sides;
                tri[n++] = i; tri[n++] = j; tri[n++] = n2;
                tri[n++] = j; tri[n++] = k; tri[n++] = n2;
            }
        }
        rim = new Mesh { name = "Ball · aro de salida", vertices = v, triangles = tri };
        rim.RecalculateNormals(); rim.RecalculateBounds();
    }

    void LateUpdate() => Refresh(false);

    void Refresh(bool preview)
    {
        if (charge == null) return;
        // A body with no PracticeTarget parent counts as alive; preview ignores health and ability
        // entirely.
        var alive = preview || health == null || health.IsAlive;
        var armed = preview || (alive && ability != null && ability.Ready);
        // An armed core pulses between 1.35 and 1.85 at 3 rad/s; an unarmed core sits at 0.06.
        var energy = armed ? 1.6f + 0.25f * Mathf.Sin(Time.time * 3) : 0.06f;
        // A property block leaves the shared glow material untouched, and the same block is
        // applied to both cores.
        var block = new MaterialPropertyBlock();
        block.SetColor("_EmissionColor", new Color(0.02f, 1f, 0.8f) * energy);
        block.SetColor("_Color", armed ? new Color(0.02f, 0.8f, 0.7f) : new Color(0.015f, 0.06f, 0.065f));
        foreach (var reactor in charge) reactor.SetPropertyBlock(block);
        for (var i = 0; i < jets.Length; i++)
        {
            // A dead body hides every jet, and jet scale is only updated while the jets are
            // visible.
            jets[i].gameObject.SetActive(alive);
            // Length is the base, times 1.5 while dashing (never in preview), times a 3.5% flicker
            // at 35 rad/s offset by index. For example, a long jet while dashing is 0.2 × 1.5 =
            // 0.3, swinging between 0.2895 and 0.3105.
            if (alive) jets[i].localScale = new Vector3(
                0.32f,
                0.32f,
                jetLengths[i] * (!preview && ability != null && ability.Dashing ? 1.5f : 1) *
                (1 + 0.035f * Mathf.Sin(Time.time * 35 + i)));
        }
    }

    /// <summary>
    /// Sum of the lit pixel counts for every material slot IlluminateEyes replaced; a cached count
    /// is added again for each slot that reuses the same source.
    /// </summary>
    public int EyeEmissionPixels { get; private set; }

    /// <summary>
    /// Only meshes with at least 10000 vertices are treated. A slot is replaced only when its
    /// material has a main texture and an _EmissionMap property; the replacement copy emits
    /// turquoise where the texture is cyan.
    /// </summary>
    void IlluminateEyes()
    {
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            var filter = renderer.GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null || mesh.vertexCount < 10000) continue;
            var materials = renderer.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
            {
                var source = materials[i];
                if (source == null || source.mainTexture == null || !source.HasProperty("_EmissionMap")) continue;
                Material lit;
                if (!litMaterials.TryGetValue(source, out lit))
                {
                    // Blitting into a 256×256 render target and reading it back lets the CPU scan
                    // textures that are not readable, and fixes the mask size whatever the source
                    // size.
                    var temporary = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32);
                    var previous = RenderTexture.active;
                    Texture2D readable = null;
                    Texture2D mask = null;
                    try
                    {
                        Graphics.Blit(source.mainTexture, temporary);
                        RenderTexture.active = temporary;
                        readable = new Texture2D(256, 256, TextureFormat.RGB24, false);
                        readable.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
                        readable.Apply();
                        var pixels = readable.GetPixels();
                        var lit2 = 0;
                        for (var p = 0; p < pixels.Length; p++)
                        {
                            var c = pixels[p];
                            // A pixel counts as cyan only when green and blue both exceed 0.25 and
                            // 1.25 × red. Its strength is three times the amount by which the
                            // smaller of green and blue exceeds red, clamped to 1. For example,
                            // (0.1, 0.5, 0.4) gives (0.4 − 0.1) × 3 = 0.9.
                            var cyan = c.g > 0.25f && c.b > 0.25f && c.g > c.r * 1.25f && c.b > c.r * 1.25f ? Mathf.Clamp01((Mathf.Min(c.g, c.b) - c.r) * 3f) : 0f;
                            if (cyan > 0.05f) lit2++;
                            pixels[p] = new Color(cyan, cyan, cyan, 1f);
                        }
                        mask = new Texture2D(256, 256, TextureFormat.RGB24, false) { name = "Ball · máscara LED turquesa" };
                        mask.SetPixels(pixels);
                        // Uploads without mipmaps and drops the CPU copy, since the pixels are no
                        // longer needed.
                        mask.Apply(false, true);
                        // Copying the source keeps all its other properties, and only the emission
                        // is added.
                        lit = new Material(source) { name = source.name + " · LED Ball" };
                        lit.EnableKeyword("_EMISSION");
                        lit.SetTexture("_EmissionMap", mask);
                        lit.SetColor("_EmissionColor", new Color(0.04f, 1.65f, 1.35f));
                        litMaterials[source] = lit;
                        litPixels[source] = lit2;
                    }
                    finally
                    {
                        // Runs even if a step above throws. The mask is not destroyed here because
                        // the cached material uses it.
                        RenderTexture.active = previous;
                        RenderTexture.ReleaseTemporary(temporary);
                        if (readable != null) Destroy(readable);
                    }
                }
                materials[i] = lit;
                EyeEmissionPixels += litPixels[source];
            }
            // sharedMaterials hands back a copy of the array, so the edited array must be assigned
            // back.
            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// The caller must dispose the result to undo the forced look.
    /// </summary>
    public static System.IDisposable Preview(Transform[] roots)
        => new PreviewState(roots);

    sealed class PreviewState : System.IDisposable
    {
        readonly List<System.Action> restore = new List<System.Action>();
        public PreviewState(Transform[] roots)
        {
            // Overlapping roots can reach the same instance twice; a second pass would capture the
            // already forced state as the state to restore.
            var seen = new HashSet<BallPropulsionVisual>();
            foreach (var root in roots)
            {
                if (root == null) continue;
                foreach (var item in root.GetComponentsInChildren<BallPropulsionVisual>(true))
                {
                    if (!seen.Add(item) || item.charge == null) continue;
                    foreach (var renderer in item.charge)
                    {
                        var block = new MaterialPropertyBlock();
                        // Snapshot the current block before Refresh(true) overwrites it.
                        renderer.GetPropertyBlock(block);
                        var saved = renderer;
                        // The null check covers renderers destroyed before Dispose runs.
                        restore.Add(() => { if (saved != null) saved.SetPropertyBlock(block); });
                    }
                    foreach (var jet in item.jets)
                    {
                        var saved = jet; var active = jet.gameObject.activeSelf; var scale = jet.localScale;
                        restore.Add(() => { if (saved != null) { saved.gameObject.SetActive(active); saved.localScale = scale; } });
                    }
                    item.Refresh(true);
                }
            }
        }
        /// <summary>
        /// Restores in reverse order of capture, then clears the list so a second Dispose does
        /// nothing.
        /// </summary>
        public void Dispose() { for (var i = restore.Count - 1; i >= 0; i--) restore[i](); restore.Clear(); }
    }
}
