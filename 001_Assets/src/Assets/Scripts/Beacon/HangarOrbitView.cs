/*
 * Renders an isolated 3D turntable preview of a mech or weapon into a RenderTexture, draws glowing
 * platforms under the five hangar places, and shows a modal pilot profile editor. HangarOrbitView
 * moves the built model far from the scene. It frames the model with an orthographic camera and
 * two private directional lights that see only layer 30, and re-renders when the selected slot's
 * facing changes. Handle turns mouse drags into per-slot yaw and tilt, and turns short drags into
 * clicks. HangarPlatforms caches procedural base textures and blits them through a shader once per
 * frame per colour. HangarProfileMenu keeps name and avatar drafts behind a static IsOpen flag
 * that Header sets and close or save clears.
 */
using System;
using UnityEngine;

public class HangarOrbitView : MonoBehaviour
{
    /// <summary>
    /// Upper bound in degrees for any slot's vertical tilt; TiltBy clamps to the range -50 to 50.
    /// </summary>
    public const float MaxTilt = 50f;
    /// <summary>
    /// Distance in local units that exhaust renderers named with the "Plasma layer " prefix are
    /// raised in the slot 2 preview.
    /// </summary>
    private const float RockExhaustPreviewLift = 0.15f;
    /// <summary>
    /// Layer 30 only: the inspection camera and both studio lights cull to this bit, and Render
    /// strips it from every other light for the length of a render.
    /// </summary>
    private const int IsolationLayerMask = 1 << 30;
    /// <summary>
    /// Per-slot yaw in degrees, kept in 0..360 by Rotate; there are 13 entries, and every accessor
    /// clamps the slot index to 0..12.
    /// </summary>
    private readonly float[] angles = new float[13];
    private readonly float[] tilts = new float[13];
    /// <summary>
    /// The built preview, or null when nothing is built; in that case renders are skipped and
    /// callers fall back to the flat portrait.
    /// </summary>
    private MechPortrait.Model model;
    private Camera camera;
    private Light key;
    private Light fill;
    private RenderTexture target;
    /// <summary>
    /// Together with selected and previewKey this forms the cache key: RenderView rebuilds when any
    /// of the three differs from the request.
    /// </summary>
    private Texture sourcePortrait;
    private string previewKey = "";
    /// <summary>
    /// -1 means no slot has been built; slot 2 is also rendered on every repaint for its animated
    /// plasma.
    /// </summary>
    private int selected = -1;
    /// <summary>
    /// IMGUI control id that currently holds the mouse, or 0; ReleaseMouse clears hotControl only
    /// while it still equals this value.
    /// </summary>
    private int control;
    /// <summary>
    /// Set whenever the selected slot's facing or the studio changes; cleared only after
    /// camera.Render returns.
    /// </summary>
    private bool dirty;
    private Bounds bounds;
    /// <summary>
    /// Bounds captured the first time a given previewKey is built for slot 2, reused by later
    /// rebuilds with the same key.
    /// </summary>
    private Bounds rockFramingBounds;
    private string rockFramingKey;
    /// <summary>
    /// Total mouse travel in pixels since MouseDown; under 6 the release counts as a click.
    /// </summary>
    private float dragDistance;
    private Action clickAction;
    private int dragSlot = -1;

