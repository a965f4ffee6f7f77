/*
 * Lazily loads the ARC launch clip and plays it as a normal shot; it is skipped when effects
 * aren't rendered, and a missing clip is reloaded on each call.
 */
using UnityEngine;

public static class ArcoAudio
{
    static AudioClip launch;

    public static void Preload()
    {
        if (ForjaProjectile.RenderEffects && launch == null)
            launch = Resources.Load<AudioClip>("Audio/ArcLaunch");
    }

    public static void Launch(Vector3 point, bool own)
    {
        if (!ForjaProjectile.RenderEffects) return;
        Preload();
        if (launch != null) CombatAudio.NormalShot(launch, point, own);
    }
}
