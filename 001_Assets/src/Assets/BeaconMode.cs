/*
 * Runs a team beacon-capture battle for the local player and keeps the persistent hangar profile
 * (savedProfile) that every purchase, upgrade and equip call changes and then writes through
 * SaveHangar. A match goes from BeginHangarBattle (map, names, entry intro) to a countdown in
 * which ChooseInitialMech or BattleStartRule picks the first mech, then StartBattle. After that,
 * Update scores beacons every frame, and Finish grants rewards and pauses time for the results.
 * The flags WorkshopOpen, showHangar, IsBattleActive and Finished are shared by Update and OnGUI
 * and decide which phase runs and which screen is drawn. Guest, dedicated and remote-party battles
 * hand clock, objectives, deployments and results to HangarGeneralChat through
 * ApplyRemoteObjectives, ApplyRemoteResult and TryDeployRemotePartyPilot.
 */
using System.Collections.Generic;
using UnityEngine;

public class BeaconMode:MonoBehaviour{
 /// <summary>
 /// Per-match Ferrones participation counters, reset by BeginFerronesBattle and read by
 /// FinishFerronesStats when the match ends.
 /// </summary>
 int ferronesDefenseCount;float ferronesActivity;Vector3 ferronesLastPosition;
 /// <summary>
 /// CaptureRadius is the fallback beacon radius when no BattleMapRuntime is current, and also the
 /// base size that beacon visuals are built at before scaling. MatchSeconds is the normal match
 /// length; elimination maps use 600 in SecondsRemaining instead.
 /// </summary>
 public const float CaptureRadius=9.5f,CaptureDiameter=19f,MatchSeconds=420f;
 BattleEntryIntro entryIntro;bool participantNamesReady;
 public Transform Player;public ArenaPrototype Arena;
 /// <summary>
 /// battleFinishAt is measured in realtimeSinceStartup, so the grace period before Finish still
 /// elapses if Time.timeScale changes.
 /// </summary>
 bool resultsPaused,battleFinishPending;double battleFinishAt;string pendingBattleResult;
 /// <summary>
 /// Seconds that QueueExhaustionFinish waits before Finish runs once a team has no reserves left.
 /// </summary>
 public const float ExhaustedHangarPause=8f;
 public int BlueScore,RedScore;
 /// <summary>
 /// start is Time.time when StartBattle ran, and SecondsRemaining counts down from it. tick is the
 /// next time the once-per-second beacon score is added.
 /// </summary>
 bool twoMinuteWarning;float start,tick;
 GUIStyle text,label;
 HangarProfile savedProfile;HangarWorkshop workshop;
 /// <summary>
 /// selectedSlot and selectionMade are set by ChooseInitialMech during the countdown; startClock
 /// exists only while a countdown runs; goUntil is the unscaled time until the GO banner
 /// disappears; spokenCountdown stops the same countdown number from being voiced twice.
 /// </summary>
 int selectedSlot;bool selectionMade;BattleStartRule startClock;float goUntil;int spokenCountdown;
 Texture2D mapCircle;BoxCollider[] mapWalls;
 /// <summary>
 /// When this is set, SaveHangar hands the profile to it and skips PlayerPrefs completely.
 /// </summary>
 internal System.Action<HangarProfile> ProfileWriter;
 /// <summary>
 /// Non-null only while ApplyRemoteResult is calling Finish, so that the results snapshot uses the
 /// remote statistics instead of Pilots.
 /// </summary>
 List<PilotState> remoteResultPilots;
 /// <summary>
 /// Holds one defence episode per beacon, created on first use in TrackFerronesDefense and cleared
 /// at each battle start.
 /// </summary>
 readonly Dictionary<Node,FerronesDefenseEpisode> ferronesDefenses=new Dictionary<Node,FerronesDefenseEpisode>();
 /// <summary>
 /// Starts at -1 so the first deployment seen does not count movement measured from a stale
 /// position.
 /// </summary>
 int ferronesDeployment=-1;
 public readonly List<PilotState> Pilots=new List<PilotState>();
 public readonly List<Node> Nodes=new List<Node>();
 public List<PilotBattleResult> BattleResults{get;private set;}=new List<PilotBattleResult>();
 float beforeResultsScale=1f;
 public readonly TeamDirector Director=new TeamDirector();
 /// <summary>
 /// mekRewardMatchId gets a new GUID in each BeginHangarBattle and is passed to
 /// ProgressRewards.AwardMatch to identify the match.
 /// </summary>
 string mekRewardMatchId="",pilotName="";bool showHangar=true;
 public bool WorkshopOpen{get;private set;}=true;
 public string DailyRewardMessage{get;private set;}="";
 /// <summary>
 /// selectionFallback is the slot used when the countdown ends before the player has chosen.
 /// </summary>
 string matchRewardMessage="";int selectionFallback=-1;
 /// <summary>
 /// Mech identities already recorded as used this match; cleared in BeginHangarBattle.
 /// </summary>
 readonly HashSet<int> countedMechs=new HashSet<int>();
 public int ConfirmedInitialSlot{get;private set;}=-1;
 int reserveSlot=-1;
 /// <summary>
 /// One portrait per slot; the 13 matches the slot count that the loops below use.
 /// </summary>
 Texture2D[] equippedPortraits=new Texture2D[13];
 /// <summary>
 /// Team chat and announcements. Announce keeps at most 8 entries, and OnGUI shows the last three
 /// unexpired ones.
 /// </summary>
 readonly List<Message> messages=new List<Message>();

