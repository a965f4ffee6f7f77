/*
 * Plays 3D stone impact sounds through a lazily created singleton with eight pooled voices. Emit
 * checks the volume settings, creates the object when needed and passes the tier clamped to 0..2.
 * Play picks a free voice and a random variant, starting at most one sound per 35 ms. Update
 * recomputes every voice's volume each frame, so settings changes and thunder ducking reach sounds
 * already playing, and mutes them while time is stopped.
 */
using System;
using UnityEngine;

public sealed class RockStoneImpactAudio : MonoBehaviour
{
    static RockStoneImpactAudio instance;
    readonly AudioSource[] voices = new AudioSource[8];
    readonly float[] gains = new float[8];
    /// <summary>
    /// Indexed [tier, variant]; an entry stays null when its resource fails to load.
    /// </summary>
    readonly AudioClip[,] clips = new AudioClip[3, 3];
    readonly System.Random random = new();
    float next;

    void Awake()
    {
        instance = this;
        for (int tier = 0; tier < 3; tier++)
            for (int variant = 0; variant < 3; variant++)
                clips[tier, variant] = Resources.Load<AudioClip>($"Audio/Rock/StoneImpact{tier}-{variant}");
        for (int voice = 0; voice < voices.Length; voice++)
        {
            var source = new GameObject("Impacto piedra " + voice).AddComponent<AudioSource>();
            source.transform.SetParent(transform, false);
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f; source.maxDistance = 65f;
            source.dopplerLevel = 0f; source.priority = 150;
            voices[voice] = source;
        }
    }

    public static void Emit(Vector3 point, int tier)
    {
        if (CombatAudio.Master <= 0f || CombatAudio.Effects <= 0f) return;
        // AddComponent runs Awake at once, which sets instance before the next line uses it.
        if (instance == null) new GameObject("Audio impactos Rock").AddComponent<RockStoneImpactAudio>();
        instance.Play(point, Mathf.Clamp(tier, 0, 2));
    }

    void Play(Vector3 point, int tier)
    {
        if (Time.time < next) return;
        int voice = -1;
        for (int index = 0; index < voices.Length; index++) if (!voices[index].isPlaying) { voice = index; break; }
        // With all eight voices busy the sound is dropped; no voice is taken over.
        if (voice < 0) return;
        AudioClip clip = clips[tier, random.Next(3)];
        // A missing variant skips the sound without starting the 35 ms wait.
        if (clip == null) return;
        next = Time.time + 0.035f;
        var source = voices[voice];
        // The base gain is kept per voice so Update can rebuild the volume.
        gains[voice] = tier == 2 ? 0.43f : tier == 1 ? 0.32f : 0.22f;
        source.transform.position = point;
        source.clip = clip;
        // Random pitch between 0.96 and 1.04.
        source.pitch = 0.96f + (float)random.NextDouble() * 0.08f;
        source.volume = Volume(gains[voice]);
        source.Play();
    }

    static float Volume(float gain)
    {
        // E.g. tier 2 with Master 1, Effects 0.5 and thunder playing: 0.43 × 0.5 × 0.35 ≈ 0.075.
        return gain * CombatAudio.Master * CombatAudio.Effects * (ArenaTitanThunder.Playing ? 0.35f : 1f);
    }

    void Update()
    {
        for (int voice = 0; voice < voices.Length; voice++)
            if (voices[voice] != null)
                voices[voice].volume = Time.timeScale == 0f ? 0f : Volume(gains[voice]);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
