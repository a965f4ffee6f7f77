/*
 * Describes the armory's weapon catalogue. An ArmoryEntry holds only a family and an energy; its
 * name, category, rarity, currency, price, prefab and preview paths, rank and stats are all
 * derived by switching on the family. Each of these calls that family's catalogue or
 * HangarProfile. ArmorySearch builds every entry from each family's energy table, then filters and
 * sorts the list. ArmoryEquipmentAction gives the reason a purchase or equip is refused, or an
 * empty string when it is allowed. ArmoryArtwork draws a preview cropped to its opaque pixels and
 * caches the crop.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Una ficha del catálogo de armas: familia y energía; todo lo demás se deduce de ellas.</summary>
public class ArmoryEntry
{
    public ArmoryFamily Family { get; set; }
    public int Energy { get; set; }

    public bool IsArco => Family == ArmoryFamily.Arco;
    public bool IsBastion => Family == ArmoryFamily.Bastion;
    public bool IsPrisma => Family == ArmoryFamily.Prisma;
    public bool IsForja => Family == ArmoryFamily.Forja;
    public bool IsNemesis => Family == ArmoryFamily.Nemesis;
    public bool IsLegion => Family == ArmoryFamily.Legion;
    // Armas comunes: Shotgun y Legión.
    public bool Normal => Family == ArmoryFamily.Shotgun || Family == ArmoryFamily.Legion;
    public bool Epic => IsNemesis;
    /// <summary>
    /// The tests run in order: common families first, then Nemesis, then Rocket Luncher at energy
    /// 6. Every other family or energy is "Exclusivo"; for example, Rocket Luncher 12 is exclusive.
    /// </summary>
    string Rarity => Normal ? "Común" : Epic ? "Diferente" : Family == ArmoryFamily.RocketLuncher && Energy == 6 ? "Común" : "Exclusivo";
    /// <summary>
    /// Common weapons get a fixed blue; all others take the colour EquipmentEconomy returns for the
    /// rarity text.
    /// </summary>
    public Color Accent => Normal ? new Color(.28f, .57f, .94f) : EquipmentEconomy.RarityColor(Rarity);

    public string FamilyName
    {
        get
        {
            switch (Family)
            {
                case ArmoryFamily.StarBreaker: return "Star Breaker";
                case ArmoryFamily.Gemelas: return "Gemelas";
                case ArmoryFamily.RocketLuncher: return "Rocket Luncher";
                case ArmoryFamily.Shotgun: return "Shotgun";
                case ArmoryFamily.Legion: return "Legión";
                case ArmoryFamily.Nemesis: return "Némesis";
                case ArmoryFamily.Forja: return "Forja";
                case ArmoryFamily.Prisma: return "Prisma";
                case ArmoryFamily.Bastion: return "Bastión";
                default: return "Arco";
            }
        }
    }
    /// <summary>
    /// For example, Legion at energy 10 is named "Legión 10".
    /// </summary>
    public string Name => FamilyName + " " + Energy;

    /// <summary>
    /// Arco, Bastion and Prisma fall to the default Energy category, which CategoryName shows as
    /// "Fabricación".
    /// </summary>
    public ArmoryCategory Category
    {
        get
        {
            switch (Family)
            {
                case ArmoryFamily.StarBreaker:
                case ArmoryFamily.RocketLuncher: return ArmoryCategory.Missiles;
                case ArmoryFamily.Gemelas:
                case ArmoryFamily.Nemesis:
                case ArmoryFamily.Forja: return ArmoryCategory.Guided;
                case ArmoryFamily.Shotgun: return ArmoryCategory.Shotguns;
                case ArmoryFamily.Legion: return ArmoryCategory.Automatic;
                default: return ArmoryCategory.Energy;
            }
        }
    }
    public string CategoryName
    {
        get
        {
            switch (Category)
            {
                case ArmoryCategory.Missiles: return "Misiles explosivos";
                case ArmoryCategory.Guided: return "Guiadas";
                case ArmoryCategory.Shotguns: return "Perdigones";
                case ArmoryCategory.Automatic: return "Automáticas";
                default: return "Fabricación";
            }
        }
    }

    // Moneda y precio de compra de cada familia (los mismos que cobra HangarProfile).
    public string Currency => Normal || (Family == ArmoryFamily.RocketLuncher && Energy == 6) ? "copper" : IsNemesis ? "silver" : "gold";
    /// <summary>
    /// A catalogue can return int.MaxValue for an energy it doesn't list, as NemesisCatalog does;
    /// PurchaseRequirement reports that as a price still pending. Rocket Luncher 6 costs a fixed
    /// 1000, and higher Rocket Luncher energies use the Gemelas price.
    /// </summary>
    public int Price
    {
        get
        {
            switch (Family)
            {
                case ArmoryFamily.Shotgun:
                case ArmoryFamily.Legion: return ShotgunCatalog.Price(Energy);
                case ArmoryFamily.Nemesis: return NemesisCatalog.Price(Energy);
                case ArmoryFamily.Prisma: return PrismaCatalog.Price;
                case ArmoryFamily.RocketLuncher: return Energy == 6 ? 1000 : EquipmentEconomy.GeminiPrice(Energy);
                case ArmoryFamily.Gemelas: return EquipmentEconomy.GeminiPrice(Energy);
                default: return EquipmentEconomy.ExclusiveWeaponPrice(Energy);
            }
        }
    }

    /// <summary>
    /// With no profile the rank is 0, and both requirement checks treat a rank below 1 as not
    /// owned, so this value also stands for ownership. Rocket Luncher's rank is its star count.
    /// </summary>
    public int Rank(HangarProfile profile)
    {
        if (profile == null) return 0;
        switch (Family)
        {
            case ArmoryFamily.Arco: return profile.ArcoRank(Energy);
            case ArmoryFamily.Bastion: return profile.BastionRank(Energy);
            case ArmoryFamily.Prisma: return profile.PrismaRank(Energy);
            case ArmoryFamily.Forja: return profile.ForjaRankFor(Energy);
            case ArmoryFamily.Nemesis: return profile.NemesisRank(Energy);
            case ArmoryFamily.Legion: return profile.LegionRank(Energy);
            case ArmoryFamily.Shotgun: return profile.ShotgunRank(Energy);
            case ArmoryFamily.RocketLuncher: return profile.RocketStars(Energy);
            case ArmoryFamily.StarBreaker: return profile.StormRank(Energy);
            default: return profile.GeminiRank(Energy);
        }
    }
    /// <summary>
    /// Nemesis, Legion and Shotgun have no maxed flag in the profile and count as maxed at rank 6
    /// or above.
    /// </summary>
    public bool Maxed(HangarProfile profile)
    {
        if (profile == null) return false;
        switch (Family)
        {
            case ArmoryFamily.Arco: return profile.ArcoAtMaximum(Energy);
            case ArmoryFamily.Bastion: return profile.BastionIsMaxed(Energy);
            case ArmoryFamily.Prisma: return profile.PrismaMaxed(Energy);
            case ArmoryFamily.Forja: return profile.ForjaIsMaxed(Energy);
            case ArmoryFamily.Nemesis:
            case ArmoryFamily.Legion:
            case ArmoryFamily.Shotgun: return Rank(profile) >= 6;
            case ArmoryFamily.RocketLuncher: return profile.RocketMaxed(Energy);
            case ArmoryFamily.StarBreaker: return profile.StormMaxed(Energy);
            default: return profile.GeminiMaxed(Energy);
        }
    }
    /// <summary>
    /// Stars are clamped to 1..6 before dispatch, so a rank of 0 still yields a one-star spec.
    /// Nemesis, Legion and Shotgun ignore maxed.
    /// </summary>
    public WeaponRankSpec Spec(int stars, bool maxed = false)
    {
        stars = Mathf.Clamp(stars, 1, 6);
        switch (Family)
        {
            case ArmoryFamily.Arco: return ArcoCatalog.Spec(Energy, stars, maxed);
            case ArmoryFamily.Bastion: return Bastion.Spec(Energy, stars, maxed);
            case ArmoryFamily.Prisma: return PrismaCatalog.Spec(Energy, stars, maxed);
            case ArmoryFamily.Forja: return ForjaCatalog.Spec(Energy, stars, maxed);
            case ArmoryFamily.Nemesis: return NemesisCatalog.Spec(Energy, stars);
            case ArmoryFamily.Legion: return LegionCatalog.Spec(Energy, stars);
            case ArmoryFamily.Shotgun: return ShotgunCatalog.Spec(Energy, stars);
            case ArmoryFamily.RocketLuncher: return WeaponCatalog.FindRocket(Energy, stars, maxed);
            case ArmoryFamily.StarBreaker: return WeaponCatalog.FindStorm(Energy, stars, maxed);
            default: return WeaponCatalog.Find(Energy, stars, maxed);
        }
    }
    /// <summary>
    /// True only when the slot is in range, the mech is marked as equipped and one of its two sides
    /// carries a weapon that SameWeapon matches to this entry.
    /// </summary>
    public bool Equipped(HangarProfile profile, int slot)
        => profile != null && slot >= 0 && slot < profile.Equipped.Length && profile.Equipped[slot] &&
           (HangarProfile.SameWeapon(this, profile.SideWeapon(slot, 0)) || HangarProfile.SameWeapon(this, profile.SideWeapon(slot, 1)));

    /// <summary>Prefab del arma montada en el lado indicado.</summary>
    public string Resource(int side)
    {
        switch (Family)
        {
            case ArmoryFamily.StarBreaker: return "JalvaTec/StarBreaker_L";
            // Gemelas is the only family whose prefab depends on the side: side 0 loads "Geminis",
            // and any other side loads "GeminisRight".
            case ArmoryFamily.Gemelas: return side == 0 ? "Geminis" : "GeminisRight";
            case ArmoryFamily.RocketLuncher: return "RocketLuncher6";
            case ArmoryFamily.Shotgun: return "Weapons/Shotgun";
            case ArmoryFamily.Legion: return "Weapons/Legion";
            case ArmoryFamily.Nemesis: return "Weapons/Nemesis";
            case ArmoryFamily.Forja: return "Weapons/Forja";
            case ArmoryFamily.Prisma: return "Weapons/Prisma";
            case ArmoryFamily.Bastion: return "Weapons/Bastion";
            default: return "Weapons/Arco";
        }
    }
    /// <summary>Imagen de la tarjeta del catálogo.</summary>
    public string PreviewResource
    {
        get
        {
            switch (Family)
            {
                case ArmoryFamily.StarBreaker: return "UI/StarBreakerPreview";
                case ArmoryFamily.Gemelas: return "UI/GeminisPreview" + Energy;
                case ArmoryFamily.Nemesis: return "UI/NemesisPreview" + Energy;
                case ArmoryFamily.Prisma: return "UI/PrismaPreview";
                // Families without their own case build the path from the enum name; for example,
                // Shotgun gives "UI/ShotgunPreview".
                default: return "UI/" + Family + "Preview";
            }
        }
    }
}

/// <summary>Búsqueda de la armería: categoría, energía y orden por energía.</summary>
public class ArmorySearch
{
    public ArmoryCategory Category { get; set; }
    public int Energy { get; set; }
    public bool Descending { get; set; }

    /// <summary>
    /// Every family not listed here, such as StarBreaker, Gemelas, RocketLuncher and Bastion, uses
    /// WeaponCatalog.Energies.
    /// </summary>
    static int[] EnergiesOf(ArmoryFamily family)
    {
        switch (family)
        {
            case ArmoryFamily.Shotgun: return ShotgunCatalog.Energies;
            case ArmoryFamily.Legion: return LegionCatalog.Energies;
            case ArmoryFamily.Nemesis: return NemesisCatalog.Energies;
            case ArmoryFamily.Forja: return ForjaCatalog.Energies;
            case ArmoryFamily.Prisma: return PrismaCatalog.Energies;
            case ArmoryFamily.Arco: return ArcoCatalog.Energies;
            default: return WeaponCatalog.Energies;
        }
    }
    /// <summary>Catálogo completo, una ficha por familia y energía.</summary>
    public static List<ArmoryEntry> Entries()
    {
        var entries = new List<ArmoryEntry>();
        // Entries come in enum declaration order and, within a family, in the order of its energy
        // table; Results uses this order to break ties.
        foreach (ArmoryFamily family in (ArmoryFamily[])Enum.GetValues(typeof(ArmoryFamily)))
            foreach (int energy in EnergiesOf(family))
                entries.Add(new ArmoryEntry { Family = family, Energy = energy });
        return entries;
    }
    public List<ArmoryEntry> Results()
    {
        var results = Entries();
        // Category All and Energy 0 each turn their filter off, which is exactly what ShowAll
        // sets.
        results.RemoveAll(e => (Category != ArmoryCategory.All && e.Category != Category) || (Energy > 0 && e.Energy != Energy));
        // A copy taken before sorting keeps each entry's original position, because List.Sort is
        // not stable. The comparer falls back to that position, so entries with equal energy and
        // category keep catalogue order.
        var order = new List<ArmoryEntry>(results);
        results.Sort((a, b) =>
        {
            int c = Descending ? b.Energy.CompareTo(a.Energy) : a.Energy.CompareTo(b.Energy);
            // Ties on energy are ordered by category enum value, always ascending, even when
            // Descending is set.
            if (c == 0) c = a.Category.CompareTo(b.Category);
            return c != 0 ? c : order.IndexOf(a).CompareTo(order.IndexOf(b));
        });
        return results;
    }
    public void ShowAll() { Category = ArmoryCategory.All; Energy = 0; }
}

/// <summary>Motivos por los que no se puede comprar o equipar un arma; vacío si se puede.</summary>
public static class ArmoryEquipmentAction
{
    /// <summary>
    /// Digits are grouped in the Spanish style; for example, 1250000 becomes "1.250.000".
    /// </summary>
    static string Amount(int value) => value.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-ES"));
    public static string PurchaseRequirement(HangarProfile profile, ArmoryEntry entry)
    {
        // A weapon already owned has nothing to buy and also returns empty. The checks below run
        // in order, and only the first reason that fails is returned.
        if (entry == null || entry.Rank(profile) > 0) return "";
        if (!CurrentContent.Weapon(entry)) return "Este equipo fue retirado del catalogo.";
        if (entry.Price == int.MaxValue) return "Precio pendiente de confirmar.";
        // Only Prisma has an experience requirement, and it is checked before the balance.
        if (entry.IsPrisma && profile.Experience < PrismaCatalog.RequiredPurchaseXP(entry.Energy))
            return "Necesitas " + Amount(PrismaCatalog.RequiredPurchaseXP(entry.Energy)) + " XP para comprar " + entry.Name + ".";
        int balance = profile.Balance(entry.Currency);
        if (balance < entry.Price)
            return "Necesitas " + Amount(entry.Price) + " " + EquipmentEconomy.CurrencyName(entry.Currency) + " para comprar " + entry.Name +
                   "; tienes " + Amount(balance) + ".";
        return "";
    }
    public static string EquipRequirement(HangarProfile profile, ArmoryEntry entry, int slot, int copies)
    {
        if (entry == null) return "Selecciona un arma.";
        if (entry.Rank(profile) < 1) return "Primero debes comprar " + entry.Name + ".";
        // Slots run from 0 to 12; a slot outside that range, or a mech the player doesn't own, is
        // refused before the spec is read.
        if (slot < 0 || slot >= 13 || !profile.OwnsMech(slot)) return "Selecciona un mech de tu inventario.";
        WeaponRankSpec spec = entry.Spec(entry.Rank(profile), entry.Maxed(profile));
        if (!spec.Confirmed) return "Atributos pendientes de confirmar.";
        // The number of copies must be between 1 and the spec's EquipmentLimit; a Nemesis spec,
        // for example, allows 2.
        if (copies < 1 || copies > spec.EquipmentLimit)
            return "Esta arma admite un máximo de " + spec.EquipmentLimit + " arma" + (spec.EquipmentLimit == 1 ? "" : "s") + " en su nivel actual.";
        int capacity = EquipmentEconomy.MechCapacity(slot, profile);
        // Energy adds up per copy: two Nemesis 12 need 24 against the mech's capacity.
        if (entry.Energy * copies > capacity) return "Necesitas " + entry.Energy * copies + " de energía; capacidad " + capacity + ".";
        return "";
    }
    public static bool AlreadyEquipped(HangarProfile profile, ArmoryEntry entry, int slot, int copies)
    {
        if (entry == null || slot < 0 || slot >= 13 || !profile.Equipped[slot]) return false;
        int mounted = 0;
        for (int side = 0; side < 2; side++) if (HangarProfile.SameWeapon(profile.SideWeapon(slot, side), entry)) mounted++;
        // Counts the sides that carry this entry and requires that count to equal copies exactly,
        // so one mounted copy does not count as already equipped when two are requested.
        return mounted == copies;
    }
}

/// <summary>Dibuja la imagen de un arma recortada a su contenido visible, sin deformarla.</summary>
public static class ArmoryArtwork
{
    static readonly Dictionary<string, Rect> crops = new Dictionary<string, Rect>();
    public static void Draw(Rect area, Texture2D image, string key)
    {
        if (image == null) return;
        // The crop is cached per key, or per texture name when the key is null, so the pixel scan
        // runs once per key; a later image under the same key reuses the first crop.
        if (!crops.TryGetValue(key ?? image.name, out Rect uv))
        {
            uv = new Rect(0, 0, 1, 1);
            Color32[] pixels = image.GetPixels32();
            int minX = image.width, maxX = -1, minY = image.height, maxY = -1;
            for (int y = 0; y < image.height; y++)
                for (int x = 0; x < image.width; x++)
                    if (pixels[y * image.width + x].a > 24) { minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x); minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y); }
            // With no visible pixels maxX stays -1, so the full 0..1 rectangle is kept.
            if (maxX >= minX)
                uv = new Rect((float)minX / image.width, (float)minY / image.height, (float)(maxX - minX + 1) / image.width, (float)(maxY - minY + 1) / image.height);
            crops[key ?? image.name] = uv;
        }
        float aspect = image.width * uv.width / Mathf.Max(1f, image.height * uv.height);
        // Fits the crop inside the area without distortion. An area of 200×100 with aspect 4 gives
        // width min(200, 400) = 200 and height 50, centred in the area.
        float width = Mathf.Min(area.width, area.height * aspect), height = width / Mathf.Max(.001f, aspect);
        GUI.DrawTextureWithTexCoords(new Rect(area.center.x - width * .5f, area.center.y - height * .5f, width, height), image, uv);
    }
}
