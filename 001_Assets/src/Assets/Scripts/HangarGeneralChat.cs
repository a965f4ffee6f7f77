/*
 * Runs the hangar's social chat client and the client side of shared party battles against one
 * HTTP server. Exchange posts a JSON Packet to /join, /send or /poll on a timer and stores the
 * Reply in feed. The OnGUI panels read feed and call QueueSocial, which leaves an action and
 * target for the next poll to carry. When feed holds a party match ticket, Update calls
 * PrepareSharedBattle to send ready packets until the server starts the match. In a non-dedicated
 * match the party leader publishes snapshots and applies guests' controls; otherwise the client
 * sends its controls every 50 ms and applies each newer snapshot in ReceiveGuestState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

// A single general Hangar room. Every player in the room can see every message.
public sealed class HangarGeneralChat : MonoBehaviour
{
    /// <summary>
    /// Body of every chat request; text is filled only when sending a pending message, identity
    /// only on join, and action, target and map_id carry the queued social command and the
    /// requested map (-1 when none was picked).
    /// </summary>
    [Serializable] private class Packet
    {
        public string name,text,identity,action,target;
        public int map_id;
        public Card profile;
    }
    /// <summary>
    /// Pilot summary card; Exchange sends the local player's card on every request, and feed.cards
    /// holds the other pilots' cards in the same order as feed.pilots, which the double-click in
    /// OnGUI relies on.
    /// </summary>
    [Serializable] private class Card
    {
        public string name,code,avatar,experience,used,mech,weapon,record;
    }
    /// <summary>
    /// Chat line; OnGUI compares the id of the last line with latest to find new messages, so ids
    /// are expected to grow with each message.
    /// </summary>
    [Serializable] private class Line
    {
        public int id;
        public string name,text;
    }
    /// <summary>
    /// Pending party invitation: code names the inviting pilot (resolved to a name by PilotName)
    /// and seconds is shown as the remaining time.
    /// </summary>
    [Serializable] private class PartyInvite
    {
        public string code;
        public int seconds;
    }
    /// <summary>
    /// Party match ticket from the server; an empty or missing id means there is no match (see
    /// CurrentPartyBattle), and map_id is cast to BattleMapId when the arena is built.
    /// </summary>
    [Serializable] public class BattleTicket
    {
        public string id,mode;
        public int map_id,team;
        public string[] players;
    }
    /// <summary>
    /// Command issued in battle; id grows by one per order, target is the pilot index plus one with
    /// 0 for none, and the two deployment fields tie the order to a specific life of each mech.
    /// </summary>
    [Serializable] public class BattleOrder
    {
        public int id,code,target,targetDeployment,senderDeployment;
    }
    /// <summary>
    /// One send's worth of guest input. Several fields are one-based so that 0 means unset:
    /// initialSlot, reserve and beacon, and the repair, guided and arc targets. The fire, reload
    /// and abilityPressed flags are ORed in by CaptureGuestControls and stay latched until
    /// UpdateGuestBattle sends them.
    /// </summary>
    [Serializable] public class BattleControls
    {
        public BattleOrder[] orders;
        public bool sprintHeld;
        public Vector2 movement;
        public Vector3 aim;
        public Vector3 aimPoint;
        public bool hasAimPoint;
        public bool fireLeft,fireRight,reloadLeft,reloadRight;
        public bool abilityPressed,abilityHeld;
        public int abilitySequence;
        public int killAck;
        public int botLoadoutAck;
        public int initialSlot;
        public int reserve;
        public int beacon;
        public int repairTarget;
        public int repairDeployment;
        public bool hasGuidedTarget;
        public int guidedTarget;
        public int guidedDeployment;

        public bool hasArcTarget;
        public int arcTarget;
        public int arcDeployment;
    }
    /// <summary>
    /// A pilot's latest controls as echoed by the server to the hosting leader; pilot is the remote
    /// pilot code used to match a teammate in UpdateHostedBattle.
    /// </summary>
    [Serializable] public class BattleInput { public string pilot; public int sequence; public BattleControls value; }
    /// <summary>
    /// Nested rock ability state; ReceiveGuestState copies these fields into the flat rock* fields
    /// of BattleMechState so the rest of the client reads one shape.
    /// </summary>
    [Serializable] public class BattleRockPresentation
    {
        public bool ready,dashing,healing;
        public float travelled,cooldown,rain;
        public Vector3 rainOrigin;
    }
    /// <summary>
    /// Nested flight pose applied to the mech in slot 12 through its Volador component.
    /// </summary>
    [Serializable] public class BattleFlightPresentation
    {
        public bool airborne,grounded;
        public float fill;
        public string status;
    }
    /// <summary>
    /// Nested thrust state applied to the slot 5 mech through a CometaFlight component that is
    /// added on first use.
    /// </summary>
    [Serializable] public class BattleThrustPresentation
    {
        public bool airborne,thrusting;
        public float fill,remaining;
        public Vector3 direction;
    }
    /// <summary>
    /// One mech in a snapshot, stored at the same index as its pilot in mode.Pilots.
    /// ReceiveGuestState skips null entries. For the local pilot it overwrites the ammo, reload,
    /// prisma, firing, sprint and forja fields with the matching BattleWeaponHud entry, and for
    /// bots it may fill mountedWeapons and botName from the bot loadouts.
    /// </summary>
    [Serializable] public class BattleMechState
    {
        public BattleVerticeState vertice;
        public bool frozen;
        public float arcEffect;
        public float starEffect;
        public float healingEffect;
        public float forjaHeat;
        public float turboFraction = 1f;
        public BattleRockPresentation rock;
        public BattleFlightPresentation flight;
        public BattleThrustPresentation thrust;
        public bool hasBotAim;
        public bool hasWeaponHud,hasSprintState,sprintBoosting;
        public int forjaState;
        public Quaternion botAim;
        public string botName;
        public float leftPrisma=-1f,rightPrisma=-1f;
        public string pilot;
        public int slot,deployment,hp,maximum;
        public string leftWeapon;
        public MechSideLoadout mountedWeapons;
        public long damageDealt;
        public int leftAmmo,rightAmmo;
        public bool angelAbilityActive;
        public float angelActiveRemaining,angelCooldownRemaining;
        public bool leftFiring,rightFiring;
        public bool starterAbilityActive,starterAbilityReady;
        public float starterActiveRemaining,starterCooldownRemaining;
        public float leftReload,rightReload;
        // Compatibilidad con servidores anteriores: los campos están en VerticeState.
        public bool verticeFlying,verticeLanding,verticeShield;
        public bool hasVoladorPose,voladorAirborne,voladorGrounded;
        public bool rockReady,rockDashing;
        public float rockChillRemaining;
        public int rockColdStacks;
        public float rockTravelled,rockRain,rockCooldown;
        public Vector3 rockRainOrigin;
        public bool relevoReady;
        public int relevoCharges;
        public float relevoCooldown;
        // Compatibilidad con servidores que aún no envían VerticeState.
        public float verticeRecharge,verticeShieldCharge;
        public bool[] destroyed;
        public Vector3 position;
        public Quaternion facing;
    }
    /// <summary>
    /// Weapon and sprint data for one pilot's current deployment; ReceiveGuestState picks the entry
    /// whose pilot equals ownCode and whose deployment equals the local state's deployment.
    /// </summary>
    [Serializable] public class BattleWeaponHud
    {
        public string pilot;
        public bool hasSprintState;
        public bool sprintBoosting;
        public float turboFraction;
        public int forjaState;
        public int guidedTarget;
        public int guidedDeployment;
        public int deployment,leftAmmo,rightAmmo;
        public float leftReload,rightReload;
        public bool leftFiring,rightFiring;
        public float leftPrisma=-1f,rightPrisma=-1f;
    }
    /// <summary>
    /// Whole battle state for one tick. The hosting leader's CaptureBattleSnapshot fills only
    /// score, clock, beacons, impacts, result and basic mech fields and sets minimal to true. When
    /// minimal is false, ReceiveGuestState also applies frost, flight flags, cloak and muzzle
    /// flashes.
    /// </summary>
    [Serializable] public class BattleSnapshot
    {
        public int botLoadoutRevision;
        public BattleBotLoadout[] botLoadouts;
        public BattlePilotStatistics[] scores;
        public BattleWeaponHud[] weaponHud;
        public bool minimal;
        public double serverTime;public BattleKill[] kills;public BattleHeal[] heals;public float clock;
        public int blue,red; public BattleMechState[] mechs;
        public CaptureRule[] beacons; public string result; public BattleImpact[] impacts;
        public BattleRocketState[] rockets; public BattleRepairDrone[] repairDrones;
        public BattleAngelEffect[] angelEffects;
        public BattleDamageHit[] damageHits;public BattleVerticeHit[] shieldHits;
        public BattleBastionPulse[] bastionPulses;public BattlePrismaBeam[] prismaBeams;public BattlePrismaHeat[] prismaHeat;
    }
    /// <summary>
    /// Heal event; the id only grows, and heals at or below lastHeal are ignored so that a repeated
    /// snapshot never counts the same heal twice.
    /// </summary>
    [Serializable] public class BattleHeal { public int id,amount,deployment; public string pilot; }
    /// <summary>
    /// Kill event deduplicated through lastKill in the same way; streak is shown only for the local
    /// pilot's own kills.
    /// </summary>
    [Serializable] public class BattleKill { public int id,streak; public string pilot; }
    /// <summary>
    /// Repair drone state; id keys the drone view in remoteRepairDrones, and the field values are
    /// used only while the drone is docked.
    /// </summary>
    [Serializable] public class BattleRepairDrone { public int id; public Vector3 position; public Quaternion facing; public bool docked; public float fieldRemaining; public Vector3 fieldCentre; }
    /// <summary>
    /// Flying projectile; its flags select the pool key and the launch sound in ShowRemoteRockets,
    /// and energy is part of the key only for the plain rocket kind.
    /// </summary>
    [Serializable] public class BattleRocketState { public int id,energy; public bool ice,starBreaker,forja,nemesis,arco; public string pilot; public Vector3 position,launchPosition; public Quaternion facing; }
    /// <summary>
    /// Impact event; id is checked against lastImpact, and the flags are tested in a fixed order,
    /// so one impact shows a single effect even if several flags are set.
    /// </summary>
    [Serializable] public class BattleImpact { public int id; public Vector3 point; public bool ice,starBreaker,forja,nemesis,arco,bastion; public float radius; }
    /// <summary>
    /// Server answer to every battle exchange. starts_in gates entry in PrepareSharedBattle, inputs
    /// reach the hosting leader, snapshot reaches guests, and dedicated marks a server-run match.
    /// </summary>
    [Serializable] public class BattleReply
    {
        public bool dedicated;
        public int tick;
        public float starts_in;
        public string[] ready;
        public BattleLoadout[] loadouts;
        public BattleInput[] inputs;
        public BattleSnapshot snapshot;
    }
    [Serializable] public class BattleLoadout { public string pilot,profile; }
    /// <summary>
    /// Ready request; loadout is the local hangar profile serialized to JSON.
    /// </summary>
    [Serializable] private class ReadyPacket { public string match_id,loadout; public bool ready; }
    [Serializable] private class InputPacket { public string match_id; public int input_sequence; public BattleControls input; }
    [Serializable] private class SnapshotPacket { public string match_id; public int tick; public BattleSnapshot snapshot; }
    /// <summary>
    /// Chat server answer; /join must return token and code, and poll or send replies replace feed
    /// as a whole.
    /// </summary>
    [Serializable] private class Reply
    {
        public string token,code,party_leader,party_mode,solo_error;
        public int party_map;
        public string[] pilots,party_members,online_friends;
        public Line[] messages,party_messages;public Card[] cards;
        public Card[] invites;public PartyInvite[] party_invites;
        public BattleTicket party_match;
    }
    /// <summary>
    /// A pooled projectile view; key is (kind, ice, energy) and chooses the pool bucket it returns
    /// to, and seen marks whether the current snapshot still lists it.
    /// </summary>
    private sealed class RemoteRocketVisual
    {
        public GameObject root;
        public (int,bool,int) key;
        public TrailRenderer[] trails;
        public ParticleSystem[] particles;
        public bool seen;
    }
    /// <summary>
    /// PlayerPrefs key for the last server authority that accepted a join; QA builds never
    /// overwrite it.
    /// </summary>
    private const string AddressKey = "Lanratix.ChatServer";
    /// <summary>
    /// Indexed by party_map; DrawPartyMapSelection treats entries 0 to 6 as beacon-capture maps and
    /// 7 to 11 as elimination maps.
    /// </summary>
    private static readonly string[] PartyMapNames=
    {
        "Marte","Concordia","Cantera Brasa","Mina Espacial","Astillero Orbital","Estero del Sol",
        "Fundición Abandonada","Mesas del Viento","Terminal de Carga","Pueblo en Terrazas",
        "Observatorio del Eclipse","Jardín de Vapor"
    };
    /// <summary>
    /// Holds at most eight orders. UpdateGuestBattle copies the queue with ToArray and does not
    /// dequeue, so each control frame resends the newest orders with their ids.
    /// </summary>
    private readonly Queue<BattleOrder> battleOrders=new Queue<BattleOrder>();
    private int nextBattleOrder;
    /// <summary>
    /// Owner set by Initialize; Update and OnGUI do nothing while it is null, which keeps
    /// battle-worker and disabled QA runs idle.
    /// </summary>
    private BeaconMode mode;
    /// <summary>
    /// open shows the general chat panel; busy is true while a chat Exchange or a ready request is
    /// in flight and blocks another from starting.
    /// </summary>
    private bool open,busy;
    /// <summary>
    /// pending holds a trimmed message waiting to be sent; while it is non-null and a token exists,
    /// the next Exchange uses /send.
    /// </summary>
    private string address,token,pending;
    private Vector2 scroll;
    /// <summary>
    /// Message ids: the button's unread count is latest minus lastSeen, and drawing the open panel
    /// sets lastSeen to latest.
    /// </summary>
    private int lastSeen,latest;
    /// <summary>
    /// Unscaled time of the next chat exchange; setting it to 0 makes the next Update poll at once.
    /// </summary>
    private float nextPoll;
    /// <summary>
    /// Consecutive chat failures, capped at 4; 0 selects the normal poll delay and higher values
    /// use SocialConnectionPolicy.RetrySeconds.
    /// </summary>
    private int socialFailures;
    private TouchScreenKeyboard keyboard;
    /// <summary>
    /// nextBattleFrame throttles battle sends; lastBattleReply is when the hosting leader last got
    /// guest inputs, and inputs older than one second are ignored.
    /// </summary>
    private float nextBattleFrame,lastBattleReply;
    private bool battleExchangeBusy;
    /// <summary>
    /// enteredMatch is the match this client built an arena for; lastExitedMatch stops Update and
    /// OnGUI from treating a match that was just left as new.
    /// </summary>
    private string enteredMatch,lastExitedMatch;
    /// <summary>
    /// Per-match counters reset in PrepareSharedBattle; the last* values are the highest event ids
    /// already applied.
    /// </summary>
    private int battleTick,nextImpact,lastImpact,lastKill,lastHeal,inputSequence,lastBotLoadoutRevision;
    /// <summary>
    /// PracticeTarget for each snapshot mech index, rebuilt on every applied snapshot;
    /// ProposeArcTarget and the remote effect components index into it.
    /// </summary>
    private PracticeTarget[] energyActors;
    /// <summary>
    /// Count of inactive projectile views across all pool buckets; once it reaches 384, expired
    /// views are destroyed instead of pooled.
    /// </summary>
    private int pooledRocketCount;
    private bool driveTestGuest;
    private string testScreenshot;
    private bool testScreenshotTaken;
    private float localStateReceivedAt;
    private bool dedicatedBattle;
    private float connectionLoadingSince;
    private string identity,action,target;
    /// <summary>
    /// selected is the card opened by double-click; invitation is the friend request currently
    /// shown.
    /// </summary>
    private Card selected,invitation;
    /// <summary>
    /// seenInvitation keeps a friend request from reopening after it was handled;
    /// joinedGoogleAccount is the account the token belongs to, and a change drops the token in
    /// Update; loadingTicket drives the loading timer.
    /// </summary>
    private string seenInvitation,joinedGoogleAccount,loadingTicket;
    private float loadingSince;
    private bool partyOpen,partyChatOpen;
    private Vector2 partyChatScroll,partyScroll,pilotScroll;
    private string ownCode;
    /// <summary>
    /// A solo request made before joining, replayed by Exchange after the join succeeds; -1 means
    /// none.
    /// </summary>
    private int queuedSoloSlot=-1,queuedSoloMap=-1;
    private string partyDraft="";
    /// <summary>
    /// Sent as map_id on every packet, so a chosen map reaches the server with the next action of
    /// any kind.
    /// </summary>
    private int requestedMap=-1;
    private readonly Dictionary<int,RemoteRocketVisual> remoteRockets=new Dictionary<int,RemoteRocketVisual>();
    /// <summary>
    /// Inactive projectile views grouped by their exact key, so a reused view already has the right
    /// trail, body and energy visuals.
    /// </summary>
    private readonly Dictionary<(int,bool,int),Stack<RemoteRocketVisual>> rocketPool=new Dictionary<(int,bool,int),Stack<RemoteRocketVisual>>();
    private readonly List<int> expiredRockets=new List<int>();
    /// <summary>
    /// Queues a battle order, ignoring it when a given target is not a known pilot. Orders with a
    /// code of 5 or above need a target and are dropped without one.
    /// </summary>
    public void QueueBattleOrder(int code,PracticeTarget sender,PracticeTarget target)
    {
        // Pilot index, -1 when the target or its pilot is missing. A target at index 3 is sent as
        // target 4, and no target is sent as 0.
        int targetIndex=target?.Pilot==null?-1:mode.Pilots.IndexOf(target.Pilot);
        if((target!=null||code>=5)&&targetIndex<0)return;
        battleOrders.Enqueue(new BattleOrder()
        {
            id=++nextBattleOrder,code=code,target=targetIndex+1,
            senderDeployment=sender.DeploymentId,targetDeployment=target?.DeploymentId??0
        });
        // Past eight orders the oldest goes, so a ninth order pushes out the first.
        if(battleOrders.Count>8)battleOrders.Dequeue();
    }

    private string draft="";
    private string status="";
    /// <summary>
    /// Latest poll or send reply; starts empty so the panels can read its fields before the first
    /// poll.
    /// </summary>
    private Reply feed=new Reply();
    /// <summary>
    /// Party size from the previous poll; the party panel opens by itself only when the size rises
    /// from below 2 to 2 or more.
    /// </summary>
    private int previousPartySize;
    /// <summary>
    /// Latest guest controls returned to the hosting leader; replaced as a whole by each publish
    /// reply.
    /// </summary>
    private BattleInput[] hostedInputs=Array.Empty<BattleInput>();
    private readonly Dictionary<int,RelevoDroneVisual>remoteRepairDrones=new Dictionary<int,RelevoDroneVisual>();
    /// <summary>
    /// Stone rain effect per rock mech; created when the rain value turns positive and destroyed
    /// when it ends or the battle resets.
    /// </summary>
    private readonly Dictionary<PracticeTarget,RockStoneRain>remoteRockRain=new Dictionary<PracticeTarget,RockStoneRain>();
    /// <summary>
    /// Impacts recorded by the hosting leader, capped at 48; every snapshot sends the whole queue
    /// and guests skip ids they already applied.
    /// </summary>
    private readonly Queue<BattleImpact> impacts=new Queue<BattleImpact>();
    /// <summary>
    /// Reconciles drone views with the snapshot list: views are created on first sight and updated
    /// each call, and any id not listed is destroyed. Passing null clears every drone.
    /// </summary>
    private void ShowRemoteRepairDrones(BattleRepairDrone[]states)
    {
        // Starts with every known id; ids seen in this snapshot are removed, and what remains is
        // destroyed below.
        HashSet<int>unused=new HashSet<int>(remoteRepairDrones.Keys);
        foreach(BattleRepairDrone state in states??Array.Empty<BattleRepairDrone>())
        {
            unused.Remove(state.id);
            if(!remoteRepairDrones.TryGetValue(state.id,out RelevoDroneVisual view))
            {
                GameObject drone=Resources.Load<GameObject>("Relevo/RepairDrone");
                // If the prefab can't load, this drone is skipped and is retried on the next
                // snapshot.
                if(drone==null)continue;
                drone=Instantiate(drone);drone.transform.localScale=Vector3.one*.8f;
                // Colliders are turned off so the display copy cannot touch local physics or hit
                // checks.
                foreach(Collider collider in drone.GetComponentsInChildren<Collider>(true))collider.enabled=false;
                view=drone.AddComponent<RelevoDroneVisual>();remoteRepairDrones.Add(state.id,view);
            }
            view.transform.SetPositionAndRotation(state.position,state.facing);
            // A docked drone is shown landed and fully folded (fold 1); a flying one is unfolded
            // (fold 0).
            view.SetFlying(!state.docked);view.SetFold(state.docked?1:0,false);
            RelevoRepairFieldVisual field=view.GetComponent<RelevoRepairFieldVisual>();
            // The repair field component is added only once a docked drone reports time left;
            // afterwards it receives 0 whenever the drone flies.
            if(field==null&&state.docked&&state.fieldRemaining>0f)field=view.gameObject.AddComponent<RelevoRepairFieldVisual>();
            field?.Apply(state.docked?state.fieldRemaining:0f,state.fieldCentre);
        }
        foreach(int missing in unused)
        {
            Destroy(remoteRepairDrones[missing].gameObject);remoteRepairDrones.Remove(missing);
        }
    }

    /// <summary>
    /// Tick of the newest applied snapshot; -1 until the first one, so a tick of 0 is still
    /// accepted.
    /// </summary>
    private int lastRemoteTick=-1;
    /// <summary>
    /// Match clock from the latest snapshot; -1 means no remote clock.
    /// </summary>
    public float RemoteClock{get;private set;}=-1f;
    /// <summary>
    /// Called when a rocket hits; it records the impact only while this client is the party leader
    /// in the entered current match, so that the hosting leader's snapshots can send the impact to
    /// guests.
    /// </summary>
    public void RecordRocketImpact(Vector3 point,bool ice,float radius,bool starBreaker=false)
    {
        if(CurrentPartyBattle?.id!=enteredMatch||enteredMatch==null||feed.party_leader!=ownCode)return;
        impacts.Enqueue(new BattleImpact()
        {
            id=++nextImpact,point=point,ice=ice,starBreaker=starBreaker,radius=radius
        });
        // The queue is cut to the 48 newest impacts, which bounds snapshot size.
        if(impacts.Count>48)impacts.Dequeue();
    }
    private double performanceWindow,lastSnapshotArrival;
    private float nextStaleStateLog;
    private double frameTotal,frameMax,snapshotTotal,snapshotMax;
    private int frameCount,snapshotCount;
    private Vector3 diagnosticPreviousPosition;
    private bool diagnosticPositionReady;
    /// <summary>
    /// Adds up frame times over one-second windows and logs averages and peaks, together with the
    /// snapshot intervals gathered by MeasureSnapshotArrival. For 60 frames of 16.7 ms it logs
    /// 16.7/16.7 ms (60 frames). All sums reset at the end of each window.
    /// </summary>
    private void MeasureBattleFrame()
    {
        double now=Time.realtimeSinceStartupAsDouble;
        // The first call of a window only sets its start time.
        if(frameCount==0&&performanceWindow==0)performanceWindow=now;
        double frame=Time.unscaledDeltaTime*1000.0;
        frameTotal+=frame;frameMax=Math.Max(frameMax,frame);frameCount++;
        // The window stays open until one real second has passed since its start.
        if(now-performanceWindow<1.0)return;
        string snapshots=snapshotCount>0?
            $"{snapshotTotal/snapshotCount:F1}/{snapshotMax:F1} ms ({snapshotCount} intervalos)":"sin intervalos";
        Debug.Log($"[PERF] cuadro promedio/máx {frameTotal/frameCount:F1}/{frameMax:F1} ms "+
            $"({frameCount} cuadros) | estados promedio/máx {snapshots}");

        // Extra probe logs run only under the QA company name, each behind its own command-line
        // switch.
        if(Application.companyName=="LanratixQA")
        {
            if(LocalAuthoritativeState?.hasWeaponHud==true&&Array.IndexOf(Environment.GetCommandLineArgs(),"-lanratix-qa-hud")>=0)
            {
                Debug.Log($"[QA-HUD] ammo={LocalAuthoritativeState.leftAmmo} reload={LocalAuthoritativeState.leftReload:F2} firing={LocalAuthoritativeState.leftFiring}");
            }
            if(Array.IndexOf(Environment.GetCommandLineArgs(),"-lanratix-qa-restoration")>=0)
            {
                VoladorFlight qaVolador=mode.Human?.Mech?.GetComponent<PlayerMechLoadout>()?.Volador;
                if(LocalAuthoritativeState?.slot==12&&LocalAuthoritativeState.flight!=null&&qaVolador!=null)
                {
                    Debug.Log($"[QA-VOLADOR] walking={qaVolador.WalkingVisual} airborne={LocalAuthoritativeState.flight.airborne} grounded={LocalAuthoritativeState.flight.grounded}");
                }
                if(LocalAuthoritativeState?.slot==2&&LocalAuthoritativeState.rock!=null)
                {
                    Debug.Log($"[QA-ROCK] ready={LocalAuthoritativeState.rockReady} rain={LocalAuthoritativeState.rockRain:F1} cooldown={LocalAuthoritativeState.rockCooldown:F1} visuals={remoteRockRain.Count}");
                }
            }
            if(Array.IndexOf(Environment.GetCommandLineArgs(),"-lanratix-qa-healing")>=0&&LocalAuthoritativeState!=null)
                Debug.Log($"[QA-SOPORTE] hp={LocalAuthoritativeState.hp} curando={RockHealingNotice.IsHealing(mode.Human.Mech)} turbo={LocalAuthoritativeState.turboFraction:F3} sprint={LocalAuthoritativeState.sprintBoosting}");
        }

        // Logs how far the authoritative local position moved since the previous window; the first
        // log reports 0 because there is no earlier position.
        if(LocalAuthoritativeState!=null)
        {
            Vector3 position=LocalAuthoritativeState.position;
            float movementSinceLastSecond=diagnosticPositionReady?Vector3.Distance(position,diagnosticPreviousPosition):0f;
            Debug.Log($"[MOVIMIENTO] tick={lastRemoteTick} posición={position:F2} "+
                $"desplazamiento={movementSinceLastSecond:F2}m HP={LocalAuthoritativeState.hp}");
            diagnosticPreviousPosition=position;diagnosticPositionReady=true;
        }
        performanceWindow=now;frameTotal=frameMax=snapshotTotal=snapshotMax=0;
        frameCount=snapshotCount=0;
    }
    /// <summary>
    /// Records the real time between applied snapshots in milliseconds; the first arrival only sets
    /// the baseline. For example, arrivals at 10.00 s and 10.62 s add 620 ms and also log a warning
    /// because it exceeds 500 ms.
    /// </summary>
    private void MeasureSnapshotArrival()
    {
        double now=Time.realtimeSinceStartupAsDouble;
        if(lastSnapshotArrival>0)
        {
            double interval=(now-lastSnapshotArrival)*1000;
            if(interval>500)Debug.Log($"[ESTADOS] ASUS intervalo={interval:F1}ms tick={lastRemoteTick} frame={Time.frameCount}");
            snapshotTotal+=interval;snapshotMax=Math.Max(snapshotMax,interval);snapshotCount++;
        }
        lastSnapshotArrival=now;
    }
    public int ActiveRemoteRocketCount=>remoteRockets.Count;

    /// <summary>
    /// Builds a projectile view for a pool key: kind 4, 3 and 2 come from their own factories,
    /// while 1 and 0 start as empty objects. Kind 1 gets the storm missile visual, and kind 0 gets
    /// a rocket body and twin visual shaped by the ice flag and energy.
    /// </summary>
    private RemoteRocketVisual CreateRocketVisual((int,bool,int) key)
    {
        GameObject root=key.Item1==4?ArcoSwarmVisual.CreateRemoteFlightVisual():
            key.Item1==3?NemesisFlightVisual.Create():
            key.Item1==2?ForjaProjectile.CreateFlightVisual():
            new GameObject(key.Item1==1?"Star Breaker · misil remoto":"Rocket Luncher · misil remoto");
        // Parented to this component without keeping world position, so the caller must place it.
        root.transform.SetParent(transform,false);
        if(key.Item1==1)StormMissile.AttachFlightVisual(root.transform);
        else if(key.Item1==0)
        {
            RocketFlightBody.Attach(root.transform,key.Item2);
            GemelasFlightVisual.Attach(root.transform,key.Item2,key.Item3,false);
        }
        return new RemoteRocketVisual()
        {
            root=root,key=key,trails=root.GetComponentsInChildren<TrailRenderer>(),
            particles=root.GetComponentsInChildren<ParticleSystem>()
        };
    }

    /// <summary>
    /// Runs over many frames after Initialize. It preloads HUD art and warms impact visuals one per
    /// frame, then prebuilds four inactive views per pool key. The keys are the four fixed kinds
    /// plus an ice and a non-ice rocket per energy, so three energies give 10 keys and 40 views,
    /// one per frame.
    /// </summary>
    private IEnumerator WarmRocketPool()
    {
        yield return SpecterAbilityHUD.Preload();
        yield return MechAbilityArtworkHUD.Preload();
        while(BastionImpactVisual.WarmOne())yield return null;
        // Without a graphics device only the preloads above run and no views are pooled.
        if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)yield break;
        KillStreakAnnouncement.Preload();
        List<(int,bool,int)> keys=new List<(int,bool,int)>{(1,false,0),(2,false,0),(3,false,0),(4,false,0)};
        foreach(int energy in WeaponCatalog.Energies)
        {
            keys.Add((0,false,energy));keys.Add((0,true,energy));
        }
        foreach(var key in keys)
        {
            if(!rocketPool.TryGetValue(key,out var bucket))rocketPool[key]=bucket=new Stack<RemoteRocketVisual>();
            for(int i=0;i<4;i++)
            {
                RemoteRocketVisual view=CreateRocketVisual(key);
                // Pooled views are stored stopped, cleared and inactive; ShowRemoteRockets clears
                // their trails and replays particles when it takes one out.
                foreach(ParticleSystem particles in view.particles)particles.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
                view.root.SetActive(false);
                bucket.Push(view);pooledRocketCount++;
                yield return null;
            }
        }
    }

    /// <summary>
    /// Latest snapshot entry for the local pilot, with HUD data merged in; null before the host
    /// confirms the initial deployment and after a reset.
    /// </summary>
    public BattleMechState LocalAuthoritativeState{get;private set;}
    /// <summary>
    /// Seconds since LocalAuthoritativeState was last replaced; never negative.
    /// </summary>
    public float LocalStateAge=>Mathf.Max(0,Time.unscaledTime-localStateReceivedAt);
    public bool HasDedicatedMatch=>dedicatedBattle&&enteredMatch!=null;
    /// <summary>
    /// True for a non-leader in the current match and for every player in a dedicated match,
    /// including the party leader, while the battle is active. Update uses it to choose the guest
    /// path.
    /// </summary>
    public bool IsGuestBattle=>enteredMatch!=null&&CurrentPartyBattle?.id==enteredMatch&&
        !string.IsNullOrEmpty(ownCode)&&(dedicatedBattle||feed.party_leader!=ownCode)&&
        mode!=null&&mode.IsBattleActive;
    /// <summary>
    /// Leaves the battle on the client side and stores the match as lastExitedMatch so Update won't
    /// prepare it again. It also clears rockets, drones, rock rain and the remote effect
    /// components.
    /// </summary>
    public void ResetLocalBattle()
    {
        if(enteredMatch!=null)lastExitedMatch=enteredMatch;
        enteredMatch=null;dedicatedBattle=false;LocalAuthoritativeState=null;
        RemoteClock=-1f;ShowRemoteRockets(null);ShowRemoteRepairDrones(null);
        foreach(RockStoneRain rain in remoteRockRain.Values)
        {
            if(rain!=null)Destroy(rain.gameObject);
        }
        remoteRockRain.Clear();
        GetComponent<AngelRemoteEffects>()?.Clear();
        GetComponent<RemoteEnergyWeapons>()?.Clear();
        GetComponent<RemoteVerticeShieldImpacts>()?.Clear();
        GetComponent<RemoteDamageHitFeedback>()?.Clear();
        ShowRemoteRepairDrones(null);
    }

    private BattleControls localBattleControls=new BattleControls();
    private int soloRequestedSlot=-1;

    /// <summary>
    /// Starts a solo match through the server. Without a token the slot and map are queued and sent
    /// after the join. The call is ignored while another social action is pending or a party match
    /// exists, and a party of two or more opens the party panel instead.
    /// </summary>
    public void RequestSoloBattle(int slot,int? selectedMap=null)
    {
        // The map is resolved now, so the queued and the sent request use the same choice.
        int map=selectedMap??(int)BattleMapRuntime.Resolve(BattleMapRuntime.Choice,new System.Random());
        if(Application.companyName=="LanratixQA"&&Array.IndexOf(Environment.GetCommandLineArgs(),
            "-lanratix-qa-restoration")>=0)map=0;
        open=true;partyOpen=false;connectionLoadingSince=Time.unscaledTime;
        if(string.IsNullOrEmpty(token))
        {
            queuedSoloSlot=slot;queuedSoloMap=map;
            status="Conectando automáticamente para preparar la partida…";nextPoll=0;
            return;
        }
        // The automatic join/poll exchange owns the request while another one is
        // running. Do not interrupt it: a party match may arrive on that response.
        if(action!=null||CurrentPartyBattle!=null)return;
        if((feed.party_members?.Length??0)>1){partyOpen=true;return;}
        // The slot is kept in soloRequestedSlot so PrepareSharedBattle can prefer it once the
        // server's ticket arrives.
        soloRequestedSlot=slot;requestedMap=map;QueueSocial("solo_start","");
    }

    /// <summary>
    /// Clears movement and every held or latched button so the next send carries no held input; aim
    /// and the proposed targets stay as they were.
    /// </summary>
    public void ReleaseGuestHeldInputs()
    {
        localBattleControls.movement=Vector2.zero;
        localBattleControls.fireLeft=localBattleControls.fireRight=false;
        localBattleControls.reloadLeft=localBattleControls.reloadRight=false;
        localBattleControls.abilityPressed=localBattleControls.abilityHeld=localBattleControls.sprintHeld=false;
    }

    private int localAbilitySequence;
    private bool guestInitialDeploymentConfirmed;
    private HangarGeneralChat.BattleMechState[] previousMechs;

    /// <summary>
    /// Records one frame of guest input into the pending controls. Movement, aim and held flags are
    /// overwritten, while fire, reload and ability presses are ORed so a press between two 50 ms
    /// sends is not lost. Each press also adds one to localAbilitySequence, which is sent as
    /// abilitySequence.
    /// </summary>
    public void CaptureGuestControls(Vector2 movement,Vector3 aim,Vector3 aimPoint,bool left,bool right,bool reloadLeft,bool reloadRight,bool abilityPressed,bool abilityHeld,bool sprintHeld)
    {
        localBattleControls.movement=movement;localBattleControls.sprintHeld=sprintHeld;localBattleControls.aim=aim;
        localBattleControls.aimPoint=aimPoint;localBattleControls.hasAimPoint=true;
        localBattleControls.fireLeft|=left;localBattleControls.fireRight|=right;
        localBattleControls.reloadLeft|=reloadLeft;localBattleControls.reloadRight|=reloadRight;
        localBattleControls.abilityPressed|=abilityPressed;
        if(abilityPressed)localAbilitySequence++;
        localBattleControls.abilityHeld=abilityHeld;
    }
    /// <summary>
    /// Proposes a guided target as a pilot index plus one; a null or unknown target still sets
    /// hasGuidedTarget but sends index 0 and deployment 0.
    /// </summary>
    public void ProposeGuidedTarget(PracticeTarget target)
    {
        localBattleControls.hasGuidedTarget=true;
        int targetIndex=target?.Pilot==null?-1:mode.Pilots.IndexOf(target.Pilot);
        localBattleControls.guidedTarget=targetIndex+1;
        localBattleControls.guidedDeployment=target?.DeploymentId??0;
    }
    /// <summary>
    /// The arc target is an index into energyActors, the last snapshot's mech order, not into
    /// mode.Pilots; a target not found there sends 0 for index and deployment.
    /// </summary>
    public void ProposeArcTarget(PracticeTarget target)
    {
        localBattleControls.hasArcTarget=true;int actorIndex=target!=null&&energyActors!=null
            ?Array.IndexOf(energyActors,target):-1;
        localBattleControls.arcTarget=actorIndex+1;
        localBattleControls.arcDeployment=actorIndex>=0?target.DeploymentId:0;
    }
    /// <summary>
    /// Unlike the guided and arc proposals, an unknown repair target leaves the previous values
    /// untouched.
    /// </summary>
    public void ProposeRepairTarget(PracticeTarget target)
    {
        if(target?.Pilot==null)return;int targetIndex=mode.Pilots.IndexOf(target.Pilot);
        if(targetIndex<0)return;
        localBattleControls.repairTarget=targetIndex+1;
        localBattleControls.repairDeployment=target.DeploymentId;
    }

    /// <summary>
    /// Both values go one-based so 0 means none (slot 0 is sent as 1); clearing nextBattleFrame
    /// makes the next guest update send them at once.
    /// </summary>
    public void RequestGuestDeployment(int slot,int beaconIndex)
    {
        localBattleControls.reserve=slot+1;
        localBattleControls.beacon=beaconIndex+1;
        nextBattleFrame=0;
    }

    /// <summary>
    /// Returns null for both a missing ticket and one with an empty id, so callers can compare ids.
    /// </summary>
    public BattleTicket CurrentPartyBattle=>string.IsNullOrEmpty(feed.party_match?.id)?null:feed.party_match;

    /// <summary>
    /// The three battle calls differ only in their packet; ExchangeBattle sends each one and passes
    /// the reply or null to the callback.
    /// </summary>
    public IEnumerator ReadyForBattle(string matchId,Action<BattleReply> completed)
    {
        return ExchangeBattle(matchId,new ReadyPacket()
        {match_id=matchId,ready=true,loadout=JsonUtility.ToJson(mode.Hangar)},completed);
    }

    public IEnumerator SendBattleControls(string matchId,int sequence,BattleControls controls,Action<BattleReply> completed)
    {
        return ExchangeBattle(matchId,new InputPacket(){match_id=matchId,input_sequence=sequence,input=controls},completed);
    }

    public IEnumerator PublishBattleState(string matchId,int tick,BattleSnapshot snapshot,Action<BattleReply> completed)
    {
        return ExchangeBattle(matchId,new SnapshotPacket()
        {match_id=matchId,tick=tick,snapshot=snapshot},completed);
    }

    private DedicatedBattleNetcode battleNetcode;

    /// <summary>
    /// Sends a battle packet only if a token exists, matchId is still the current party match and
    /// the address is an absolute http or https URI; otherwise it reports null at once. The
    /// transport object is created on first use and reused after that.
    /// </summary>
    private IEnumerator ExchangeBattle(string matchId,object packet,Action<BattleReply> completed)
    {
        Uri uri=null;
        if(string.IsNullOrEmpty(token)||CurrentPartyBattle?.id!=matchId||
            !Uri.TryCreate(address,UriKind.Absolute,out uri)||
            uri.Scheme!=Uri.UriSchemeHttp&&uri.Scheme!=Uri.UriSchemeHttps)
        {
            completed(null);yield break;
        }
        if(battleNetcode==null)
        {
            GameObject transport=new GameObject("Netcode de combate");
            battleNetcode=transport.AddComponent<DedicatedBattleNetcode>();
        }
        yield return battleNetcode.Exchange(uri.Host,token,JsonUtility.ToJson(packet),(code,body)=>
            {
                // Status 410 for the entered match means the server closed it, so the client goes
                // back to the workshop.
                if(code==410&&enteredMatch==matchId)
                {
                    mode.ReturnToWorkshop();status="La partida se cerró.";
                }
                // Only a 200 reply with a body is parsed; every other status and an empty body
                // give the callback null.
                completed(code==200&&!string.IsNullOrEmpty(body)?
                    JsonUtility.FromJson<BattleReply>(body):null);
            });
    }

    /// <summary>
    /// Sets up the client for its owner. Battle-worker runs return before mode is set, so the
    /// component stays idle. QA switches can disable it, run the solo check, or set a test pilot
    /// and server. A normal run loads or creates a stable identity and the server address and
    /// schedules an immediate poll.
    /// </summary>
    public void Initialize(BeaconMode owner)
    {
        if(Array.IndexOf(Environment.GetCommandLineArgs(),"-lanratix-battle-worker")>=0)return;
        if(Application.companyName=="LanratixQA"&&Array.IndexOf(Environment.GetCommandLineArgs(),"-lanratix-qa-pooling")>=0)
        {
            enabled=false;
            return;
        }
        mode=owner;StartCoroutine(WarmRocketPool());
        if(Application.companyName=="LanratixQA"&&Array.IndexOf(Environment.GetCommandLineArgs(),"-lanratix-qa-solo")>=0)
        {
            enabled=false;
            StartCoroutine(CheckSoloBattle());
            return;
        }
        if(Application.companyName=="LanratixQA")
        {
            string[] qaArgs=Environment.GetCommandLineArgs();
            int pilotIndex=Array.IndexOf(qaArgs,"-lanratix-qa-pilot");
            int serverIndex=Array.IndexOf(qaArgs,"-lanratix-qa-server");
            if(pilotIndex>=0&&pilotIndex+1<qaArgs.Length&&
                serverIndex>=0&&serverIndex+1<qaArgs.Length)
            {
                // QA pilots use a fixed identity built from the pilot argument and skip the stored
                // identity and the stored address below.
                identity="QA-"+qaArgs[pilotIndex+1];
                address=qaArgs[serverIndex+1];
                driveTestGuest=Array.IndexOf(qaArgs,"-lanratix-qa-drive-guest")>=0;
                int screenshotIndex=Array.IndexOf(qaArgs,"-lanratix-qa-screenshot");
                if(screenshotIndex>=0&&screenshotIndex+1<qaArgs.Length)
                    testScreenshot=qaArgs[screenshotIndex+1];
                int weaponIndex=Array.IndexOf(qaArgs,"-lanratix-qa-weapon");
                string qaWeapon=weaponIndex>=0&&weaponIndex+1<qaArgs.Length
                    ?qaArgs[weaponIndex+1]:null;
                mode.ConfigureSharedBattleTestPilot(qaArgs[pilotIndex+1],qaWeapon);
                if(Array.IndexOf(qaArgs,"-lanratix-qa-queued-solo")>=0)
                    RequestSoloBattle(mode.Hangar.MostUsedAvailable(),null);
                return;
            }
        }
        // A stable local identity lets the chat server restore the same profile
        // and friends even when the temporary token changes.
        identity=PlayerPrefs.GetString("Lanratix.SocialIdentity","");
        if(string.IsNullOrEmpty(identity))
        {
            // Two GUIDs in N format give a 64-character hex identity, created once and kept in
            // PlayerPrefs.
            identity=Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString("Lanratix.SocialIdentity",identity);PlayerPrefs.Save();
        }
        address=SocialConnectionPolicy.Address(PlayerPrefs.GetString(AddressKey,"http://192.168.16.110:8765"));
        GoogleAccountMenu.Attach(mode,address);
        nextPoll=0;
        status="Conectando automáticamente al servidor…";
    }

    /// <summary>
    /// QA solo check: starts a hangar battle, holds W for three real seconds through a virtual
    /// keyboard, and passes only if the player moved more than 0.5 m and at least one living bot
    /// moved more than 0.5 m. It quits with 2 if no slot is available, 3 if the battle did not
    /// start within 20 s, then 0 on pass or 4 on fail.
    /// </summary>
    private IEnumerator CheckSoloBattle()
    {
        // Waits one frame before the hangar is used.
        yield return null;
        int slot=mode.Hangar.MostUsedAvailable();
        if(slot<0){Application.Quit(2);yield break;}
        mode.BeginHangarBattle(slot);
        mode.EntryIntro?.Skip();
        mode.ChooseInitialMech(slot);
        float deadline=Time.realtimeSinceStartup+20f;
        while(!mode.IsBattleActive&&Time.realtimeSinceStartup<deadline)yield return null;
        if(!mode.IsBattleActive){Application.Quit(3);yield break;}

        UnityEngine.InputSystem.Keyboard keyboard=
            UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
        Vector3 initial=mode.Human.Mech.transform.position;
        List<PilotState> bots=mode.Pilots.FindAll(p=>!p.IsHuman&&p.Mech.IsAlive);
        List<Vector3> positions=bots.ConvertAll(p=>p.Mech.transform.position);
        UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard,
            new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.W));
        yield return new WaitForSecondsRealtime(3f);
        UnityEngine.InputSystem.InputSystem.RemoveDevice(keyboard);
        float movement=Vector3.Distance(initial,mode.Human.Mech.transform.position);
        int aiMoved=0;
        for(int i=0;i<bots.Count;i++)
        {
            if(Vector3.Distance(positions[i],bots[i].Mech.transform.position)>.5f)aiMoved++;
        }
        bool passed=movement>.5f&&aiMoved>0;
        Debug.Log($"QA INDIVIDUAL: {(passed?"PASS":"FAIL")} · Boss {movement:F2} m · bots {aiMoved}/{bots.Count}");
        Application.Quit(passed?0:4);
    }

    /// <summary>
    /// Regaining focus forces an immediate poll so the chat catches up.
    /// </summary>
    private void OnApplicationFocus(bool focused)
    {
        if(focused&&mode!=null)nextPoll=0;
    }

    /// <summary>
    /// Each frame picks the battle path or the workshop path. With the workshop closed it runs the
    /// hosted or guest battle and keeps polling chat on its own timer. With the workshop open it
    /// first finalizes a match just left, then either prepares a new party match or polls.
    /// </summary>
    private void Update()
    {
        if(mode==null)return;
        // A token from another account is dropped, so the next Exchange joins again with the
        // current account.
        if(!string.IsNullOrEmpty(token)&&joinedGoogleAccount!=GoogleAccountMenu.Instance?.User?.id)
        {
            token=null;ownCode=null;
        }

        if(IsGuestBattle&&mode.IsBattleActive&&!mode.Finished)MeasureBattleFrame();
        if(!mode.WorkshopOpen)
        {
            open=false;
            // QA screenshot once the battle shows real data. In a dedicated match that means the
            // starter ability is active and the left magazine is partly spent; otherwise the
            // leader needs guest inputs and a guest needs a snapshot.
            if(!testScreenshotTaken&&!string.IsNullOrEmpty(testScreenshot)&&mode.IsBattleActive&&
                (dedicatedBattle?(LocalAuthoritativeState!=null&&LocalAuthoritativeState.starterAbilityActive&&
                    LocalAuthoritativeState.leftAmmo>=0&&
                    LocalAuthoritativeState.leftAmmo<(mode.Arena.Loadout.Sides.Spec(0)?.MagazineSize??0)):
                    (feed.party_leader==ownCode?hostedInputs.Length>0:lastRemoteTick>=0)))
            {
                testScreenshotTaken=true;ScreenCapture.CaptureScreenshot(testScreenshot);
            }
            // Only the leader of a non-dedicated current match hosts, and it keeps hosting after
            // the match finishes so the final result is still published.
            if((mode.IsBattleActive||mode.Finished)&&CurrentPartyBattle?.id==enteredMatch&&CurrentPartyBattle!=null&&
                !dedicatedBattle&&feed.party_leader==ownCode)UpdateHostedBattle();
            else if(IsGuestBattle&&!mode.Finished)UpdateGuestBattle();
            if(!busy&&Time.unscaledTime>=nextPoll)StartCoroutine(Exchange());
            return;
        }
        if(keyboard!=null&&keyboard.status!=TouchScreenKeyboard.Status.Visible)
        {
            if(keyboard.status==TouchScreenKeyboard.Status.Done)draft=keyboard.text;
            keyboard=null;
        }
        // Workshop side: wait for the poll timer and for any request in flight.
        if(busy||Time.unscaledTime<nextPoll)return;

        // Back in the workshop after a match: the leader queues party_finish unless another action
        // is pending, and remote pilots and rockets are cleared.
        if(enteredMatch!=null)
        {
            if(CurrentPartyBattle?.id==enteredMatch&&feed.party_leader==ownCode&&action==null)QueueSocial("party_finish","");
            mode.ClearRemotePartyPilots();ShowRemoteRockets(null);
            lastExitedMatch=enteredMatch;
            enteredMatch=null;
        }
        // A new ticket starts preparation unless party_finish is still pending or the ticket is
        // the match just left.
        if((CurrentPartyBattle!=null)&&action!="party_finish"
            &&enteredMatch!=CurrentPartyBattle.id
            &&CurrentPartyBattle.id!=lastExitedMatch)
        {
            PrepareSharedBattle(CurrentPartyBattle);return;
        }
        StartCoroutine(Exchange());
    }

    /// <summary>
    /// Picks the local slot, preferring the solo-requested one if it is combat ready, and sends a
    /// ready packet while holding the chat poll. If the reply starts the match more than 0.25 s
    /// later, the callback returns and Update sends ready again about 0.25 s later. For example,
    /// starts_in 1.5 waits, while 0.2 builds the arena.
    /// </summary>
    private void PrepareSharedBattle(BattleTicket ticket)
    {
        int localSlot=mode.Hangar.MostUsedAvailable(soloRequestedSlot);
        if(soloRequestedSlot>=0&&mode.Hangar.CombatReady(soloRequestedSlot))localSlot=soloRequestedSlot;
        // With no usable slot nothing is sent; Update tries again on later frames.
        if(localSlot<0)return;
        // Keep the chat poll idle while the ready request is in flight.
        busy=true;
        StartCoroutine(ReadyForBattle(ticket.id,reply=>
        {
            busy=false;nextPoll=Time.unscaledTime+.25f;
            if(reply?.loadouts==null||reply.starts_in<0||reply.starts_in>.25f)return;
            if(reply.dedicated)mode.Arena.EnsureDedicatedAlly();
            // Every party participant adopts its authoritative server loadout
            // before the arena is built.
            foreach(BattleLoadout loadout in reply.loadouts)
            {
                // Outside a dedicated match the local pilot keeps its own loadout; a dedicated
                // match assigns every listed loadout, including the local one.
                if(loadout.pilot==ownCode&&!reply.dedicated)continue;
                HangarProfile profile=JsonUtility.FromJson<HangarProfile>(loadout.profile);
                // If any loadout can't be assigned the match is not entered, and enteredMatch
                // stays null.
                if(!mode.TryAssignRemotePartyPilot(loadout.pilot,PilotName(loadout.pilot),profile,out _))
                {status="No se pudo asignar el equipamiento del grupo.";return;}
            }
            // Every per-match counter and cache is reset before the arena is built, so a new match
            // with ids starting from 1 is not dropped by old last* values.
            enteredMatch=ticket.id;soloRequestedSlot=-1;dedicatedBattle=reply.dedicated;
            lastRemoteTick=-1;performanceWindow=lastSnapshotArrival=0;
            frameTotal=frameMax=snapshotTotal=snapshotMax=0;
            snapshotCount=frameCount=0;guestInitialDeploymentConfirmed=false;previousMechs=null;
            testScreenshotTaken=false;RemoteClock=-1;LocalAuthoritativeState=null;
            inputSequence=battleTick=nextBattleOrder=localAbilitySequence=0;
            battleOrders.Clear();nextImpact=lastImpact=lastKill=lastHeal=0;
            GetComponent<RemoteVerticeShieldImpacts>()?.Clear();
            GetComponent<RemoteDamageHitFeedback>()?.Clear();
            lastBotLoadoutRevision=0;impacts.Clear();
            hostedInputs=Array.Empty<BattleInput>();
            partyOpen=open=false;
            mode.BeginHangarBattle(localSlot,(BattleMapId)ticket.map_id);
        }));
    }

    /// <summary>
    /// Guest loop: logs when no snapshot has come for over two seconds (at most every five), then
    /// sends the latched controls at most every 50 ms, one request at a time. Each send swaps in a
    /// fresh controls object so the captured presses belong to one send only.
    /// </summary>
    private void UpdateGuestBattle()
    {
        if(lastSnapshotArrival>0&&Time.realtimeSinceStartupAsDouble-lastSnapshotArrival>2.0&&
            Time.unscaledTime>=nextStaleStateLog)
        {
            nextStaleStateLog=Time.unscaledTime+5f;
            Debug.LogWarning($"[RED] Estado estancado tick={lastRemoteTick} sin estado nuevo="+
                $"{Time.realtimeSinceStartupAsDouble-lastSnapshotArrival:F1}s foco={Application.isFocused} "+
                $"intercambioPendiente={battleExchangeBusy}");
        }
        if(battleExchangeBusy||Time.unscaledTime<nextBattleFrame)return;
        nextBattleFrame=Time.unscaledTime+.05f;battleExchangeBusy=true;
        BattleControls controls=localBattleControls;localBattleControls=new BattleControls();
        controls.orders=battleOrders.Count>0?battleOrders.ToArray():null;
        controls.abilitySequence=localAbilitySequence;controls.killAck=lastKill;
        controls.botLoadoutAck=lastBotLoadoutRevision;controls.initialSlot=mode.ConfirmedInitialSlot+1;
        // Aim is sent as zero until the host confirms the first deployment and while the local
        // mech is dead.
        if(!guestInitialDeploymentConfirmed||!mode.Human.Mech.IsAlive)
        {
            controls.aim=Vector3.zero;controls.hasAimPoint=false;
        }
        // QA driving: walk forward, fire left from input 15 (stopping at 200 when the HUD switch
        // is set), press the ability at input 25, and aim at the nearest targetable enemy.
        if(driveTestGuest&&mode.Human?.Mech!=null)
        {
            controls.movement=Vector2.up;controls.aim=mode.Human.Mech.transform.forward;
            controls.fireLeft=inputSequence>=15&&(Array.IndexOf(
                Environment.GetCommandLineArgs(),"-lanratix-qa-hud")<0||inputSequence<200);
            controls.abilityPressed=inputSequence==25;
            if(inputSequence>=25)controls.abilitySequence=1;
            if(Application.companyName=="LanratixQA"&&Array.IndexOf(
                Environment.GetCommandLineArgs(),"-lanratix-qa-restoration")>=0&&inputSequence>=400)
                controls.abilitySequence=2;
            PracticeTarget drivenEnemy=null;float drivenDistance=float.MaxValue;
            foreach(PilotState candidate in mode.Pilots)
            {
                if(candidate.Team==mode.Human.Team||candidate.Mech==null||!candidate.Mech.IsTargetable)continue;
                // Squared distance is enough to find the nearest enemy.
                float distance=(candidate.Mech.transform.position-mode.Human.Mech.transform.position).sqrMagnitude;
                if(distance>=drivenDistance)continue;
                drivenEnemy=candidate.Mech;drivenDistance=distance;
            }
            if(drivenEnemy!=null&&Application.companyName=="LanratixQA")
            {
                if(mode.Human.Mech.GetComponent<PlayerMechLoadout>()?.Sides.HasGuided==true)
                {
                    controls.movement=Vector2.zero;controls.hasGuidedTarget=true;
                    controls.guidedTarget=mode.Pilots.IndexOf(drivenEnemy.Pilot)+1;
                    controls.guidedDeployment=drivenEnemy.DeploymentId;
                }
            }
            if(drivenEnemy!=null)
            {
                controls.aimPoint=GemelasTargetLock.Centre(drivenEnemy);
                // Aim runs from a point 2.25 m above the mech to the enemy's lock centre.
                controls.aim=(controls.aimPoint-mode.Human.Mech.transform.position-
                    Vector3.up*2.25f).normalized;controls.hasAimPoint=true;
            }
        }
        // The match id is taken now, so ExchangeBattle refuses the send if the ticket changes
        // before it runs.
        string controlMatchId=CurrentPartyBattle.id;
        StartCoroutine(SendBattleControls(controlMatchId,++inputSequence,controls,ReceiveGuestState));
    }

    /// <summary>
    /// Applies one snapshot. Replies that are null or not newer than lastRemoteTick are dropped, so
    /// a reply that arrives late cannot roll state back. It then applies scores, objectives,
    /// projectiles, drones, new kills and impacts, each mech, the remote effect components, heals
    /// and the result.
    /// </summary>
    private void ReceiveGuestState(BattleReply reply)
    {
        battleExchangeBusy=false;
        // The busy flag clears even for a dropped reply, so the next send can go.
        if(reply?.snapshot==null||reply.tick<=lastRemoteTick)return;
        lastRemoteTick=reply.tick;
        MeasureSnapshotArrival();
        BattleSnapshot snapshot=reply.snapshot;
        RemoteClock=snapshot.clock;
        mode.BlueScore=snapshot.blue;mode.RedScore=snapshot.red;
        mode.ApplyRemoteObjectives(snapshot.beacons);
        ShowRemoteRockets(snapshot.rockets);
        ShowRemoteRepairDrones(snapshot.repairDrones);
        foreach(BattleKill kill in snapshot.kills??Array.Empty<BattleKill>())
        {
            if(kill.id<=lastKill)continue;
            lastKill=kill.id;
            if(kill.pilot==ownCode)KillStreakAnnouncement.Show(kill.streak);
        }
        // An impact id at or below lastImpact was already shown, since each snapshot repeats the
        // leader's whole impact queue.
        foreach(BattleImpact impact in snapshot.impacts??Array.Empty<BattleImpact>())
        {
            if(impact.id<=lastImpact)continue;
            lastImpact=impact.id;
            if(impact.nemesis)NemesisDartEffects.Explosion(impact.point);
            else if(impact.arco)ArcoImpactCloud.Show(impact.point,impact.radius);
            else if(impact.bastion)Bastion.RemoteImpact(impact.point);
            else if(impact.forja)ForjaProjectile.ShowImpact(impact.point);
            else if(impact.starBreaker)StarBreakerNanobotCloud.ShowImpact(impact.point,impact.radius,900);
            else RocketLuncherProjectile.ShowImpact(impact.point,impact.ice,impact.radius);
        }
        BattleMechState[] mechs=snapshot.mechs;
        if(mechs==null)return;
        // The array is reused when the mech count is unchanged and cleared, so slots for skipped
        // mechs stay null.
        if(energyActors==null||energyActors.Length!=mechs.Length)energyActors=new PracticeTarget[mechs.Length];
        else Array.Clear(energyActors,0,energyActors.Length);
        for(int i=0;i<mechs.Length;i++)
        {
            BattleMechState state=mechs[i];
            if(state==null)continue;
            PilotState pilot=null;
            // Pilots with a code are matched by code (ownCode means the local human); entries
            // without a code are bots matched by index, but only when that index holds a
            // non-human, non-party pilot.
            if(!string.IsNullOrEmpty(state.pilot))
            {
                foreach(PilotState candidate in mode.Pilots)
                {
                    if((candidate.IsHuman?ownCode:candidate.RemotePilotCode)!=state.pilot)continue;
                    pilot=state.pilot==ownCode?mode.Human:candidate;break;
                }
            }
            else if(i<mode.Pilots.Count&&!mode.Pilots[i].IsHuman&&!mode.Pilots[i].IsRemotePartyMember)pilot=mode.Pilots[i];
            bool local=pilot==mode.Human;
            // The local Mech waits until the host confirms the initial deployment.
            if(local&&(state.slot<0||!guestInitialDeploymentConfirmed&&state.slot!=mode.ConfirmedInitialSlot))continue;
            if(local&&!guestInitialDeploymentConfirmed)
            {
                guestInitialDeploymentConfirmed=true;
                Debug.Log("Partida de grupo: despliegue inicial confirmado por el anfitrión · "+HangarWorkshop.MechName(state.slot));
            }
            // A living local mech whose deployment id differs from the last state counts as a
            // redeploy; the first applied state also counts because the previous state is null.
            bool redeployed=local&&state.hp>0&&(LocalAuthoritativeState==null||LocalAuthoritativeState.deployment!=state.deployment);
            if(pilot!=null&&!local&&!pilot.IsRemotePartyMember&&!string.IsNullOrEmpty(state.botName))pilot.Name=state.botName;
            if(local)
            {
                LocalAuthoritativeState=state;localStateReceivedAt=Time.unscaledTime;
                BattleWeaponHud hud=Array.Find(snapshot.weaponHud??Array.Empty<BattleWeaponHud>(),
                    item=>item!=null&&item.pilot==ownCode&&item.deployment==state.deployment);
                if(hud!=null)
                {
                    state.hasWeaponHud=true;state.hasSprintState=hud.hasSprintState;
                    state.turboFraction=hud.turboFraction;state.sprintBoosting=hud.sprintBoosting;
                    state.forjaState=hud.forjaState;
                    // A guided shot is confirmed only when the HUD is firing in forja state 2 and
                    // the one-based target still names a pilot on the same deployment.
                    if(hud.forjaState==2&&(hud.leftFiring||hud.rightFiring)&&
                        hud.guidedTarget>0&&hud.guidedTarget<=mode.Pilots.Count)
                    {
                        PracticeTarget locked=mode.Pilots[hud.guidedTarget-1].Mech;
                        if(locked!=null&&locked.DeploymentId==hud.guidedDeployment)
                            mode.Human.Mech.GetComponent<GemelasTargetLock>()?.ConfirmShot(locked);
                    }
                    state.leftAmmo=hud.leftAmmo;state.rightAmmo=hud.rightAmmo;
                    state.leftReload=hud.leftReload;state.rightReload=hud.rightReload;
                    state.leftPrisma=hud.leftPrisma;state.rightPrisma=hud.rightPrisma;
                    state.leftFiring=hud.leftFiring;state.rightFiring=hud.rightFiring;
                    WeaponReadyAudio.Observe(state);
                }
            }
            bool weaponsChanged=false;
            // A bot loadout must match index, deployment and slot, so a loadout for an earlier
            // life is not applied to the current mech.
            if(pilot!=null&&!pilot.IsHuman&&!pilot.IsRemotePartyMember&&snapshot.botLoadouts!=null)
            {
                BattleBotLoadout loadout=Array.Find(snapshot.botLoadouts,item=>item.index==i&&
                    item.deployment==state.deployment&&item.weapons?.Slot==state.slot);
                if(loadout!=null)
                {
                    loadout.Prepare(pilot);
                    state.mountedWeapons=loadout.weapons;state.botName=loadout.name;
                    if(!string.IsNullOrEmpty(loadout.name))pilot.Name=loadout.name;
                }
            }
            // Remote weapons are previewed on the pilot's profile only when they differ from it
            // and the state is for the current deployment or a newer one.
            if(pilot!=null&&!local&&pilot.Mech!=null&&state.mountedWeapons!=null&&
                state.mountedWeapons.Slot==state.slot&&state.deployment>=pilot.Mech.DeploymentId)
            {
                HangarProfile profile=pilot.Profile;
                ArmoryEntry left=state.mountedWeapons.Left?.Entry;
                ArmoryEntry right=state.mountedWeapons.Right?.Entry;
                weaponsChanged=!HangarProfile.SameWeapon(profile.SideWeapon(state.slot,0),left)||
                    !HangarProfile.SameWeapon(profile.SideWeapon(state.slot,1),right);
                if(weaponsChanged)
                {
                    profile.PreviewSide(state.slot,0,left);profile.PreviewSide(state.slot,1,right);
                }
            }
            // Bot aim goes to the mech only for non-local entries that carry one; for the local
            // pilot it is always null.
            pilot?.Mech?.ApplyRemoteBattleState(state.deployment,state.slot,state.hp,state.maximum,
                state.position,state.facing,snapshot.serverTime,weaponsChanged,
                local||!state.hasBotAim?null:(Quaternion?)state.botAim);
            energyActors[i]=pilot?.Mech;
            if(redeployed)mode.ConfirmDedicatedPlayerDeployment(state.slot,state.facing);
            PracticeTarget mech=pilot?.Mech;
            if(mech!=null)
            {
                FrozenStatusIcon.ApplyRemote(mech,state.hp>0&&state.frozen);
                ArcStatusIcon.ApplyRemote(mech,state.hp>0?state.arcEffect:0f);
                StarBreakerStatusIcon.ApplyRemote(mech,state.hp>0?state.starEffect:0f);
                HealingStatusIcon.ApplyRemote(mech,state.hp>0?state.healingEffect:0f);
                OverheatStatusIcon.ApplyRemotePlasma(mech,state.hp>0?state.forjaHeat:0f);
            }
            // Rock state comes nested and is copied into the flat fields; rain is created once
            // while the mech lives and has rain left, and removed otherwise.
            if(state.slot==2&&state.rock!=null&&mech!=null)
            {
                RockHealingNotice.ApplyRemoteState(mech,state.hp>0&&state.rock.healing);
                state.rockReady=state.rock.ready;state.rockDashing=state.rock.dashing;
                state.rockTravelled=state.rock.travelled;state.rockCooldown=state.rock.cooldown;
                state.rockRain=state.rock.rain;state.rockRainOrigin=state.rock.rainOrigin;
                remoteRockRain.TryGetValue(mech,out RockStoneRain rain);
                if(state.hp>0&&state.rock.rain>0f)
                {
                    if(rain==null)remoteRockRain[mech]=RockStoneRain.Create(mech,state.rock.rainOrigin,state.rock.rain);
                }
                else if(remoteRockRain.Remove(mech)&&rain!=null)Destroy(rain.gameObject);
            }
            if(state.flight!=null&&state.slot==12&&mech!=null)
                mech.GetComponent<PlayerMechLoadout>()?.Volador?.ApplyRemoteFlightPose(state.flight.airborne,state.flight.grounded);
            // The ability presentations below require the mech's deployment to equal the state's,
            // so data from an earlier life does not reach a fresh mech.
            if(state.slot==11&&state.vertice!=null&&mech!=null&&mech.DeploymentId==state.deployment)
                state.vertice.Apply(state,mech.GetComponent<PlayerMechLoadout>()?.Vertice);
            if(state.slot==5&&state.thrust!=null&&mech!=null&&mech.DeploymentId==state.deployment)
            {
                (mech.TryGetComponent(out CometaFlight cometaFlight) ? cometaFlight : mech.gameObject.AddComponent<CometaFlight>()).ApplyRemotePresentation(
                    state.hp>0&&state.thrust.airborne,state.hp>0&&state.thrust.thrusting,
                    state.thrust.fill,state.thrust.remaining,state.thrust.direction);
            }
            if(state.slot==9&&mech!=null&&mech.DeploymentId==state.deployment)
                mech.GetComponent<RelevoAbility>()?.ApplyRemotePresentation(state.hp>0?state.relevoCharges:0,state.hp>0&&state.relevoReady);
            if(mech!=null&&mech.DeploymentId==state.deployment)
            {
                bool cloaked=state.slot==7&&state.hp>0&&state.starterAbilityActive;
                DepredadorCloakVisual cloak=mech.GetComponent<DepredadorCloakVisual>();
                if(cloaked&&cloak==null)cloak=mech.gameObject.AddComponent<DepredadorCloakVisual>();
                cloak?.ApplyRemoteState(cloaked,mode);
                if(state.hasWeaponHud)
                {
                    SideArmoryWeapon sides=mech.GetComponent<PlayerMechLoadout>()?.Sides;
                    sides?.ShowRemoteLoadedAmmo(0,state.leftAmmo);
                    sides?.ShowRemoteLoadedAmmo(1,state.rightAmmo);
                }
                mech.GetComponent<DeathAngelAbility>()?.ApplyRemotePresentation(state.hp>0&&state.angelAbilityActive);
            }
            // Minimal snapshots skip these extra effects.
            if(!snapshot.minimal)
            {
                if(mech!=null&&mech.DeploymentId==state.deployment)
                {
                    if(state.slot==2)mech.ApplyRemoteFrost(state.hp>0?state.rockChillRemaining:0f,state.rockColdStacks);
                    if(!(state.slot==2&&state.hp>0&&state.rockRain>0f)&&
                        remoteRockRain.Remove(mech,out RockStoneRain oldRain)&&oldRain!=null)Destroy(oldRain.gameObject);
                    bool cloaked=state.slot==7&&state.hp>0&&state.starterAbilityActive;
                    DepredadorCloakVisual cloak=mech.GetComponent<DepredadorCloakVisual>();
                    if(cloaked&&cloak==null)cloak=mech.gameObject.AddComponent<DepredadorCloakVisual>();
                    cloak?.ApplyRemoteState(cloaked,mode);
                }
                if(mech!=null&&state.slot==11&&state.hp>0)
                    mech.GetComponent<PlayerMechLoadout>()?.Vertice?.ApplyRemoteFlightState(
                        state.verticeFlying||state.verticeLanding,state.verticeShield);
                if(state.hasVoladorPose&&state.slot==12&&state.hp>0&&mech!=null&&mech.DeploymentId==state.deployment)
                    mech.GetComponent<PlayerMechLoadout>()?.Volador?.ApplyRemoteFlightPose(state.voladorAirborne,state.voladorGrounded);
                // A muzzle flash shows when a side's ammo drops between two snapshots of the same
                // deployment, for example 12 to 11; a negative value shows nothing.
                if(mech!=null&&previousMechs!=null&&i<previousMechs.Length)
                {
                    BattleMechState previous=previousMechs[i];
                    if(previous!=null&&previous.deployment==state.deployment)
                    {
                        SideArmoryWeapon sides=mech.GetComponent<SideArmoryWeapon>();
                        if(state.leftAmmo>=0&&state.leftAmmo<previous.leftAmmo)sides?.ShowRemoteMuzzleFlash(0);
                        if(state.rightAmmo>=0&&state.rightAmmo<previous.rightAmmo)sides?.ShowRemoteMuzzleFlash(1);
                    }
                }
            }
            // The destroyed list is taken only when it has 13 entries.
            if(pilot!=null&&state.destroyed?.Length==13)pilot.Destroyed=state.destroyed;
        }
        // The revision goes back to the server as botLoadoutAck in the next control send.
        if(snapshot.botLoadouts!=null)lastBotLoadoutRevision=snapshot.botLoadoutRevision;
        (TryGetComponent(out AngelRemoteEffects angelRemoteEffects) ? angelRemoteEffects : gameObject.AddComponent<AngelRemoteEffects>())
            .Apply(snapshot.angelEffects,mode.Pilots,mode.Human,energyActors);
        (TryGetComponent(out RemoteEnergyWeapons remoteEnergyWeapons) ? remoteEnergyWeapons : gameObject.AddComponent<RemoteEnergyWeapons>())
            .Apply(snapshot.bastionPulses,snapshot.prismaBeams,snapshot.prismaHeat,mode.Pilots,energyActors);
        (TryGetComponent(out RemoteVerticeShieldImpacts remoteVerticeShieldImpacts) ? remoteVerticeShieldImpacts : gameObject.AddComponent<RemoteVerticeShieldImpacts>())
            .Apply(snapshot.shieldHits,energyActors,snapshot.serverTime);
        (TryGetComponent(out RemoteDamageHitFeedback remoteDamageHitFeedback) ? remoteDamageHitFeedback : gameObject.AddComponent<RemoteDamageHitFeedback>())
            .Apply(snapshot.damageHits,energyActors,mode.Human?.Mech,snapshot.serverTime);
        // Kept for the muzzle-flash comparison on the next snapshot.
        previousMechs=mechs;
        // Adds up new heals for the local pilot's current living deployment; for example, heals of
        // 30 and 15 report 45 at once.
        int healed=0;
        foreach(BattleHeal heal in snapshot.heals??Array.Empty<BattleHeal>())
        {
            if(heal.id<=lastHeal)continue;
            lastHeal=heal.id;
            PracticeTarget own=mode.Human?.Mech;
            if(heal.pilot==ownCode&&own!=null&&own.IsAlive&&own.DeploymentId==heal.deployment)
                healed+=Mathf.Max(0,heal.amount);
        }
        if(healed>0)RockHealingNotice.Report(mode.Human?.Mech,healed);
        if(!string.IsNullOrEmpty(snapshot.result))
        {
            // The QA message logs only when this result is what finished the match.
            bool testPending=driveTestGuest&&!mode.Finished;
            mode.ApplyRemoteResult(snapshot.result,snapshot.scores,ownCode);
            if(testPending&&mode.Finished)Debug.Log("QA: resultado dedicado recibido");
        }
    }

    /// <summary>
    /// Host loop: applies each remote teammate's latest controls every frame, and with no fresh
    /// controls it applies neutral input so combat keeps running. It then publishes a snapshot
    /// every 0.1 s, one request at a time, and the reply replaces hostedInputs.
    /// </summary>
    private void UpdateHostedBattle()
    {
        // Use the latest controls already received. Never stop authoritative
        // combat because a guest's next poll is late.
        foreach(PilotState teammate in mode.Pilots)
        {
            if(mode.Finished||!teammate.IsRemotePartyMember||teammate.Mech==null)continue;
            BattleControls controls=null;
            // Controls older than one second are treated as missing, so a stalled guest stops
            // instead of repeating its last input.
            if(Time.unscaledTime-lastBattleReply<1)
            {
                foreach(BattleInput input in hostedInputs)
                {
                    if(input.pilot==teammate.RemotePilotCode){controls=input.value;break;}
                }
            }
            // A one-based reserve requests a redeploy at a beacon; otherwise initialSlot deploys a
            // teammate that has no slot yet.
            if(controls!=null&&controls.reserve>0)
                mode.TryDeployRemotePartyPilot(teammate,controls.reserve-1,controls.beacon-1);
            else if(controls!=null&&controls.initialSlot>0&&teammate.CurrentSlot<0&&
                mode.TryDeployRemotePartyPilot(teammate,controls.initialSlot-1))
                Debug.Log($"Partida de grupo: desplegado {teammate.Name} con {HangarWorkshop.MechName(controls.initialSlot-1)}");
            teammate.Mech.ApplyRemoteControls(
                controls?.movement??Vector2.zero,controls?.aim??Vector3.zero,
                controls?.fireLeft??false,controls?.fireRight??false,
                controls?.reloadLeft??false,controls?.reloadRight??false,
            Time.deltaTime,controls?.abilityPressed??false,controls?.abilityHeld??false,
            controls?.hasAimPoint==true?(Vector3?)controls.aimPoint:null,
            controls?.sprintHeld??false);
            if(controls!=null)
            {
                teammate.Mech.ApplyRemoteAbility(
                    controls.aim,controls.abilityPressed);
                // One-shot flags are cleared after use, so the same controls object doesn't fire
                // them again next frame before fresh inputs arrive.
                controls.abilityPressed=controls.reloadLeft=controls.reloadRight=false;
            }
        }

        if(battleExchangeBusy||Time.unscaledTime<nextBattleFrame)return;
        nextBattleFrame=Time.unscaledTime+.1f;battleExchangeBusy=true;
        BattleSnapshot snapshot=CaptureBattleSnapshot(mode,ownCode,impacts.ToArray());
        string snapshotMatchId=CurrentPartyBattle.id;
        int snapshotTick=++battleTick;
        StartCoroutine(PublishBattleState(snapshotMatchId,snapshotTick,snapshot,
            reply=>
        {
            hostedInputs=reply?.inputs??Array.Empty<BattleInput>();
            lastBattleReply=Time.unscaledTime;battleExchangeBusy=false;
        }));
    }

    /// <summary>
    /// Builds a minimal snapshot from the local simulation. mechs has one entry per pilot and is
    /// null for pilots without a mech and for the human in a dedicated simulation, and scores and
    /// result are set only once the match is finished.
    /// </summary>
    public static BattleSnapshot CaptureBattleSnapshot(BeaconMode mode,string ownCode,
        BattleImpact[] impacts)
    {
        BattleSnapshot snapshot=new BattleSnapshot()
        {
            serverTime=Time.realtimeSinceStartupAsDouble,clock=mode.SecondsRemaining,blue=mode.BlueScore,red=mode.RedScore,
            mechs=new BattleMechState[mode.Pilots.Count],
            beacons=new CaptureRule[mode.Nodes.Count],
            result=mode.Finished?mode.Result:null,
            scores=mode.Finished?BattleStatisticsSync.Capture(mode.Pilots,ownCode):null,
            impacts=impacts,
            minimal=true
        };
        for(int b=0;b<mode.Nodes.Count;b++)snapshot.beacons[b]=mode.Nodes[b].Rule;
        for(int i=0;i<mode.Pilots.Count;i++)
        {
            PilotState pilot=mode.Pilots[i];PracticeTarget mech=pilot.Mech;if(mech==null)continue;
            // A dedicated simulation does not publish the local pilot.
            if(mode.DedicatedSimulation&&pilot.IsHuman)continue;
            snapshot.mechs[i]=new BattleMechState()
            {
                pilot=pilot.IsHuman?ownCode:pilot.RemotePilotCode,slot=pilot.CurrentSlot,deployment=mech.DeploymentId,
                destroyed=pilot.Destroyed,frozen=mech.IsAlive&&mech.ChillRemaining>0f,hp=mech.HP,maximum=mech.MaxHP,
                position=mech.transform.position,facing=mech.transform.rotation
            };
        }
        return snapshot;
    }

    /// <summary>
    /// One chat round trip. It checks the address, which must be http or https with path "/" and no
    /// user info, and needs sign-in before a join. It sends the player's card with any pending
    /// message or action, then handles the reply, a 401 or another failure. The finally block sets
    /// the next poll time.
    /// </summary>
    private IEnumerator Exchange()
    {
        if(!Uri.TryCreate(address?.Trim(),UriKind.Absolute,out Uri server)||
            server.Scheme!=Uri.UriSchemeHttp&&server.Scheme!=Uri.UriSchemeHttps||
            server.PathAndQuery!="/"||!string.IsNullOrEmpty(server.UserInfo))
        {
            status="Escribe la dirección del servidor de chat.";nextPoll=Time.unscaledTime+2f;
            yield break;
        }
        // No token means join; a join needs fresh authorization from the account menu and retries
        // after one second without it.
        bool joining=string.IsNullOrEmpty(token);
        string authorization=null;
        string account=GoogleAccountMenu.Instance?.User?.id;
        if(joining&&(GoogleAccountMenu.Instance==null||!GoogleAccountMenu.Instance.TrySocialAuthorization(out authorization)))
        {
            status="Continúa con Google para conectar el chat.";nextPoll=Time.unscaledTime+1f;
            yield break;
        }
        bool sending=!joining&&pending!=null;
        HangarProfile hangar=mode.Hangar;
        int used=-1;
        // Picks the slot with the most match uses; a slot must beat the current best, so ties keep
        // the lower slot. For uses [0,3,3] slot 1 wins, and if every count is 0, used stays -1.
        for(int slot=0;slot<13;slot++)
        {
            if(MechRoster.Available(slot)&&hangar.MatchUses(slot)>(used>=0?hangar.MatchUses(used):0))used=slot;
        }
        int preferred=hangar.MostUsedAvailable();
        // The preferred weapon is the left side of the most used available slot, or the right side
        // when the left is empty.
        ArmoryEntry weapon=preferred>=0?hangar.SideWeapon(preferred,0)??hangar.SideWeapon(preferred,1):null;
        Packet packet=new Packet()
        {
            name=mode.Human?.Name,text=sending?pending:null,identity=joining?identity:null,
            action=action,target=target,map_id=requestedMap,
            profile=new Card()
            {
                avatar=hangar.PilotAvatarId,experience=hangar.Experience.ToString("N0"),
                used=used>=0?MechRoster.Name(used):null,
                mech=preferred>=0?MechRoster.Name(preferred):null,
                weapon=weapon?.Name,
                record=$"{hangar.SocialWins} V / {hangar.SocialLosses} D"
            }
        };
        // A join needs a pilot name, otherwise it waits two seconds.
        if(joining&&string.IsNullOrWhiteSpace(packet.name))
        {
            status="Elige tu nombre de piloto.";nextPoll=Time.unscaledTime+2f;
            yield break;
        }
        if(joining)status="Conectando automáticamente al servidor…";
        busy=true;
        try
        {
            string route=joining?"/join":sending?"/send":"/poll";
            // Only the scheme, host and port of the address are kept, and the route is added after
            // them.
            using(UnityWebRequest request=new UnityWebRequest(server.GetLeftPart(UriPartial.Authority)+route,"POST"))
            {
                request.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(packet)));
                request.downloadHandler=new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type","application/json");
                // The join sends the account authorization; later requests send the token.
                request.SetRequestHeader("Authorization",joining?authorization:token);
                request.timeout=4;
                UnityWebRequestAsyncOperation operation=request.SendWebRequest();
                // A real-time deadline matches the request timeout, and the request is aborted if
                // it is still running.
                double deadline=Time.realtimeSinceStartupAsDouble+4.0;
                while(!operation.isDone&&Time.realtimeSinceStartupAsDouble<deadline)yield return null;
                if(!operation.isDone)request.Abort();
                // If the account changed during a join, the result is dropped; the finally block
                // still clears busy.
                if(joining&&account!=GoogleAccountMenu.Instance?.User?.id)yield break;
                if(request.result==UnityWebRequest.Result.Success)
                {
                    Reply reply=null;
                    // Malformed JSON throws ArgumentException, which is treated the same as a
                    // missing reply.
                    try{reply=JsonUtility.FromJson<Reply>(request.downloadHandler.text);}
                    catch(ArgumentException){}
                    if(reply==null||joining&&string.IsNullOrEmpty(reply.token))
                    {
                        socialFailures=Math.Min(socialFailures+1,4);
                        status="Respuesta del chat inválida. Reconectando…";
                        yield break;
                    }
                    socialFailures=0;
                    if(joining)
                    {
                        token=reply.token;joinedGoogleAccount=account;ownCode=reply.code;seenInvitation=null;
                        Debug.Log("[CHAT] Conexión automática establecida con "+server.GetLeftPart(UriPartial.Authority));
                        // A solo request queued before the join is replayed now that a token
                        // exists.
                        if(queuedSoloSlot>=0)
                        {
                            int queuedSlot=queuedSoloSlot,queuedMap=queuedSoloMap;
                            queuedSoloSlot=queuedSoloMap=-1;
                            RequestSoloBattle(queuedSlot,queuedMap);
                        }
                        else if(Application.companyName=="LanratixQA"&&
                            Array.IndexOf(Environment.GetCommandLineArgs(),"-lanratix-qa-auto-solo")>=0)
                            RequestSoloBattle(mode.Hangar.MostUsedAvailable());
                        if(Application.companyName!="LanratixQA")
                            PlayerPrefs.SetString(AddressKey,server.GetLeftPart(UriPartial.Authority));
                    }
                    else
                    {
                        // The reply replaces the whole feed, so a field missing from one reply is
                        // empty until the next.
                        feed=reply;
                        int partySize=feed.party_members?.Length??0;
                        if(previousPartySize<2&&partySize>=2)
                        {
                            partyOpen=partyChatOpen=true;partyChatScroll.y=float.MaxValue;
                        }
                        previousPartySize=partySize;
                        // The action is cleared only after a successful reply, so a failed send
                        // keeps it for the retry; accept or reject also closes the invitation.
                        if(packet.action!=null)
                        {
                            action=null;
                            if(packet.action=="accept"||packet.action=="reject")invitation=null;
                        }
                        // The first friend request opens only if it is not the one last shown and
                        // no request is open.
                        if(feed.invites!=null&&feed.invites.Length>0&&feed.invites[0].code!=seenInvitation&&invitation==null)
                        {
                            invitation=feed.invites[0];seenInvitation=invitation.code;
                        }
                        if(feed.invites==null||feed.invites.Length==0)seenInvitation=null;
                        // New messages scroll the open panel to the bottom.
                        if(feed.messages!=null&&feed.messages.Length>0)
                        {
                            int newest=feed.messages[feed.messages.Length-1].id;
                            if(newest!=latest&&open)scroll.y=float.MaxValue;
                            latest=newest;
                        }
                        if(sending)pending=null;
                    }
                    // After solo_start the status shows the server's error or this message while
                    // no ticket exists; later polls keep the rejection text until a join replaces
                    // it.
                    const string soloRejected="La HP no aceptó la partida individual. Revisa la versión del servidor.";
                    status=packet.action=="solo_start"
                        ?(CurrentPartyBattle==null?reply.solo_error??soloRejected:"Preparando partida en la HP…")
                        :(status!=soloRejected||joining?"Conectado":status);
                }
                else if(request.responseCode==401)
                {
                    // A 401 drops the token so the next poll joins again; if the join itself was
                    // rejected, the account menu is told.
                    token=null;
                    if(joining)GoogleAccountMenu.Instance?.SocialAuthorizationRejected(authorization);
                    socialFailures=Math.Min(socialFailures+1,4);
                    status="Reconectando…";
                }
                else
                {
                    socialFailures=Math.Min(socialFailures+1,4);
                    // A failed send puts the message back into the draft so it can be sent again.
                    if(sending){draft=pending;pending=null;}
                    status=request.responseCode==429?"Espera un momento para volver a enviar.":
                        request.responseCode!=0?"El servidor respondió HTTP "+request.responseCode+". Reintentando automáticamente…":
                        "Sin respuesta del servidor. Reintentando automáticamente…";
                    if(socialFailures==1)
                        Debug.LogWarning("[CHAT] Intento fallido; HTTP="+request.responseCode+". La reconexión continúa sin bloquear el juego.");
                }
            }
        }
        finally
        {
            busy=false;
            // Without failures it polls every 0.8 s in the workshop and every 5 s elsewhere; after
            // failures the policy sets the delay.
            float delay=socialFailures==0?(mode.WorkshopOpen?.8f:5f):SocialConnectionPolicy.RetrySeconds(socialFailures);
            nextPoll=Time.unscaledTime+delay;
        }
    }

    /// <summary>
    /// Returns the status, or a loading counter while a ticket has not been entered or exited. Its
    /// side effect matters: whenever the ticket changes it restarts loadingSince, which
    /// DrawAutomaticBattleLoading also reads.
    /// </summary>
    private string StatusForDisplay()
    {
        string ticket=CurrentPartyBattle?.id;
        if(ticket!=loadingTicket)
        {
            loadingTicket=ticket;loadingSince=Time.unscaledTime;
        }
        if(ticket==null||enteredMatch==ticket||lastExitedMatch==ticket)return status;
        return $"Cargando mapa en el servidor…  {Mathf.FloorToInt(Time.unscaledTime-loadingSince)} s";
    }

    /// <summary>
    /// Draws one chat panel over the workshop, choosing in order: the battle loading screen, a
    /// party invite, the party panel, a friend request or pilot card, the closed chat button, or
    /// the open general chat. The GUI matrix is restored afterwards even if drawing throws.
    /// </summary>
    private void OnGUI()
    {
        if(mode==null||!mode.WorkshopOpen||GoogleAccountMenu.PanelOpen)return;
        if(GoogleAccountMenu.PhoneLayout&&mode.GetComponent<HangarWorkshop>()?.Page!=0)return;
        GUI.depth=-600;
        Matrix4x4 previousMatrix=GUI.matrix;
        GUI.matrix=ApprovedPopupStyle.Matrix(Screen.width,Screen.height);
        try
        {
            BattleTicket ticket=CurrentPartyBattle;
            // Loading shows while a solo request is queued or pending, and while a ticket is
            // neither entered nor just exited.
            if(queuedSoloSlot>=0||action=="solo_start"||ticket!=null&&ticket.id!=enteredMatch&&ticket.id!=lastExitedMatch)
            {
                DrawAutomaticBattleLoading();return;
            }
            if(feed.party_invites!=null&&feed.party_invites.Length>0&&invitation==null)
            {
                DrawPartyInvite(feed.party_invites[0]);return;
            }
            if(partyOpen&&invitation==null)
            {
                UseChatScreen(new Rect(620,240,680,600));DrawParty();return;
            }
            if(invitation!=null||open&&selected!=null)
            {
                DrawSocial();return;
            }
            // Both are message ids, and the count is clamped so it never goes negative.
            int unread=Mathf.Max(0,latest-lastSeen);
            if(!open)
            {
                if(GoogleAccountMenu.PhoneLayout&&(TemporaryMapSelection.IsOpen||AudioSettingsMenu.Open||
                    LanratixWalletMenu.IsOpen||HangarProfileMenu.IsOpen))return;
                Rect button=new Rect(36,860,320,52);int fontSize=22;
                // Phone layout draws the button in screen pixels at navigation slot 3, with the
                // font scaled to a 1920x1080 reference.
                if(GoogleAccountMenu.PhoneLayout)
                {
                    GUI.matrix=Matrix4x4.identity;
                    button=GoogleAccountMenu.PhoneNavigationRect(3,Screen.width,Screen.height);
                    fontSize=Mathf.RoundToInt(30f*Mathf.Min(Screen.width/1920f,Screen.height/1080f));
                }
                if(RocketArmoryButtons.Button(button,unread>0?"Chat general · "+unread:"Chat general",0,fontSize,false))
                {
                    open=true;nextPoll=0;scroll.y=float.MaxValue;
                }
                return;
            }
            lastSeen=latest;
            Rect panel=new Rect(500,244,920,592);
            UseChatScreen(panel);
            MechMenuAppearance.Frame(panel);
            SettingsVisualStyle.Text(new Rect(531,269,650,45),"CHAT GENERAL",28,true,TextAnchor.MiddleLeft);
            if(RocketArmoryButtons.Button(new Rect(1283,269,105,42),"Cerrar",0,17,false))
            {
                open=false;queuedSoloSlot=queuedSoloMap=-1;
            }
            SettingsVisualStyle.Text(new Rect(531,317,650,34),StatusForDisplay(),17,false,TextAnchor.MiddleLeft);
            if(RocketArmoryButtons.Button(new Rect(930,269,330,42),"Jugar con amigos",0,18,false))partyOpen=true;
            if(string.IsNullOrEmpty(token)&&!busy)
                SettingsVisualStyle.Text(new Rect(531,353,650,40),"Conexión automática · "+address,16,false,TextAnchor.MiddleLeft);
            Line[] messages=feed.messages??Array.Empty<Line>();
            GUIStyle style=new GUIStyle(GUI.skin.label){fontSize=20,wordWrap=true,richText=false};
            GUIContent content=new GUIContent();
            // Heights are measured before drawing so the scroll view can size its content to the
            // wrapped messages.
            float contentHeight=0f;
            foreach(Line line in messages)
            {
                content.text=line.name+"  ·  "+line.text;
                contentHeight+=Mathf.Max(28f,style.CalcHeight(content,620f)+4f);
            }
            scroll=GUI.BeginScrollView(new Rect(531,403,650,339),scroll,new Rect(0,0,625,Mathf.Max(338f,contentHeight)));
            float y=0f;
            foreach(Line line in messages)
            {
                content.text=line.name+"  ·  "+line.text;
                float height=Mathf.Max(28f,style.CalcHeight(content,620f)+4f);
                GUI.Label(new Rect(0,y,620,height),content,style);
                y+=height;
            }
            GUI.EndScrollView();
            SettingsVisualStyle.Text(new Rect(1198,325,185,32),"Pilotos conectados",17,true,TextAnchor.MiddleLeft);
            string[] pilots=feed.pilots??Array.Empty<string>();
            pilotScroll=GUI.BeginScrollView(new Rect(1198,362,185,378),pilotScroll,new Rect(0,0,163,Mathf.Max(376,pilots.Length*28)));
            for(int i=0;i<pilots.Length;i++)
            {
                Rect row=new Rect(0,i*28,160,28);
                GUI.Label(row,pilots[i],style);
                Event current=Event.current;
                // A double left click on a pilot row opens the card at the same index.
                if(feed.cards!=null&&i<feed.cards.Length&&current.type==EventType.MouseDown&&current.button==0&&
                    current.clickCount==2&&row.Contains(current.mousePosition))
                {
                    selected=feed.cards[i];current.Use();
                }
            }
            GUI.EndScrollView();
            // Enter is read before the text field consumes the key event.
            bool enter=GUI.GetNameOfFocusedControl()=="GeneralChatMessage"&&Event.current.rawType==EventType.KeyDown&&
                (Event.current.keyCode==KeyCode.Return||Event.current.keyCode==KeyCode.KeypadEnter);
            if(Application.isMobilePlatform)
            {
                if(GUI.Button(new Rect(531,763,688,45),string.IsNullOrEmpty(draft)?"Escribe un mensaje":draft))
                    keyboard=TouchScreenKeyboard.Open(draft);
            }
            else
            {
                GUI.SetNextControlName("GeneralChatMessage");
                draft=GUI.TextField(new Rect(531,763,688,45),draft,280,new GUIStyle(GUI.skin.textField){fontSize=21});
            }
            bool wasEnabled=GUI.enabled;
            // Sending needs a token, no message already pending and a non-blank draft.
            GUI.enabled=wasEnabled&&!string.IsNullOrEmpty(token)&&pending==null&&!string.IsNullOrWhiteSpace(draft);
            // The non-short-circuit | draws the button even when Enter was pressed.
            if((RocketArmoryButtons.Button(new Rect(1232,763,154,45),"Enviar",1,20,false)|enter)&&GUI.enabled)
            {
                pending=draft.Trim();draft="";nextPoll=0;
                if(enter)Event.current.Use();
            }
            GUI.enabled=wasEnabled;
        }
        finally
        {
            GUI.matrix=previousMatrix;
        }
    }

    /// <summary>
    /// Loading screen while a match is being prepared; the dots cycle through 1 to 3 twice a
    /// second. The timer counts from the solo request before a ticket exists and from the ticket's
    /// arrival after that.
    /// </summary>
    private void DrawAutomaticBattleLoading()
    {
        Rect panel=new Rect(500,244,920,592);
        UseChatScreen(panel);
        MechMenuAppearance.Frame(panel);
        SettingsVisualStyle.Text(new Rect(540,290,840,60),"PREPARANDO PARTIDA",34,true,TextAnchor.MiddleLeft);
        bool connecting=string.IsNullOrEmpty(token)||socialFailures>0;
        string dots=new string('.',1+Mathf.FloorToInt(Time.unscaledTime*2f)%3);
        SettingsVisualStyle.Text(new Rect(540,430,840,52),
            (connecting?"Conectando con el servidor":"Cargando mapa en el servidor")+dots,27,true,TextAnchor.MiddleLeft);
        // Called only for its side effect of resetting loadingSince when the ticket changes.
        StatusForDisplay();
        float since=CurrentPartyBattle==null?connectionLoadingSince:loadingSince;
        SettingsVisualStyle.Text(new Rect(540,505,840,36),
            Mathf.Max(0,Mathf.FloorToInt(Time.unscaledTime-since))+" s",22,false,TextAnchor.MiddleLeft);
        SettingsVisualStyle.Text(new Rect(540,610,840,42),"Tu partida continuará automáticamente.",22,false,TextAnchor.MiddleLeft);
        if(socialFailures>0)
            SettingsVisualStyle.Text(new Rect(540,675,840,55),status,16,false,TextAnchor.MiddleLeft);
    }

    /// <summary>
    /// Dims the whole screen and sets a matrix that scales the panel to fit with a 16-pixel margin
    /// on each side, centred. A 920x592 panel on 1920x1080 uses min(1888/920, 1048/592) = 1.77.
    /// </summary>
    private static void UseChatScreen(Rect panel)
    {
        GUI.matrix=Matrix4x4.identity;
        Rect screen=new Rect(0,0,Screen.width,Screen.height);
        SettingsVisualStyle.Fill(screen,new Color(.045f,.035f,.065f));
        GUI.Box(screen,GUIContent.none,GUIStyle.none);
        float scale=Mathf.Min((screen.width-32f)/panel.width,(screen.height-32f)/panel.height);
        Vector2 offset=screen.center-panel.center*scale;
        GUI.matrix=Matrix4x4.TRS(new Vector3(offset.x,offset.y,0f),Quaternion.identity,new Vector3(scale,scale,1f));
    }

    /// <summary>
    /// Shows either the pending friend request with accept and reject buttons, or the selected
    /// pilot's card; a friend request can be sent only to another pilot with a code.
    /// </summary>
    private void DrawSocial()
    {
        MechMenuAppearance.Frame(new Rect(620,240,680,600));
        if(invitation!=null)
        {
            SettingsVisualStyle.Text(new Rect(655,280,600,48),"SOLICITUD PENDIENTE",28,true,TextAnchor.MiddleLeft);
            SettingsVisualStyle.Text(new Rect(655,365,600,48),invitation.name+" quiere agregarte como amigo.",22,false,TextAnchor.MiddleLeft);
            if(action==null&&RocketArmoryButtons.Button(new Rect(655,715,245,55),"Rechazar",0,22,false))
                QueueSocial("reject",invitation.code);
            if(action==null&&RocketArmoryButtons.Button(new Rect(1000,715,245,55),"Aceptar",1,22,false))
                QueueSocial("accept",invitation.code);
            return;
        }
        Card card=selected;
        SettingsVisualStyle.Text(new Rect(655,280,480,48),card.name,28,true,TextAnchor.MiddleLeft);
        if(RocketArmoryButtons.Button(new Rect(1155,273,110,45),"Cerrar",0,18,false))selected=null;
        PilotAvatarCatalog.Entry avatar=PilotAvatarCatalog.Find(card.avatar);
        if(avatar?.Image!=null)PilotAvatarPicker.DrawPortrait(new Rect(655,350,150,185),avatar.Image);
        string[] rows=
        {
            "Código · "+Value(card.code),"Experiencia · "+Value(card.experience),
            "Mech más usado · "+Value(card.used),"Mech preferido · "+Value(card.mech),
            "Arma preferida · "+Value(card.weapon),"Victorias y derrotas · "+Value(card.record)
        };
        for(int i=0;i<rows.Length;i++)
            SettingsVisualStyle.Text(new Rect(825,345+42*i,445,40),rows[i],19,false,TextAnchor.MiddleLeft);
        if(action==null&&!string.IsNullOrEmpty(card.code)&&card.code!=ownCode&&
            RocketArmoryButtons.Button(new Rect(780,715,360,55),"Enviar solicitud de amistad",1,20,false))
        {
            QueueSocial("invite",card.code);selected=null;
        }
    }

    /// <summary>
    /// Maps a pilot code to its card name from the latest poll; unknown codes are shown as they
    /// are.
    /// </summary>
    private string PilotName(string code)
    {
        foreach(Card card in feed.cards??Array.Empty<Card>())
        {
            if(card.code==code)return card.name;
        }
        return code;
    }

    /// <summary>
    /// Accept and reject hide while another action is pending; accepting also opens the party
    /// panel.
    /// </summary>
    private void DrawPartyInvite(PartyInvite invite)
    {
        MechMenuAppearance.Frame(new Rect(620,300,680,355));
        SettingsVisualStyle.Text(new Rect(655,335,600,45),"INVITACIÓN A GRUPO",28,true,TextAnchor.MiddleLeft);
        SettingsVisualStyle.Text(new Rect(655,420,600,45),PilotName(invite.code)+" te invita · "+invite.seconds+" s",22,false,TextAnchor.MiddleLeft);
        if(action!=null)return;
        if(RocketArmoryButtons.Button(new Rect(655,545,250,54),"Rechazar",0,22,false))QueueSocial("party_reject",invite.code);
        if(RocketArmoryButtons.Button(new Rect(1010,545,250,54),"Aceptar",1,22,false))
        {
            QueueSocial("party_accept",invite.code);partyOpen=true;
        }
    }

    /// <summary>
    /// Party panel: lists members with the leader marked, and lets someone with no party or the
    /// leader invite online friends (up to five members). It also offers leaving and the map and
    /// mode choice, and switches to the party chat once it is open with two or more members.
    /// </summary>
    private void DrawParty()
    {
        if(partyChatOpen&&(feed.party_members?.Length??0)>=2)
        {
            DrawPartyChat();return;
        }
        MechMenuAppearance.Frame(new Rect(620,240,680,600));
        SettingsVisualStyle.Text(new Rect(655,272,450,48),"JUGAR CON AMIGOS",28,true,TextAnchor.MiddleLeft);
        if(RocketArmoryButtons.Button(new Rect(1155,273,110,45),"Cerrar",0,18,false))partyOpen=false;
        string[] members=feed.party_members??Array.Empty<string>();
        if(members.Length>=2&&RocketArmoryButtons.Button(new Rect(955,326,300,44),"Chat del grupo",0,19,false))
        {
            partyChatOpen=true;partyChatScroll.y=float.MaxValue;
        }
        SettingsVisualStyle.Text(new Rect(655,330,600,40),
            members.Length==0?"Selecciona a un amigo conectado.":"Grupo · "+members.Length+" / 5",22,false,TextAnchor.MiddleLeft);
        for(int i=0;i<members.Length;i++)
        {
            SettingsVisualStyle.Text(new Rect(655,375+32*i,600,30),
                PilotName(members[i])+(members[i]==feed.party_leader?" · Líder":""),20,false,TextAnchor.MiddleLeft);
        }
        if(members.Length<5&&(members.Length==0||feed.party_leader==ownCode))
        {
            string[] friends=feed.online_friends??Array.Empty<string>();
            partyScroll=GUI.BeginScrollView(new Rect(655,540,600,99),partyScroll,new Rect(0,0,570,Mathf.Max(175,friends.Length*43)));
            for(int i=0;i<friends.Length;i++)
            {
                string friend=friends[i];
                if(Array.IndexOf(members,friend)>=0)continue;
                SettingsVisualStyle.Text(new Rect(0,43*i,350,42),PilotName(friend),20,false,TextAnchor.MiddleLeft);
                if(action==null&&RocketArmoryButtons.Button(new Rect(385,43*i,175,39),"Invitar",1,18,false))
                    QueueSocial("party_invite",friend);
            }
            GUI.EndScrollView();
        }
        if(members.Length>0&&action==null&&RocketArmoryButtons.Button(new Rect(655,750,260,50),"Salir del grupo",0,20,false))
            QueueSocial("party_leave","");
        DrawPartyMapSelection(members);
    }

    /// <summary>
    /// Only the leader, or a player without a party, picks the mode. The map is clamped to the
    /// mode's range (0 to 6 for beacons, 7 to 11 otherwise) and the arrows wrap around. In beacons
    /// mode, map 6 moves forward to 0, and an unset map (-1) moves back to 6.
    /// </summary>
    private void DrawPartyMapSelection(string[] members)
    {
        if(members.Length==0||feed.party_leader==ownCode)
        {
            bool wasEnabled=GUI.enabled;
            GUI.enabled=wasEnabled&&action==null;
            if(RocketArmoryButtons.Button(new Rect(655,652,280,42),"Captura de Balizas",feed.party_mode=="beacons"?1:0,17,true))
                QueueSocial("party_mode","beacons");
            if(RocketArmoryButtons.Button(new Rect(975,652,280,42),"Eliminación 5v5",feed.party_mode=="elimination"?1:0,17,true))
                QueueSocial("party_mode","elimination");
            GUI.enabled=wasEnabled;
        }
        else
        {
            string chosen=feed.party_mode=="beacons"?"Captura de Balizas":
                feed.party_mode=="elimination"?"Eliminación 5v5":"El líder elige el modo";
            SettingsVisualStyle.Text(new Rect(655,652,600,42),chosen,19,false,TextAnchor.MiddleLeft);
        }
        if(string.IsNullOrEmpty(feed.party_mode))return;
        bool leader=feed.party_leader==ownCode;
        int first=feed.party_mode=="beacons"?0:7;
        int last=feed.party_mode=="beacons"?6:11;
        int map=Mathf.Clamp(feed.party_map,first,last);
        string label=feed.party_map>=0?"Mapa elegido · "+PartyMapNames[map]:"Mapa por elegir";
        SettingsVisualStyle.Text(new Rect(720,709,470,30),label,18,false,TextAnchor.MiddleLeft);
        if(leader&&action==null&&RocketArmoryButtons.Button(new Rect(655,711,58,31),"‹",0,18,false))
            SelectPartyMap(feed.party_map<0||map==first?last:map-1);
        if(leader&&action==null&&RocketArmoryButtons.Button(new Rect(1195,711,60,31),"›",0,18,false))
            SelectPartyMap(feed.party_map<0||map==last?first:map+1);
        // Starting needs the leader, at least two members, a chosen map and no pending action.
        if(leader&&members.Length>=2&&feed.party_map>=0&&action==null&&
            RocketArmoryButtons.Button(new Rect(975,750,280,50),"Entrar a partida",1,20,true))
            QueueSocial("party_start","");
    }

    /// <summary>
    /// Party chat: messages are sent as the party_message action with the text as target and appear
    /// when a later poll returns them; the map and mode controls stay below.
    /// </summary>
    private void DrawPartyChat()
    {
        MechMenuAppearance.Frame(new Rect(620,240,680,600));
        SettingsVisualStyle.Text(new Rect(655,272,400,48),"CHAT DEL GRUPO",28,true,TextAnchor.MiddleLeft);
        if(RocketArmoryButtons.Button(new Rect(1155,273,110,45),"Volver",0,18,false))partyChatOpen=false;
        string[] members=feed.party_members??Array.Empty<string>();
        for(int i=0;i<members.Length;i++)
        {
            SettingsVisualStyle.Text(new Rect(655+121*i,322,119,31),
                PilotName(members[i])+(members[i]==feed.party_leader?" · Líder":""),15,true,TextAnchor.MiddleLeft);
        }
        Line[] messages=feed.party_messages??Array.Empty<Line>();
        GUIStyle style=new GUIStyle(GUI.skin.label){wordWrap=true,fontSize=18};
        float contentHeight=0f;
        foreach(Line line in messages)
            contentHeight+=style.CalcHeight(new GUIContent(line.name+" · "+line.text),570f)+6f;
        partyChatScroll=GUI.BeginScrollView(new Rect(655,357,600,213),partyChatScroll,new Rect(0,0,570,Mathf.Max(211f,contentHeight)));
        float y=0f;
        foreach(Line line in messages)
        {
            GUIContent content=new GUIContent(line.name+" · "+line.text);
            float height=style.CalcHeight(content,570f)+6f;
            GUI.Label(new Rect(0,y,570,height),content,style);
            y+=height;
        }
        GUI.EndScrollView();
        bool enter=GUI.GetNameOfFocusedControl()=="PartyChatMessage"&&Event.current.rawType==EventType.KeyDown&&
            (Event.current.keyCode==KeyCode.Return||Event.current.keyCode==KeyCode.KeypadEnter);
        GUI.SetNextControlName("PartyChatMessage");
        partyDraft=GUI.TextField(new Rect(655,584,442,48),partyDraft,280);
        if(action==null&&!string.IsNullOrWhiteSpace(partyDraft)&&
            (RocketArmoryButtons.Button(new Rect(1115,584,140,48),"Enviar",1,19,false)|enter))
        {
            QueueSocial("party_message",partyDraft.Trim());
            partyDraft="";partyChatScroll.y=float.MaxValue;
            if(enter&&Event.current.type!=EventType.Used)Event.current.Use();
        }
        DrawPartyMapSelection(feed.party_members??Array.Empty<string>());
    }

    /// <summary>
    /// The map travels in map_id through requestedMap, so the action needs no target code.
    /// </summary>
    private void SelectPartyMap(int map)
    {
        requestedMap=map;QueueSocial("party_map","");
    }

    private static string Value(string value)=>string.IsNullOrEmpty(value)?"Sin datos":value;

    /// <summary>
    /// Only one social action is held; a second call before the next exchange replaces the first,
    /// and the poll runs on the next Update.
    /// </summary>
    private void QueueSocial(string command,string code)
    {
        action=command;target=code;nextPoll=0;
    }

    /// <summary>
    /// Reconciles projectile views with a snapshot by mark and sweep. New ids take a pooled view
    /// with the same key or build one, and play their launch sound once. Views not listed are
    /// stopped and pooled, or destroyed once 384 are pooled. Passing null returns every view.
    /// </summary>
    private void ShowRemoteRockets(BattleRocketState[] states)
    {
        foreach(RemoteRocketVisual v in remoteRockets.Values)v.seen=false;
        foreach(BattleRocketState state in states??Array.Empty<BattleRocketState>())
        {
            if(!remoteRockets.TryGetValue(state.id,out RemoteRocketVisual view))
            {
                // Recycle by weapon kind plus the ice variant and carried energy.
                var key=state.arco?(4,false,0):state.nemesis?(3,false,0):
                    state.forja?(2,false,0):state.starBreaker?(1,false,0):(0,state.ice,state.energy);
                if(rocketPool.TryGetValue(key,out var bucket)&&bucket.Count>0)
                {
                    view=bucket.Pop();pooledRocketCount--;
                    view.root.transform.SetPositionAndRotation(state.position,state.facing);
                    view.root.SetActive(true);
                    // Trails are cleared so a reused view doesn't draw a line from where it last
                    // flew.
                    foreach(TrailRenderer trail in view.trails)trail.Clear();
                    foreach(ParticleSystem particles in view.particles)particles.Play(false);
                }
                else
                {
                    view=CreateRocketVisual(key);
                    view.root.transform.SetPositionAndRotation(state.position,state.facing);
                }
                if(state.arco)ArcoAudio.Launch(state.launchPosition,!string.IsNullOrEmpty(ownCode)&&
                    state.pilot==ownCode);
                else if(state.nemesis)NemesisDartEffects.Sound("Shot",state.launchPosition,
                    !string.IsNullOrEmpty(ownCode)&&state.pilot==ownCode);
                else if(state.forja)ForjaAudio.Launch(state.launchPosition);
                else if(state.starBreaker)CombatAudio.Shot(state.position,view.root,
                    !string.IsNullOrEmpty(ownCode)&&state.pilot==ownCode);
                else if(!state.arco)CombatAudio.GuidedShot(state.position,view.root,
                    !string.IsNullOrEmpty(ownCode)&&state.pilot==ownCode);
                remoteRockets.Add(state.id,view);
            }
            else view.root.transform.SetPositionAndRotation(state.position,state.facing);
            view.seen=true;
        }
        expiredRockets.Clear();
        foreach(var item in remoteRockets)
        {
            if(!item.Value.seen)expiredRockets.Add(item.Key);
        }
        foreach(int id in expiredRockets)
        {
            RemoteRocketVisual view=remoteRockets[id];remoteRockets.Remove(id);
            if(pooledRocketCount>=384)Destroy(view.root);
            else
            {
                foreach(ParticleSystem particles in view.particles)particles.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
                view.root.SetActive(false);
                if(!rocketPool.TryGetValue(view.key,out var exactBucket))rocketPool.Add(view.key,exactBucket=new Stack<RemoteRocketVisual>());
                exactBucket.Push(view);pooledRocketCount++;
            }
        }
    }
}
