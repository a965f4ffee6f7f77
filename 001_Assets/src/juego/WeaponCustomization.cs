/*
 * Serializable per-slot side loadout: the left and right weapons convert to and from ArmoryEntry,
 * where an energy at or below zero, or a null entry, means an empty side.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class MountedArmoryWeapon {
    public ArmoryFamily Family;
    public int Energy;

    public ArmoryEntry Entry => Energy<=0 ? null : new ArmoryEntry { Family=Family,Energy=Energy };

    public static MountedArmoryWeapon From (ArmoryEntry entry) {
        return entry==null ? null : new MountedArmoryWeapon { Family=entry.Family,Energy=entry.Energy };
    }
}

[Serializable]
public sealed class MechSideLoadout {
    public int Slot;
    public MountedArmoryWeapon Left;
    public MountedArmoryWeapon Right;
}
