/*
 * Builds a few procedural particle materials once, then spawns explosion, impact, thruster and
 * missile-trail effects as plain GameObjects with ParticleSystems. One-shot impact effects first
 * ask CombatVisualPool.Replay to reactivate an idle object of the same kind, and only on a miss
 * build a new one and hand it to Retain. The pool component later stops, hides and stacks that
 * object for reuse. StormSmokeTail ends a missile trail once it is detached.
 * CombatPoolingSmokeCheck is a command-line-gated run that fires effects twice and compares object
 * counts to confirm reuse, quitting with exit code 0 or 7.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared lightweight effects for Lanratix combat. No prefab or material assets are required:
/// all particle materials are created from Lanratix's existing runtime glow/smoke shader.
/// </summary>
public static class CombatParticles
{
    /// <summary>
    /// Built lazily by Prepare; soft is the only field checked as the "already prepared" flag, and
    /// all four are assigned in the same call.
    /// </summary>
    static Material soft, smokeSoft, fire, smokeLine;

    /// <summary>
    /// Every effect reads these materials, so each public entry point calls this first; the private
    /// helpers ImpactDust, Sparks and Burst rely on Explosion having done so.
    /// </summary>
    static void Prepare()
    {
        // After the first successful run every later call returns here, so the textures and
        // materials are created once per domain.
        if (soft != null) return;
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var pixels = new Color[64 * 64];
        for (int z = 0; z < 64; z++) for (int x = 0; x < 64; x++)
        {
            // Distance from the texture centre, scaled so the edge midpoints are about 1; corners
            // exceed 1 and clamp to alpha 0.
            float distance = new Vector2((x - 31.5f) / 31.5f, (z - 31.5f) / 31.5f).magnitude;
            // The 1.6 power sharpens the falloff, e.g. distance 0.5 gives 0.5^1.6 ≈ 0.33 alpha,
            // while the centre stays near 1.
            float alpha = Mathf.Pow(Mathf.Clamp01(1f - distance), 1.6f);
            pixels[z * 64 + x] = new Color(1f, 1f, 1f, alpha);
        }
        texture.SetPixels(pixels); texture.Apply();
        // White tint leaves the texture's alpha untouched, so the radial falloff alone sets the
        // shape.
        soft = new Material(Shader.Find("Lanratix/CombatGlow")); soft.mainTexture = texture; soft.color = Color.white;
        var smoke = new Texture2D(128, 128, TextureFormat.RGBA32, false); var smokePixels = new Color[128 * 128];
        for (int z = 0; z < 128; z++) for (int x = 0; x < 128; x++)
        {
            float dx = (x - 63.5f) / 63.5f, dz = (z - 63.5f) / 63.5f;
            // Three Perlin octaves weighted 0.6, 0.3 and 0.1 (summing to 1) keep the noise roughly
            // within 0..1.
            float noise = Mathf.PerlinNoise(x*0.037f+3,z*0.037f+7)*.6f+Mathf.PerlinNoise(x*0.091f,z*0.091f)*.3f+Mathf.PerlinNoise(x*0.19f,z*0.19f)*.1f;
            // This local soft is a radial distance and shadows the static material field only
            // inside this loop.
            float soft=Mathf.Sqrt(dx*dx+dz*dz);
            // Noise moves the edge by up to ±0.16, and ×3 saturates the interior; e.g. distance
            // 0.9 with noise 0.5 gives core 0.3, then alpha 0.09 × 0.625 ≈ 0.056.
            float core=Mathf.Clamp01((1f-soft+(noise-.5f)*.32f)*3f);
            float alpha=core*core*Mathf.Lerp(.25f,1f,noise);
            smokePixels[z*128+x] = new Color(1f,1f,1f,alpha);
        }
        smoke.SetPixels(smokePixels); smoke.Apply();
        smokeSoft = new Material(Shader.Find("Lanratix/CombatSmoke")) { mainTexture = smoke, color = Color.white };
        // Copies the glow material but swaps in the noisy smoke texture, giving the fire burst an
        // uneven body.
        fire = new Material(soft) { mainTexture = smoke };
        // The smoke shader with the round texture, used by the missile TrailRenderer line.
        smokeLine = new Material(smokeSoft) { mainTexture = texture };
    }

    /// <summary>
    /// Layers a fire burst, sparks, a smoke burst, ground dust and a brief light, each pooled under
    /// its own kind name.
    /// </summary>
    public static void Explosion(Vector3 position)
    {
        // With no graphics device (e.g. a headless run) nothing is created at all.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        Prepare();
        Burst(position, false);
        Sparks(position);
        Burst(position, true);
        ImpactDust(position);
        // The flash lasts 0.12 s; a pooled flash gets its Light re-enabled by Replay, otherwise a
        // new Light is built and retained.
        if (CombatVisualPool.Replay("ExplosionFlash", position, .12f)) return;
        var glow = new GameObject("Destello explosion") { transform = { position = position } };
        var light = glow.AddComponent<Light>(); light.color = new Color(1f, .42f, .1f); light.range = 13f; light.intensity = 3f;
        CombatVisualPool.Retain(glow, "ExplosionFlash", .12f);
    }

    /// <summary>
    /// Passes the smoke and glow materials to CryoMistBurst.Create, which builds the effect itself.
    /// </summary>
    public static void CryoExplosion(Vector3 position, float radius)
    {
        Prepare();
        CryoMistBurst.Create(position, radius, smokeSoft, soft);
    }

    static void ImpactDust(Vector3 position)
    {
        if (CombatVisualPool.Replay("ImpactDust", position, 1.2f)) return;
        // Rotating −90° about X lays the Circle emitter, which emits within its local XY plane,
        // flat in the horizontal plane so the dust spreads outward along the ground.
        var go = new GameObject("Polvo radial de impacto Storm"); go.transform.position=position; go.transform.rotation=Quaternion.Euler(-90,0,0);
        // A freshly added ParticleSystem starts playing, and properties such as duration cannot be
        // changed while it plays, so it is stopped and cleared before configuration.
        var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // The cap of 18 equals the single burst below, and the 0.9 s lifetime ends before the 1.2
        // s pool lifetime.
        var main=ps.main; main.loop=false; main.duration=.1f; main.startLifetime=.9f; main.startSpeed=new ParticleSystem.MinMaxCurve(5,11); main.startSize=new ParticleSystem.MinMaxCurve(.3f,.7f); main.startColor=new Color(.8f,.82f,.84f,.14f); main.simulationSpace=ParticleSystemSimulationSpace.World; main.maxParticles=18;
        var emission=ps.emission; emission.rateOverTime=0; emission.SetBursts(new[]{new ParticleSystem.Burst(0,18)});
        var shape=ps.shape; shape.shapeType=ParticleSystemShapeType.Circle; shape.radius=.5f;
        var color=ps.colorOverLifetime; color.enabled=true; var gradient=new Gradient(); gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)}); color.color=gradient;
        // Particles grow from 0.5× to 3× start size, e.g. a 0.5 start size ends at 1.5.
        var size=ps.sizeOverLifetime; size.enabled=true; size.size=new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0,.5f,1,3));
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial=smokeSoft; NoShadow(ps.GetComponent<ParticleSystemRenderer>()); ps.Play(); CombatVisualPool.Retain(go, "ImpactDust", 1.2f);
    }
    /// <summary>
    /// Looping and parented rather than pooled; position and rotation are local to parent, and
    /// local simulation keeps the flame attached to the moving nozzle.
    /// </summary>
    public static void Thruster(Transform parent, Vector3 position, Quaternion rotation)
    {
        Prepare();
        var go = new GameObject("Llama del propulsor"); go.transform.SetParent(parent, false); go.transform.localPosition = position; go.transform.localRotation = rotation;
        var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main; main.loop = true; main.startLifetime = .24f; main.startSpeed = 4f; main.startSize = new ParticleSystem.MinMaxCurve(.12f, .28f); main.maxParticles = 24; main.simulationSpace=ParticleSystemSimulationSpace.Local;
        var emission = ps.emission; emission.rateOverTime = 32f;
        var shape = ps.shape; shape.shapeType=ParticleSystemShapeType.Cone; shape.angle=8; shape.radius=.09f;
        var color = ps.colorOverLifetime; color.enabled=true; var gradient=new Gradient();
        // Colour runs pale yellow to orange at 35% to deep red-orange while alpha fades linearly
        // to zero.
        gradient.SetKeys(new[]{new GradientColorKey(new Color(1,.96f,.8f),0),new GradientColorKey(new Color(1,.6f,.12f),.35f),new GradientColorKey(new Color(1,.30f,.08f),1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)}); color.color=gradient;
        // Each flame particle shrinks to 20% of its start size by the end of its life.
        var size=ps.sizeOverLifetime; size.enabled=true; size.size=new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0,1,1,.2f));
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial=soft; NoShadow(ps.GetComponent<ParticleSystemRenderer>()); ps.Play();
    }

    /// <summary>
    /// Sits 0.7 units behind the parent on local −Z. World simulation leaves particles where they
    /// were emitted, so they form a trail; 100 per second × 0.34 s ≈ 34 alive, under the cap of 75.
    /// </summary>
    public static void MissileSmoke(Transform parent)
    {
        Prepare();
        var go=new GameObject("Estela blanca fina del misil"); go.transform.SetParent(parent,false); go.transform.localPosition=Vector3.back*.7f;
        var ps=go.AddComponent<ParticleSystem>(); ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        var main=ps.main; main.loop=true; main.startLifetime=.34f; main.startSpeed=.015f; main.startSize=new ParticleSystem.MinMaxCurve(.055f,.095f); main.maxParticles=75; main.simulationSpace=ParticleSystemSimulationSpace.World; main.startRotation=new ParticleSystem.MinMaxCurve(0,6.28f);
        var emission=ps.emission; emission.rateOverTime=100;
        var shape=ps.shape; shape.shapeType=ParticleSystemShapeType.Sphere; shape.radius=.018f;
        var color=ps.colorOverLifetime; color.enabled=true; var gradient=new Gradient(); gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(.92f,.95f,1),1)},new[]{new GradientAlphaKey(.30f,0),new GradientAlphaKey(.18f,.4f),new GradientAlphaKey(0,1)}); color.color=gradient;
        var size=ps.sizeOverLifetime; size.enabled=true; size.size=new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0,.8f,1,1.2f));
        var renderer=ps.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=smokeSoft; NoShadow(renderer); ps.Play();
        // Added after the ParticleSystem because StormSmokeTail reads that component when the
        // trail is detached.
        go.AddComponent<StormSmokeTail>();
        // A continuous 0.055-wide line lasting 0.28 s, fading from 0.24 alpha to zero, under the
        // puff particles.
        var tail=go.AddComponent<TrailRenderer>(); tail.sharedMaterial=smokeLine; tail.time=.28f; tail.widthMultiplier=.055f; tail.minVertexDistance=.1f; tail.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; tail.receiveShadows=false; var tailGradient=new Gradient(); tailGradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(.24f,0),new GradientAlphaKey(0,1)}); tail.colorGradient=tailGradient;
    }

    static void NoShadow(ParticleSystemRenderer renderer) { renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false; }

    /// <summary>
    /// Stretched billboards make the 28 fast particles read as streaks, and the 0.35 gravity
    /// modifier bends them downward.
    /// </summary>
    static void Sparks(Vector3 position)
    {
        if (CombatVisualPool.Replay("ImpactSparks", position, .8f)) return;
        var go = new GameObject("Chispas incandescentes del impacto");
        go.transform.position = position;
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main; main.loop=false; main.duration=.06f; main.startLifetime=new ParticleSystem.MinMaxCurve(.18f,.48f);
        main.startSpeed=new ParticleSystem.MinMaxCurve(6f,12f); main.startSize=.055f; main.startColor=new Color(1,.65f,.15f); main.gravityModifier=.35f; main.simulationSpace=ParticleSystemSimulationSpace.World;
        var emission=ps.emission; emission.rateOverTime=0; emission.SetBursts(new[]{new ParticleSystem.Burst(0,28)});
        var shape=ps.shape; shape.shapeType=ParticleSystemShapeType.Sphere; shape.radius=.1f;
        var color=ps.colorOverLifetime; color.enabled=true; var gradient=new Gradient();
        gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(1,.25f,.015f),1)},
            new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)}); color.color=gradient;
        var renderer=ps.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial=soft;
        renderer.renderMode=ParticleSystemRenderMode.Stretch;
        renderer.lengthScale=2.5f;
        renderer.velocityScale=.08f;
        NoShadow(renderer);
        ps.Play(); CombatVisualPool.Retain(go, "ImpactSparks", .8f);
    }

    /// <summary>
    /// Shared by fire and smoke; the different pool kinds keep their objects from ever being
    /// swapped between the two looks.
    /// </summary>
    static void Burst(Vector3 position, bool smoke)
    {
        string poolKind = smoke ? "ImpactSmoke" : "ImpactFire";
        // The 2.3 s lifetime covers the 0.15 s emission plus the longest particle life of 0.85 s.
        if (CombatVisualPool.Replay(poolKind, position, 2.3f)) return;
        var go = new GameObject(smoke ? "Humo explosion" : "Fuego explosion");
        go.transform.position = position;
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = false; main.playOnAwake = false; main.duration = .15f;
        main.startLifetime = smoke ? .85f : .55f;
        main.startSpeed = smoke ? .8f : 3.3f;
        main.startSize = smoke ? 1.25f : 1.4f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 32;
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI*2);
        // Smoke emits 7 particles and fire 20, all at time 0, both within the cap of 32.
        var emission = ps.emission; emission.rateOverTime = 0; emission.SetBursts(new[]{new ParticleSystem.Burst(0,smoke?7:20)});
        var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .5f;
        var color = ps.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        // Smoke goes grey to lighter grey starting at 0.16 alpha; fire goes yellow to red at full
        // alpha, both fading out.
        gradient.SetKeys(smoke
            ? new[]{new GradientColorKey(new Color(.62f,.65f,.68f),0),new GradientColorKey(new Color(.82f,.84f,.86f),1)}
            : new[]{new GradientColorKey(new Color(1,.85f,.3f),0),new GradientColorKey(new Color(.85f,.2f,.025f),.5f),new GradientColorKey(new Color(1,.19f,.015f),1)},
            new[]{new GradientAlphaKey(smoke?.16f:1,0),new GradientAlphaKey(0,1)});
        color.color = gradient;
        // Fire grows from 0.4× to 1.5× its start size and smoke to 2×.
        var size = ps.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, .4f,1,smoke?2:1.5f));
        // Only smoke gets the 1.4 upward drift, so it rises while fire stays put.
        var velocity=ps.velocityOverLifetime; velocity.enabled=true; velocity.y=new ParticleSystem.MinMaxCurve(smoke?1.4f:0);
        var noise=ps.noise; noise.enabled=true; noise.strength=new ParticleSystem.MinMaxCurve(smoke?.12f:.35f); noise.frequency=.8f;
        var renderer=ps.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = smoke ? smokeSoft : fire;
        NoShadow(renderer);
        ps.Play(); CombatVisualPool.Retain(go, poolKind, 2.3f);
    }
}

/// <summary>Stops the missile smoke once it is detached from its parent and removes it shortly after.</summary>
public sealed class StormSmokeTail:MonoBehaviour
{
    /// <summary>
    /// Acts only when the object is left with no parent; moving it to another parent does nothing.
    /// </summary>
    void OnTransformParentChanged()
    {
        if (transform.parent!=null) return;
        // Stops emission but keeps live particles so they fade; the 1.3 s delay outlasts the 0.34
        // s particle life and the 0.28 s trail.
        GetComponent<ParticleSystem>().Stop(true, ParticleSystemStopBehavior.StopEmitting);
        Destroy(gameObject,1.3f);
    }
}

/// <summary>Headless QA enabled only when the process has an explicit QA argument.</summary>
public sealed class CombatPoolingSmokeCheck:MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void StartCheck()
    {
        // Runs after the first scene load, and only when both the company name and the
        // command-line flag match.
        if (Application.companyName!="LanratixQA" || System.Array.IndexOf(System.Environment.GetCommandLineArgs(),"-lanratix-qa-pooling")<0) return;
        new GameObject("Prueba de reutilización visual").AddComponent<CombatPoolingSmokeCheck>().StartCoroutine(Run());
    }
    /// <summary>
    /// Logs, requests quit with exit code 7 and returns false so the coroutine can stop with yield
    /// break.
    /// </summary>
    static bool Require(bool condition,string message)
    {
        if (condition) return true;
        Debug.LogError("POOL QA FAIL: "+message);
        Application.Quit(7);
        return false;
    }
    static void Impacts()
    {
        // Four impact effects spaced 3 units apart along X.
        RocketLuncherProjectile.ShowImpact(Vector3.zero,false,3);
        RocketLuncherProjectile.ShowImpact(Vector3.right*3,true,3);
        StarBreakerNanobotCloud.ShowImpact(Vector3.right*6,3,900);
        ForjaProjectile.ShowImpact(Vector3.right*9);
    }
    static System.Collections.IEnumerator Run()
    {
        // Waits one frame so scene startup finishes before testing.
        yield return null;
        var root=new GameObject("Misiles remotos QA");
        var chat=root.AddComponent<HangarGeneralChat>();
        // ShowRemoteRockets is non-public, so it is reached through reflection.
        var show=typeof(HangarGeneralChat).GetMethod("ShowRemoteRockets",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
        var flights=new[]{
            new HangarGeneralChat.BattleRocketState(){id=101,energy=10,facing=Quaternion.identity},
            new HangarGeneralChat.BattleRocketState(){id=102,energy=10,ice=true,facing=Quaternion.identity},
            new HangarGeneralChat.BattleRocketState(){id=103,starBreaker=true,facing=Quaternion.identity},
            new HangarGeneralChat.BattleRocketState(){id=104,forja=true,facing=Quaternion.identity}};
        show.Invoke(chat,new object[]{flights});
        // Child and AudioSource counts after the first batch are the baseline for the second.
        int roots=root.transform.childCount;
        int sources=root.GetComponentsInChildren<AudioSource>(true).Length;
        show.Invoke(chat,new object[]{null});
        yield return null;
        // New ids 201–204 and a new position mean the second batch has none of the first batch's
        // ids.
        foreach(var flight in flights){flight.id+=100;flight.position=Vector3.forward*10;}
        show.Invoke(chat,new object[]{flights});
        // Passes only with exactly four children both times and no new children.
        if(!Require(root.transform.childCount==roots && roots==4,"Se crearon misiles nuevos en la segunda tanda")) yield break;
        if(!Require(root.GetComponentsInChildren<AudioSource>(true).Length==sources,"Se duplicaron motores de audio")) yield break;
        // More than two stored positions means a trail kept points from the earlier flight.
        foreach(var trail in root.GetComponentsInChildren<TrailRenderer>()) if(!Require(trail.positionCount<=2,"La estela conserva posiciones del vuelo anterior")) yield break;
        show.Invoke(chat,new object[]{null});
        Impacts();
        int first=Object.FindObjectsByType<CombatVisualPool>(FindObjectsInactive.Include).Length;
        // 3.3 s exceeds the longest pool lifetime used here (2.3 s), so every first-batch impact
        // is idle before the second batch.
        yield return new WaitForSeconds(3.3f);
        Impacts();
        int second=Object.FindObjectsByType<CombatVisualPool>(FindObjectsInactive.Include).Length;
        // Counting includes inactive objects; an unchanged count of at least 8 means the second
        // batch reused the first batch's objects.
        if(!Require(first==second && first>=8,"Los impactos no reutilizan sus objetos")) yield break;
        Debug.Log($"POOL QA PASS: 4 misiles reutilizados, audio sin duplicar, estelas reiniciadas, {second} componentes de impacto reutilizados");
        Application.Quit(0);
    }
}

/// <summary>One pooled visual replays for at most 48 idle objects per effect family.</summary>
public sealed class CombatVisualPool:MonoBehaviour
{
    /// <summary>
    /// Idle objects beyond this count per kind are destroyed rather than stacked.
    /// </summary>
    const int MaximumIdlePerKind=48;
    /// <summary>
    /// Static, so idle objects stay listed across scenes; a stack hands out the most recently
    /// returned object first.
    /// </summary>
    static readonly Dictionary<string,Stack<CombatVisualPool>> pools=new Dictionary<string,Stack<CombatVisualPool>>();
    /// <summary>
    /// expires is a Time.time deadline; particles and lights are gathered once in Retain.
    /// </summary>
    string kind; float expires; ParticleSystem[] particles; Light[] lights;

    public static bool Replay(string kind,Vector3 position,float lifetime)
    {
        GameObject reused;
        return Replay(kind,position,lifetime,out reused);
    }

    /// <summary>
    /// Returns false when the kind has never expired an object yet or every stacked entry was
    /// destroyed; the caller then builds a new object.
    /// </summary>
    public static bool Replay(string kind,Vector3 position,float lifetime,out GameObject reused)
    {
        reused=null;
        if(!pools.TryGetValue(kind,out var pool)) return false;
        while(pool.Count>0)
        {
            // Unity's null check is true for destroyed objects, so such entries are popped and
            // dropped.
            var item=pool.Pop(); if(item==null)continue;
            item.transform.position=position; item.gameObject.SetActive(true); item.expires=Time.time+lifetime;
            foreach(var light in item.lights)light.enabled=true;
            // Objects carrying a CryoMistBurst restart through it; the rest have each particle
            // system restarted.
            var cryo=item.GetComponent<CryoMistBurst>();
            if(cryo!=null)
            {
                cryo.Replay();
            }
            else
            {
                // Play(false) restarts only that one system; child systems are already in the
                // array and get their own restart.
                foreach(var effect in item.particles){effect.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);effect.Play(false);}
            }
            reused=item.gameObject; return true;
        }
        return false;
    }

    /// <summary>
    /// Adds the pool component with a deadline; from then on the pool decides when the object is
    /// hidden or destroyed.
    /// </summary>
    public static void Retain(GameObject root,string kind,float lifetime)
    {
        var item=root.AddComponent<CombatVisualPool>();
        item.kind=kind;item.expires=Time.time+lifetime;
        item.particles=root.GetComponentsInChildren<ParticleSystem>(true);
        item.lights=root.GetComponentsInChildren<Light>(true);
    }
    /// <summary>
    /// Update runs only while the object is active, so idle stacked objects cost nothing per frame;
    /// e.g. a Retain at time 10 with lifetime 2.3 is hidden and stacked at 12.3.
    /// </summary>
    void Update()
    {
        if(Time.time<expires)return;
        foreach(var effect in particles)effect.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
        foreach(var light in lights)light.enabled=false;
        gameObject.SetActive(false);
        // The stack for a kind is first created by its first object to expire, which is why Replay
        // can miss until then.
        if(!pools.TryGetValue(kind,out var pool)) pools[kind]=pool=new Stack<CombatVisualPool>();
        // With 48 already idle, the 49th returning object is destroyed.
        if(pool.Count<MaximumIdlePerKind) pool.Push(this); else Destroy(gameObject);
    }
}
