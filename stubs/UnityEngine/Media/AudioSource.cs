// Stand-in for Unity's AudioSource: keeps its settings and counts time as if it played its clip: after Play it is playing
// for clip.length / |pitch| seconds of unscaled game time (Time.unscaledTime), then stops unless it loops. Nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public sealed class AudioSource : Behaviour
    {
        AudioClip m_clip;
        float m_volume = 1f;
        float m_pitch = 1f;
        bool m_loop;
        bool m_playOnAwake = true;
        int m_priority = 128;
        float m_spatialBlend;
        float m_dopplerLevel = 1f;
        float m_minDistance = 1f;
        float m_maxDistance = 500f;
        AudioRolloffMode m_rolloffMode = AudioRolloffMode.Logarithmic;

        bool m_playing;          // Play/PlayScheduled was called and neither Stop nor Pause since
        double m_start;          // clock value at which the clip (re)started, or will start when scheduled
        double m_oneShotsEnd;    // clock value at which the last PlayOneShot ends

        static double Clock => Time.unscaledTime;

        public AudioClip clip { get => m_clip; set => m_clip = value; }
        public float volume { get => m_volume; set => m_volume = Mathf.Clamp01(value); }
        public float pitch { get => m_pitch; set => m_pitch = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
        public int priority { get => m_priority; set => m_priority = Math.Max(0, Math.Min(256, value)); }
        public float spatialBlend { get => m_spatialBlend; set => m_spatialBlend = Mathf.Clamp01(value); }
        public float dopplerLevel { get => m_dopplerLevel; set => m_dopplerLevel = Math.Max(0f, Math.Min(5f, value)); }
        public float minDistance { get => m_minDistance; set => m_minDistance = Math.Max(0f, value); }
        public float maxDistance { get => m_maxDistance; set => m_maxDistance = Math.Max(0f, value); }
        public AudioRolloffMode rolloffMode { get => m_rolloffMode; set => m_rolloffMode = value; }

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) { m_playing = false; m_oneShotsEnd = 0; return false; }
                double now = Clock;
                if (now < m_oneShotsEnd) return true;
                if (!m_playing) return false;
                if (m_clip == null) { m_playing = false; return false; }
                if (m_loop || now < m_start) return true;   // looping, or scheduled and not started yet
                if (now < m_start + Duration(m_clip)) return true;
                m_playing = false;
                return false;
            }
        }

        double Duration(AudioClip c)
        {
            float speed = Math.Abs(m_pitch);
            return speed > 0f ? c.length / speed : double.PositiveInfinity;
        }

        public void Play()
        {
            if (!CanPlay()) return;
            m_playing = m_clip != null;
            m_start = Clock;
        }

        public void PlayScheduled(double time)
        {
            if (!CanPlay()) return;
            m_playing = m_clip != null;
            // Unity starts the clip when the DSP clock reaches time; this stub turns the wait into
            // seconds of unscaled game time counted from now.
            m_start = Clock + Math.Max(0.0, time - AudioSettings.dspTime);
        }

        public void PlayOneShot(AudioClip clip)
        {
            // A null clip throws here, unlike Unity, which logs a warning and returns without
            // playing.
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            if (!CanPlay()) return;
            m_oneShotsEnd = Math.Max(m_oneShotsEnd, Clock + Duration(clip));
        }

        public void Stop()
        {
            m_playing = false;
            m_oneShotsEnd = 0;
        }

        public void Pause()
        {
            m_playing = false;
        }

        bool CanPlay()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            m_playing = false;
            m_oneShotsEnd = 0;
            if (m_playOnAwake && m_clip != null && isActiveAndEnabled) Play();
        }
    }
}
