/*
 * Renders the equipped-weapon portrait for a hypothetical Star Breaker or Gemelas setup without
 * keeping any change. It edits a copy of the pilot's profile: the copy drops any owned item of
 * that energy, adds one with the requested stars and previews it on the chosen side of the slot.
 * The copy is swapped in only for the render call, and the finally block puts the original back
 * even if rendering throws. Returns null when the loadout, target, pilot or profile is missing.
 */
using UnityEngine;

/// <summary>Retrato de un configurador de arsenal (Star Breaker o Gemelas) sin cambiar el perfil ni el mech elegidos.</summary>
public static class ArsenalPortrait
{
    public static Texture2D Render(PlayerMechLoadout loadout, PracticeTarget health, int slot, bool storm, int energy, int stars, bool maxed, int side)
    {
        if (loadout == null || health == null || health.Pilot == null || health.Pilot.Profile == null) return null;
        HangarProfile original = health.Pilot.Profile;
        try
        {
            HangarProfile preview = original.Copy();
            var entry = new ArmoryEntry { Family = storm ? ArmoryFamily.StarBreaker : ArmoryFamily.Gemelas, Energy = energy };
            // Maxed survives only when the requested stars reach 6.
            var owned = new OwnedGemini { Energy = energy, Stars = Mathf.Clamp(stars, 1, 6), Maxed = maxed && stars >= 6 };
            var collection = storm ? preview.StormCollection : preview.GeminiCollection;
            collection.RemoveAll(item => item.Energy == energy);
            collection.Add(owned);
            preview.PreviewSide(slot, Mathf.Clamp(side, 0, 1), entry);
            health.Pilot.Profile = preview;
            return loadout.EquippedPortrait(slot);
        }
        finally
        {
            health.Pilot.Profile = original;
        }
    }
}
