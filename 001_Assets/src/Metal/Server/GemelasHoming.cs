/*
 * Moves a missile along a centreline that either homes on a locked target or eases back to its
 * launch heading, and returns a per-frame move that places the visible missile on a spiral around
 * that line. Initialize must run first: it fixes the launch heading, the frame used for the spiral
 * and the target's local aim point. Each NextStep call advances the centreline, re-picks the aim
 * point through GemelasImpactPoint every 0.1 s, and returns a displacement clamped to the step
 * without moving the transform itself. Expired becomes true once the summed moves use up the
 * range.
 */
using UnityEngine;
/// Deterministic double-helix path around a forward-travelling centreline.
public sealed class GemelasHoming : MonoBehaviour{
 public float Radius{get;set;}=.18f;public const float TurnDegreesPerSecond=95f;public const float LaunchGrace=0f;
 public const float FlightSpeed=26f;
 public const float SpiralRadius=.18f;
 /// <summary>
 /// centre is the unseen centreline position; the transform only follows it with the spiral offset
 /// added.
 /// </summary>
 public const float SpiralTurnsPerSecond=1.6f;PracticeTarget target;Vector3 direction,launchDirection,centre,frameRight;float speed,remaining,launchSeconds,phase;bool guiding;int targetDeployment;float spin=1f;
 public bool IsGuiding=>guiding;public bool Retains(PracticeTarget mech)=>guiding&&target==mech&&mech!=null&&mech.DeploymentId==targetDeployment&&mech.CanTrackLaunchedMissile;
 /// <summary>
 /// Example at 26 m/s: at 10 m the rate is 26/10 rad/s × 57.3 × 1.8 ≈ 268°/s; at 100 m it is 26.8,
 /// so the 95°/s floor applies; distances under 1 m count as 1, which gives 2681, capped at 1080.
 /// </summary>
 public static float SteeringRate(float speed,float distance)=>Mathf.Max(TurnDegreesPerSecond,Mathf.Min(1080f,speed/Mathf.Max(1,distance)*Mathf.Rad2Deg*1.8f));
 public static Vector3 LaunchHeading(Vector3 forward)=>forward.sqrMagnitude>.001f?forward.normalized:Vector3.forward;
 Transform owner;Vector3 targetLocalPoint,aimOrigin;float nextImpactReview;
 public void SetOwner(Transform mech){owner=mech;}
 /// <summary>
 /// Cold gives spin +1 and anything else −1, which sets which way the spiral turns.
 /// </summary>
 public void SetElement(bool cold){phase=0;spin=cold?1:-1;}
 /// <summary>
 /// The aim point is kept in the target's local space, so it follows the target when it moves or
 /// turns. With no target the deployment id is −1 and guidance stays off.
 /// </summary>
 public void Initialize(Vector3 forward,PracticeTarget lockedTarget,float metresPerSecond=26f,float range=170f,Vector3? aimPoint=null){launchDirection=direction=LaunchHeading(forward);centre=transform.position;frameRight=Vector3.Cross(Vector3.up,direction).normalized;if(frameRight.sqrMagnitude<.001f)frameRight=Vector3.right;target=lockedTarget;targetDeployment=target!=null?target.DeploymentId:-1;aimOrigin=transform.position;targetLocalPoint=target==null?Vector3.zero:target.transform.InverseTransformPoint(aimPoint??GemelasTargetLock.Torso(target));nextImpactReview=0;guiding=target!=null&&target.CanTrackLaunchedMissile;
  speed=Mathf.Max(.01f,metresPerSecond);remaining=Mathf.Max(0,range);launchSeconds=phase=0;
  transform.rotation=Quaternion.LookRotation(direction);
 }
 /// <summary>
 /// Once guidance is dropped, nothing here turns it back on.
 /// </summary>
 public Vector3 NextStep(float seconds){seconds=Mathf.Max(0,seconds);launchSeconds+=seconds;
  if(target==null||!target.CanTrackLaunchedMissile||target.DeploymentId!=targetDeployment)guiding=false;
  // The step is limited by the range left, so a spent missile returns zero.
  float step=Mathf.Min(remaining,seconds*speed);if(step<=0)return Vector3.zero;
  float distance=float.PositiveInfinity;Vector3 intercept=centre+launchDirection*100f;
  // Within 8 m the heading snaps straight at the intercept; farther out it turns at SteeringRate.
  if(guiding){if(launchSeconds>=nextImpactReview){Vector3 current=target.transform.TransformPoint(targetLocalPoint);targetLocalPoint=target.transform.InverseTransformPoint(GemelasImpactPoint.Choose(centre,target,owner,current,aimOrigin));nextImpactReview=launchSeconds+.1f;}intercept=target.transform.TransformPoint(targetLocalPoint);Vector3 to=intercept-centre;distance=to.magnitude;if(distance>.001f)direction=distance<8?to.normalized:Vector3.RotateTowards(direction,to.normalized,Mathf.Deg2Rad*SteeringRate(speed,distance)*seconds,0).normalized;}
  else direction=Vector3.RotateTowards(direction,launchDirection,TurnDegreesPerSecond*Mathf.Deg2Rad*seconds,0).normalized;
  // Do not let a 0.1 s cooperative frame skip a final striker through a
  // partner's torso along a chord. Keep the clamp directional: a target
  // behind a large frame delay must still allow forward travel.
  Vector3 exactMove=direction*step;
  // Example: with a step of 2.6 m and the intercept 1.5 m ahead, the move is cut to exactly 1.5 m
  // and ends on the intercept.
  if(guiding&&Vector3.Dot(intercept-centre,exactMove)>=0&&Vector3.Distance(centre+exactMove,intercept)<step)exactMove=Vector3.ClampMagnitude(intercept-centre,step);
  centre+=exactMove;
  // Localised antipodal swirl around the slower authoritative path.
  var rightward=Vector3.ProjectOnPlane(frameRight,direction).normalized;if(rightward.sqrMagnitude<.001f)rightward=Vector3.Cross(Vector3.up,direction).normalized;if(rightward.sqrMagnitude<.001f)rightward=Vector3.right;var upward=Vector3.Cross(direction,rightward).normalized;
  // The radius grows from zero over the first 0.12 s; while guiding it shrinks to zero at 2 m from
  // the intercept (full size at 6 m or more). At 1.6 turns/s, 0.5 s gives 0.8 turns past phase.
  float guiding_radius=Radius*Mathf.SmoothStep(0,1,Mathf.Clamp01(launchSeconds/.12f));if(guiding)guiding_radius*=Mathf.SmoothStep(0,1,Mathf.Clamp01((distance-2f)/4f));float angle=phase+spin*launchSeconds*SpiralTurnsPerSecond*Mathf.PI*2;var new_position=centre+(rightward*Mathf.Sin(angle)+upward*Mathf.Cos(angle))*guiding_radius;
  var visual=new_position-transform.position;if(visual.magnitude>step)visual=visual.normalized*step;
  // Range is charged by the visible move, not by the centreline step.
  remaining-=visual.magnitude;if(visual.sqrMagnitude>.000001f)transform.rotation=Quaternion.LookRotation(visual);return visual;}
 public bool Expired=>remaining<=.0001f;}