    /// <summary>
    /// Parents a new GameObject under owner without changing its local transform and attaches the
    /// view; Awake then zeroes all facings.
    /// </summary>
    public static HangarOrbitView CreateIsolated(Transform owner, string name)
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(owner, false);
        return holder.AddComponent<HangarOrbitView>();
    }

    public float Tilt(int slot)
    {
        return tilts[Mathf.Clamp(slot, 0, 12)];
    }

    /// <summary>
    /// Adds degrees to the slot's tilt and clamps to ±MaxTilt, so a +30 step from 40 stops at 50;
    /// only the selected slot marks the view dirty, because no other slot is rendered.
    /// </summary>
    public void TiltBy(int slot, float degrees)
    {
        slot = Mathf.Clamp(slot, 0, 12);
        tilts[slot] = Mathf.Clamp(tilts[slot] + degrees, -MaxTilt, MaxTilt);
        if (slot == selected)
        {
            dirty = true;
        }
    }

    private void Awake()
    {
        ResetFacing();
    }

    /// <summary>
    /// Zeroes yaw and tilt for all 13 slots, forces a re-render and drops any drag in progress.
    /// </summary>
    public void ResetFacing()
    {
        Array.Clear(angles, 0, angles.Length);
        Array.Clear(tilts, 0, tilts.Length);
        dirty = true;
        ReleaseMouse();
    }

    /// <summary>
    /// Also tears down the studio and clears the cache key fields, so the next View or RenderView
    /// call always rebuilds.
    /// </summary>
    public void ResetPresentation()
    {
        ResetFacing();
        ClearStudio();
        selected = -1;
        previewKey = "";
        sourcePortrait = null;
    }

    /// <summary>
    /// Horizontal viewport coordinate (0 left, 1 right) of the stage's vertical axis at the height
    /// of the bounds centre, using the camera transform that Render last set; 0.5 when nothing is
    /// built.
    /// </summary>
    public float BodyAnchorU
    {
        get
        {
            if (!(camera != null) || model == null)
            {
                return .5f;
            }
            return camera.WorldToViewportPoint(new Vector3(model.Stage.transform.position.x, bounds.center.y,
                       model.Stage.transform.position.z)).x;
        }
    }

    public float Angle(int slot)
    {
        return angles[Mathf.Clamp(slot, 0, 12)];
    }

    /// <summary>
    /// Mathf.Repeat wraps the sum into 0..360, so 350 + 20 gives 10 and 10 - 30 gives 340.
    /// </summary>
    public void Rotate(int slot, float degrees)
    {
        angles[Mathf.Clamp(slot, 0, 12)] = Mathf.Repeat(Angle(slot) + degrees, 360f);
        if (slot == selected)
        {
            dirty = true;
        }
    }

    /// <summary>
    /// IMGUI handler for one slot's rectangle. A left press inside the area selects the slot and
    /// takes hotControl. Drags rotate and tilt only the slot that was pressed. The release fires
    /// click only if the pointer travelled less than 6 pixels in total.
    /// </summary>
    public void Handle(Rect area, int slot, Action select, Action click = null)
    {
        // Offsetting the hint by slot gives each slot its own hint, so presses on different slots
        // resolve to different control ids.
        var stable = GUIUtility.GetControlID(5062912 + slot, FocusType.Passive, area);
        var evt = Event.current;
        // While either overlay menu is open or GUI is disabled, any drag is abandoned instead of
        // processed.
        if (!GUI.enabled || LanratixWalletMenu.IsOpen || AudioSettingsMenu.Open)
        {
            ReleaseMouse();
            return;
        }
        // Drag and release are not tested against area, so a gesture continues after the pointer
        // leaves the rectangle.
        switch (evt.GetTypeForControl(stable))
        {
            case EventType.MouseDown:
                if (evt.button == 0 && area.Contains(evt.mousePosition))
                {
                    select();
                    dragDistance = 0f;
                    // The click callback is kept until release, because the release may be seen
                    // here or in Update.
                    clickAction = click;
                    GUIUtility.hotControl = stable;
                    control = stable;
                    dragSlot = slot;
                    evt.Use();
                }

                break;
            case EventType.MouseDrag:
                if (GUIUtility.hotControl == stable && dragSlot == slot)
                {
                    dragDistance += evt.delta.magnitude;
                    // Horizontal travel yaws at 0.65 degrees per pixel, negated, and vertical
                    // travel tilts at 0.2 degrees per pixel: a 20-pixel drag to the right
                    // subtracts 13 degrees from the angle and leaves tilt unchanged.
                    Rotate(slot, -evt.delta.x * .65f);
                    TiltBy(slot, evt.delta.y * .2f);
                    evt.Use();
                }

                break;
            case EventType.MouseUp:
                if (GUIUtility.hotControl == stable && evt.button == 0)
                {
                    // The callback is read before ReleaseMouse clears clickAction; total travel of
                    // 6 pixels or more makes the gesture a pure drag with no click.
                    var action = dragDistance < 6f ? clickAction : null;
                    ReleaseMouse();
                    action?.Invoke();
                    evt.Use();
                }

                break;
        }
    }

    /// <summary>
    /// Only Repaint events can rebuild or render. Layout and input passes get the render target
    /// when this slot is the one built, and otherwise get the mode's flat portrait.
    /// </summary>
    public Texture View(BeaconMode mode, int slot, HangarProfile profile = null,
                        string key = "", bool bodyOnly = false)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return selected != slot || target == null ? mode.HangarPortrait(slot) : target;
        }

        return RenderView(mode, slot, profile, key, bodyOnly);
    }

    public Texture RenderView(BeaconMode mode, int slot, HangarProfile profile = null,
                              string key = "", bool bodyOnly = false)
    {
        // Any change of slot, of the mode's portrait texture or of the caller's key throws away
        // the current model and builds a new one.
        if (selected != slot || sourcePortrait != mode.HangarPortrait(slot) || previewKey != key)
        {
            Rebuild(mode, slot, profile, key, bodyOnly);
        }

        // Slot 2 renders on every call because its plasma is driven by time; other slots render
        // only after a facing or studio change.
        if (model != null && (dirty || selected == 2))
        {
            Render();
        }

        return target != null ? target : mode.HangarPortrait(slot);
    }

    /// <summary>
    /// Builds and renders a weapon alone in the same studio, using slot 0's facing. The key,
    /// "weapon-only:" plus the resource path, both caches the build and tells Render to refit the
    /// frame to the bounds corners.
    /// </summary>
    public Texture ViewWeapon(ArmoryEntry entry)
    {
        var resource = entry.Family == ArmoryFamily.StarBreaker
                           ? "JalvaTec/StarBreaker_L" : entry.Resource(0);
        var key = "weapon-only:" + resource;
        // With no current event it goes on to render; during non-Repaint GUI events it returns the
        // existing target, which is null before the first build.
        if (Event.current != null && Event.current.type != EventType.Repaint)
        {
            return target;
        }

        if (previewKey != key)
        {
            ClearStudio();
            // selected is forced to 0 so Render reads angles[0] and tilts[0], and the slot 2
            // plasma handling never applies to a weapon.
            selected = 0;
            previewKey = key;
            sourcePortrait = null;
            if (entry.Family == ArmoryFamily.StarBreaker)
            {
                var holder = new GameObject("Vista StarBreaker");
                try
                {
                    // The rack is instantiated under a temporary holder and turned into the
                    // preview model. The finally block then destroys the holder whether or not
                    // CreateModel succeeded. Destroy is deferred in play mode, while edit mode
                    // needs DestroyImmediate.
                    AngelEspectroR7Model.InstantiateRack(holder.transform, 0);
                    model = MechPortrait.CreateModel(holder.transform, new[] { holder.transform }, null, false);
                    model.FreezeMaterials();
                }
                finally
                {
                    if (Application.isPlaying)
                    {
                        Destroy(holder);
                    }
                    else
                    {
                        DestroyImmediate(holder);
                    }
                }
            }
            else if (entry.IsPrisma)
            {
                var prefab = Resources.Load<GameObject>(resource);
                if (prefab == null)
                {
                    // A missing resource returns null with the previous studio already cleared.
                    return null;
                }

                var holder = new GameObject("Prisma preview frame");
                var raw = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
                try
                {
                    PrismaBeam.AlignModel(raw.transform);
                    PrismaBeam.Paint(raw);
                    model = MechPortrait.CreateModel(holder.transform, new[] { raw.transform }, null, false);
                    model.FreezeMaterials();
                }
                finally
                {
                    if (Application.isPlaying)
                    {
                        Destroy(holder);
                    }
                    else
                    {
                        DestroyImmediate(holder);
                    }
                }
            }
            else
            {
                var prefab = Resources.Load<GameObject>(resource);
                if (prefab == null)
                {
                    return null;
                }

                // Plain weapons are wrapped directly from the loaded prefab, so there is no holder
                // to destroy.
                model = MechPortrait.CreateModel(prefab.transform, new[] { prefab.transform }, null, false);
            }

            // weapon: true selects the 1280×800 landscape target and 1.6 aspect and skips the slot
            // 2 framing.
            SetupStudio(true);
        }

        if (model != null && (dirty || selected == 2))
        {
            Render();
        }

        return target;
    }

    /// <summary>
    /// Clears the old studio first, so a missing loadout leaves no model and RenderView falls back
    /// to the portrait; in that case the cache fields keep their old values and a later call tries
    /// again.
    /// </summary>
    private void Rebuild(BeaconMode mode, int slot, HangarProfile profile, string cacheKey, bool bodyOnly)
    {
        ClearStudio();
        if (mode.Arena?.Loadout == null)
        {
            return;
        }

        selected = slot;
        previewKey = cacheKey;
        sourcePortrait = mode.HangarPortrait(slot);
        // Model choice in priority order: a key starting with "home-front" wins, then bodyOnly,
        // then the hangar model when no profile is given, and otherwise a preview built from the
        // profile.
        model = cacheKey.StartsWith("home-front")
                    ? mode.Arena.Loadout.CreateHomeModel(slot)
                    : bodyOnly
                          ? mode.Arena.Loadout.CreateCatalogModel(slot)
                          : profile == null
                                ? mode.Arena.Loadout.CreateHangarModel(slot)
                                : mode.Arena.Loadout.CreatePreviewModel(slot, profile);
        SetupStudio();
    }

    /// <summary>
    /// Places and measures the model, then creates the camera, render target and two lights for it;
    /// model must be non-null.
    /// </summary>
    private void SetupStudio(bool weapon = false)
    {
        // Moving the stage to 12000 on every axis keeps it apart from the scene, and the bounds
        // below are measured at that position.
        model.Stage.transform.position = new Vector3(12000f, 12000f, 12000f);
        var renderers = model.Stage.GetComponentsInChildren<Renderer>(true);
        // A unit box at the stage position is the fallback when the model has no renderers;
        // otherwise the box grows to enclose every renderer, inactive ones included.
        bounds = new Bounds(model.Stage.transform.position, Vector3.one);
        if (renderers.Length > 0)
        {
            bounds = renderers[0].bounds;
            foreach (var renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        // Frame the simulated horizontal launch position for Rock once;
        // vertical ignition smoke must not rezoom it.
        if (!weapon && selected == 2)
        {
            if (rockFramingKey == previewKey)
            {
                bounds = rockFramingBounds;
            }
            else
            {
                rockFramingBounds = bounds;
                rockFramingKey = previewKey;
            }

            // The lift is applied after the bounds were taken, so it never changes the framing.
            foreach (var renderer in renderers)
            {
                if (renderer.name.StartsWith("Plasma layer ", StringComparison.Ordinal))
                {
                    renderer.transform.localPosition += Vector3.up * RockExhaustPreviewLift;
                }
            }
        }

        var cameraHolder = new GameObject("Cámara de inspección del hangar");
        camera = cameraHolder.AddComponent<Camera>();
        // The camera and lights stay disabled, so nothing draws except the explicit camera.Render
        // call in Render.
        camera.enabled = false;
        camera.cullingMask = IsolationLayerMask;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Color.clear;
        camera.orthographic = true;
        camera.aspect = weapon ? 1.6f : 0.8f;
        camera.allowHDR = false;
        // horizontal is the radius of the footprint in the ground plane, so the fit holds at any
        // yaw. For extents (1, 2, 1) and aspect 0.8, horizontal is about 1.41 and 1.41/0.8 is
        // about 1.77. The diagonal term is about 2.45, so the size is 2.45 × 1.08, about 2.65.
        var horizontal = new Vector2(bounds.extents.x, bounds.extents.z).magnitude;
        camera.orthographicSize = Mathf.Max(.5f, Mathf.Max(horizontal / camera.aspect,
                                                            Mathf.Sqrt(bounds.extents.y * bounds.extents.y
                                                                       + horizontal * horizontal)) * 1.08f);
        // Weapons get a wide landscape card; mechs and portraits keep the taller format.
        target = new RenderTexture(weapon ? 1280 : 768, weapon ? 800 : 960, 24, RenderTextureFormat.ARGB32)
        {
            antiAliasing = 2,
            name = "Vista 360° del mech",
        };
        target.Create();
        camera.targetTexture = target;
        // Both lights are re-aimed from the camera's rotation on every render, so their placement
        // here does not matter.
        key = StudioLight("Luz principal del hangar", 1.05f, Color.white);
        fill = StudioLight("Relleno del hangar", .32f, new Color(.65f, .78f, 1f));
        dirty = true;
    }

    /// <summary>
    /// Creates a disabled directional light limited to layer 30; Render enables it only around the
    /// camera draw.
    /// </summary>
    private Light StudioLight(string name, float intensity, Color color)
    {
        var holder = new GameObject(name);
        var light = holder.AddComponent<Light>();
        light.enabled = false;
        light.type = LightType.Directional;
        light.intensity = intensity;
        light.color = color;
        light.cullingMask = IsolationLayerMask;
        return light;
    }

    /// <summary>
    /// Orbits the camera around the bounds centre by the selected slot's angle and tilt, aims the
    /// lights relative to it, and isolates layer 30 from scene lights. It then draws the model once
    /// into target; the stage and studio lights are active only for that draw.
    /// </summary>
    private void Render()
    {
        const float portraitDistance = 10f;
        // Camera distance grows with the model: for bounds size (2, 4, 2), magnitude about 4.9,
        // far is about 14.8 and the clip plane about 44.4; any result below 10 is raised to 10.
        var far = Mathf.Max(portraitDistance, bounds.size.magnitude * 2f + 5f);
        camera.farClipPlane = far * 3f;
        var homeFramed = previewKey.StartsWith("home-front");
        // home-front views look almost straight from the front with a slight rise; all others use
        // a raised three-quarter direction.
        var direction = homeFramed ? new Vector3(0f, 1f, 10f) : new Vector3(5f, 3.2f, 9f);
        var camtf = camera.transform;
        // The tilt axis is perpendicular to both the view direction and up, so tilt moves the
        // camera up or down its arc; yaw around world up is applied after the tilt.
        camtf.position = bounds.center
                         + Quaternion.Euler(0f, angles[selected], 0f)
                           * Quaternion.AngleAxis(tilts[selected], Vector3.Cross(direction, Vector3.up).normalized)
                           * direction.normalized * far;
        camera.transform.LookAt(bounds.center);
        // For home-front and weapon-only keys, the orthographic size is refitted to the eight
        // projected bounds corners with a 6% margin, replacing the size chosen in SetupStudio.
        if (homeFramed || previewKey.StartsWith("weapon-only:"))
        {
            var orthoSize = 0f;
            for (var i = 0; i < 8; i++)
            {
                var corner = bounds.center;
                // Bits 0, 1 and 2 of i choose the minus or plus side on x, y and z, so the loop
                // visits every corner once.
                corner.x += bounds.extents.x * ((i & 1) == 0 ? -1f : 1f);
                corner.y += bounds.extents.y * ((i & 2) == 0 ? -1f : 1f);
                corner.z += bounds.extents.z * ((i & 4) == 0 ? -1f : 1f);
                var local = camera.transform.InverseTransformPoint(corner);
                orthoSize = Mathf.Max(orthoSize, Mathf.Abs(local.y), Mathf.Abs(local.x) / camera.aspect);
            }
            camera.orthographicSize = Mathf.Max(.5f, orthoSize * 1.06f);
        }
        // Offsets from the camera's rotation keep the key and fill lights fixed relative to the
        // view while the model is orbited.
        key.transform.rotation = camera.transform.rotation * Quaternion.Euler(25f, -35f, 0f);
        fill.transform.rotation = camera.transform.rotation * Quaternion.Euler(10f, 120f, 0f);
        // Every light's mask is saved so scene lights can be kept off layer 30 during the draw and
        // restored afterwards.
        var lights = FindObjectsByType<Light>();
        var masks = new int[lights.Length];
        for (var i = 0; i < lights.Length; i++)
        {
            masks[i] = lights[i].cullingMask;
            if (lights[i] != key && lights[i] != fill)
            {
                lights[i].cullingMask &= ~IsolationLayerMask;
            }
        }

        try
        {
            // Slot 2 sets _Clock to unscaled time on every renderer whose name starts with Plasma,
            // so the value keeps advancing even while time scale is zero.
            if (selected == 2)
            {
                var properties = new MaterialPropertyBlock();
                properties.SetFloat("_Clock", Time.unscaledTime);
                foreach (var renderer in model.Stage.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer.name.StartsWith("Plasma"))
                    {
                        renderer.SetPropertyBlock(properties);
                    }
                }
            }

            model.Stage.SetActive(true);
            key.enabled = fill.enabled = true;
            camera.Render();
            // dirty stays set if rendering throws, so the next call retries.
            dirty = false;
        }
        finally
        {
            // The finally block restores the hidden state even when rendering throws; lights
            // destroyed in the meantime are skipped by the null test.
            model.Stage.SetActive(false);
            key.enabled = fill.enabled = false;
            for (var i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null)
                {
                    lights[i].cullingMask = masks[i];
                }
            }
        }
    }

    /// <summary>
    /// Gives up hotControl only while this view still owns it, leaving another control's capture
    /// alone, then forgets the drag slot and the pending click.
    /// </summary>
    private void ReleaseMouse()
    {
        if (control != 0 && GUIUtility.hotControl == control)
        {
            GUIUtility.hotControl = 0;
        }

        control = 0;
        dragSlot = -1;
        clickAction = null;
    }

    /// <summary>
    /// Handles a left-button release while a capture is still held; a release after less than 6
    /// pixels of travel still fires the stored click.
    /// </summary>
    private void Update()
    {
        // The owning BeaconMode is looked up every frame; without one, with the workshop closed or
        // with an overlay menu open, any capture is dropped.
        var mode = GetComponentInParent<BeaconMode>();
        if (LanratixWalletMenu.IsOpen || AudioSettingsMenu.Open ||
            mode == null || !mode.WorkshopOpen)
        {
            ReleaseMouse();
            return;
        }

        var releaseClick =
            control != 0 && dragDistance < 6f && GameInput.GetMouseButtonUp(0) ? clickAction : null;
        if (control != 0 && GameInput.GetMouseButtonUp(0))
        {
            ReleaseMouse();
            releaseClick?.Invoke();
        }
    }

    private void OnApplicationFocus(bool focused)
    {
        // Losing application focus ends any capture.
        if (!focused)
        {
            ReleaseMouse();
        }
    }

    private void OnDisable()
    {
        ReleaseMouse();
    }

    /// <summary>
    /// Disposes the model and destroys the camera, lights and render target, detaching the target
    /// from the camera first. It leaves selected, previewKey and the facings untouched, so callers
    /// reset or overwrite those themselves.
    /// </summary>
    private void ClearStudio()
    {
        model?.Dispose();
        model = null;
        if (camera != null)
        {
            camera.targetTexture = null;
            Destroy(camera.gameObject);
        }

        if (key != null)
        {
            Destroy(key.gameObject);
        }

        if (fill != null)
        {
            Destroy(fill.gameObject);
        }

        if (target != null)
        {
            target.Release();
            Destroy(target);
        }

        camera = null;
        key = fill = null;
        target = null;
    }

    private void OnDestroy()
    {
        ReleaseMouse();
        ClearStudio();
    }
}

