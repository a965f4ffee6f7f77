/*
 * Turns the static body mesh into a twelve-bone skinned mesh and animates a walk from how far its
 * owner moves. Build creates the bone chain from fixed joint positions and assigns every vertex to
 * a bone by position, using Region and FindArmEdges. It then weights each vertex with JointWeights
 * and stores bind poses; that mesh is computed once and shared. Each LateUpdate measures
 * horizontal movement, smooths it into a stride strength and advances a phase by distance. Sample
 * then swings the legs and arms and lifts the root so the lower ankle keeps its rest height.
 * AimUpperBody and SocketWorld let the pose and mount components steer and read bone 11.
 */
using UnityEngine;

/// <summary>
/// Esqueleto de 12 huesos que articula el cuerpo Tripo y anima su marcha.
/// </summary>
[DefaultExecutionOrder(150)]
public sealed class JalvaTecGait : MonoBehaviour
{
    public const float WaistHeight = 2.18f;
    public static readonly Vector3 WaistPivot = new Vector3(0f, WaistHeight, 0.30f);
    /// <summary>
    /// Joint positions in container space. Index 0 is the root; 1–3 and 4–6 are the negative-x and
    /// positive-x leg chains; 7–8 and 9–10 are the two-bone arms; 11 is the waist pivot. Sample and
    /// Ankle treat 3 and 6 as ankles.
    /// </summary>
    private static readonly Vector3[] joints =
    {
        Vector3.zero,
        new Vector3(-0.38f, 1.48f, 0f), new Vector3(-0.37f, 0.92f, 0.02f), new Vector3(-0.36f, 0.26f, 0.06f),
        new Vector3(0.38f, 1.48f, 0f), new Vector3(0.37f, 0.92f, 0.02f), new Vector3(0.36f, 0.26f, 0.06f),
        new Vector3(-0.64f, 2.58f, 0.06f), new Vector3(-0.77f, 2.02f, 0.10f),
        new Vector3(0.64f, 2.58f, 0.06f), new Vector3(0.77f, 2.02f, 0.10f), WaistPivot
    };
    /// <summary>
    /// The parent of each joint. The legs and the waist hang from the root, and both arms hang from
    /// the waist, so aiming bone 11 carries the arms with it.
    /// </summary>
    private static readonly int[] parents = { -1, 0, 1, 2, 0, 4, 5, 11, 7, 11, 9, 0 };
    public Transform[] Bones;

    public float GroundOffset { get; private set; }

    /// <summary>
    /// Picks a bone for a container-space vertex by testing in order: the arm box first; then
    /// far-side or rear parts above 1.05 go to the waist; then legs by height. Anything else goes
    /// to the root below waist height and to the waist above it. For example, (-0.8, 1.9, 0.1)
    /// passes the arm test with side 0.8 and y below 2.08, giving 7 + 1 = 8.
    /// </summary>
    private static int Region(Vector3 v)
    {
        float side = Mathf.Abs(v.x);
        bool left = v.x < 0f;
        if (v.y > 1.22f && v.y < 2.65f && side < 1.14f && v.z > -0.05f &&
            (side > 0.74f || (v.y > 1.70f && side > 0.58f)))
            return (left ? 7 : 9) + (v.y < 2.08f ? 1 : 0);
        if (v.y > 1.05f && (side > 1.12f || (side > 0.75f && v.z < -0.07f)))
            return 11;
        if (v.y < 1.55f && side > 0.22f && (v.y < 1.10f || side < 1.12f))
        {
            int first = left ? 1 : 4;
            return v.y < 0.38f ? first + 2 : v.y < 1.02f ? first + 1 : first;
        }
        return v.y < WaistHeight ? 0 : 11;
    }

