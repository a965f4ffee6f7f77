/*
 * Runs the Tesla healing ability. Track picks the ally closest to the aim ray, and Activate then
 * starts a 25 s cooldown, fires a HealingBolt at that ally if there is one, and spawns a
 * HealingDome on the owner. The dome heals allied targets within 16 units for 15 s, following its
 * source while that source stays alive in the same deployment. ResetDeployment, ApplyEMP and
 * OnDisable clear the dome, and each bolt removes itself on arrival, after a timeout or when it
 * loses its target.
 */
using UnityEngine;

/// <summary>Capacidad de Heiler Tesla: disparo curador a un aliado y bruma curadora de área.</summary>
public sealed class TeslaHealing:MonoBehaviour
{
    /// <summary>
    /// Radius is in world units and Duration and Recharge are in seconds; the bolt passes
    /// DirectFraction to HealFraction once, while the dome scales Rate by deltaTime, giving 0.03
    /// per second.
    /// </summary>
    public const float Radius=16f,Duration=15f,Recharge=25f,DirectFraction=0.3f,Rate=0.03f;
    /// <summary>
    /// readyAt starts at 0, so the ability is ready as soon as the component is enabled.
    /// </summary>
    PracticeTarget owner;HealingDome dome;float readyAt;
    public PracticeTarget Ally{get;private set;}
    public bool Ready=>enabled&&Time.time>=readyAt;
    public float CooldownRemaining=>Mathf.Max(0f,readyAt-Time.time);
    public bool InsideDome=>dome!=null&&dome.Contains(transform.position);
    /// <summary>
    /// After the dome destroys itself, Unity's null check treats it as gone, so this reads 0.
    /// </summary>
    public float ActiveRemaining=>dome==null?0f:Mathf.Max(0f,dome.Expires-Time.time);
    void Awake()=>owner=GetComponent<PracticeTarget>();
    public void Track(Ray ray)
    {
        // best starts at 6 degrees, so only allies inside a 6 degree cone of the ray qualify, and
        // the smallest angle wins; allies farther than 100 units are skipped.
        Ally=null;float best=6f;foreach(var a in FindObjectsByType<PracticeTarget>())
        {
            if(a==owner||!a.IsTargetable||a.Team!=owner.Team)continue;
            var to=GemelasTargetLock.Centre(a)-ray.origin;if(to.magnitude>100f)continue;
            float deg=Vector3.Angle(ray.direction,to);
            if(deg>=best)continue;
            // Any hit whose collider has no BarrierShield of the owner's team blocks the shot, so
            // friendly shields let it through; triggers are ignored.
            bool blocked=false;foreach(var hit in Physics.RaycastAll(ray.origin,to.normalized,to.magnitude,-769,QueryTriggerInteraction.Ignore))
            {var sh=hit.collider.GetComponent<BarrierShield>();if(sh==null||sh.Team!=owner.Team){blocked=true;break;}}
            if(blocked)continue;
            best=deg;Ally=a;
        }
    }
    public bool Activate()
    {
        // A refusal leaves all state unchanged.
        if(!Ready||owner==null||!owner.IsAlive||owner.IsStunned)return false;
        readyAt=Time.time+Recharge;
        // Ally comes from the most recent Track call; if it is null, only the dome is created.
        if(Ally!=null)HealingBolt.Create(transform.position+Vector3.up*3f,Ally,owner.Team);
        dome=HealingDome.Create(transform.position,owner.Team,owner);
        CombatAudio.Nemesis(transform.position,true,true);return true;
    }
    /// <summary>Reinicio local del despliegue y de la recarga.</summary>
    public void ResetDeployment(){if(dome!=null)Destroy(dome.gameObject);dome=null;Ally=null;readyAt=0f;}
    /// <summary>
    /// While disabled this does nothing; otherwise the full recharge restarts, so an EMP at time 40
    /// leaves the ability ready at 65.
    /// </summary>
    public void ApplyEMP(){if(!enabled)return;ResetDeployment();readyAt=Time.time+Recharge;}
    void OnDisable()=>ResetDeployment();
}

