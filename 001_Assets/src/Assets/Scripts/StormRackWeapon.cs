/*
 * Drives a two-sided Star Breaker missile rack: it builds the rack models under a turret, fires
 * each side's whole magazine as a timed burst of separate missiles, and tracks ammo and reload
 * deadlines per side. Initialize must run before Configure, which activates and rebuilds the rack
 * for a loadout slot. Fire is polled with the trigger states; a press starts a LaunchSequence
 * coroutine that StormVolley turns into one StormMissile per round, splitting magazine damage
 * across the rounds. ResetWeapons, EMP and OnDisable stop all running bursts.
 * StormSequenceSmokeCheck is a command-line build test that checks burst pacing, totals,
 * interruption, manual steering, launch audio and outline rendering, then writes a PASS/FAIL
 * report.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

public class StormRackWeapon : MonoBehaviour, IManualReloadWeapon
{
    public WeaponRankSpec Spec { get; private set; }
    public int Copies { get; private set; }
    private PracticeTarget health;
    private Transform rig;
    /// <summary>
    /// lastSlot starts at -1, so the first Configure call for any non-negative slot always rebuilds
    /// the models.
    /// </summary>
    private int lastEnergy, lastSlot = -1;
    /// <summary>
    /// Seconds between rounds of a burst, before SpecterCurse.Delay adjusts it.
    /// </summary>
    public const float LaunchInterval = .22f;
    private Material red,gold,dark,light,armor;
    /// <summary>
    /// Muzzle transforms; each one's parent is its side's mount object, which LaunchSequence passes
    /// to StormVolley as the rack root.
    /// </summary>
    public Transform[] Mounts = new Transform[2];
    /// <summary>
    /// Per-side state with index 0 left and 1 right; reload holds an absolute Time.time deadline,
    /// not a duration.
    /// </summary>
    private readonly int[] ammo = {8,8};
    private readonly float[] reload = new float[2];
    private readonly bool[] firing = new bool[2];
    /// <summary>
    /// When the pilot has no current slot (negative), the PlayerMechLoadout's selected slot is
    /// checked instead.
    /// </summary>
    public bool Active => health!=null && health.Pilot!=null && health.Pilot.Profile.UsesStorm(health.Pilot.CurrentSlot>=0?health.Pilot.CurrentSlot:GetComponent<PlayerMechLoadout>().SelectedSlot);
    public void Initialize(Transform turret){health=GetComponent<PracticeTarget>();rig=new GameObject("Star Breaker · módulos").transform;rig.SetParent(turret,false);red=Mat("Puntas rojas",new Color(.82f,.035f,.055f));gold=Mat("Conductos ámbar",new Color(.58f,.32f,.045f));dark=Mat("Chasis azul",new Color(.055f,.07f,.12f));light=Mat("Salida misil",new Color(1f,.35f,.06f));armor=Mat("Armadura titanio",new Color(.3f,.33f,.39f));}
    /// <summary>
    /// Standard-shader material with fixed metallic and gloss; names containing "Armadura" or
    /// "Chasis" also get the shared metal surface treatment.
    /// </summary>
    private static Material Mat(string name,Color color){var m=new Material(Shader.Find("Standard"));m.name=name;m.color=color;m.SetFloat("_Metallic",.65f);m.SetFloat("_Glossiness",.42f);if(name.Contains("Armadura") || name.Contains("Chasis"))WeaponMetalSurface.Apply(m);return m;}
    public void Configure(int slot)
    {
        // A slot that doesn't use the storm rack hides the rig and keeps the old Spec, Copies and
        // ammo.
        var p=health?.Pilot?.Profile;bool active=p!=null && p.UsesStorm(slot);rig.gameObject.SetActive(active);if(!active)return;
        Spec=p.StormSpec(slot);Copies=p.StormUnits(slot);ResetWeapons();
        // Models are rebuilt only when energy or slot changes; otherwise the existing mounts and
        // Mounts entries are reused.
        if(lastEnergy!=Spec.Energy || lastSlot!=slot)
        {
            // Destroy is deferred to the end of the frame, so old mounts are deactivated first to
            // keep them from showing alongside the new ones.
            foreach(Transform old in rig){old.gameObject.SetActive(false);Destroy(old.gameObject);}
            for(int side=0;side<2;side++){
                var mount=new GameObject(side==0?"Storm izquierda":"Storm derecha").transform;mount.SetParent(rig,false);mount.localPosition=WeaponMountAdapter.WeaponPosition(slot,side,Spec.Energy);mount.localScale=Vector3.one*WeaponVisualScale.ForEnergy(Spec.Energy)*WeaponVisualScale.MountedMultiplier(ArmoryFamily.StarBreaker,Spec.Energy);
                // Slot 0 overrides the generic placement: it sits 2.25 units below the model
                // socket at unit scale and follows the socket via AngelR7MountFollow.
                if(slot==0){mount.localPosition=AngelEspectroR7Model.Socket(side)-Vector3.up*2.25f;mount.localScale=Vector3.one;mount.gameObject.AddComponent<AngelR7MountFollow>().Side=side;}
                var model=AngelEspectroR7Model.InstantiateRack(mount,side);
                Transform[] anchors=WeaponSizePolicy.CaptureModelParts(mount);
                if(slot==7) StarDepredadorMount.Fit(mount,side); else if(slot==2) StarterWeaponMount.Fit(mount,slot,side,Spec.Energy,true,1f,false,true,false); else if(slot!=0) WeaponMountAdapter.Fit(mount,slot,side,false);
                WeaponSizePolicy.ApplyMountedLength(mount,model.transform,anchors,.7f);
                // The muzzle is placed at the local position of the mount's first StarBreakerPorts
                // point.
                Mounts[side]=new GameObject("Boca Storm").transform;Mounts[side].SetParent(mount,false);Mounts[side].localPosition=mount.GetComponent<StarBreakerPorts>().Points[0].localPosition;
            }
            lastEnergy=Spec.Energy;lastSlot=slot;}
        // Runs after every successful configure; with Copies of 1 only the left mount is shown.
        for(int side=0;side<2;side++)Mounts[side].parent.gameObject.SetActive(side<Copies);
    }
    /// <summary>
    /// For example, energy 10 fails the first test and passes the second, giving 8 tips; anything
    /// above 12 gives 12.
    /// </summary>
    public static int VisibleTips(int energy) => energy <= 8 ? 6 : energy <= 12 ? 8 : 12;
    public static void BuildModel(Transform root,int energy,Material armor,Material dark,Material red,Material gold)
    {
        // Only the side-0 rack is instantiated under root.
        AngelEspectroR7Model.InstantiateRack(root,0);
    }
    /// <summary>
    /// Searches all descendants by exact name with the index appended; returns null when none
    /// matches.
    /// </summary>
    private static Transform Tip(Transform root,int index){foreach(var child in root.GetComponentsInChildren<Transform>())if(child.name=="Misil · punta roja "+index)return child;return null;}
    /// <summary>
    /// Sides at or beyond Copies report no ammo and never firing; ReloadRemaining is clamped at
    /// zero once the deadline passes.
    /// </summary>
    public int Ammo(int side)=>side<Copies?ammo[side]:0; public float ReloadRemaining(int side)=>Mathf.Max(0,reload[side]-Time.time); public bool Firing(int side)=>side<Copies&&firing[side]; public bool ManualReload(int side)=>false;
    /// <summary>
    /// Refills both sides to the magazine size (6 without a Spec) and cancels any burst in
    /// progress.
    /// </summary>
    public void ResetWeapons(){StopAllCoroutines();for(int a=0;a<2;a++){ammo[a]=Spec!=null?Spec.MagazineSize:6;reload[a]=0;firing[a]=false;}}
    /// <summary>
    /// Cancels bursts and empties both sides, which refill only when Fire sees the reload deadline
    /// has passed.
    /// </summary>
    public void EMP(){StopAllCoroutines();for(int a=0;a<2;a++){ammo[a]=0;reload[a]=Time.time+(Spec!=null?Spec.ReloadSeconds:11f);firing[a]=false;}}
    /// <summary>
    /// Ammo and reload deadlines are kept, so a rack disabled mid-burst stays empty until its
    /// deadline.
    /// </summary>
    private void OnDisable(){StopAllCoroutines();for(int a=0;a<2;a++)firing[a]=false;}
    public void Fire(bool left,bool right,Ray aim)
    {
        AngelMountPose.Sync(health);
        if(!enabled || !Active || Spec==null || health==null || !health.IsAlive)return;
        StormManualAim.Track(health,aim);
        var ability=health.GetComponent<DeathAngelAbility>();
        // When blocked, Fire still refills sides and clears firing, but starts nothing new.
        bool blocked=health.IsStunned || (ability!=null && ability.Returning) || PrismaOverheat.Blocked(this);
        for(int side=0;side<Copies;side++)
        {
            // Refilling happens only here, so an empty side stays empty until Fire is called after
            // its deadline.
            if(ammo[side]==0 && Time.time>=reload[side])ammo[side]=Spec.MagazineSize;
            if(blocked){firing[side]=false;continue;}
            if((side==0?left:right) && ammo[side]>0 && !firing[side])
            {
                // The whole magazine is committed at the press: ammo reads 0 for the entire burst,
                // and the reload timer starts now rather than after the last round.
                ammo[side]=0;firing[side]=true;reload[side]=Time.time+Spec.ReloadSeconds;
                var end=CombatAim.Point(aim,health.Team);
                // At the unmodified interval, 0.11 s is half of LaunchInterval, so when both racks
                // fire together the right rack's rounds fall between the left's.
                StartCoroutine(LaunchSequence(side,end,side==1 && left && firing[0]?.11f:0f));
            }
        }
    }
    private IEnumerator LaunchSequence(int side,Vector3 end,float delay=0)
    {
        // The spec is captured so a Configure during the delay or burst doesn't change this
        // burst's round count or damage.
        var spec=Spec;if(delay>0)yield return new WaitForSeconds(delay);
        for(int round=0;round<spec.MagazineSize;round++)
        {
            // Any of these conditions ends the burst early; the remaining rounds are forfeited,
            // not refunded.
            if(!Active || health==null || !health.IsAlive || health.IsStunned || PrismaOverheat.Blocked(this))break;
            var ability=health.GetComponent<DeathAngelAbility>();if(ability!=null && ability.Returning)break;
            var manual=health.GetComponent<StormManualAim>();
            // Manual aim can move the target point between rounds, so later rounds head for the
            // current aim.
            if(manual!=null && manual.TryPoint(health.DeploymentId,out var current))end=current;
            StormVolley.LaunchRound(Mounts[side].parent,Mounts[side],end,health,spec,light,dark,round);
            var flash=new GameObject("Destello de descarga Storm");flash.transform.position=Mounts[side].position;
            // Short-lived purple light at the muzzle, destroyed after 0.065 s.
            var flashLight=flash.AddComponent<Light>();flashLight.color=new Color(.65f,.08f,1);flashLight.range=2f;flashLight.intensity=1.3f;Destroy(flash,.065f);
            // No wait follows the last round, so firing clears right after it launches.
            if(round+1<spec.MagazineSize)yield return new WaitForSeconds(SpecterCurse.Delay(health,LaunchInterval));
        }
        // Also reached after a break, but not when StopAllCoroutines stops the coroutine, which is
        // why those callers clear firing themselves.
        firing[side]=false;
    }
    public Transform Rig=>rig;
    /// <summary>
    /// Frees the materials Initialize created; each is null-checked in case Initialize never ran.
    /// </summary>
    void OnDestroy(){foreach(var mat in new[]{red,gold,dark,light,armor})if(mat!=null)Destroy(mat);}
}
/// <summary>
/// Command-line test that runs only in a player build when given the smoke flag and an output path,
/// and quits with exit code 0 on pass and 1 on failure.
/// </summary>
public sealed class StormSequenceSmokeCheck : MonoBehaviour
{
    readonly System.Collections.Generic.List<string> errors=new System.Collections.Generic.List<string>();string output;int checks;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]static void Boot(){if(Application.isEditor)return;var args=System.Environment.GetCommandLineArgs();int index=System.Array.IndexOf(args,"-lanratix-storm-sequence-smoke");if(index<0 || index+1>=args.Length)return;var go=new GameObject("Prueba ráfaga Star Breaker");var run=go.AddComponent<StormSequenceSmokeCheck>();run.output=args[index+1];Application.logMessageReceived+=run.Log;}
    /// <summary>
    /// Errors, exceptions and asserts count as failures, except one known PlayerPrefs exception
    /// raised from BeaconMode.Awake.
    /// </summary>
    void Log(string message,string stack,LogType type){if(type==LogType.Exception && message.StartsWith("PlayerPrefsException: Could not store preference value") && stack.Contains("BeaconMode.Awake"))return;if(type==LogType.Error || type==LogType.Exception || type==LogType.Assert)errors.Add(message+"\n"+stack);}
    void Check(bool value,string label){checks++;if(!value)errors.Add(label);}
    /// <summary>
    /// HP is set through reflection on the public property.
    /// </summary>
    void HP(PracticeTarget owner,int value){typeof(PracticeTarget).GetProperty("HP").SetValue(owner,value);}
    PracticeTarget Owner(Vector3 point,out Transform turret)
    {
        // Test owner with a huge HP pool, turret 2.25 units up, and pilot slot 0.
        var go=new GameObject("Prueba lanzador");go.transform.position=point;var owner=go.AddComponent<PracticeTarget>();var profile=new HangarProfile{AngelStars=2};profile.Normalize();owner.Initialize(new PilotState{Team=Team.A,Profile=profile,IsHuman=true,CurrentSlot=0});HP(owner,100000);
        turret=new GameObject("Torreta").transform;turret.SetParent(go.transform,false);turret.localPosition=Vector3.up*2.25f;
        return owner;
    }
    /// <summary>
    /// Missiles whose launch point is within 10 units of the owner (squared distance under 100);
    /// owners are placed far apart so their shots don't mix.
    /// </summary>
    System.Collections.Generic.IEnumerable<StormMissile> Shots(PracticeTarget owner)=>FindObjectsByType<StormMissile>().Where(m=>(m.LaunchPosition-owner.transform.position).sqrMagnitude<100f);
    System.Collections.Generic.Dictionary<StormMissile,int> Track(PracticeTarget owner,System.Collections.Generic.HashSet<StormMissile> baseline,System.Collections.Generic.Dictionary<StormMissile,int> found)
    {
        // Records each missile not in the baseline with its hit damage; repeated calls just
        // overwrite existing entries.
        foreach(var shot in Shots(owner))if(!baseline.Contains(shot))found[shot]=shot.HitDamage;return found;
    }
    IEnumerator Start()
    {
        // Waits in real time for the scene to settle and mutes combat audio, which is restored
        // before the report is written.
        yield return new WaitForSecondsRealtime(2f);
        float previousMaster=CombatAudio.Master;CombatAudio.Master=0;
        var owner=Owner(new Vector3(15000,100,15000),out var weaponTurret);
        var p=owner.Pilot.Profile;var entry=new ArmoryEntry{Family=ArmoryFamily.StarBreaker,Energy=6};p.PreviewSide(0,0,entry);p.PreviewSide(0,1,null);
        var sides=owner.gameObject.AddComponent<SideArmoryWeapon>();sides.Initialize(weaponTurret);sides.Configure(0);
        var sequence=sides.Spec(0);var ray=new Ray(weaponTurret.position,Vector3.forward);
        var baseline=new System.Collections.Generic.HashSet<StormMissile>(Shots(owner).Select(m=>m));
        var found=new System.Collections.Generic.Dictionary<StormMissile,int>();
        sides.Fire(true,false,ray);Track(owner,baseline,found);
        // A single press must launch only the first missile while the side keeps firing.
        Check(found.Count==1 && sides.Ammo(0)==sequence.MagazineSize-1 && sides.Firing(0),"Primera pulsación vacía todo el cargador");
        // After 0.06 s, shorter than LaunchInterval, no second missile may exist yet.
        yield return new WaitForSeconds(.06f);Track(owner,baseline,found);Check(found.Count==1,"Misiles sin separación temporal");
        // The trigger is released; the burst must still finish on its own within four seconds.
        sides.Fire(false,false,ray);float deadline=Time.time+4;
        while(sides.Firing(0) && Time.time<deadline){Track(owner,baseline,found);yield return null;}Track(owner,baseline,found);
        Check(found.Count==sequence.MagazineSize,"Ráfaga no completa tras soltar gatillo");
        Check(found.Values.Sum()==sequence.MagazineDamage,"Cambió el daño total del cargador");
        Check(sides.Ammo(0)==0 && sides.ReloadRemaining(0)>0 && sides.ReloadRemaining(0)<=sequence.ReloadSeconds,"Recarga alterada");
        Check(sides.Ammo(1)==0,"Disparo izquierdo activa derecha");
        p.PreviewSide(0,1,entry);sides.Configure(0);
        baseline=new System.Collections.Generic.HashSet<StormMissile>(Shots(owner).Select(m=>m));found=new System.Collections.Generic.Dictionary<StormMissile,int>();
        // With both sides pressed, the staggered right rack means only one missile exists in the
        // first frame.
        sides.Fire(true,true,ray);Track(owner,baseline,found);Check(found.Count==1,"Ambos lanzadores emiten juntos al iniciar");
        deadline=Time.time+4;while((sides.Firing(0)||sides.Firing(1))&&Time.time<deadline){Track(owner,baseline,found);yield return null;}Track(owner,baseline,found);
        Check(found.Count==2*sequence.MagazineSize && found.Values.Sum()==2*sequence.MagazineDamage,"Ráfaga doble pierde misiles o daño");
        // Each interruption case starts a fresh burst, then checks that no missile beyond the
        // first-frame baseline appears.
        sides.ResetWeapons();sides.Fire(true,false,ray);baseline=new System.Collections.Generic.HashSet<StormMissile>(Shots(owner).Select(m=>m));
        sides.EMP();yield return new WaitForSeconds(.6f);
        Check(Shots(owner).All(m=>baseline.Contains(m)) && !sides.Firing(0) && sides.Ammo(0)==0,"PEM no detiene ráfaga");
        sides.ResetWeapons();sides.Fire(true,false,ray);baseline=new System.Collections.Generic.HashSet<StormMissile>(Shots(owner).Select(m=>m));
        HP(owner,0);yield return new WaitForSeconds(.6f);
        Check(Shots(owner).All(m=>baseline.Contains(m)) && !sides.Firing(0),"Dispara después de morir");
        HP(owner,100000);sides.ResetWeapons();sides.Fire(true,false,ray);baseline=new System.Collections.Generic.HashSet<StormMissile>(Shots(owner).Select(m=>m));
        p.PreviewSide(0,0,null);sides.Configure(0);yield return new WaitForSeconds(.6f);
        Check(Shots(owner).All(m=>baseline.Contains(m)),"Cambiar de arma deja ráfaga pendiente");
        Destroy(owner.gameObject);
        // The StormRackWeapon itself is tested here with two copies forced through the profile.
        var legacy=Owner(new Vector3(15100,100,15000),out var legacyTurret);legacy.Pilot.Profile.StormCopies[0]=2;
        var rack=legacy.gameObject.AddComponent<StormRackWeapon>();rack.Initialize(legacyTurret);rack.Configure(0);Check(rack.Copies==2,"Preparación de dos lanzadores heredados");
        baseline=new System.Collections.Generic.HashSet<StormMissile>(Shots(legacy).Select(m=>m));found=new System.Collections.Generic.Dictionary<StormMissile,int>();
        rack.Fire(true,true,new Ray(legacyTurret.position,Vector3.forward));Track(legacy,baseline,found);
        Check(found.Count==1,"Lanzadores heredados no alternan");
        deadline=Time.time+4;while((rack.Firing(0)||rack.Firing(1))&&Time.time<deadline){Track(legacy,baseline,found);yield return null;}Track(legacy,baseline,found);
        Check(found.Count==2*rack.Spec.MagazineSize && found.Values.Sum()==2*rack.Spec.MagazineDamage,"Ráfaga heredada cambia cantidad o daño");
        Destroy(legacy.gameObject);
        // Each energy tier checks that launched missiles follow a 35° aim turn and that deaths or
        // other deployments lose steering control.
        foreach(int energy in new[]{6,8,10,12,16}){
            var pilot=Owner(new Vector3(15500+energy*20,100,15000),out var turret);
            var ys=pilot.Pilot.Profile;ys.PreviewSide(0,0,new ArmoryEntry{Family=ArmoryFamily.StarBreaker,Energy=energy});ys.PreviewSide(0,1,null);
            var weapon=pilot.gameObject.AddComponent<SideArmoryWeapon>();weapon.Initialize(turret);weapon.Configure(0);
            var forwardRay=new Ray(turret.position,Vector3.forward);weapon.Fire(true,false,forwardRay);
            var first=Shots(pilot).FirstOrDefault();
            Check(first!=null && pilot.GetComponent<GemelasTargetLock>()==null,"Star Breaker requiere fijacion "+energy);
            if(first!=null)
            {
                var before=first.transform.forward;var changed=new Ray(turret.position,Quaternion.Euler(0,35,0)*Vector3.forward);float until=Time.time+.28f;
                while(Time.time<until){weapon.Fire(false,false,changed);yield return null;}
                Check(first!=null && Vector3.Angle(before,first.transform.forward)>15,"Misil en vuelo ignora movimiento de mira "+energy);
                Check(Shots(pilot).Count()>=2,"No continua la rafaga al soltar el gatillo "+energy);
                Check(Shots(pilot).All(m=>m.transform.forward.x>.08f),"Misiles posteriores conservan punto antiguo "+energy);
                var sync=pilot.GetComponent<StormManualAim>();int id=pilot.DeploymentId;HP(pilot,0);
                Check(!sync.TryPoint(id,out _),"Muerto mantiene control "+energy);
                HP(pilot,100000);Check(!sync.TryPoint(id+1,out _),"Otro despliegue controla misil anterior "+energy);
            }
            foreach(var shot in Shots(pilot).ToArray())Destroy(shot.gameObject);Destroy(pilot.gameObject);yield return null;
        }
        // The launch sound must be one short clip per missile, between 0.15 and 0.22 s, and not
        // near-silent.
        var clip=Resources.Load<AudioClip>("Audio/StarBreakerLaunch");Check(clip!=null && clip.length>.15f && clip.length<.22f,"Falta sonido separado por misil");
        if(clip!=null){var v=new float[clip.samples];clip.GetData(v,0);Check(v.Any(d=>Mathf.Abs(d)>.3f),"Sonido silencioso");}
        // Adding TargetOutline to a disabled camera must register no command buffers before image
        // effects.
        var old=new GameObject("Selección solo recuadro");var cam=old.AddComponent<Camera>();cam.enabled=false;old.AddComponent<TargetOutline>();
        Check(cam.GetCommandBuffers(UnityEngine.Rendering.CameraEvent.BeforeImageEffects).Length==0,"Todavía aplica relieve rojo al mech");
        Destroy(old);
        CombatAudio.Master=previousMaster;
        // Report lists PASS or FAIL, the app version, the check count, and each recorded error.
        System.IO.File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nComprobaciones: "+checks+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors));
        Application.logMessageReceived-=Log;Application.Quit(errors.Count==0?0:1);
    }
}
public static class StormVolley
{
    /// <summary>
    /// Round count equals the visible tip count for the energy.
    /// </summary>
    public static int Rounds(int energy) => StormRackWeapon.VisibleTips(energy);
    public static void LaunchRound(Transform root,Transform muzzle,Vector3 target,PracticeTarget owner,WeaponRankSpec spec,Material glow,Material metal,int round)
    {
        int roundTotal=spec.MagazineSize;
        root.GetComponent<StarBreakerLoadedMissiles>()?.Launched(round,spec.ReloadSeconds);
        var ports=root.GetComponent<StarBreakerPorts>();
        // Ports are reused in rotation, so round 7 with 6 ports uses port 1.
        Transform port=ports!=null && ports.Points.Length>0?ports.Points[round%ports.Points.Length]:null;
        // Without ports, rounds fan out on a 3-wide grid: x offsets -0.13, 0, 0.13, with rows 0.18
        // apart starting 0.09 below the muzzle.
        var launch=port!=null?port.position:muzzle.position+muzzle.right*(round%3-1)*.13f+muzzle.up*((round/3-.5f)*.18f);
        var end=target;
        // The JSON round-trip gives each round its own spec copy so the shared spec stays
        // unchanged; the differences telescope to the full magazine damage, e.g. 100 over 6 rounds
        // with integer values gives 16, 17, 17, 16, 17, 17.
        var roundSpec=JsonUtility.FromJson<WeaponRankSpec>(JsonUtility.ToJson(spec));roundSpec.DamagePerMissile=(round+1)*spec.MagazineDamage/roundTotal-round*spec.MagazineDamage/roundTotal;
        StormMissile.Launch(launch,(end-launch).normalized,muzzle.forward,glow,glow,metal,glow,null,owner.Team,owner.transform,roundSpec,Vector3.zero);
    }
}
