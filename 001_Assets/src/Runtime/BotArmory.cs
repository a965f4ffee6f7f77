/*
 * Prepares bot loadouts for a match. RocketCarriers picks, per team, one random bot to carry a
 * rocket launcher when no participating player has one equipped. Equip grants a profile every
 * available weapon up to an energy cap at one star level, then fills each equipped hangar place
 * with a distinct compatible weapon chosen at random. Stars and MaximumEnergy derive a star level
 * and an energy cap from an existing profile, the kind of inputs Equip takes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Armamento de los bots: reparte un lanzacohetes por equipo cuando ningún
// jugador lo lleva y equipa armas según energía máxima y estrellas.
public static class BotArmory
{
    public static HashSet<PilotState> RocketCarriers(IList<PilotState> pilots, PilotState human, HangarProfile reference, bool humanParticipates, System.Random random)
    {
        var result = new HashSet<PilotState>();
        for (int team = 0; team < 2; team++)
        {
            bool present = false; var bots = new List<PilotState>();
            foreach (var pilot in pilots)
            {
                if (pilot.Team != team) continue;
                // The local human's loadout is read from the reference profile, and only when
                // humanParticipates. A non-participating human is neither checked nor treated as a
                // bot.
                if (pilot.IsRemotePartyMember || (pilot == human && humanParticipates))
                {
                    var profile = pilot == human ? reference : pilot.Profile;
                    if (profile == null) continue;
                    for (int slot = 0; slot < profile.Equipped.Length; slot++)
                        if (profile.Equipped[slot] && (profile.SideWeapon(slot, 0)?.Family == ArmoryFamily.RocketLuncher || profile.SideWeapon(slot, 1)?.Family == ArmoryFamily.RocketLuncher)) present = true;
                }
                else if (!pilot.IsHuman) bots.Add(pilot);
            }
            // Each team gets at most one carrier, and none when it has no bots.
            if (!present && bots.Count > 0) result.Add(bots[random.Next(bots.Count)]);
        }
        return result;
    }

    /// <summary>
    /// Stars are clamped to 1..6. Bastion and Arco entries of energy 6 and 12 go to dedicated
    /// fields, and other families find or add an entry by energy, so granting again overwrites
    /// instead of duplicating.
    /// </summary>
    public static void Grant(HangarProfile profile, ArmoryEntry entry, int stars, bool maxed = false)
    {
        stars = Mathf.Clamp(stars, 1, 6);
        List<OwnedGemini> collection = null;
        switch (entry.Family)
        {
            case ArmoryFamily.RocketLuncher: collection = profile.RocketCollection; break;
            case ArmoryFamily.StarBreaker: collection = profile.StormCollection; break;
            case ArmoryFamily.Forja: collection = profile.ForjaCollection; break;
            case ArmoryFamily.Nemesis: collection = profile.NemesisCollection; break;
            case ArmoryFamily.Prisma: collection = profile.PrismaCollection; break;
            case ArmoryFamily.Bastion: profile.SetBastionProgress(entry.Energy, stars, maxed); return;
            case ArmoryFamily.Arco:
                if (entry.Energy == 6) { profile.ArcoOwned = true; profile.ArcoStars = stars; profile.ArcoMaxed = maxed; }
                else if (entry.Energy == 12) { profile.Arco12Owned = true; profile.Arco12Stars = stars; profile.Arco12Maxed = maxed; }
                else collection = profile.ExtraArco;
                break;
        }
        if (collection == null) return;
        var owned = collection.Find(x => x.Energy == entry.Energy);
        if (owned == null) { owned = new OwnedGemini { Energy = entry.Energy }; collection.Add(owned); }
        // Maxed is kept only at 6 stars.
        owned.Stars = stars; owned.Maxed = maxed && stars == 6;
    }

    public static void Equip(HangarProfile profile, int maxEnergy, int stars, bool rocketAllowed, System.Random random)
    {
        var pool = new List<ArmoryEntry>();
        foreach (var entry in ArmorySearch.Entries())
        {
            // Every in-content weapon within the cap is granted before the rocket filter, so a
            // rocket launcher is owned even when it is kept out of the pool.
            if (!CurrentContent.Weapon(entry) || entry.Energy > maxEnergy) continue;
            Grant(profile, entry, stars);
            if (entry.Rank(profile) <= 0 || (!rocketAllowed && entry.Family == ArmoryFamily.RocketLuncher)) continue;
            pool.Add(entry);
        }
        profile.SideLoadouts.Clear();
        if (profile.RocketSlots != null) Array.Clear(profile.RocketSlots, 0, profile.RocketSlots.Length);
        if (profile.StormSlots != null) Array.Clear(profile.StormSlots, 0, profile.StormSlots.Length);
        var assigned = new HashSet<string>();
        foreach (int part in profile.HangarPlaces)
        {
            if (part < 0 || !profile.Equipped[part]) continue;
            profile.PreviewSide(part, 0, null); profile.PreviewSide(part, 1, null);
            var allowed = new List<ArmoryEntry>();
            // Weapons are tracked by name so no two places share one; an empty requirement string
            // for side 0 means compatible. An error is thrown when an equipped place has no unused
            // compatible weapon left.
            foreach (var entry in pool) if (!assigned.Contains(entry.Name) && profile.SideRequirement(part, 0, entry).Length == 0) allowed.Add(entry);
            if (allowed.Count == 0) throw new InvalidOperationException("No hay armamento compatible para el bot: " + part);
            var chosen = allowed[random.Next(allowed.Count)];
            profile.PreviewSide(part, 0, chosen); assigned.Add(chosen.Name);
            // The weapon chosen for side 0 is also placed on side 1 when it fits there.
            if (profile.SideRequirement(part, 1, chosen).Length == 0) profile.PreviewSide(part, 1, chosen);
        }
        profile.Normalize();
    }

    public static int Stars(HangarProfile profile)
    {
        int sum = 0; int count = 0;
        for (int part = 0; part < profile.Equipped.Length; part++)
            if (profile.Equipped[part]) for (int side = 0; side < 2; side++)
                {
                    var entry = profile.SideWeapon(part, side); if (entry == null) continue; sum += Mathf.Max(1, entry.Rank(profile)); count++;
                }
        // Ranks below 1 count as 1 and the mean is rounded: ranks 2, 3 and 6 give 11/3 ≈ 3.67,
        // which becomes 4. No weapons gives 0, clamped to 1.
        return Mathf.Clamp(Mathf.RoundToInt((float)sum / Mathf.Max(1, count)), 1, 6);
    }

    /// <summary>
    /// Combat level 2 or lower gives 6, level 3 gives 8, level 4 gives 12, and any higher level
    /// gives 16.
    /// </summary>
    public static int MaximumEnergy(HangarProfile profile)
    {
        if (profile.CombatLevel <= 2) return 6;
        if (profile.CombatLevel == 3) return 8;
        if (profile.CombatLevel == 4) return 12;
        return 16;
    }
}
