/*
 * Plays a short chime when either of the pilot's two weapons goes from not ready to ready in mech
 * state received from the host. Prepare must run first to create the audio source and the clip.
 */
using UnityEngine;

/// <summary>Aviso sonoro breve cuando un arma del piloto vuelve a estar lista tras recargar.</summary>
public static class WeaponReadyAudio
{
    static AudioSource source;
    static AudioClip chime;
    /// <summary>
    /// Both sides start ready, so the first observation never chimes.
    /// </summary>
    static readonly bool[] ready = { true, true };

    public static void Prepare(GameObject host)
    {
        if (host == null) return;
        // Each call adds a new AudioSource and replaces the stored one, but the clip is built only
        // once.
        source = host.AddComponent<AudioSource>();
        source.playOnAwake = false; source.spatialBlend = 0f; source.priority = 20;
        if (chime != null) return;
        // Dos tonos cortos y ascendentes, generados sin recurso.
        const int frequency = 22050; int samples = frequency * 18 / 100;
        var data = new float[samples];
        for (int i = 0; i < samples; i++)
        {
            float t = i / (float)frequency, tone = t < .08f ? 880f : 1320f;
            // A 5 ms fade-in, then an exponential decay that restarts at the tone change.
            float envelope = Mathf.Clamp01(t / .005f) * Mathf.Exp(-(t < .08f ? t : t - .08f) * 30f);
            data[i] = Mathf.Sin(2f * Mathf.PI * tone * t) * .35f * envelope;
        }
        chime = AudioClip.Create("Arma lista", samples, 1, frequency, false);
        chime.SetData(data, 0);
    }

    /// <summary>Sigue el estado autoritativo de las armas (batalla de invitado).</summary>
    public static void Observe(HangarGeneralChat.BattleMechState state)
    {
        if (state == null) return;
        for (int side = 0; side < 2; side++)
        {
            // A side counts as ready when it has ammo and no reload time left.
            bool now = (side == 0 ? state.leftAmmo : state.rightAmmo) > 0 && (side == 0 ? state.leftReload : state.rightReload) <= 0f;
            if (now && !ready[side] && source != null && chime != null)
            {
                source.volume = CombatAudio.Master * CombatAudio.Effects * .6f;
                source.PlayOneShot(chime);
            }
            // Updated even when no sound can play, so a late Prepare won't replay old transitions.
            ready[side] = now;
        }
    }
}
