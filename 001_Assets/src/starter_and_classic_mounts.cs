/*
 * Sizes a weapon mesh to its owner, seats it at a wrist or shoulder socket and hangs a
 * three-cylinder steel pin beneath it; the same file draws procedural lightning and remembers
 * manual aim points. FitRocket routes an id either to Fit or to other mount classes. Fit measures
 * renderer bounds and rescales the weapon, then gets a target from FindSocket or ShoulderSocket or
 * falls back to the Socket constants. It moves the weapon and rebuilds the pin, whose material
 * StarterMountMaterial destroys along with it. StormLightning regenerates tube meshes from random
 * paths until its time runs out or its tracked transform is gone, and StormManualAim keeps one
 * deployment-tagged aim point per owner.
 */
using UnityEngine;

/// <summary>
/// Initial and classic weapons share one visual contract: the arm bones bend
/// through movement, while the weapon keeps its identity and one visible
/// collar at its socket.
/// </summary>
public static class StarterWeaponMount
{
    /// <summary>
    /// Every branch that reaches Fit passes energy 6 and asks for a shoulder seat; the branches
    /// differ only in whether the weapon keeps its current scale and whether it is turned to the
    /// socket. The checks run in order, so an id accepted by MechRoster.Added is handled there even
    /// if it also appears in the 1, 4, 3 test below.
    /// </summary>
    public static void FitRocket(Transform weapon, int id, int side)
    {
        if (id == 11)
        {
            Fit(weapon, id, side, 6, true, 1f, true, true);
            return;
        }
        if (id == 10)
        {
            // Resetting to unit local scale first means the preserved size is the model's own, not
            // whatever scale an earlier fit left on it.
            weapon.localScale = Vector3.one;
            Fit(weapon, id, side, 6, true, 1f, true, true);
            return;
        }
        if (MechRoster.Added(id))
        {
            Fit(weapon, id, side, 6, true, 1f, false, id == 7);
            return;
        }
        // Passing false for id 3 does not stop it being oriented, because Fit orients ids 10, 6, 5
        // and 3 whenever a shoulder target exists.
        if (id == 1 || id == 4 || id == 3)
        {
            Fit(weapon, id, side, 6, true, 1f, false, id != 3);
            return;
        }
        if (id == 2)
            weapon.localPosition = BallVisual.WeaponSeat(side);
        WeaponMountAdapter.Fit(weapon, id, side, id == 2);
    }