    /// <summary>
    /// Turns a region into at most two weights. For arms, the region only picks the side. Height
    /// blends from the upper bone at 2.2 and above to the lower bone at 1.94 and below, so y = 2.07
    /// gives 0.5 each.
    /// </summary>
    private static BoneWeight JointWeights(Vector3 point, int region)
    {
        if (region >= 7 && region <= 10)
        {
            int upper = region <= 8 ? 7 : 9;
            float blend = Mathf.InverseLerp(2.2f, 1.94f, point.y);
            return new BoneWeight { boneIndex0 = upper, weight0 = 1f - blend, boneIndex1 = upper + 1, weight1 = blend };
        }
        // Leg vertices also use the region only for the side. Above 0.46 they blend the first and
        // second bones between heights 1.14 and 0.90, so y = 1.02 gives half each. Below 0.46 they
        // blend the second and third bones between 0.46 and 0.30.
        if (region >= 1 && region <= 6)
        {
            int first = region <= 3 ? 1 : 4, mid = point.y < 0.46f ? first + 1 : first;
            float blend = point.y < 0.46f ? Mathf.InverseLerp(0.46f, 0.30f, point.y) : Mathf.InverseLerp(1.14f, 0.90f, point.y);
            return new BoneWeight { boneIndex0 = mid, weight0 = 1f - blend, boneIndex1 = mid + 1, weight1 = blend };
        }
        // Root and waist vertices follow a single bone fully.
        return new BoneWeight { boneIndex0 = region, weight0 = 1f };
    }

    private static Mesh cachedMesh;

    /// <summary>
    /// The source must contain a MeshFilter with a MeshRenderer on the same object. New bones start
    /// with identity local rotations, and rest keeps those as the base for RotateBone.
    /// </summary>
    public static void Build(GameObject container, GameObject source)
    {
        MeshFilter filter = source.GetComponentInChildren<MeshFilter>();
        MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
        JalvaTecGait gait = container.AddComponent<JalvaTecGait>();
        gait.Bones = new Transform[joints.Length];
        for (int i = 0; i < joints.Length; i++)
            gait.Bones[i] = new GameObject("AngelJoint_" + i).transform;
        for (int i = 0; i < joints.Length; i++)
        {
            Transform bone = gait.Bones[i];
            bone.SetParent(i == 0 ? container.transform : gait.Bones[parents[i]], false);
            // Each local offset is the joint minus its parent joint, so with no rotation every
            // bone sits at its joints entry in container space.
            bone.localPosition = i == 0 ? Vector3.zero : joints[i] - joints[parents[i]];
        }
        gait.rest = new Quaternion[joints.Length];
        for (int i = 0; i < joints.Length; i++) gait.rest[i] = gait.Bones[i].localRotation;
        GameObject body = new GameObject("Angel cuerpo articulado");
        body.transform.SetParent(container.transform, false);
        body.layer = 8;
        SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
        // The skinned mesh, its weights and its bind poses are built from the first container only
        // and reused by every later Build.
        if (cachedMesh == null)
        {
        cachedMesh = Object.Instantiate(filter.sharedMesh);
        cachedMesh.name = "JalvaTec - paneles articulados";
        Vector3[] verts = cachedMesh.vertices, normals = cachedMesh.normals;
        BoneWeight[] weights = new BoneWeight[verts.Length];
        // Vertices and normals are moved from the filter's space into container space, where the
        // joint table and the region thresholds are expressed.
        Matrix4x4 toRoot = container.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
        for (int i = 0; i < verts.Length; i++) { verts[i] = toRoot.MultiplyPoint3x4(verts[i]); normals[i] = toRoot.MultiplyVector(normals[i]).normalized; }
        // Los vértices que comparten triángulo con el antebrazo del mismo lado
        // se asignan al antebrazo para que el panel no se desgarre.
        bool[] armEdge = FindArmEdges(verts, cachedMesh.triangles);
        for (int i = 0; i < verts.Length; i++)
        {
            // Vertices tagged by FindArmEdges are treated as arm vertices of their side, so they
            // are weighted between that side's arm bones by height, like the arm itself.
            int joint = armEdge[i] ? (verts[i].x < 0f ? 8 : 10) : Region(verts[i]);
            weights[i] = JointWeights(verts[i], joint);
            // Las piernas se acercan al eje; en la zona de transición las
            // normales se inclinan con el desplazamiento.
            if (joint >= 1 && joint <= 6)
            {
                // outer is 0 at height 1.55 and above, and 1 at 0.30 and below. A vertex at x =
                // 0.8, y = 0.925 has outer 0.5 and moves 0.21 toward the centre. Region and
                // weights were computed before this shift. The factor 0.336 is 0.42 / 1.25, the
                // slope of the shift, and normals are tilted only where that shift varies.
                float s = Mathf.Sign(verts[i].x); float outer = Mathf.Clamp01((1.55f - verts[i].y) / 1.25f);
                verts[i].x -= s * 0.42f * outer;
                if (outer > 0f && outer < 1f) normals[i] = new Vector3(normals[i].x, normals[i].y - s * 0.336f * normals[i].x, normals[i].z).normalized;
            }
        }
        // Each bind pose maps from the skinned object's space into the bone's space as the bones
        // stand now, so the mesh appears unchanged until the bones move.
        Matrix4x4[] pose = new Matrix4x4[joints.Length];
        for (int i = 0; i < pose.Length; i++) pose[i] = gait.Bones[i].worldToLocalMatrix * body.transform.localToWorldMatrix;
        cachedMesh.vertices = verts; cachedMesh.normals = normals; cachedMesh.boneWeights = weights; cachedMesh.bindposes = pose;
            AngelWaistMesh.Prepare(cachedMesh);
        }
        skin.sharedMesh = cachedMesh;
        skin.bones = gait.Bones;
        skin.rootBone = gait.Bones[0];
        // Two bones per vertex is enough, because JointWeights never assigns more than two.
        skin.quality = SkinQuality.Bone2;
        skin.sharedMaterials = renderer.sharedMaterials;
        Bounds bounds = cachedMesh.bounds;
        // The horizontal extent becomes the box's x-z diagonal plus a margin, so the bounds still
        // cover the body when it turns about the vertical axis.
        float horizontal = Mathf.Sqrt(bounds.extents.x * bounds.extents.x + bounds.extents.z * bounds.extents.z) + 0.2f;
        bounds.extents = new Vector3(horizontal, bounds.extents.y + 0.225f, horizontal);
        skin.localBounds = bounds;
        // Hiding the source leaves only the skinned copy rendered.
        source.SetActive(false);
    }

