/*
 * Holds the fixed stats of the Arácnido angel, reading six per-star tables after clamping the star
 * count to 1–6.
 */
using UnityEngine;

public static class AracnidoDefinition {
  public const int Slot=8; public const float Height=2.8f,Radius=1.24f,WebRadius=9,WebDuration=10,WebRecharge=25,WebEnemyMobility=.8f;
  static readonly int[] Health={40000,56000,76000,100000,128000,160000};
  static readonly int[] Shield={60000,84000,114000,150000,192000,240000};
  static readonly int[] Energy={12,14,16,18,20,24};
  public static int ShieldHP(int stars) { return Shield[Mathf.Clamp(stars,1,6)-1]; }
  /// <summary>
  /// Speed rises 1.2 km/h per star from a base of 12, so 5 stars gives 16.8; only 6 stars counts as
  /// Maxed.
  /// </summary>
  public static DeathAngelRank Rank(int stars) { int x=Mathf.Clamp(stars,1,6)-1; return new DeathAngelRank{ Stars=x+1, Maxed=x==5, HP=Health[x], Energy=Energy[x], SpeedKmh=12+x*1.2f }; }
  public static WeaponRankSpec MissileSpec(int stars) { return NemesisCatalog.Spec(12,stars); }
}