    /// <summary>
    /// The returned name serves both as the Resources path loaded in ShoulderSocket and as the
    /// prefix of socket object names in FindSocket.
    /// </summary>
    private static string Resource(int id) => id == 3 ? "Guardian" : id is 1 or 4 ? "HeilerTesla" : id == 10 ? "Cometa" : MechRoster.Resource(id);
    /// <summary>
    /// Returns null when the weapon has no PracticeTarget above it, and Fit then falls back to the
    /// fixed Socket offsets.
    /// </summary>
    public static Transform FindSocket(Transform weapon, int id, int side)
    {
        PracticeTarget owner = weapon.GetComponentInParent<PracticeTarget>();
        if (owner == null) return null;
        if (id == 11)
            return VerticeDrive.Socket(owner.transform, side);
        if (id == 12)
            return owner.GetComponentInChildren<VoladorFlight>(true)?.Socket(side);
        // Weapon 10 names its left/right sockets mirrored to the player's side.
        int target = id == 10 ? 1 - side : side;
        // For example, id 10 with side 0 searches for "CometaSocketRight", while id 2 ignores the
        // mirroring and uses its own ball socket names.
        string prefix = id == 2 ? (side == 0 ? "BallSocketLeft" : "BallSocketRight")
            : (id == 11 ? "Vertice" : Resource(id)) + "Socket" + (target == 0 ? "Left" : "Right");
        // Inactive children are included, and the first exact name match in hierarchy order wins.
        foreach (Transform candidate in owner.GetComponentsInChildren<Transform>(true))
            if (candidate.name == prefix)
                return candidate;
        return null;
    }
    /// <summary>
    /// Ids 2, 10, 11 and 12 use the wrist socket itself as their shoulder, and ids 1 and 4 delegate
    /// to TeslaShoulderMount. Every other id gets a socket object created once and cached under the
    /// wrist's parent.
    /// </summary>
    public static Transform ShoulderSocket(Transform weapon, int id, int side)
    {
        if (id == 1 || id == 4)
            return TeslaShoulderMount.Socket(weapon, side);
        Transform wrist = FindSocket(weapon, id, side);
        if (id != 2 && id != 10 && id != 12 && id != 11)
        {
            if (wrist == null) return null;
            string name = "Gemelas shoulder " + side;
            // The shoulder is created once per side and then reused, so its position reflects the
            // bone pose at the first call; later calls skip all the placement below.
            Transform existing = wrist.parent.Find(name);
            if (existing != null) return existing;
            GameObject prefab = Resources.Load<GameObject>(Resource(id));
            Transform prefabParent = null;
            foreach (Transform candidate in prefab.GetComponentsInChildren<Transform>(true))
                if (candidate.name == wrist.parent.name)
                { prefabParent = candidate; break; }
            // This is the rotation the bone has gained since its prefab pose, found by matching
            // the runtime bone to the prefab transform of the same name; it carries the
            // prefab-measured offsets into the current pose. Without a match, the weapon's parent
            // rotation is used.
            Quaternion basis = prefabParent != null ? wrist.parent.rotation * Quaternion.Inverse(prefabParent.rotation) : weapon.parent.rotation;
            Vector3 localOffset = id == 6
                // The cannon bone's local origin is not its collar. Declare its
                // measured collar center in bone coordinates, then apply the
                // runtime basis to translate and turn it.
                ? new Vector3(side == 0 ? 0.2f : -0.2f, 0.15f, -0.18f)
                // Prefab-measured centers in the bone's basis.
                : new Vector3(side == 0 ? 0.2f : -0.2f, 0.24f, -0.24f);
            GameObject socket = new GameObject(name);
            socket.transform.SetParent(wrist.parent, false);
            socket.transform.position = wrist.position + basis * localOffset;
            // Id 7 takes the bone basis, so its socket turns with the bone rather than with the
            // wrist socket.
            socket.transform.rotation = id == 7 ? basis : wrist.rotation;
            if (id == 5)
            {
                // The pioneer's shoulder is placed relative to the owner's
                // root, scaled with the pioneer.
                Transform runtimePioneer = weapon.GetComponentInParent<PracticeTarget>().transform;
                // Before scaling, side 0 sits at x -0.5 and side 1 at +0.5, measured from the
                // owner's root; this overrides both the wrist-based position and the rotation set
                // above.
                socket.transform.position = runtimePioneer.position + basis
                    * (new Vector3(side == 0 ? -0.5f : 0.5f, 1.65f, 0.0f)
                       * MechRoster.PioneroScale);
                socket.transform.rotation = basis;
            }
            if (id == 3)
            {
                // Guardian's shoulders are placed relative to the owner's root.
                Transform runtime = weapon.GetComponentInParent<PracticeTarget>().transform;
                // Side 0 sits at x -0.6 and side 1 at +0.6, 3.75 up, all multiplied by the legacy
                // scale.
                socket.transform.position = runtime.position + basis
                    * (new Vector3(side == 0 ? -0.6f : 0.6f, 3.75f, 0.0f)
                       * MechHeightPolicy.LegacyScale(id));
                socket.transform.rotation = basis;
            }
            if (id == 6)
            {
                // The measured anchor is in the cannon-bone local coordinates;
                // no roster scale is applied.
                Transform runtime = weapon.GetComponentInParent<PracticeTarget>().transform;
                Quaternion basis6 = basis;
                // The anchor is a fixed point above the owner's root. Each shoulder then sits 0.49
                // along the basis' right axis, on the negative side for side 0 and the positive
                // side for side 1.
                Vector3 anchor = runtime.position + basis
                    * new Vector3(-0.00659f, 2.408f, -0.01782f);
                socket.transform.position = anchor + basis6 * Vector3.right
                    * (side == 0 ? -0.49f : 0.49f);
                socket.transform.rotation = basis6;
            }
            return socket.transform;
        }
        return wrist;
    }
    /// <summary>
    /// This is the fallback seat in the wrist frame, used when no socket transform is found. For
    /// any id other than 5, side 0 gives (-0.64, 2.2 - 2.25 = -0.05, 0.24). Id 5 uses 0.82, 1.12
    /// and 0.24 times the pioneer scale, with the height still reduced by 2.25.
    /// </summary>
    public static Vector3 Socket(int id, int side)
    {
        return new Vector3((side == 0 ? -1 : 1) * (id == 5 ? 0.82f * MechRoster.PioneroScale : 0.64f), (id == 5 ? 1.12f * MechRoster.PioneroScale : 2.2f) - 2.25f, id == 5 ? .24f * MechRoster.PioneroScale : .24f);
    }
    /// <summary>
    /// Builds a box, in the weapon's parent frame, around the mesh-bounds corners of every renderer
    /// under the weapon, inactive ones included. Renderers below a StarterMountMaterial, which
    /// marks the pin fixture, are excluded so an existing pin does not inflate the size. Renderers
    /// without a MeshFilter mesh are skipped. When nothing is measured, the result is an empty box
    /// at the origin.
    /// </summary>
    private static Bounds BoundsInFrame(Transform anchor)
    {
        Transform frame = anchor.parent;
        var found = false;
        var result = new Bounds();
        foreach (var renderer in anchor.GetComponentsInChildren<Renderer>(true))
            if (renderer.GetComponentInParent<StarterMountMaterial>() == null
                && renderer.GetComponent<MeshFilter>()?.sharedMesh is {} mesh)
            {
                Bounds box = mesh.bounds;
                // Bits 0, 1 and 2 of corner pick the minus or plus side on x, y and z; corner 5
                // (binary 101) is (+x, -y, +z).
                for (int corner = 0; corner < 8; corner++)
                {
                    var half = box.extents;
                    Vector3 point = box.center + Vector3.Scale(half,
                        new Vector3((corner & 1) == 0 ? -1 : 1,
                            (corner & 2) == 0 ? -1 : 1,
                            (corner & 4) == 0 ? -1 : 1));
                    Vector3 local = frame.InverseTransformPoint(
                        renderer.transform.TransformPoint(point));
                    // The first corner seeds the box so that the frame origin is not pulled into
                    // it.
                    if (found) result.Encapsulate(local); else { result = new Bounds(local, Vector3.zero); found = true; }
                }
            }
        return result;
    }

