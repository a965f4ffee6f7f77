/*
 * Plays a beacon's looping capture sound and a one-shot confirmation. The clips are static, loaded
 * once and shared by all instances.
 */
using System;
using UnityEngine;
public class BeaconCaptureAudio : MonoBehaviour
{
    private static AudioClip opening;
    private static AudioClip confirmed;
    private AudioSource capture;
    private AudioSource finish;

    /// <summary>
    /// Configure must run before Progress, which uses both sources without null checks.
    /// </summary>
    public void Configure(Vector3 position)
    {
        transform.position = position;
        // The clips reload on each Configure while the opening clip is still missing.
        if (opening == null) BuildSounds();
        capture = Source();
        capture.clip = opening;
        capture.loop = true;
        finish = Source();
    }

    private AudioSource Source()
    {
        var source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 6f;
        source.maxDistance = 65f;
        source.priority = 35;
        source.volume = 0.9f;
        return source;
    }

    private void Update()
    {
        // Runs every frame, overriding the 0.9 set in Source with the current effects and master
        // scaling.
        if (capture != null) capture.volume = 0.9f * CombatAudio.Effects * CombatAudio.Master;
        if (finish != null) finish.volume = 0.9f * CombatAudio.Effects * CombatAudio.Master;
    }

    /// <summary>
    /// Checks run in a fixed order: completed, then no time left, then contested, then play. Pause
    /// keeps the loop's position, so contested captures resume rather than restart. A team alert
    /// makes both sources 2D.
    /// </summary>
    public void Progress(float seconds, bool contested, bool completed, bool teamAlert=false)
    {
        capture.spatialBlend = teamAlert ? 0f : 1f;
        finish.spatialBlend = teamAlert ? 0f : 1f;
        if (completed) { capture.Stop(); finish.PlayOneShot(confirmed); return; }
        if (seconds <= 0f) { capture.Stop(); return; }
        if (contested) { capture.Pause(); return; }
        if (!capture.isPlaying) capture.Play();
    }

    private static void BuildSounds()
    {
        opening = Resources.Load<AudioClip>("Audio/Beacons/CaptureTripleAlert");
        confirmed = Resources.Load<AudioClip>("Audio/Beacons/CaptureConfirmed");
        if (opening == null || confirmed == null) Debug.LogError("Faltan sonidos aprobados D de balizas");
    }
}
