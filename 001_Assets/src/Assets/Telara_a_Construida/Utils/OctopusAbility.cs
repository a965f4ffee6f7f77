/*
 * Runs a horizontal dash that moves a CharacterController toward an aim point, spawns a
 * RockStoneRain where the dash ends, and starts a cooldown. Each Update casts the controller's
 * capsule ahead and ends the dash on an obstacle, a stall or full distance. A contact hit with an
 * enemy ends it at once. InkCloud keeps a static list of team-owned spheres that block other
 * teams' lines of sight and darken the player's screen while the player is inside one.
 * OctopusTentacles bends bones named in the Tentacle_arm_index pattern so they trail behind the
 * pilot's movement, and straightens them fully along the dash direction read from OctopusAbility.
 */
using System.Collections.Generic;
using UnityEngine;
public sealed class OctopusAbility : MonoBehaviour
{
    public const float Distance=30f,Speed=55f,Paralysis=0f,EnemyProximity=0f,Recharge=12f,PulseRadius=15f;
    RockStoneRain rain; Vector3 direction; float readyAt,paralysisUntil,stalledFor; AudioSource dashSound; CharacterController controller; PracticeTarget health;
    public bool Dashing { get; private set; }
    public Vector3 DashDirection { get { return direction; } }
    /// <summary>
    /// A live rain blocks a new dash, so the ability cannot restart until the rain is gone. Unity's
    /// overloaded == treats a destroyed rain as null.
    /// </summary>
    public bool Ready { get { return enabled && !Dashing && rain==null && Time.time>=readyAt; } }
    public float CooldownRemaining { get { return Mathf.Max(0f,readyAt-Time.time); } }
    public float ParalysisRemaining { get { return Mathf.Max(0f,paralysisUntil-Time.time); } }
    public float Travelled { get; private set; }
    public float RainRemaining { get { return rain!=null?rain.Remaining:0f; } }
    public Vector3 RainOrigin { get { return rain!=null?rain.transform.position:Vector3.zero; } }
    public bool Activate(Vector3 aimPoint)
    {
        // health and controller are cached only here. Update and the hit handlers run their bodies
        // only while Dashing, which only a successful Activate sets, so the cached references are
        // assigned before those bodies use them.
        health=GetComponent<PracticeTarget>(); controller=GetComponent<CharacterController>();
        if(!Ready||health==null||!health.IsAlive||health.IsStunned||controller==null||!controller.enabled) return false;
        direction=aimPoint-transform.position; direction.y=0f;
        // An aim point directly above, below or on the pilot leaves no horizontal direction, so
        // the dash falls back to the facing direction.
        if(direction.sqrMagnitude<.001f) direction=transform.forward;
        direction.Normalize(); Travelled=0f; stalledFor=0f; Dashing=true; dashSound=CombatAudio.BeginOctopus(transform);
        return true;
    }
    void Update()
    {
        if(!Dashing) return;
        // A death or stun mid-dash ends the dash without a rain, but the full cooldown still
        // starts. It passes false to EndOctopus, whereas Detonate passes true.
        if(health==null||!health.IsAlive||health.IsStunned){Dashing=false;readyAt=Time.time+Recharge;CombatAudio.EndOctopus(dashSound,transform.position,false);dashSound=null;return;}
        // The step is capped so Travelled never passes Distance. For example, at Speed 55 and
        // deltaTime 0.02 the step is 1.1, but with Travelled at 29.5 it becomes 0.5.
        float allowed=Mathf.Min(Speed*Time.deltaTime,Distance-Travelled), limit=allowed; bool obstacle=false; PracticeTarget direct=null;
        Vector3 centre=transform.TransformPoint(controller.center);
        // The capsule is built in world space. With height 4, radius 1 and unit scale, cylinder is
        // 1, so the cast's sphere centres sit 1 above and 1 below the centre.
        float radius=controller.radius*Mathf.Max(transform.lossyScale.x,transform.lossyScale.z),cylinder=Mathf.Max(0f,controller.height*transform.lossyScale.y*.5f-radius);
        // The cast reaches 0.06 past the step so that contact is found before the controller
        // touches. It uses all layers and ignores triggers.
        foreach(RaycastHit hit in Physics.CapsuleCastAll(centre+Vector3.up*cylinder,centre-Vector3.up*cylinder,radius,direction,allowed+.06f,~0,QueryTriggerInteraction.Ignore))
        {
            // Own colliders are skipped, and so is anything whose top is no more than 0.12 above
            // the capsule's bottom, so low ground does not stop the dash.
            if(hit.collider.transform.IsChildOf(transform)||hit.collider.bounds.max.y<=centre.y-cylinder-radius+.12f) continue;
            PracticeTarget target=hit.collider.GetComponentInParent<PracticeTarget>();
            // Untargetable PracticeTargets are skipped. Surfaces whose normal lies within about 45
            // degrees of up count as floor.
            if(target!=null&&!target.IsTargetable) continue;if(Vector3.Dot(hit.normal,Vector3.up)>.7f) continue;
            float blocked=Mathf.Max(0f,hit.distance-.06f);
            // The nearest hit sets how far the controller moves and which target it hit. Any
            // qualifying hit, even one beyond the step, sets obstacle, so the dash ends after this
            // frame's move.
            if(blocked<=limit){limit=blocked;direct=target;}
            obstacle=true;
        }
        Vector3 before=transform.position;
        // The distance is turned into a velocity for Move. The floor on deltaTime avoids dividing
        // by zero.
        MechFallMotion.Move(controller,direction*limit/Mathf.Max(.001f,Time.deltaTime),Time.deltaTime);
        // Only horizontal displacement that actually happened counts, so sliding or a partial
        // block adds less than the step. Frames moving under 0.005 add up toward a stall.
        Vector3 moved=transform.position-before;moved.y=0f;Travelled+=moved.magnitude;stalledFor=moved.magnitude<.005f?stalledFor+Time.deltaTime:0f;
        // Dashing is checked again because a collider hit handled during the move may already have
        // ended the dash.
        if(Dashing&&(obstacle||stalledFor>=.12f||Travelled>=Distance-.02f)) Detonate(direct);
    }
    /// <summary>
    /// Returns true for a targetable enemy on another team when the line from the point to its
    /// collider centre, or to 2 units above its position, is blocked by nothing other than own
    /// colliders, PracticeTargets or floor-like surfaces. A point already at the target counts as
    /// clear.
    /// </summary>
    bool ProximityEnemy(PracticeTarget enemy,Vector3 from)
    {
        if(enemy==null||enemy==health||!enemy.IsTargetable||enemy.Team==health.Team) return false;
        Collider collider=enemy.GetComponent<Collider>();
        Vector3 to=(collider!=null?collider.bounds.center:enemy.transform.position+Vector3.up*2f)-from;
        if(to.sqrMagnitude<.001f) return true;
        foreach(RaycastHit hit in Physics.RaycastAll(from,to.normalized,to.magnitude,~0,QueryTriggerInteraction.Ignore))
        {
            if(hit.collider.transform.IsChildOf(transform)) continue;
            if(hit.collider.GetComponentInParent<PracticeTarget>()!=null) continue;
            if(Vector3.Dot(hit.normal,Vector3.up)>.7f) continue;
            return false;
        }
        return true;
    }
    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        if(!Dashing)return;
        PracticeTarget target=hit.collider.GetComponentInParent<PracticeTarget>();
        if(target!=null&&target!=health&&target.IsTargetable&&target.Team!=health.Team)Detonate(target);
    }
    /// <summary>
    /// The Dashing guard means the obstacle, stall, distance and contact paths can each call this,
    /// yet only one rain and one cooldown start per dash.
    /// </summary>
    void Detonate(PracticeTarget direct=null)
    {
        if(!Dashing)return;
        Dashing=false;readyAt=Time.time+Recharge; CombatAudio.EndOctopus(dashSound,transform.position,true);dashSound=null;
        rain=RockStoneRain.Create(health,transform.position,0f);
    }
    /// <summary>
    /// Also clears the cooldown, so the ability is ready at once afterwards.
    /// </summary>
    public void ResetDeployment()
    {
        if(rain!=null)Destroy(rain.gameObject); rain=null;
        if(dashSound!=null)CombatAudio.EndOctopus(dashSound,transform.position,false);dashSound=null;
        Dashing=false;Travelled=0f;readyAt=paralysisUntil=0f;
    }
    /// <summary>
    /// Clears any dash or rain, then starts a full recharge.
    /// </summary>
    public void ApplyEMP() { ResetDeployment();readyAt=Time.time+Recharge; }
    /// <summary>
    /// Tears down the rain, sound and dash like ResetDeployment, but keeps the cooldown and
    /// Travelled.
    /// </summary>
    void OnDisable() { if(rain!=null)Destroy(rain.gameObject);rain=null;if(dashSound!=null)CombatAudio.EndOctopus(dashSound,transform.position,false);dashSound=null;Dashing=false; }
}
public sealed class InkCloud : MonoBehaviour
{
    /// <summary>
    /// active is shared by every cloud. Each cloud adds itself in Create and removes itself in
    /// OnDestroy.
    /// </summary>
    static readonly List<InkCloud> active=new List<InkCloud>(); int team; float radius,until; Material material;
    public static void Create(Vector3 position,int owner,float size,float seconds)
    {
        GameObject root=new GameObject("Tinta de Octopus Prime"); root.transform.position=position;
        InkCloud cloud=root.AddComponent<InkCloud>(); cloud.team=owner; cloud.radius=size; cloud.until=Time.time+seconds; active.Add(cloud);
        // The system is stopped and cleared first because Unity does not allow main.duration to be
        // set while a particle system plays.
        ParticleSystem particles=root.AddComponent<ParticleSystem>(); particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main=particles.main; main.loop=false; main.playOnAwake=false; main.duration=.3f;
        main.startLifetime=seconds; main.startSpeed=new ParticleSystem.MinMaxCurve(.2f,.8f); main.startSize=new ParticleSystem.MinMaxCurve(size*.45f,size*.75f);
        main.startColor=new Color(.16f,.035f,.25f,.45f); main.maxParticles=45; main.simulationSpace=ParticleSystemSimulationSpace.World;
        ParticleSystem.EmissionModule emission=particles.emission; emission.rateOverTime=0f; emission.SetBursts(new[]{new ParticleSystem.Burst(0f,(short)36)});
        ParticleSystem.ShapeModule shape=particles.shape; shape.shapeType=ParticleSystemShapeType.Sphere; shape.radius=size*.65f;
        ParticleSystem.ColorOverLifetimeModule fade=particles.colorOverLifetime; fade.enabled=true; Gradient gradient=new Gradient();
        // Alpha fades in over the first 12% of each particle's life and fades out after 75%.
        gradient.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},new[]{new GradientAlphaKey(0f,0f),new GradientAlphaKey(1f,.12f),new GradientAlphaKey(1f,.75f),new GradientAlphaKey(0f,1f)});fade.color=gradient;
        Texture2D puff=new Texture2D(32,32,TextureFormat.RGBA32,false);Color[] pixels=new Color[1024];
        // Builds a round puff: alpha is the square of 1 minus distance from the centre over 15.5.
        // Pixel (15,15) is about 0.71 from the centre, so d is about 0.954 and alpha about 0.91.
        // Corners reach 0.
        for(int y=0;y<32;y++)for(int x=0;x<32;x++){float d=Mathf.Clamp01(1f-Vector2.Distance(new Vector2(x,y),new Vector2(15.5f,15.5f))/15.5f);pixels[y*32+x]=new Color(1f,1f,1f,d*d);}
        puff.SetPixels(pixels);puff.Apply();
        // Sets the material up for alpha blending with no depth writes, in the transparent render
        // queue.
        cloud.material=new Material(Shader.Find("Particles/Standard Unlit"));cloud.material.mainTexture=puff;cloud.material.SetFloat("_Mode",2f);cloud.material.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.SrcAlpha);cloud.material.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);cloud.material.SetInt("_ZWrite",0);cloud.material.EnableKeyword("_ALPHABLEND_ON");cloud.material.renderQueue=3000;
        particles.GetComponent<ParticleSystemRenderer>().sharedMaterial=cloud.material;
        particles.Play();Destroy(root,seconds+.1f);
    }
    /// <summary>
    /// Segment-sphere test: the cloud centre is projected onto the segment, clamped to its ends,
    /// and compared with the radius. From (0,0,0) to (10,0,0), a cloud at (5,2,0) with radius 3
    /// gives nearest (5,0,0) and squared distance 4, which is under 9, so it returns true. Clouds
    /// of the observer's team and expired clouds never block.
    /// </summary>
    public static bool Obscures(Vector3 from,Vector3 to,int observerTeam)
    {
        Vector3 direction=to-from;float distance=direction.magnitude;if(distance<.001f)return false;direction/=distance;
        foreach(InkCloud cloud in active){if(cloud==null||cloud.team==observerTeam||Time.time>=cloud.until)continue;
            float along=Mathf.Clamp(Vector3.Dot(cloud.transform.position-from,direction),0f,distance);
            Vector3 nearest=from+direction*along;
            if((nearest-cloud.transform.position).sqrMagnitude<cloud.radius*cloud.radius)return true;}
        return false;
    }
    void OnGUI()
    {
        ArenaPrototype arena=Object.FindAnyObjectByType<ArenaPrototype>();
        // Only a player on another team, while the cloud is live, gets the tint.
        if(arena==null||arena.PlayerHealth==null||arena.PlayerHealth.Team==team||Time.time>=until)return;
        if(Vector3.Distance(arena.PlayerHealth.transform.position,transform.position)>radius)return;
        Color old=GUI.color;GUI.color=new Color(.05f,.005f,.09f,.95f);
        GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture);GUI.color=old;
    }
    /// <summary>
    /// The texture and material were created in Create, so they are destroyed here along with the
    /// list entry.
    /// </summary>
    void OnDestroy() { active.Remove(this);if(material!=null){Destroy(material.mainTexture);Destroy(material);} }
}
public sealed class OctopusTentacles : MonoBehaviour
{
    public const float TentacleSize = 0.7f;
    struct Joint { public Transform Bone; public Quaternion Rest; public Vector3 RestDirection; public int Arm, Index; }
    readonly List<Joint> joints = new List<Joint>();
    readonly Vector3[] armRoots = new Vector3[8];
    Vector3 previous, velocity;Transform pilot;
    void Awake()
    {
        pilot=GetComponentInParent<PracticeTarget>()?.transform??transform.root;
        foreach(Transform joint in GetComponentsInChildren<Transform>(true))
        {
            string[] parts=joint.name.Split('_');
            if(parts.Length!=3||parts[0]!="Tentacle"||!int.TryParse(parts[1],out int arm)||!int.TryParse(parts[2],out int index))continue;
            // RestDirection is the bone's pointing direction in its parent's space: toward its
            // first child, or from its parent for a bone with no children.
            joints.Add(new Joint{Bone=joint,Rest=joint.localRotation,RestDirection=joint.parent.InverseTransformDirection(joint.childCount>0?joint.GetChild(0).position-joint.position:joint.position-joint.parent.position).normalized,Arm=arm,Index=index});
        }
        // Sorting orders the joints by arm and then by index along the arm.
        joints.Sort((a,b)=>a.Arm==b.Arm?a.Index.CompareTo(b.Index):a.Arm.CompareTo(b.Arm));
        foreach(Joint joint in joints)
        {
            if(joint.Index!=0||joint.Arm>=armRoots.Length)continue;
            armRoots[joint.Arm]=pilot.InverseTransformPoint(joint.Bone.position);
            // Scaling each arm's first bone also scales every bone below it on that arm.
            joint.Bone.localScale*=TentacleSize;
        }
        previous=pilot.position;
    }
    void OnEnable()
    {
        if(pilot!=null)previous=pilot.position;
        velocity=Vector3.zero;
    }
    void LateUpdate()
    {
        if(pilot==null)return;
        Vector3 movement=pilot.position-previous;previous=pilot.position;
        // A jump of more than 10 units in one frame is treated as a teleport. Velocity is reset
        // and the pose is left as it is for that frame.
        if(movement.sqrMagnitude>100f){velocity=Vector3.zero;return;}
        Vector3 instantVelocity=movement/Mathf.Max(.001f,Time.deltaTime);instantVelocity.y=0f;
        // Exponential smoothing at rate 5 per second, so it behaves the same at any frame rate.
        velocity=Vector3.Lerp(velocity,instantVelocity,1-Mathf.Exp(-5f*Time.deltaTime));
        OctopusAbility ability=pilot.GetComponent<OctopusAbility>();bool dashing=ability!=null&&ability.Dashing;
        // With no velocity, normalized gives a zero vector, so the arms trail only slightly
        // downward.
        Vector3 direction=dashing?ability.DashDirection:velocity.normalized;
        foreach(Joint joint in joints)
        {
            float wave=Mathf.Sin(Time.time*2.4f-joint.Index*.65f+joint.Arm*.78f);
            // Bending scales with speed and reaches full at 7 units per second.
            float amount=dashing?1f:Mathf.Clamp01(velocity.magnitude/7f);
            // While dashing, each arm leans slightly toward its own root's side, perpendicular to
            // the travel direction, which spreads the arms.
            Vector3 root=Vector3.ProjectOnPlane(pilot.TransformDirection(armRoots[joint.Arm]),direction)*.09f;
            Vector3 trail=dashing?(-direction+root).normalized:(-direction+Vector3.down*.18f).normalized;
            Vector3 local=joint.Bone.parent.InverseTransformDirection(trail);
            Quaternion idle=Quaternion.Euler(wave*3f,0,0);
            // Each joint turns in its parent's space, so bends add up along the arm. First joints
            // take 0.55 of the bend and later joints 0.2, except during a dash, when every joint
            // takes all of it.
            float tip=dashing?1f:joint.Index==0?.55f:.2f;
            // Turns the rest direction part way toward the trail direction on top of the rest
            // pose. When not dashing, it adds a wave of up to 3 degrees that is offset by joint
            // and by arm.
            Quaternion target=Quaternion.FromToRotation(joint.RestDirection,Vector3.Slerp(joint.RestDirection,local,amount*tip))*joint.Rest*(dashing?Quaternion.identity:idle);
            // Approaches the target at rate 40 while dashing and 10 otherwise.
            joint.Bone.localRotation=Quaternion.Slerp(joint.Bone.localRotation,target,1-Mathf.Exp(-(dashing?40:10)*Time.deltaTime));
        }
    }
    void OnDisable()
    {
        foreach(Joint joint in joints)
        {
            if(joint.Bone != null) joint.Bone.localRotation=joint.Rest;
        }
    }
}
