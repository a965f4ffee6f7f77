/*
 * Procedurally poses a four-legged rig from the owner's horizontal motion and aim. Initialize
 * binds owner and aim; Prepare caches bones, rest rotations, hinge axes and per-leg signs once.
 * LateUpdate turns distance travelled into a gait phase, speed into a blend weight, and aim into a
 * lagging pelvis yaw. It then calls Pose, which rotates pelvis, legs and torso from those values.
 */
using System;
using UnityEngine;

public sealed class AracnidoGait : MonoBehaviour
{
    /// <summary>
    /// Rest rotations and signs are measured once in Prepare; Hinge is the knee axis in this
    /// object's local space.
    /// </summary>
    private sealed class Leg { public Transform Hip, Thigh, Shin, Foot; public Quaternion HipRest, ThighRest, ShinRest, FootRest; public Vector3 Hinge; public float SwingSign, LiftSign, KneeSign, Offset; }
    private Transform pelvis, torso, owner, aim;
    private Quaternion pelvisRest, torsoRest;
    private Leg[] legs;
    private Vector3 previous;
    private float phase, blend, pelvisYaw, lastCycle = float.NaN;
    private PracticeTarget health;
    private Quaternion lastUpper;
    private float lastWeight, lastLower;

    public float PelvisYaw => pelvisYaw;
    /// <summary>
    /// Searches inactive children too, returns the first name match and throws when none exists.
    /// </summary>
    public Transform Bone(string name) { foreach(Transform t in GetComponentsInChildren<Transform>(true)) if(t.name==name) return t; throw new InvalidOperationException("Arácnido: falta "+name); }
    public void Initialize(Transform chassis, Transform sight) { owner=chassis; health=owner.GetComponent<PracticeTarget>(); aim=sight; previous=owner.position; Prepare(); }

    private void Prepare()
    {
        if (legs != null) return;
        pelvis=Bone("Pelvis"); torso=Bone("Torso");
        pelvisRest=Quaternion.Inverse(transform.rotation)*pelvis.rotation; torsoRest=Quaternion.Inverse(transform.rotation)*torso.rotation;
        string[] names={"FR","FL","BR","BL"}; legs=new Leg[4];
        // Horizontal direction from the rear feet midpoint to the front feet midpoint, serving as
        // the rig's forward axis.
        Vector3 frameStepAxis=Vector3.ProjectOnPlane((Bone("Foot_FR").position+Bone("Foot_FL").position-Bone("Foot_BR").position-Bone("Foot_BL").position)*0.5f,Vector3.up).normalized;
        // FR and BL share phase 0, FL and BR phase 0.5, so diagonal pairs step together.
        for(int i=0;i<4;i++) { Leg l=new Leg{Hip=Bone("Hip_"+names[i]),Thigh=Bone("Thigh_"+names[i]),Shin=Bone("Shin_"+names[i]),Foot=Bone("Foot_"+names[i]),Offset=i==0||i==3?0:.5f};
            l.HipRest=l.Hip.localRotation; l.ThighRest=l.Thigh.localRotation; l.ShinRest=l.Shin.localRotation;
            l.FootRest=Quaternion.Inverse(pelvis.rotation)*l.Foot.rotation;
            Vector3 outward=Vector3.ProjectOnPlane(l.Foot.position-l.Hip.position,Vector3.up).normalized, kneeAxis=Vector3.Cross(Vector3.up,outward).normalized;
            l.Hinge=transform.InverseTransformDirection(kneeAxis);
            // Frame coordinates decide the side, so a reversed side mesh cannot swap its legs face-for-face.
            l.SwingSign=Vector3.Dot(Quaternion.AngleAxis(10,Vector3.up)*outward-outward,frameStepAxis)>=0?1:-1;
            // Each sign makes a positive angle raise that segment, whatever way the bone happens
            // to point.
            Vector3 shin=l.Shin.position-l.Thigh.position; l.LiftSign=(Quaternion.AngleAxis(10,kneeAxis)*shin).y>shin.y?1:-1;
            Vector3 foot=l.Foot.position-l.Shin.position; l.KneeSign=(Quaternion.AngleAxis(10,kneeAxis)*foot).y>foot.y?1:-1;
            legs[i]=l; }
    }

