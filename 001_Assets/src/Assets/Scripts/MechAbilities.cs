/*
 * Two components. CometaFlight advances a mech's flight once per Step call in one of two modes: a
 * timed launch that ends in a fall and a cooldown, or, for slot 5, a fuel pool that drains while
 * the input is held and refills while it is released. Values passed in from elsewhere can override
 * what it reports. It also has static helpers that fit a model to the roster height and render a
 * catalog portrait. ConcordiaWaterSurface replaces six named canal water pieces with two
 * continuous ribbon meshes that share a generated ripple texture. It sets a shader detail level
 * whenever the graphics tier changes and restores the original pieces when destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Expects a PracticeTarget on the same object, because Stars and Step call it without a null
/// check.
/// </summary>
public sealed class CometaFlight : MonoBehaviour
{
    public const int Slot = 10;
    const float AirSpeed = 7.2222223f, BrakeCost = .6f;
    const float PioneroClimbSpeed = 5.1f;
    const int PioneroSlot = 5;
    /// <summary>
    /// Indexed with the clamped star count minus one, so the six entries cover stars 1 to 6.
    /// </summary>
    static readonly int[] Life = { 18000, 28000, 43000, 61000, 83000, 112000 };
    public static bool Supports(int slot) => slot == Slot || slot == PioneroSlot;
    float charge, cooldownUntil, brakeUntil, vertical, rechargeStartedAt;
    int deployment = -1;
    bool flying, landing;
    bool? remoteAirborne;
    bool remoteThrusting;
    float remoteFill, remoteRemaining;
    /// <summary>
    /// The ?? operator binds looser than ||, so this reads remoteAirborne ?? (flying || landing).
    /// Any remote value wins until ResetFlight clears it.
    /// </summary>
    public bool Airborne => remoteAirborne ?? flying || landing;
    public bool Thrusting => remoteAirborne != null ? remoteThrusting : flying;
    public UnityEngine.Vector3 FlightDirection { get; private set; }
    bool IsPionero => GetComponent<PlayerMechLoadout>()?.SelectedSlot == PioneroSlot;
    /// <summary>
    /// For slot 5 outside flight, this is the time left to refill from the current Fill; with 1
    /// star and Fill 0.5 that is 0.5 * 16 = 8 s. For other slots it is the charge left in flight,
    /// otherwise the cooldown left.
    /// </summary>
    public float Remaining => remoteAirborne == null ? IsPionero ? flying ? charge : (1f - Fill) * Recharge(Stars) : flying ? charge : Mathf.Max(0, cooldownUntil - Time.time) : remoteRemaining;
    /// <summary>
    /// The .001 floor avoids dividing by zero after a reset, when both times are 0; Remaining is
    /// then 0, so Fill is 1. For example, 3 stars in flight with charge 1.7 gives 1.7 / 3.4 = 0.5.
    /// </summary>
    public float Fill => remoteAirborne == null ? IsPionero ? UnityEngine.Mathf.Clamp01(charge / Duration(Stars, true)) : flying ? charge / Duration(Stars) : landing ? 0 : 1f - UnityEngine.Mathf.Clamp01(Remaining / UnityEngine.Mathf.Max(.001f, cooldownUntil - rechargeStartedAt)) : remoteFill;
    int Stars => GetComponent<PracticeTarget>().Pilot?.Profile?.MechStars(GetComponent<PlayerMechLoadout>()?.SelectedSlot ?? Slot) ?? 1;
    /// <summary>
    /// Adds 0.2 s per star above one, so the result runs from 3 to 4 s, or from 6 to 8 s doubled.
    /// </summary>
    public static float Duration(int stars, bool pionero = false) => (3f + (Mathf.Clamp(stars, 1, 6) - 1) * .2f) * (pionero ? 2 : 1);
    /// <summary>
    /// Integer division makes the steps 16, 16, 15, 15, 14, 14 s for stars 1 to 6.
    /// </summary>
    public static float Recharge(int stars) => 16 - (Mathf.Clamp(stars, 1, 6) - 1) / 2;
    public static DeathAngelRank Rank(int stars)
    {
        var value = Mathf.Clamp(stars, 1, 6);
        // Energy runs from 8 at 1 star to 28 at 6 stars.
        return new DeathAngelRank { Stars = value, Maxed = value == 6, Energy = value * 4 + 4, HP = Life[value - 1], SpeedKmh = 19 };
    }
    public void ApplyRemotePresentation(bool airborne, bool thrusting, float fill, float remaining, UnityEngine.Vector3 direction)
    {
        // While these are set, Airborne, Thrusting, Fill and Remaining report them instead of the
        // local state.
        remoteAirborne = airborne; remoteThrusting = thrusting;
        remoteFill = Mathf.Clamp01(fill); remoteRemaining = Mathf.Max(0, remaining);
        FlightDirection = direction;
    }
    public void ResetFlight()
    {
        remoteAirborne = null; remoteThrusting = false;
        // Slot 5 starts with a full fuel pool and other slots with empty charge. The zero cooldown
        // lets the next press launch at once.
        flying = landing = false; charge = IsPionero ? Duration(Stars, true) : 0; vertical = 0; FlightDirection = UnityEngine.Vector3.zero; rechargeStartedAt = 0; cooldownUntil = brakeUntil = 0; GetComponent<MechFallMotion>()?.ResetMotion();
    }
    public void Step(CharacterController controller, Vector3 ground, Vector3 air, bool pressed, float dt)
    {
        if (!controller.enabled || dt <= 0) return;
        var health = GetComponent<PracticeTarget>(); var pionero = IsPionero;
        // A new DeploymentId, such as after a respawn, clears all flight state once before this
        // step.
        if (deployment != health.DeploymentId) { ResetFlight(); deployment = health.DeploymentId; }
        if (pionero) { StepPionero(controller, ground, air, pressed, health, dt); return; }
        // A press during flight brakes: horizontal motion stops for 0.24 s and 0.6 s of charge is
        // spent. A launch needs ground contact, no landing in progress and an expired cooldown.
        if (pressed && flying) { brakeUntil = Time.time + .24f; charge = Mathf.Max(0, charge - BrakeCost); }
        else if (pressed && !landing && controller.isGrounded && Time.time >= cooldownUntil) { charge = Duration(Stars); vertical = PioneroClimbSpeed; flying = true; }
        // On the ground, movement goes through MechFallMotion instead.
        if (!Airborne) { FlightDirection = UnityEngine.Vector3.zero; MechFallMotion.Move(controller, ground, dt); return; }
        if (flying)
        {
            charge = Mathf.Max(0, charge - dt);
            // Climb speed decays at 8 per second, so 5.1 reaches zero in about 0.64 s. When the
            // charge runs out, the mech falls.
            vertical = Mathf.MoveTowards(vertical, 0, 8 * dt); if (charge <= 0) { flying = false; landing = true; }
        }
        // Falling uses 9.81 gravity, capped at 18 units per second downward.
        if (landing) vertical = Mathf.Max(-18, vertical - 9.81f * dt);
        var horizontal = Time.time < brakeUntil || health.IsStunned ? Vector3.zero : air * AirSpeed;
        // Dividing by AirSpeed turns the velocity back into input units, capped at length 1.
        FlightDirection = Vector3.ClampMagnitude(horizontal / AirSpeed, 1); var flags = controller.Move((horizontal + Vector3.up * vertical) * dt);
        // Hitting a ceiling while rising cancels the upward speed.
        if ((flags & CollisionFlags.Above) != 0 && vertical > 0) vertical = 0;
        // Touching ground while not rising ends the flight, even mid-charge once the climb has
        // decayed, and starts a cooldown of Recharge seconds, for example 15 s at 3 stars.
        if ((flags & CollisionFlags.Below) != 0 && vertical <= 0) { flying = landing = false; rechargeStartedAt = Time.time; cooldownUntil = rechargeStartedAt + Recharge(Stars); FlightDirection = UnityEngine.Vector3.zero; GetComponent<MechFallMotion>()?.ResetMotion(); }
    }

    void StepPionero(CharacterController controller, Vector3 ground, Vector3 air, bool held, PracticeTarget health, float dt)
    {
        var maximum = Duration(Stars, true);
        // Refills only while released, at maximum / Recharge per second, so an empty pool fills in
        // Recharge seconds; at 1 star that is 6 / 16 = 0.375 per second.
        if (!held) charge = Mathf.MoveTowards(charge, maximum, maximum / Recharge(Stars) * dt);
        // Fuel drains at one unit per held second, and by less on the frame it runs out.
        var use = held ? Mathf.Min(charge, dt) : 0;
        if (use > 0)
        {
            charge -= use; flying = true; landing = false; vertical = PioneroClimbSpeed;
        }
        else if (flying) { flying = false; landing = true; vertical = 0; }
        if (!Airborne) { FlightDirection = Vector3.zero; MechFallMotion.Move(controller, ground, dt); return; }
        if (landing) vertical = Mathf.Max(-18, vertical - 9.81f * dt);
        var horizontal = health.IsStunned ? Vector3.zero : air * AirSpeed;
        FlightDirection = Vector3.ClampMagnitude(horizontal / AirSpeed, 1);
        // While flying, the climb is scaled by the fuel actually spent rather than by dt, so the
        // last partial frame rises less. Horizontal motion still uses dt.
        var flags = controller.Move(horizontal * dt + Vector3.up * vertical * (flying ? use : dt));
        // A slot 5 landing sets no cooldown; the pool refills through the release branch instead.
        if ((flags & CollisionFlags.Below) != 0 && landing)
        { landing = false; FlightDirection = Vector3.zero; GetComponent<MechFallMotion>()?.ResetMotion(); }
    }

    /// <summary>
    /// Scales the model so its merged mesh height equals MechRoster.Height(Slot) and moves it so
    /// the bottom center of its bounds sits at the preview stage's position. It throws if there is
    /// no geometry or no height.
    /// </summary>
    public static void PrepareModel(GameObject model)
    {
        var transform = model.transform;
        using (var preview = MechPortrait.CreateModel(transform.parent, new[] { transform }))
        {
            preview.Stage.SetActive(true);
            var meshes = preview.Stage.GetComponentsInChildren<MeshRenderer>();
            if (meshes.Length == 0) throw new InvalidOperationException("Cometa: modelo sin geometría.");
            var bounds = meshes[0].bounds;
            foreach (var mesh in meshes) bounds.Encapsulate(mesh.bounds);
            if (bounds.size.y < .00001f) throw new InvalidOperationException("Cometa: modelo sin altura válida.");
            // For example, a roster height of 4 and bounds 2 tall give a scale of 2.
            var scale = MechRoster.Height(Slot) / bounds.size.y;
            var floorCenter = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            // The offset is removed first and the position is then multiplied, so the placement
            // grows along with localScale.
            transform.localPosition = (transform.localPosition - (floorCenter - preview.Stage.transform.position)) * scale;
            transform.localScale *= scale;
        }
        // The paint replaces every renderer's material, including inactive ones, but only when the
        // resource loads.
        var paint = Resources.Load<Material>("Cometa/CometaPaint");
        if (paint != null)
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                renderer.sharedMaterial = paint;
    }

    public static Texture2D CatalogPortrait()
    {
        // The finally block hides and destroys this temporary stage even when loading or rendering
        // throws. Edit mode needs DestroyImmediate because Destroy is for play mode.
        var stage = new GameObject("Cometa · catálogo");
        try
        {
            var model = Instantiate(Resources.Load<GameObject>(MechRoster.Resource(Slot)), stage.transform, false);
            PrepareModel(model);
            return MechPortrait.RenderEquipment(stage.transform, new[] { model.transform });
        }
        finally
        {
            stage.SetActive(false);
            if (Application.isPlaying) Destroy(stage);
            else DestroyImmediate(stage);
        }
    }
}

public sealed class ConcordiaWaterSurface : MonoBehaviour
{
    readonly List<Mesh> meshes = new List<Mesh>();
    readonly List<Renderer> original = new List<Renderer>();
    Material material;
    Texture2D ripple;
    GraphicsTier lastTier = (GraphicsTier)(-1);

    public int SurfaceCount { get; private set; }
    public Material WaterMaterial => material;
    public int OriginalCount { get; private set; }

    public void Initialize()
    {
        // Initialize can be called repeatedly; it does nothing once the material exists.
        if (material != null) return;
        var shader = Resources.Load<Shader>("ConcordiaLivingWater");
        // If the shader is missing or unsupported, the original pieces stay visible.
        if (shader == null || !shader.isSupported) return;
        var surfaces = GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.transform.parent != null && r.transform.parent.name == "Agua_Canales" && r.name.StartsWith("Agua_"))
            .ToArray();
        // Needs exactly six pieces named Agua_<canal>_<i> under Agua_Canales. Single throws if a
        // name is missing or repeated.
        if (surfaces.Length != 6) return;
        material = new Material(shader) { name = "Concordia · agua corriente" };
        ripple = Ripple();
        material.SetTexture("_Ripple", ripple);
        for (var canal = 0; canal < 2; canal++)
        {
            var pieces = Enumerable.Range(0, 3).Select(i => surfaces.Single(r => r.name == "Agua_" + canal + "_" + i)).ToArray();
            var path = new List<Vector3>();
            foreach (var piece in pieces)
            {
                var bounds = piece.GetComponent<MeshFilter>().sharedMesh.bounds;
                // Points lie on the top center line, inset .25 from each z end. The first piece
                // adds its start and end and later pieces only their end, so three pieces give
                // four points.
                var start = piece.transform.TransformPoint(new Vector3(bounds.center.x, bounds.max.y, bounds.min.z + .25f));
                var end = piece.transform.TransformPoint(new Vector3(bounds.center.x, bounds.max.y, bounds.max.z - .25f));
                if (path.Count == 0) path.Add(start);
                path.Add(end);
            }
            BuildRibbon(path, canal);
        }
        // The originals are hidden only when both ribbons were built.
        if (SurfaceCount != 2) return;
        foreach (var renderer in surfaces)
        {
            renderer.enabled = false;
            original.Add(renderer);
        }
        OriginalCount = original.Count;
        UpdateQuality();
    }

    void BuildRibbon(List<Vector3> path, int id)
    {
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tangents = new List<Vector4>();
        var triangles = new List<int>();
        var along = 0f;
        for (var i = 0; i < path.Count - 1; i++)
        {
            var segment = path[i + 1] - path[i];
            var direction = segment.normalized;
            // Rows are at most .75 apart; a 3 m segment gives 4 slices and 5 rows.
            var slices = Mathf.CeilToInt(Vector3.Distance(path[i], path[i + 1]) / .75f);
            for (var slice = 0; slice <= slices; slice++)
            {
                // Skipping slice 0 after the first segment avoids a duplicate row at a shared
                // point.
                if (i > 0 && slice == 0) continue;
                var fraction = slice / (float)slices;
                var center = Vector3.Lerp(path[i], path[i + 1], fraction);
                var right = Vector3.Cross(Vector3.up, direction);
                // At each inner joint, the row points along the bisector of both segments.
                // Dividing by its dot with this segment's side direction, floored at .75, keeps
                // the width close to constant through the bend.
                if ((slice != 0 || i != 0) && slice == slices && i < path.Count - 2)
                {
                    var nextDirection = (path[i + 2] - path[i + 1]).normalized;
                    var miter = Vector3.Cross(Vector3.up, (direction + nextDirection).normalized);
                    right = miter / Mathf.Max(.75f, Vector3.Dot(miter, right));
                }
                var current = along + Vector3.Distance(path[i], center);
                foreach (var sign in new[] { -1, 1 })
                {
                    // Each row has two vertices 2.6 either side of center, 5.2 wide, stored in
                    // this object's local space.
                    vertices.Add(transform.InverseTransformPoint(center + right * (sign * 2.6f)));
                    // U is 0 or 1 across the ribbon, and V is the distance along the path in world
                    // units.
                    uvs.Add(new Vector2((sign + 1) * .5f, current));
                    var localTangent = transform.InverseTransformDirection(direction);
                    tangents.Add(new Vector4(localTangent.x, localTangent.y, localTangent.z, 1));
                }
            }
            along += Vector3.Distance(path[i], path[i + 1]);
        }
        // Each pair of consecutive rows forms two triangles.
        for (var row = 0; row < vertices.Count / 2 - 1; row++)
        {
            var back = row * 2;
            triangles.AddRange(new[] { back, back + 2, back + 1, back + 1, back + 2, back + 3 });
        }
        var mesh = new Mesh { name = "Concordia · río continuo " + id };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTangents(tangents);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        meshes.Add(mesh);
        var visual = new GameObject("Agua viva · canal " + id);
        visual.transform.SetParent(transform, false);
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = visual.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        SurfaceCount++;
    }

    Texture2D Ripple()
    {
        var result = new Texture2D(128, 128, TextureFormat.RGB24, true, true) { name = "Ondas y turbulencia de agua" };
        result.wrapMode = TextureWrapMode.Repeat;
        result.filterMode = FilterMode.Trilinear;
        result.anisoLevel = 2;
        var pixels = new Color[128 * 128];
        var height = new float[128 * 128];
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
            {
                var u = x / 128f; var v = y / 128f; float sum = 0, scale = .55f;
                foreach (var frequency in new[] { 4f, 9f, 19f, 37f })
                {
                    var xx = u * frequency; var yy = v * frequency;
                    // Blending samples shifted by one period in x and y, weighted by u and v,
                    // makes opposite edges match, so the texture tiles seamlessly.
                    var a = Mathf.PerlinNoise(xx + 13, yy + 27); var b = Mathf.PerlinNoise(xx - frequency + 13, yy + 27);
                    var c = Mathf.PerlinNoise(xx + 13, yy - frequency + 27); var d = Mathf.PerlinNoise(xx - frequency + 13, yy - frequency + 27);
                    // Four octaves with amplitude .55, each next one multiplied by .46.
                    sum += Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v) * scale;
                    scale *= .46f;
                }
                height[y * 128 + x] = sum;
            }
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
            {
                // Central differences wrap around; (x + 127) % 128 is x - 1. Red and green hold
                // slopes around .5 and blue holds the height.
                var dx = (height[y * 128 + ((x + 1) % 128)] - height[y * 128 + ((x + 127) % 128)]) * 18;
                var dy = (height[((y + 1) % 128) * 128 + x] - height[((y + 127) % 128) * 128 + x]) * 18;
                pixels[y * 128 + x] = new Color(Mathf.Clamp01(.5f + dx), Mathf.Clamp01(.5f + dy), height[y * 128 + x]);
            }
        // Apply(true, true) builds mipmaps and drops the CPU copy.
        result.SetPixels(pixels); result.Apply(true, true); return result;
    }

    void Update() => UpdateQuality();

    void UpdateQuality()
    {
        // lastTier starts at an invalid value, so the first call always sets _Detail, and later
        // calls act only on a tier change.
        if (material == null || lastTier == GameGraphics.Current.Tier) return;
        lastTier = GameGraphics.Current.Tier;
        // Low maps to 0, Medium to 1, and any other tier to 2.
        material.SetFloat("_Detail", lastTier == GraphicsTier.Low ? 0 : lastTier == GraphicsTier.Medium ? 1 : 2);
    }

    static void Release(UnityEngine.Object asset)
    {
        if (Application.isPlaying) Destroy(asset); else DestroyImmediate(asset);
    }

    /// <summary>
    /// Re-enables the hidden originals and frees the meshes, material and texture created here.
    /// </summary>
    void OnDestroy()
    {
        foreach (var renderer in original) if (renderer != null) renderer.enabled = true;
        foreach (var mesh in meshes) if (mesh != null) Release(mesh);
        if (material != null) Release(material);
        if (ripple != null) Release(ripple);
    }
}
