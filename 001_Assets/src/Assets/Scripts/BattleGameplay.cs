/*
 * Scores a team battle and supports it with a minimap, matchmaking, node capture and a start
 * countdown. BattleRanking credits damage, kills, assists and captures to each PilotState and to
 * its current MechBattleRun, keeping the better run as BestRun, then turns the totals into a
 * ranked snapshot. PilotState tracks which hangar slots are destroyed and starts a new run on each
 * deploy. CaptureRule is stepped every tick by the caller with presence flags, and
 * BattleRanking.RecordCapture is meant to run after an ownership change, taking the owner from
 * before that step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class BattleMiniMap{
 static Texture2D arrow;
 /// <summary>
 /// The padding is capped at half the smaller side so the clamp range never inverts; with size
 /// 100x60 and padding 40 it becomes 30, x is held in 30..70 and y is pinned to 30.
 /// </summary>
 public static Vector2 Marker(Vector3 world,Vector2 size,float padding){var p=BeaconMode.MapPosition(world,size);padding=Mathf.Min(padding,Mathf.Min(size.x,size.y)*.5f);return new Vector2(Mathf.Clamp(p.x,padding,size.x-padding),Mathf.Clamp(p.y,padding,size.y-padding));}
 /// <summary>
 /// Last yaw, in whole degrees, drawn into the cached arrow; int.MinValue forces a redraw after the
 /// texture is recreated.
 /// </summary>
 static int heading=int.MinValue;
 public static Texture2D Arrow(float yaw){
  // Yaw is wrapped to 0..360 and rounded, so turns smaller than about half a degree reuse the
  // cached pixels; 360 and 0 are both possible and draw the same shape.
  int step=Mathf.RoundToInt(Mathf.Repeat(yaw,360));
  if(!arrow){arrow=new Texture2D(32,32,TextureFormat.RGBA32,false){name="Piloto · flecha de minimapa"};arrow.filterMode=FilterMode.Bilinear;arrow.wrapMode=TextureWrapMode.Clamp;heading=int.MinValue;}
  if(heading==step)return arrow;
  heading=step;
  float r=step*Mathf.Deg2Rad,c=Mathf.Cos(r),s=Mathf.Sin(r);var colors=new Color[32*32];
  for(int y=0;y<32;y++)for(int x=0;x<32;x++){
   float sum=0; // 4x supersampling before rotating the point-in-shape query
   for(int sy=0;sy<2;sy++)for(int sx=0;sx<2;sx++){
    // Each pixel centre is rotated by the yaw into the arrow's frame, so one fixed shape test
    // serves every heading.
    float px=x-15.5f+(sx-.5f)*.5f,py=15.5f-y+(sy-.5f)*.5f;float u=px*c+py*s,v=-px*s+py*c;
    // A triangle whose tip is at v=-11 and which widens to a half-width of 8 at v=8, so 16 pixels
    // across its base.
    bool inside=v>=-11&&v<=8&&Mathf.Abs(u)<=(v+11)*8/19;
    if(inside)sum+=.25f;
   }
   // Coverage of 0, .25, .5, .75 or 1 becomes alpha, giving antialiased edges on a single colour.
   colors[y*32+x]=new Color(1,.94f,.02f,sum);
  }
  arrow.SetPixels(colors);arrow.Apply();
  return arrow;
 }
}

public sealed class PilotBattleResult{
 public string Name;public int Team,Kills,Deaths,Captures;public long Damage,Score;public bool Human;public MechBattleRun BestMech;public Texture2D Portrait;public Rect PortraitUV;
}

public static class BattleRanking{
 public const int KillBonus=5000,CaptureBonus=5000;
 public static void RecordDamage(PilotState attacker,PilotState target,int applied,MechBattleRun sourceRun=null){
  // Friendly fire, self damage, non-positive amounts and pilots outside scoring are all ignored.
  if(attacker==null||target==null||attacker==target||attacker.Team==target.Team||!attacker.ScoringActive||!target.ScoringActive||applied<=0)return;
  // The timestamp lets RecordKill later credit this attacker with an assist.
  attacker.DamageDealt+=applied;target.DamageAssistContributors[attacker]=Time.time;
  // A sourceRun lets damage from an earlier mech, for example a shot still in flight, count toward
  // that mech's run instead of the current one.
  var run=sourceRun??attacker.CurrentRun;
  if(run!=null){run.Damage+=applied;if(MechBattleRun.Better(run,attacker.BestRun))attacker.BestRun=run;}
 }
 public static void RecordKill(PilotState attacker,PilotState target,MechBattleRun sourceRun=null){
  if(attacker==null||target==null||attacker==target||attacker.Team==target.Team||!attacker.ScoringActive||!target.ScoringActive)return;
  foreach(var contributor in target.DamageAssistContributors)
   if(contributor.Key!=attacker&&contributor.Key.ScoringActive&&contributor.Key.Team==attacker.Team&&Time.time-contributor.Value<=15)contributor.Key.Assists++;
  // Cleared so damage from before this death cannot earn assists on the next kill.
  target.DamageAssistContributors.Clear();
  attacker.Kills++;
  var run=sourceRun??attacker.CurrentRun;
  if(run==null)return;
  run.Kills++;
  if(MechBattleRun.Better(run,attacker.BestRun))attacker.BestRun=run;
  // Kills credited to an earlier run still count, but only kills by the current mech drive the
  // streak announcement or the remote report.
  if(run!=attacker.CurrentRun)return;
  if(attacker.IsHuman)KillStreakAnnouncement.Show(run.Kills);
  else if(attacker.IsRemotePartyMember)UnityEngine.Object.FindAnyObjectByType<DedicatedBattleWorker>()?.RecordKill(attacker.RemotePilotCode,run.Kills);
 }
 public static bool RecordCapture(int previousOwner,CaptureRule rule,IList<PilotState> pilots,Vector3 centre,float radius){
  // Only a real ownership change to team 0 or 1 that is not contested scores; neutralizing (Owner
  // -1) or reasserting the same owner returns false.
  if(rule==null||rule.Contested||rule.Owner<0||rule.Owner>1||rule.Owner==previousOwner||pilots==null)return false;
  bool ownHuman=false;var scored=new HashSet<PilotState>();
  foreach(var pilot in pilots){
   // Credit goes to owning-team pilots whose targetable mech stands within radius of the centre;
   // the set skips a pilot listed twice.
   if(pilot==null||!pilot.ScoringActive||pilot.Team!=rule.Owner||pilot.Mech==null||!pilot.Mech.IsTargetable||Vector3.Distance(pilot.Mech.transform.position,centre)>radius||!scored.Add(pilot))continue;
   pilot.Captures++;ownHuman|=pilot.IsHuman;
   var run=pilot.CurrentRun;
   if(run!=null){run.Captures++;if(MechBattleRun.Better(run,pilot.BestRun))pilot.BestRun=run;}
  }
  // True when a human on the new owning team was among those credited.
  return ownHuman;
 }
 public static List<PilotBattleResult> Snapshot(IList<PilotState> pilots){
  var result=new List<PilotBattleResult>();
  // Score is damage plus 5000 per kill and per capture, so 1200 damage, 2 kills and 1 capture give
  // 16200; the long casts keep the products from overflowing int.
  foreach(var pilot in pilots)result.Add(new PilotBattleResult{Name=pilot.Name,Team=pilot.Team,Kills=pilot.Kills,Deaths=pilot.Deaths,Captures=pilot.Captures,Damage=pilot.DamageDealt,Score=pilot.DamageDealt+pilot.Kills*(long)KillBonus+pilot.Captures*(long)CaptureBonus,Human=pilot.IsHuman,BestMech=pilot.BestMech?.Copy()});
  // Descending by score, then damage, then kills, with names in ordinal ascending order as the
  // last tie-break so the order is stable.
  result.Sort((a,b)=>{int c=b.Score.CompareTo(a.Score);if(c==0)c=b.Damage.CompareTo(a.Damage);if(c==0)c=b.Kills.CompareTo(a.Kills);if(c==0)c=string.Compare(a.Name,b.Name,StringComparison.Ordinal);return c;});
  return result;
 }
}

public class PilotState
{
 public string Name;
 public int Team;
 public bool IsHuman;
 public bool IsRemotePartyMember;
 public string RemotePilotCode;
 public static readonly Color PartyAllyColor=new Color(.45f,1f,.08f);
 public HangarProfile Profile;
 public PracticeTarget Mech;
 public Vector3 Spawn;
 public float NextDeployAt;
 /// <summary>
 /// Indexed by hangar slot; a slot stays destroyed for the rest of the battle.
 /// </summary>
 public bool[] Destroyed=new bool[13];
 public int CurrentSlot=-1,Kills,Deaths,Captures,Assists;
 public readonly Dictionary<PilotState,float> DamageAssistContributors=new Dictionary<PilotState,float>();
 public long DamageDealt;

 public bool IsPartyAllyOf(PilotState viewer){return IsRemotePartyMember&&viewer!=null&&viewer!=this&&Team==viewer.Team;}
 public bool ScoringActive;
 public bool NoviceBalanced;
 public MechBattleRun CurrentRun,BestRun;
 /// <summary>
 /// The better of the live run and the stored best, with neither promoted.
 /// </summary>
 public MechBattleRun BestMech=>MechBattleRun.Better(CurrentRun,BestRun)?CurrentRun:BestRun;
 public void ResetBattleRuns(){CurrentRun=BestRun=null;Assists=0;DamageAssistContributors.Clear();if(IsHuman)KillStreakAnnouncement.Reset();}
 public void BeginMechRun(int slot)
 {
  DamageAssistContributors.Clear();
  // The finished run is promoted before being replaced, so it is not lost.
  if(MechBattleRun.Better(CurrentRun,BestRun))BestRun=CurrentRun;
  // The profile is copied so later hangar edits do not change the recorded run; novice-balanced
  // pilots store the slot's stars and maxed state as overrides.
  CurrentRun=new MechBattleRun{Slot=slot,Profile=Profile.Copy(),StarsOverride=NoviceBalanced?Profile.MechStars(slot):0,MaxedOverride=NoviceBalanced&&Profile.MechMaxed(slot)};
  if(IsHuman)KillStreakAnnouncement.Reset();
 }
 public int NextAvailable()
 {
  Profile.NormalizeHangarPlaces();
  // Follows the hangar order and skips the slot in use, returning -1 when nothing remains.
  foreach(int slot in Profile.HangarPlaces)if(slot>=0&&Profile.Equipped[slot]&&!Destroyed[slot]&&slot!=CurrentSlot)return slot;
  return -1;
 }
 public int Remaining{get{int result=0;for(int i=0;i<Profile.Equipped.Length;i++)if(Profile.Equipped[i]&&!Destroyed[i])result++;return result;}}
 public bool ConsumeCurrent()
 {
  // Returns false when no slot is deployed or it was already consumed, so one mech loss never
  // counts two deaths.
  if(CurrentSlot<0||Destroyed[CurrentSlot])return false;
  Destroyed[CurrentSlot]=true;Deaths++;return true;
 }
 public bool Deploy(int slot)
 {
  Profile.Normalize();
  // Refuses while the previous mech is still alive, as well as for unequipped, unready or
  // destroyed slots.
  if(slot<0||slot>=Profile.Equipped.Length||!Profile.Equipped[slot]||!Profile.CombatReady(slot)||Destroyed[slot]||(Mech!=null&&Mech.IsAlive))return false;
  CurrentSlot=slot;BeginMechRun(slot);return true;
 }
}

public static class FairMatchmaker
{
 public class Candidate{public string Name;public int Equipped;public int Power;public int Experience;public int Rating;public bool IsBot;}
 public static List<Candidate> Fill(List<Candidate> humans,Candidate reference,int wanted)
 {
  var result=new List<Candidate>();
  // The reference name is reserved first, so neither a human nor a bot can share it.
  var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase){reference.Name};
  foreach(var human in humans)
  {
   if(result.Count>=wanted)break;
   if(!used.Add(human.Name)||human.Equipped!=reference.Equipped)continue;
   // Power tolerance is the larger of 100 and 12 percent; a reference power of 2000 allows a gap
   // of 240.
   if(Mathf.Abs(human.Power-reference.Power)>Mathf.Max(100,reference.Power*.12f))continue;
   if(Mathf.Abs(human.Rating-reference.Rating)>150||Mathf.Abs(human.Experience-reference.Experience)>100)continue;
   result.Add(human);
  }
  string[] names={"Tigre","Pantera","Perro Feroz","El Comelon","Cobra","Centella","Lobo","Jaguar","Titan","Halcon"};
  int q=0;
  while(result.Count<wanted)
  {
   // The first pass uses the bare names; from q=10 onward a number is added, such as the first
   // name with " 10", so the loop always finds new names.
   string name=names[q%names.Length]+(q>=names.Length?" "+q:"");
   q++;
   if(!used.Add(name))continue;
   result.Add(new Candidate{Name=name,Equipped=reference.Equipped,Power=reference.Power,Experience=reference.Experience,Rating=reference.Rating,IsBot=true});
  }
  return result;
 }
}

/// <summary>Five uninterrupted friendly seconds capture or neutralize a node.</summary>
[Serializable]
public class CaptureRule
{
 public const float RequiredSeconds=5;
 public int Owner=-1,CapturingTeam=-1;
 public string CapturingPilot;
 public float Seconds;
 public bool Contested;
 public bool Neutralizing=>Owner>=0&&CapturingTeam>=0&&Owner!=CapturingTeam;
 public void Step(float delta,bool bluePresent,bool redPresent,string stationaryPilot,int team,bool currentStillValid,int allies=1)
 {
  Contested=bluePresent&&redPresent;
  // Progress survives an invalid capturer only if another pilot of the same team is now standing
  // there.
  if(!currentStillValid&&(stationaryPilot==null||team!=CapturingTeam)){Seconds=0;CapturingPilot=null;CapturingTeam=-1;}
  if(Contested)
  {
   // A contested node freezes its progress instead of resetting it.
   return;
  }
  if(stationaryPilot==null||team==Owner)
  {
   Seconds=0;
   CapturingPilot=null;
   CapturingTeam=-1;
   return;
  }
  if(CapturingTeam!=team){Seconds=0;CapturingTeam=team;}
  CapturingPilot=stationaryPilot;
  // Time is scaled by ally count, so two allies finish in 2.5 seconds.
  Seconds+=delta*Math.Max(1,allies);
  // The small tolerance keeps float accumulation from needing one extra tick.
  if(Seconds+.0001f<RequiredSeconds)return;
  Seconds=0;
  // Neutralizing an enemy node only makes it neutral; CapturingTeam is kept, so the next five
  // seconds capture it for that team.
  if(Neutralizing){Owner=-1;return;}
  Owner=team;
  CapturingPilot=null;
  CapturingTeam=-1;
 }
}

public class BattleStartRule
{
 public readonly double Deadline;
 public BattleStartRule(double now){Deadline=now+10;}
 /// <summary>
 /// Rounds up, so 3.2 seconds left shows 4 and it reaches 0 only at the deadline.
 /// </summary>
 public int Remaining(double now){return Mathf.Max(0,Mathf.CeilToInt((float)(Deadline-now)));}
 public bool Expired(double now){return now>=Deadline;}
 public static int Choose(HangarProfile profile,int requested,bool selected,float random)
 {
  // An explicit, equipped, combat-ready choice wins; anything else falls back to the profile's
  // most used available mech.
  if(selected&&requested>=0&&requested<profile.Equipped.Length&&profile.Equipped[requested]&&profile.CombatReady(requested))return requested;
  return profile.MostUsedAvailable(requested);
 }
}