    /// <summary>
    /// Apply the proven bone transform exactly. Optional sizing and dynamic
    /// bolt-framing declarations are used only by non-revert mech weapons.
    /// </summary>
    public static void Fit(Transform anchor, int id, int side, int energy, bool shoulder = false, float sizeMultiplier = 1f, bool preserveSize = false, bool orientedShoulder = false, bool rearCollar = false)
    {
        // Id 8 is fitted entirely by its own mount and gets no pin from here.
        if (id == 8)
        {
            AracnidoMount.Fit(anchor, side, energy, sizeMultiplier, preserveSize);
            return;
        }
        Transform wristFrame = anchor.parent;
        Transform legacyPin = anchor.Find("Pin y balero integrado");
        // A pin left as a direct child by an earlier fit is removed first, so refits do not stack
        // fixtures. It is deactivated at once because Destroy in play mode only takes effect at
        // the end of the frame.
        if (legacyPin != null) { legacyPin.gameObject.SetActive(false); if (Application.isPlaying) Object.Destroy(legacyPin.gameObject); else Object.DestroyImmediate(legacyPin.gameObject); }
        Bounds local = BoundsInFrame(anchor);
        float span = Mathf.Max(local.size.x, local.size.y, local.size.z);
        // Energy from 4 to 16 maps to a factor from 0.9 to 1.15 and is clamped outside that range.
        // With the energy 6 that FitRocket passes, InverseLerp gives 2/12, the factor is about
        // 0.942, and a non-pioneer target size is about 0.80 parent units.
        float fit = (id == 5 ? 0.6f * MechRoster.PioneroScale : 0.85f) * Mathf.Lerp(0.9f, 1.15f, Mathf.InverseLerp(4f, 16f, energy));
        if (!preserveSize)
            anchor.localScale *= fit * Mathf.Max(.01f, sizeMultiplier) / Mathf.Max(.001f, span);
        // The bounds are measured again because the placement below needs the extents at the new
        // scale.
        local = BoundsInFrame(anchor);
        // The shoulder request is honoured only for the listed ids; any other id is seated at the
        // wrist.
        shoulder &= id == 2 || id == 11 || id == 12 || id == 10 || id == 7 || id == 6 || id == 5 || id == 3 || id == 1 || id == 4;
        Transform target = shoulder ? ShoulderSocket(anchor, id, side) : FindSocket(anchor, id, side);
        // Converted into the wrist frame so that a found socket and the fallback constants are
        // expressed in the same space.
        Vector3 socket = target != null ? wristFrame.InverseTransformPoint(target.position) : Socket(id, side);
        float direction = side == 0 ? -1f : 1f;
        // Oriented seating needs a real target, because it copies that target's rotation and
        // position.
        bool oriented = shoulder && ((id == 10 || id == 6 || id == 5 || id == 3)
            || orientedShoulder) && target != null;
        // In the unoriented branch the anchor's parent is the wrist frame, so adding to
        // localPosition shifts the parent-frame bounds by exactly that vector. A shoulder seat
        // moves the centre extents.x + 0.03 outward from the socket, leaving the inner face 3 cm
        // away from it. A wrist seat centres x and y on the socket and leaves the minimum z face
        // 0.03 behind it.
        if (oriented)
        {
            // Ids 2, 10 and 11 keep the wrist frame's rotation; the others turn to the socket's
            // rotation.
            Quaternion weaponBasis = id == 2 || id == 10 || id == 11
                ? wristFrame.rotation : target.rotation;
            anchor.rotation = weaponBasis;
            // rearCollar also switches the measurement to real vertices, so the seat point below
            // follows the actual surface rather than a loose box.
            Bounds orientedBounds = BoundsInOrientation(
                anchor, weaponBasis, rearCollar);
            // The weapon's outer plane lands on the socket with a small
            // lateral margin.
            Vector3 boundsCenter = anchor.position + weaponBasis *
                orientedBounds.center;
            // In the default branch, the box centre ends up extents.x plus a margin outward from
            // the target. For example, side 1 with extents.x 0.4 puts the centre 0.43 along the
            // basis' right axis, so the inner face is 3 cm from the socket (12 cm for id 12). The
            // rear-collar branch instead puts a point on the inner face, 27 percent of the length
            // up from the minimum z, exactly on the target.
            if (rearCollar)
            {
                // A streamlined profile is seated at a point along its rear
                // length instead of its silhouette centre.
                Vector3 massFrame = new Vector3(
                    orientedBounds.center.x
                        - direction * orientedBounds.extents.x,
                    orientedBounds.center.y,
                    orientedBounds.min.z + orientedBounds.size.z * 0.27f);
                Vector3 massCenter = anchor.position + weaponBasis * massFrame;
                anchor.position += target.position - massCenter;
            }
            else
                anchor.position += target.position + weaponBasis
                    * Vector3.right * direction * (orientedBounds.extents.x
                        + (id == 12 ? .12f : .03f)) - boundsCenter;
        }
        else
        anchor.localPosition += shoulder
            // The shoulder is an axial seat, not the old side-wrist contract.
            // Put the weapon's outer plane on the shoulder collar and retain
            // a visible 3 cm margin.
            ? new Vector3(
                socket.x + (side == 0 ? -1 : 1) * (local.extents.x + .03f)
                    - local.center.x,
                socket.y - local.center.y,
                socket.z - local.center.z)
            : new Vector3(
                socket.x - local.center.x,
                socket.y - local.center.y,
                socket.z - .03f - local.min.z);
        // The pin is a child of the weapon, so it moves with the weapon and is found by name on
        // the next fit.
        Transform coupling = new GameObject("Pin y balero integrado").transform;
        coupling.SetParent(anchor, false);
        coupling.position = wristFrame.TransformPoint(socket);
        // An oriented pin takes the target's rotation, except for ids 10 and 11, which keep the
        // wrist frame's rotation.
        coupling.rotation = oriented && id != 10 && id != 11 ? target.rotation : wristFrame.rotation;
        // Undo the weapon's local scale on this internal fixture so the pin
        // keeps its real world size.
        coupling.localScale = Vector3.one / anchor.localScale.x;
        // Shoulder pins run along the coupling's x axis, negative for side 0 and positive for side
        // 1; wrist pins run along its forward axis.
        Vector3 axis = shoulder ? Vector3.right * direction : Vector3.forward;
        // A new material is made for every fit and handed to the StarterMountMaterial on the pin,
        // so it is destroyed when that pin is.
        Material steel = new Material(Shader.Find("Standard"))
        { name = "Acero del pin modular", color = new Color(.19f, .22f, .27f) };
        // Cylinder primitives are one unit across and two tall along local y, so a y scale of
        // length * 0.5 yields the stated length, and the rotation turns y onto the pin axis. For
        // id 5, positions and sizes are multiplied by the pioneer scale.
        void Cylinder(string name, float at, float diameter, float length)
        {
            // The collider is disabled before Destroy because destruction in play mode is deferred
            // to the end of the frame.
            var part = GameObject.CreatePrimitive(PrimitiveType.Cylinder); part.GetComponent<Collider>().enabled = false;
            if (Application.isPlaying) Object.Destroy(part.GetComponent<Collider>()); else Object.DestroyImmediate(part.GetComponent<Collider>());
            part.layer = 8; part.name = name; part.transform.SetParent(coupling, false);
            float cut = id == 5 ? MechRoster.PioneroScale : 1f;
            part.transform.localPosition = axis * (at * cut);
            part.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis);
            part.transform.localScale = new Vector3(diameter, length * .5f, diameter) * cut;
            part.GetComponent<Renderer>().sharedMaterial = steel;
        }
        steel.SetFloat("_Metallic", .85f); steel.SetFloat("_Glossiness", .7f);
        coupling.gameObject.AddComponent<StarterMountMaterial>().Owned = steel;
        // Three concentric parts: retained collar, male pin, lock.
        Cylinder("Balero retenido", 0, .24f, .1f);
        // Along the axis, the collar spans -0.05 to 0.05, the pin -0.145 to 0.095 and the lock
        // 0.045 to 0.095 before any id 5 scaling, so the pin runs through both of the other parts.
        Cylinder("Pin macho insertado", -.025f, .13f, .24f);
        Cylinder("Seguro del arma", .07f, .22f, .05f);
        // Only a real socket transform can be followed, so fallback seats get no follower. One
        // StarterMountFollow per weapon is reused and rebound on each fit.
        if (target != null)
        {
            var follow = anchor.gameObject.GetComponent<StarterMountFollow>();
            if (follow == null) follow = anchor.gameObject.AddComponent<StarterMountFollow>();
            follow.Bind(target, coupling);
        }
    }

    /// <summary>
    /// Builds a box of the weapon's geometry in world units, relative to the anchor's position and
    /// expressed in the given rotation's axes. Like BoundsInFrame, it excludes the pin fixture and
    /// meshless renderers.
    /// </summary>
    private static Bounds BoundsInOrientation(
        Transform anchor, Quaternion orientation, bool precise = false)
    {
        Quaternion inverse = Quaternion.Inverse(orientation);
        var found = false; var result = new Bounds();
        foreach (var renderer in anchor.GetComponentsInChildren<Renderer>(true))
            if (renderer.GetComponentInParent<StarterMountMaterial>() == null
                && renderer.GetComponent<MeshFilter>()?.sharedMesh is {} mesh)
            {
                // Vertices are read only from readable meshes; otherwise the eight corners of each
                // mesh box are used, which can overstate the extent once the box is rotated.
                if (precise && mesh.isReadable)
                    foreach (Vector3 vertex in mesh.vertices)
                    {
                        Vector3 local = inverse * (renderer.transform.TransformPoint(vertex) - anchor.position);
                        if (found) result.Encapsulate(local);
                        else { result = new Bounds(local, Vector3.zero); found = true; }
                    }
                else
                {
                Bounds box = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = box.center + Vector3.Scale(box.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1));
                    Vector3 local = inverse * (renderer.transform.TransformPoint(point) - anchor.position);
                    if (found) result.Encapsulate(local); else { result = new Bounds(local, Vector3.zero); found = true; }
                }
                }
            }
        return result;
    }
}

