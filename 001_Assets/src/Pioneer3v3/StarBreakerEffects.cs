/*
 * Spreads Star Breaker nanobots. Spawn places a three-second cloud that infects the directly hit
 * target and then rescans each frame for enemies inside its sphere that have a clear line of
 * sight. Each infection records the target's deployment id, applies an aim or nanobot mark, and
 * adds a StarBreakerNanobotSwarm. The swarm then pays the cloud's damage out gradually over three
 * seconds. ShowImpact builds or replays a visual-only copy of the cloud through CombatVisualPool.
 */
using UnityEngine;

/// <summary>Nube continua de nanobots; dura 3 s e infecta una vez por despliegue a los enemigos visibles dentro del radio.</summary>
public sealed class StarBreakerNanobotCloud : MonoBehaviour
{
    public const float CloudSeconds = 3f, AttachedSeconds = 3f;
    bool visualOnly;
    int team, damage;
    float radius, expires, aimDisruption;
    Vector3 source;
    PracticeTarget attacker, protectedTarget;
    MechBattleRun run;
    /// <summary>
    /// Maps each infected target to the DeploymentId it had when infected. A target is therefore
    /// hit once per deployment, but it can be infected again if it redeploys while the cloud still
    /// lives.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<PracticeTarget, int> infected = new System.Collections.Generic.Dictionary<PracticeTarget, int>();
    Collider[] nearby = new Collider[64];
    RaycastHit[] rays = new RaycastHit[16];
    public static void Spawn(Vector3 point, int team, int damage, float radius, Vector3 source, PracticeTarget attacker, PracticeTarget direct, PracticeTarget protectedTarget, MechBattleRun run, float aimDisruption = 0f)
    {
        var go=new GameObject("StarBreaker · nube de nanobots 3 s"); go.transform.position=point;
        var c=go.AddComponent<StarBreakerNanobotCloud>(); c.aimDisruption=aimDisruption;
        c.team=team; c.damage=damage; c.radius=radius; c.source=source; c.attacker=attacker; c.protectedTarget=protectedTarget; c.run=run; c.expires=Time.time+CloudSeconds;
        // Particles are skipped on the Null graphics device, used when running without graphics,
        // but infection still runs.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) AttachParticles(go, radius);
        // The direct target is infected first with no line-of-sight check; Scan then handles
        // everything else in the radius.
        c.Infect(direct); c.Scan();
    }
    public static void ShowImpact(Vector3 point, float radius, int particleLimit=900)
    {
        // The key joins the radius in round-trip invariant format with the particle limit, so only
        // clouds of identical size and density are reused. For example, radius 2.5 with limit 300
        // gives StarBreakerCloud:2.5:300.
        string key="StarBreakerCloud:"+radius.ToString("R", System.Globalization.CultureInfo.InvariantCulture)+":"+particleLimit;
        if (CombatVisualPool.Replay(key,point,CloudSeconds)) return;
        var go = new GameObject("StarBreaker · nube remota reutilizable"); go.transform.position=point;
        AttachParticles(go,radius);
        // Below the default 900, the limit caps both the particle count and the emission rate. For
        // example, 300 gives at most 300 particles emitted at 300 per second instead of 700.
        if (particleLimit < 900)
        {
            var system=go.GetComponent<ParticleSystem>(); var main=system.main; main.maxParticles=Mathf.Max(1,particleLimit);
            var emission=system.emission; emission.rateOverTime=particleLimit;
        }
        // The component is added disabled, so its Update never scans or destroys the object; how
        // long the object stays up is left to CombatVisualPool.
        go.AddComponent<StarBreakerNanobotCloud>().enabled=false; CombatVisualPool.Retain(go,key,CloudSeconds);
    }
    static void AttachParticles(GameObject go, float radius)
    {
        var p = go.AddComponent<ParticleSystem>(); var main = p.main;
        main.startLifetime=0.9f; main.startSpeed=0.55f; main.startSize=new ParticleSystem.MinMaxCurve(.018f,.04f);
        main.startColor=new ParticleSystem.MinMaxGradient(new Color(.35f,.04f,.8f,.7f), new Color(.8f,.25f,1f,.95f));
        main.simulationSpace=ParticleSystemSimulationSpace.World; main.maxParticles=900;
        var shape=p.shape; shape.shapeType=ParticleSystemShapeType.Sphere; shape.radius=radius;
        var emission=p.emission; emission.rateOverTime=700f;
        var noise=p.noise; noise.enabled=true; noise.strength=.8f; noise.frequency=1.5f; noise.scrollSpeed=1.2f;
        p.GetComponent<ParticleSystemRenderer>().sharedMaterial=new Material(Shader.Find("Particles/Standard Unlit"));
    }
    void Infect(PracticeTarget target)
    {
        if (target==null || target==protectedTarget || !target.IsTargetable || target.Team==team) return;
        if (infected.TryGetValue(target, out int deployment) && deployment==target.DeploymentId) return;
        infected[target]=target.DeploymentId;
        // A positive aimDisruption gives the aim-disrupting variant with an Arc mark; otherwise
        // the target gets the plain Star Breaker mark.
        if (aimDisruption>0f) { target.DisruptAim(aimDisruption); target.MarkArcNanobots(AttachedSeconds); }
        else target.MarkStarBreakerNanobots(AttachedSeconds);
        target.GetComponent<DeathAngelAbility>()?.NotifyHit(attacker);
        target.gameObject.AddComponent<StarBreakerNanobotSwarm>().Setup(damage,team,source,attacker,run,target);
    }
    void Scan()
    {
        int count;
        while ((count=Physics.OverlapSphereNonAlloc(transform.position,radius,nearby,~4,QueryTriggerInteraction.Ignore))==nearby.Length) System.Array.Resize(ref nearby,nearby.Length*2);
        for (int i=0;i<count;i++)
        {
            var collider=nearby[i]; var t=collider.GetComponentInParent<PracticeTarget>();
            if (t==null || t==protectedTarget || !t.IsTargetable || t.Team==team || infected.TryGetValue(t,out int infectedDeployment) && infectedDeployment==t.DeploymentId) continue;
            Vector3 offset=collider.bounds.center-(transform.position+Vector3.up*.12f);
            bool hidden=false; int hits;
            while ((hits=Physics.RaycastNonAlloc(transform.position+Vector3.up*.12f,offset.normalized,rays,offset.magnitude,~4,QueryTriggerInteraction.Ignore))==rays.Length) System.Array.Resize(ref rays,rays.Length*2);
            // A hit blocks sight only if it belongs to no PracticeTarget and is not a same-team
            // BarrierShield. A blocked target is simply tried again next frame.
            for (int j=0;j<hits;j++) { var hit=rays[j]; if (hit.collider.GetComponentInParent<PracticeTarget>()!=null) continue; var shield=hit.collider.GetComponent<BarrierShield>(); if (shield!=null && shield.Team==team) continue; hidden=true; break; }
            if (!hidden) Infect(t);
        }
    }
    /// <summary>
    /// Rescans every frame until three seconds after Spawn, so enemies that walk in later are still
    /// infected.
    /// </summary>
    void Update() { if (Time.time>=expires) Destroy(gameObject); else if (!visualOnly) Scan(); }
    void OnDestroy() { var r=GetComponent<ParticleSystemRenderer>(); if(r!=null && r.sharedMaterial!=null) Destroy(r.sharedMaterial); }
}

