using UnityEngine;

// Catálogo y precios del equipamiento: divisas por categoría, mejoras de estrella y núcleos de forja.
public static class EquipmentEconomy {
    static EquipmentOffers offers;
    // Equipo de alta energía (10+): la mejora de estrella cuesta un 10% más.
    public const int HighEnergyWeaponUpgradePercent = 10;
    public static EquipmentOffers Offers {
        get {
            // Loaded once and then cached. A missing asset gives an empty catalogue, so the
            // lookups below return null or int.MaxValue instead of failing.
            if (offers == null) {
                TextAsset t = Resources.Load<TextAsset>("EquipmentOffers");
                offers = t != null ? JsonUtility.FromJson<EquipmentOffers>(t.text) : new EquipmentOffers();
            }
            return offers;
        }
    }

    // Normaliza los nombres de rareza a sus tres categorías: "Exclusivo", "Diferente" y "Común".
    public static string CategoryName(string rarity) {
        switch (rarity) {
        case "Exclusivo":
        case "Legendario":
        case "LEGENDARIO": return "Exclusivo";
        case "Diferente":
        case "Intermedio":
        case "Épico":
        case "Ã‰pico":
        case "Epico":
        case "ÉPICO": return "Diferente";
        case "Común":
        case "Normal":
        case "NORMAL": return "Común";
        // Unknown names pass through unchanged, so the callers treat them as copper and blue.
        default: return rarity;
        }
    }

    public static string CurrencyForRarity(string rarity) {
        switch (CategoryName(rarity)) {
        case "Exclusivo": return "gold";
        case "Diferente": return "silver";
        default:          return "copper";
        }
    }

    public static string CurrencyName(string id) {
        switch (id) {
        case "copper": return "Ferrones";
        case "gold":   return "Lanratixes";
        case "silver": return "Pulsos";
        case "forge":  return "NÚCLEOS DE FORJA";
        // Unknown ids show the copper name.
        default:       return "Ferrones";
        }
    }

    // Un color por categoría.
    public static Color RarityColor(string rarity) {
        switch (CategoryName(rarity)) {
        case "Exclusivo": return new Color(1.00f, 0.72f, 0.23f); // dorado
        case "Diferente": return new Color(0.23f, 0.78f, 0.43f); // verde
        default:          return new Color(0.28f, 0.57f, 0.94f); // azul
        }
    }

    public static MechOffer Mech(int slot) {
        // Offers are matched by mech identity, not by slot, and the first matching entry wins.
        int mech = HangarProfile.MechIdentity(slot);
        if (Offers.Mechs != null)
            foreach (MechOffer o in Offers.Mechs)
                if (o.Mech == mech) return o;
        return null;
    }

    public static int GeminiPrice(int energy) {
        if (Offers.Gemini != null)
            foreach (GeminiOffer o in Offers.Gemini)
                if (o.Energy == energy) return o.Price;
        // int.MaxValue marks "no price"; the callers and labels test for it.
        return int.MaxValue;
    }

    // Un arma exclusiva vale lo que cuesta un Gemini de la misma energía, con un suelo de 100.
    public static int ExclusiveWeaponPrice(int energy) {
        // Example: a Gemini priced at 60 gives 100, and one at 250 gives 250. A missing price
        // stays int.MaxValue.
        return GeminiPrice(energy) == int.MaxValue ? int.MaxValue : Mathf.Max(100, GeminiPrice(energy));
    }

    // Energía que tiene ese mecha en ese grado.
    public static int MechCapacity(int slot, HangarProfile profile = null) {
        return (profile != null ? profile.MechRank(slot) : MechProgression.Rank(slot)).Energy;
    }

    // Lo caro cuesta un 10% más: desde 10 puntos de energía.
    static int WeaponCost(int value, int energy) {
        // Energy below 10 pays the raw price. A missing price is never scaled, which keeps it from
        // overflowing.
        if (value == int.MaxValue || energy < HighEnergyWeaponUpgradePercent) return value;
        // Adds 10% rounded half up, using long arithmetic: 250 becomes 275 and 125 becomes 138.
        return (int)((value * 110L + 50) / 100);
    }