/// <summary>
/// Ties the lifetime of a runtime-created material to the pin object that uses it.
/// </summary>
public sealed class StarterMountMaterial : MonoBehaviour
{
    public Material Owned;
    private void OnDestroy()
    {
        // DestroyImmediate is used outside play mode, where Destroy is not allowed.
        if (Owned != null) { if (Application.isPlaying) Destroy(Owned); else DestroyImmediate(Owned); }
    }
}

/// <summary>
/// True branched lightning, not a flash quad: luminous cylindrical fibres,
/// forks and a blue point light. A short-lived secondary cluster wraps a
/// short-circuited target.
/// </summary>
public sealed class StormLightning : MonoBehaviour
{
    /// <summary>
    /// These are created once on first use and shared by every bolt; their colours match the base
    /// tints that LateUpdate scales.
    /// </summary>
    private static Material glow, white;
    private Mesh halo, core;
    private MeshFilter outer, inner;
    private Transform source, victim;
    private Vector3 end;
    /// <summary>
    /// until is the end time, next is the time of the next geometry rebuild, and born is the
    /// creation time used for the flicker.
    /// </summary>
    private float until, next, born;
    private bool wrapping;

    /// <summary>
    /// Pulsed discharges last 0.34 s and others 0.28 s.
    /// </summary>
    public static void Discharge(Transform muzzle, Vector3 point, bool pulse)
    {
        Create(muzzle, point, null, pulse ? .34f : .28f);
    }
    /// <summary>
    /// The cluster tracks the target and ends once the target's transform is destroyed.
    /// </summary>
    public static void ShortCircuit(PracticeTarget target)
    {
        Create(null, Vector3.zero, target.transform, .55f);
    }
    /// <summary>
    /// Discharge supplies a source and ShortCircuit supplies a victim; wrapping records which mode
    /// the bolt is in. The timed Destroy backs up the deadline check in LateUpdate.
    /// </summary>
    private static void Create(Transform source, Vector3 end, Transform victim, float duration)
    {
        if (glow == null)
        {
            glow = new Material(Shader.Find("Lanratix/AlienLightning"));
            glow.color = new Color(.025f, .5f, 1f, .30f);
            white = new Material(Shader.Find("Lanratix/AlienLightning"));
            white.color = new Color(.65f, .95f, 1f, .95f);
        }
        var owner = new GameObject(victim == null
            ? "Relámpago Némesis 3D" : "Cortocircuito envolvente");
        var bolt = owner.AddComponent<StormLightning>();
        bolt.source = source; bolt.end = end;
        bolt.victim = victim; bolt.wrapping = victim != null;
        bolt.until = Time.time + duration; bolt.born = Time.time;
        var light = owner.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(.05f, .65f, 1f);
        light.intensity = 1.8f; light.range = 5f;
        light.shadows = LightShadows.None;
        // The owner is never moved after this, so the point light stays where the bolt began.
        owner.transform.position = victim != null
            ? victim.position + Vector3.up * 2f : source.position;
        bolt.halo = new Mesh(); bolt.core = new Mesh();
        bolt.outer = bolt.Surface("Resplandor cian", bolt.halo, glow);
        bolt.inner = bolt.Surface("Núcleo eléctrico", bolt.core, white);
        Destroy(owner, duration);
    }
    /// <summary>
    /// The owner keeps its default rotation and scale and is never moved after Create, so placing
    /// the child at the world origin makes vertices written in world coordinates render exactly
    /// where they are.
    /// </summary>
    private MeshFilter Surface(string name, Mesh mesh, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        // The parent remains anchored at the muzzle/victim; the strike path
        // itself is generated in world space.
        go.transform.position = Vector3.zero;
        var filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return filter;
    }
    /// <summary>
    /// Ends the bolt at its deadline, or once the transform it tracks has been destroyed, before
    /// either transform is dereferenced below.
    /// </summary>
    private void LateUpdate()
    {
        if (Time.time >= until || wrapping && victim == null
            || !wrapping && source == null)
        { Destroy(gameObject); return; }
        float age = Time.time - born;
        // The brightness follows a flicker schedule: full for the first 45 ms, 0.35 until 80 ms,
        // 0.9 until 130 ms, 0.45 until 180 ms, then 0.7.
        float burst = age < .045f ? 1 : age < .08f ? .35f : age < .13f ? .9f
            : age < .18f ? .45f : .7f;
        outer.GetComponent<Renderer>().SetPropertyBlock(
            Tint(new Color(.025f, .5f, 1f, .30f * burst)));
        inner.GetComponent<Renderer>().SetPropertyBlock(
            Tint(new Color(.65f, .95f, 1f, .95f * burst)));
        // Brightness updates every frame, while the paths are regenerated at most every 35 ms;
        // next starts at zero, so the first frame builds geometry.
        if (Time.time < next) return;
        next = Time.time + .035f;
        paths.Clear();
        if (wrapping)
        {
            Vector3 center = victim.position + Vector3.up * 2f;
            // Builds five loops of 13 points. Each loop turns 5 radians from a random start at
            // radius 1.3 and rises 3 units around a centre 2 units above the victim, with 0.22 of
            // jitter.
            for (int loop = 0; loop < 5; loop++)
            {
                var loopPath = new Vector3[13];
                float offset = Random.value * 6.28f;
                for (int i = 0; i < loopPath.Length; i++)
                {
                    float u = i / 12f, theta = offset + u * 5f;
                    loopPath[i] = center + new Vector3(
                        Mathf.Cos(theta) * 1.3f, (u - .5f) * 3f,
                        Mathf.Sin(theta) * 1.3f) + Random.insideUnitSphere * .22f;
                }
                paths.Add(loopPath);
            }
        }
        else
        {
            Vector3 start = source.position;
            float length = Vector3.Distance(start, end);
            // Uses about 1.7 points per unit of length, kept between 10 and 85: a 10-unit strike
            // gets 17 points, and a 2-unit strike gets the minimum of 10.
            int count = Mathf.Clamp(Mathf.CeilToInt(length * 1.7f), 10, 85);
            var trunk = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                float u = i / (float)(count - 1);
                // The sine envelope is zero at both ends, so the trunk starts at the muzzle's
                // current position on each rebuild and ends at the hit point. The wander peaks
                // midway at min(1.1, 0.045 * length), which is 0.45 for a 10-unit strike.
                trunk[i] = Vector3.Lerp(start, end, u) + Random.insideUnitSphere
                    * Mathf.Sin(u * Mathf.PI) * Mathf.Min(1.1f, length * .045f);
            }
            paths.Add(trunk);
            for (int forks = 0; forks < 7; forks++)
            {
                // The integer upper bound is exclusive, so forks start between the third point and
                // the third from last, never at the ends.
                int split = Random.Range(2, count - 2);
                Vector3 tip = Vector3.Lerp(trunk[split], end, Random.Range(.15f, .45f))
                    + Random.insideUnitSphere * 1.4f;
                // Each fork has six points. The first lies exactly on the trunk; the rest are
                // jittered by 0.22 on the way to a tip placed 15 to 45 percent of the way from the
                // split point to the end, plus up to 1.4 units of scatter.
                var fork = new Vector3[6];
                for (int i = 0; i < 6; i++)
                    fork[i] = Vector3.Lerp(trunk[split], tip, i / 5f)
                        + Random.insideUnitSphere * (i == 0 ? 0 : .22f);
                paths.Add(fork);
            }
        }
        // The halo is a wider tube in the lower-alpha cyan material around the thinner white core;
        // the wrapping cluster uses thinner tubes.
        Build(halo, wrapping ? .15f : .28f);
        Build(core, wrapping ? .045f : .085f);
    }
    /// <summary>
    /// Turns each path into an open tube of ten-vertex rings joined by quads. A strike has at most
    /// 85 + 7 * 6 = 127 rings, or 1270 vertices, so the default 16-bit index format is enough.
    /// </summary>
    private void Build(Mesh mesh, float radius)
    {
        var vertices = new System.Collections.Generic.List<Vector3>();
        var triangles = new System.Collections.Generic.List<int>();
        const int sides = 10;
        foreach (Vector3[] path in paths)
        {
            int root = vertices.Count;
            // Six points identify a fork, since trunks have at least 10 points and loops have 13.
            // Forks taper to a thin tip, while other paths narrow to 55 percent.
            bool tapered = path.Length == 6;
            for (int p = 0; p < path.Length; p++)
            {
                Vector3 tangent = (path[Mathf.Min(p + 1, path.Length - 1)]
                    - path[Mathf.Max(0, p - 1)]).normalized;
                Vector3 axis = tangent;
                // The reference axis switches to x when the tangent is nearly vertical, so the
                // cross product does not collapse to zero.
                Vector3 across = Vector3.Cross(axis, Mathf.Abs(axis.y) > .9f
                    ? Vector3.right : Vector3.up).normalized;
                Vector3 up = Vector3.Cross(tangent, across);
                float taper = tapered
                    ? Mathf.Lerp(.45f, .025f, p / (float)(path.Length - 1)) : Mathf.Lerp(1f, .55f, p / (float)(path.Length - 1));
                float r = radius * taper * Random.Range(.9f, 1.1f);
                for (int s = 0; s < sides; s++)
                {
                    float angle = s * Mathf.PI * 2f / sides;
                    vertices.Add(path[p] + (across * Mathf.Cos(angle)
                        + up * Mathf.Sin(angle)) * r);
                }
                // The first ring has no previous ring to join to.
                if (p == 0) continue;
                for (int s = 0; s < sides; s++)
                {
                    // a and b are neighbours on the previous ring, and c and d are the matching
                    // pair on this ring; the modulo wraps side 9 back to side 0 to close the tube.
                    int a = root + (p - 1) * sides + s;
                    int b = root + (p - 1) * sides + (s + 1) % sides;
                    int c = root + p * sides + s;
                    int d = root + p * sides + (s + 1) % sides;
                    triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    triangles.Add(b); triangles.Add(c); triangles.Add(d);
                }
            }
        }
        // The mesh is cleared first so that old triangles never refer to vertices missing from the
        // new, possibly shorter list.
        mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds(); mesh.RecalculateNormals();
    }
    /// <summary>
    /// Overrides _Color per renderer without touching the shared materials.
    /// </summary>
    private static MaterialPropertyBlock Tint(Color color)
    {
        var block = new MaterialPropertyBlock();
        block.SetColor("_Color", color);
        return block;
    }
    /// <summary>
    /// This list is reused across rebuilds and holds either the trunk and its forks or the wrapping
    /// loops.
    /// </summary>
    private readonly System.Collections.Generic.List<Vector3[]> paths
        = new System.Collections.Generic.List<Vector3[]>();
    /// <summary>
    /// Meshes made with new Mesh are not freed with the GameObject, so they are destroyed here; the
    /// static materials are kept.
    /// </summary>
    private void OnDestroy()
    {
        if (halo != null) Destroy(halo);
        if (core != null) Destroy(core);
    }
}

