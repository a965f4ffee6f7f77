/*
 * Runs the Arácnido's two lateral guns. Each side either uses a stock 200-round gun tracked here
 * or hands control to the loadout's side weapon. Initialize must run before Configure, because it
 * finds the gun models and muzzles that Configure and Fire use. A stock magazine counts as
 * reloading while its ammo is 0, and Tick refills it lazily once the reload time has passed.
 */
using System.Linq;
using UnityEngine;

public sealed class AracnidoArmament : MonoBehaviour {
  readonly int[] ammo=new[]{200,200}; readonly float[] reload=new float[2],next=new float[2]; readonly bool[] fired=new bool[2];
  PlayerMechLoadout loadout; PracticeTarget owner; Transform[] guns,muzzles; int stars;
  public WeaponRankSpec StockSpec=>LegionCatalog.Spec(6,stars);
  public void Initialize(Transform model, PlayerMechLoadout equipment) {
    loadout=equipment; owner=GetComponent<PracticeTarget>();
    // Index 0 is the gun with the lowest local x; it pairs with muzzle 0 and the left trigger.
    var cannons=model.GetComponentsInChildren<Renderer>(true).Where(x=>Mesh(x)!=null && x.name.StartsWith("Aracnido_Arma_"))
      .OrderBy(x=>model.InverseTransformPoint(x.bounds.center).x).ToArray();
    if (cannons.Length!=2) throw new System.InvalidOperationException("Arácnido necesita dos armas originales separadas");
    guns=cannons.Select(x=>x.transform).ToArray();
    muzzles=new Transform[2]; for(int side=0;side<2;++side) muzzles[side]=model.GetComponentsInChildren<Transform>(true)
      .First(x=>x.name=="AracnidoLateralMuzzle_"+side);
  }
  public static Mesh Mesh(Renderer r) { return r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh; }
  public void Configure(int rank) {
    stars=Mathf.Clamp(rank,1,6);
    // Gun models are hidden on any side taken over by a loadout weapon.
    for(int i=0;i<2;++i) { ammo[i]=200; reload[i]=next[i]=0; guns[i].gameObject.SetActive(Stock(i)); }
  }
  bool Stock(int side) { return !loadout.UsesSides || loadout.Sides.Entry(side)==null; }
  public WeaponRankSpec LateralSpec(int side) { return Stock(side) ? StockSpec : loadout.Sides.Spec(side); }
  public bool ManualReload(int side) {
    if (side<0 || side>1 || !enabled || owner==null || !owner.IsAlive || owner.IsStunned) return false;
    if (!Stock(side)) return loadout.Sides.ManualReload(side);
    // Refuses when the magazine is full or a reload is already running; otherwise it empties the
    // magazine to start a reload.
    Tick(side); if(ammo[side]>=200 || reload[side]>Time.time) return false;
    ammo[side]=0; reload[side]=Time.time+StockSpec.ReloadSeconds; return true;
  }
  void Tick(int side) { if (ammo[side]==0 && Time.time>=reload[side]) ammo[side]=200; }
  public void EMP() { if(!enabled) return; for(int i=0;i<2;++i) { ammo[i]=0; reload[i]=Time.time+StockSpec.ReloadSeconds; } }
  public void Fire(bool left, bool right, Ray aim) {
    if (!enabled || owner==null || !owner.IsAlive) return;
    // Both triggers go to the loadout first, which handles its own sides. The loop below fires
    // only stock sides, at most one round each per call.
    loadout.Sides.Fire(left,right,aim); var target=CombatAim.Point(aim,owner.Team);
    for(int i=0;i<2;++i) {
      // fired is reset on every call, so it shows only whether this call fired; DrawHUD reads it.
      Tick(i); fired[i]=false; if(!Stock(i) || !(i==0?left:right) || owner.IsStunned || ammo[i]==0 || Time.time<next[i]) continue;
      LegionFire.Fire(muzzles[i],owner,StockSpec,target); --ammo[i]; fired[i]=true;
      // If this shot empties the magazine, the reload starts here.
      next[i]=Time.time+SpecterCurse.Delay(owner,.1f); if(ammo[i]==0) reload[i]=Time.time+StockSpec.ReloadSeconds;
    }
  }
  public Color Readiness(int side) { if(Stock(side)) return WeaponSightState.ColorFor(true,ammo[side]>0,new Color(.15f,.9f,.28f));
    // A loadout weapon shows as ready only when it has ammo and no reload remaining, and, for the
    // Gemelas family, when it is not currently firing.
    var entry=loadout.Sides.Entry(side); return WeaponSightState.ColorFor(entry!=null,entry!=null&&loadout.Sides.Ammo(side)>0
      &&loadout.Sides.ReloadRemaining(side)<=0&&(entry.Family!=ArmoryFamily.Gemelas||!loadout.Sides.Firing(side)),
      entry!=null?WeaponSightState.ReadyColor(entry.Family):Color.black); }
  public void DrawHUD(Rect panel,int side) { var spec=LateralSpec(side); var extra=Stock(side)?null:loadout.Sides.Entry(side);
    string label=Stock(side)?"AMETRALLADORA 6":extra.Name.ToUpperInvariant();
    CombatHUD.Weapon(panel,label,Stock(side)||extra.IsLegion?10:extra.IsNemesis?14:extra.Normal?12:extra.Family==ArmoryFamily.Gemelas?9:extra.Family==ArmoryFamily.RocketLuncher?13:11,Stock(side)?ammo[side]:loadout.Sides.Ammo(side),
      spec.MagazineSize,Stock(side)?Mathf.Max(0,reload[side]-Time.time):loadout.Sides.ReloadRemaining(side),spec.ReloadSeconds,
      Stock(side)?fired[side]:loadout.Sides.Firing(side),side==0?"CLIC IZQ · Q RECARGA":"CLIC DER · E RECARGA"); }
}
