/*
 * Synthesizes a looping ambient track once in Start: four held chords of four sine notes each, one
 * per 4-second bar, plus soft noise. The result is written into a mono clip and played by an added
 * AudioSource, whose volume follows the combat master and music settings every frame.
 */
using UnityEngine;

/// <summary>Ambiente musical del taller del desierto: un pad lento compuesto al abrir, en bucle, al volumen de música.</summary>
public sealed class DesertWorkshopMusic : MonoBehaviour
{
    const int Rate = 22050;
    const float Bar = 4f;
    static readonly float[][] Chords = { new[] { 146.83f, 220f, 293.66f, 349.23f }, new[] { 130.81f, 196f, 261.63f, 329.63f }, new[] { 116.54f, 174.61f, 233.08f, 293.66f }, new[] { 130.81f, 196f, 246.94f, 329.63f } };
    AudioSource source;
    AudioClip clip;

    void Start()
    {
        // 22050 samples per second × 4 s × 4 chords = 352800 samples, a 16-second loop.
        int length = Mathf.RoundToInt(Rate * Bar * Chords.Length);
        var data = new float[length];
        for (int i = 0; i < length; i++)
        {
            float t = i / (float)Rate;
            int chord = Mathf.Min(Chords.Length - 1, (int)(t / Bar));
            // Each bar fades in over its first 1.2 s and out over its last 1.2 s, so chord changes
            // pass through silence. For example, 0.6 s into a bar the envelope is 0.5.
            float local = t - chord * Bar, envelope = Mathf.Clamp01(local / 1.2f) * Mathf.Clamp01((Bar - local) / 1.2f);
            float sample = 0;
            foreach (float f in Chords[chord]) sample += Mathf.Sin(2 * Mathf.PI * f * t) * (1 + .3f * Mathf.Sin(2 * Mathf.PI * .25f * t + f));
            // Viento suave: ruido filtrado que sube y baja.
            float wind = (Mathf.PerlinNoise(t * 900, 3.1f) - .5f) * (.5f + .5f * Mathf.Sin(2 * Mathf.PI * t / (Bar * Chords.Length)));
            data[i] = sample * envelope * .06f + wind * .05f;
        }
        clip = AudioClip.Create("Taller del desierto - ambiente", length, 1, Rate, false);
        clip.SetData(data, 0);
        source = gameObject.AddComponent<AudioSource>();
        source.clip = clip; source.loop = true; source.playOnAwake = false; source.spatialBlend = 0; source.priority = 20;
        source.volume = CombatAudio.Master * CombatAudio.Music;
        source.Play();
    }

    void Update() { if (source != null) source.volume = CombatAudio.Master * CombatAudio.Music; }

    void OnDestroy() { if (clip != null) Destroy(clip); }
}