/// <summary>Remembers the aim point of the owner's sight for the deployment
/// in which it was taken, and steers a shot toward a destination.</summary>
public sealed class StormManualAim : MonoBehaviour
{
    private PracticeTarget owner;
    private int deployment;
    private Vector3 point;
    /// <summary>
    /// Adds the component on first use and overwrites the stored point and deployment on later
    /// calls, so only the latest sight is kept.
    /// </summary>
    public static StormManualAim Track(PracticeTarget owner, Ray sight)
    {
        var aim = owner.GetComponent<StormManualAim>();
        if (aim == null) aim = owner.gameObject.AddComponent<StormManualAim>();
        aim.owner = owner;
        aim.deployment = owner.DeploymentId;
        aim.point = CombatAim.Point(sight, owner.Team);
        return aim;
    }
    /// <summary>Valid only while the owner is alive and still in the launch deployment.</summary>
    public bool TryPoint(int launchDeployment, out Vector3 result)
    {
        // result is filled even when false is returned, so callers must check the return value.
        result = point;
        return owner != null && owner.IsAlive
            && owner.DeploymentId == launchDeployment && deployment == launchDeployment;
    }
    /// <summary>
    /// Turns direction toward the destination by at most pi * dt radians, which is half a turn per
    /// second; at dt 0.02 that is 3.6 degrees per call. The result is a unit vector.
    /// </summary>
    public static Vector3 Steer(Vector3 direction, Vector3 position, Vector3 destination, float dt)
    {
        Vector3 wanted = destination - position;
        wanted = Vector3.RotateTowards(direction, wanted.normalized, Mathf.PI * dt, 0f);
        return wanted.normalized;
    }
}