 /// <summary>
 /// Called from StartBattle so each match's Ferrones stats start from zero.
 /// </summary>
 void BeginFerronesBattle(){ferronesDefenses.Clear();ferronesDefenseCount=0;ferronesActivity=0;ferronesDeployment=-1;}
 /// <summary>
 /// Gathers per-frame activity for the human, then advances every beacon's defence episode. Does
 /// nothing while the human has no mech.
 /// </summary>
 void UpdateFerrones(){
  if(Human?.Mech==null)return;
  var mech=Human.Mech;
  if(mech.IsTargetable){
   // Activity only counts while the deployment id is unchanged, so the jump to a new spawn after
   // redeploying is not taken as movement. Because && binds before ||, holding either mouse button
   // counts on its own; horizontal movement counts when its squared length is between 0.0009 and
   // 400 (0.03 to 20 units). For example, a 0.5-unit step gives 0.25 and adds that frame's
   // deltaTime.
   if(ferronesDeployment==mech.DeploymentId){var moved=mech.transform.position-ferronesLastPosition;moved.y=0;if(moved.sqrMagnitude>.0009f&&moved.sqrMagnitude<400||GameInput.GetMouseButton(0)||GameInput.GetMouseButton(1))ferronesActivity+=Time.deltaTime;}
   // The position and deployment are stored on every targetable frame, so the next frame compares
   // against this one.
   ferronesDeployment=mech.DeploymentId;ferronesLastPosition=mech.transform.position;
  }
  foreach(var node in Nodes)TrackFerronesDefense(node,Time.deltaTime,false);
 }
 /// <summary>
 /// Classifies the area around one beacon for the human's team and lets the episode decide whether
 /// a defence has just completed; each completed defence adds one to the count and is announced to
 /// the human's team. With ending=true (from FinishFerronesStats) the episode can conclude at match
 /// end, and dt is 0 then.
 /// </summary>
 void TrackFerronesDefense(Node node,float dt,bool ending){
  if(Human==null)return;
  if(!ferronesDefenses.TryGetValue(node,out var episode)){episode=new FerronesDefenseEpisode();ferronesDefenses.Add(node,episode);}
  bool enemyInside=false,enemyNear=false,humanInside=false;
  foreach(var pilot in Pilots){
   if(pilot.Mech==null||!pilot.Mech.IsTargetable)continue;
   float distance=Vector3.Distance(pilot.Mech.transform.position,node.position);
   // Enemies are checked against two ranges: inside the capture radius, and within 8 units beyond
   // it. At the fallback radius of 9.5, "near" reaches 17.5 units.
   if(pilot.Team!=Human.Team){enemyInside|=distance<=ActiveCaptureRadius;enemyNear|=distance<=ActiveCaptureRadius+8;}
   else if(pilot==Human)humanInside=distance<=ActiveCaptureRadius;
  }
  // Step is given the beacon's current owner and the human's team, so the episode itself decides
  // what counts as a successful defence.
  if(episode.Step(node.owner,Human.Team,enemyInside,enemyNear,humanInside,dt,ending)){ferronesDefenseCount++;Announce(Human.Team,"Baliza "+node.name+" defendida · +200 Ferrones al terminar la partida");}
 }
 /// <summary>
 /// Closes every open defence episode first, then builds the stats. The player counts as having
 /// participated with at least 5 seconds of activity, or any damage, capture, assist or completed
 /// defence.
 /// </summary>
 FerronesBattleStats FinishFerronesStats(){
  foreach(var node in Nodes)TrackFerronesDefense(node,0,true);
  return new FerronesBattleStats{Participated=ferronesActivity>=5||Human.DamageDealt>0||Human.Captures>0||Human.Assists>0||ferronesDefenseCount>0,Captures=Human.Captures,Defenses=ferronesDefenseCount,Damage=Human.DamageDealt,Assists=Human.Assists};
 }
 /// <summary>
 /// The map's own radius wins over the constant, so every capture, defence and HUD range check
 /// follows the active map.
 /// </summary>
 public float ActiveCaptureRadius=>BattleMapRuntime.Current!=null?BattleMapRuntime.Current.Radius:CaptureRadius;
 public bool Elimination=>BattleMapRuntime.Current?.Elimination??false;
 /// <summary>
 /// In a guest battle with a non-negative RemoteClock the host's clock is shown as is. Otherwise it
 /// is the match length minus the time elapsed since start, clamped at 0. For example, 100 s into a
 /// normal match gives 420 - 100 = 320.
 /// </summary>
 public float SecondsRemaining{get{var chat=GetComponent<HangarGeneralChat>();if(chat is {IsGuestBattle:true}&&chat.RemoteClock>=0)return chat.RemoteClock;return Mathf.Max(0,(Elimination?600:MatchSeconds)-(Time.time-start));}}
 public bool IsEntryIntro=>entryIntro!=null&&entryIntro.Active;
 public BattleEntryIntro EntryIntro=>entryIntro;
 /// <summary>
 /// Gives each local bot a name from a FairMatchmaker roster built around the human, and gives each
 /// non-human pilot an avatar different from the player's. Remote party members keep their names.
 /// Sets participantNamesReady so StartBattle does not redo this.
 /// </summary>
 void PrepareEntryNames(){
  // A trimmed name shorter than 2 characters becomes "Piloto".
  pilotName=pilotName.Trim();if(pilotName.Length<2)pilotName="Piloto";
  Human.Name=pilotName;
  // Roster names are handed out in Pilots order, one per local bot, starting at index 0.
  var roster=FairMatchmaker.Fill(new List<FairMatchmaker.Candidate>(),new FairMatchmaker.Candidate{Name=pilotName,Equipped=savedProfile.EquippedCount,Power=1578,Experience=savedProfile.Experience,Rating=1000},9);
  int next=0;
  foreach(var pilot in Pilots)if(!pilot.IsHuman&&!pilot.IsRemotePartyMember)pilot.Name=roster[next++].Name;
  var tiger=Pilots.Find(p=>!p.IsHuman&&!p.IsRemotePartyMember&&p.Name=="Tigre");
  // If the bot named "Tigre" ended up on the enemy team, it swaps names with the first allied
  // local bot, so that name is always on the human's side.
  if(tiger!=null&&tiger.Team!=Human.Team){var ally=Pilots.Find(p=>!p.IsHuman&&!p.IsRemotePartyMember&&p.Team==Human.Team);if(ally!=null)(tiger.Name,ally.Name)=(ally.Name,tiger.Name);}
  var avatars=PilotAvatarCatalog.Entries;int avatar=0;
  Human.Profile.PilotAvatarId=savedProfile.PilotAvatarId;
  // Walks the avatar catalog round-robin and skips the player's avatar while there is more than
  // one entry. Example with catalog [a,b,c] and player avatar a: bots get b, c, then b again (a is
  // skipped). With a single entry the skip loop stops and that avatar is reused.
  foreach(var pilot in Pilots){if(pilot.IsHuman||avatars.Count==0)continue;while(avatars[avatar%avatars.Count].Id==savedProfile.PilotAvatarId&&avatars.Count>1)avatar++;pilot.Profile.PilotAvatarId=avatars[avatar++%avatars.Count].Id;}
  participantNamesReady=true;
 }
 public bool DedicatedSimulation{get;private set;}
 /// <summary>
 /// Sets up a server-run match. It checks the inputs and the map id, picks the most-used available
 /// slot, and binds every roster member to an allied bot with the member's loadout. If any member
 /// cannot be bound, all remote bindings are undone and it returns false. On success it begins the
 /// battle on the match's map, cancels the intro and marks the slot as chosen, so
 /// StartDedicatedBattle can start without a countdown choice.
 /// </summary>
 public bool PrepareDedicatedBattle(DedicatedBattleWorker.Match match,HangarGeneralChat.BattleLoadout[] loadouts){
  if(match==null||loadouts==null||match.roster==null||!WorkshopOpen||!System.Enum.IsDefined(typeof(BattleMapId),match.map_id))return false;
  int slot=savedProfile.MostUsedAvailable(-1);if(slot<0)return false;
  Arena.EnsureDedicatedAlly();ClearRemotePartyPilots();
  // Each member's loadout is found by matching its pilot code, and its profile is parsed from
  // JSON.
  foreach(var member in match.roster){var loadout=System.Array.Find(loadouts,item=>item.pilot==member.code);if(loadout==null||!TryAssignRemotePartyPilot(member.code,member.name,JsonUtility.FromJson<HangarProfile>(loadout.profile),out _)){ClearRemotePartyPilots();return false;}}
  DedicatedSimulation=true;
  // Calls the overload with an explicit map, which skips the solo-request path taken by
  // BeginHangarBattle(int).
  BeginHangarBattle(slot,(BattleMapId)match.map_id);
  entryIntro?.Cancel();selectedSlot=slot;selectionMade=true;return true;
 }
 public void StartDedicatedBattle(){if(DedicatedSimulation&&!IsBattleActive&&!Finished)StartBattle();}
 /// <summary>
 /// Returns every remote party pilot to a plain bot and clears participantNamesReady, so bot names
 /// are drawn again before the next battle.
 /// </summary>
 public void ClearRemotePartyPilots(){foreach(var pilot in Pilots)if(pilot.IsRemotePartyMember){pilot.RemotePilotCode=null;pilot.IsRemotePartyMember=false;}participantNamesReady=false;}
 /// <summary>
 /// Binds a remote party member to a local allied bot. A pilot already holding this code is
 /// returned as is, so repeated calls for one code do not take a second bot. Otherwise it uses the
 /// first allied bot that is neither human nor already remote. The profile is copied and refused if
 /// it has no usable mech. Fails while a battle is active.
 /// </summary>
 public bool TryAssignRemotePartyPilot(string code,string displayName,HangarProfile profile,out PilotState pilot){
  pilot=null;
  if(IsBattleActive||Human==null||string.IsNullOrWhiteSpace(code)||profile==null)return false;
  foreach(var candidate in Pilots){if(candidate.RemotePilotCode==code){pilot=candidate;return true;}if(pilot==null&&!candidate.IsHuman&&!candidate.IsRemotePartyMember&&candidate.Team==Human.Team)pilot=candidate;}
  if(pilot==null)return false;
  var copy=profile.Copy();
  if(copy.MostUsedAvailable(-1)<0){pilot=null;return false;}
  pilot.RemotePilotCode=code;pilot.IsRemotePartyMember=true;pilot.Name=displayName;pilot.Profile=copy;return true;
 }
 public bool IsBattleActive{get;private set;}
 public bool Finished{get;private set;}
 public string Result{get;private set;}
 public BattleRewardReceipt BattleReceipt{get;private set;}
 public int HumanPlacement{get;private set;}
 /// <summary>
 /// Only the first call takes effect; later calls are ignored while a finish is pending. The battle
 /// keeps running for ExhaustedHangarPause real seconds, and then Update calls Finish with the
 /// stored result.
 /// </summary>
 void QueueExhaustionFinish(string result){
  if(battleFinishPending||Finished||!IsBattleActive)return;
  battleFinishPending=true;pendingBattleResult=result;battleFinishAt=Time.realtimeSinceStartupAsDouble+ExhaustedHangarPause;
  Debug.Log("Lanratix finish grace: live simulation for 8 seconds");
 }
 /// <summary>
 /// Clears any pending finish and restores the time scale that Finish saved, but only if Finish
 /// actually paused time.
 /// </summary>
 void ReleaseResultsPause(){battleFinishPending=false;pendingBattleResult=null;if(!resultsPaused)return;Time.timeScale=beforeResultsScale;resultsPaused=false;}
 /// <summary>
 /// Outside the QA company name, when a chat component exists, leaving the results screen goes back
 /// to the workshop. Otherwise it starts another battle with the last selected slot, which
 /// BeginHangarBattle ignores if that slot is no longer valid.
 /// </summary>
 public void ContinuePlaying(){
  if(!Finished)return;
  if(Application.companyName!="LanratixQA"&&GetComponent<HangarGeneralChat>()!=null){ReturnToWorkshop();return;}
  BeginHangarBattle(selectedSlot);
 }
 public PilotState Human{get;private set;}
 public TacticalNavigation Navigation{get;private set;}
 public int CaptureXPThisMatch{get;private set;}
 public int CaptureForgeThisMatch{get;private set;}
 public int CaptureGoldThisMatch{get;private set;}
 /// <summary>
 /// Runs for every beacon on every frame from Update. BattleRanking.RecordCapture returns false
 /// unless a capture is recorded, so rewards are granted, saved and announced only then. The totals
 /// feed the receipt in Finish.
 /// </summary>
 void RewardCapture(int previousOwner,Node node){
  if(!BattleRanking.RecordCapture(previousOwner,node.Rule,Pilots,node.position,ActiveCaptureRadius))return;
  var reward=ProgressRewards.AwardCapture(savedProfile);
  CaptureXPThisMatch+=reward.XP;CaptureForgeThisMatch+=reward.Forge;CaptureGoldThisMatch+=reward.Gold;
  SaveHangar();
  // The personal-points figure in the message is a fixed 5000, not taken from the reward.
  Announce(Human.Team,"Baliza "+node.name+" capturada · +"+reward.XP.ToString("N0")+" XP · +"+5000.ToString("N0")+" puntos personales");
 }
 public HangarProfile Hangar=>savedProfile;
 public bool EquipHangarSide(ArmoryEntry entry,int slot,int side,out string message){if(!savedProfile.EquipSide(slot,side,entry,out message))return false;SaveHangar();RefreshPortrait(slot);return true;}
 /// <summary>
 /// A non-empty requirement message means refusal. If the weapon is already equipped with these
 /// copies, it reports success without saving. Otherwise the weapon family chooses the setter:
 /// RocketLuncher goes to rockets, StarBreaker to storm, and any other family to the Gemini path
 /// with the entry's rank and maxed state.
 /// </summary>
 public bool EquipHangarWeapon(ArmoryEntry entry,int slot,int copies,out string message){
  message=ArmoryEquipmentAction.EquipRequirement(savedProfile,entry,slot,copies);
  if(message.Length>0)return false;
  if(ArmoryEquipmentAction.AlreadyEquipped(savedProfile,entry,slot,copies)){message=entry.Name+" ya está equipada en este mech.";return true;}
  bool equipped=entry.Family==ArmoryFamily.RocketLuncher?SetHangarRocket(slot,copies):entry.Family==ArmoryFamily.StarBreaker?SetHangarStorm(slot,entry.Energy,copies):SetHangarGemini(slot,entry.Energy,entry.Rank(savedProfile),entry.Maxed(savedProfile),copies);
  message=equipped?entry.Name+" equipada · "+copies+" arma"+(copies==1?"":"s")+" · cambio guardado.":"No se pudo equipar: revisa el mech seleccionado y su energía.";
  return equipped;
 }
 /// <summary>
 /// Returns null for out-of-range slots instead of throwing.
 /// </summary>
 public Texture2D HangarPortrait(int slot){if(slot<0||slot>=equippedPortraits.Length)return null;return equippedPortraits[slot];}
 /// <summary>
 /// Replaces one slot's portrait with a new render from the loadout. The old texture is destroyed
 /// unless its name starts with "Slot", which marks the textures loaded from Resources in Start.
 /// The slot must be between 0 and 12.
 /// </summary>
 void RefreshPortrait(int slot){
  if(Arena?.Loadout==null)return;
  var old=equippedPortraits[slot];
  equippedPortraits[slot]=Arena.Loadout.EquippedPortrait(slot);
  if(old!=null&&!old.name.StartsWith("Slot"))Destroy(old);
 }
 void RefreshAllPortraits(){for(int slot=0;slot<13;slot++)RefreshPortrait(slot);}
 public bool UnlockHangar(){if(!savedProfile.TryUnlock())return false;SaveHangar();return true;}
 public bool BuyHangarMech(int id){if(!savedProfile.BuyMech(id))return false;SaveHangar();RefreshPortrait(id);return true;}
 /// <summary>
 /// Works on a copy, so savedProfile is replaced only if the removal succeeds.
 /// </summary>
 public bool RemoveHangarMech(int place){var copy=savedProfile.Copy();if(!copy.RemoveMechAt(place))return false;savedProfile=copy;SaveHangar();return true;}
 /// <summary>
 /// WithMechAt and WithSelectedMech return a new profile, or null on failure, which leaves
 /// savedProfile untouched.
 /// </summary>
 public bool SetHangarMech(int place,int id){var changed=savedProfile.WithMechAt(place,id);if(changed==null)return false;savedProfile=changed;SaveHangar();RefreshPortrait(id);return true;}
 public bool EquipHangarMech(int slot,int replace=-1){var changed=savedProfile.WithSelectedMech(slot,replace);if(changed==null)return false;savedProfile=changed;SaveHangar();RefreshPortrait(slot);return true;}
 /// <summary>
 /// Side loadouts for slot 4 are stored under slot 1, so slot 4 clears slot 1's side entries. The
 /// portrait refreshed is 3 for slot 3 and 1 for any other slot.
 /// </summary>
 public bool SetHangarGemini(int slot,int energy,int stars,bool maxed=false,int copies=1){
  if(!savedProfile.SetGemelas(slot,energy,stars,maxed,copies))return false;
  savedProfile.SideLoadouts?.RemoveAll(v=>v.Slot==(slot==4?1:slot));
  SaveHangar();RefreshPortrait(slot==3?3:1);return true;
 }
 /// <summary>
 /// Upgrading slot 1 also refreshes portrait 4.
 /// </summary>
 public bool UpgradeHangarMech(int slot){if(!savedProfile.UpgradeMech(slot))return false;SaveHangar();RefreshPortrait(slot);if(slot==1)RefreshPortrait(4);return true;}
 /// <summary>
 /// Each Buy/Upgrade pair follows one rule: a failed profile call returns false and saves nothing.
 /// Upgrades refresh the portraits that show the item (all of them, or a fixed set), and purchases
 /// only save.
 /// </summary>
 public bool UpgradeHangarPrisma(int energy){if(!savedProfile.UpgradePrisma(energy))return false;SaveHangar();RefreshAllPortraits();return true;}
 public bool BuyHangarBastion(int energy){if(!savedProfile.BuyBastion(energy))return false;SaveHangar();return true;}
 public bool UpgradeHangarBastion(int energy){if(!savedProfile.UpgradeBastion(energy))return false;SaveHangar();RefreshAllPortraits();return true;}
 public bool UpgradeHangarArco(int energy){if(!savedProfile.UpgradeArco(energy))return false;SaveHangar();RefreshAllPortraits();return true;}
 public bool BuyHangarArco(int energy){if(!savedProfile.BuyArco(energy))return false;SaveHangar();return true;}
 public bool BuyHangarPrisma(int energy){if(!savedProfile.BuyPrisma(energy))return false;SaveHangar();return true;}
 public bool BuyHangarForja(int energy){if(!savedProfile.BuyForja(energy))return false;SaveHangar();return true;}
 public bool UpgradeHangarForja(int energy=6){if(!savedProfile.UpgradeForja(energy))return false;SaveHangar();RefreshAllPortraits();return true;}
 public bool UpgradeHangarAngel(){if(!savedProfile.UpgradeAngel())return false;SaveHangar();RefreshPortrait(0);return true;}
 public bool BuyHangarNemesis(int energy){if(!savedProfile.BuyNemesis(energy))return false;SaveHangar();return true;}
 public bool UpgradeHangarNemesis(int energy){if(!savedProfile.UpgradeNemesis(energy))return false;SaveHangar();RefreshAllPortraits();return true;}
 public bool BuyHangarLegion(int energy){if(!savedProfile.BuyLegion(energy))return false;SaveHangar();return true;}
 public bool UpgradeHangarLegion(int energy){if(!savedProfile.UpgradeLegion(energy))return false;SaveHangar();RefreshAllPortraits();return true;}
 public bool BuyHangarShotgun(int energy){if(!savedProfile.BuyShotgun(energy))return false;SaveHangar();return true;}
 public bool UpgradeHangarShotgun(int energy){if(!savedProfile.UpgradeShotgun(energy))return false;SaveHangar();RefreshAllPortraits();return true;}
 public bool BuyHangarRocket(int energy=6){if(!savedProfile.BuyRocket(energy))return false;SaveHangar();return true;}
 public bool UpgradeHangarRocket(int energy=6){if(!savedProfile.UpgradeRocket(energy))return false;SaveHangar();RefreshPortrait(0);RefreshPortrait(1);RefreshPortrait(3);return true;}
 /// <summary>
 /// Side entries are cleared as in SetHangarGemini; the portrait refreshed is slot 1 when slot is
 /// 4, otherwise the slot itself.
 /// </summary>
 public bool SetHangarRocket(int slot,int copies){
  if(!savedProfile.SetRocket(slot,copies))return false;
  savedProfile.SideLoadouts?.RemoveAll(v=>v.Slot==(slot==4?1:slot));
  SaveHangar();RefreshPortrait(slot==4?1:slot);return true;
 }
 public bool BuyHangarStorm(int energy){if(!savedProfile.BuyStorm(energy))return false;SaveHangar();return true;}
 public bool UpgradeHangarStorm(int energy){if(!savedProfile.UpgradeStorm(energy))return false;SaveHangar();RefreshPortrait(0);RefreshPortrait(1);RefreshPortrait(3);return true;}
 public bool SetHangarStorm(int slot,int energy,int copies){
  if(!savedProfile.SetStorm(slot,energy,copies))return false;
  savedProfile.SideLoadouts?.RemoveAll(v=>v.Slot==(slot==4?1:slot));
  SaveHangar();RefreshPortrait(slot);return true;
 }
 public bool BuyHangarGemini(int energy){if(!savedProfile.BuyGemini(energy))return false;SaveHangar();return true;}
 public bool UpgradeHangarGemini(int energy){if(!savedProfile.UpgradeGemini(energy))return false;SaveHangar();RefreshPortrait(0);RefreshPortrait(1);RefreshPortrait(3);return true;}
 /// <summary>
 /// Public entry to a battle from the hangar. Outside the QA company name, when a chat component
 /// exists, the battle is requested through chat and nothing starts here. Otherwise it clears
 /// dedicated and remote-party state, resets the chat's local battle and starts on the selected
 /// map.
 /// </summary>
 public void BeginHangarBattle(int slot){
  if(Application.companyName!="LanratixQA"&&GetComponent<HangarGeneralChat>() is {} chat){chat.RequestSoloBattle(slot,null);return;}
  DedicatedSimulation=false;ClearRemotePartyPilots();
  GetComponent<HangarGeneralChat>()?.ResetLocalBattle();
  BeginHangarBattle(slot,null);
 }
 /// <summary>
 /// Prepares a battle without starting it. It resets end screens, pause, projectiles, capture
 /// totals and selection state, creates a new reward match id and closes the workshop. Each mech is
 /// re-initialised with scoring off, the map is activated, names are set and the entry intro
 /// begins. The countdown and StartBattle come later. An invalid or unready slot makes the whole
 /// call a no-op.
 /// </summary>
 public void BeginHangarBattle(int slot,BattleMapId? groupMap){
  if(slot<0||slot>=savedProfile.Equipped.Length||!savedProfile.Equipped[slot]||!savedProfile.CombatReady(slot))return;
  BattleEndScreen.Reset();KillStreakAnnouncement.Reset();ReleaseResultsPause();ClearProjectiles();
  CaptureXPThisMatch=CaptureForgeThisMatch=CaptureGoldThisMatch=0;
  mekRewardMatchId=System.Guid.NewGuid().ToString("N");
  // selectedSlot is cleared here; the slot passed in only becomes the fallback used when the
  // countdown runs out.
  selectionFallback=slot;countedMechs.Clear();selectedSlot=-1;selectionMade=false;startClock=null;
  WorkshopOpen=false;Finished=false;IsBattleActive=false;showHangar=true;spokenCountdown=0;
  foreach(var pilot in Pilots){pilot.ScoringActive=false;pilot.Mech?.Initialize(pilot);}
  // Beacon nodes are rebuilt only when activating the map returns true.
  if(groupMap.HasValue?BattleMapRuntime.Current.Activate(groupMap.Value):BattleMapRuntime.Current.BeginSelected())RebuildMap();
  Arena.ShowDeploymentOverview();
  PrepareEntryNames();
  // The intro component is reused if present and added otherwise.
  entryIntro=GetComponent<BattleEntryIntro>(); if(entryIntro==null)entryIntro=gameObject.AddComponent<BattleEntryIntro>();
  entryIntro.Begin(this);
 }
 /// <summary>
 /// Accepts a choice only after the intro, before the battle, while the countdown is still running,
 /// and for an equipped, combat-ready slot.
 /// </summary>
 public bool ChooseInitialMech(int slot){
  if(IsEntryIntro||IsBattleActive||!showHangar||slot<0||slot>=savedProfile.Equipped.Length||!savedProfile.Equipped[slot]||!savedProfile.CombatReady(slot))return false;
  if(startClock==null||startClock.Expired(Time.realtimeSinceStartupAsDouble))return false;
  selectedSlot=slot;selectionMade=true;return true;
 }
 /// <summary>
 /// Resets every battle presentation layer, restores time and the cursor, and returns to the hangar
 /// state in which Update and OnGUI only run the workshop.
 /// </summary>
 public void ReturnToWorkshop(){
  GetComponent<HangarOrbitView>()?.ResetPresentation();
  GetComponent<HangarDisplayPortraits>()?.ResetHomeView();
  BattleEndScreen.Reset();entryIntro?.Cancel();KillStreakAnnouncement.Reset();
  ClearResultPortraits();ReleaseResultsPause();
  WorkshopOpen=true;showHangar=true;startClock=null;IsBattleActive=false;Finished=false;
  Cursor.lockState=CursorLockMode.None;Cursor.visible=true;
 }
 /// <summary>
 /// Starts the countdown once. A second call while a clock exists is ignored.
 /// </summary>
 public void BeginInitialSelection(){if(WorkshopOpen||IsBattleActive||!showHangar||startClock!=null)return;startClock=new BattleStartRule(Time.realtimeSinceStartupAsDouble);}
 /// <summary>
 /// HashSet.Add returns false for an identity already seen, so slots sharing one MechIdentity
 /// record match use only once per match.
 /// </summary>
 void RecordHumanMechUse(int slot){if(countedMechs.Add(HangarProfile.MechIdentity(slot))){savedProfile.RecordMatchUse(slot);SaveHangar();}}
 public bool IsCountingDown=>showHangar&&!WorkshopOpen&&!IsBattleActive&&startClock!=null;
 /// <summary>
 /// Shows 10 when no countdown clock exists yet.
 /// </summary>
 int Countdown=>startClock!=null?startClock.Remaining(Time.realtimeSinceStartupAsDouble):10;
 /// <summary>
 /// Loads the pilot name and hangar JSON from PlayerPrefs. Empty or unparsable JSON gives a fresh
 /// profile. A one-time release migration, flagged in PlayerPrefs, first stores the raw JSON as a
 /// backup. The profile is normalised again because the migration can return a different object,
 /// and it is saved before the workshop component is created.
 /// </summary>
 void Awake(){
  if(GetComponent<BattleExitMenu>()==null)gameObject.AddComponent<BattleExitMenu>();
  pilotName=PlayerPrefs.GetString("Lanratix.PilotName","");
  string json=PlayerPrefs.GetString("Lanratix.Hangar","");
  savedProfile=string.IsNullOrEmpty(json)?new HangarProfile():JsonUtility.FromJson<HangarProfile>(json);
  if(savedProfile==null)savedProfile=new HangarProfile();
  savedProfile.Normalize();
  if(PlayerPrefs.GetInt("Lanratix.Hangar.StarterReleaseV1",0)==0){
   PlayerPrefs.SetString("Lanratix.Hangar.BackupBeforeStarter",json);
   savedProfile=ReleaseProfileContinuity.FirstRelease(json,savedProfile);
   PlayerPrefs.SetInt("Lanratix.Hangar.StarterReleaseV1",1);
  }
  savedProfile.Normalize();
  ProgressRewards.MigrateDailyClock(savedProfile,System.DateTime.UtcNow);
  SaveHangar();
  workshop=gameObject.AddComponent<HangarWorkshop>();workshop.Mode=this;
  Director.Mode=this;
 }
 /// <summary>
 /// Registers a pilot with its own copy of the saved profile, so changes to a pilot's profile do
 /// not reach savedProfile. The human's name falls back to "Piloto" when blank, and the human pilot
 /// becomes Human.
 /// </summary>
 public PilotState AddPilot(PracticeTarget mech,int team,string name,bool human,Vector3 spawn){
  var pilot=new PilotState{Name=human?string.IsNullOrWhiteSpace(pilotName)?"Piloto":pilotName:name,Team=team,IsHuman=human,Spawn=spawn,Profile=savedProfile.Copy()};
  Pilots.Add(pilot);mech.Initialize(pilot);if(human)Human=pilot;return pilot;
 }
 /// <summary>
 /// Replaces every beacon with fresh ones from the current map. It throws if the map's positions
 /// and declared count disagree. Beacons are named A, B, C… in order. Each visual is built at
 /// CaptureRadius size and then scaled to the map radius.
 /// </summary>
 public void RebuildMap(){
  // SetActive(false) hides the old visual at once, because Destroy only takes effect at the end of
  // the frame.
  foreach(var node in Nodes)if(node.Visual!=null){node.Visual.gameObject.SetActive(false);Destroy(node.Visual.gameObject);}
  Nodes.Clear();
  var map=BattleMapRuntime.Current;
  var positions=map.BeaconPositions();
  if(positions.Length!=map.BeaconCount)throw new System.InvalidOperationException("Número de balizas incorrecto para "+map.MapName);
  for(int i=0;i<positions.Length;i++){
   var node=new Node{position=positions[i],name=((char)('A'+i)).ToString()};
   // Example: a map radius of 14.25 gives scale 14.25 / 9.5 = 1.5.
   float scale=map.Radius/CaptureRadius;
   node.Visual=BeaconVisuals.Create(node.position,node.name,CaptureRadius);
   node.Visual.transform.localScale=Vector3.one*scale;
   node.Visual.transform.SetParent(map.EnvironmentRoot,true);
   var ring=node.Visual.Boundary;
   node.lamp=node.Visual.CoreMaterial;
   // Each ring point is converted to world space by the scale, lifted to the ground height there
   // plus 0.16, and converted back to local units by dividing by the scale, so the boundary line
   // follows uneven terrain.
   for(int k=0;k<ring.positionCount;k++){var point=ring.GetPosition(k);point.y=(map.Ground(node.position.x+point.x*scale,node.position.z+point.z*scale)-node.position.y+.16f)/scale;ring.SetPosition(k,point);}
   node.Audio=ring.gameObject.AddComponent<BeaconCaptureAudio>();node.Audio.Configure(node.position);
   node.ring=ring;Nodes.Add(node);SetColor(node);
  }
  // Transforms are synced so the navigation build and the wall search see the beacons just placed.
  Physics.SyncTransforms();
  Navigation=new TacticalNavigation();Navigation.Build();
  // The box colliders found here are the walls that DrawDeploymentMap draws.
  mapWalls=FindObjectsByType<BoxCollider>();
 }
 /// <summary>
 /// Creates the chat component and the initial portraits: slots 0–3 are rendered from the loadout,
 /// the rest are loaded from Resources as "UI/Loadouts/Slot{n}". A missing texture falls back to a
 /// loadout render or, without a loadout, to a render of the human's mech.
 /// </summary>
 void Start(){
  gameObject.AddComponent<HangarGeneralChat>().Initialize(this);
  for(int slot=0;slot<equippedPortraits.Length;slot++){
   equippedPortraits[slot]=slot<=3?Arena.Loadout.EquippedPortrait(slot):Resources.Load<Texture2D>("UI/Loadouts/Slot"+slot);
   if(equippedPortraits[slot]==null)equippedPortraits[slot]=Arena.Loadout!=null?Arena.Loadout.EquippedPortrait(slot):MechPortrait.Render(Human.Mech.transform);
  }
  RebuildMap();startClock=null;
 }
 /// <summary>
 /// Saves on quit, on pause and on focus loss, so progress is written without an explicit exit.
 /// </summary>
 void OnApplicationQuit(){if(savedProfile!=null)SaveHangar();}
 void OnApplicationPause(bool paused){if(paused&&savedProfile!=null)SaveHangar();}
 void OnApplicationFocus(bool focused){if(!focused&&savedProfile!=null)SaveHangar();}
 /// <summary>
 /// Allowed only in the workshop. LocalPilotNames decides the final reserved name. Clearing
 /// participantNamesReady makes the next battle redo bot names around it.
 /// </summary>
 public bool TrySetPilotName(string requested,out string error){
  if(!WorkshopOpen){error="Cambia tu nombre desde el hangar.";return false;}
  if(!LocalPilotNames.TryReserve(requested,out var reserved,out error))return false;
  pilotName=reserved;if(Human!=null)Human.Name=reserved;
  participantNamesReady=false;
  GoogleAccountMenu.Instance?.SyncPublicPilotName(reserved);
  return true;
 }
 /// <summary>
 /// Takes effect only with the QA company name. Saving is disabled by a do-nothing ProfileWriter.
 /// An optional -lanratix-qa-slot argument (0–12, available mech) makes that the only equipped
 /// mech, with a rocket in side 0. A weapon name that parses as ArmoryFamily is then granted and
 /// previewed on the most-used mech, at -lanratix-qa-energy or 6. Unknown content throws.
 /// </summary>
 internal void ConfigureSharedBattleTestPilot(string name,string weapon){
  if(Application.companyName!="LanratixQA")return;
  ProfileWriter=_=>{};
  pilotName=name;if(Human!=null)Human.Name=name;
  string[] args=System.Environment.GetCommandLineArgs();
  int slotArg=System.Array.IndexOf(args,"-lanratix-qa-slot");
  if(slotArg>=0&&slotArg+1<args.Length&&int.TryParse(args[slotArg+1],out int slot)&&slot>=0&&slot<13&&MechRoster.Available(slot)){
   // Every slot is unequipped before the chosen one is enabled, so the test pilot has exactly one
   // mech.
   System.Array.Clear(savedProfile.Equipped,0,savedProfile.Equipped.Length);
   savedProfile.OwnedMechs[HangarProfile.MechIdentity(slot)]=true;
   savedProfile.Equipped[slot]=true;
   savedProfile.HangarPlaces=new[]{slot,-1,-1,-1,-1};
   if(!savedProfile.RocketCollection.Exists(item=>item.Energy==6))savedProfile.RocketCollection.Add(new OwnedGemini{Energy=6,Stars=1});
   savedProfile.PreviewSide(slot,0,new ArmoryEntry{Family=ArmoryFamily.RocketLuncher,Energy=6});
   savedProfile.PreviewSide(slot,1,null);
   savedProfile.Normalize();
   if(Human!=null)Human.Profile=savedProfile.Copy();
  }
  if(System.Enum.TryParse(weapon,out ArmoryFamily family)){
   int mech=savedProfile.MostUsedAvailable(-1);
   if(mech>=0){
    int energy=6;int energyArg=System.Array.IndexOf(args,"-lanratix-qa-energy");
    if(energyArg>=0&&energyArg+1<args.Length&&int.TryParse(args[energyArg+1],out int parsed))energy=parsed;
    var entry=new ArmoryEntry{Family=family,Energy=energy};
    if(!CurrentContent.Weapon(entry))throw new System.InvalidOperationException("Arma QA no disponible");
    if(energy>=16&&mech==2)savedProfile.OctopusStars=6;
    BotArmory.Grant(savedProfile,entry,1,false);
    savedProfile.PreviewSide(mech,0,entry);savedProfile.PreviewSide(mech,1,null);
    if(Human!=null)Human.Profile=savedProfile.Copy();
   }
  }
  participantNamesReady=false;
 }
 public bool SetPilotAvatar(string id){if(PilotAvatarCatalog.Find(id)==null)return false;savedProfile.PilotAvatarId=id;SaveHangar();return true;}
 /// <summary>
 /// The skin is rejected unless the mech is owned. Every slot sharing the same mech identity gets a
 /// new portrait, and the current loadout selection is re-applied so the new skin shows.
 /// </summary>
 public bool SetMechSkin(int slot,MechSkin skin){
  if(!savedProfile.OwnsMech(slot)||!savedProfile.SetSkin(slot,skin))return false;
  SaveHangar();
  for(int i=0;i<13;i++)if(HangarProfile.MechIdentity(i)==HangarProfile.MechIdentity(slot))RefreshPortrait(i);
  if(Arena?.Loadout!=null)Arena.Loadout.Select(Arena.Loadout.SelectedSlot);
  return true;
 }
 /// <summary>
 /// An empty message from ClaimDaily means nothing was claimed, so nothing is saved.
 /// </summary>
 public bool ClaimHangarDaily(){DailyRewardMessage=ProgressRewards.ClaimDaily(savedProfile,System.DateTime.UtcNow);if(DailyRewardMessage.Length==0)return false;SaveHangar();return true;}
 public void ExitGame(){SaveHangar();Application.Quit();}
 /// <summary>
 /// Accepted only in the workshop, with a profile string of at most 1,048,576 characters and the
 /// pilot name "Boss". The pre-recovery backup is written only if none exists, so later restores
 /// keep the first backup.
 /// </summary>
 public bool RestoreAccountHangar(string profileJson,string restoredPilot){
  if(!WorkshopOpen||IsBattleActive||string.IsNullOrEmpty(profileJson)||profileJson.Length>1048576||restoredPilot!="Boss")return false;
  var restored=JsonUtility.FromJson<HangarProfile>(profileJson);
  if(restored==null)return false;
  restored.Normalize();
  if(!PlayerPrefs.HasKey("Lanratix.Hangar.BeforeAccountRecovery"))PlayerPrefs.SetString("Lanratix.Hangar.BeforeAccountRecovery",JsonUtility.ToJson(savedProfile));
  savedProfile=restored;pilotName=restoredPilot;
  PlayerPrefs.SetString("Lanratix.PilotName",pilotName);
  if(Human!=null)Human.Name=pilotName;
  participantNamesReady=false;SaveHangar();return true;
 }
 /// <summary>
 /// Human's live profile is refreshed from the saved one first. A ProfileWriter, when set, receives
 /// the profile instead of PlayerPrefs.
 /// </summary>
 void SaveHangar(){
  if(Human!=null)Human.Profile=savedProfile.Copy();
  if(ProfileWriter!=null){ProfileWriter(savedProfile);return;}
  PlayerPrefs.SetString("Lanratix.Hangar",JsonUtility.ToJson(savedProfile));PlayerPrefs.Save();
 }
 public void Begin(){ChooseInitialMech(selectedSlot);}
 /// <summary>
 /// Starts the match with the chosen slot. It persists the name and profile, builds a battle
 /// profile for every pilot (remote copy, novice balance or copy of the source), resets stats,
 /// equips bots and deploys local pilots. It then resets beacons, score and clock and sets
 /// IsBattleActive.
 /// </summary>
 void StartBattle(){
  if(IsBattleActive||!selectionMade||selectedSlot<0||!savedProfile.Equipped[selectedSlot]||!savedProfile.CombatReady(selectedSlot))return;
  ConfirmedInitialSlot=selectedSlot;
  ReleaseResultsPause();ClearProjectiles();ClearResultPortraits();
  BattleResults.Clear();BattleReceipt=null;HumanPlacement=0;reserveSlot=-1;
  var settings=FindAnyObjectByType<AudioSettingsMenu>();if(settings!=null)settings.CloseForBattle();
  pilotName=pilotName.Trim();if(pilotName.Length<2)pilotName="Piloto";
  // Writes PlayerPrefs directly, not through SaveHangar, so Human.Profile is not replaced before
  // the per-pilot loop below.
  if(ProfileWriter==null){PlayerPrefs.SetString("Lanratix.PilotName",pilotName);PlayerPrefs.SetString("Lanratix.Hangar",JsonUtility.ToJson(savedProfile));PlayerPrefs.Save();}
  Human.Name=pilotName;
  if(!participantNamesReady)PrepareEntryNames();
  // In a dedicated simulation, bot strength follows the first remote party member's profile, or
  // savedProfile if none exists; otherwise it follows the player's own profile.
  HangarProfile source=DedicatedSimulation?Pilots.Find(p=>p.IsRemotePartyMember)?.Profile??savedProfile:savedProfile;
  // Seeded from a new GUID hash, so each battle gets different bot equipment.
  var random=new System.Random(System.Guid.NewGuid().GetHashCode());
  var rocketCarriers=BotArmory.RocketCarriers(Pilots,Human,source,!DedicatedSimulation,random);
  var novice=NoviceHangarBalance.Create(Pilots,Human,source,random,rocketCarriers);
  int stars=BotArmory.Stars(source);
  BattleMapRuntime.Current?.ResetDeployments();
  bool remoteDeployments=!DedicatedSimulation&&GetComponent<HangarGeneralChat>()?.HasDedicatedMatch==true;
  foreach(var pilot in Pilots){
   // The avatar is read before the profile is replaced so bots keep the avatar PrepareEntryNames
   // gave them.
   string avatar=pilot.Profile.PilotAvatarId;
   // Local bots are marked novice-balanced when the source profile's combat level is 2 or less.
   pilot.NoviceBalanced=!pilot.IsHuman&&!pilot.IsRemotePartyMember&&source.CombatLevel<=2;
   pilot.Profile=pilot.IsRemotePartyMember?pilot.Profile.Copy():!pilot.IsHuman&&novice.ContainsKey(pilot)?novice[pilot]:source.Copy();
   // Slots that are not combat ready are unequipped, so no pilot can deploy them in this match.
   for(int slot=0;slot<13;slot++)if(!pilot.Profile.CombatReady(slot))pilot.Profile.Equipped[slot]=false;
   pilot.Profile.Normalize();
   if(!pilot.IsHuman)pilot.Profile.PilotAvatarId=avatar;
   // Destroyed has one entry per slot, and CurrentSlot -1 means no mech is deployed yet.
   pilot.Destroyed=new bool[13];pilot.CurrentSlot=-1;pilot.Kills=0;pilot.Deaths=0;pilot.Captures=0;pilot.DamageDealt=0;pilot.ScoringActive=true;
   pilot.ResetBattleRuns();
   // Only local bots outside the novice table are equipped by BotArmory, up to the source's
   // maximum energy and stars.
   if(!pilot.IsHuman&&!pilot.IsRemotePartyMember&&!novice.ContainsKey(pilot))BotArmory.Equip(pilot.Profile,BotArmory.MaximumEnergy(source),stars,rocketCarriers.Contains(pilot),random);
   pilot.Mech.Initialize(pilot);
   if(remoteDeployments)pilot.Mech.ResetRemoteDeploymentCounter();
   // In a dedicated simulation the local human has every slot unequipped, so no mech is deployed
   // for it.
   if(pilot.IsHuman&&DedicatedSimulation)System.Array.Clear(pilot.Profile.Equipped,0,pilot.Profile.Equipped.Length);
   else if(!(pilot.IsHuman&&remoteDeployments)){
    // A bot whose mech is named "Piloto IA dedicado" is unequipped and skipped unless a dedicated
    // match is in play.
    if(!pilot.IsHuman&&pilot.Mech.name=="Piloto IA dedicado"&&!DedicatedSimulation&&GetComponent<HangarGeneralChat>()?.HasDedicatedMatch!=true){System.Array.Clear(pilot.Profile.Equipped,0,pilot.Profile.Equipped.Length);continue;}
    // Remote party members are not deployed here; they deploy later through
    // TryDeployRemotePartyPilot. Only a successful human deployment is recorded as mech use.
    if(!pilot.IsRemotePartyMember){bool deployed=pilot.Mech.Deploy(pilot.IsHuman?selectedSlot:pilot.NextAvailable(),null);if(pilot.IsHuman&&deployed)RecordHumanMechUse(selectedSlot);}
   }
  }
  BeginFerronesBattle();
  // A new CaptureRule per beacon clears ownership and capture progress, because Node.owner is read
  // from Rule.
  foreach(var node in Nodes){node.Rule=new CaptureRule();SetColor(node);}
  Director.Clear();messages.Clear();
  BlueScore=RedScore=0;Finished=false;Result="";twoMinuteWarning=false;
  start=Time.time;tick=Time.time+1;IsBattleActive=true;
  GetComponent<CoopTeamPlanner>()?.BeginBattle();
  showHangar=false;
  if(!remoteDeployments)Arena.ResetPlayerDeployment();
  // The GO banner uses unscaled time and shows for 1.4 s.
  goUntil=Time.unscaledTime+1.4f;
  CombatAudio.StartSignal();
  Announce(0,"Equipo: capturen las balizas. Permanezcan dentro del círculo; varios aliados capturan más rápido.");
 }
 /// <summary>
 /// Looks for a free spot on rings of radius 3, 5, 7 and 9 around the destination, at 12 angles 30°
 /// apart (48 candidates). A candidate is blocked by any overlapping collider except a barrier
 /// shield of the human's team. If all are blocked, it returns the destination with false.
 /// </summary>
 public bool SpawnPoint(Vector3 destination,out Vector3 result){
  for(int radius=3;radius<=9;radius+=2)for(int step=0;step<12;step++){
   float angle=step*Mathf.PI/6;
   var candidate=destination+new Vector3(Mathf.Cos(angle)*radius,0,Mathf.Sin(angle)*radius);
   bool blocked=false;
   // The capsule runs from 1 to 2.8 units above the candidate with radius 0.9; triggers are
   // ignored.
   foreach(var hit in Physics.OverlapCapsule(candidate+Vector3.up,candidate+Vector3.up*2.8f,.9f,1793,QueryTriggerInteraction.Ignore)){var shield=hit.GetComponent<BarrierShield>();if(shield==null||shield.Team!=Human.Team){blocked=true;break;}}
   if(!blocked){result=candidate;return true;}
  }
  result=destination;return false;
 }
 /// <summary>
 /// With no beacon owned by the human's team, the only place to deploy is the base.
 /// </summary>
 public bool DeploySelectionAtBase=>Human!=null&&!Nodes.Exists(n=>n.owner==Human.Team);
 /// <summary>
 /// The slot is deployed at once when only the base is possible; otherwise it waits for a beacon
 /// click in DrawDeploymentMap.
 /// </summary>
 public void SelectHumanReserve(int slot){reserveSlot=slot;if(DeploySelectionAtBase)DeployHuman(slot,null);}
 /// <summary>
 /// True only while the human's mech is dead in an active battle, the redeploy cooldown has passed
 /// and the slot is equipped, not destroyed and combat ready. In a dedicated match the chat also
 /// needs a local authoritative state.
 /// </summary>
 public bool CanDeployHuman(int slot,Node beacon=null){
  if(!IsBattleActive||Finished||Human==null||Human.Mech==null||Human.Mech.IsAlive)return false;
  var chat=GetComponent<HangarGeneralChat>();
  if(chat is {HasDedicatedMatch:true}&&chat.LocalAuthoritativeState==null)return false;
  if(Time.time<Human.NextDeployAt||slot<0||slot>=Human.Profile.Equipped.Length||!Human.Profile.Equipped[slot]||Human.Destroyed[slot]||!Human.Profile.CombatReady(slot))return false;
  // Because && binds before ||, a null beacon (base) passes, and any other beacon must be one of
  // Nodes and owned by the human's team.
  return beacon==null||Nodes.Contains(beacon)&&beacon.owner==Human.Team;
 }
 public void ConfirmDedicatedPlayerDeployment(int slot,Quaternion facing){reserveSlot=-1;RecordHumanMechUse(slot);Arena.AlignConfirmedDeployment(facing);}
 /// <summary>
 /// Guests send the request to the host with the beacon index (-1 for base). With a map runtime,
 /// the mech deploys at the beacon position or at base, and a failure is announced as no free
 /// space. Without one, a spawn point is searched near the beacon or the home spawn.
 /// </summary>
 public void DeployHuman(int slot,Node beacon=null){
  if(!CanDeployHuman(slot,beacon))return;
  if(GetComponent<HangarGeneralChat>() is {IsGuestBattle:true} chat){chat.RequestGuestDeployment(slot,beacon==null?-1:Nodes.IndexOf(beacon));return;}
  if(BattleMapRuntime.Current!=null){
   if(Human.Mech.Deploy(slot,beacon?.position)){RecordHumanMechUse(slot);reserveSlot=-1;Arena.ResetPlayerDeployment();Announce(Human.Team,Human.Name+": desplegando en "+(beacon==null?"la base del equipo":"baliza "+beacon.name));return;}
   Announce(Human.Team,"No hay espacio libre cerca de esa zona. Elige otra baliza o la base.");return;
  }
  if(beacon!=null&&beacon.owner!=Human.Team){Announce(0,"Esa baliza ya no pertenece a tu equipo.");return;}
  var home=Human.Spawn;
  if(!SpawnPoint(beacon==null?home:beacon.position,out var spawn)){Announce(0,"Zona de despliegue bloqueada. Elige otra baliza o la base.");return;}
  // Spawn is swapped to the found point only for this Deploy call and then restored, so later base
  // deployments still start from home.
  Human.Spawn=spawn;
  bool deployed=Human.Mech.Deploy(slot,null);
  Human.Spawn=home;
  if(deployed){RecordHumanMechUse(slot);reserveSlot=-1;Arena.ResetPlayerDeployment();Announce(0,Human.Name+": desplegando mech "+(slot+1)+" en "+(beacon==null?"BASE":beacon.name));}
 }
 /// <summary>
 /// Stops weapon coroutines and removes every live projectile of the listed kinds, so none carry
 /// over between matches.
 /// </summary>
 void ClearProjectiles(){
  foreach(var weapon in FindObjectsByType<NemesisWeapon>())weapon.StopAllCoroutines();
  foreach(var rocket in FindObjectsByType<RocketLuncherProjectile>()){rocket.gameObject.SetActive(false);Destroy(rocket.gameObject);}
  foreach(var missile in FindObjectsByType<StormMissile>()){missile.gameObject.SetActive(false);Destroy(missile.gameObject);}
  foreach(var twin in FindObjectsByType<GemelasProjectile>()){twin.gameObject.SetActive(false);Destroy(twin.gameObject);}
  foreach(var round in FindObjectsByType<DisruptorRound>()){round.gameObject.SetActive(false);Destroy(round.gameObject);}
 }
 /// <summary>
 /// Ends the match once. Ferrones stats are collected while IsBattleActive is still true, then
 /// results are ranked. A dedicated simulation stops before portraits and rewards. Otherwise podium
 /// portraits are made, the win or loss is counted, match rewards are granted and saved, and time
 /// is paused for the end screen.
 /// </summary>
 void Finish(string result){
  if(Finished||!IsBattleActive)return;
  var ferrones=FinishFerronesStats();
  battleFinishPending=false;pendingBattleResult=null;
  IsBattleActive=false;Finished=true;Result=result;
  FindAnyObjectByType<AudioSettingsMenu>()?.CloseForBattle();
  showHangar=false;startClock=null;
  BattleResults=BattleRanking.Snapshot(remoteResultPilots??Pilots);
  // FindIndex returns -1 when no human row exists, so HumanPlacement becomes 0, which counts as
  // off the podium.
  HumanPlacement=BattleResults.FindIndex(p=>p.Human)+1;
  foreach(var pilot in Pilots)pilot.ScoringActive=false;
  ClearProjectiles();
  if(DedicatedSimulation)return;
  for(int i=0;i<Mathf.Min(3,BattleResults.Count);i++){
   var podium=BattleResults[i];
   if(podium.BestMech==null)continue;
   // A portrait failure for one podium entry is logged and the others are still tried.
   try{podium.Portrait=Arena.Loadout.PodiumPortrait(podium.BestMech);podium.PortraitUV=MatchResultsView.FramePortrait(podium.Portrait);}
   catch(System.Exception error){Debug.LogWarning("No se pudo crear el retrato del podio: "+error.Message);}
  }
  foreach(var node in Nodes)node.Audio.Progress(0,false,false,false);
  // The win check uses the result prefix for the human's team, so "VICTORIA AZUL POR BALIZAS" is a
  // win for team 0. A result starting with "EMPATE" is a draw and changes neither counter.
  bool draw=result.StartsWith("EMPATE"),win=!draw&&result.StartsWith(Human.Team==0?"VICTORIA AZUL":"VICTORIA ROJA");
  if(win)savedProfile.SocialWins++;else if(!draw)savedProfile.SocialLosses++;
  BattleReceipt=ProgressRewards.AwardMatch(savedProfile,win,draw,HumanPlacement>0&&HumanPlacement<=3,mekRewardMatchId,null,ferrones);
  BattleReceipt.CaptureGold=CaptureGoldThisMatch;BattleReceipt.CaptureXP=CaptureXPThisMatch;BattleReceipt.CaptureForge=CaptureForgeThisMatch;
  matchRewardMessage=BattleReceipt.Summary;
  SaveHangar();
  // The current time scale is stored so ReleaseResultsPause can restore it.
  beforeResultsScale=Time.timeScale;resultsPaused=true;Time.timeScale=0;
  BattleEndScreen.Show(result,Human.Team);
  Cursor.lockState=CursorLockMode.None;Cursor.visible=true;
 }
 /// <summary>
 /// Outside battle it only runs the countdown. At expiry, BattleStartRule picks a slot and the
 /// battle starts, or the game returns to the workshop if no slot is usable. In battle, Update
 /// tracks Ferrones, handles a pending finish, respawns bots, steps beacons, adds score and checks
 /// the end conditions. Guest battles skip all local simulation.
 /// </summary>
 void Update(){
  if(Finished||WorkshopOpen)return;
  if(IsBattleActive&&GetComponent<HangarGeneralChat>() is {IsGuestBattle:true})return;
  if(!IsBattleActive){
   if(showHangar&&!WorkshopOpen&&!IsEntryIntro&&startClock!=null){
    int count=Countdown;
    // Numbers 5 down to 1 are each voiced once, because spokenCountdown remembers the last one
    // played.
    if(count>=1&&count<=5&&count!=spokenCountdown){spokenCountdown=count;CombatAudio.CountdownNumber(count);}
    if(startClock.Expired(Time.realtimeSinceStartupAsDouble)){
     selectedSlot=BattleStartRule.Choose(savedProfile,selectionMade?selectedSlot:selectionFallback,selectionMade,0);
     selectionMade=selectedSlot>=0;
     if(selectionMade){StartBattle();return;}
     ReturnToWorkshop();
    }
   }
   return;
  }
  UpdateFerrones();
  // While a finish is pending, UpdateFerrones still runs, but beacon capture, bot respawn and
  // scoring in this method stop until Finish.
  if(battleFinishPending){if(Time.realtimeSinceStartupAsDouble>=battleFinishAt)Finish(pendingBattleResult);return;}
  float remaining=SecondsRemaining;
  // The two-minute warning plays once per match.
  if(!twoMinuteWarning&&remaining<=120&&remaining>0){twoMinuteWarning=true;CombatAudio.TwoMinutesRemaining();}
  // Local bots redeploy automatically when dead, with reserves left and the cooldown passed.
  foreach(var pilot in Pilots)if(!pilot.IsHuman&&!pilot.IsRemotePartyMember&&!pilot.Mech.IsAlive&&pilot.Remaining>0&&Time.time>=pilot.NextDeployAt)pilot.Mech.Deploy(pilot.NextAvailable(),null);
  // For each beacon it counts pilots inside the radius by team (team 0 is blue, any other team is
  // red). It keeps the pilot named by the rule as the current capturer, and chooses as capturer
  // the first non-owner inside, replaced by the rule's named capturer when present, so an ongoing
  // capture keeps its pilot.
  foreach(var node in Nodes){
   bool blue=false,red=false;int blueCount=0,redCount=0;PilotState capturer=null,current=null;
   foreach(var pilot in Pilots){
    if(!pilot.Mech.IsTargetable||Vector3.Distance(pilot.Mech.transform.position,node.position)>ActiveCaptureRadius)continue;
    if(pilot.Team==0){blue=true;blueCount++;}else{red=true;redCount++;}
    if(pilot.Name==node.Rule.CapturingPilot)current=pilot;
    if(pilot.Team!=node.owner&&(capturer==null||pilot.Name==node.Rule.CapturingPilot))capturer=pilot;
   }
   int previous=node.owner;
   // The count passed is the capturer's team count: blueCount for team 0, otherwise redCount (also
   // when there is no capturer).
   node.Rule.Step(Time.deltaTime,blue,red,capturer?.Name,capturer!=null?capturer.Team:-1,current!=null,capturer!=null&&capturer.Team==0?blueCount:redCount);
   SetColor(node);
   // Audio is told whether ownership changed this frame and whether the human's team is involved
   // as capturer, previous owner or new owner.
   node.Audio.Progress(node.Rule.Seconds,node.Rule.Contested,previous!=node.owner,node.Rule.CapturingTeam==Human.Team||previous==Human.Team||node.owner==Human.Team);
   RewardCapture(previous,node);
  }
  Director.Update();
  // Once per second each team gains one point per beacon it owns. For example, blue holding 2 of 3
  // beacons gains 2.
  if(Time.time>=tick){tick=Time.time+1;foreach(var node in Nodes){if(node.owner==0)BlueScore++;else if(node.owner==1)RedScore++;}}
  int blueLeft=TeamRemaining(0),redLeft=TeamRemaining(1);
  // A team with no reserves ends the match after the grace period; both out at once is a draw.
  if(blueLeft==0||redLeft==0){QueueExhaustionFinish(blueLeft==0&&redLeft==0?"EMPATE":blueLeft==0?"VICTORIA ROJA - hangar azul agotado":"VICTORIA AZUL - hangar rojo agotado");return;}
  // On an elimination map at time-out, the team with more remaining mechs wins; equal counts are
  // decided by total damage, and equal damage is a draw.
  if(SecondsRemaining<=0&&Elimination){
   long blueDamage=0,redDamage=0;
   foreach(var pilot in Pilots){if(pilot.Team==0)blueDamage+=pilot.DamageDealt;else redDamage+=pilot.DamageDealt;}
   Finish(blueLeft!=redLeft?blueLeft>redLeft?"VICTORIA AZUL POR MECHS":"VICTORIA ROJA POR MECHS":blueDamage==redDamage?"EMPATE":blueDamage>redDamage?"VICTORIA AZUL POR DAÑO":"VICTORIA ROJA POR DAÑO");
   return;
  }
  // On a normal map, time-out compares beacon points.
  if(SecondsRemaining<=0)Finish(BlueScore==RedScore?"EMPATE":BlueScore>RedScore?"VICTORIA AZUL POR BALIZAS":"VICTORIA ROJA POR BALIZAS");
 }
 public int TeamRemaining(int team){int total=0;foreach(var pilot in Pilots)if(pilot.Team==team)total+=pilot.Remaining;return total;}
 void SetColor(Node n){n.Visual.SetState(n.owner,n.Rule.CapturingTeam,n.Rule.Seconds,n.Rule.Contested);}
 /// <summary>
 /// Applies beacon state from the host in Nodes order. Arrays of another length are ignored and
 /// null entries keep the local rule. The ownership-change sound plays only when the new owner is a
 /// team (0 or higher) different from before.
 /// </summary>
 public void ApplyRemoteObjectives(CaptureRule[] state){
  if(state==null||state.Length!=Nodes.Count)return;
  for(int i=0;i<state.Length;i++){
   if(state[i]==null)continue;
   var node=Nodes[i];int previous=node.owner;
   node.Rule=state[i];SetColor(node);
   node.Audio?.Progress(node.Rule.Seconds,node.Rule.Contested,node.owner>=0&&node.owner!=previous,node.Rule.CapturingTeam==Human.Team||previous==Human.Team||node.owner==Human.Team);
  }
 }
 /// <summary>
 /// remoteResultPilots is set only for the Finish call, and finally clears it even if Finish
 /// throws.
 /// </summary>
 public void ApplyRemoteResult(string result,BattlePilotStatistics[] scores=null,string ownCode=null){
  if(Finished||!IsBattleActive)return;
  remoteResultPilots=BattleStatisticsSync.Apply(Pilots,scores,ownCode);
  try{Finish(result);}finally{remoteResultPilots=null;}
 }
 /// <summary>
 /// Same checks as CanDeployHuman, for a remote party pilot. beacon -1 means base, and any other
 /// index must be a beacon owned by the pilot's team.
 /// </summary>
 public bool TryDeployRemotePartyPilot(PilotState pilot,int slot,int beacon=-1){
  if(!IsBattleActive||Finished||pilot==null||!pilot.IsRemotePartyMember||pilot.Mech==null||pilot.Mech.IsAlive||Time.time<pilot.NextDeployAt||slot<0||slot>=pilot.Destroyed.Length||pilot.Destroyed[slot]||!pilot.Profile.Equipped[slot]||!pilot.Profile.CombatReady(slot))return false;
  if(beacon>=0&&(beacon>=Nodes.Count||Nodes[beacon].owner!=pilot.Team))return false;
  return pilot.Mech.Deploy(slot,beacon>=0?Nodes[beacon].position:(Vector3?)null);
 }
 /// <summary>
 /// Messages last 8 seconds. Adding a ninth drops the oldest.
 /// </summary>
 public void Announce(int team,string content,int command=0){
  messages.Add(new Message{Content=content,Team=team,Command=command,Until=Time.time+8});
  if(messages.Count>8)messages.RemoveAt(0);
 }
 /// <summary>
 /// Codes 1–6 map to orders[code-1]. A recipient must be a different, targetable teammate. Code 5
 /// needs a markable enemy and code 6 a recipient; otherwise a hint is announced instead. With
 /// execute, the Director acts on the order.
 /// </summary>
 public void QuickMessage(PilotState p,int code,PracticeTarget marked=null,PilotState recipient=null,bool execute=true){
  string[] orders={"Buen trabajo","Cuidado","Ayúdame","Cubre mi trasero","Atacar objetivo","Recupera balizas"};
  if(!IsBattleActive||p==null||code<1||code>6)return;
  if(recipient!=null&&(recipient==p||recipient.Team!=p.Team||recipient.Mech==null||!recipient.Mech.IsTargetable))return;
  if(code==5&&!CombatAim.CanMark(marked,p.Team)){Announce(p.Team,"Apunta a un enemigo vivo y pulsa 5 para ordenar el ataque.");return;}
  if(code==6&&recipient==null){Announce(p.Team,"Apunta a un aliado vivo y pulsa 6 para pedir que recupere balizas.",6);return;}
  string sender=recipient!=null?p.Name+" → "+recipient.Name:p.Name;
  Announce(p.Team,sender+": "+(code==5?"Atacar a "+marked.Pilot.Name:orders[code-1]),code);
  if(execute)Director.Request(p,code,marked,recipient);
  if(Human!=null)CombatAudio.TeamOrder(p,code,Human.Team);
 }
 /// <summary>
 /// Built once, inside OnGUI, because GUI.skin is only available during GUI calls.
 /// </summary>
 void Styles(){
  if(text!=null)return;
  text=new GUIStyle(GUI.skin.label){fontSize=18,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};text.normal.textColor=Color.white;
  label=new GUIStyle(GUI.skin.label){fontSize=14};label.normal.textColor=Color.white;
 }
 void Panel(Rect r){MechMenuStyle.Panel(r,"");}
 /// <summary>
 /// Draws one screen per phase in this order: end screen or results, workshop, nothing while the
 /// exit menu blocks input, countdown selection, then the battle HUD. Layout uses a virtual
 /// 1100×650 canvas scaled to fit. For example, 1920×1080 gives scale min(1.745, 1.662) = 1.662 and
 /// a virtual width of about 1155.
 /// </summary>
 void OnGUI(){
  if(Human==null||Human.Mech==null)return;
  if(Finished){if(BattleEndScreen.Active){BattleEndScreen.Draw();return;}MatchResultsView.Draw(this);return;}
  if(WorkshopOpen){workshop.Draw();return;}
  if(BattleExitMenu.BlocksInput)return;
  Styles();
  float scale=Mathf.Min(Screen.width/1100f,Screen.height/650f);
  GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,Vector3.one*scale);
  float width=Screen.width/scale,height=Screen.height/scale;
  if(showHangar){
   if(IsEntryIntro){entryIntro.Draw(width,height);GUI.matrix=Matrix4x4.identity;return;}
   int count=savedProfile.EquippedCount;
   // Cards are at most 160 wide and shrink to fit with 16 px gaps. Example: width 1100 with 4
   // mechs gives min(160, 1000/4 - 16 = 234) = 160 and a row of 4·160 + 3·16 = 688.
   float card=Mathf.Min(160,(width-100)/Mathf.Max(1,count)-16),row=count*card+Mathf.Max(0,count-1)*16;
   bool wide=savedProfile.UnlockedSlots>=5;
   var panel=new Rect(width/2-row/2-20,height-320,row+40,230);
   var chat=new GUIStyle(label){fontSize=13,alignment=TextAnchor.MiddleLeft};
   string[] orders={"COMUNICACIÓN DE EQUIPO","1   Buen trabajo","2   Cuidado","3   Ayúdame","4   Cubre mi trasero","5   Ataca al oponente","6   Recupera balizas"};
   for(int i=0;i<orders.Length;i++)FloatingText(new Rect(24,height*.19f+i*24,270,24),orders[i],chat,new Color(.55f,.88f,1f));
   GUI.matrix*=HangarSelectorLayout.Anchor(width,height,HangarSelectorLayout.BottomLocal(panel,wide));
   DeploymentSelectorStyle.Panel(panel);
   ApprovedPopupStyle.Text(new Rect(width/2-230,panel.y-78,460,68),"ELIGE TU MECH · "+Countdown,30,Color.white);
   int shown=0;
   for(int slot=0;slot<savedProfile.Equipped.Length;slot++){
    if(!savedProfile.Equipped[slot])continue;
    var rect=new Rect(width/2-row/2+shown++*(card+16),panel.y+16,card,198);
    // A ready slot gets no label. An unready slot shows used energy against capacity when its
    // loadout does not fit, and "NO LISTO" otherwise.
    string unavailable=savedProfile.CombatReady(slot)?null:!savedProfile.LoadoutFits(slot)?string.Format("ENERGÍA {0}/{1}",savedProfile.SideEnergy(slot),EquipmentEconomy.MechCapacity(slot,savedProfile)):"NO LISTO";
    if(MechCard(rect,slot,false,selectionMade&&slot==selectedSlot,unavailable))ChooseInitialMech(slot);
   }
   // Names the fallback mech that the countdown will use if the player does not choose.
   if(!selectionMade&&selectionFallback>=0&&savedProfile.CombatReady(selectionFallback))ApprovedPopupStyle.Text(new Rect(width/2-290,panel.yMax+6,580,30),"Si no eliges: "+HangarWorkshop.MechName(selectionFallback),16,Color.white);
   GUI.matrix=Matrix4x4.identity;return;
  }
  if(Time.unscaledTime<goUntil){var go=new GUIStyle(text){fontSize=64};go.normal.textColor=new Color(.2f,1,.5f);GUI.Label(new Rect(width/2-150,height/2-90,300,100),"GO!!",go);}
  int alive=0,reserves=0;
  // Counts living teammates, and dead ones that still have reserves, excluding the human.
  foreach(var pilot in Pilots)if(pilot!=Human&&pilot.Team==Human.Team){if(pilot.Mech.IsAlive)alive++;else if(pilot.Remaining>0)reserves++;}
  var small=new GUIStyle(label){fontSize=11,alignment=TextAnchor.MiddleRight};
  var bold=new GUIStyle(small){fontSize=12,fontStyle=FontStyle.Bold};
  FloatingText(new Rect(width-225,18,205,20),"APOYO VIVO: "+alive+" / 4",bold,Color.white);
  int line=0;
  foreach(var pilot in Pilots)if(pilot!=Human&&pilot.Team==Human.Team&&pilot.Mech.IsAlive)FloatingText(new Rect(width-225,42+line++*19,205,18),pilot.Name,small,Color.white);
  if(alive==0)FloatingText(new Rect(width-225,122,205,18),reserves>0?"Quedan reservas":"ESTÁS SOLO",small,Color.white);
  int blueNodes=0,redNodes=0;
  foreach(var node in Nodes){if(node.owner==0)blueNodes++;else if(node.owner==1)redNodes++;}
  BeaconScoreHUD.Draw(new Rect(width/2-250,35,190,15),blueNodes,Nodes.Count,new Color(.15f,.65f,1f),false);
  BeaconScoreHUD.Draw(new Rect(width/2+60,35,190,15),redNodes,Nodes.Count,new Color(1,.18f,.15f),true);
  FloatingText(new Rect(width/2-250,7,190,26),Elimination?"AZUL "+TeamRemaining(0):"AZUL "+BlueScore+" · "+blueNodes+"/"+Nodes.Count,text,new Color(.15f,.65f,1f));
  FloatingText(new Rect(width/2+60,7,190,26),Elimination?"ROJO "+TeamRemaining(1):"ROJO "+RedScore+" · "+redNodes+"/"+Nodes.Count,text,new Color(1,.18f,.15f));
  int seconds=Mathf.CeilToInt(SecondsRemaining);
  // Shows minutes and zero-padded seconds; 125 s shows "2:05".
  FloatingText(new Rect(width/2-50,23,100,35),(seconds/60)+":"+(seconds%60).ToString("00"),text,Color.white);
  // Beacon letters are 48 px apart and centred on the screen; with 3 beacons their boxes start 68
  // px left of centre, 20 px left, and 28 px right.
  for(int i=0;i<Nodes.Count;i++){var node=Nodes[i];FloatingText(new Rect(width/2-(Nodes.Count-1)*24-20+i*48,53,40,26),node.name,text,BeaconVisuals.TeamColor(node.owner));}
  FloatingText(new Rect(width/2-210,80,420,25),"Reservas AZUL "+TeamRemaining(0)+"    /    ROJO "+TeamRemaining(1),label,Color.white);
  KillStreakAnnouncement.Draw(width);
  // One status line for each beacon the living player stands in. The target time shown is a fixed
  // 5.0 s.
  foreach(var node in Nodes)if(Human.Mech.IsAlive&&Vector3.Distance(Player.position,node.position)<ActiveCaptureRadius)
   FloatingText(new Rect(width/2-200,KillStreakAnnouncement.Visible?170:121,400,45),"BALIZA "+node.name+"  "+(node.Rule.Contested?"DISPUTADA":node.owner==Human.Team?"CONTROL ALIADO":(node.Rule.Neutralizing?"NEUTRALIZANDO ":"CAPTURANDO ")+node.Rule.Seconds.ToString("0.0")+" / "+5f.ToString("0.0")+" s"),text,node.Rule.Contested?new Color(1,.8f,.2f):Color.white);
  var chatStyle=new GUIStyle(label){fontSize=12,fontStyle=FontStyle.Bold,wordWrap=true,alignment=TextAnchor.UpperRight};
  chatStyle.normal.textColor=new Color(.12f,.48f,1f);
  // Only unexpired messages for the human's team are kept, and the last three are drawn top-down
  // with heights clamped to 18–48.
  var visible=new List<Message>();
  foreach(var message in messages)if(message!=null&&message.Team==Human.Team&&message.Until>Time.time)visible.Add(message);
  float y=146;
  var outline=new GUIStyle(chatStyle);outline.normal.textColor=new Color(.015f,.04f,.07f,.85f);
  for(int i=Mathf.Max(0,visible.Count-3);i<visible.Count;i++){
   var message=visible[i];
   chatStyle.normal.textColor=new Color(.12f,.48f,1f);
   float h=Mathf.Clamp(chatStyle.CalcHeight(new GUIContent(message.Content),300),18,48);
   var rect=new Rect(width-312,y+2,300,h);
   foreach(var offset in new[]{new Vector2(-1,0),new Vector2(1,0),new Vector2(0,-1),new Vector2(0,1)})GUI.Label(new Rect(rect.position+offset,rect.size),message.Content,outline);
   GUI.Label(rect,message.Content,chatStyle);
   y+=h+5;
  }
  if(Human.Mech.IsAlive)CombatHUD.Health(width,height,Human.Mech);
  Arena.DrawBarrierHUD(width,height);
  // The redeploy panel appears while the human is dead with reserves left; a card click goes to
  // SelectHumanReserve.
  if(!Human.Mech.IsAlive&&Human.Remaining>0){
   var panel=new Rect(width/2-450,height/2-270,900,540);
   Panel(panel);
   GUI.Label(new Rect(panel.x+10,panel.y+7,880,40),DeploySelectionAtBase?"ELIGE MECH PARA SALIR EN TU BASE":"ELIGE MECH Y PUNTO EN EL MAPA",text);
   int shown=0;
   for(int slot=0;slot<Human.Profile.Equipped.Length;slot++)if(Human.Profile.Equipped[slot]&&MechCard(new Rect(panel.x+25+shown++*172,panel.y+50,160,195),slot,Human.Destroyed[slot],slot==reserveSlot,null))SelectHumanReserve(slot);
   DrawDeploymentMap(new Rect(panel.x+25,panel.y+270,350,240),true);
   GUI.Label(new Rect(panel.x+400,panel.y+280,465,90),DeploySelectionAtBase?"Selecciona tu mech de reserva para aparecer automáticamente en tu base inicial.":"1. Selecciona tu mech de reserva.\n2. Pulsa una baliza aliada en el mapa.",new GUIStyle(text){wordWrap=true});
   GUI.Label(new Rect(panel.x+410,panel.y+375,440,45),"Azul: disponible   Rojo: enemigo\nBlanco: neutral",label);
  }
  // The matrix is reset before labels are projected from world space, because WorldToScreenPoint
  // returns real pixels. Its y runs upward, hence Screen.height - screen.y.
  GUI.matrix=Matrix4x4.identity;
  DrawOverheatedEnemies(Camera.main,text);
  var camera=Camera.main;
  if(!BattleExitMenu.Open&&camera!=null&&Human.Mech.IsAlive&&!Finished)foreach(var node in Nodes){
   var screen=camera.WorldToScreenPoint(node.position+Vector3.up*2.5f);
   if(screen.z>0&&screen.x>=0&&screen.x<=Screen.width)FloatingText(new Rect(screen.x-20,Screen.height-screen.y,40,30),node.name,text,BeaconVisuals.TeamColor(node.owner));
  }
 }
 public static Vector2 MapPosition(Vector3 world,Vector2 size){return BattleMapRuntime.ToMap(world,size);}
 public void DrawBattleMiniMap(Rect rect){Styles();DrawDeploymentMap(rect,false);EnergyFrame(rect,new Color(.12f,.72f,1f),false);}
 /// <summary>
 /// Draws the battle map into rect: walls, beacons and pilots. In interactive mode beacons are
 /// deploy buttons and only allies are shown; as the minimap it shows radar-visible enemies,
 /// contested marks and the player as an arrow.
 /// </summary>
 void DrawDeploymentMap(Rect rect,bool interactive=true){
  if(mapCircle==null){
   mapCircle=new Texture2D(32,32,TextureFormat.RGBA32,false);
   var pixels=new Color[1024];
   // Builds a 32×32 disc once: pixels within 15 of the centre (15.5, 15.5) are white, the rest
   // clear.
   for(int py=0;py<32;py++)for(int px=0;px<32;px++)pixels[py*32+px]=new Vector2(px-15.5f,py-15.5f).sqrMagnitude<225?Color.white:Color.clear;
   mapCircle.SetPixels(pixels);mapCircle.Apply();
  }
  GUI.BeginGroup(rect);
  GUI.color=Color.white;
  if(mapWalls!=null)foreach(var wall in mapWalls){
   // Only enabled layer-0 colliders at least 0.5 tall whose bottom is at or below 3.7 are drawn as
   // walls.
   if(wall==null||!wall.enabled||wall.gameObject.layer!=0)continue;
   var bounds=wall.bounds;
   if(bounds.size.y<.5f||bounds.min.y>3.7f)continue;
   // The corners use min.x with max.z, then max.x with min.z, and are clamped to the rect before
   // drawing.
   var min=MapPosition(new Vector3(bounds.min.x,0,bounds.max.z),rect.size);
   var max=MapPosition(new Vector3(bounds.max.x,0,bounds.min.z),rect.size);
   GUI.color=new Color(.2f,.7f,1f,.22f);
   GUI.DrawTexture(Rect.MinMaxRect(Mathf.Clamp(min.x,0,rect.width),Mathf.Clamp(min.y,0,rect.height),Mathf.Clamp(max.x,0,rect.width),Mathf.Clamp(max.y,0,rect.height)),Texture2D.whiteTexture);
  }
  foreach(var node in Nodes){
   float size=interactive?34:21;
   var center=BattleMiniMap.Marker(node.position,rect.size,size*.5f);
   var area=new Rect(center.x-size/2,center.y-size/2,size,size);
   // Owned by the human's team is blue, unowned (negative) is white, any other owner is red.
   GUI.color=node.owner==Human.Team?new Color(.1f,.65f,1f):node.owner<0?Color.white:new Color(1,.18f,.15f);
   GUI.DrawTexture(area,mapCircle);
   GUI.color=Color.white;
   var nameStyle=new GUIStyle(text){fontSize=interactive?18:12,alignment=TextAnchor.MiddleCenter};
   nameStyle.normal.textColor=node.owner<0?new Color(.04f,.1f,.17f):Color.white;
   GUI.Label(area,node.name,nameStyle);
   if(!interactive&&node.Rule.Contested){var alert=new GUIStyle(nameStyle);alert.normal.textColor=Color.yellow;GUI.Label(new Rect(area.x+16,area.y-6,14,16),"!",alert);}
   // A beacon button is enabled only when CanDeployHuman accepts the reserve slot chosen for that
   // beacon.
   if(interactive){bool enabled=GUI.enabled;GUI.enabled=enabled&&CanDeployHuman(reserveSlot,node);if(GUI.Button(area,"",GUIStyle.none))DeployHuman(reserveSlot,node);GUI.enabled=enabled;}
  }
  foreach(var pilot in Pilots){
   if(pilot.Mech==null||!pilot.Mech.IsAlive)continue;
   bool ally=pilot.Team==Human.Team;
   if(interactive&&!ally)continue;
   if(!ally&&!StarterMechAbility.RadarVisible(Human.Team,pilot.Mech))continue;
   if(!interactive&&pilot==Human)continue;
   var marker=BattleMiniMap.Marker(pilot.Mech.transform.position,rect.size,5);
   GUI.color=new Color(.015f,.025f,.05f,.9f);
   GUI.DrawTexture(new Rect(marker.x-4.5f,marker.y-4.5f,9,9),mapCircle);
   // Colour priority: party ally, other ally, enemy detected by the team, then any other enemy.
   GUI.color=pilot.IsPartyAllyOf(Human)?PilotState.PartyAllyColor:ally?new Color(.25f,1,.5f):StarterMechAbility.TeamDetects(Human.Team,pilot.Mech)?new Color(1,.45f,.95f):new Color(1,.08f,.06f);
   GUI.DrawTexture(new Rect(marker.x-3.5f,marker.y-3.5f,7,7),mapCircle);
  }
  GUI.color=Color.white;
  if(!interactive&&Human.Mech.IsAlive){var arrow=BattleMiniMap.Marker(Human.Mech.transform.position,rect.size,12);GUI.DrawTexture(new Rect(arrow.x-12,arrow.y-12,24,24),BattleMiniMap.Arrow(Human.Mech.transform.eulerAngles.y));}
  GUI.color=Color.white;
  GUI.EndGroup();
 }
 /// <summary>
 /// Draws a countdown ring over each visible, targetable enemy whose PrismaOverheat blocks slot 0.
 /// It only runs on the repaint event, so each ring is drawn once per frame.
 /// </summary>
 void DrawOverheatedEnemies(Camera camera,GUIStyle text){
  if(Event.current.type!=EventType.Repaint||camera==null||BattleExitMenu.Open||!IsBattleActive||Finished||!Human.Mech.IsAlive)return;
  foreach(var pilot in Pilots){
   var mech=pilot.Mech;
   if(pilot.Team==Human.Team||mech==null||!mech.IsTargetable)continue;
   var overheat=mech.GetComponent<PrismaOverheat>();
   if(overheat==null||!overheat.Blocks(0)||!TargetVisibility.HasVisiblePoint(camera.transform.position,mech,Human.Mech))continue;
   var hull=mech.GetComponent<Collider>();
   var top=GemelasTargetLock.Torso(mech);
   // The marker sits 0.65 above the mech's collider top, or 1.5 above the torso point if the mech
   // has no collider.
   top.y=hull!=null?hull.bounds.max.y+.65f:top.y+1.5f;
   var screen=camera.WorldToScreenPoint(top);
   if(screen.z<=0||screen.x<0||screen.x>Screen.width||screen.y<0||screen.y>Screen.height)continue;
   // fill is the remaining time over 5 s, clamped to 0–1, and selects how many of the 32 ticks are
   // lit. Example: 2.5 s left gives fill 0.5, 16 lit ticks, and colour Lerp(orange, red, 0), which
   // is orange.
   float left=Mathf.Max(0,overheat.Until-Time.time),fill=Mathf.Clamp01(left/5);
   Color yellow=new Color(1,.88f,.15f),orange=new Color(1,.39f,.04f),red=new Color(1,.08f,.04f);
   var color=fill<.5f?Color.Lerp(yellow,orange,fill*2):Color.Lerp(orange,red,fill*2-1);
   var center=new Vector2(Mathf.Clamp(screen.x,15,Screen.width-15),Mathf.Clamp(Screen.height-screen.y-15,15,Screen.height-15));
   var oldColor=GUI.color;var oldMatrix=GUI.matrix;
   int lit=Mathf.CeilToInt(32*fill);
   for(int i=0;i<32;i++){
    GUI.matrix=oldMatrix;
    // The matrix is reset before each rotation so the ticks fan out around the centre instead of
    // adding up their rotations.
    GUIUtility.RotateAroundPivot(i*360f/32,center);
    GUI.color=i<lit?color:new Color(.12f,.05f,.025f,.85f);
    GUI.DrawTexture(new Rect(center.x-1.25f,center.y-14,2.5f,3.5f),Texture2D.whiteTexture);
   }
   GUI.matrix=oldMatrix;GUI.color=oldColor;
   FloatingText(new Rect(center.x-10,center.y-10,20,20),Mathf.CeilToInt(left).ToString(),new GUIStyle(text){alignment=TextAnchor.MiddleCenter,fontSize=13},color);
  }
 }
 /// <summary>
 /// Draws text with a dark one-pixel outline from four offset copies. It sets the passed style's
 /// text colour, so the caller's style keeps that colour afterwards.
 /// </summary>
 static void FloatingText(Rect rect,string content,GUIStyle style,Color color){
  var shadow=new GUIStyle(style);shadow.normal.textColor=new Color(.015f,.035f,.06f,.85f);
  foreach(var offset in new[]{new Vector2(-1,0),new Vector2(1,0),new Vector2(0,-1),new Vector2(0,1)})GUI.Label(new Rect(rect.position+offset,rect.size),content,shadow);
  style.normal.textColor=color;
  GUI.Label(rect,content,style);
 }
 /// <summary>
 /// The glow alpha pulses between 0.5 and 1 when selected and is fixed at 0.45 otherwise. The
 /// border is 2 px when selected and 1 px otherwise, with 18-px accents at the four corners.
 /// </summary>
 static void EnergyFrame(Rect r,Color color,bool selected){
  float pulse=selected?.75f+.25f*Mathf.Sin(Time.unscaledTime*5):.45f;
  GUI.color=new Color(color.r,color.g,color.b,.12f*pulse);
  GUI.DrawTexture(new Rect(r.x-3,r.y-3,r.width+6,5),Texture2D.whiteTexture);
  GUI.DrawTexture(new Rect(r.x-3,r.yMax-2,r.width+6,5),Texture2D.whiteTexture);
  GUI.color=new Color(color.r,color.g,color.b,pulse);
  float edge=selected?2:1;
  GUI.DrawTexture(new Rect(r.x,r.y,r.width,edge),Texture2D.whiteTexture);
  GUI.DrawTexture(new Rect(r.x,r.yMax-edge,r.width,edge),Texture2D.whiteTexture);
  GUI.DrawTexture(new Rect(r.x,r.y,edge,r.height),Texture2D.whiteTexture);
  GUI.DrawTexture(new Rect(r.xMax-edge,r.y,edge,r.height),Texture2D.whiteTexture);
  GUI.color=new Color(color.r,color.g,color.b,.95f);
  float corner=18;
  foreach(float x in new[]{r.x,r.xMax-corner})foreach(float y in new[]{r.y,r.yMax-3})GUI.DrawTexture(new Rect(x,y,corner,3),Texture2D.whiteTexture);
  GUI.color=Color.white;
 }
 /// <summary>
 /// Draws a mech portrait card and returns true only when an enabled card is clicked. Destroyed or
 /// unavailable cards are dimmed and labelled and cannot be clicked.
 /// </summary>
 bool MechCard(Rect r,int slot,bool destroyed,bool selected,string unavailable=null){
  bool available=unavailable==null;
  DeploymentSelectorStyle.Card(r,selected,destroyed||!available);
  GUI.color=destroyed?new Color(.55f,.25f,.25f,.55f):Color.white;
  var portrait=slot>=0&&slot<equippedPortraits.Length?equippedPortraits[slot]:null;
  if(portrait!=null)GUI.DrawTexture(new Rect(r.x+5,r.y+5,r.width-10,r.height-10),portrait,ScaleMode.ScaleToFit);
  GUI.color=Color.white;
  if(destroyed||!available)GUI.Label(new Rect(r.x+3,r.yMax-29,r.width-6,24),destroyed?"DESTRUIDO":unavailable,new GUIStyle(label){fontSize=12,alignment=TextAnchor.MiddleCenter});
  bool enabled=GUI.enabled;
  GUI.enabled=enabled&&!destroyed&&available;
  bool clicked=GUI.Button(r,GUIContent.none,GUIStyle.none);
  GUI.enabled=enabled;
  return clicked;
 }
 /// <summary>
 /// Maps quick-message codes 1, 2, 4 and 5 to their colours; any other code, including 0, 3 and 6,
 /// uses green.
 /// </summary>
 public static Color ChatColor(int command){
  switch(command){
   case 1:return new Color(.2f,.65f,1f);
   case 2:return new Color(1,.48f,.06f);
   case 4:return new Color(1,.95f,.08f);
   case 5:return new Color(1,.15f,.12f);
   default:return new Color(.35f,1,.04f);
  }
 }
 /// <summary>
 /// Destroys the podium portraits that Finish created.
 /// </summary>
 void ClearResultPortraits(){foreach(var result in BattleResults)if(result.Portrait!=null){Destroy(result.Portrait);result.Portrait=null;}}
 /// <summary>
 /// Restores the time scale and destroys generated textures; textures named "Slot…" are left alone,
 /// as in RefreshPortrait.
 /// </summary>
 void OnDestroy(){
  ReleaseResultsPause();ClearResultPortraits();
  foreach(var portrait in equippedPortraits)if(portrait!=null&&!portrait.name.StartsWith("Slot"))Destroy(portrait);
  if(mapCircle!=null)Destroy(mapCircle);
 }
 /// <summary>
 /// owner is read from Rule, so replacing Rule in StartBattle or ApplyRemoteObjectives also changes
 /// ownership.
 /// </summary>
 public class Node{
  public Vector3 position;public BeaconVisuals Visual;public LineRenderer ring;public Material lamp;public BeaconCaptureAudio Audio;public string name;
  public int owner=>Rule.Owner;
  public CaptureRule Rule=new CaptureRule();
 }
 /// <summary>
 /// Until is the Time.time after which OnGUI stops showing the message, and Command is the
 /// quick-message code.
 /// </summary>
 public class Message{public string Content;public float Until;public int Team;public int Command;}
}