    // Recorre cada triángulo y marca los vértices laterales del tronco que
    // comparten triángulo con un vértice del brazo del mismo lado.
    private static bool[] FindArmEdges(Vector3[] vertices, int[] triangles)
    {
        bool[] arm = new bool[vertices.Length];
        for (int t = 0; t < triangles.Length; t += 3)
        {
            for (int i = 0; i < 3; i++)
            {
                int vertex = triangles[t + i];
                Vector3 point = vertices[vertex];
                // A corner is a candidate only if it is outside the arm and waist regions, at
                // least 0.6 from the centre, and between height 1.05 and the waist. It is marked
                // when another corner of the same triangle is an arm vertex with the same x sign.
                if (Region(point) >= 7 || Mathf.Abs(point.x) < 0.6f || point.y < 1.05f || point.y >= WaistHeight) continue;
                for (int j = 1; j < 3; j++)
                {
                    Vector3 other = vertices[triangles[t + (i + j) % 3]];
                    int otherRegion = Region(other);
                    if (otherRegion < 7 || otherRegion > 10 || point.x * other.x <= 0f) continue;
                    arm[vertex] = true;
                    break;
                }
            }
        }
        return arm;
    }

    public void Sample(float cycle, float strength, float forward = 1f, float sideways = 0f)
    {
        // Does nothing unless all 12 bones exist.
        if (Bones == null || Bones.Length != 12) return;
        // The two legs take opposite strides. Arm swing uses the same stride, and each lower arm
        // bends only on its positive half.
        float stride = Mathf.Sin(cycle) * strength, other = -stride;
        Leg(1, stride, strength, forward, sideways); Leg(4, other, strength, forward, sideways);
        Bones[7].localRotation = Quaternion.Euler(-stride * 6f, 0f, 0f);
        Bones[8].localRotation = Quaternion.Euler(Mathf.Max(0f, stride) * 4f, 0f, 0f);
        Bones[9].localRotation = Quaternion.Euler(stride * 6f, 0f, 0f);
        Bones[10].localRotation = Quaternion.Euler(Mathf.Max(0f, other) * 4f, 0f, 0f);
        Bones[0].localPosition = Vector3.zero;
        // Compares each ankle's current height with its rest height and lifts the root by the
        // larger drop. If one ankle rises 0.05 and the other falls 0.03, GroundOffset is 0.03,
        // which puts the lower foot back at its rest height.
        float left = Ankle(1).y - joints[3].y, right = Ankle(4).y - joints[6].y;
        GroundOffset = -Mathf.Min(left, right);
        Bones[0].localPosition = Vector3.up * GroundOffset;
    }

    private Vector3 Ankle(int first)
    {
        // Composes the hip, knee and ankle local transforms to give the ankle position in the root
        // bone's space.
        return Bones[first].localPosition + Bones[first].localRotation *
            (Bones[first + 1].localPosition + Bones[first + 1].localRotation * Bones[first + 2].localPosition);
    }

