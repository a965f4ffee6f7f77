using System.Collections.Generic;

/// <summary>
/// Partidas de pilotos novatos (nivel de combate 1-2): los bots usan los mismos mechs que el jugador,
/// en su primera estrella, con armas de energía 6 y una estrella; solo los portadores elegidos llevan cohetes.
/// </summary>
public static class NoviceHangarBalance
{
    public const int MaximumLevel = 2, Energy = 6, Stars = 1;

    public static Dictionary<PilotState, HangarProfile> Create(List<PilotState> pilots, PilotState human, HangarProfile source, System.Random random, HashSet<PilotState> rocketCarriers)
    {
        var result = new Dictionary<PilotState, HangarProfile>();
        if (source == null || source.CombatLevel > MaximumLevel) return result;
        foreach (PilotState pilot in pilots)
        {
            if (pilot == null || pilot == human || pilot.IsHuman || pilot.IsRemotePartyMember) continue;
            HangarProfile profile = source.Copy();
            for (int slot = 0; slot < profile.Equipped.Length; slot++)
                if (profile.OwnsMech(slot)) profile.InitializePurchasedMech(slot);
            BotArmory.Equip(profile, Energy, Stars, rocketCarriers != null && rocketCarriers.Contains(pilot), random);
            result[pilot] = profile;
        }
        return result;
    }
}