public sealed class HealingBolt:MonoBehaviour
{
    PracticeTarget target;int team;float end;LineRenderer beam;Material material;
    public static void Create(Vector3 from,PracticeTarget target,int team)
    {
        var go=new GameObject("Tesla · disparo curador");go.transform.position=from;
        // A bolt lives at most 3 s.
        var b=go.AddComponent<HealingBolt>();b.target=target;b.team=team;b.end=Time.time+3f;
        b.material=new Material(Shader.Find("Sprites/Default"));
        b.material.color=new UnityEngine.Color(.15f,1f,.3f);
        b.beam=go.AddComponent<LineRenderer>();
        b.beam.sharedMaterial=b.material;b.beam.positionCount=2;
        b.beam.startWidth=.22f;b.beam.endWidth=.08f;
    }
    void Update()
    {
        // The bolt is removed if its target is destroyed, becomes untargetable, changes team or is
        // not reached in time.
        if(target==null||!target.IsTargetable||target.Team!=team||Time.time>end){Destroy(gameObject);return;}
        Vector3 to=GemelasTargetLock.Centre(target),from=transform.position;
        // The bolt moves at 70 units per second toward the target's current centre, and the beam
        // trails 1.8 units behind along the direction of travel.
        transform.position=Vector3.MoveTowards(from,to,70f*Time.deltaTime);
        beam.SetPosition(0,transform.position);beam.SetPosition(1,transform.position-(to-from).normalized*1.8f);
        // Within 0.15 units the target is healed once by DirectFraction.
        if(Vector3.Distance(transform.position,to)<.15f){target.HealFraction(TeslaHealing.DirectFraction);Destroy(gameObject);}
    }
    void OnDestroy(){if(material!=null)Destroy(material);}
}

public sealed class HealingDome:MonoBehaviour
{
    int team;HealingNanobotVisual visual;
    PracticeTarget source;int deployment;bool follows;
    public float Expires{get;private set;}
    /// <summary>
    /// A dome without a source is always valid; a following dome ends when its source dies or gets
    /// a new DeploymentId, which is recorded at creation.
    /// </summary>
    bool SourceValid=>!follows||source!=null&&source.IsAlive&&source.DeploymentId==deployment;
    public Vector3 Centre=>follows&&source!=null?source.transform.position:transform.position;
    public bool Contains(Vector3 point)=>SourceValid&&Time.time<Expires&&Vector3.Distance(point,Centre)<=TeslaHealing.Radius;
    /// <summary>Crea cobertura estable; no genera colisiones temporales.</summary>
    public static HealingDome Create(Vector3 position,int team,PracticeTarget source=null)
    {
        // No collider is added, so the dome adds no physics.
        var go=new GameObject("Tesla · bruma curadora sin colision"){transform={position=position}};
        var d=go.AddComponent<HealingDome>();d.team=team;d.source=source;
        d.follows=source!=null;d.deployment=source!=null?source.DeploymentId:0;
        d.Expires=Time.time+TeslaHealing.Duration;
        d.visual=HealingNanobotVisual.Attach(d,TeslaHealing.Radius,team);
        return d;
    }
    void Update()
    {
        // The visual gets to fade out through EndGracefully before the dome object goes.
        if(!SourceValid||Time.time>=Expires)
        {
            if(visual!=null)visual.EndGracefully();
            Destroy(gameObject);return;
        }
        // The dome recentres before healing so distances are measured from the source's current
        // position.
        transform.position=Centre;
        foreach(var t in FindObjectsByType<PracticeTarget>())
            if(t.IsAlive&&t.Team==team&&Contains(t.transform.position))t.HealFraction(TeslaHealing.Rate*Time.deltaTime);
    }
    /// <summary>
    /// The dome snaps to the source again after the source's own movement this frame.
    /// </summary>
    void LateUpdate(){if(SourceValid)transform.position=Centre;}
}
