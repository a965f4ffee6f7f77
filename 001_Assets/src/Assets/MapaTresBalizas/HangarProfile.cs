/*
 * Stores a player's hangar progress and answers every ownership, rank, purchase and loadout
 * question about it. Most weapon families share one pattern: a rank and Maxed lookup by energy, a
 * Buy that checks catalog support and a zero rank and then spends currency, and an Upgrade that
 * spends first and then raises stars to 6 before setting Maxed. Normalize repairs containers after
 * loading and drops equipped mechs that exceed the unlocked slots, repeat a mech identity or clash
 * on WeaponKey. It then rebuilds HangarPlaces and removes duplicate side weapons. Copy round-trips
 * through JsonUtility, so WithSelectedMech and WithMechAt validate and buy on a copy and return
 * null on failure.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// The public fields are the persisted profile: JsonUtility writes and reads them, and Copy relies
/// on that round trip to clone the whole state.
/// </summary>
[Serializable]
public class HangarProfile
{
    public bool ArcoMaxed;
    public bool Arco12Maxed;
    /// <summary>
    /// These default to 1 so that ArcoRank reads rank 1 as soon as the matching Owned flag is set.
    /// </summary>
    public int ArcoStars = 1;
    public int Arco12Stars = 1;
    public bool ArcoOwned;
    public bool Arco12Owned;
    /// <summary>
    /// Holds Arco entries for every energy except 6 and 12, which use the dedicated fields above.
    /// </summary>
    public List<OwnedGemini> ExtraArco = new List<OwnedGemini>();
    /// <summary>
    /// Returns the first entry with this energy, or null when there is none or the list itself is
    /// null.
    /// </summary>
    private OwnedGemini ExtraArcoFor(int energy)
    {
        return ExtraArco?.Find(item => item.Energy == energy);
    }
    /// <summary>
    /// Energies 6 and 12 read the flag pair, and an owned one is clamped to 1..6 so it never reads
    /// below rank 1. Any other energy must pass ArcoCatalog.Supports and is clamped to 0..6, so a
    /// missing entry gives 0.
    /// </summary>
    public int ArcoRank(int energy)
    {
        if (energy != 6 && energy != 12)
        {
            if (!ArcoCatalog.Supports(energy)) return 0;
            return Mathf.Clamp(ExtraArcoFor(energy)?.Stars ?? 0, 0, 6);
        }
        // Only 6 or 12 reach this line, so the right-hand test is effectively ArcoOwned.
        bool owned = energy == 12 ? Arco12Owned : energy == 6 && ArcoOwned;
        return owned ? Mathf.Clamp(energy == 12 ? Arco12Stars : ArcoStars, 1, 6) : 0;
    }
    /// <summary>
    /// A Maxed flag counts only at rank 6, so a stale flag on a lower rank reads false.
    /// </summary>
    public bool ArcoAtMaximum(int energy)
    {
        if (ArcoRank(energy) != 6) return false;
        return energy == 12 ? Arco12Maxed : (energy == 6 ? ArcoMaxed : ExtraArcoFor(energy)?.Maxed ?? false);
    }
    /// <summary>
    /// The spend is called with rank + 1, so the final step passes 7. Example: rank 5 pays for 6,
    /// then stars become 6 with Maxed false; rank 6 pays for 7, stars stay 6 and Maxed becomes
    /// true.
    /// </summary>
    public bool UpgradeArco(int energy)
    {
        int rank = ArcoRank(energy);
        if (rank < 1 || ArcoAtMaximum(energy) ||
            !EquipmentEconomy.SpendWeaponUpgrade(this, rank + 1, energy)) return false;
        // The else branch can use the entry without a null check because a rank of at least 1 for
        // such an energy means ExtraArcoFor found one.
        if (energy == 12) { Arco12Stars = Mathf.Min(6, rank + 1); Arco12Maxed = rank == 6; }
        else if (energy == 6) { ArcoStars = Mathf.Min(6, rank + 1); ArcoMaxed = rank == 6; }
        else { var item = ExtraArcoFor(energy); item.Stars = Mathf.Min(6, rank + 1); item.Maxed = rank == 6; }
        return true;
    }
    /// <summary>
    /// Price and currency come from the ArmoryEntry, and entry.Rank(this) &gt; 0 blocks buying the
    /// same energy twice.
    /// </summary>
    public bool BuyArco(int energy)
    {
        ArmoryEntry entry = new ArmoryEntry { Family = ArmoryFamily.Arco, Energy = energy };
        if (!CurrentContent.Weapon(entry) || entry.Rank(this) > 0 || !TrySpend(entry.Currency, entry.Price)) return false;
        // Energies other than 6 and 12 get a new entry at 1 star, and the list is created first if
        // it is null.
        if (energy == 12) Arco12Owned = true; else if (energy == 6) ArcoOwned = true;
        else { (ExtraArco ??= new List<OwnedGemini>()).Add(new OwnedGemini { Energy = energy, Stars = 1 }); }
        return true;
    }
    /// <summary>
    /// Index i is the requirement for slot i + 1, so index 0 is the free starting slot. CombatLevel
    /// reads the same thresholds.
    /// </summary>
    public static readonly int[] RequiredXP = { 0, 500, 10500, 20500, 30500 };
    /// <summary>
    /// SlotPrice and SlotCurrency are parallel to RequiredXP and are read at the same index.
    /// </summary>
    public static readonly int[] SlotPrice = { 0, 1000, 3000, 1500, 1000 };
    public static readonly string[] SlotCurrency = { "copper", "copper", "copper", "silver", "gold" };
    /// <summary>
    /// The value also indexes the three arrays for the next slot to buy, and Normalize clamps it to
    /// 1..5.
    /// </summary>
    public int UnlockedSlots = 1;   // 1 inicial; ranura 2 a 500 XP+1.000 cobre; ranura 3 a 10.500 XP+3.000 cobre; ranura 4 a 20.500 XP+1.500 plata; ranura 5 a 30.500 XP+1.000 oro
    /// <summary>
    /// Indexed by MechIdentity, so slot 4 reads entry 1. Normalize resizes the array to 13.
    /// </summary>
    public bool[] OwnedMechs = {false,false,false,false,false,false,false,true,false};
    public List<OwnedGemini> GeminiCollection = new List<OwnedGemini>();
    /// <summary>
    /// Energy 16 uses the unsuffixed BastionStars/BastionMaxed pair; the other supported energies
    /// have suffixed fields.
    /// </summary>
    public int BastionStars;
    public bool BastionMaxed;
    public int Bastion12Stars;
    public bool Bastion12Maxed;
    public int Bastion6Stars;
    public int Bastion8Stars;
    public int Bastion10Stars;
    public bool Bastion6Maxed;
    public bool Bastion8Maxed;
    public bool Bastion10Maxed;
    /// <summary>
    /// Unlike ArcoRank, stored stars are returned unclamped, and an unknown energy reads 0.
    /// </summary>
    public int BastionRank(int energy)
    {
        switch (energy)
        {
            case 6: return Bastion6Stars;
            case 8: return Bastion8Stars;
            case 10: return Bastion10Stars;
            case 12: return Bastion12Stars;
            case 16: return BastionStars;
            default: return 0;
        }
    }
    public bool BastionIsMaxed(int energy)
    {
        switch (energy)
        {
            case 6: return Bastion6Maxed;
            case 8: return Bastion8Maxed;
            case 10: return Bastion10Maxed;
            case 12: return Bastion12Maxed;
            case 16: return BastionMaxed;
            default: return false;
        }
    }
    /// <summary>
    /// An energy that has no field is ignored without any error.
    /// </summary>
    public void SetBastionProgress(int energy, int stars, bool maxed)
    {
        switch (energy)
        {
            case 6: Bastion6Stars = stars; Bastion6Maxed = maxed; break;
            case 8: Bastion8Stars = stars; Bastion8Maxed = maxed; break;
            case 10: Bastion10Stars = stars; Bastion10Maxed = maxed; break;
            case 12: Bastion12Stars = stars; Bastion12Maxed = maxed; break;
            case 16: BastionStars = stars; BastionMaxed = maxed; break;
        }
    }
    /// <summary>
    /// A new Bastion costs gold at ExclusiveWeaponPrice and starts at 1 star without Maxed.
    /// </summary>
    public bool BuyBastion(int energy)
    {
        if (!Bastion.HasEnergy(energy) || BastionRank(energy) > 0 ||
            !TrySpend("gold", EquipmentEconomy.ExclusiveWeaponPrice(energy))) return false;
        SetBastionProgress(energy, 1, false); return true;
    }
    /// <summary>
    /// Only the Maxed flag stops upgrades. At rank 6 the spend still runs with 7, stars stay 6 and
    /// Maxed is set.
    /// </summary>
    public bool UpgradeBastion(int energy)
    {
        int rank = BastionRank(energy);
        if (rank < 1 || BastionIsMaxed(energy) || !EquipmentEconomy.SpendWeaponUpgrade(this, rank + 1, energy))
            return false;
        SetBastionProgress(energy, Mathf.Min(rank + 1, 6), rank == 6); return true;
    }
    /// <summary>
    /// Compared against RequiredXP by CanUnlock and CombatLevel.
    /// </summary>
    public int Experience;
    /// <summary>
    /// Balance, AddCurrency and TrySpend map both the "credits" and "copper" ids to this field.
    /// </summary>
    public int Credits;     // "Cobre" sigue guardado aquí para conservar los perfiles existentes.
    public string LastDailyRewardDate = "";
    public string LastDailyClaimUtc = "";
    public string PersonalDailyPreviewGrant = "";
    public string PilotAvatarId = "";
    /// <summary>
    /// Holds every currency other than copper/credits; lookups take the first entry with a matching
    /// Id.
    /// </summary>
    public List<CurrencyBalance> Wallet = new List<CurrencyBalance>();
    public bool TeslaGemelasMaxed;
    /// <summary>
    /// Normalize restores these defaults: energy 16 and 12 when the catalog lacks the stored
    /// energy, and 5 stars when the stored value is below 1.
    /// </summary>
    public int TeslaGemelasEnergy = 16;
    public int GuardianGemelasEnergy = 12;
    public int TeslaGemelasStars = 5;
    public int GuardianGemelasStars = 5;
    public int TeslaGemelasCopies = 1;
    public int GuardianGemelasCopies = 1;
    /// <summary>
    /// Same starting pattern as OwnedMechs, but indexed by slot. Slots 1 and 4 share an identity,
    /// so Normalize keeps at most one of them equipped.
    /// </summary>
    public bool[] Equipped = {false,false,false,false,false,false,false,true,false};
    public int AngelStars = 1;
    public bool AngelMaxed;
    public bool GuardianGemelasMaxed;
    public bool Content262Migrated;
    /// <summary>
    /// Two equipped mechs with the same WeaponKey are allowed together only when MechRoster reports
    /// both as available.
    /// </summary>
    private static bool CanShareFavoriteWeapons(int a, int b) { return MechRoster.Available(a) && MechRoster.Available(b); }
    public string FerronesDay = "";
    public int FerronesDailyMatches;
    public int FerronesDailyWins;
    public int FerronesDailyCaptures;
    public bool FerronesMatchesPaid;
    public bool FerronesWinsPaid;
    public bool FerronesCapturesPaid;
    public List<string> FerronesRewardMatches = new List<string>();
    /// <summary>
    /// UpgradeForja copies the energy 6 entry back into ForjaStars/ForjaMaxed.
    /// ForjaSeriesInitialized makes the migration in NormalizeForja run once.
    /// </summary>
    public List<OwnedGemini> ForjaCollection = new List<OwnedGemini>();
    public int ForjaStars;
    public bool ForjaMaxed;
    public bool ForjaSeriesInitialized;
    public List<OwnedGemini> LegionCollection = new List<OwnedGemini>();
    public List<OwnedGemini> ShotgunCollection = new List<OwnedGemini>();
    /// <summary>
    /// Per-mech stars are read through MechStars, which clamps them to 1..6 whatever is stored.
    /// </summary>
    public int PioneroStars = 1, VigiaStars = 1, DepredadorStars = 1, AracnidoStars = 1, VoladorStars = 1, VerticeStars = 1, CometaStars = 1, RelevoStars = 1, GuardianStars = 1, TeslaStars = 1, OctopusStars = 1;
    // Colocación física 0..4 de los mechs equipados; -1 marca un hueco vacío.
    public int[] HangarPlaces;
    /// <summary>
    /// Only these mechs, plus Angel, keep a Maxed flag; see MechMaxed.
    /// </summary>
    public bool RelevoMaxed, GuardianMaxed, TeslaMaxed, OctopusMaxed;
    /// <summary>
    /// Holds at most one skin per mech identity, because SetSkin removes any earlier entry first.
    /// </summary>
    public List<MechSkin> MechSkins = new List<MechSkin>();
    /// <summary>
    /// Indexed by MechIdentity; RecordMatchUse creates the array or grows it to 13.
    /// </summary>
    public int[] MechMatchUses;
    /// <summary>
    /// Stores a mech identity, and -1 means none yet. MostUsedAvailable uses it to break ties.
    /// </summary>
    public int LastUsedMech = -1;
    public int SocialWins, SocialLosses;
    public string LanratixDay = "";
    public string LanratixWeek = "";
    public int LanratixDailyMatches;
    public int LanratixWeeklyMatches;
    public int LanratixLevelCheckpoint;
    public bool LanratixDailyPaid, LanratixWeeklyPaid;
    public List<string> LanratixRewardMatches = new List<string>();
    public List<string> PersonalTestWalletGrants = new List<string>();
    public List<OwnedGemini> NemesisCollection = new List<OwnedGemini>();
    /// <summary>
    /// Flags from older purchases. NormalizePrisma turns each one into a collection entry, and
    /// BuyPrisma still sets them.
    /// </summary>
    public bool OwnsPrisma10, OwnsPrisma12, OwnsPrisma16;
    public List<OwnedGemini> PrismaCollection = new List<OwnedGemini>();
    /// <summary>
    /// The rocket arrays are per slot and 5 long. NormalizeRocket rebuilds any array of the wrong
    /// length and never leaves a rocket on slot 2 or 4.
    /// </summary>
    public bool[] RocketSlots = new bool[5];
    public int[] RocketCopies = { 1, 1, 1, 1, 1 };
    public int[] RocketEnergies = { 6, 6, 6, 6, 6 };
    public List<OwnedGemini> RocketCollection = new List<OwnedGemini>();
    /// <summary>
    /// Used only by RocketBalanceK to scale magazine damage.
    /// </summary>
    public const float RocketDeficitWeight = 0.2f;
    public const float RocketFreezeFactor = 1.0f;
    public int RocketRank { get { return RocketStars(6); } }
    /// <summary>
    /// Returns the raw stars of the first matching entry without clamping, or 0 when none exists.
    /// </summary>
    public int RocketStars(int energy)
    {
        if (RocketCollection != null) foreach (OwnedGemini o in RocketCollection) if (o.Energy == energy) return o.Stars;
        return 0;
    }
    public bool RocketMaxed(int energy)
    {
        if (RocketCollection != null) foreach (OwnedGemini o in RocketCollection) if (o.Energy == energy) return o.Maxed;
        return false;
    }
    /// <summary>
    /// A slot outside the array falls back to energy 6.
    /// </summary>
    public int RocketEnergy(int slot) { return RocketEnergies != null && slot >= 0 && slot < RocketEnergies.Length ? RocketEnergies[slot] : 6; }
    /// <summary>
    /// The slot flag alone is not enough: a rocket must also be owned at the slot's energy.
    /// </summary>
    public bool UsesRocket(int slot) { return RocketSlots != null && slot >= 0 && slot < RocketSlots.Length && RocketSlots[slot] && RocketStars(RocketEnergy(slot)) > 0; }
    /// <summary>
    /// Copies are read as 1 or 2; missing or out-of-range data reads 1.
    /// </summary>
    public int RocketUnits(int slot) { return Mathf.Clamp(RocketCopies != null && slot >= 0 && slot < RocketCopies.Length ? RocketCopies[slot] : 1, 1, 2); }
    /// <summary>
    /// The rank is floored at 1, so a spec is looked up even when no rocket is owned at that
    /// energy.
    /// </summary>
    public WeaponRankSpec RocketSpec(int slot) { return WeaponCatalog.FindRocket(RocketEnergy(slot), Mathf.Max(1, RocketStars(RocketEnergy(slot))), RocketMaxed(RocketEnergy(slot))); }

    /// <summary>
    /// The maxed spec is asked for only at 6 stars. When no reference is found, or its radius is
    /// not positive, the radius falls back to 3.5.
    /// </summary>
    public static float RocketBlastRadius(int energy, int stars, bool maxed = false)
    {
        stars = Mathf.Clamp(stars, 1, 6);
        WeaponRankSpec r = WeaponCatalog.FindStormReference(energy, stars, maxed && stars == 6);
        return r != null && r.BlastRadius > 0f ? r.BlastRadius : 3.5f;
    }
    /// <summary>
    /// Returns 0 when the spec is missing or has a non-positive reload or range. Example: reload 2
    /// and range 120 give cadence 5.1 and 60/120 = 0.5, so the factor is 1 - 0.2 × 0.5 = 0.9 and K
    /// = 4.59. At range 60 or less the factor is 1.
    /// </summary>
    public static float RocketBalanceK(WeaponRankSpec storm)
    {
        if (storm == null || storm.ReloadSeconds <= 0 || storm.MaximumRange <= 0) return 0f;
        float cadence = 10.2f / storm.ReloadSeconds;
        float mitad = 1f - RocketDeficitWeight * (1f - Mathf.Min(1f, 60f / storm.MaximumRange));
        return cadence * mitad * RocketFreezeFactor;
    }
    /// <summary>
    /// With a positive K and storm magazine damage, the result is that damage times K, rounded.
    /// Otherwise it falls back to 8000 + 10000 per extra star, so 3 stars give 28000.
    /// </summary>
    public static int RocketMagazineDamage(int energy, int stars, bool maxed = false)
    {
        stars = Mathf.Clamp(stars, 1, 6);
        WeaponRankSpec r = WeaponCatalog.FindStormReference(energy, stars, maxed && stars == 6);
        float k = RocketBalanceK(r);
        return r.MagazineDamage > 0 && k > 0 ? Mathf.RoundToInt(r.MagazineDamage * k) : 8000 + 10000 * (stars - 1);
    }
    /// <summary>
    /// Shortcut for energy 6 without the maxed spec.
    /// </summary>
    public static int RocketMagazineDamage(int stars) { return RocketMagazineDamage(6, stars, false); }

    // Reparte el daño del cargador en 12 rondas sin perder el resto de la división.
    public static int RocketRoundDamage(int energy, int stars, int round, bool maxed = false)
    {
        // Each round takes the difference of two floored multiples, so rounds 0..11 add up to
        // exactly the total. Example with 100: rounds 0, 1 and 2 get 8, 8 and 9.
        int total = RocketMagazineDamage(energy, stars, maxed); return (round + 1) * total / 12 - round * total / 12;
    }
    public static int RocketRoundDamage(int stars, int round) { return RocketRoundDamage(6, stars, round, false); }
    public bool BuyRocket() { return BuyRocket(6); }
    /// <summary>
    /// Energy 6 costs 1000 copper; other energies cost gold at GeminiPrice.
    /// </summary>
    public bool BuyRocket(int energy)
    {
        NormalizeRocket();
        if (!WeaponCatalog.HasEnergy(energy) || RocketStars(energy) > 0) return false;
        // The entry is added without setting Stars; the next NormalizeRocket clamps them into
        // 1..6.
        if (energy == 6) { if (!TrySpend("copper", 1000)) return false; }
        else if (!TrySpend("gold", EquipmentEconomy.GeminiPrice(energy))) return false;
        RocketCollection.Add(new OwnedGemini { Energy = energy }); return true;
    }
    public bool UpgradeRocket() { return UpgradeRocket(6); }
    /// <summary>
    /// At rank 6 the next spec is the maxed one at 6 stars. The storm table must confirm it before
    /// anything is spent.
    /// </summary>
    public bool UpgradeRocket(int energy)
    {
        NormalizeRocket();
        int rank = RocketStars(energy);
        if (rank < 1 || RocketMaxed(energy)) return false;
        WeaponRankSpec next = WeaponCatalog.FindStorm(energy, Mathf.Min(rank + 1, 6), rank == 6);
        if (!next.Confirmed || !EquipmentEconomy.SpendWeaponUpgrade(this, rank + 1, energy)) return false;
        // Rank 6 sets only Maxed, and lower ranks gain one star.
        foreach (OwnedGemini o in RocketCollection) if (o.Energy == energy) { if (rank == 6) o.Maxed = true; else o.Stars = rank + 1; break; }
        return true;
    }
    public bool SetRocket(int slot, int copies) { return SetRocket(slot, 6, copies); }
    /// <summary>
    /// Slot 4 is redirected to slot 1, its shared body, and only slots 0, 1 and 3 accept rockets.
    /// The mech must be owned and equipped, or for slot 1 its slot 4 form must be equipped. Copies
    /// must be 1..2 and fit the capacity: two energy 12 rockets need at least 24.
    /// </summary>
    public bool SetRocket(int slot, int energy, int copies)
    {
        NormalizeRocket();
        NormalizeStorm();
        if (slot == 4) slot = 1;
        if ((slot != 0 && slot != 1 && slot != 3) || !WeaponCatalog.HasEnergy(energy) || RocketStars(energy) == 0 || !OwnsMech(slot) ||
            (!Equipped[slot] && (slot != 1 || !Equipped[4])) ||
            copies < 1 || copies > 2 || copies * energy > EquipmentEconomy.MechCapacity(slot, this)) return false;
        // Rockets are exclusive across the lineup: any other equipped mech already using rockets
        // blocks this one.
        for (int i = 0; i < Equipped.Length; i++) if (i != slot && Equipped[i] && UsesRocket(i)) return false;
        RocketSlots[slot] = true; RocketEnergies[slot] = energy; RocketCopies[slot] = copies;
        StormSlots[slot] = false;
        // When the slot 4 form was equipped, EquipUnique(1) moves the equipped flag to slot 1 so
        // the rocket slot matches the equipped mech.
        return slot != 1 || !Equipped[4] || EquipUnique(1);
    }
    /// <summary>
    /// Besides repairing array lengths, this clamps rocket stars to 1..6 and clears Maxed below 6.
    /// </summary>
    private void NormalizeRocket()
    {
        RocketCollection ??= new List<OwnedGemini>();
        if (RocketSlots == null || RocketSlots.Length != 5) RocketSlots = new bool[5];
        if (RocketCopies == null || RocketCopies.Length != 5) RocketCopies = new[] { 1, 1, 1, 1, 1 };
        if (RocketEnergies == null || RocketEnergies.Length != 5) RocketEnergies = new[] { 6, 6, 6, 6, 6 };
        foreach (OwnedGemini o in RocketCollection) { o.Stars = Mathf.Clamp(o.Stars, 1, 6); o.Maxed &= o.Stars == 6; }
        for (int i = 0; i < 5; i++)
        {
            RocketCopies[i] = Mathf.Clamp(RocketCopies[i], 1, 2);
            // A slot whose energy is unsupported or not owned falls back to energy 6.
            if (!WeaponCatalog.HasEnergy(RocketEnergies[i]) || RocketStars(RocketEnergies[i]) == 0) RocketEnergies[i] = 6;
            // A slot flag survives only when a rocket is owned at the slot's energy, and slots 2
            // and 4 never keep one. Example: slot 1 at energy 10 with no rocket at 10 becomes
            // energy 6, and the flag clears if no energy 6 rocket is owned either.
            if (RocketStars(RocketEnergies[i]) == 0 || i == 2 || i == 4) RocketSlots[i] = false;
        }
    }
    /// <summary>
    /// place is not range-checked and must be 0..4. The N0 format uses the current culture's group
    /// separator.
    /// </summary>
    public static string SlotRequirement(int place) { return RequiredXP[place].ToString("N0") + " XP · " + SlotPrice[place].ToString("N0") + " " + EquipmentEconomy.CurrencyName(SlotCurrency[place]); }
    public bool CanUnlock
    {
        get {
            // UnlockedSlots is also the index of the next slot to buy, so at 5 the first test
            // fails. Example: with 2 unlocked, the next slot needs 10500 XP and 3000 copper.
            return UnlockedSlots < SlotPrice.Length &&
                Experience >= RequiredXP[UnlockedSlots] &&
                Balance(SlotCurrency[UnlockedSlots]) >= SlotPrice[UnlockedSlots];
        }
    }
    public int CombatLevel
    {
        // The level is one more than the highest threshold index reached. Example: 12000 XP passes
        // 500 and 10500 but not 20500, giving level 3. The range is 1..5.
        get { int level = 1; for (int i = 1; i < RequiredXP.Length; i++) if (Experience >= RequiredXP[i]) level = i + 1; return level; }
    }
    // Slot 1 es Gemelas Tesla y slot 3 Gemelas Guardián. Los campos conservan sus nombres
    // originales para no tener que migrar los perfiles ya guardados.
    public int GemelasEnergy(int slot) { return slot == 3 ? GuardianGemelasEnergy : TeslaGemelasEnergy; }
    /// <summary>
    /// Every slot other than 3, slot 4 included, reads the Tesla fields.
    /// </summary>
    public int GemelasStars(int slot) { return slot == 3 ? GuardianGemelasStars : TeslaGemelasStars; }
    public int GemelasCopies(int slot) { return slot == 3 ? GuardianGemelasCopies : TeslaGemelasCopies; }
    public bool GemelasMaxed(int slot) { return slot == 3 ? GuardianGemelasMaxed : TeslaGemelasMaxed; }
    /// <summary>
    /// Needs an owned Gemini at the configured energy with at least the configured stars, plus a
    /// maxed Gemini if the configuration is maxed. Example: configured 5 stars and owned 6 stars
    /// gives true.
    /// </summary>
    public bool HasGemelas(int slot) { return GeminiRank(GemelasEnergy(slot)) >= GemelasStars(slot) && (!GemelasMaxed(slot) || GeminiMaxed(GemelasEnergy(slot))); }
    /// <summary>
    /// Slot 8 is ready once it is available and fits. A stored side loadout needs at least one
    /// weapon; otherwise an active rocket or storm must be owned. Slots 1 and 3 need their Gemelas,
    /// and any other slot is ready.
    /// </summary>
    public bool CombatReady(int slot)
    {
        if (!MechRoster.Available(slot) || !LoadoutFits(slot)) return false;
        if (slot == 8) return true;
        return HasSideLoadout(slot) ? (SideWeapon(slot, 0) != null || SideWeapon(slot, 1) != null)
            : UsesRocket(slot) ? RocketStars(RocketEnergy(slot)) > 0
            : UsesStorm(slot) ? StormRank(StormEnergy(slot)) > 0
            : (slot != 1 && slot != 3 || HasGemelas(slot));
    }
    /// <summary>
    /// The key is compared by CanEquip and Normalize to detect two mechs relying on the same
    /// weapon.
    /// </summary>
    public string WeaponKey(int slot)
    {
        // An empty side loadout embeds its slot number, so two empty loadouts on different mechs
        // get different keys. Rocket and storm keys include the energy, so the same energy on two
        // mechs clashes.
        return slot == 8 ? "Aracnido:factory+" + (SideWeapon(slot,0)?.Name ?? "serie") + ":" + (SideWeapon(slot,1)?.Name ?? "serie") :
            HasSideLoadout(slot) ? "Sides:" + ((SideWeapon(slot,0)==null && SideWeapon(slot,1)==null)?slot+":":"") + (SideWeapon(slot,0)?.Name ?? "vacío") + ":" + (SideWeapon(slot,1)?.Name ?? "vacío") :
            UsesRocket(slot) ? "RocketLuncher:" + RocketEnergy(slot) :
            UsesStorm(slot) ? "StormRack:" + StormEnergy(slot) :
            slot==4 ? "Radioactivas:16" : slot==1 || slot==3 ? "Gemelas:" + GemelasEnergy(slot) : slot==2 ? "Nemesis:12" : "StormRack";
    }
    /// <summary>
    /// Slot 4 is another form of body 1. Ownership, stars, skins and match counts go through this
    /// identity.
    /// </summary>
    public static int MechIdentity(int slot) { return slot == 4 ? 1 : slot; }
    /// <summary>
    /// Counts every true flag, so a stray 1-and-4 pair would count twice until Normalize removes
    /// one.
    /// </summary>
    public int EquippedCount
    {
        get { int n = 0; if (Equipped != null) foreach (bool e in Equipped) if (e) n++; return n; }
    }
    /// <summary>
    /// The loop indexes 13 entries, so Equipped must already be resized by Normalize. An equipped
    /// mech of the same identity makes this a replacement that needs no free slot; any other
    /// equipped mech with the same WeaponKey blocks unless both can share.
    /// </summary>
    public bool CanEquip(int slot)
    {
        if (!MechRoster.Available(slot)) return false;
        if (slot < 0 || slot >= 13) return false;
        bool reemplazaMismo = false;
        for (int i = 0; i < 13; i++) if (Equipped[i])
            {
                if (MechIdentity(i) == MechIdentity(slot)) reemplazaMismo = true;
                else if (WeaponKey(i) == WeaponKey(slot) && !CanShareFavoriteWeapons(i, slot)) return false;
            }
        return reemplazaMismo || EquippedCount < UnlockedSlots;
    }
    /// <summary>
    /// The first Normalize ensures the arrays are sized before CanEquip. Clearing every slot of the
    /// same identity makes slots 1 and 4 exclusive, and the second Normalize rebuilds places and
    /// weapon assignments.
    /// </summary>
    public bool EquipUnique(int slot)
    {
        Normalize();
        if (!CanEquip(slot)) return false;
        for (int i = 0; i < Equipped.Length; i++) if (MechIdentity(i) == MechIdentity(slot)) Equipped[i] = false;
        Equipped[slot] = true;
        Normalize();
        return true;
    }
    // Copia autocontenida y validada: comprobar antes de comprar evita pagar una
    // selección inválida y también permite sustituir un mecánico directamente.
    public HangarProfile WithSelectedMech(int slot, int replace = -1)
    {
        // The copy is taken before any check, and this instance is never modified. The caller
        // adopts the returned profile or gets null.
        HangarProfile p = Copy();
        if (slot < 0 || slot >= 13) return null;
        if (replace >= 0)
        {
            // replace must be an equipped mech of a different identity; unequipping it on the copy
            // frees a slot for CanEquip.
            if (replace >= 13 || !p.Equipped[replace] ||
                MechIdentity(replace) == MechIdentity(slot)) return null;
            p.Equipped[replace] = false;
        }
        if (!p.CanEquip(slot)) return null;
        // An unowned mech is bought on the copy, paid in the currency of its rarity. It starts at
        // rank 1, and slot 2 or a roster-added mech also gets an empty side loadout.
        if (!p.OwnsMech(slot))
        {
            MechOffer offer = EquipmentEconomy.Mech(slot);
            if (offer == null || !p.TrySpend(EquipmentEconomy.CurrencyForRarity(offer.Rarity), offer.Price))
                return null;
            p.OwnedMechs[MechIdentity(slot)] = true;
            p.InitializePurchasedMech(slot);
            if (slot == 2 || MechRoster.Added(slot)) { if (!p.HasSideLoadout(slot)) p.SideLoadouts.Add(new MechSideLoadout { Slot = slot }); }
        }
        // The same identity exclusion as EquipUnique, so picking slot 4 drops slot 1 and the
        // reverse.
        for (int i = 0; i < 13; i++)
            if (MechIdentity(i) == MechIdentity(slot)) p.Equipped[i] = false;
        p.Equipped[slot] = true;
        p.Normalize();
        return p;
    }
    public bool TryUnlock()
    {
        // Normalize clamps UnlockedSlots first, so the array index below stays valid.
        Normalize();
        if (!CanUnlock || !TrySpend(SlotCurrency[UnlockedSlots], SlotPrice[UnlockedSlots]))
            return false;
        UnlockedSlots++; return true;
    }
    // Cuerpo 1 es Tesla y cuerpo 3 Guardián; el slot 4 comparte el cuerpo de Tesla.
    public bool SetGemelas(int slot, int energy, int stars, bool maxed = false, int copies = 1)
    {
        // Slot 4 maps to the Tesla body 1. The owned Gemini must match the requested stars and
        // Maxed exactly, and copies must fit both the spec's EquipmentLimit and the body's
        // capacity.
        if ((slot != 1 && slot != 3 && slot != 4) || !WeaponCatalog.HasEnergy(energy)) return false;
        int wearer = slot == 3 ? 3 : 1;
        WeaponRankSpec exact = WeaponCatalog.Find(energy, stars, maxed);
        if (!OwnsMech(wearer) || !exact.Confirmed || exact.DamagePerMissile <= 0 ||
            GeminiRank(energy) != stars || GeminiMaxed(energy) != maxed ||
            copies < 1 || copies > exact.EquipmentLimit || copies * energy > EquipmentEconomy.MechCapacity(wearer, this)) return false;
        // Rocket and storm flags are cleared before the test because WeaponKey prefers them over
        // the Gemelas key.
        NormalizeRocket(); bool hadRocket = RocketSlots[wearer]; RocketSlots[wearer] = false;
        NormalizeStorm(); bool hadStorm = StormSlots[wearer]; StormSlots[wearer] = false;
        int oldEnergy = GemelasEnergy(wearer), oldStars = GemelasStars(wearer);
        if (wearer == 3) { GuardianGemelasEnergy = energy; GuardianGemelasStars = stars; } else { TeslaGemelasEnergy = energy; TeslaGemelasStars = stars; }
        // CanEquip sees the new "Gemelas:energy" key only after the writes above. On failure, the
        // flags, energy and stars are put back.
        if (!CanEquip(wearer))
        {
            RocketSlots[wearer] = hadRocket; StormSlots[wearer] = hadStorm;
            if (wearer == 3) { GuardianGemelasEnergy = oldEnergy; GuardianGemelasStars = oldStars; } else { TeslaGemelasEnergy = oldEnergy; TeslaGemelasStars = oldStars; }
            return false;
        }
        // Maxed and copies are committed only once the new key has passed.
        if (wearer == 3) { GuardianGemelasMaxed = maxed; GuardianGemelasCopies = copies; } else { TeslaGemelasMaxed = maxed; TeslaGemelasCopies = copies; }
        StormSlots[wearer] = false;
        return EquipUnique(wearer);
    }
    /// <summary>
    /// An unknown id reads 0, as does a missing Wallet.
    /// </summary>
    public int Balance(string id)
    {
        if (id == "credits" || id == "copper") return Credits;
        if (Wallet != null) foreach (CurrencyBalance entry in Wallet) if (entry.Id == id) return entry.Amount;
        return 0;
    }
    /// <summary>
    /// Zero or negative amounts are ignored, and a currency not yet in the Wallet gets a new entry.
    /// </summary>
    public void AddCurrency(string id, int amount)
    {
        if (amount <= 0) return;
        if (id == "credits" || id == "copper") { Credits += amount; return; }
        Wallet ??= new List<CurrencyBalance>();
        foreach (CurrencyBalance entry in Wallet) if (entry.Id == id) { entry.Amount += amount; return; }
        Wallet.Add(new CurrencyBalance { Id = id, Amount = amount });
    }
    /// <summary>
    /// A negative amount is refused. A zero amount in a currency the Wallet lacks passes the
    /// balance test and returns true through the last line.
    /// </summary>
    public bool TrySpend(string id, int amount)
    {
        if (amount < 0 || Balance(id) < amount) return false;
        if (id == "credits" || id == "copper") { Credits -= amount; return true; }
        foreach (CurrencyBalance entry in Wallet) if (entry.Id == id) { entry.Amount -= amount; return true; }
        return amount == 0;
    }
    public bool OwnsMech(int slot)
    {
        // Slot 4 counts as owned exactly when body 1 is owned.
        return MechRoster.Available(slot) && OwnedMechs != null && slot >= 0 && MechIdentity(slot) < OwnedMechs.Length && OwnedMechs[MechIdentity(slot)];
    }
    /// <summary>
    /// Returns raw stars, unlike ranks that clamp to 1..6.
    /// </summary>
    public int GeminiRank(int energy)
    {
        if (GeminiCollection != null)
            foreach (OwnedGemini o in GeminiCollection) if (o.Energy == energy) return o.Stars;
        return 0;
    }
    public bool BuyMech(int slot)
    {
        if (!MechRoster.Available(slot)) return false;
        // Normalize first so OwnedMechs has 13 entries before it is written.
        Normalize();
        MechOffer offer = EquipmentEconomy.Mech(slot);
        if (offer == null || OwnsMech(slot) ||
            !TrySpend(EquipmentEconomy.CurrencyForRarity(offer.Rarity), offer.Price)) return false;
        OwnedMechs[MechIdentity(slot)] = true;
        InitializePurchasedMech(slot);
        if (slot == 2 || MechRoster.Added(slot)) { if (!HasSideLoadout(slot)) SideLoadouts.Add(new MechSideLoadout { Slot = slot }); }
        return true;
    }
    /// <summary>
    /// Requires a confirmed 1-star spec with positive missile damage. It relies on GeminiCollection
    /// being non-null, which Normalize guarantees.
    /// </summary>
    public bool BuyGemini(int energy)
    {
        WeaponRankSpec rank = WeaponCatalog.Find(energy, 1, false);
        if (!rank.Confirmed || rank.DamagePerMissile <= 0 ||
            GeminiRank(energy) > 0 || !TrySpend("gold", EquipmentEconomy.GeminiPrice(energy))) return false;
        GeminiCollection.Add(new OwnedGemini { Energy = energy });
        return true;
    }
    public bool GeminiMaxed(int energy)
    {
        if (GeminiCollection != null) foreach (OwnedGemini o in GeminiCollection) if (o.Energy == energy) return o.Maxed;
        return false;
    }
    /// <summary>
    /// The final step is paid through SpendUpgrade with 7 and flips to the maxed spec at 6 stars.
    /// That spec must be confirmed with positive damage before anything is spent.
    /// </summary>
    public bool UpgradeGemini(int energy)
    {
        int r = GeminiRank(energy); bool maxed = GeminiMaxed(energy);
        if (r < 1 || maxed) return false;
        bool matrix = r == 6; int next = Mathf.Min(6, r + 1);
        WeaponRankSpec target = WeaponCatalog.Find(energy, next, matrix);
        if (!target.Confirmed || target.DamagePerMissile <= 0) return false;
        if (!EquipmentEconomy.SpendUpgrade(this, r + 1, energy)) return false;
        foreach (OwnedGemini o in GeminiCollection) if (o.Energy == energy)
            {
                o.Stars = next; o.Maxed = matrix;
                // Equipped Gemelas set to this energy are raised too, so their configured stars
                // and Maxed follow the weapon.
                if (TeslaGemelasEnergy == energy && Equipped[1]) { TeslaGemelasStars = next; TeslaGemelasMaxed = matrix; }
                if (GuardianGemelasEnergy == energy && Equipped[3]) { GuardianGemelasStars = next; GuardianGemelasMaxed = matrix; }
                break;
            }
        return true;
    }
    public HangarProfile Copy()
    {
        // The JSON round trip yields an independent object, and Normalize then repairs the copy's
        // containers.
        HangarProfile p = JsonUtility.FromJson<HangarProfile>(JsonUtility.ToJson(this));
        p.Normalize();
        return p;
    }
    public void Normalize()
    {
        // CurrentContent.Clean runs before any repair, so the later steps see the cleaned state.
        CurrentContent.Clean(this);
        SideLoadouts ??= new List<MechSideLoadout>();
        NormalizeMechProgression();
        // Angel is clamped here because NormalizeMechProgression skips identity 0.
        AngelStars = Mathf.Clamp(AngelStars, 1, 6);
        AngelMaxed &= AngelStars == 6;
        NormalizeRocket();
        NormalizeStorm();
        // OwnedMechs must be 13 long before OwnsMech below and before the writes in the equipped
        // loop.
        OwnedMechs = MechRoster.Resize(OwnedMechs, 13);
        GeminiCollection ??= new List<OwnedGemini>();
        UnlockedSlots = Mathf.Clamp(UnlockedSlots, 1, 5);
        if (!WeaponCatalog.HasEnergy(TeslaGemelasEnergy)) TeslaGemelasEnergy = 16;
        if (!WeaponCatalog.HasEnergy(GuardianGemelasEnergy)) GuardianGemelasEnergy = 12;
        // A stored value below 1 becomes 5, the default, not 1.
        TeslaGemelasStars = TeslaGemelasStars < 1 ? 5 : Mathf.Clamp(TeslaGemelasStars, 1, 6);
        GuardianGemelasStars = GuardianGemelasStars < 1 ? 5 : Mathf.Clamp(GuardianGemelasStars, 1, 6);
        TeslaGemelasMaxed &= TeslaGemelasStars == 6; GuardianGemelasMaxed &= GuardianGemelasStars == 6;
        // Copies are clamped to the catalog limit for the current Gemelas rank, and the limit is
        // floored at 1.
        TeslaGemelasCopies = Mathf.Clamp(TeslaGemelasCopies, 1, Mathf.Max(1, WeaponCatalog.Find(TeslaGemelasEnergy,TeslaGemelasStars,TeslaGemelasMaxed).EquipmentLimit));
        GuardianGemelasCopies = Mathf.Clamp(GuardianGemelasCopies, 1, Mathf.Max(1, WeaponCatalog.Find(GuardianGemelasEnergy,GuardianGemelasStars,GuardianGemelasMaxed).EquipmentLimit));
        Equipped = MechRoster.Resize(Equipped, 13);
        // Las incorporaciones conservan su taller aun sin Gemelas ni proyectiles especiales.
        foreach (int addedId in new[] { 2, 5, 6, 7, 8, 9, 10, 11, 12 })
            if (OwnsMech(addedId) && !HasSideLoadout(addedId)) SideLoadouts.Add(new MechSideLoadout { Slot = addedId });
        // Equipped mechs are kept in slot order. One is dropped when the unlocked slots are full,
        // its identity is already kept, or its WeaponKey clashes with a kept mech that cannot
        // share. Example: with slots 1 and 4 both set, slot 1 stays and 4 is cleared.
        HashSet<int> families = new HashSet<int>();
        List<int> accepted = new List<int>();
        int seleccionados = 0;
        for (int i = 0; i < Equipped.Length; i++) if (Equipped[i])
            {
                if (seleccionados >= UnlockedSlots || families.Contains(MechIdentity(i)) ||
                    accepted.Exists(other => WeaponKey(other) == WeaponKey(i) && !CanShareFavoriteWeapons(other, i))) { Equipped[i] = false; }
                else
                {
                    seleccionados++;
                    // A kept equipped mech is marked owned, so after Normalize every equipped flag
                    // implies ownership.
                    OwnedMechs[MechIdentity(i)] = true;
                    families.Add(MechIdentity(i));
                    accepted.Add(i);
                }
            }
        // Places are rebuilt before weapon assignments because NormalizeWeaponAssignments walks
        // HangarPlaces.
        NormalizeHangarPlaces();
        NormalizeWeaponAssignments();
    }
    public DeathAngelRank AngelRank { get { return DeathAngelStats.Rank(AngelStars, AngelMaxed); } }
    public bool UpgradeAngel()
    {
        // The spend is passed stars + 1, which is 7 on the last step; at 6 stars only AngelMaxed
        // changes.
        if (!OwnsMech(0) || AngelMaxed || !EquipmentEconomy.SpendUpgrade(this, Mathf.Clamp(AngelStars, 1, 6) + 1, 0)) return false;
        if (AngelStars >= 6) AngelMaxed = true; else AngelStars = Mathf.Clamp(AngelStars + 1, 1, 6);
        return true;
    }
    // Migración única desde ForjaStars/ForjaMaxed originales a la colección Forja.
    public void NormalizeForja()
    {
        // The migration adds an energy 6 entry only when ForjaStars is positive, and Maxed carries
        // over only at exactly 6 stars.
        if (ForjaCollection == null) ForjaCollection = new List<OwnedGemini>();
        if (!ForjaSeriesInitialized)
        {
            if (ForjaStars > 0 && !ForjaCollection.Exists(x => x.Energy == 6))
                ForjaCollection.Add(new OwnedGemini { Energy = 6, Stars = Mathf.Clamp(ForjaStars, 1, 6), Maxed = ForjaStars == 6 && ForjaMaxed });
            ForjaSeriesInitialized = true;
        }
        // Every entry is clamped to 1..6, and Maxed below 6 is cleared.
        foreach (OwnedGemini g in ForjaCollection) { g.Stars = Mathf.Clamp(g.Stars, 1, 6); g.Maxed &= g.Stars == 6; }
    }
    /// <summary>
    /// Every lookup runs NormalizeForja first, so it also performs the one-time migration.
    /// </summary>
    public int ForjaRankFor(int energy) { NormalizeForja(); return ForjaCollection.Find(x => x.Energy == energy)?.Stars ?? 0; }
    public int ForjaRank { get { return ForjaRankFor(6); } }
    public bool ForjaIsMaxed(int energy) { NormalizeForja(); return ForjaCollection.Find(x => x.Energy == energy)?.Maxed ?? false; }
    public bool BuyForja(int energy)
    {
        NormalizeForja();
        // The energy must appear in ForjaCatalog.Energies, and the price is gold at
        // ExclusiveWeaponPrice.
        if (Array.IndexOf(ForjaCatalog.Energies, energy) < 0 || ForjaRankFor(energy) > 0 ||
            !TrySpend("gold", EquipmentEconomy.ExclusiveWeaponPrice(energy))) return false;
        ForjaCollection.Add(new OwnedGemini { Energy = energy, Stars = 1 }); return true;
    }
    public bool UpgradeForja(int energy = 6)
    {
        NormalizeForja();
        OwnedGemini item = ForjaCollection.Find(x => x.Energy == energy);
        // The spend is passed stars + 1, so a 6-star item pays with 7 and then only gains Maxed.
        if (item == null || item.Maxed || !EquipmentEconomy.SpendWeaponUpgrade(this, item.Stars + 1, energy)) return false;
        if (item.Stars == 6) item.Maxed = true; else item.Stars++;
        // The energy 6 entry is mirrored into ForjaStars/ForjaMaxed so the field pair matches the
        // collection.
        if (energy == 6) { ForjaStars = item.Stars; ForjaMaxed = item.Maxed; }
        return true;
    }
    public void NormalizeHangarPlaces()
    {
        // A missing or wrongly sized array is replaced by five empty places marked -1.
        if (HangarPlaces == null || HangarPlaces.Length != 5)
        {
            HangarPlaces = new int[5];
            for (int i = 0; i < 5; i++) HangarPlaces[i] = -1;
        }
        HashSet<int> seen = new HashSet<int>();
        for (int i = 0; i < 5; i++)
        {
            int id = HangarPlaces[i];
            // Clears any place beyond the unlocked count, any unknown or unequipped mech, and any
            // second occurrence of the same mech.
            if (i >= UnlockedSlots || id < 0 || id >= Equipped.Length || !Equipped[id] || !seen.Add(id)) HangarPlaces[i] = -1;
        }
        // Each equipped mech without a place takes the lowest empty unlocked place. Example:
        // [3,-1,3,-1,-1] with 3 and 5 equipped and 3 slots becomes [3,5,-1,-1,-1].
        for (int id = 0; id < Equipped.Length; id++) if (Equipped[id] && !seen.Contains(id))
            {
                for (int place = 0; place < UnlockedSlots; place++)
                    if (HangarPlaces[place] < 0) { HangarPlaces[place] = id; seen.Add(id); break; }
            }
    }
    /// <summary>
    /// Each call repacks places first; an out-of-range place reads -1.
    /// </summary>
    public int MechAt(int place) { NormalizeHangarPlaces(); return place >= 0 && place < 5 ? HangarPlaces[place] : -1; }
    /// <summary>
    /// Returns -1 when the mech has no place.
    /// </summary>
    public int PlaceOf(int id) { NormalizeHangarPlaces(); return Array.IndexOf(HangarPlaces, id); }
    public bool RemoveMechAt(int place)
    {
        // Normalize first so the place reflects Equipped. After removal, the other mechs keep
        // their places and the hole stays -1.
        Normalize();
        if (place < 0 || place >= UnlockedSlots) return false;
        int id = HangarPlaces[place];
        if (id < 0) return false;
        Equipped[id] = false; HangarPlaces[place] = -1; Normalize(); return true;
    }
    // Coloca una tarjeta propia en un hueco, retirando el mecánico que ya ocupaba ese hueco.
    public HangarProfile WithMechAt(int place, int id)
    {
        // Works on a copy and returns null when the move is invalid, leaving this instance
        // unchanged.
        HangarProfile p = Copy();
        if (place < 0 || place >= p.UnlockedSlots || id < 0 || id >= 13 || !p.OwnsMech(id)) return null;
        int current = p.MechAt(place);
        // Asking for the mech already there returns the unchanged copy as a success.
        if (current == id) return p;
        // Si la tarjeta ya está en otra ranura, el usuario debe retirarla
        // explícitamente del hangar antes de colocarla aquí.
        if (p.PlaceOf(id) >= 0) return null;
        // The current occupant is unequipped first, so its slot frees up for CanEquip.
        if (current >= 0) { p.Equipped[current] = false; p.HangarPlaces[place] = -1; }
        if (!p.CanEquip(id)) return null;
        // Also refuses when the other form of the same body, such as slot 1 versus 4, is still
        // equipped elsewhere.
        for (int i = 0; i < p.Equipped.Length; i++) if (MechIdentity(i) == MechIdentity(id) && p.Equipped[i]) return null;
        p.Equipped[id] = true; p.HangarPlaces[place] = id; p.Normalize();
        // Normalize can still drop or move the mech on a weapon clash, so the result is checked
        // again.
        if (!p.Equipped[id] || p.MechAt(place) != id) return null;
        return p;
    }
    /// <summary>
    /// Stored stars are clamped, so an entry created without stars reads rank 1.
    /// </summary>
    public int LegionRank(int energy)
    {
        if (LegionCollection != null) foreach (OwnedGemini item in LegionCollection) if (item.Energy == energy) return Mathf.Clamp(item.Stars, 1, 6);
        return 0;
    }
    public bool BuyLegion(int energy)
    {
        // Legion shares ShotgunCatalog's energies and prices, paid in copper.
        if (!ShotgunCatalog.HasEnergy(energy) || LegionRank(energy) > 0 || !TrySpend("copper", ShotgunCatalog.Price(energy))) return false;
        (LegionCollection ??= new List<OwnedGemini>()).Add(new OwnedGemini { Energy = energy }); return true;
    }
    public bool UpgradeLegion(int energy)
    {
        int rank = LegionRank(energy);
        // Legion and Shotgun stop at 6 stars and have no Maxed stage.
        if (rank < 1 || rank >= 6 || !ShotgunCatalog.SpendUpgrade(this, rank + 1)) return false;
        foreach (OwnedGemini item in LegionCollection) if (item.Energy == energy) { item.Stars = rank + 1; break; }
        return true;
    }
    public int ShotgunRank(int energy)
    {
        if (ShotgunCollection != null) foreach (OwnedGemini item in ShotgunCollection) if (item.Energy == energy) return Mathf.Clamp(item.Stars, 1, 6);
        return 0;
    }
    /// <summary>
    /// Same catalog and price as Legion, but this collection is separate.
    /// </summary>
    public bool BuyShotgun(int energy)
    {
        if (!ShotgunCatalog.HasEnergy(energy) || ShotgunRank(energy) > 0 || !TrySpend("copper", ShotgunCatalog.Price(energy))) return false;
        (ShotgunCollection ??= new List<OwnedGemini>()).Add(new OwnedGemini { Energy = energy, Stars = 1 }); return true;
    }
    public bool UpgradeShotgun(int energy)
    {
        int rank = ShotgunRank(energy);
        if (rank < 1 || rank >= 6 || !ShotgunCatalog.SpendUpgrade(this, rank + 1)) return false;
        foreach (OwnedGemini item in ShotgunCollection) if (item.Energy == energy) { item.Stars = rank + 1; break; }
        return true;
    }
    // Ángel, Tesla, Octopus, Guardián y Relevo conservan su marca Maxed; el resto solo usa Stars.
    public int MechStars(int slot)
    {
        // Slots 5..12 read their own fields. Below that, slot 4 reads Tesla through identity 1,
        // and any slot that matches no case falls through to GuardianStars.
        int raw = slot == 12 ? VoladorStars : slot == 11 ? VerticeStars : slot == 10
            ? CometaStars : slot == 9 ? RelevoStars : slot == 8 ? AracnidoStars : slot == 5 ? PioneroStars
            : slot == 6 ? VigiaStars : slot == 7 ? DepredadorStars : MechIdentity(slot) == 0
                ? AngelStars
                : MechIdentity(slot) == 1 ? TeslaStars
                : MechIdentity(slot) == 2 ? OctopusStars : GuardianStars;
        return Mathf.Clamp(raw,1,6);
    }
    public bool MechMaxed(int slot)
    {
        // Relevo uses its own flag and needs 6 stars.
        if (slot == 9) return MechStars(slot) == 6 && RelevoMaxed;
        // Other roster-added mechs count as maxed at 6 stars with no flag.
        if (MechRoster.Added(slot)) return MechStars(slot) >= 6;
        return MechStars(slot) == 6 && (MechIdentity(slot) == 0 ? AngelMaxed : MechIdentity(slot) == 1 ? TeslaMaxed : MechIdentity(slot) == 2 ? OctopusMaxed : GuardianMaxed);
    }
    public DeathAngelRank MechRank(int slot) { return MechProgression.Rank(slot, MechStars(slot), MechMaxed(slot)); }
    /// <summary>
    /// Writes go by identity. Only Cometa and Relevo clamp here, and Relevo keeps Maxed only at 6
    /// stars.
    /// </summary>
    private void SetMechRank(int slot,int stars,bool maxed)
    {
        int id=MechIdentity(slot);
        if(id==12)VoladorStars=stars; else if(id==11)VerticeStars=stars;
        else if(id==10)CometaStars=Mathf.Clamp(stars,1,6);
        else if(id==9){RelevoStars=Mathf.Clamp(stars,1,6);RelevoMaxed=maxed&&RelevoStars==6;}
        else if(id==8)AracnidoStars=stars; else if(id==5)PioneroStars=stars;
        else if(id==6)VigiaStars=stars; else if(id==7)DepredadorStars=stars;
        else if(id==0){AngelStars=stars;AngelMaxed=maxed;}
        else if(id==1){TeslaStars=stars;TeslaMaxed=maxed;}
        else if(id==2){OctopusStars=stars;OctopusMaxed=maxed;}
        else {GuardianStars=stars;GuardianMaxed=maxed;}
    }
    /// <summary>
    /// Rewriting each mech through MechStars and MechMaxed clamps stars to 1..6 and clears stale
    /// flags below 6. Angel is skipped because Normalize clamps it directly.
    /// </summary>
    private void NormalizeMechProgression()
    {
        foreach (int id in new[] { 1,2,3,5,6,7,8,9,10,11,12 })
        {
            bool maxed=MechMaxed(id);
            SetMechRank(id,MechStars(id),maxed);
        }
    }
    // Todo mecánico recién adquirido empieza en rango 1.
    public void InitializePurchasedMech(int slot) { SetMechRank(slot,1,false); }
    /// <summary>
    /// The price source depends on the mech. Angel delegates to UpgradeAngel. Relevo pays through
    /// EquipmentEconomy and gains Maxed after 6 stars. Roster-added mechs pay through StarterMechs
    /// and just gain a star. The rest need a valid legacy price first.
    /// </summary>
    public bool UpgradeMech(int slot)
    {
        if (!OwnsMech(slot) || MechMaxed(slot)) return false;
        if (MechIdentity(slot) == 0) return UpgradeAngel();
        int rank = MechStars(slot);
        if (slot == 9)
        {
            if (!EquipmentEconomy.SpendUpgrade(this,rank + 1,0)) return false;
            SetMechRank(slot,Mathf.Min(6,rank + 1),rank == 6); return true;
        }
        if (MechRoster.Added(slot))
        {
            if (!StarterMechs.SpendUpgrade(this,slot,rank + 1)) return false;
            SetMechRank(slot,rank + 1,false); return true;
        }
        int legacyPrice = EquipmentEconomy.UpgradePrice(rank + 1,0);
        if (legacyPrice < 0 || legacyPrice == int.MaxValue || !EquipmentEconomy.SpendUpgrade(this,rank + 1,0)) return false;
        SetMechRank(slot,Mathf.Min(6,rank + 1),rank == 6); return true;
    }
    public bool LoadoutFits(int slot)
    {
        // && binds tighter than ||, so slots 2 and 4 with no stored loadout always fit. Otherwise
        // both sides' energy must fit the capacity. Example: slot 8 with one 10-energy weapon
        // counts 10 + 6 = 16.
        return !HasSideLoadout(slot) && (slot == 2 || slot == 4) || SideEnergy(slot) <= EquipmentEconomy.MechCapacity(slot,this);
    }
    public MechSkin Skin(int slot)
    {
        int id = MechIdentity(slot);
        // A copy is returned, so callers cannot change the stored skin in place.
        if (MechSkins != null)
            foreach (MechSkin v in MechSkins) if (v != null && v.Mech == id) return v.Copy();
        return MechSkin.Original(slot);
    }
    public bool SetSkin(int slot, MechSkin skin)
    {
        if (slot < 0 || slot >= 13 || skin == null) return false;
        MechSkins ??= new List<MechSkin>();
        int id = MechIdentity(slot);
        // Null entries and any previous skin for this body are dropped, leaving one entry per
        // identity.
        MechSkins.RemoveAll(v => v == null || v.Mech == id);
        MechSkin saved = skin.Copy(); saved.Mech = id;
        if (id == 2) saved.Tattoo = BallTattoos.Normalize(saved.Tattoo);
        // Colors are sanitized: NaN or infinity becomes 0, channels are clamped to 0..1, and alpha
        // is forced to 1.
        saved.Primary = ValidColor(saved.Primary);
        saved.Secondary = ValidColor(saved.Secondary);
        MechSkins.Add(saved);
        return true;
    }
    private static Color ValidColor(Color c)
    { return new Color(Safe(c.r), Safe(c.g), Safe(c.b), 1f); }
    private static float Safe(float v)
    { return float.IsNaN(v) || float.IsInfinity(v) ? 0f : Mathf.Clamp01(v); }
    /// <summary>
    /// A negative stored count reads 0.
    /// </summary>
    public int MatchUses(int slot)
    {
        int id = MechIdentity(slot);
        return MechMatchUses != null && id >= 0 && id < MechMatchUses.Length ? Math.Max(0, MechMatchUses[id]) : 0;
    }
    public void RecordMatchUse(int slot)
    {
        if (slot < 0 || slot >= 13) return;
        // The array is created or grown to 13 before it is indexed by identity.
        if (MechMatchUses == null) MechMatchUses = new int[13];
        else if (MechMatchUses.Length < 13) Array.Resize(ref MechMatchUses, 13);
        int id = MechIdentity(slot);
        // The count is added in long arithmetic and capped, so it stops at int.MaxValue instead of
        // wrapping.
        MechMatchUses[id] = (int)Math.Min(int.MaxValue, Math.Max(0, MechMatchUses[id]) + 1L);
        LastUsedMech = id;
    }
    /// <summary>
    /// Only placed, equipped, combat-ready mechs are considered, in place order.
    /// </summary>
    public int MostUsedAvailable(int fallback = -1)
    {
        NormalizeHangarPlaces();
        int best = -1, bestScore = -1;
        foreach (int id in HangarPlaces)
            if (id >= 0 && id < Equipped.Length && Equipped[id] && CombatReady(id))
            {
                int score = MatchUses(id);
                // Ties keep the earlier mech unless the later one is the last used and has at
                // least one use. Example: two mechs with 3 uses each, where the last used is the
                // second, gives the second.
                if (score > bestScore || (score == bestScore && score > 0 && MechIdentity(id) == LastUsedMech)) { best = id; bestScore = score; }
            }
        // When nothing has uses, a valid ready fallback wins; otherwise the result can be -1.
        return bestScore <= 0 && fallback >= 0 && fallback < Equipped.Length && Equipped[fallback] && CombatReady(fallback) ? fallback : best;
    }
    public int NemesisRank(int energy)
    {
        // Null entries are skipped and stars clamped, so an entry reads 1..6.
        if (NemesisCollection != null) foreach (OwnedGemini value in NemesisCollection) if (value != null && value.Energy == energy) return Mathf.Clamp(value.Stars,1,6);
        return 0;
    }
    public bool BuyNemesis(int energy)
    {
        // Nemesis is paid in silver, and the energy must appear in NemesisCatalog.Energies.
        if (Array.IndexOf(NemesisCatalog.Energies, energy) < 0 || NemesisRank(energy) > 0 ||
            !TrySpend("silver", NemesisCatalog.Price(energy))) return false;
        (NemesisCollection ??= new List<OwnedGemini>()).Add(new OwnedGemini { Energy = energy, Stars = 1 });
        return true;
    }
    public bool UpgradeNemesis(int energy)
    {
        int rank = NemesisRank(energy);
        // Upgrades pay through StarterMechs.SpendUpgrade and stop at 6 stars with no Maxed stage.
        if (rank < 1 || rank >= 6 || !StarterMechs.SpendUpgrade(this, 7, rank + 1)) return false;
        foreach (OwnedGemini value in NemesisCollection) if (value.Energy == energy) { value.Stars = rank + 1; break; }
        return true;
    }
    // Automática 10/12/16, progresiva 1-6; las compras antiguas pasan a la colección.
    public void NormalizePrisma()
    {
        // Each legacy flag becomes a 1-star entry unless one already exists, then every entry is
        // clamped and loses Maxed below 6.
        PrismaCollection ??= new List<OwnedGemini>();
        foreach (int energy in PrismaCatalog.Energies)
        {
            bool legacy = energy == 10 ? OwnsPrisma10 : energy == 12 ? OwnsPrisma12 : energy == 16 && OwnsPrisma16;
            if (legacy && !PrismaCollection.Exists(x => x.Energy == energy)) PrismaCollection.Add(new OwnedGemini { Energy = energy, Stars = 1 });
        }
        foreach (OwnedGemini item in PrismaCollection) { item.Stars = Mathf.Clamp(item.Stars, 1, 6); item.Maxed &= item.Stars == 6; }
    }
    public int PrismaRank(int energy)
    {
        NormalizePrisma();
        return PrismaCollection.Find(x => x.Energy == energy)?.Stars ?? 0;
    }
    public bool PrismaMaxed(int energy)
    {
        NormalizePrisma();
        return PrismaCollection.Find(x => x.Energy == energy)?.Maxed ?? false;
    }
    public bool OwnsPrisma(int energy) { return PrismaRank(energy) > 0; }
    /// <summary>
    /// OwnsPrisma runs NormalizePrisma, so the collection exists before the Add below. A purchase
    /// costs 100 gold and needs the catalog's XP threshold.
    /// </summary>
    public bool BuyPrisma(int energy)
    {
        if (!PrismaCatalog.Supports(energy) || Experience < PrismaCatalog.RequiredPurchaseXP(energy) ||
            OwnsPrisma(energy) || !TrySpend("gold", 100)) return false;
        PrismaCollection.Add(new OwnedGemini { Energy = energy, Stars = 1 });
        if (energy == 10) OwnsPrisma10 = true; else if (energy == 12) OwnsPrisma12 = true;
        else if (energy == 16) OwnsPrisma16 = true;
        return true;
    }
    /// <summary>
    /// At 6 stars an upgrade only sets Maxed.
    /// </summary>
    public bool UpgradePrisma(int energy)
    {
        NormalizePrisma();
        if (!PrismaCatalog.Supports(energy)) return false;
        OwnedGemini item = PrismaCollection.Find(x => x.Energy == energy);
        if (item == null || item.Maxed || !EquipmentEconomy.SpendWeaponUpgrade(this, item.Stars + 1, energy)) return false;
        if (item.Stars == 6) item.Maxed = true; else item.Stars++;
        return true;
    }
    /// <summary>
    /// A stored loadout for a slot overrides the rocket, storm and Gemelas weapons that SideWeapon
    /// would otherwise derive.
    /// </summary>
    public List<MechSideLoadout> SideLoadouts = new List<MechSideLoadout>();
    public bool HasSideLoadout(int slot) { return FindSides(slot) != null; }
    private MechSideLoadout FindSides(int slot)
    {
        if (SideLoadouts != null) foreach (MechSideLoadout l in SideLoadouts) if (l.Slot == slot) return l;
        return null;
    }
    /// <summary>
    /// Two entries count as the same weapon by family and energy; two nulls are equal.
    /// </summary>
    public static bool SameWeapon(ArmoryEntry a, ArmoryEntry b)
    { return a == null ? b == null : b != null && a.Family == b.Family && a.Energy == b.Energy; }
    public ArmoryEntry SideWeapon(int slot, int side)
    {
        if (!MechRoster.Available(slot)) return null;
        MechSideLoadout l = FindSides(slot);
        // A stored side that CurrentContent no longer accepts reads as empty.
        if (l != null)
        {
            ArmoryEntry stored = (side == 0 ? l.Left : l.Right)?.Entry;
            return CurrentContent.Weapon(stored) ? stored : null;
        }
        if (slot == 10) return null;
        // Derived weapons fill sides up to the unit count. Example: one rocket copy gives a weapon
        // on side 0 and null on side 1.
        if (UsesRocket(slot)) return side < RocketUnits(slot) ? new ArmoryEntry { Family = ArmoryFamily.RocketLuncher, Energy = RocketEnergy(slot) } : null;
        if (UsesStorm(slot)) return side < StormUnits(slot) ? new ArmoryEntry { Family = ArmoryFamily.StarBreaker, Energy = StormEnergy(slot) } : null;
        if ((slot == 1||slot==3) && HasGemelas(slot) && side < GemelasCopies(slot)) return new ArmoryEntry { Family = ArmoryFamily.Gemelas, Energy = GemelasEnergy(slot) };
        return null;
    }
    /// <summary>
    /// Slot 8 counts 6 energy for each empty side.
    /// </summary>
    public int SideEnergy(int slot) { return (SideWeapon(slot,0)?.Energy ?? (slot==8?6:0)) + (SideWeapon(slot,1)?.Energy ?? (slot==8?6:0)); }
    public string SideRequirement(int slot, int side, ArmoryEntry entry)
    {
        // An empty result means the assignment is allowed. The checks run in order and return the
        // first failing message.
        if (!MechRoster.Available(slot) || !CurrentContent.Weapon(entry)) return "Este equipo fue retirado del catalogo.";
        if (slot < 0 || slot >= 13 || side < 0 || side > 1) return "Selecciona el mech y el lado del arma.";
        if (!OwnsMech(slot) || !Equipped[slot]) return "Selecciona un mech colocado en tu hangar.";
        if (slot == 4 && entry != null && !entry.Normal && !entry.IsNemesis) return "Para este mech, puedes instalar armas normales o Némesis.";
        // Clearing a side is refused on slot 8 only when its 6-energy default plus the other side
        // would exceed capacity.
        if (entry == null) return slot==8 && 6 + (SideWeapon(slot,1-side)?.Energy ?? 6) > EquipmentEconomy.MechCapacity(slot,this) ? "La ametralladora de serie necesita 6 de energía. Revisa el arma del otro lado." : "";
        if (entry.Rank(this) < 1) return "Primero debes comprar " + entry.Name + ".";
        WeaponRankSpec preview = entry.Spec(entry.Rank(this),entry.Maxed(this));
        if (!preview.Confirmed || preview.Energy != entry.Energy) return "Atributos pendientes de confirmar.";
        // Un arma es única entre todos los mechs equipados.
        for (int id = 0; id < 13; id++) if (id != slot && MechRoster.Available(id) && Equipped[id] &&
            (SameWeapon(entry,SideWeapon(id,0)) || SameWeapon(entry,SideWeapon(id,1))))
                return entry.Name + " ya esta asignada a " + HangarWorkshop.MechName(id) + ". Retirala de ese mech antes de usarla aqui.";
        // The capacity check pairs the new weapon with the other side. Example: a 10-energy weapon
        // next to an 8 on a 16-capacity mech needs 18 and fails.
        ArmoryEntry other = SideWeapon(slot,1-side);
        int total = entry.Energy + (other != null ? other.Energy : (slot == 8 ? 6 : 0));
        if (total > EquipmentEconomy.MechCapacity(slot,this)) return "Necesitas " + total + " de energía entre ambos lados; capacidad " + EquipmentEconomy.MechCapacity(slot,this) + ".";
        // The same weapon on both sides needs an EquipmentLimit of at least 2.
        if (SameWeapon(entry,other) && preview.EquipmentLimit < 2) return "El nivel de esta arma permite una sola unidad por mech.";
        return "";
    }
    public void PreviewSide(int slot, int side, ArmoryEntry entry)
    {
        if (!CurrentContent.Weapon(entry)) return;
        MechSideLoadout l = FindSides(slot);
        // When no loadout is stored, one is created from the currently derived weapons, so the
        // untouched side keeps its weapon.
        if (l == null)
        {
            MountedArmoryWeapon left = MountedArmoryWeapon.From(SideWeapon(slot,0)), right = MountedArmoryWeapon.From(SideWeapon(slot,1));
            (SideLoadouts ??= new List<MechSideLoadout>()).Add(l = new MechSideLoadout { Slot = slot, Left = left, Right = right });
        }
        if (side == 0) l.Left = MountedArmoryWeapon.From(entry); else l.Right = MountedArmoryWeapon.From(entry);
    }
    /// <summary>
    /// Walks places in order, and the first mech holding a weapon name keeps it. HangarPlaces must
    /// already be rebuilt, as Normalize does.
    /// </summary>
    public void NormalizeWeaponAssignments()
    {
        Dictionary<string,int> owner = new Dictionary<string,int>();
        foreach(int slot in HangarPlaces)
            if(slot>=0 && MechRoster.Available(slot) && Equipped[slot])
                for(int side=0;side<2;side++)
                {
                    ArmoryEntry weapon=SideWeapon(slot,side); if(weapon==null) continue;
                    string name=weapon.Name;
                    // Comparing with other != slot lets one mech carry the same weapon on both
                    // sides.
                    if(owner.TryGetValue(name,out int other) && other!=slot) PreviewSide(slot,side,null);
                    else owner[name]=slot;
                }
    }
    // Serie, Especial y Némesis comparten las dos ranuras; la capacidad real se valida por mech.
    public bool EquipSide(int slot, int side, ArmoryEntry entry, out string message)
    {
        // Reselecting the current weapon returns true without writing anything.
        message = SideRequirement(slot,side,entry); if (message.Length>0) return false;
        if (SameWeapon(entry,SideWeapon(slot,side))) { message="Ese lado ya tiene esta selección equipada."; return true; }
        PreviewSide(slot,side,entry);
        message=(side==0?"Izquierda":"Derecha")+": "+(entry?.Name??"sin arma")+". Equipamiento guardado."; return true;
    }
    /// <summary>
    /// StormSlots is indexed by slot and resized to 13, but energies and copies stay 5 long.
    /// StormEnergy therefore reads 6 for slots above 4.
    /// </summary>
    public List<OwnedGemini> StormCollection = new List<OwnedGemini>();
    public bool[] StormSlots = new bool[13];
    public int[] StormEnergies = { 6, 6, 6, 6, 6 };
    public int[] StormCopies = { 1, 1, 1, 1, 1 };
    /// <summary>
    /// A rocket on the same slot takes precedence, and the feature flag must be on.
    /// </summary>
    public bool UsesStorm(int slot) { return CurrentContent.StarBreakerEnabled && !UsesRocket(slot) && MechRoster.Available(slot) && StormSlots != null && slot >= 0 && slot < StormSlots.Length && StormSlots[slot]; }
    public int StormEnergy(int slot) { return StormEnergies != null && slot >= 0 && slot < StormEnergies.Length ? StormEnergies[slot] : 6; }
    public int StormRank(int energy)
    {
        if (StormCollection != null) foreach (OwnedGemini o in StormCollection) if (o.Energy == energy) return o.Stars;
        return 0;
    }
    public bool StormMaxed(int energy)
    {
        if (StormCollection != null) foreach (OwnedGemini o in StormCollection) if (o.Energy == energy) return o.Maxed;
        return false;
    }
    public WeaponRankSpec StormSpec(int slot) { return WeaponCatalog.FindStorm(StormEnergy(slot), Mathf.Max(1, StormRank(StormEnergy(slot))), StormMaxed(StormEnergy(slot))); }
    /// <summary>
    /// Copies are clamped between 1 and the smaller of EquipmentLimit and capacity divided by
    /// energy, floored at 1. Example: limit 2, capacity 16 and energy 10 give 16/10 = 1 unit.
    /// </summary>
    public int StormUnits(int slot) { return Mathf.Clamp(StormCopies != null && slot >= 0 && slot < StormCopies.Length ? StormCopies[slot] : 1, 1, Mathf.Max(1, Mathf.Min(StormSpec(slot).EquipmentLimit, EquipmentEconomy.MechCapacity(slot, this) / StormEnergy(slot)))); }
    /// <summary>
    /// The 1-star storm spec must be confirmed before gold is spent at ExclusiveWeaponPrice.
    /// </summary>
    public bool BuyStorm(int energy)
    {
        if (!CurrentContent.StarBreakerEnabled) return false;
        NormalizeStorm();
        if (!WeaponCatalog.FindStorm(energy, 1, false).Confirmed || StormRank(energy) > 0 ||
            !TrySpend("gold", EquipmentEconomy.ExclusiveWeaponPrice(energy))) return false;
        StormCollection.Add(new OwnedGemini { Energy = energy }); return true;
    }
    public bool UpgradeStorm(int energy)
    {
        if (!CurrentContent.StarBreakerEnabled) return false;
        NormalizeStorm();
        int rank = StormRank(energy);
        if (rank < 1 || StormMaxed(energy)) return false;
        WeaponRankSpec next = WeaponCatalog.FindStorm(energy, Mathf.Min(rank + 1, 6), rank == 6);
        if (!next.Confirmed || !EquipmentEconomy.SpendWeaponUpgrade(this, rank + 1, energy)) return false;
        // Stars and Maxed are copied from the catalog's next spec, not computed here.
        foreach (OwnedGemini o in StormCollection) if (o.Energy == energy) { o.Stars = next.Stars; o.Maxed = next.Maxed; break; }
        return true;
    }
    public bool SetStorm(int slot, int energy, int copies)
    {
        if (!CurrentContent.StarBreakerEnabled) return false;
        NormalizeStorm();
        // As with rockets, slot 4 maps to body 1 and only slots 0, 1 and 3 qualify.
        if (slot == 4) slot = 1;
        if (slot != 0 && slot != 1 && slot != 3) return false;
        // The spec for the owned rank and Maxed state must be confirmed, and its EquipmentLimit
        // caps the copies.
        WeaponRankSpec exact = WeaponCatalog.FindStorm(energy, StormRank(energy), StormMaxed(energy));
        if (!OwnsMech(slot) || (!Equipped[slot] && (slot != 1 || !Equipped[4])) || !exact.Confirmed ||
            copies < 1 || copies > exact.EquipmentLimit || energy * copies > EquipmentEconomy.MechCapacity(slot, this)) return false;
        // Cada energía STARBREAKER solo puede montarse en un mech equipado a la vez.
        for (int i = 0; i < Equipped.Length; i++) if (i != slot && Equipped[i] && UsesStorm(i) && StormEnergy(i) == energy) return false;
        // Setting a storm clears the slot's rocket flag, so the two never coexist on one slot.
        NormalizeRocket(); RocketSlots[slot] = false;
        StormSlots[slot] = true; StormEnergies[slot] = energy; StormCopies[slot] = copies;
        return slot != 1 || !Equipped[4] || EquipUnique(1);
    }
    /// <summary>
    /// Only repairs container shapes; unlike NormalizeRocket, it leaves stars and Maxed flags in
    /// StormCollection unclamped.
    /// </summary>
    private void NormalizeStorm()
    {
        StormCollection ??= new List<OwnedGemini>();
        StormSlots = MechRoster.Resize(StormSlots, 13);
        if (StormEnergies == null || StormEnergies.Length != 5)
            StormEnergies = new[] { 6, 6, 6, 6, 6 };
        if (StormCopies == null || StormCopies.Length != 5)
            StormCopies = new[] { 1, 1, 1, 1, 1 };
    }
}
