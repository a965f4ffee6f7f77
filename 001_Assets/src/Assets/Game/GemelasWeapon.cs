/*
 * Fires the Gemelas weapon from a left and a right mount, with each side shooting a pair of stars
 * at the locked target. A blue shot leaves at once and a second follows after a short delay, after
 * which that side reloads. Fire must be called every frame, because it both starts pairs on
 * pressed sides and releases pending second shots. Damage, speed and range come from the catalog
 * entry chosen by ConfigureEnergy.
 */
using System;
using UnityEngine;

/// <summary>Gemelas: dos estrellas de plasma sobre anclas anchas y separadas.</summary>
public sealed class GemelasWeapon : MonoBehaviour, IManualReloadWeapon
{
    public const int Energy=16,Stars=5;
    public const float Reload=6,SecondDelay=.5f;
    public static int Damage=>WeaponCatalog.Find(Energy,5,false).DamagePerMissile;
    Transform[] mounts;readonly float[] ready=new float[2],secondAt=new float[2];
    readonly bool[] pending=new bool[2];readonly PracticeTarget[] captured=new PracticeTarget[2];
    PracticeTarget owner;GemelasTargetLock targeting;
    public int EquippedEnergy{get;private set;}=Energy;
    public int EquippedStars{get;private set;}=Stars;
    public int EquippedCopies{get;private set;}=1;
    public bool EquippedMaxed{get;private set;}
    public WeaponRankSpec Spec=>WeaponCatalog.Find(EquippedEnergy,EquippedStars,EquippedMaxed);
    public int HitDamage=>Spec.Confirmed?Spec.DamagePerMissile:0;
    public float ReloadDuration=>Spec.ReloadSeconds>0?Spec.ReloadSeconds:Reload;
    public static float MountPitch(int energy)=>WeaponCatalog.HasEnergy(energy)?20:0;
    public static float VisualScale(int energy)=>WeaponVisualScale.ForEnergy(energy)*
        WeaponVisualScale.MountedMultiplier(ArmoryFamily.Gemelas,energy);
    /// <summary>
    /// Doubles damage when the roll is below the probability clamped to 0..1: with probability
    /// 0.25, a roll of 0.1 doubles it and a roll of 0.5 does not.
    /// </summary>
    public static int RollDamage(int damage,float probability,float roll)=>
        roll<Mathf.Clamp01(probability)?damage*2:damage;

    public void ConfigureEnergy(int value,int stars=Stars,bool maxed=false,int copies=2)
    {
        // Unknown energies fall back to 16, and stars are clamped to 1..6, with maxed counting
        // only at 6 stars. Copies are limited to the catalog's equipment limit but never below 1.
        EquippedEnergy=WeaponCatalog.HasEnergy(value)?value:Energy;
        EquippedStars=Mathf.Clamp(stars,1,6);EquippedMaxed=maxed&&EquippedStars==6;
        EquippedCopies=Mathf.Clamp(copies,1,Mathf.Max(1,Spec.EquipmentLimit));
    }
    public bool SideEnabled(int side)=>side>=0&&side<EquippedCopies;
    public void Initialize(Transform left,Transform right)
    {
        owner=GetComponent<PracticeTarget>();targeting=GetComponent<GemelasTargetLock>();
        mounts=new[]{left,right};
    }
    public bool IsReady(int side)=>SideEnabled(side)&&!pending[side]&&Time.time>=ready[side];
    /// <summary>
    /// Reports one shot left while the second star is pending, two when ready, and none while
    /// reloading or for a disabled side.
    /// </summary>
    public int AmmoRemaining(int side)=>!SideEnabled(side)?0:pending[side]?1:Time.time>=ready[side]?2:0;
    public bool IsFiringSide(int side)=>pending[side];
    public bool IsFiring=>pending[0]||pending[1];
    public float ReloadRemaining(int side)=>Mathf.Max(0,ready[side]-Time.time);
    public bool ManualReload(int side)=>false;
    public void Fire(bool left,bool right,Ray aim)
    {
        AngelMountPose.Sync(owner);
        // Returning early here also holds back any pending second shot until the owner can fire
        // again.
        if(!enabled||owner==null||!owner.IsAlive||owner.IsStunned||PrismaOverheat.Blocked(this))return;
        for(int i=0;i<2;i++)
        {
            if(!SideEnabled(i))continue;
            // The second shot reuses the target and aim point captured with the first, but takes
            // the mount's current forward; reload starts only after it leaves.
            if(pending[i]&&Time.time>=secondAt[i]){Shoot(i,false,captured[i],mounts[i].forward);pending[i]=false;
                ready[i]=Time.time+ReloadDuration;}
            bool fire=i==0?left:right;
            if(!fire||pending[i]||Time.time<ready[i])continue;
            // Nothing fires without a lock, even while the button is held.
            PracticeTarget target=targeting!=null&&targeting.enabled&&targeting.Locked?targeting.Target:null;
            if(target==null)continue;directions[i]=mounts[i].forward;
            points[i]=targeting!=null?targeting.AimPoint:null;
            captured[i]=target;Shoot(i,true,target,directions[i]);pending[i]=true;
            secondAt[i]=Time.time+SpecterCurse.Delay(owner,SecondDelay);
        }
    }
    void Shoot(int side,bool blue,PracticeTarget target,Vector3 direction)
    {
        // The blue shot leaves from a "Boca Azul" child of the mount's parent when one exists,
        // otherwise from the mount itself.
        Transform cyanMuzzle=blue?mounts[side].parent.Find("Boca Azul"):null;
        GemelasProjectile.Launch(cyanMuzzle!=null?cyanMuzzle.position:mounts[side].position,direction,owner,target,
            blue,RollDamage(HitDamage,Spec.DoubleDamageProbability,UnityEngine.Random.value),
            Spec.ProjectileSpeed,Spec.MaximumRange,EquippedEnergy,points[side]);
    }
    readonly Nullable<Vector3>[] points=new Nullable<Vector3>[2];
    readonly Vector3[] directions=new Vector3[2];
    public void ResetWeapons()
    {for(int i=0;i<2;i++){pending[i]=false;ready[i]=0;captured[i]=null;}}
    /// <summary>
    /// An EMP cancels pending shots and imposes the base 6 s reload on both sides rather than the
    /// catalog reload.
    /// </summary>
    public void ApplyEMP(){ResetWeapons();ready[0]=ready[1]=Time.time+Reload;}
    void OnDisable()=>ResetWeapons();
}