/// <summary>
/// Static drawing helpers for the five hangar platforms; procedural base textures and per-colour
/// shader surfaces are cached in static fields and kept for the whole session.
/// </summary>
public static class HangarPlatforms
{
    private static Texture2D blue;
    private static Texture2D gold;
    /// <summary>
    /// One shader surface per colour slot: 0 default, 1 mech colour, 2 weapon colour; frames
    /// records the frame each was last refreshed, with -1 meaning never.
    /// </summary>
    private static readonly RenderTexture[] surfaces = new RenderTexture[3];
    private static readonly Material[] materials = new Material[3];
    private static readonly int[] frames = { -1, -1, -1 };

    /// <summary>
    /// A 320 by 78 rectangle centred on the portrait centre for place, at a fixed y of 710.
    /// </summary>
    public static Rect Area(int place)
    {
        return new Rect(HangarDisplayPortraits.Centre(place) - 160f, 710f, 320f, 78f);
    }

    /// <summary>
    /// Builds a 1024 by 352 platform image on first use only. u and v run from -1 to 1 across the
    /// texture, so unit circles in (u, v) become wide ellipses in pixels. The layers, from outside
    /// in, are a faint glow out to radius 1.0, a bright ring from 0.80 to 0.91 and the deck inside
    /// 0.80, with a dark lip shifted by 0.14 in v beneath them.
    /// </summary>
    private static Texture2D Texture(bool selected)
    {
        if (selected && gold != null)
        {
            return gold;
        }

        if (!selected && blue != null)
        {
            return blue;
        }

        var texture = new Texture2D(1024, 352, TextureFormat.ARGB32, true)
        {
            name = selected ? "Plataforma central dorada" : "Plataforma lateral azul",
            filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp,
        };
        var pixels = new Color[1024 * 352];
        var ring = selected ? new Color(1f, .72f, .28f) : Color.white;
        var deck = selected ? new Color(.25f, .19f, .39f) : new Color(.10f, .20f, .34f);
        for (var y = 0; y < 352; y++)
        {
            for (var x = 0; x < 1024; x++)
            {
                // Pixel centres map into -1..1; x = 0 gives u = -1 + 1/1024.
                var u = (x + .5f) / 1024f * 2f - 1f;
                var v = (y + .5f) / 352f * 2f - 1f;
                var distance = Mathf.Sqrt(u * u + v * v);
                var colour = Color.clear;
                // Isometric lip under the deck.
                var under = Mathf.Sqrt(u * u + (v + .14f) * (v + .14f));
                if (under < .9f)
                {
                    // The lip's alpha is (0.96 - under) × 10, clamped, times 0.85: at its edge,
                    // under = 0.9 gives 0.6 × 0.85 = 0.51, and it reaches a full 0.85 from under =
                    // 0.86 inward.
                    colour = new Color(.015f, .025f, .06f, Mathf.Clamp01((.96f - under) * 10f) * .85f);
                }
                if (distance < .80f)
                {
                    // The deck overrides the lip and shades from 75% of the deck colour at v = -1
                    // to the full colour at v = 1.
                    colour = Color.Lerp(deck * .75f, deck, Mathf.Clamp01((v + 1f) * .5f));
                    colour.a = .96f;
                }
                else if (distance < .91f)
                {
                    var band = (distance - .80f) / .11f;
                    // band runs from 0 to 1 across the ring, and sin(band × π) peaks in the
                    // middle, so intense goes from 0.40 at the ring's edges to 1.0 at distance
                    // 0.855.
                    var intense = .40f + Mathf.Sin(band * Mathf.PI) * .60f;
                    colour = Color.Lerp(ring * .42f, Color.white, intense * .72f);
                    if (selected)
                    {
                        colour = Color.Lerp(ring, Color.white, intense * .55f);
                    }

                    // Alpha drops steeply at the outer edge: it is 0.6 at distance 0.91 and 1 for
                    // distances below about 0.897.
                    colour.a = Mathf.Clamp01((.93f - distance) * 30f);
                }
                else if (distance < 1.00f)
                {
                    colour = ring;
                    // The outer glow fades from 0.216 at distance 0.91 to 0 at 1.0.
                    colour.a = (1f - distance) * 2.4f;
                }

                pixels[y * 1024 + x] = colour;
            }
        }

        texture.SetPixels(pixels);
        // Apply(true, true) builds mipmaps for the trilinear filter and makes the texture no
        // longer readable from script.
        texture.Apply(true, true);
        if (selected)
        {
            gold = texture;
        }
        else
        {
            blue = texture;
        }

        return texture;
    }

