/*
 * Drives the starter mechs' active ability for the mech in Slot. Slot 5 raises a shield that soaks
 * damage until depleted, shown as a three-ring halo whose lit plates track the remaining shield.
 * Slot 6 forwards activation, readiness, cooldown and EMP to VigiaSpecter, and slot 7 hides its
 * effect and hands visuals to DepredadorCloakVisual. Configure must run first to set slot, stars
 * and the health source; Activate starts an effect, Absorb and ApplyEMP end it and start the
 * recharge, and Update animates it. RadarVisible reads the same state to hide cloaked enemies.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>Habilidad de los mechs iniciales: PIONERO 5 levanta un escudo con halo de rombos,
/// VIGÍA 6 delega en su radar y DEPREDADOR 7 se camufla.</summary>
public sealed class StarterMechAbility : MonoBehaviour
{
    public int Slot { get; private set; }
    public int Stars { get; private set; } = 1;
    PracticeTarget health;
    /// <summary>
    /// hitAt starts at -9 so the halo's hit flash is already faded when the shield first appears.
    /// </summary>
    float activeUntil, readyAt, hitAt = -9f;
    int shieldHP;
    GameObject effect;
    Material energy;

    /// <summary>
    /// The shield slot stays active while shield points remain; other slots stay active until
    /// activeUntil passes.
    /// </summary>
    public bool Active => enabled && health!=null && health.IsAlive && (Slot==5 ? shieldHP>0 : Time.time<activeUntil);
    public float ActiveRemaining => !Active || Slot==5 ? 0f : Mathf.Max(0f,activeUntil-Time.time);
    public float CooldownRemaining => Slot==6 ? GetComponent<VigiaSpecter>()?.CooldownRemaining ?? 0 : Mathf.Max(0,readyAt-Time.time);
    public float Recharge => StarterMechs.Recharge(Slot,Stars);
    /// <summary>
    /// Besides cooldown, readiness needs a live, unstunned mech and no effect already running.
    /// </summary>
    public bool Ready => Slot==6 ? GetComponent<VigiaSpecter>()?.Ready ?? false : enabled && health!=null && health.IsAlive && !health.IsStunned && !Active && Time.time>=readyAt;
    public int ShieldHP => Active && Slot==5 ? shieldHP : 0;
    public const float HaloRadius = 1.85f;
    /// <summary>Tres anillos de dieciséis rombos.</summary>
    const int HaloRings = 3, HaloPlates = 16;
    const float HaloNear = 2.2f, HaloFar = 4.5f;
    static readonly float[] HaloHeights = { .6f,1.5f,2.4f };
    static readonly float[] HaloSpin = { 55f,-38f,55f };
    /// <summary>
    /// Per-plate lighting thresholds, indexed like plates.
    /// </summary>
    int[] plateRank;
    int maxShield;
    Mesh plateMesh;
    MaterialPropertyBlock plateBlock;
    readonly List<Renderer> plates = new List<Renderer>();
    readonly List<LineRenderer> rims = new List<LineRenderer>();
    readonly List<Transform> rings = new List<Transform>();
    float startedAt;
    public int ShieldMaximum => Slot==5 ? maxShield : 0;
    public void Configure(int id, int stars)
    {
        // A slot change destroys the old effect so BuildEffect rebuilds it with the new slot's
        // colour and shape.
        if (Slot!=id) ClearEffect();
        health=GetComponent<PracticeTarget>(); Slot=id; Stars=stars; ResetDeployment();
        // Slots 8, 9, 11, 12 and any slot CometaFlight supports leave this component disabled.
        enabled=MechRoster.Added(id) && id!=8 && id!=9 && !CometaFlight.Supports(id) && id!=11 && id!=12;
        var vigia=GetComponent<VigiaSpecter>();
        if (id==6) (vigia != null ? vigia : gameObject.AddComponent<VigiaSpecter>()).Configure(stars);
        else if (vigia!=null) vigia.enabled=false;
    }
    public void ResetDeployment()
    {
        GetComponent<VigiaSpecter>()?.ResetDeployment(); GetComponent<DepredadorCloakVisual>()?.Restore();
        // Zeroed timers make the ability ready immediately, since Time.time is never below 0.
        activeUntil=readyAt=0; shieldHP=0; if (effect!=null) effect.SetActive(false);
    }
    /// <summary>Enciende el equipo por la duración escalada por estrellas. Devuelve falso si no está lista.</summary>
    public bool Activate()
    {
        if (Slot==6) return GetComponent<VigiaSpecter>()?.Activate() ?? false;
        if (!Ready) return false;
        float duration=StarterMechs.Duration(Slot,Stars);
        activeUntil=Time.time+duration;
        readyAt=activeUntil+Recharge;
        startedAt=Time.time;
        // The shield has no timer: both times are cleared, so readiness returns only after Absorb
        // or ApplyEMP drains it and sets readyAt.
        if (Slot==5)
        {
            /* El escudo dura hasta agotarse. */
            activeUntil=readyAt=0f;
            shieldHP=Mathf.RoundToInt(health.MaxHP*StarterMechs.PioneroShieldFraction(Stars));
            maxShield=shieldHP;
        }
        BuildEffect();
        foreach (var r in effect.GetComponentsInChildren<Renderer>(true)) r.enabled=true;
        effect.SetActive(Slot!=7);
        if (Slot==7)
            (TryGetComponent(out DepredadorCloakVisual depredadorCloakVisual) ? depredadorCloakVisual : gameObject.AddComponent<DepredadorCloakVisual>()).Initialize(this);
        return true;
    }
    public int Absorb(int damage)
    {
        // Damage passes through when no shield is up. For example, with shieldHP 40 and damage
        // 100, 40 is absorbed, 60 is returned, the shield breaks, and the recharge starts now.
        if (!Active || Slot!=5) return damage;
        int absorbed=Mathf.Min(shieldHP,damage);
        shieldHP-=absorbed;
        if (absorbed>0) hitAt=Time.time;
        if (shieldHP==0) { activeUntil=Time.time; readyAt=Time.time+Recharge; if(effect!=null) effect.SetActive(false); }
        return damage-absorbed;
    }
    public void ApplyEMP()
    {
        if (!enabled) return;
        if (Slot==6) GetComponent<VigiaSpecter>()?.EMP();
        // Ends whatever is running and starts a full recharge, even if the ability was idle.
        activeUntil=Time.time; readyAt=Time.time+Recharge; shieldHP=0; if(effect!=null) effect.SetActive(false);
    }
    public static bool TeamDetects(int observerTeam,PracticeTarget target)
    {
        // Returns false for every input, so RadarVisible hides any enemy whose cloak is on.
        return false;
    }
    /// <summary>Un enemigo es visible salvo que esté camuflado y el equipo no lo detecte.</summary>
    public static bool RadarVisible(int observerTeam,PracticeTarget target)
    {
        if (target==null || !target.IsAlive) return false;
        if (target.Team==observerTeam) return true;
        var ability=target.GetComponent<StarterMechAbility>();
        // A DepredadorCloakVisual's RemoteActive decides when that component exists; otherwise the
        // local ability's slot 7 Active state does.
        bool unstableCloak=target.GetComponent<DepredadorCloakVisual>()?.RemoteActive ?? (ability!=null && ability.Slot==7 && ability.Active);
        return !unstableCloak || TeamDetects(observerTeam,target);
    }
    void BuildEffect()
    {
        if (effect!=null) return;
        // Built once per slot on layer 2, the layer Scan in the nanobot cloud excludes.
        effect=new GameObject("Habilidad · "+Slot); effect.transform.SetParent(transform,false); effect.layer=2;
        energy=new Material(Shader.Find("Legacy Shaders/Particles/Additive"));
        energy.SetColor("_TintColor", Slot==5 ? new Color(1f,.05f,.06f,.7f) : Slot==6 ? new Color(.05f,.8f,1f,.6f) : new Color(.6f,.14f,1f,.5f));
        if (Slot==5) { BuildHalo(); return; }
        var line=effect.AddComponent<LineRenderer>(); line.sharedMaterial=energy; line.useWorldSpace=false; line.loop=true; line.widthMultiplier=.035f; line.positionCount=64;
        // A 64-point unit circle at height 0.12; slot 6 scales it out to radar range and the
        // remaining slots pulse it.
        for (int i=0;i<64;i++) line.SetPosition(i,new Vector3(Mathf.Sin(i*Mathf.PI/32),.12f,Mathf.Cos(i*Mathf.PI/32)));
    }
    /// <summary>Tres anillos de dieciséis rombos; cada rombo se prende según el escudo restante.</summary>
    void BuildHalo()
    {
        // Positions are divided by PioneroScale while the effect is scaled by it, so the halo's
        // world radius stays HaloRadius.
        float scale=1f/MechRoster.PioneroScale;
        float radius=HaloRadius*scale;
        effect.transform.localScale=Vector3.one*MechRoster.PioneroScale; effect.transform.localRotation=Quaternion.identity;
        plateMesh=new Mesh{ name="Rombo del halo de Pionero" };
        /* Doble cara para que los rombos no desaparezcan por backface culling. */
        plateMesh.vertices=new[]{new Vector3(0f,.34f,0f), new Vector3(.22f,0f,0f), new Vector3(0f,-.34f,0f), new Vector3(-.22f,0f,0f)};
        // Each triangle appears in both windings, so the rhombus shows from either side.
        plateMesh.triangles=new[]{0,1,2,0,2,3, 2,1,0,3,2,0}; plateMesh.RecalculateNormals();
        plateBlock=new MaterialPropertyBlock(); plateRank=new int[HaloRings*HaloPlates];
        plates.Clear(); rims.Clear(); rings.Clear();
        for (int ring=0;ring<HaloRings;ring++)
        {
            var row=new GameObject("Anillo del halo "+(ring+1)).transform; row.gameObject.layer=2; row.SetParent(effect.transform,false);
            row.localPosition=Vector3.up*HaloHeights[ring]*scale; rings.Add(row);
            var rim=row.gameObject.AddComponent<LineRenderer>(); rim.sharedMaterial=energy; rim.useWorldSpace=false; rim.loop=true; rim.widthMultiplier=.03f; rim.positionCount=72;
            rim.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; rim.receiveShadows=false;
            for (int i=0;i<72;i++) { float angle=i*Mathf.PI/36f; rim.SetPosition(i,new Vector3(Mathf.Sin(angle),0f,Mathf.Cos(angle))*radius); }
            rims.Add(rim);
            for (int i=0;i<HaloPlates;i++)
            {
                // Offsetting each ring by half a plate spacing (11.25°) staggers the rows.
                float angle=(i+ring*.5f)*Mathf.PI*2f/HaloPlates;
                int order=ring*HaloPlates+i;
                // Because 17 and 48 share no factor, ranks form a permutation of 0–47, scattering
                // which plates go dark first; order 1 gets 17 and order 3 gets 3.
                plateRank[order]=(order*17)%48;
                var plate=new GameObject("Rombo protector"){ layer=2 }; plate.transform.SetParent(row,false);
                plate.transform.localPosition=new Vector3(Mathf.Sin(angle),0f,Mathf.Cos(angle))*radius;
                plate.transform.localRotation=Quaternion.Euler(0f,angle*Mathf.Rad2Deg,0f);
                plate.AddComponent<MeshFilter>().sharedMesh=plateMesh;
                var renderer=plate.AddComponent<MeshRenderer>(); renderer.sharedMaterial=energy;
                renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
                plates.Add(renderer);
            }
        }
    }
    /// <summary>Los anillos giran; la distancia a cámara cambia el brillo y los golpes lo aclaran.</summary>
    void UpdateHalo()
    {
        float now=Time.time;
        // The halo grows in over 0.35 s after activation.
        float expand=Mathf.SmoothStep(0f,1f,(now-startedAt)/.35f);
        float vanish=Slot==5 ? 1f : Mathf.Clamp01((activeUntil-now)/.5f);
        float shield=maxShield>0 ? Mathf.Clamp01((float)shieldHP/maxShield) : 0f;
        // Below a quarter shield, alpha flickers between 0.5 and 1.
        float pulse=shield<.25f ? .75f+.25f*Mathf.Sin(now*40f) : 1f;
        /* Destello breve tras recibir un golpe. */
        float hitFlash=Mathf.Clamp01(1f-(now-hitAt)/.2f);
        float alpha=expand*vanish*pulse;
        effect.transform.localScale=Vector3.one*MechRoster.PioneroScale*(.85f+.15f*expand);
        // Rim alpha runs from 0.15 at empty shield to 0.5 at full, times the overall alpha.
        for (int ring=0;ring<rings.Count;ring++) { rings[ring].localRotation=Quaternion.Euler(0,now*HaloSpin[ring],0); rims[ring].endColor=rims[ring].startColor=new Color(1,1,1,(.3f+.7f*shield)*.5f*alpha); }
        var head=Camera.main;
        int count=plates.Count;
        Color red=new Color(1f,.05f,.06f,.55f), peak=new Color(1f,.45f,.25f,.85f);
        for (int i=0;i<count;i++)
        {
            var plate=plates[i];
            if (plate==null) continue;
            // A plate with rank r lights as shield·48−r. For example, at half shield plates ranked
            // below 24 are fully on and the rest are off.
            float on=Mathf.Clamp01(shield*count-plateRank[i]);
            // Plates within 2.2 m of the camera drop to 15% brightness, rising to full at 4.5 m.
            float near=head!=null ? Mathf.Lerp(.15f,1f,Mathf.InverseLerp(HaloNear,HaloFar,Vector3.Distance(head.transform.position,plate.transform.position))) : 1f;
            plateBlock.SetColor("_TintColor",Color.Lerp(red,peak,hitFlash)*new Color(1,1,1,on*alpha*near));
            plate.SetPropertyBlock(plateBlock);
        }
    }
    void Update()
    {
        if (effect==null) return;
        effect.SetActive(Active && Slot!=7);
        if (!Active) return;
        if (Slot==5) { UpdateHalo(); return; }
        // The slot 6 ring sweeps from 0 to RadarRange every 1.5 s; for example, 0.75 s into a
        // cycle its radius is half the range.
        if (Slot==6) { float radius=Mathf.Repeat(Time.time,1.5f)/1.5f*StarterMechs.RadarRange(Stars); effect.transform.localScale=new Vector3(radius,1,radius); return; }
        // The remaining slots breathe between scale 0.62 and 0.78.
        float heatbeat=.7f+Mathf.Sin(Time.time*4)*.08f; effect.transform.localScale=Vector3.one*heatbeat;
    }
    void OnDisable()
    {
        GetComponent<DepredadorCloakVisual>()?.Restore();
        if (effect!=null) effect.SetActive(false);
    }
    void ClearEffect()
    {
        if (effect!=null) { effect.SetActive(false); Destroy(effect); }
        // Frees the mesh and material this component created, and empties the lists so the halo
        // can be rebuilt.
        if (plateMesh!=null) Destroy(plateMesh); plateMesh=null; plates.Clear(); rims.Clear(); rings.Clear(); effect=null;
        if (energy!=null) Destroy(energy); energy=null;
    }
    void OnDestroy() { ClearEffect(); }
}
