/*
 * Drives a left and a right missile magazine for an owner, at a rank clamped to 1-6. Fire
 * refreshes reload time from the rank spec, checks the lock from GemelasTargetLock, and launches a
 * dart from a rack exit whenever a magazine reports a shot. Update ticks both magazines while the
 * owner lives.
 */
using UnityEngine;

public sealed class AracnidoMissileRacks : MonoBehaviour, IManualReloadWeapon
{
    public readonly NemesisDartMagazine Left = new NemesisDartMagazine(), Right = new NemesisDartMagazine();
    private Transform[][] exits;
    private PracticeTarget owner;
    private GemelasTargetLock targeting;
    private int stars = 1;
    /// <summary>
    /// Recomputed on every access from stars.
    /// </summary>
    public WeaponRankSpec Spec => AracnidoDefinition.MissileSpec(stars);
    public void Initialize(Transform[] left, Transform[] right, int rank)
    {
        owner=GetComponent<PracticeTarget>();
        exits=new Transform[][]{left,right};
        stars=Mathf.Clamp(rank,1,6); targeting=GemelasTargetLock.Prepare(gameObject,100);
        ResetWeapons();
    }
    public void ResetWeapons() { Left.ReloadSeconds=Right.ReloadSeconds=Spec.ReloadSeconds; Left.Reset();Right.Reset(); }
    public bool ManualReload(int side)
    {
        // Side 0 is Left and 1 is Right; refused while the owner is missing, dead or stunned.
        if(side<0||side>1||owner==null||!owner.IsAlive||owner.IsStunned) return false;
        return (side==0?Left:Right).ManualReload(Time.time);
    }
    public void ApplyEMP() { Left.ApplyEMP(Time.time);Right.ApplyEMP(Time.time); }

    public void Fire(bool trigger, Ray aim)
    {
        if (!enabled || owner == null || !owner.IsAlive || exits == null) return;
        if (targeting == null) targeting=GemelasTargetLock.Prepare(gameObject,100);
        // A null Pilot counts as non-human, so pilotless owners also steer the lock from aim.
        if (owner.Pilot?.IsHuman != true) targeting.Track(aim,Time.deltaTime);
        bool locked = targeting.enabled && targeting.InReach(100);
        // Stunned or unlocked magazines get the EMP flag; unlocked but unstunned ones are also
        // cancelled below.
        bool emp = owner.IsStunned || !locked;
        for (int side=0; side<2; side++)
        {
            NemesisDartMagazine magazine = side==0?Left:Right;
            magazine.ReloadSeconds = Spec.ReloadSeconds;
            if(!locked&&!owner.IsStunned)magazine.Cancel();
            if (magazine.TryFire(Time.time,trigger,emp,out int muzzle,SpecterCurse.Torso(owner)))
            {
                Transform[] rack=exits[side];
                // Muzzle modulo rack length wraps indices beyond the exit count.
                if(rack!=null&&rack.Length>0) NemesisDart.Launch(rack[muzzle%rack.Length],owner,Spec,aim,muzzle,targeting.Target);
            }
        }
    }

    private void OnDisable() { Left.Cancel(); Right.Cancel(); }
    private void Update()
    {
        if(owner!=null&&owner.IsAlive) { Left.Tick(Time.time); Right.Tick(Time.time); }
    }
}
