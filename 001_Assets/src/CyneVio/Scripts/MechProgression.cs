using UnityEngine;

// Maps a roster slot and its star level to the mech's rank.
public static class MechProgression
{
    public const int StartingStars = 1;
    public const int StartingEnergy = 8;

    public static DeathAngelRank Rank(int slot, int stars = StartingStars, bool maxed = false)
    {
        // Slot 11 uses the Aracnido table with energy 36 and integer HP × 5 / 4, e.g. 100000
        // becomes 125000.
        if (slot == 11)
        {
            DeathAngelRank rank = AracnidoDefinition.Rank(stars);
            rank.Energy = 36;
            rank.HP = rank.HP * 5 / 4;
            return rank;
        }
        // These slot checks must stay before Added, which also covers slots 9 to 11.
        if (slot == 10) return CometaFlight.Rank(stars);
        if (slot == 9) return RelevoDefinition.Rank(stars, maxed);
        if (slot == MechRoster.Aracnido) return AracnidoDefinition.Rank(stars);
        if (MechRoster.Added(slot)) return StarterMechs.Rank(slot, stars);
        DeathAngelRank r = DeathAngelStats.Rank(stars, maxed);
        int identity = HangarProfile.MechIdentity(slot);
        if (identity == 0) return r;
        // Other identities rescale the base health against its 227300 reference
        // and take their own walking speed.
        int health = Mathf.RoundToInt((identity == 3 ? 180000 : 227300) * (r.HP / 227300f) / 100f) * 100;
        return new DeathAngelRank
        {
            Stars = r.Stars, Maxed = r.Maxed, Energy = r.Energy, HP = health,
            SpeedKmh = identity == 3 ? GuardianStats.WalkSpeedKmh(stars) : MechSpeedTrial.Kmh(21.6f)
        };
    }
}
