/*
 * Renders an off-screen, orthographic preview of the launcher into a 1200×900 render texture.
 * Render rebuilds the stage through Build when it is missing or when Mounted or the slot changes.
 * It then frames the camera to the stage bounds from Yaw and Tilt, and keeps the stage active only
 * while the camera renders. Inspect turns mouse drags into Yaw and Tilt. Update runs, on unscaled
 * time, a demo volley of 12 rounds 0.2 s apart followed by an 8 s reload, and eases the covers.
 * Clear tears down everything Build created and also runs on destroy.
 */
using UnityEngine;
using UnityEngine.Rendering;

// Reusable, mouse-inspectable model in the hangar and customization
// preview. It can preview the weapon alone or a pair of them mounted on
// the mech of an equipment-catalogue slot.
public sealed class RocketLuncherStudio : MonoBehaviour
{
    /// <summary>
    /// The stage, camera, lights and texture are created by Build and released by Clear.
    /// </summary>
    GameObject stage; MechPortrait.Model mech; Camera camera; Light key, fill; RenderTexture image;
    /// <summary>
    /// Yaw is in degrees wrapped to [0, 360); Tilt is clamped to ±50.
    /// </summary>
    public float Yaw = 335, Tilt;
    public bool Mounted, Closed, Demo;
    public int Remaining { get; private set; } = 12;
    public float ReloadRemaining => reloadUntil > 0
        ? Mathf.Max(0, reloadUntil - Time.unscaledTime) : 0;
    RocketLuncherVisual[] weapons;
    /// <summary>
    /// slot -1 means no catalogue slot has been built yet. control holds the captured GUI control
    /// id so OnDisable can release it.
    /// </summary>
    Bounds bounds; int control, slot = -1; float nextShot, reloadUntil; bool previousMounted;
    public void Inspect(Rect area)
    {
        // The fixed hint keeps the same id for this area across IMGUI events.
        int id = GUIUtility.GetControlID(1380926283, FocusType.Passive, area);
        Event e = Event.current;
        // A left press inside the area captures the mouse, so later drags count even outside it.
        // Dragging 10 px right lowers Yaw by 6.5; dragging 10 px down raises Tilt by 2.
        if (e.type == EventType.MouseDown && e.button == 0 && area.Contains(e.mousePosition))
        { GUIUtility.hotControl = control = id; e.Use(); return; }
        if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id)
        {
            Yaw = Mathf.Repeat(Yaw - e.delta.x * .65f, 360);
            Tilt = Mathf.Clamp(Tilt + e.delta.y * .2f, -50, 50);
            e.Use(); return;
        }
        if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
        { GUIUtility.hotControl = control = 0; e.Use(); }
    }
    public Texture View(BeaconMode mode, int selected)
    {
        // Renders only on Repaint; other events reuse the last texture, which is null before the
        // first render.
        return Event.current.type == EventType.Repaint ? Render(mode, selected) : image;
    }
    public Texture Render(BeaconMode mode, int selected)
    {
        if (stage == null || previousMounted != Mounted || (Mounted && slot != selected)) Build(mode, selected);
        if (stage == null) return null;
        // Distance grows with the stage size, and the far plane at four times that distance keeps
        // the whole stage in range.
        float distance = bounds.size.magnitude * 2f + 8f; camera.farClipPlane = distance * 4f;
        Quaternion orientation = Quaternion.Euler(-Tilt, Yaw, 0);
        // The small x and y offsets view the model slightly from the side and above.
        Vector3 view = orientation * new Vector3(.25f, .1f, 1f).normalized;
        camera.transform.position = bounds.center + view * distance; camera.transform.LookAt(bounds.center);
        float height = 0, width = 0;
        // Bits 0, 1 and 2 of i pick the minus or plus extent on x, y and z, so the loop visits all
        // 8 box corners in camera space.
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            Vector3 local = camera.transform.InverseTransformPoint(corner);
            height = Mathf.Max(height, Mathf.Abs(local.y)); width = Mathf.Max(width, Mathf.Abs(local.x));
        }
        // orthographicSize is half the view height, so width is converted through the aspect, with
        // a 12% margin. For half-extents of 2 high and 4 wide at 1.333 aspect: max(2, 3) × 1.12 =
        // 3.36.
        camera.orthographicSize = Mathf.Max(height, width / camera.aspect) * 1.12f;
        // The lights turn with the camera, so the model stays lit the same way from any angle.
        key.transform.rotation = camera.transform.rotation * Quaternion.Euler(25, -30, 0);
        fill.transform.rotation = camera.transform.rotation * Quaternion.Euler(10, 130, 0);
        // Other scene lights drop layer 30 for the render, leaving only key and fill on the
        // camera's layer. The finally block restores their masks even if rendering throws.
        Light[] lights = FindObjectsByType<Light>();
        int[] masks = new int[lights.Length];
        for (int i = 0; i < lights.Length; i++)
        {
            masks[i] = lights[i].cullingMask;
            if (lights[i] != key && lights[i] != fill) lights[i].cullingMask &= ~(1 << 30);
        }
        try { stage.SetActive(true); key.enabled = fill.enabled = true; camera.Render(); }
        finally
        {
            stage.SetActive(false); key.enabled = fill.enabled = false;
            for (int i = 0; i < lights.Length; i++) if (lights[i] != null) lights[i].cullingMask = masks[i];
        }
        return image;
    }
    void Build(BeaconMode mode, int selected)
    {
        // slot and previousMounted are recorded before the prefab load. If the load fails, stage
        // stays null, Render returns null and the next Render retries.
        Clear(); slot = selected; previousMounted = Mounted;
        stage = new GameObject("Rocket Luncher · estudio de calidad");
        // The stage sits far from the scene origin.
        stage.transform.position = new Vector3(16000, 14000, 16000);
        if (Mounted)
        {
            mech = mode.Arena.Loadout.CreateCatalogModel(selected);
            mech.Stage.transform.SetParent(stage.transform, false);
            mech.Stage.transform.localPosition = Vector3.zero;
            mech.Stage.SetActive(true);
        }
        GameObject scene = Resources.Load<GameObject>("RocketLuncher6");
        if (scene == null) { Clear(); return; }
        // Two weapons when mounted on the mech, one when shown alone.
        weapons = new RocketLuncherVisual[Mounted ? 2 : 1];
        for (int i = 0; i < weapons.Length; i++)
        {
            GameObject instance = Object.Instantiate(scene, stage.transform, false);
            if (Mounted)
            {
                // Offsets depend on the slot: one set for 3, one for 1 and 4, one for all others;
                // index 0 is the left (negative x) weapon.
                instance.transform.localPosition = new Vector3(
                    selected == 3 ? (i == 0 ? -1.35f : 1.35f)
                        : selected == 1 || selected == 4 ? (i == 0 ? -1.05f : 1.05f)
                        : (i == 0 ? -1.58f : 1.58f),
                    selected == 3 ? 2.8f : selected == 1 || selected == 4 ? 3.27f : 2.07f,
                    selected == 3 ? .65f : selected == 1 || selected == 4 ? .25f : .3f);
                instance.transform.localScale = Vector3.one * WeaponVisualScale.ForEnergy(6);
                if (selected == 3)
                {
                    // Shift the weapon so its bounds sit just outside the arm.
                    Renderer[] parts = instance.GetComponentsInChildren<Renderer>();
                    if (parts.Length > 0)
                    {
                        // desired places the combined bounds centre at x = ±(0.78 + half-width +
                        // 0.03). With a half-width of 0.2 that is ±1.01, at y 3.75 and z 0; the
                        // difference is added to the position.
                        Bounds part = parts[0].bounds;
                        for (int j = 1; j < parts.Length; j++) part.Encapsulate(parts[j].bounds);
                        Vector3 fingertip = stage.transform.InverseTransformPoint(part.center);
                        Vector3 desired = new Vector3((i == 0 ? -1 : 1) * (.78f +
                                                      part.extents.x + .03f), 3.75f, 0);
                        instance.transform.localPosition += desired - fingertip;
                    }
                }
            }
            // This can be null when the prefab lacks the component; later loops skip null entries.
            weapons[i] = instance.GetComponent<RocketLuncherVisual>();
        }
        bool any = true;
        // The bounds cover every renderer under the stage, including the mech.
        foreach (Renderer renderer in stage.GetComponentsInChildren<Renderer>())
        { if (any) { bounds = renderer.bounds; any = false; } else bounds.Encapsulate(renderer.bounds); }
        camera = new GameObject("Cámara Rocket Luncher").AddComponent<Camera>();
        camera.enabled = false;
        // The camera draws only layer 30 on a transparent background, so the UI shows through.
        camera.cullingMask = 1 << 30; camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Color.clear;
        camera.orthographic = true; camera.allowHDR = false;
        image = new RenderTexture(1200, 900, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
        image.Create(); camera.targetTexture = image; camera.aspect = 1200f / 900f;
        // This is a first guess only; Render recomputes the size each call.
        float height = bounds.extents.magnitude;
        camera.orthographicSize = height * 1.13f;
        key = Light("Luz principal Rocket", 1.05f, Color.white);
        fill = Light("Relleno Rocket", 0.45f, new Color(.77f, .85f, 1f));
        // Gives the new weapons full ammo and the current cover state.
        ResetDemo();
    }
    /// <summary>
    /// Created disabled and limited to layer 30; Render enables it only for the duration of the
    /// render.
    /// </summary>
    Light Light(string name, float intensity, Color color)
    {
        Light light = new GameObject(name).AddComponent<Light>();
        light.type = LightType.Directional; light.intensity = intensity;
        light.color = color; light.cullingMask = 1 << 30; light.enabled = false;
        return light;
    }
    /// <summary>
    /// Stops any demo and refills before flipping the covers.
    /// </summary>
    public void ToggleCovers()
    {
        ResetDemo();
        Closed = !Closed;
    }
    public void StartDemo()
    {
        ResetDemo();
        Closed = false;
        Demo = true;
        // The first shot fires on the next Update.
        nextShot = Time.unscaledTime;
    }
    public void ResetDemo()
    {
        Demo = false;
        Remaining = 12;
        reloadUntil = 0;
        if (weapons != null) foreach (RocketLuncherVisual r in weapons)
            if (r != null) { r.Ammo(12); r.Close(Closed ? 1 : 0); }
    }
    void Update()
    {
        if (stage == null || weapons == null) return;
        // includeInactive is needed because the stage stays inactive outside Render.
        foreach (RocketStudioRound r in stage.GetComponentsInChildren<RocketStudioRound>(true))
            r.Step(Time.unscaledDeltaTime);
        float now = Time.unscaledTime;
        if (Demo && Remaining > 0 && now >= nextShot)
        {
            // Rounds run from 0 to 11.
            int round = 12 - Remaining;
            foreach (RocketLuncherVisual weapon in weapons)
                if (weapon != null)
                {
                    GameObject shot = weapon.Shot(round);
                    if (shot != null)
                    {
                        // Parenting to the stage keeps the round inside the preview. It flies
                        // along the stage's forward vector at 7 units per second for 0.55 s, about
                        // 3.85 units.
                        shot.transform.SetParent(stage.transform, true);
                        shot.AddComponent<RocketStudioRound>().Initialize(stage.transform.forward);
                    }
                }
            Remaining--;
            nextShot = now + .2f;
            foreach (RocketLuncherVisual w in weapons) if (w != null) w.Ammo(Remaining);
            // The twelfth shot lands 2.2 s after the start and starts the 8 s reload.
            if (Remaining == 0) reloadUntil = now + 8f;
        }
        // After the reload the demo ends with a full magazine; it does not loop.
        if (Demo && Remaining == 0 && now >= reloadUntil)
        {
            Demo = false;
            Remaining = 12;
            reloadUntil = 0;
            foreach (RocketLuncherVisual r in weapons) if (r != null) r.Ammo(12);
        }
        foreach (RocketLuncherVisual weapon in weapons)
            if (weapon != null)
                weapon.Close(Mathf.MoveTowards(weapon.Closure,
                    Closed || Remaining == 0 ? 1 : 0, Time.unscaledDeltaTime * 3));
    }
    void Release(Object value)
    {
        if (value == null) return;
        // Destroy is deferred and only allowed in play mode, so edit mode uses DestroyImmediate.
        if (Application.isPlaying) Destroy(value); else DestroyImmediate(value);
    }
    void Clear()
    {
        mech?.Dispose(); mech = null;
        // Deactivating first hides the stage at once, since Destroy only takes effect at the end
        // of the frame.
        if (stage != null) stage.SetActive(false);
        Release(stage);
        stage = null;
        if (camera != null)
        {
            // The camera is detached from the texture before the texture is released and
            // destroyed.
            camera.targetTexture = null;
            Release(camera.gameObject);
        }
        if (key != null) Release(key.gameObject);
        if (fill != null) Release(fill.gameObject);
        if (image != null)
        {
            image.Release();
            Release(image);
        }
        camera = null; key = fill = null; image = null; weapons = null;
    }
    void OnDisable()
    { if (control != 0 && GUIUtility.hotControl == control) GUIUtility.hotControl = 0; control = 0; }
    void OnDestroy() => Clear();
}
/// <summary>
/// Moves a preview round along a fixed direction at 7 units per second and destroys it after 0.55
/// s. It has no Update of its own, so it only moves when RocketLuncherStudio calls Step.
/// </summary>
public sealed class RocketStudioRound : MonoBehaviour
{
    Vector3 direction; float age;
    public void Initialize(Vector3 value) { direction = value; }
    public void Step(float dt)
    {
        age += dt; transform.position += direction * dt * 7;
        if (age > .55f) Object.Destroy(gameObject);
    }
}
