/*
 * Decides which armory weapons and mech slots the current content allows, then strips a hangar
 * profile down to them. Weapon accepts an empty entry, or one whose family and energy pass that
 * family's catalog check. Clean uses Weapon and MechRoster.Available to clear ownership,
 * equipment, side loadouts and slot flags for unavailable content, then runs a one-time rocket
 * grant.
 */
using System.Collections.Generic;
using UnityEngine;

public static class CurrentContent
{
    private const int MechCount = 13;
    private const int LancelotSlot = 7;
    private const int RetainedSlot = 10;
    private const int RocketEnergy = 6;

    public static bool StarBreakerEnabled => true;

    public static bool Weapon(ArmoryEntry e)
    {
        // A null entry passes, so empty mounts are kept; rocket launchers pass at any energy.
        return e == null || (e.IsArco && ArcoCatalog.Supports(e.Energy)) ||
            (e.IsNemesis && NemesisCatalog.Spec(e.Energy, 1).Confirmed) ||
            (e.IsBastion && Bastion.HasEnergy(e.Energy)) ||
            (e.IsPrisma && PrismaCatalog.Supports(e.Energy)) ||
            e.Family == ArmoryFamily.RocketLuncher ||
            (e.Family == ArmoryFamily.StarBreaker && StarBreakerEnabled && WeaponCatalog.HasEnergy(e.Energy)) ||
            (e.Family == ArmoryFamily.Forja && System.Array.IndexOf(ForjaCatalog.Energies, e.Energy) >= 0);
    }

    public static void Clean(HangarProfile p)
    {
        p.NormalizeForja();
        // The loop below indexes 0..12, so both arrays must come back with at least 13 entries.
        p.OwnedMechs = MechRoster.Resize(p.OwnedMechs, MechCount);
        p.Equipped = MechRoster.Resize(p.Equipped, MechCount);
        bool lostEquipped = false;
        bool keptMech = false;
        for (int i = 0; i < MechCount; i++)
        {
            if (MechRoster.Available(i)) { keptMech |= p.OwnedMechs[i]; continue; }
            lostEquipped |= p.Equipped[i];
            // Slot 10 stays owned even when unavailable, though it is still unequipped.
            if (i != RetainedSlot) p.OwnedMechs[i] = false;
            p.Equipped[i] = false;
        }
        // When no available mech is owned but an unavailable one had been equipped, slot 7 is
        // granted and equipped so the profile still has a mech.
        if (!keptMech && lostEquipped) { p.OwnedMechs[LancelotSlot] = true; p.Equipped[LancelotSlot] = true; }
        if (p.SideLoadouts == null) p.SideLoadouts = new List<MechSideLoadout>();
        // Null entries are removed here, so the Find below never meets one.
        p.SideLoadouts.RemoveAll(s => s == null || (!MechRoster.Available(s.Slot) && s.Slot != RetainedSlot));
        foreach (MechSideLoadout side in p.SideLoadouts)
        {
            if (side.Left != null && !Weapon(side.Left.Entry)) side.Left = null;
            if (side.Right != null && !Weapon(side.Right.Entry)) side.Right = null;
        }
        if (p.GeminiCollection != null) p.GeminiCollection.Clear();
        if (p.LegionCollection != null) p.LegionCollection.Clear();
        if (p.ShotgunCollection != null) p.ShotgunCollection.Clear();
        if (p.StormSlots != null)
            for (int i = 0; i < p.StormSlots.Length; i++)
                if (!StarBreakerEnabled || !MechRoster.Available(i)) p.StormSlots[i] = false;
        if (p.RocketSlots != null) for (int i = 0; i < p.RocketSlots.Length; i++) if (!MechRoster.Available(i)) p.RocketSlots[i] = false;
        if (!p.Content262Migrated)
        {
            // The flag is set before the check, so the grant is tried once per profile even if
            // slot 7 was not owned at that moment.
            p.Content262Migrated = true;
            if (p.OwnedMechs[LancelotSlot] && (p.RocketCollection == null || p.RocketCollection.Count == 0))
            {
                p.RocketCollection = new List<OwnedGemini> { new OwnedGemini { Energy = RocketEnergy, Stars = 1 } };
                // Reuses slot 7's side loadout or adds one, then mounts the rocket launcher on its
                // left.
                MechSideLoadout side = p.SideLoadouts.Find(s => s.Slot == LancelotSlot);
                if (side == null) { side = new MechSideLoadout { Slot = LancelotSlot }; p.SideLoadouts.Add(side); }
                side.Left = new MountedArmoryWeapon { Family = ArmoryFamily.RocketLuncher, Energy = RocketEnergy };
            }
        }
    }
}