    public static Rect DrawArea(int place)
    {
        // Include the ambient halo and isometric lip in hit testing and paint.
        var area = Area(place);
        // Raising the top by 30 and growing the height by 30 keeps the bottom edge fixed: y
        // 710..788 becomes 680..788.
        area.y -= 30f;
        area.height += 30f;
        return area;
    }

    /// <summary>
    /// Returns the animated platform surface for colour, creating its render texture and material
    /// on first use; colours other than the mech and weapon colours share slot 0.
    /// </summary>
    internal static RenderTexture Surface(Color colour)
    {
        var index = colour == HangarUpgradeHints.MechColour ? 1 :
                    colour == HangarUpgradeHints.WeaponColour ? 2 : 0;
        if (surfaces[index] == null)
        {
            surfaces[index] = new RenderTexture(1024, 486, 0, RenderTextureFormat.ARGB32)
            {
                name = "Plataforma con un solo aro y bruma",
                filterMode = FilterMode.Bilinear,
            };
            surfaces[index].Create();
            materials[index] = new Material(Resources.Load<Shader>("HangarPlatform"));
            materials[index].SetColor("_Energy", colour);
        }

        // The blit runs at most once per frame per slot, so several platforms with the same colour
        // reuse that frame's result.
        if (frames[index] != Time.frameCount)
        {
            materials[index].SetFloat("_Phase", Time.unscaledTime);
            // Blit changes the active render texture, so the previous one is put back for the
            // drawing that follows.
            var previous = RenderTexture.active;
            // The blue base image is the source for every slot, drawn through the HangarPlatform
            // shader with _Energy and _Phase set.
            Graphics.Blit(Texture(false), surfaces[index], materials[index]);
            RenderTexture.active = previous;
            frames[index] = Time.frameCount;
        }

        return surfaces[index];
    }

