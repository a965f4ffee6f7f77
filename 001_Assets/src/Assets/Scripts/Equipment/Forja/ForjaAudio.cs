/*
 * Plays Forja's one-shot launch and impact sounds through CombatAudio, and spawns child emitters
 * that either play the fabrication clip once or loop the plasma clip. Clips load lazily, once, and
 * only while ForjaProjectile.RenderEffects is set. Begin sets up a 3D AudioSource and returns an
 * emitter that the caller later passes to End, which stops it, frees its slot in a shared count
 * capped at 16, and destroys its object. Disabling or destroying an emitter also frees its slot.
 */
using UnityEngine;

/// <summary>
/// Sonidos de fabricación, lanzamiento, impacto y combustión plasmática de Forja.
/// </summary>
public sealed class ForjaAudio : MonoBehaviour
{
    const float FabricationVolume = 0.28f, PlasmaVolume = 0.22f;
    static AudioClip fabrication, launch, impact, plasma;
    /// <summary>
    /// Number of emitters currently holding a slot; Begin returns null while this is 16 or more.
    /// </summary>
    static int loops;
    static bool loaded;
    AudioSource source;
    float gain;
    bool counted;
    public static void Preload() { if (ForjaProjectile.RenderEffects) Load(); }
    static void Load()
    {
        // The flag is set before loading, so a clip that fails to load is not retried on later
        // calls.
        if (loaded) return;
        loaded = true;
        fabrication = Resources.Load<AudioClip>("Audio/Forja/Fabricacion");
        launch = Resources.Load<AudioClip>("Audio/Forja/Lanzamiento");
        impact = Resources.Load<AudioClip>("Audio/Forja/Impacto");
        plasma = Resources.Load<AudioClip>("Audio/Forja/Plasma");
    }
    public static void Launch(Vector3 point) { if (ForjaProjectile.RenderEffects) { Load(); CombatAudio.NormalShot(launch,point,true); } }
    public static void Impact(Vector3 point) { if (ForjaProjectile.RenderEffects) { Load(); CombatAudio.NormalShot(impact,point,false); } }
    public static ForjaAudio Begin(Transform parent, bool burning)
    {
        if (!ForjaProjectile.RenderEffects) return null;
        Load();
        if (loops >= 16) return null;

        var clip = burning ? plasma : fabrication;
        // A clip that failed to load yields no emitter rather than a silent source.
        if (clip == null) return null;
        CombatAudio.Initialize();
        var go = new GameObject(burning ? "Sonido plasma Forja" : "Sonido fabricacion Forja");
        go.transform.SetParent(parent, false);
        var emitter = go.AddComponent<ForjaAudio>();
        emitter.gain = burning ? PlasmaVolume : FabricationVolume;
        emitter.source = go.AddComponent<AudioSource>();
        emitter.source.playOnAwake = false;
        emitter.source.clip = clip;
        emitter.source.loop = burning;
        emitter.source.spatialBlend = 1;
        emitter.source.minDistance = 4;
        emitter.source.maxDistance = burning ? 45 : 30;
        emitter.source.rolloffMode = AudioRolloffMode.Linear;
        emitter.source.dopplerLevel = 0;
        emitter.source.priority = burning ? 145 : 100;
        // The counted flag makes Release give back the slot only once, even though End, OnDisable
        // and OnDestroy can all call it on the same emitter.
        emitter.counted = true;
        loops++;
        // Volume is applied before Play so the first audible frame is already scaled instead of
        // playing at the AudioSource default.
        emitter.Update();
        emitter.source.Play();
        return emitter;
    }
    public static void End(ForjaAudio emitter)
    {
        if (emitter == null) return;
        emitter.Release();
        Destroy(emitter.gameObject);
    }
    /// <summary>
    /// Recomputed every frame so settings changes apply live; e.g. plasma 0.22 with master and
    /// effects at 1 while the thunder plays gives 0.22 × 0.35 = 0.077.
    /// </summary>
    void Update() { if(source!=null)source.volume=gain*CombatAudio.Master*CombatAudio.Effects*(ArenaTitanThunder.Playing?.35f:1); }
    void Release()
    {
        if (source != null) source.Stop();
        // Mathf.Max keeps the shared count from going below zero.
        if (counted) { loops = Mathf.Max(0, loops - 1); counted = false; }
    }
    void OnDisable() => Release();
    void OnDestroy() => Release();
}