/// <summary>Componente pequeño que reparte el daño de los nanobots a lo largo de 3 s.</summary>
public sealed class StarBreakerNanobotSwarm : MonoBehaviour
{
    PracticeTarget target, attacker; MechBattleRun run; Vector3 source; int team, budget, paid, deployment; float started;
    public void Setup(int damage, int team, Vector3 source, PracticeTarget attacker, MechBattleRun run, PracticeTarget target)
    {
        this.target=target; this.attacker=attacker; this.run=run; this.team=team; this.source=source; budget=damage; deployment=target.DeploymentId; started=Time.time;
    }
    void Update()
    {
        // Stops and removes itself once the target dies, redeploys or joins the swarm's team;
        // damage already dealt stays dealt.
        if (target==null || !target.IsAlive || target.DeploymentId!=deployment || target.Team==team) { Destroy(this); return; }
        float p=Mathf.Clamp01((Time.time-started)/StarBreakerNanobotCloud.CloudSeconds);
        // Deals what the linear schedule owes beyond what was already paid, so the total reaches
        // exactly the budget at three seconds. For example, with budget 30 at 1.5 s, p is 0.5 and
        // floor(15) is 15; if 12 was paid before, 3 is dealt now.
        int due=Mathf.FloorToInt(budget*p)-paid;
        if (due>0) { paid+=due; target.Receive(due,team,source,attacker,run,false,false); }
        if (p>=1f) Destroy(this);
    }
}