    private static Color Colour(HangarProfile profile, int place)
    {
        // With no profile, -1 is passed as the mech index.
        return HangarUpgradeHints.Colour(profile, profile != null ? profile.MechAt(place) : -1);
    }

    public static void DrawGui(HangarProfile profile = null)
    {
        // Only the Repaint pass draws, which also keeps surfaces from being blitted during layout
        // and input events.
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        for (var place = 0; place < 5; place++)
        {
            GUI.DrawTexture(DrawArea(place), Surface(Colour(profile, place)), ScaleMode.StretchToFill, true);
        }
    }

    public static void DrawGraphics(HangarProfile profile = null)
    {
        // Draws the same five platforms with Graphics.DrawTexture and has no event check.
        for (var place = 0; place < 5; place++)
        {
            Graphics.DrawTexture(DrawArea(place), Surface(Colour(profile, place)));
        }
    }
}

/// <summary>
/// Draws the pilot card and a modal editor for the pilot name and avatar; IsOpen is static, so
/// every instance shares it.
/// </summary>
public class HangarProfileMenu : MonoBehaviour
{
    public static bool IsOpen;
    private BeaconMode mode;
    private string nameDraft;
    private string avatarDraft;
    private string error = "";
    private int page;
    private static Font font;

    /// <summary>
    /// Attaches this component to the mode's GameObject the first time and refreshes its mode
    /// reference so OnGUI can draw the editor. The Edit button copies the current name and avatar
    /// into the drafts, clears the error and page, and opens the editor.
    /// </summary>
    public static void Header(BeaconMode mode, float scale, float height)
    {
        var menu = mode.GetComponent<HangarProfileMenu>();
        if (menu == null) menu = mode.gameObject.AddComponent<HangarProfileMenu>();
        menu.mode = mode;
        // Card geometry is base units times scale, anchored 102 scaled units above the given
        // height.
        var card = new Rect(18f * scale, height - 102f * scale, 440f * scale, 82f * scale);
        MechMenuAppearance.Frame(card);
        var avatar = PilotAvatarCatalog.Selected(mode.Hangar.PilotAvatarId);
        if (avatar?.Image != null)
        {
            PilotAvatarPicker.DrawPortrait(
                new Rect(card.x + 14f * scale, card.y + 13f * scale, 52f * scale, 52f * scale), avatar.Image);
        }

        Text(new Rect(card.x + 78f * scale, card.y + 7f * scale, 205f * scale, 34f * scale),
             mode.Human?.Name ?? "Piloto", Mathf.RoundToInt(23f * scale));
        Text(new Rect(card.x + 78f * scale, card.y + 42f * scale, 212f * scale, 24f * scale),
             "Nivel " + mode.Hangar.CombatLevel + " · XP " + mode.Hangar.Experience.ToString("N0"),
             Mathf.RoundToInt(16f * scale));
        if (RocketArmoryButtons.Button(new Rect(card.x + 294f * scale, card.y + 18f * scale, 132f * scale,
                46f * scale), "Editar", 0, Mathf.RoundToInt(21f * scale), false))
        {
            menu.nameDraft = mode.Human?.Name ?? "Piloto";
            menu.avatarDraft = mode.Hangar.PilotAvatarId;
            menu.error = "";
            menu.page = 0;
            IsOpen = true;
        }
    }