    public void Pose(float cycle, float weight, float lowerYaw, float upperYaw)
    {
        Prepare();
        Quaternion bodyRotation = transform.rotation;
        Vector3 up = transform.up;
        Quaternion lowerTurn = Quaternion.AngleAxis(lowerYaw, up);
        pelvis.rotation = lowerTurn * bodyRotation * pelvisRest;
        foreach(Leg l in legs)
        {
            // Example: at cycle 0 an offset-0 leg has s 0, no swing and full rise, while an
            // offset-0.5 leg has s π, cos -1, rise 0 and stays planted.
            float s=2*Mathf.PI*(cycle+l.Offset);
            // Swing spans the whole cycle, lift only the half where cos is positive; weight 0
            // gives the rest pose.
            float swingAngle=16*Mathf.Sin(s)*weight, rise=Mathf.Max(0,Mathf.Cos(s))*weight;
            float liftAngle=24*rise, kneeAngle=30*rise;
            Quaternion side=Quaternion.AngleAxis(l.SwingSign*swingAngle,up);
            // Acting with the owner's yaw outside the lower-torso delta turns the same legs into crabs.
            Vector3 kneeAxis=side*lowerTurn*transform.TransformDirection(l.Hinge);
            l.Hip.rotation=side*pelvis.rotation*l.HipRest;
            l.Thigh.rotation=Quaternion.AngleAxis(l.LiftSign*liftAngle,kneeAxis)*l.Hip.rotation*l.ThighRest;
            l.Shin.rotation=Quaternion.AngleAxis(l.KneeSign*kneeAngle,kneeAxis)*l.Thigh.rotation*l.ShinRest;
            l.Foot.rotation=side*pelvis.rotation*l.FootRest;
        }
        // The torso takes the unlagged aim yaw while the pelvis takes the lagged one.
        torso.rotation = Quaternion.AngleAxis(upperYaw, up) * bodyRotation * torsoRest;
    }

    /// <summary>
    /// Resetting previous keeps the first step after re-enabling from reading as a jump.
    /// </summary>
    private void OnEnable() { if (owner != null) previous = owner.position; blend=0; }

    private void LateUpdate()
    {
        if (owner == null || aim == null) return;
        if (health != null && !health.IsAlive) return;
        Vector3 step = owner.position - previous; previous=owner.position; step.y=0;
        if (step.sqrMagnitude > 25) { blend=0; return; } // Respawn is not locomotion.
        float speed=step.magnitude/Mathf.Max(.001f,Time.deltaTime);
        // Blend reaches 1 at 1.5 m/s and changes by at most 4 per second.
        blend=Mathf.MoveTowards(blend,Mathf.Clamp01(speed/1.5f),Time.deltaTime*4);
        // One full stride cycle per 3.6 m travelled.
        phase+=step.magnitude/3.6f;
        float rawYaw=Mathf.DeltaAngle(transform.eulerAngles.y,aim.eulerAngles.y);
        pelvisYaw=Mathf.MoveTowardsAngle(pelvisYaw,0,80f*Time.deltaTime);
        float gap=Mathf.DeltaAngle(pelvisYaw,rawYaw);
        // The pelvis eases toward the body's heading at 80°/s but never trails the aim by more
        // than 110°: rawYaw 150 with pelvisYaw 0 gives gap 150, so pelvisYaw becomes 40.
        if(Mathf.Abs(gap)>110f) pelvisYaw=rawYaw-Mathf.Sign(gap)*110f;
        // Skips Pose only after one frame at rest with nothing changed, so the legs still settle
        // into the rest pose.
        if (blend == 0 && lastWeight == 0 && lastLower == pelvisYaw && lastUpper == aim.rotation) return;
        lastWeight=blend; lastLower=pelvisYaw; lastUpper=aim.rotation;
        Pose(phase,blend,pelvisYaw,rawYaw);
    }
}
