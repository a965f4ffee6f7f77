/*
 * Picks where a homing missile should aim: the target's torso if a widened sphere sweep to it is
 * unblocked, otherwise the clear point on the target's collider that lies closest in angle to the
 * torso, within 3°. If no candidate passes, it falls back to the torso.
 */
using UnityEngine;
/// Selects the visible trajectory point from the authoritative collider volume.
public static class GemelasImpactPoint{
 public const float MaximumCorrectionDegrees=3f;
 public const float CollisionRadius=.2f;
 static readonly RaycastHit[] hits=new RaycastHit[64];
 /// <summary>
 /// The sweep uses radius 0.38 and stops 0.02 short of the point. A full hit buffer counts as
 /// blocked.
 /// </summary>
 static bool Clear(Vector3 from,Vector3 point,PracticeTarget target,Transform owner){var delta=point-from;float d=delta.magnitude;if(d<.03f)return true;int count=Physics.SphereCastNonAlloc(from,CollisionRadius*1.9f,delta/d,hits,Mathf.Max(0,d-.02f),Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);if(count>=hits.Length)return false;
   // Hits on the target, on the owner, or on a barrier of the owner's team don't block.
   for(int i=0;i<count;i++){var c=hits[i].collider;if(c==null||c.transform.IsChildOf(target.transform)||(owner!=null&&c.transform.IsChildOf(owner)))continue;var barrier=c.GetComponent<BarrierShield>();if(barrier!=null&&owner!=null){var source=owner.GetComponent<PracticeTarget>();if(source!=null&&barrier.Team==source.Team)continue;}return false;}
   return true;}
 /// <summary>
 /// The score starts just above 3°, so the first candidate that passes is taken, and later ones
 /// must be strictly closer.
 /// </summary>
 public static Vector3 Choose(Vector3 from,PracticeTarget target,Transform owner,Vector3 preferred,Vector3? angularOrigin=null){var torso=GemelasTargetLock.Torso(target);if(Clear(from,torso,target,owner))return torso;var c=target.GetComponent<Collider>();if(c==null||!c.enabled)return torso;var reference=angularOrigin??from;Vector3 best=torso;float score=MaximumCorrectionDegrees+.001f;bool found=false;void Consider(Vector3 p){float d=Vector3.Angle(torso-reference,p-reference);if(d>MaximumCorrectionDegrees||d>=score||!Clear(from,p,target,owner))return;best=p;score=d;found=true;}
  // The candidates are the collider point nearest the preferred point, then eight points at 85% of
  // the horizontal extents around the torso.
  Consider(c.ClosestPoint(preferred));var e=c.bounds.extents;for(int ix=-1;ix<=1;ix++)for(int iz=-1;iz<=1;iz++)if(ix!=0||iz!=0)Consider(c.ClosestPoint(torso+new Vector3(ix*e.x*.85f,0,iz*e.z*.85f)));
  return found?best:torso;}}