    /// <summary>
    /// Loads the menu font once and draws bold, white, left-aligned text no smaller than 12 points,
    /// building a new style on each call.
    /// </summary>
    private static void Text(Rect r, string value, int size)
    {
        if (font == null)
        {
            font = Resources.Load<Font>("UI/MenuFont");
        }

        var style = new GUIStyle(GUI.skin.label)
        {
            font = font, fontSize = Mathf.Max(12, size), fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
        };
        style.normal.textColor = Color.white;
        GUI.Label(r, value, style);
    }

    private void OnGUI()
    {
        // Drawn only while open and while the workshop is open; a closed workshop hides the editor
        // without clearing IsOpen.
        if (!IsOpen || mode == null || !mode.WorkshopOpen)
        {
            return;
        }

        // A depth of -200 draws this editor in front of GUI scripts with a higher depth.
        GUI.depth = -200;
        var previous = GUI.matrix;
        // The scrim covers the raw screen; the card uses the fixed virtual page scale.
        GUI.matrix = Matrix4x4.identity;
        SettingsVisualStyle.Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, .65f));
        GUI.matrix = ApprovedPopupStyle.Matrix(Screen.width, Screen.height);
        MechMenuAppearance.Frame(new Rect(450f, 200f, 1020f, 700f));
        Text(new Rect(490f, 230f, 700f, 50f), "MI PERFIL", 34);
        if (RocketArmoryButtons.Button(new Rect(1545f - 245f, 225f, 130f, 50f), "Cerrar", 0, 22, false))
        {
            IsOpen = false;
        }

        Text(new Rect(500f, 305f, 800f, 35f), "Nombre del piloto · 3 a 20 caracteres", 22);
        var entry = new GUIStyle(GUI.skin.textField)
        {
            font = font, fontSize = 28, padding = new RectOffset(14, 14, 10, 10),
        };
        // TextField caps input at 20 characters; the 3-character minimum is left to
        // TrySetPilotName.
        nameDraft = GUI.TextField(new Rect(500f, 350f, 900f, 58f), nameDraft ?? "", 20, entry);
        Text(new Rect(500f, 430f, 800f, 35f), "Imagen del perfil", 24);
        var entries = PilotAvatarCatalog.Entries;
        // Six avatars per page, rounded up: 13 entries give 3 pages and an empty catalogue still
        // gives 1; the page is clamped in case the catalogue shrank.
        var totalPages = Mathf.Max(1, (entries.Count + 5) / 6);
        page = Mathf.Clamp(page, 0, totalPages - 1);
        for (var i = page * 6; i < Mathf.Min(entries.Count, (page + 1) * 6); i++)
        {
            var avatar = entries[i];
            var local = i - page * 6;
            var tile = new Rect(500f + local * 150f, 480f, 140f, 155f);
            // Style index 1 highlights the tile of the drafted avatar.
            if (RocketArmoryButtons.Button(tile, "", avatar.Id == avatarDraft ? 1 : 0, 26, false))
            {
                avatarDraft = avatar.Id;
            }

            if (avatar.Image != null)
            {
                PilotAvatarPicker.DrawPortrait(new Rect(tile.x + 18f, tile.y + 12f, 104f, 110f), avatar.Image);
            }

            Text(new Rect(tile.x + 10f, tile.y + 124f, 125f, 28f), avatar.Name, 13);
        }

        // Previous and next are disabled at the ends, and GUI.enabled is turned back on after each
        // so later controls stay active.
        GUI.enabled = page > 0;
        if (RocketArmoryButtons.Button(new Rect(500f, 650f, 180f, 48f), "Anterior", 0, 20, false))
        {
            page--;
        }

        GUI.enabled = true;
        Text(new Rect(880f, 650f, 220f, 48f), (page + 1) + " / " + totalPages, 23);
        GUI.enabled = page < totalPages - 1;
        if (RocketArmoryButtons.Button(new Rect(1220f, 650f, 180f, 48f), "Siguiente", 0, 20, false))
        {
            page++;
        }

        GUI.enabled = true;
        Text(new Rect(500f, 715f, 900f, 45f), error, 20);
        if (RocketArmoryButtons.Button(new Rect(500f, 795f, 250f, 65f), "Cancelar", 0, 24, false))
        {
            IsOpen = false;
        }

        // Because of the &&, the name is validated only on a Save click; a failed check writes its
        // message into error, which is shown above, and the editor stays open.
        if (RocketArmoryButtons.Button(new Rect(1100f, 795f, 300f, 65f), "Guardar cambios", 1, 24, false) &&
            mode.TrySetPilotName(nameDraft, out error))
        {
            // The avatar is applied only if the catalogue still knows the drafted id; otherwise
            // only the name changes.
            if (PilotAvatarCatalog.Find(avatarDraft) != null)
            {
                mode.SetPilotAvatar(avatarDraft);
            }

            IsOpen = false;
        }

        // Restores the caller's GUI matrix changed for the scrim and card.
        GUI.matrix = previous;
    }

    /// <summary>
    /// Clears the shared flag so the editor is not left marked open after its component is gone.
    /// </summary>
    private void OnDestroy()
    {
        IsOpen = false;
    }
}
