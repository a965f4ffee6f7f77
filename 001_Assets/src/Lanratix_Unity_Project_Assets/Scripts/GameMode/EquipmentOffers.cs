/*
 * Shape of the shop offers read by JsonUtility; the [Serializable] attribute and public fields are
 * what it fills, so field names must match the JSON keys.
 */
using System;

/// <summary>Ofertas de la tienda (Resources/EquipmentOffers.json, leído con JsonUtility).</summary>
[Serializable]
public class EquipmentOffers
{
    public MechOffer[] Mechs;
    public GeminiOffer[] Gemini;
    public int[] StarUpgradeGold;
    public int[] StarUpgradeForge;
}

[Serializable]
public class MechOffer
{
    public int Mech;
    public int Price;
    public string Rarity;
}

[Serializable]
public class GeminiOffer
{
    public int Energy;
    public int Price;
}
