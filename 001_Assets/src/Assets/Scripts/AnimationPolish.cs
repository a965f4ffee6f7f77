/*
 * Each Apply call resets pelvis and spine to the pose captured at construction. It then records
 * the spine's aimed world rotation before the pelvis moves, turns and bobs the pelvis by phase,
 * and finally writes the recorded spine rotation back. That way the spine's world aim is
 * unaffected by the pelvis sway.
 */
using UnityEngine;

/// <summary>Procedural humanoid gait: resets pelvis and spine to their rest pose, then adds pelvis sway and spine aim.</summary>
public sealed class HumanoidGait
{
    private readonly Transform pelvis, spine, owner;
    private readonly Quaternion pelvisRest, spineRest;
    private readonly Vector3 pelvisPosition;
    public HumanoidGait(Transform root, string prefix, Transform pilot)
    {
        owner = pilot;
        // Names must match exactly, inactive children are searched too, and a later match
        // overwrites an earlier one.
        foreach (var t in root.GetComponentsInChildren<Transform>(true)) { if (t.name==prefix+"Pelvis") pelvis=t; if (t.name==prefix+"Spine") spine=t; }
        if (pelvis) { pelvisRest=pelvis.localRotation; pelvisPosition=pelvis.localPosition; }
        if (spine) spineRest=spine.localRotation;
    }
    /// <summary>
    /// Weight is clamped to 0..1, so at phase 0 and weight 1 the result is (1.2, 0, 0) degrees.
    /// </summary>
    public static Vector3 PelvisAngles(float phase,float weight)=>new Vector3(Mathf.Cos(phase*2f)*1.2f,Mathf.Sin(phase)*4.5f,Mathf.Sin(phase)*2.6f)*Mathf.Clamp01(weight);
    public void Apply(float phase,float weight,float aimYaw,float upperSway=0f,float pelvisGain=1f)
    {
        if (!owner)return;
        if (pelvis) { pelvis.localRotation=pelvisRest; pelvis.localPosition=pelvisPosition; }
        if (spine) spine.localRotation=spineRest;
        // This is taken after the reset but before the pelvis rotates, so reapplying it in the
        // last step cancels the pelvis's effect on the spine.
        var spineRotation=spine?Quaternion.AngleAxis(aimYaw+upperSway,Vector3.up)*spine.rotation:Quaternion.identity;
        // The bob uses the unclamped weight, so a weight of 2 gives twice the 0.014 amplitude.
        if(pelvis) { var r=PelvisAngles(phase,weight)*pelvisGain; var q=Quaternion.AngleAxis(r.y,Vector3.up)*Quaternion.AngleAxis(r.z,owner.forward)*Quaternion.AngleAxis(r.x,owner.right); pelvis.rotation=q*pelvis.rotation; pelvis.position+=Vector3.up*(Mathf.Cos(phase*2f)*0.014f*weight); }
        if(spine) spine.rotation=spineRotation;
    }
}
