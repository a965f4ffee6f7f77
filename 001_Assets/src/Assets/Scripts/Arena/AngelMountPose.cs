/*
 * Realigns the R7 mech's pose, hull aim pitch and every weapon-mount follower on an owner, but
 * only while slot 0 is selected.
 */
using UnityEngine;

// Conecta la arquitectura compartida de hull/armas con el modelo Angel R7 propios.
public static class AngelMountPose
{
    public static void Sync(PracticeTarget owner)
    {
        if(owner==null)return;PlayerMechLoadout load=owner.GetComponent<PlayerMechLoadout>();
        if(load==null||load.SelectedSlot!=0)return;
        // Poses and hull pitch are updated before the mount followers, so the followers read this
        // call's hull pose.
        foreach(JalvaTecPose p in owner.GetComponentsInChildren<JalvaTecPose>())p.Sync();
        foreach(HoverMotion h in owner.GetComponentsInChildren<HoverMotion>()) if(h.StabilizeAimPitch) h.SyncAimPitch();
        foreach(AngelR7MountFollow f in owner.GetComponentsInChildren<AngelR7MountFollow>())f.Sync();
        foreach(JalvaTecMount f in owner.GetComponentsInChildren<JalvaTecMount>())f.Sync();
        foreach(StarterMountFollow f in owner.GetComponentsInChildren<StarterMountFollow>())f.Sync();
    }
}
