/*
 * Serializes battle statistics and Vertice drive state into plain records for sending between
 * players and applies received ones. BattleStatisticsSync.Capture tags each pilot with a code, the
 * local code for the human or the pilot's remote code, plus its list index, and Apply matches by
 * that code or, when no code is present, by index for local bots only. Applying overwrites the
 * counters and rebuilds the best run from its summary fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class BattlePilotStatistics
{
 public string pilot;
 public string name;
 public int index,team,kills,deaths,captures,assists,bestSlot=-1,bestKills,bestCaptures,bestStars;
 public bool bestMaxed;
 public long damage,bestDamage;
}

public static class BattleStatisticsSync
{
 public static BattlePilotStatistics[] Capture(IList<PilotState> pilots,string ownCode=null)
 {
  var result=new List<BattlePilotStatistics>(pilots.Count);
  for(int i=0;i<pilots.Count;i++)
  {
   var p=pilots[i];if(p==null)continue;
   // Without a local code the human cannot be identified, so it is left out.
   if(p.IsHuman&&string.IsNullOrEmpty(ownCode))continue;
   var best=p.BestMech;
   result.Add(new BattlePilotStatistics{pilot=p.IsHuman?ownCode:p.RemotePilotCode,index=i,name=p.Name,team=p.Team,damage=p.DamageDealt,kills=p.Kills,deaths=p.Deaths,
    captures=p.Captures,assists=p.Assists,bestSlot=best?.Slot??-1,bestKills=best?.Kills??0,bestCaptures=best?.Captures??0,bestDamage=best?.Damage??0,bestStars=best?.Stars??0,bestMaxed=best?.Maxed??false});
  }
  return result.ToArray();
 }
 public static List<PilotState> Apply(IList<PilotState> pilots,BattlePilotStatistics[] states,string ownCode)
 {
  if(states==null)return null;
  var applied=new List<PilotState>(states.Length);
  foreach(var s in states)
  {
   if(s==null)continue;
   PilotState target=null;
   if(!string.IsNullOrEmpty(s.pilot))
     foreach(var p in pilots){if(p!=null&&((p.IsHuman?ownCode:p.RemotePilotCode)==s.pilot)){target=p;break;}}
   else if(s.index>=0&&s.index<pilots.Count&&pilots[s.index]is PilotState visual&&!visual.IsHuman&&!visual.IsRemotePartyMember)
     target=visual;
   if(target==null)continue;
   // A pilot matched by several records is listed once, though the last record's values win.
   if(!applied.Contains(target))applied.Add(target);
   // Received counters are clamped to zero or more.
   target.DamageDealt=Math.Max(0,s.damage);
   target.Kills=Math.Max(0,s.kills);target.Deaths=Math.Max(0,s.deaths);target.Captures=Math.Max(0,s.captures);target.Assists=Math.Max(0,s.assists);
   if(!target.IsHuman&&!target.IsRemotePartyMember&&!string.IsNullOrEmpty(s.name))target.Name=s.name;
   // The current run is dropped and the best run rebuilt only for a slot in 0..12 with a profile;
   // otherwise BestRun becomes null.
   target.CurrentRun=null;
   target.BestRun=s.bestSlot<0||s.bestSlot>=13||target.Profile==null?null:new MechBattleRun
   {Slot=s.bestSlot,Kills=s.bestKills,Captures=s.bestCaptures,Damage=s.bestDamage,StarsOverride=s.bestStars,MaxedOverride=s.bestMaxed,Profile=target.Profile.Copy()};
  }
  // Null, rather than an empty list, means nothing matched.
  return applied.Count>0?applied:null;
 }
}

[Serializable]
public sealed class BattleVerticeState
{
 public bool flying,landing,shield;
 public float recharge,charge;
 /// <summary>
 /// A dead pilot or a missing drive sends all flags false and both timers zero.
 /// </summary>
 public static BattleVerticeState Capture(VerticeDrive drive,bool alive)=>new BattleVerticeState
 {flying=alive&&drive!=null&&drive.FlightCommanded,landing=alive&&drive!=null&&drive.Landing,shield=alive&&drive!=null&&drive.ShieldActive,
  recharge=alive&&drive!=null?drive.RechargeRemaining:0,charge=alive&&drive!=null?drive.ShieldCharge:0};
 public void Apply(HangarGeneralChat.BattleMechState state,VerticeDrive presentation)
 {
  bool alive=state.hp>0;
  state.verticeFlying=alive&&flying;state.verticeLanding=alive&&landing;state.verticeShield=alive&&shield;
  // Recharge is kept non-negative and charge within 0..1, and both are zeroed when hp is 0 or
  // less.
  state.verticeRecharge=alive?Mathf.Max(0,recharge):0;
  state.verticeShieldCharge=alive?Mathf.Clamp01(charge):0;
  // Landing is shown as flight state too, since the craft is still airborne.
  presentation?.ApplyRemoteFlightState(state.verticeFlying||state.verticeLanding,state.verticeShield);
 }
}