    public void AimUpperBody(Quaternion worldRotation)
    {
        // Sets a world rotation, so the waist and arms face that way regardless of the legs and
        // root.
        if (Bones != null && Bones.Length == 12) Bones[11].rotation = worldRotation;
    }

    /// <summary>
    /// The socket is offset from the waist pivot and carried by bone 11, so it follows upper-body
    /// aiming. Bones must already be built before this is called.
    /// </summary>
    public Vector3 SocketWorld(int side) { return Bones[11].TransformPoint(AngelEspectroR7Model.Socket(side) - joints[11]); }

    private PracticeTarget owner;
    private float phase;
    private float amount;
    private Vector3 previousPosition;
    private bool trackingPosition;
    private Quaternion[] rest;

    /// <summary>
    /// Both axes are the owner's right and forward expressed in the bone's parent space, so pitch
    /// and roll turn about the owner's axes whatever the parent's rotation. The result is applied
    /// on top of the rest rotation.
    /// </summary>
    private void RotateBone(int index, float pitch, float roll)
    {
        Transform bone = Bones[index];
        Transform root = owner != null ? owner.transform : transform;
        Vector3 sideAxis = bone.parent.InverseTransformDirection(root.right);
        Vector3 travelAxis = bone.parent.InverseTransformDirection(root.forward);
        Quaternion bind = rest != null ? rest[index] : Quaternion.identity;
        bone.localRotation = Quaternion.AngleAxis(pitch, sideAxis) * Quaternion.AngleAxis(roll, travelAxis) * bind;
    }

    /// <summary>
    /// step, from -1 to 1, sets the pitch. The thigh swings 25 degrees per unit, the knee bends
    /// only while step is negative, and the ankle takes the opposite of both, so the three pitches
    /// sum to zero. With step -1: thigh -25, knee 34, ankle -9. The hip and ankle rolls also
    /// cancel.
    /// </summary>
    private void Leg(int first, float step, float strength, float forward, float sideways)
    {
        float thigh = step * 25f * forward;
        float shank = Mathf.Max(0f, -step) * 34f;
        RotateBone(first, thigh, -step * 7f * sideways);
        RotateBone(first + 1, shank, 0f);
        RotateBone(first + 2, -thigh - shank, step * 7f * sideways);
    }

    private void LateUpdate()
    {
        if (owner == null) owner = GetComponentInParent<PracticeTarget>();
        if (owner == null) return;
        // The first frame only records the position, so it registers no movement.
        if (!trackingPosition) { previousPosition = owner.transform.position; trackingPosition = true; }
        Vector3 raw = owner.transform.position - previousPosition;
        previousPosition = owner.transform.position;
        raw.y = 0f;
        // Un salto súbito de posición no debe confundirse con pisadas.
        if (raw.sqrMagnitude > 25f) { amount = 0f; Sample(phase, 0f, 1f, 0f); return; }
        // A missing MechFallMotion makes the lifted comparison false, so the body counts as
        // grounded.
        bool airborne = owner.GetComponent<MechFallMotion>()?.AirSeconds > 0.12f;
        // A dead, stunned or airborne owner counts as not moving, so stride strength decays toward
        // zero.
        float distance = owner.IsAlive && !owner.IsStunned && !airborne ? raw.magnitude : 0f;
        float speed = distance / Mathf.Max(0.001f, Time.deltaTime);
        // amount eases toward full stride, reached at 2 units per second. At 60 frames per second,
        // each frame closes about 18% of the gap (1 - e^-0.2).
        amount = Mathf.Lerp(amount, Mathf.Clamp01(speed / 2f), 1f - Mathf.Exp(-12f * Time.deltaTime));
        // Phase advances 2.5 radians per unit walked, one full step cycle every 2π / 2.5 ≈ 2.5
        // units. It runs backward when the owner moves against its facing.
        phase += distance * 2.5f * (Vector3.Dot(raw, owner.transform.forward) < -0.001f ? -1 : 1);
        // The sideways component of the travel direction, in this object's space, scales the leg
        // roll.
        Vector3 local = transform.InverseTransformDirection(distance > 0.0001f ? raw / distance : Vector3.forward);
        // The waist's world rotation is saved and restored around Sample, so the aim set earlier
        // by JalvaTecPose survives.
        Quaternion torso = Bones[11].rotation;
        Sample(phase, amount, 1f, local.x);
        Bones[11].rotation = torso;
    }
}
