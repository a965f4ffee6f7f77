/*
 * Deals a five-second damage-over-time effect to a target and draws it as a flat lava disc that
 * follows that target. Update moves the disc and passes elapsed time to AdvanceDamage. It destroys
 * the object when time runs out, or when either side dies, redeploys or joins the other's team.
 * Copies started remotely only draw.
 */
using UnityEngine;
using UnityEngine.Rendering;

public sealed class AngelLavaEffect:MonoBehaviour
{
    public const float Seconds=5f;
    public const float PulseProposal=.25f;
    public const float DamageFraction=.3f;
    public const int PulseCount=20;
    bool visualOnly; PracticeTarget owner,target; int ownerDeployment,targetDeployment,pulses,maximumAtStart; float born; Material material;
    /// <summary>
    /// Splits 30% of max HP over 20 pulses by differencing rounded running totals, so the pulses
    /// always add up to the rounded total. For example, max 1010 gives a total of 303 and pulses of
    /// 15, 15, 15, 16 and so on.
    /// </summary>
    public static int DamageForPulse(int maximum,int index){if(index<0||index>=PulseCount)return 0;int total=Mathf.RoundToInt(Mathf.Max(0,maximum)*DamageFraction);return Mathf.RoundToInt(total*((index+1f)/20f))-Mathf.RoundToInt(total*(index/20f));}
    public bool VisualOnly{get{return visualOnly;}}
    public void BeginRemote(PracticeTarget source,PracticeTarget victim,float remaining){visualOnly=true;Begin(source,victim);SyncRemoteRemaining(remaining);}
    /// <summary>
    /// Back-dates born so that Remaining equals the given value; for example, remaining 3 places
    /// born 2 s in the past.
    /// </summary>
    public void SyncRemoteRemaining(float remaining){if(visualOnly)born=Time.time-(Seconds-Mathf.Clamp(remaining,0,Seconds));}
    public float Remaining{get{return Mathf.Max(0f,Seconds-(Time.time-born));}}
    public void Begin(PracticeTarget source,PracticeTarget victim)
    {
        // Deployment ids and max HP are snapshotted here, so a respawn ends the effect and later
        // max HP changes leave the damage schedule unchanged.
        owner=source;target=victim;ownerDeployment=owner.DeploymentId;targetDeployment=target.DeploymentId;maximumAtStart=target.MaxHP;born=Time.time;if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)return;
        // Outside play mode Destroy is not allowed, hence DestroyImmediate.
        GameObject plane=GameObject.CreatePrimitive(PrimitiveType.Cylinder);plane.name="Circulo lava - propuesta visual";Collider col=plane.GetComponent<Collider>();col.enabled=false;if(Application.isPlaying)Destroy(col);else DestroyImmediate(col);
        plane.transform.SetParent(transform,false);plane.transform.localScale=new Vector3(2.5f,.025f,2.5f);Shader shader=Resources.Load<Shader>("Effects/AngelLavaSurface");material=shader!=null?new Material(shader):new Material(Shader.Find("Unlit/Color")){color=new Color(1,.19f,.015f)};plane.GetComponent<Renderer>().sharedMaterial=material;transform.position=target.transform.position+Vector3.up*.03f;
    }
    void Update()
    {
        if(owner==null||target==null||!owner.IsAlive||!target.IsAlive||owner.DeploymentId!=ownerDeployment||target.DeploymentId!=targetDeployment||owner.Team==target.Team){Destroy(gameObject);return;}
        float elapsed=Mathf.Min(Seconds,Time.time-born);AdvanceDamage(elapsed);
        transform.position=target.transform.position+Vector3.up*.03f;
        if(elapsed>=Seconds)Destroy(gameObject);
    }
    public void AdvanceDamage(float elapsed)
    {
        if(visualOnly)return;
        if(owner==null||target==null||!owner.IsAlive||!target.IsAlive||owner.Team==target.Team||owner.DeploymentId!=ownerDeployment||target.DeploymentId!=targetDeployment)return;
        // Counts the pulses owed so far at one per 0.25 s, capped at 20. The epsilon keeps exact
        // multiples from flooring one short, and a long frame pays several owed pulses at once.
        int should=Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(0,elapsed)+.00001f)/PulseProposal),0,PulseCount);
        while(pulses<should && target.IsAlive)
        {
            int damage=DamageForPulse(maximumAtStart,pulses);
            pulses++;
            target.Receive(damage,owner.Team,owner.transform.position,owner);
        }
    }
    void OnDestroy(){if(material!=null){if(Application.isPlaying)Destroy(material);else DestroyImmediate(material);}}
}
