/*
 * Builds and poses the visual rig of a Relevo mech. RelevoVisualRig.Initialize switches off
 * animators, renames leg and torso bones to Relevo-prefixed names, re-rigs the waist through
 * RelevoWaistRig299, creates a gait helper and then builds shoulder bases on both weapon sockets.
 * After that, LateUpdate turns the owner's horizontal movement into a walk phase and weight that
 * swing the legs. RelevoWeaponMount then scales a weapon and moves it so it sits on one of the
 * seat anchors the shoulder bases created. Generated meshes and materials belong to components
 * that destroy them in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;


public static class RelevoShoulderBases {
    /// <summary>
    /// Child name used both to skip sockets that already carry a base and as the path prefix in
    /// Find below.
    /// </summary>
    const string Name = "Base de hombro Relevo";

    /// <summary>
    /// Builds one base per shoulder, index 0 on the left socket and 1 on the right; throws if a
    /// socket is missing, and leaves an existing base alone, so a second call adds nothing.
    /// </summary>
    public static void Ensure(RelevoVisualRig rig) {
        for (int i = 0; i < 2; i++) {
            var socket = rig.Socket(i == 0 ? "WeaponSocket_L" : "WeaponSocket_R");
            if (socket == null) throw new InvalidOperationException("Falta hombro Relevo");
            if (socket.Find(Name) != null) continue;

            var root = new GameObject(Name).transform;
            // Adds a collider-free primitive under root on layer 8; cubes get a fresh beveled mesh
            // recorded on RelevoBaseMaterials, so that component must be added before the first
            // Part call.
            void Part(string name, PrimitiveType type, Vector3 position, Vector3 size, Material material) {
                var part = GameObject.CreatePrimitive(type);
                part.name = name;
                part.layer = 8;
                part.transform.SetParent(root, false);
                part.transform.localPosition = position;
                part.transform.localScale = size;
                part.GetComponent<Renderer>().sharedMaterial = material;
                if (type == PrimitiveType.Cube) {
                    var mesh = BeveledBox();
                    part.GetComponent<MeshFilter>().sharedMesh = mesh;
                    root.GetComponent<RelevoBaseMaterials>().Meshes.Add(mesh);
                }
                var collider = part.GetComponent<Collider>();
                collider.enabled = false;
                // Destroy is deferred in play mode, so the collider is disabled first to keep it
                // out of physics for the rest of the frame; edit mode needs DestroyImmediate
                // instead.
                if (Application.isPlaying) UnityEngine.Object.Destroy(collider);
                else UnityEngine.Object.DestroyImmediate(collider);
            }

            root.SetParent(socket, false);
            // The offset is rotated by the socket but not scaled: 0.1 along the socket's up and
            // 0.12 back along its forward.
            root.position = socket.position + socket.rotation * new Vector3(0, 0.1f, -0.12f);
            var lossy = socket.lossyScale;
            // Inverting the socket's lossy scale brings root's world scale to about 1, so part
            // sizes below read as world units; a lossy scale of 0.5 gives a local scale of 2.
            root.localScale = new Vector3(
                1f / Mathf.Abs(lossy.x), 1f / Mathf.Abs(lossy.y), 1f / Mathf.Abs(lossy.z));
            // Each base gets three new materials; bevel and orange are copies of steel, so they
            // keep its metallic and gloss values and change only name and colour.
            var steel = new Material(Shader.Find("Standard")) {
                name = "Acero bases Relevo",
                color = new Color(.19f, .22f, .27f)
            };
            steel.SetFloat("_Metallic", .85f); steel.SetFloat("_Glossiness", .55f);
            var bevel = new Material(steel) { name = "Bisel bases Relevo", color = new Color(.48f, .52f, .57f) };
            var orange = new Material(steel) { name = "Seguro naranja Relevo", color = new Color(.9f, .34f, .045f) };
            root.gameObject.AddComponent<RelevoBaseMaterials>().Owned = new[] { steel, bevel, orange };
            Part("Zapata incrustada", PrimitiveType.Cube, new Vector3(0, -.055f, 0),
                 new Vector3(.35f, .13f, .35f), steel);
            Part("Bisel de acero", PrimitiveType.Cube, new Vector3(0, .005f, 0),
                 new Vector3(.37f, .035f, .37f), bevel);
            Part("Plataforma biselada", PrimitiveType.Cube, new Vector3(0, .035f, 0),
                 new Vector3(.34f, .035f, .34f), steel);
            Part("Seguro frontal", PrimitiveType.Cube,
                 new Vector3(0, -.015f, .172f), new Vector3(.12f, .025f, .015f), orange);
            // Four bolts, one for each sign pair of x and z, at (±0.12, ±0.12).
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                    Part("Perno de plataforma", PrimitiveType.Cylinder,
                         new Vector3(x * .12f, .055f, z * .12f), new Vector3(.035f, .006f, .035f), bevel);

            // Top anchor that RelevoWeaponMount uses through Seat() for regular weapons.
            var seat = new GameObject("Asiento superior").transform;
            seat.SetParent(root, false); seat.localPosition = Vector3.up * .055f;
            var bastion = new GameObject("Asiento Basti\u00f3n").transform;
            bastion.SetParent(root, false);
            // The Bastión anchor is mirrored by side in root space, then pulled 10% closer to the
            // rig's centre line in rig-local x while keeping its rig-space height and depth.
            bastion.localPosition = new Vector3(i == 0 ? .1475f : -.1475f, .18f, 0);
            var seatLocal = rig.transform.InverseTransformPoint(bastion.position);
            seatLocal.x *= .9f;
            bastion.position = rig.transform.TransformPoint(seatLocal);
            // Anchor found through Bearing(); the support below shares its x, and the support's
            // top at 0.18 + 0.25/2 = 0.305 sits just above it at 0.3.
            var bearing = new GameObject("Asiento Forja").transform;
            bearing.SetParent(root, false);
            bearing.localPosition = new Vector3(i == 0 ? .18f : -.18f, .3f, 0);
            Part("Soporte de balero Forja", PrimitiveType.Cube,
                 new Vector3(i == 0 ? .18f : -.18f, .18f, 0), new Vector3(.065f, .25f, .16f), steel);
        }
    }

    /// <summary>
    /// Builds a unit octagonal prism (x and z within ±0.5, corners cut at 0.34) whose top and
    /// bottom 0.2 bands taper to 83% width. Every triangle gets its own three vertices, so
    /// RecalculateNormals gives flat facets.
    /// </summary>
    static Mesh BeveledBox() {
        var vertices = new List<Vector3>(); var triangles = new List<int>();
        var ring = new Vector2[] {
            new Vector2(-.34f,-.5f), new Vector2(.34f,-.5f), new Vector2(.5f,-.34f), new Vector2(.5f,.34f),
            new Vector2(.34f,.5f), new Vector2(-.34f,.5f), new Vector2(-.5f,.34f), new Vector2(-.5f,-.34f)
        };
        var ys = new[] { -.5f, -.3f, .3f, .5f }; var scales = new[] { .83f, 1, 1, .83f };
        // index % 8 wraps, so index 8 closes the ring back to vertex 0.
        Vector3 P(int level, int index) => new Vector3(ring[index % 8].x * scales[level], ys[level], ring[index % 8].y * scales[level]);
        void Tri(Vector3 a, Vector3 b, Vector3 c) { int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2); }
        for (int i = 0; i < 8; i++) {
            // Two triangles per side quad in each of the three bands; the top and bottom caps fan
            // from their centres with opposite winding.
            for (int level = 0; level < 3; level++) { Tri(P(level,i), P(level+1,i), P(level+1,i+1)); Tri(P(level,i), P(level+1,i+1), P(level,i+1)); }
            Tri(Vector3.up * .5f, P(3,i+1), P(3,i)); Tri(Vector3.down * .5f, P(0,i), P(0,i+1));
        }
        var mesh = new Mesh { name = "Base octagonal biselada Relevo" };
        mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Looks up an anchor by path under the shoulder base; returns null when no socket is found or
    /// no base has been built on it.
    /// </summary>
    static Transform Find(Transform owner, int side, string name) {
        var socket = RelevoModel.WeaponSocket(owner, side);
        return socket ? socket.Find("Base de hombro Relevo/" + name) : null;
    }
    public static Transform BastionSeat(Transform owner, int side) => Find(owner, side, "Asiento Bastión");
    public static Transform Seat(Transform owner, int side) => Find(owner, side, "Asiento superior");
    public static Transform Bearing(Transform owner, int side) => Find(owner, side, "Asiento Forja");
}

/// <summary>
/// Holds the materials and meshes generated for one base and destroys them with it, since Unity
/// does not free runtime-created assets when the objects using them are destroyed.
/// </summary>
public sealed class RelevoBaseMaterials : MonoBehaviour {
    public Material[] Owned;
    public List<Mesh> Meshes = new List<Mesh>();
    void OnDestroy() {
        if (Owned != null) foreach (var material in Owned) if (material) {
            if (Application.isPlaying) UnityEngine.Object.Destroy(material);
            else UnityEngine.Object.DestroyImmediate(material);
        }
        foreach (var mesh in Meshes) if (mesh) {
            if (Application.isPlaying) UnityEngine.Object.Destroy(mesh);
            else UnityEngine.Object.DestroyImmediate(mesh);
        }
    }
}
/// <summary>
/// Order 140 runs this LateUpdate after scripts at the default order 0.
/// </summary>
[DefaultExecutionOrder(140)]
public sealed class RelevoVisualRig : MonoBehaviour {
    /// <summary>
    /// Every child transform keyed by its name after renaming; when names repeat, the last one
    /// found wins.
    /// </summary>
    readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
    /// <summary>
    /// Rest local rotations taken at Initialize; Rotate always starts from these, so poses never
    /// accumulate.
    /// </summary>
    readonly Dictionary<string, Quaternion> rest = new Dictionary<string, Quaternion>();
    /// <summary>
    /// Horizontal, normalized upper-body facing; zero means unset, and OnEnable clears it so a
    /// re-enabled rig falls back to the sight or owner direction.
    /// </summary>
    Vector3 upperAim;
    Transform owner, aim;
    HumanoidGait gait;
    public void SetUpperAim(Vector3 direction) {
        // Near-zero directions are ignored and the previous aim is kept.
        direction.y = 0; if (direction.sqrMagnitude > .0001f) upperAim = direction.normalized;
    }
    void OnEnable() => upperAim = Vector3.zero;
    /// <summary>
    /// previous is the owner position from the last frame, phase the gait cycle in radians, weight
    /// the 0–1 leg swing strength.
    /// </summary>
    Vector3 previous; float phase, weight;

    /// <summary>
    /// Must run before LateUpdate does any work (it returns early while owner is null) and before
    /// weapons are mounted, since the shoulder seats are built here. Animators and legacy
    /// animations are switched off because this component poses the bones itself.
    /// </summary>
    public void Initialize(Transform pilot, Transform sight) {
        owner = pilot; aim = sight; previous = owner.position;
        foreach (var animator in GetComponentsInChildren<Animator>(true)) {
            animator.applyRootMotion = false; animator.enabled = false;
        }
        foreach (var animation in GetComponentsInChildren<Animation>(true)) animation.enabled = false;

        var names = new Dictionary<string, string> {
            { "Pelvis", "Pelvis" }, { "Torso", "Spine" },
            { "Thigh_L", "ThighLeft" }, { "Thigh_R", "ThighRight" },
            { "Shin_L", "ShinLeft" }, { "Shin_R", "ShinRight" },
            { "Foot_L", "FootLeft" }, { "Foot_R", "FootRight" } };
        // Renaming must come before RelevoWaistRig299.Apply, which finds the spine and pelvis by
        // their Relevo-prefixed names.
        foreach (var bone in GetComponentsInChildren<Transform>(true)) {
            if (names.TryGetValue(bone.name, out var neutralName)) bone.name = "Relevo" + neutralName;
            bones[bone.name] = bone; rest[bone.name] = bone.localRotation;
        }
        RelevoWaistRig299.Apply(transform);
        gait = new HumanoidGait(transform, "Relevo", owner);
        RelevoShoulderBases.Ensure(this);
    }

    public Transform Socket(string name) => bones.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// Rotates about the owner's right axis converted into the parent's space, on top of the rest
    /// rotation; a missing bone is skipped.
    /// </summary>
    void Rotate(string name, float degrees) {
        if (!bones.TryGetValue("Relevo" + name, out var bone)) return;
        var axis = bone.parent.InverseTransformDirection(owner.right);
        bone.localRotation = Quaternion.AngleAxis(degrees, axis) * rest[bone.name];
    }

    void LateUpdate() {
        if (owner == null) return;
        // Only horizontal movement drives the gait.
        var delta = owner.position - previous; previous = owner.position; delta.y = 0;
        var target = owner.GetComponent<PracticeTarget>();
        bool alive = target != null && target.IsAlive && !target.IsStunned;
        float delay = Time.deltaTime;
        // Counts as grounded for up to 0.12 s of air time; an owner without MechFallMotion counts
        // as grounded.
        bool grounded = alive && (owner.GetComponent<MechFallMotion>()?.AirSeconds ?? 0) <= 0.12f;
        // A jump of more than 5 units in one frame (25 squared) is treated as a teleport: the step
        // is dropped and the weight reset.
        if (delta.sqrMagnitude > 25f) { weight = 0; delta = Vector3.zero; }
        float targetSpeed = delta.magnitude / Mathf.Max(.001f, delay);
        // Eases toward speed/1.5 clamped to 1, independent of frame rate: at 60 fps the blend
        // factor is 1 − e^−0.2 ≈ 0.18, and 0.75 units/s targets 0.5.
        weight = Mathf.Lerp(weight, grounded ? Mathf.Clamp01(targetSpeed / 1.5f) : 0, 1 - Mathf.Exp(-12 * delay));
        // Phase advances 2.6 radians per unit walked and runs backwards when moving against the
        // owner's forward, so the legs reverse.
        if (grounded) phase += delta.magnitude * 2.6f * (Vector3.Dot(delta, owner.forward) < -.001f ? -1 : 1);

        // Facing prefers SetUpperAim's value, then the sight's flattened forward, then the owner's
        // forward; yaw is its signed angle from the owner's flattened forward.
        Vector3 direction = upperAim.sqrMagnitude > .01f ? upperAim :
            aim != null ? Vector3.ProjectOnPlane(aim.forward, Vector3.up).normalized : owner.forward;
        float yaw = Vector3.SignedAngle(Vector3.ProjectOnPlane(owner.forward, Vector3.up), direction, Vector3.up);
        ApplyPresentation(phase, weight, yaw);
    }

    public void ApplyPresentation(float cycle, float strength, float yaw) {
        gait?.Apply(cycle, strength, yaw, 0f, 1f);
        for (int side = 0; side < 2; side++) {
            string suffix = side == 0 ? "Left" : "Right";
            float sine = Mathf.Sin(cycle + side * Mathf.PI);
            // The legs are half a cycle apart. At cycle 0 and strength 1, the left leg has thigh
            // 0°, shin −38° and foot 18°, while the right leg at π has contact 0, so all three of
            // its angles are 0.
            float contact = Mathf.Max(0, Mathf.Cos(cycle + side * Mathf.PI));
            Rotate("Thigh" + suffix, sine * 28 * strength);
            Rotate("Shin" + suffix, -contact * 38 * strength);
            Rotate("Foot" + suffix, (-sine * 10 + contact * 18) * strength);
        }
    }
}

public sealed class RelevoWaistRig299 : MonoBehaviour {
    /// <summary>
    /// Root-space height for the spine bone; the reweight band below runs 0.02 either side of it,
    /// from 2.030 to 2.070.
    /// </summary>
    public const float WaistHeight = 2.050f;
    readonly List<Mesh> owned = new List<Mesh>();
    bool applied;

    /// <summary>
    /// Runs once per root, because the applied flag makes repeat calls do nothing. It bakes each
    /// skinned mesh into its current pose before moving the spine, then rebinds the meshes to the
    /// new pose and blends low spine vertices onto the pelvis.
    /// </summary>
    public static void Apply(Transform root) {
        var instance = root.GetComponent<RelevoWaistRig299>();
        if (!instance) instance = root.gameObject.AddComponent<RelevoWaistRig299>();
        if (instance.applied) return;
        Transform spine = null, pelvis = null;
        foreach (var transform in root.GetComponentsInChildren<Transform>(true)) {
            if (transform.name == "RelevoSpine") spine = transform;
            if (transform.name == "RelevoPelvis") pelvis = transform;
        }
        if (!spine || !pelvis) throw new InvalidOperationException("Relevo waist bones missing");
        var spineBones = new Dictionary<SkinnedMeshRenderer, Vector3[]>();
        var spineNormals = new Dictionary<SkinnedMeshRenderer, Vector3[]>();
        foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            var shared = renderer.sharedMesh;
            var vertices = shared.vertices; var normals = shared.normals; var weights = shared.boneWeights; var bindposes = shared.bindposes;
            var rigWorldToLocal = new Matrix4x4[bindposes.Length];
            // Maps a mesh-space vertex through its bone's bind pose and current world pose back
            // into renderer space, giving its currently deformed position.
            for (int i = 0; i < bindposes.Length; i++)
                rigWorldToLocal[i] = renderer.transform.worldToLocalMatrix *
                    renderer.bones[i].localToWorldMatrix * bindposes[i];
            // Linear blend skinning over up to four influences; normals go through the
            // inverse-transpose so they stay perpendicular under non-uniform scale.
            for (int index = 0; index < vertices.Length; index++) {
                var bw = weights[index];
                var vertex = vertices[index]; var normal = normals[index];
                vertices[index] = Vector3.zero; normals[index] = Vector3.zero;
                int[] bones = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                float[] influence = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                for (int i = 0; i < 4; i++) if (influence[i] > 0) {
                    vertices[index] += rigWorldToLocal[bones[i]].MultiplyPoint3x4(vertex) * influence[i];
                    normals[index] += rigWorldToLocal[bones[i]].inverse.transpose.MultiplyVector(normal) * influence[i];
                }
                normals[index].Normalize();
            }
            spineBones[renderer] = vertices; spineNormals[renderer] = normals;
        }
        var parents = new List<Transform>(); var positions = new List<Vector3>();
        // The spine's children are recorded and put back, so moving the spine does not drag the
        // hierarchy below it.
        foreach (Transform child in spine) { parents.Add(child); positions.Add(child.position); }
        spine.position = root.TransformPoint(new Vector3(0, WaistHeight, .06f));
        for (int i = 0; i < parents.Count; i++) parents[i].position = positions[i];
        foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            // Each renderer gets its own clone, so the original shared mesh is left unchanged and
            // the clone is destroyed with this component.
            var clone = UnityEngine.Object.Instantiate(renderer.sharedMesh);
            clone.name = renderer.sharedMesh.name + " Relevo anatomical waist299";
            instance.owned.Add(clone);
            int oldBone = Array.IndexOf(renderer.bones, spine);
            int pelvisBone = Array.IndexOf(renderer.bones, pelvis);
            if (oldBone < 0 || pelvisBone < 0) throw new InvalidOperationException("Relevo skin/bone mismatch");
            clone.vertices = spineBones[renderer]; clone.normals = spineNormals[renderer];
            var weights = clone.boneWeights; var verts = clone.vertices;
            for (int v = 0; v < verts.Length; v++) {
                var bw = weights[v];
                var p = root.InverseTransformPoint(renderer.transform.TransformPoint(verts[v]));
                // Only vertices whose first bone is the spine and which lie below 2.070 in root
                // space are reweighted, and their whole weight is replaced by a two-bone blend. At
                // y = 2.050, t is 0.5, giving half pelvis and half spine; at or below 2.030 the
                // vertex goes wholly to the pelvis.
                if (bw.boneIndex0 != oldBone || p.y >= 2.070f) continue;
                float t = Mathf.InverseLerp(2.030f, 2.070f, p.y);
                weights[v] = new BoneWeight { boneIndex0 = pelvisBone, weight0 = 1 - t, boneIndex1 = oldBone, weight1 = t };
            }
            var poses = clone.bindposes;
            // Bind poses are reset to the current bone pose to match the baked vertices, so the
            // mesh shows no deformation until bones move from here.
            for (int i = 0; i < poses.Length; i++) poses[i] =
                renderer.bones[i].worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            clone.bindposes = poses;
            clone.boneWeights = weights;
            clone.RecalculateBounds(); clone.RecalculateTangents();
            renderer.sharedMesh = clone;
        }
        instance.applied = true;
    }

    void OnDestroy() {
        foreach (var mesh in owned) if (mesh) {
            if (Application.isPlaying) UnityEngine.Object.Destroy(mesh);
            else UnityEngine.Object.DestroyImmediate(mesh);
        }
    }
}

public static class RelevoWeaponMount {
    /// <summary>
    /// Needs a PracticeTarget above the weapon whose model already has shoulder bases, otherwise it
    /// throws. Resets local rotation and scales the weapon so its largest extent equals length
    /// (default 1.05 for Bastión, 0.70 otherwise), then moves it so its pivot lands on the seat.
    /// </summary>
    public static void Fit(Transform weapon, int side, bool bastion = false, float length = 0) {
        var target = weapon.GetComponentInParent<PracticeTarget>();
        var seat = target ? bastion ? RelevoShoulderBases.BastionSeat(target.transform, side)
                               : RelevoShoulderBases.Seat(target.transform, side) : null;
        if (!seat) throw new InvalidOperationException("Falta anclaje de arma Relevo");
        weapon.localRotation = Quaternion.identity;
        var bounds = Bounds(weapon);
        float measured = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        // A regular weapon measuring 1.4 is scaled by 0.70 / 1.4 = 0.5; the 0.001 floor keeps the
        // divisor non-zero.
        weapon.localScale *= (length > 0 ? length : bastion ? 1.05f : .70f) / Mathf.Max(.001f, measured);
        bounds = Bounds(weapon);
        // The regular pivot is 0.025 above the bottom centre; the Bastión pivot is the centre of
        // the max-x face on side 0 and the min-x face on side 1.
        var localPivot = new Vector3(bounds.center.x, bounds.min.y + .025f, bounds.center.z);
        if (bastion) localPivot = new Vector3(side == 0 ? bounds.max.x : bounds.min.x, bounds.center.y, bounds.center.z);
        // The pivot is in parent space, so it is rotated and offset into world space before the
        // gap to the seat is measured.
        weapon.position += seat.position - (weapon.parent.position + weapon.parent.rotation * localPivot);
        var attachment = new GameObject("Acople Relevo integrado").transform;
        // The attachment marks the seat point inside the weapon's own hierarchy and is handed to
        // StarterMountFollow.Bind with the seat.
        attachment.SetParent(weapon, false); attachment.position = seat.position;
        var follow = weapon.GetComponent<StarterMountFollow>();
        if (!follow) follow = weapon.gameObject.AddComponent<StarterMountFollow>();
        follow.Bind(seat, attachment);
    }

    /// <summary>
    /// Axis-aligned box in the parent's rotated frame, ignoring the parent's scale, built from the
    /// eight corners of each renderer's mesh bounds; it stays a zero-size box at the origin if no
    /// renderer has a mesh.
    /// </summary>
    static Bounds Bounds(Transform weapon) {
        var parent = weapon.parent; Bounds result = default; bool first = true;
        foreach (var renderer in weapon.GetComponentsInChildren<Renderer>(true)) {
            Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (!mesh) continue;
            var local = mesh.bounds;
            for (int i = 0; i < 8; i++) {
                // Bits 0, 1 and 2 of i pick the signs of x, y and z, which covers all eight
                // corners.
                var point = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1,
                    (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var parentSpace = Quaternion.Inverse(parent.rotation) * (renderer.transform.TransformPoint(point) - parent.position);
                if (first) { result = new Bounds(parentSpace, Vector3.zero); first = false; }
                else result.Encapsulate(parentSpace);
            }
        }
        return result;
    }
}
