/*
 * Keeps up to three plasma burn charges on a target. Each charge pays out its own damage budget
 * over twelve 0.25 s ticks, while amber ember cubes, crack lines and a looping plasma sound are
 * shown; a panel is also drawn when the target is a human pilot's own mech. Apply creates or
 * reuses the component on the target and adds a charge. Update pays out the ticks that are due,
 * drops charges that are finished or no longer valid, and calls Clear to tear everything down once
 * none remain. Charges are tied to the deployment ids of both victim and source, so a redeploy of
 * either voids them.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Combustión de plasma: hasta tres cargas persistentes de Forja.
/// Cada impacto añade una carga única; las secuencias activas nunca se reinician.
/// </summary>
public sealed class ForjaPlasma : MonoBehaviour
{
    public const float Seconds = 3f, TickSeconds = .25f;
    public const int MaximumStacks = 3;
    ForjaAudio sound;
    PracticeTarget victim;
    /// <summary>
    /// Captured in Awake; if the victim's DeploymentId later differs, the victim has redeployed and
    /// every charge is void.
    /// </summary>
    int victimDeployment;
    /// <summary>
    /// Source, deployment and team are recorded at hit time; Applied is the damage paid so far and
    /// Ticks the number of pulses done.
    /// </summary>
    sealed class Charge
    {
        public PracticeTarget Source;
        public MechBattleRun Run;
        public int Deployment,Team,Budget,Applied,Ticks;
        public float Born;
    }
    readonly List<Charge> charges = new();
    Transform[] embers;
    LineRenderer[] cracks;
    static Texture2D circle;
    public int Stacks => charges.Count;
    public float Remaining
    {
        get
        {
            float longest=0;
            // Reports the charge with the most time left; e.g. charges born 1.0 s and 2.5 s ago
            // give 2.0 and 0.5, so 2.0 is returned.
            foreach(var item in charges) longest=Mathf.Max(longest,Seconds-(Time.time-item.Born));
            return Mathf.Max(0,longest);
        }
    }
    public static void Apply(PracticeTarget target,PracticeTarget source,int budget)
    {
        // Una carga por impacto; tres como máximo. Siempre suma su daño una única vez.
        if(target==null || source==null || !target.IsAlive || target.Team==source.Team || budget<=0) return;
        var effect=target.GetComponent<ForjaPlasma>();
        if(effect==null) effect=target.gameObject.AddComponent<ForjaPlasma>();
        effect.Add(source,budget);
    }
    void Awake()
    {
        victim=GetComponent<PracticeTarget>();
        victimDeployment=victim.DeploymentId;
    }
    void Add(PracticeTarget source,int budget)
    {
        // Charges from before a redeploy are thrown away before the new one is counted.
        if(victimDeployment!=victim.DeploymentId)
        {
            Clear();
            victimDeployment=victim.DeploymentId;
        }
        // Pruning first keeps expired or invalid charges from forcing the oldest live one out.
        Prune();
        if(charges.Count>=MaximumStacks)
        {
            // La carga nueva sustituye a la más antigua; las otras dos continúan.
            int oldest=0;
            for(int i=1;i<charges.Count;i++) if(charges[i].Born<charges[oldest].Born) oldest=i;
            charges.RemoveAt(oldest);
        }
        // Mantiene su identidad: cada carga reparte sus propios 12 ticks.
        charges.Add(new Charge{Source=source,Run=source.Pilot?.CurrentRun,Deployment=source.DeploymentId,
                               Team=source.Team,Budget=budget,Born=Time.time});
        OverheatStatusIcon.Ensure(victim)?.ApplyLocalPlasma(this);
        if(ForjaProjectile.RenderEffects)
        {
            if(embers==null) CreateVisuals();
            // Sigue audible mientras exista al menos una carga; se apaga al consumirse todas.
            if(sound==null) sound=ForjaAudio.Begin(transform,true);
        }
    }
    /// <summary>
    /// Drops charges whose source is gone, has redeployed, or now shares the victim's team, plus
    /// any older than 3.1 s; the extra 0.1 s leaves room for the final tick to be paid.
    /// </summary>
    void Prune() => charges.RemoveAll(c=>c.Source==null || c.Source.DeploymentId!=c.Deployment || c.Team==victim.Team || Time.time-c.Born>Seconds+.1f);
    void Update()
    {
        if(victim==null || !victim.IsAlive || victim.DeploymentId!=victimDeployment)
        {
            Clear();
            return;
        }
        foreach(var charge in charges)
        {
            // Invalid charges are skipped here and removed by the Prune call below.
            if(charge.Source==null || charge.Source.DeploymentId!=charge.Deployment || charge.Team==victim.Team) continue;
            // 12 pulsos cada 0,25 s, integrando cada impacto por separado.
            int due=Mathf.Min(12,Mathf.FloorToInt((Time.time-charge.Born+.00001f)/TickSeconds));
            while(charge.Ticks<due && victim.IsAlive)
            {
                charge.Ticks++;
                // Pays the cumulative rounded total rather than a fixed share, so the ticks add up
                // to the budget; e.g. budget 7 gives totals of 1, 1 and 2 over ticks 1–3, so tick
                // 2 pays nothing.
                int totalDue=Mathf.RoundToInt(charge.Budget*(charge.Ticks/12f));
                int amount=totalDue-charge.Applied;
                charge.Applied=totalDue;
                if(amount>0) victim.Receive(amount,charge.Team,charge.Source.transform.position,charge.Source,charge.Run,false,false);
            }
        }
        charges.RemoveAll(c=>c.Ticks>=12);
        Prune();
        // With no charges left, Clear stops the sound and destroys the visuals; a later Apply
        // rebuilds them.
        if(charges.Count==0) { Clear(); return; }
        UpdateVisuals();
    }
    void CreateVisuals()
    {
        embers=new Transform[18];
        for(int i=0;i<embers.Length;i++)
        {
            var ember=GameObject.CreatePrimitive(PrimitiveType.Cube);
            ember.name="Nanobot plasma adherido";
            // Layer 2 is Unity's Ignore Raycast layer; the collider is disabled as well as
            // destroyed because Destroy only takes effect at the end of the frame.
            ember.layer=2;
            ember.GetComponent<Collider>().enabled=false;
            Destroy(ember.GetComponent<Collider>());
            ember.GetComponent<Renderer>().sharedMaterial=ForjaVisual.Amber;
            embers[i]=ember.transform;
            embers[i].SetParent(transform,false);
        }
        cracks=new LineRenderer[6];
        for(int i=0;i<cracks.Length;i++)
        {
            var crack=new GameObject("Fisura de plasma"){layer=2};
            crack.transform.SetParent(transform,false);
            var line=crack.AddComponent<LineRenderer>();
            line.positionCount=4; line.startWidth=.018f; line.endWidth=.01f;
            line.sharedMaterial=ForjaVisual.Amber;
            line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            cracks[i]=line;
        }
    }
    Bounds BodyBounds()
    {
        var controller=GetComponent<CharacterController>();
        if(controller!=null && controller.enabled) return controller.bounds;
        var collider=GetComponent<Collider>();
        if(collider!=null && collider.enabled) return collider.bounds;
        // Fallback box about 2.5 high and raised 1.5, used when the body has no enabled controller
        // or collider.
        return new Bounds(transform.position+Vector3.up*1.5f,new Vector3(1.2f,2.5f,1.2f));
    }
    void UpdateVisuals()
    {
        if(embers==null) return;
        var bounds=BodyBounds();
        for(int i=0;i<embers.Length;i++)
        {
            // Steps by about the golden angle in radians so the 18 embers spread around the body
            // without lining up.
            float angle=i*2.39996f;
            var point=bounds.center+new Vector3(Mathf.Cos(angle)*bounds.extents.x*1.03f,
                Mathf.Sin(i*4.3f)*bounds.extents.y*.7f,Mathf.Sin(angle)*bounds.extents.z*1.03f);
            embers[i].position=point;
            // Ember size pulses between 0.009 and 0.037.
            embers[i].localScale=Vector3.one*(.023f+.014f*Mathf.Sin(Time.time*11+i));
        }
        for(int line=0;line<cracks.Length;line++)
            for(int point=0;point<4;point++)
            {
                // Six cracks at 60° steps, each bent by up to ±0.12 rad; their four points run
                // from −0.35 to +0.35 of the body height.
                float angle=line*Mathf.PI/3f+Mathf.Sin(point*2+line)*.12f;
                cracks[line].SetPosition(point,bounds.center+new Vector3(
                    Mathf.Cos(angle)*bounds.extents.x*1.035f,(point/3f-.5f)*bounds.size.y*.7f,
                    Mathf.Sin(angle)*bounds.extents.z*1.035f));
            }
    }
    void Clear()
    {
        ForjaAudio.End(sound);
        sound=null;
        charges.Clear();
        // Visuals are children of the victim, so they are destroyed one by one here rather than
        // with this component.
        if(embers!=null) foreach(var item in embers) if(item!=null) Destroy(item.gameObject);
        if(cracks!=null) foreach(var item in cracks) if(item!=null) Destroy(item.gameObject);
        embers=null; cracks=null;
    }
    static Texture2D Disc()
    {
        if(circle!=null) return circle;
        circle=new Texture2D(96,96,TextureFormat.RGBA32,false);
        var pixels=new Color[96*96]; var center=new Vector2(48,48);
        for(int y=0;y<96;y++) for(int x=0;x<96;x++)
        {
            float d=Vector2.Distance(new Vector2(x+.5f,y+.5f),center);
            // Alpha is 0.16 inside radius 40 and fully opaque from 40 to 46, then fades out toward
            // radius 48.
            float a=d<40?.16f:d<46?1:Mathf.Clamp01(48-d)*.7f;
            pixels[y*96+x]=new Color(1,.73f,.035f,a);
        }
        circle.SetPixels(pixels); circle.Apply(); return circle;
    }
    void OnGUI()
    {
        // The panel is drawn only when the burning mech is the one a human pilot is currently
        // driving.
        if(Stacks==0 || victim==null || !victim.IsAlive || victim.DeploymentId!=victimDeployment ||
            victim.Pilot?.IsHuman!=true || victim.Pilot.Mech!=victim) return;
        // The layout is designed at 720 px height; e.g. at 1080 it is drawn at 1.5×, and scaling
        // is clamped to 0.8–1.5.
        float ui=Mathf.Clamp(Screen.height/720f,.8f,1.5f);
        var oldMatrix=GUI.matrix; var oldColor=GUI.color;
        GUI.matrix=Matrix4x4.TRS(new Vector3(Screen.width*.5f-145*ui,82*ui),
            Quaternion.identity,Vector3.one*ui);
        GUI.color=new Color(1,1,1,.85f+.15f*Mathf.Sin(Time.unscaledTime*7));
        GUI.DrawTexture(new Rect(0,0,58,58),Disc());
        GUI.color=Color.white;
        CombatHUD.Text(new Rect(0,10,58,22),"H · He",11,new Color(1,.9f,.45f),TextAnchor.MiddleCenter);
        CombatHUD.Text(new Rect(0,29,58,20),Remaining.ToString("0.0")+" s",10,Color.white,TextAnchor.MiddleCenter);
        CombatHUD.Text(new Rect(66,2,226,22),"SOBRECALENTAMIENTO",13,new Color(1,.8f,.18f),TextAnchor.MiddleLeft);
        CombatHUD.Text(new Rect(66,23,226,20),"POR PLASMA",12,new Color(1,.8f,.18f),TextAnchor.MiddleLeft);
        CombatHUD.Text(new Rect(66,43,226,18),Stacks+" / 3 cargas de nanobots",10,Color.white,TextAnchor.MiddleLeft);
        GUI.matrix=oldMatrix; GUI.color=oldColor;
    }
    void OnDisable() => Clear();
}
