using UnityEngine;

/// <summary>Trueno del TITÁN DE LA ARENA: desde la baja doce de una racha, cada anuncio suma un trueno estéreo
/// que baja el resto de efectos mientras suena. Un reinicio de partida o de racha lo corta.</summary>
public static class ArenaTitanThunder
{
    public const int FirstKill = 12;
    static AudioSource source;
    public static int TriggerCount { get; private set; }
    public static bool Playing => source != null && source.isPlaying;

    public static void Trigger(int kills)
    {
        if (kills < FirstKill) return;
        TriggerCount++;
        if (source == null)
        {
            var holder = new GameObject("Trueno del Titán de la Arena");
            Object.DontDestroyOnLoad(holder);
            source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false; source.spatialBlend = 0f; source.priority = 2;
            source.clip = Resources.Load<AudioClip>("Audio/Announcements/ArenaTitanThunder");
        }
        if (source.clip == null) { Debug.LogWarning("[RACHA] Falta el audio ArenaTitanThunder."); return; }
        source.volume = CombatAudio.Master * CombatAudio.Effects * .85f;
        source.Stop();
        source.Play();
    }

    public static void Reset()
    {
        TriggerCount = 0;
        if (source != null) source.Stop();
    }
}
