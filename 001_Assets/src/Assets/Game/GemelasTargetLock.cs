/*
 * Keeps one lock-on target for a mech. Track runs each frame with the pilot's sight ray, picks a
 * candidate, and promotes it to Target once it has stayed the candidate for AcquireSeconds. It
 * also re-checks the held target's team, radar visibility, deployment id, reach and line of sight
 * on every call. Human pilots may use manual mode, where ToggleManual locks or drops a target at
 * once, and can break a lock with a fast mouse flick through MouseMotion, which then blocks
 * reacquisition for ReacquireDelay. Remote party pilots follow a target set by SetRemoteProposal
 * and report the result in RemoteProposalStatus, while SetHeldFire plus ConfirmShot mark a lock as
 * fire-committed so it survives steering and looser visibility checks.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Bloqueo exacto que solo ve el piloto humano de Gemelas.</summary>
public sealed class GemelasTargetLock : MonoBehaviour
{
    public const float Range=170,AcquireSeconds=.6f;
    Vector3 targetAim;
    int deployment;
    /// <summary>
    /// Maximum lock distance; SetReach keeps it between 1 and Range, so 250 becomes 170 and 0
    /// becomes 1.
    /// </summary>
    public float Reach{get;private set;}=Range;
    public void SetReach(float meters){Reach=Mathf.Clamp(meters,1,Range);}
    /// <summary>
    /// False whenever nothing is locked, so callers need no separate Locked check.
    /// </summary>
    public bool InReach(float meters)=>Locked&&Vector3.Distance(transform.position,Target.transform.position)<=meters;
    /// <summary>
    /// Reuses the component already on the mech or adds one, then applies the reach and re-enables
    /// it, so calling it again only updates the reach.
    /// </summary>
    public static GemelasTargetLock Prepare(GameObject mech,float reach)
    {
        GemelasTargetLock lockOn=mech.GetComponent<GemelasTargetLock>();
        if(lockOn==null)lockOn=mech.AddComponent<GemelasTargetLock>();
        lockOn.SetReach(reach);lockOn.enabled=true;return lockOn;
    }
    PracticeTarget owner;PracticeTarget candidate;
    public PracticeTarget Target{get;private set;}
    /// <summary>
    /// Recomputed on every read: a Target that becomes untargetable, joins the owner's team or
    /// drops off the owner's team radar stops counting as locked even before Track clears it.
    /// </summary>
    public  bool Locked=>Target!=null&&Target.IsTargetable&&owner!=null&&
        Target.Team!=owner.Team&&StarterMechAbility.RadarVisible(owner.Team,Target);
    /// <summary>
    /// Shows the lock if there is one, otherwise the candidate still being acquired when CombatAim
    /// allows marking it, otherwise null.
    /// </summary>
    public PracticeTarget MarkerTarget=>Locked?Target:owner==null||!CombatAim.CanMark(candidate,owner.Team)?null:candidate;
    float acquired;
    /// <summary>
    /// Example: 0.3 s into acquiring a markable candidate gives 0.3/0.6 = 0.5, while a held lock
    /// always reads 1.
    /// </summary>
    public float AcquisitionProgress=>Locked?1:MarkerTarget==null?0:Mathf.Clamp01(acquired/AcquireSeconds);
    float reacquireAt;
    bool heldFire;
    /// <summary>
    /// With no lock the aim falls back to a point Range metres straight ahead of this transform.
    /// </summary>
    public Vector3 AimPoint=>Locked?Torso(Target):transform.position+transform.forward*Range;
    /// <summary>
    /// A commitment counts only for the exact target it was confirmed on; releasing fire through
    /// SetHeldFire drops it.
    /// </summary>
    public bool FireCommitted=>Locked&&heldFire&&committed==Target;
    PracticeTarget committed;
    public void SetHeldFire(bool active){heldFire=active;if(!active)committed=null;}
    /// <summary>
    /// Commits only for a human pilot who is already holding fire on the current lock; owner is
    /// fetched here in case Awake has not run yet.
    /// </summary>
    public void ConfirmShot(PracticeTarget target)
    {
        if(owner==null)owner=GetComponent<PracticeTarget>();
        if((owner?.Pilot?.IsHuman??false)&&heldFire&&Locked&&target==Target)committed=Target;
    }
    /// <summary>Círculo Shift: rompe el bloqueo con un giro amplio en poco tiempo.</summary>
    public const float FlickWindow=.18f,FlickDegrees=18,FlickSpeed=160,ReacquireDelay=.45f;
    public const float SteeringCone=20;
    Vector2 flickTurn;float flickSeconds;
    /// <summary>
    /// Returns true when the accumulated turn breaks the lock. Both the total angle and the rate
    /// must pass: 20 degrees over 0.1 s is 200 degrees per second and breaks it, while 20 degrees
    /// over 0.15 s is about 133 and does not.
    /// </summary>
    public bool MouseMotion(Vector2 degrees,float deltaTime)
    {
        // A committed lock cannot be flicked away, and the accumulator is reset so this motion
        // does not count later.
        if(FireCommitted)
        {
            flickTurn=Vector2.zero;flickSeconds=0;
            return false;
        }
        if(owner?.Pilot?.IsHuman!=true||!Locked)
        {
            flickTurn=Vector2.zero;flickSeconds=0;
            return false;
        }
        // Once the window would pass 0.18 s the sum restarts, so slow drifts never add up to a
        // flick.
        if(flickSeconds+deltaTime>FlickWindow){flickTurn=Vector2.zero;flickSeconds=0;}
        flickSeconds+=Mathf.Max(0,deltaTime);flickTurn+=degrees;
        float angle=flickTurn.magnitude;
        if(angle<FlickDegrees||angle/Mathf.Max(.001f,flickSeconds)<FlickSpeed)
            return false;
        // The reacquire delay stops Track and ToggleManual from locking again straight after the
        // flick.
        Clear();reacquireAt=Time.time+ReacquireDelay;
        return true;
    }
    /// <summary>
    /// Missing or non-human pilots always use automatic acquisition; human pilots use it only while
    /// the settings flag is on.
    /// </summary>
    bool Automatic=>owner==null||owner.Pilot==null||!owner.Pilot.IsHuman||AudioSettingsMenu.AutoTargets;
    /// <summary>
    /// Starts true, so a human in manual mode gets one Clear on the first Track call.
    /// </summary>
    bool previousAutomatic=true;
    void Awake()=>owner=GetComponent<PracticeTarget>();
    public static Vector3 Centre(PracticeTarget mech)
    {
        Collider collider=mech.GetComponent<Collider>();
        return collider==null?mech.transform.position+Vector3.up*2:collider.bounds.center;
    }
    /// <summary>
    /// For character controllers, upright capsules (direction 1 is the Y axis) and boxes, aims
    /// above the collider centre by 15% of its scaled height. Other colliders use a point 65% up
    /// their world bounds, and a missing or disabled collider gives position plus 2 up. Example: a
    /// box 4 high at scale 1 gives its centre plus 0.6.
    /// </summary>
    public static Vector3 Torso(PracticeTarget mech)
    {
        Collider collider=mech.GetComponent<Collider>();
        if(collider==null||!collider.enabled)return mech.transform.position+Vector3.up*2;
        CharacterController controller=collider as CharacterController;
        if(controller!=null)
            return collider.transform.TransformPoint(controller.center)+
                Vector3.up*(controller.height*Mathf.Abs(collider.transform.lossyScale.y)*.15f);
        CapsuleCollider capsule=collider as CapsuleCollider;
        if(capsule!=null&&capsule.direction==1)
            return collider.transform.TransformPoint(capsule.center)+
                Vector3.up*(capsule.height*Mathf.Abs(collider.transform.lossyScale.y)*.15f);
        BoxCollider box=collider as BoxCollider;
        if(box!=null)
            return collider.transform.TransformPoint(box.center)+
                Vector3.up*(box.size.y*Mathf.Abs(collider.transform.lossyScale.y)*.15f);
        Bounds bounds=collider.bounds;
        return new Vector3(bounds.center.x,bounds.min.y+bounds.size.y*.65f,bounds.center.z);
    }
    public void Clear(){committed=null;Target=candidate=null;acquired=0;flickTurn=Vector2.zero;flickSeconds=0;}
    /// <summary>
    /// Disabling also drops held fire and the flick delay, so a re-enabled lock starts fresh.
    /// </summary>
    void OnDisable(){Clear();heldFire=false;reacquireAt=0;}
    /// <summary>
    /// Holds a RemoteAcceptance value as an int and is written only by TrackRemoteProposal.
    /// </summary>
    public int RemoteProposalStatus{get;private set;}
    PracticeTarget remoteProposal;
    int remoteProposalDeployment;
    bool useRemoteProposal;
    public void SetRemoteProposal(PracticeTarget target,int targetDeployment,bool active)
    {
        remoteProposal=target;remoteProposalDeployment=targetDeployment;useRemoteProposal=active;
    }
    /// <summary>
    /// Returns true whenever the pilot is a remote party member with an active proposal, so Track
    /// skips its own selection. Each rejection clears the lock and leaves a status: None for a
    /// missing, redeployed or unmarkable target.
    /// </summary>
    bool TrackRemoteProposal(Ray sight,float deltaTime)
    {
        if(!useRemoteProposal||owner?.Pilot?.IsRemotePartyMember!=true) return false;
        PracticeTarget target=remoteProposal;
        RemoteProposalStatus=(int)RemoteAcceptance.None;
        // A different DeploymentId means the proposal refers to an earlier deployment of that
        // object, so it is dropped.
        if(target==null||target.DeploymentId!=remoteProposalDeployment||!CombatAim.CanMark(target,owner.Team))
        {
            Clear();return true;
        }
        if(Vector3.Distance(transform.position,target.transform.position)>Reach)
        {
            Clear();RemoteProposalStatus=(int)RemoteAcceptance.OutOfRange;return true;
        }
        Vector3 point;float angle;
        if(!TargetVisibility.TryAimPoint(sight,target,owner,SteeringCone,out point,out angle))
        {
            Clear();RemoteProposalStatus=(int)RemoteAcceptance.NotVisible;return true;
        }
        // Switching to a new proposal restarts acquisition from zero.
        if(candidate!=target)
        {
            Clear();candidate=target;
        }
        acquired+=Mathf.Max(0,deltaTime);targetAim=point;
        if(acquired>=AcquireSeconds)
        {
            Target=target;deployment=target.DeploymentId;
        }
        RemoteProposalStatus=Locked?(int)RemoteAcceptance.Accepted:(int)RemoteAcceptance.Waiting;
        return true;
    }
    /// <summary>
    /// The steps run in order: owner and weapon checks, flick delay, remote proposal, mode change,
    /// validation of the held target, then manual or automatic selection.
    /// </summary>
    public void Track(Ray sight,float deltaTime)
    {
        if(owner==null)
            owner=GetComponent<PracticeTarget>();
        // A mech whose loadout has no guided weapons holds no lock; a mech without a
        // PlayerMechLoadout is not blocked here.
        if(owner==null||!owner.IsAlive||
            owner.GetComponent<PlayerMechLoadout>() is PlayerMechLoadout pilotLoadout&&
            !pilotLoadout.HasGuidedWeapons)
        {
            Clear();return;
        }
        if(Time.time<reacquireAt) return;
        if(TrackRemoteProposal(sight,deltaTime)) return;
        bool automatic=Automatic;
        if(previousAutomatic!=automatic)
        {
            Clear();previousAutomatic=automatic;
        }
        if(Target!=null)
        {
            // Drops the lock on a new deployment, on loss of reach or on lost line of sight; a
            // fire-committed lock uses the looser RetainedVisibility test instead.
            if(!Locked||Target.DeploymentId!=deployment||
                Vector3.Distance(transform.position,Target.transform.position)>Reach||
                !(FireCommitted?RetainedVisibility(sight.origin):TargetVisibility.HasVisiblePoint(sight.origin,Target,owner)))
                Clear();
        }
        if(!automatic)
        {
            // In manual mode the method always returns here, and new targets are chosen only
            // through ToggleManual.
            if(Locked) UpdatePoint(sight);return;
        }
        if(FireCommitted){UpdatePoint(sight);return;}
        // Leaving the 20 degree steering cone around the sight ray releases an automatic lock that
        // is not committed.
        if(Locked&&Vector3.Angle(sight.direction,Torso(Target)-sight.origin)>SteeringCone)
            Clear();
        PracticeTarget best=TargetVisibility.ExactTarget(sight,owner.Team,owner,Reach,out Vector3 exact);
        if(Locked)
        {
            // The lock survives when the ray hits nothing or hits the same target; hitting another
            // enemy restarts acquisition on that enemy.
            if(best==null||best==Target){UpdatePoint(sight);return;}
            Clear();
        }
        // Without a direct hit, scans every targetable enemy in reach and keeps the one closest in
        // angle within 6 degrees, because each match narrows angle to its own measured value.
        PracticeTarget marker=best;float angle=6;
        Vector3 point=best!=null?Centre(best):Vector3.zero;
        if(best!=null)
        {
            float markedAngle;
            TargetVisibility.TryAimPoint(sight,best,owner,180,out point,out markedAngle);
        }
        else foreach(PracticeTarget target in Object.FindObjectsByType<PracticeTarget>())
        {
            if(!target.IsTargetable||target.Team==owner.Team||
                Vector3.Distance(transform.position,target.transform.position)>Reach)continue;
            Vector3 markedPoint;float markedAngle;
            if(TargetVisibility.TryAimPoint(sight,target,owner,angle,out markedPoint,out markedAngle))
            {
                marker=target;angle=markedAngle;point=markedPoint;
            }
        }
        // Any change of candidate, including to null, restarts the 0.6 s acquisition timer.
        if(marker!=candidate){candidate=marker;acquired=0;}
        if(candidate==null) return;
        acquired+=deltaTime;
        if(acquired>=AcquireSeconds){Target=candidate;targetAim=point;deployment=Target.DeploymentId;}
    }
    /// <summary>
    /// Fallback for committed locks: tries three points on the target and passes as soon as a ray
    /// reaches one of them unobstructed.
    /// </summary>
    bool RetainedVisibility(Vector3 from)
    {
        if(TargetVisibility.HasVisiblePoint(from,Target,owner)) return true;
        // En pista de Gemelas la caja de colisión puede medirse ligeramente por debajo del fuselaje.
        // Un bloqueo humano ya confirmado no se desbloquea por esa diferencia de simulación.
        Collider collider=Target.GetComponent<Collider>();
        Bounds bounds=collider!=null?collider.bounds:new Bounds(Torso(Target),Vector3.one);
        Vector3[] points={bounds.center,Torso(Target),
            bounds.center+Vector3.up*bounds.extents.y*.8f};
        foreach(Vector3 point in points)
        {
            Vector3 ray=point-from;float length=ray.magnitude;
            // A point almost at the sight origin counts as visible, which also avoids dividing by
            // a near-zero length.
            if(length<.03f) return true;
            bool clear=true;
            // The ray stops just short of the point; mask -5 has every bit set except bit 2, so
            // only layer 2 is skipped.
            foreach(RaycastHit hit in Physics.RaycastAll(from,ray/length,length-.015f,
                -5,QueryTriggerInteraction.Ignore))
            {
                // Hits on any PracticeTarget, and on barrier shields of the owner's team, do not
                // block the view.
                if(hit.collider.GetComponentInParent<PracticeTarget>()!=null) continue;
                var shield=hit.collider.GetComponent<BarrierShield>();
                if(shield!=null&&shield.Team==owner.Team) continue;
                clear=false;break;
            }
            if(clear) return true;
        }
        return false;
    }
    /// <summary>
    /// Keeps the previous aim point when no visible point is found.
    /// </summary>
    void UpdatePoint(Ray sight)
    {
        Vector3 point;float angle;
        if(TargetVisibility.TryAimPoint(sight,Target,owner,180,out point,out angle)) targetAim=point;
    }
    /// <summary>
    /// Works only in manual mode. It drops a held lock, or else locks at once, with no acquisition
    /// time, on the directly hit enemy or, failing that, on the enemy closest in angle within 2
    /// degrees. If nothing is found, Target stays null.
    /// </summary>
    public void ToggleManual(Ray sight)
    {
        if(Automatic||Time.time<reacquireAt) return;
        if(Locked){Clear();return;}
        PracticeTarget target=TargetVisibility.ExactTarget(sight,owner.Team,owner,Reach,out Vector3 point);
        float angle=2;
        if(target==null)foreach(PracticeTarget candidate in Object.FindObjectsByType<PracticeTarget>())
        {
            if(!candidate.IsTargetable||candidate.Team==owner.Team||
                Vector3.Distance(transform.position,candidate.transform.position)>Reach)continue;
            Vector3 exact;float measured;
            if(TargetVisibility.TryAimPoint(sight,candidate,owner,angle,out exact,out measured))
            {
                angle=measured;target=candidate;point=exact;
            }
        }
        Target=target;
        if(target!=null) {targetAim=point;deployment=target.DeploymentId;}
    }
}