    public static int UpgradePrice(int nextStars, int energy = 0) {
        int raw = (Offers.StarUpgradeGold != null && nextStars >= 1 && nextStars <= Offers.StarUpgradeGold.Length)
            ? Offers.StarUpgradeGold[nextStars - 1]
            : int.MaxValue;
        return WeaponCost(raw, energy);
    }

    // Núcleos de forja: los pasos intermedios no los piden; el paso final sale de la tabla del catálogo.
    public static int UpgradeForge(int nextStars, int energy = 0, int finalStep = 7) {
        // Steps 2 up to finalStep − 1 need no cores. nextStars 1, or a step beyond the table,
        // gives int.MaxValue.
        if (nextStars >= 2 && nextStars < finalStep)
            return 0;
        int raw = (Offers.StarUpgradeForge != null && nextStars >= 2 && nextStars <= Offers.StarUpgradeForge.Length)
            ? Offers.StarUpgradeForge[nextStars - 1]
            : int.MaxValue;
        return WeaponCost(raw, energy);
    }

    // Sufijo de núcleos para las etiquetas de precio; vacío si no se piden.
    public static string ForgeLabel(int count) {
        // Both zero and the int.MaxValue "no price" marker print nothing.
        return count <= 0 || count >= int.MaxValue ? "" : " + " + count + " núcleos";
    }

    public static string UpgradeLabel(int nextStars, int energy = 0) {
        return UpgradePrice(nextStars, energy) + " Lanratixes" + ForgeLabel(UpgradeForge(nextStars, energy));
    }

    // La mejora de mecha se paga en Lanratixes y núcleos.
    public static bool CanUpgrade(HangarProfile profile, int nextStars, int energy = 0) {
        // Only steps 2 to 7 are accepted. A missing price of int.MaxValue fails against any
        // smaller balance.
        return nextStars >= 2 && nextStars <= 7
            && profile.Balance("gold") >= UpgradePrice(nextStars, energy)
            && profile.Balance("forge") >= UpgradeForge(nextStars, energy);
    }

    public static bool SpendUpgrade(HangarProfile profile, int nextStars, int energy = 0) {
        if (!CanUpgrade(profile, nextStars, energy))
            return false;
        // Gold is taken before cores; both balances were checked just above.
        return profile.TrySpend("gold", UpgradePrice(nextStars, energy)) && profile.TrySpend("forge", UpgradeForge(nextStars, energy));
    }

    // Mejora de arma: en Pulsos, 50 por cada estrella por encima de la primera.
    public static int WeaponUpgradePrice(int nextStars, int energy = 0) {
        if (nextStars < 2 || nextStars > 7)
            return int.MaxValue;
        // Energy is not used here: step 2 costs 50 and step 7 costs 300.
        return 50 * (nextStars - 1);
    }

    public static string WeaponUpgradeLabel(int nextStars, int energy = 0) {
        return WeaponUpgradePrice(nextStars, energy) + " Pulsos" + ForgeLabel(UpgradeForge(nextStars, energy));
    }

    public static bool CanUpgradeWeapon(HangarProfile profile, int nextStars, int energy = 0) {
        return nextStars >= 2 && nextStars <= 7
            && profile.Balance("silver") >= WeaponUpgradePrice(nextStars, energy)
            && profile.Balance("forge") >= UpgradeForge(nextStars, energy);
    }

    public static bool SpendWeaponUpgrade(HangarProfile profile, int nextStars, int energy = 0) {
        if (!CanUpgradeWeapon(profile, nextStars, energy))
            return false;
        return profile.TrySpend("silver", WeaponUpgradePrice(nextStars, energy)) && profile.TrySpend("forge", UpgradeForge(nextStars, energy));
    }
}
