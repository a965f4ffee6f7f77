/*
 * Drives the hangar economy directly through HangarProfile, EquipmentEconomy and the reward
 * classes inside the test process, after the constructor has set up the engine's resources. Most
 * tests start from Rich and compare balances with Wallet, Spent and Only, so a purchase or upgrade
 * must charge exactly one listed amount and nothing in any other currency. Refusals are shown to
 * change nothing by serialising the profile with JsonUtility before and after and requiring
 * identical text. Upgrade tests parse the label a button shows with Charge and require each real
 * deduction to match it, step by step up to the maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The economy rules under G4-G6 and G11 through the game's own classes, in this process: shop prices by rarity,
// weapon prices, refusals without money, hangar places, mech and weapon upgrade costs against the prices the menus show,
// skins, and the battle rewards (FerronesRewards, ProgressRewards, LanratixRewards).
// In the "GameServer" collection because the engine's Resources (EquipmentOffers.json) are set up in this process, as
// MapTests does: the two must not do it at the same time.
[Collection("GameServer")]
public class EconomyTests
{
    /// <summary>
    /// Every wallet comparison covers these four ids, so an unexpected charge in any of them
    /// appears as a nonzero entry.
    /// </summary>
    static readonly string[] Currencies = { "copper", "silver", "gold", "forge" };

    /// <summary>
    /// xUnit builds a new instance for every test, so the resources are set up again before each
    /// one.
    /// </summary>
    public EconomyTests() => StartEngine();

    // The engine's Resources as the player sets them up, so that EquipmentEconomy reads Resources/EquipmentOffers.json.
    static void StartEngine()
    {
        // A null Offers.Mechs is taken as the sign that EquipmentEconomy read its offers before
        // the resources existed.
        PlayerRun.SetUpResources();
        Assert.True(EquipmentEconomy.Offers.Mechs != null, "EquipmentEconomy read its offers before the Resources were set up");
    }

    static HangarProfile Rich()
    {
        // Five unlocked places, ample experience, and a million of copper through Credits plus a
        // million of each other currency, so price alone never limits a test unless LeaveOnly cuts
        // one balance.
        var p = new HangarProfile { Credits = 1_000_000, Experience = 100_000, UnlockedSlots = 5 };
        foreach (string id in new[] { "silver", "gold", "forge" }) p.AddCurrency(id, 1_000_000);
        // Normalize is called after the fields are set, as every test here does before using a new
        // profile.
        p.Normalize();
        return p;
    }

    /// <summary>
    /// The balances are copied ints, so later spending on the profile does not alter the snapshot.
    /// </summary>
    static Dictionary<string, int> Wallet(HangarProfile p) => Currencies.ToDictionary(id => id, p.Balance);

    /// <summary>
    /// Positive entries are amounts taken and negative ones amounts gained; e.g. copper 1,000,000
    /// before and 999,400 after gives copper 600 and 0 for the rest.
    /// </summary>
    static Dictionary<string, int> Spent(Dictionary<string, int> before, HangarProfile after) =>
        Currencies.ToDictionary(id => id, id => before[id] - after.Balance(id));

    /// <summary>
    /// Unnamed currencies get 0, so an exact match with Spent also proves nothing else was charged;
    /// repeated ids are summed, e.g. Only(("forge", 0)) is all zeros.
    /// </summary>
    static Dictionary<string, int> Only(params (string Id, int Amount)[] costs) =>
        Currencies.ToDictionary(id => id, id => costs.Where(c => c.Id == id).Sum(c => c.Amount));

    // Leaves exactly `amount` of a currency, spending the rest the game's way.
    static void LeaveOnly(HangarProfile p, string currency, int amount) => Assert.True(p.TrySpend(currency, p.Balance(currency) - amount));

    /// <summary>
    /// Equal strings before and after an action are how the tests show that a refused action
    /// changed nothing.
    /// </summary>
    static string Json(object value) => JsonUtility.ToJson(value);

    // ReferenceEquipmentMenu's purchase and upgrade buttons, through BeaconMode.BuyHangar*/UpgradeHangar* to the profile.
    static bool Buy(HangarProfile p, ArmoryEntry e) =>
        e.IsArco ? p.BuyArco(e.Energy) : e.IsBastion ? p.BuyBastion(e.Energy) : e.IsPrisma ? p.BuyPrisma(e.Energy) : e.IsForja ? p.BuyForja(e.Energy) :
        e.IsNemesis ? p.BuyNemesis(e.Energy) : e.IsLegion ? p.BuyLegion(e.Energy) : e.Normal ? p.BuyShotgun(e.Energy) :
        e.Family == ArmoryFamily.RocketLuncher ? p.BuyRocket(e.Energy) : e.Family == ArmoryFamily.StarBreaker ? p.BuyStorm(e.Energy) : p.BuyGemini(e.Energy);

    /// <summary>
    /// Same dispatch order as Buy, so each entry is upgraded through the method of the family it
    /// was bought with.
    /// </summary>
    static bool Upgrade(HangarProfile p, ArmoryEntry e) =>
        e.IsArco ? p.UpgradeArco(e.Energy) : e.IsBastion ? p.UpgradeBastion(e.Energy) : e.IsPrisma ? p.UpgradePrisma(e.Energy) : e.IsForja ? p.UpgradeForja(e.Energy) :
        e.IsNemesis ? p.UpgradeNemesis(e.Energy) : e.IsLegion ? p.UpgradeLegion(e.Energy) : e.Normal ? p.UpgradeShotgun(e.Energy) :
        e.Family == ArmoryFamily.RocketLuncher ? p.UpgradeRocket(e.Energy) : e.Family == ArmoryFamily.StarBreaker ? p.UpgradeStorm(e.Energy) : p.UpgradeGemini(e.Energy);

    // The weapons the armory sells now (CurrentContent).
    static IEnumerable<ArmoryEntry> OnSale() => ArmorySearch.Entries().Where(e => CurrentContent.Weapon(e));

    // The price on an upgrade button, e.g. "600 Ferrones" or "300 Pulsos + 220 núcleos": what it says it will charge.
    static Dictionary<string, int> Charge(string label)
    {
        // Group 1 is the amount, 2 the currency name and 3 the optional core count: "300 Pulsos +
        // 220 núcleos" gives 300, Pulsos and 220. The name stops at the first space, so it must be
        // one word.
        Match m = Regex.Match(label, "^(\\d+) (\\S+)(?: \\+ (\\d+) núcleos)?$");
        Assert.True(m.Success, "price label: " + label);
        // The shown name is mapped back to its id through CurrencyName; forge is left out because
        // cores only appear in the optional suffix. An unknown name makes First throw.
        string currency = new[] { "copper", "silver", "gold" }.First(id => EquipmentEconomy.CurrencyName(id) == m.Groups[2].Value);
        // "600 Ferrones" becomes 600 in the matching currency and 0 forge, since the suffix group
        // did not match.
        return Only((currency, int.Parse(m.Groups[1].Value)), ("forge", m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0));
    }

    // ---------------------------------------------------------------- G4 shop: prices, refusals, places

    [Fact]
    public void EveryMechInTheShopCostsItsListedPriceInTheCurrencyOfItsRarityOnce()
    {
        // The mechs the menu lists as buyable for a rich pilot; each is bought on its own fresh
        // profile, so earlier purchases never affect a later price.
        int[] forSale = ReferenceEquipmentMenu.VisibleMechs(Rich(), true);
        Assert.NotEmpty(forSale);
        foreach (int slot in forSale)
        {
            MechOffer offer = EquipmentEconomy.Mech(slot);
            Assert.True(offer != null && offer.Price > 0, "no offer for mech " + slot);
            string currency = EquipmentEconomy.CurrencyForRarity(offer.Rarity);
            HangarProfile p = Rich();
            var before = Wallet(p);
            Assert.True(p.BuyMech(slot), "mech " + slot);
            Assert.Equal(Only((currency, offer.Price)), Spent(before, p));
            // A freshly bought mech has one star and is not yet equipped.
            Assert.True(p.OwnsMech(slot) && p.MechStars(slot) == 1 && !p.Equipped[slot], "mech " + slot);
            string bought = Json(p);
            // A second purchase must be refused with the serialised profile unchanged, so a mech
            // is paid for once.
            Assert.False(p.BuyMech(slot));
            Assert.Equal(bought, Json(p));
        }
        Assert.Equal("silver", EquipmentEconomy.CurrencyForRarity("Diferente"));
        Assert.Equal("gold", EquipmentEconomy.CurrencyForRarity("Exclusivo"));
        Assert.Equal("copper", EquipmentEconomy.CurrencyForRarity("Común"));
        // The starting Depredador is not for sale again.
        HangarProfile fresh = Rich();
        Assert.DoesNotContain(MechRoster.Depredador, ReferenceEquipmentMenu.VisibleMechs(fresh, true));
        // Even called directly, bypassing the menu list, BuyMech refuses it.
        Assert.False(fresh.BuyMech(MechRoster.Depredador));
    }

    [Fact]
    public void AMechIsRefusedWithoutItsFullPriceAndNothingIsCharged()
    {
        foreach (int slot in ReferenceEquipmentMenu.VisibleMechs(Rich(), true))
        {
            MechOffer offer = EquipmentEconomy.Mech(slot);
            HangarProfile p = Rich();
            // One coin below the price in the rarity's currency, with every other currency still
            // plentiful, leaves that shortfall as the only reason for refusal.
            LeaveOnly(p, EquipmentEconomy.CurrencyForRarity(offer.Rarity), offer.Price - 1);
            string before = Json(p);
            Assert.False(p.BuyMech(slot), "mech " + slot);
            Assert.Equal(before, Json(p));
            // Buying and equipping in one step (WithSelectedMech) is checked on a copy: a refusal changes nothing.
            Assert.Null(p.WithSelectedMech(slot));
            // WithSelectedMech returns null when it refuses, and the profile it was called on must
            // stay as it was.
            Assert.Equal(before, Json(p));
        }
    }

    [Fact]
    public void AHangarPlaceUnlocksOnlyWithItsExperienceAndItsPrice()
    {
        // Covers places 2 to 5: the tables are indexed by the number already unlocked, so unlocked
        // 1 reads entry 1, the requirements of place 2.
        for (int unlocked = 1; unlocked < 5; unlocked++)
        {
            string currency = HangarProfile.SlotCurrency[unlocked];
            int price = HangarProfile.SlotPrice[unlocked], xp = HangarProfile.RequiredXP[unlocked];

            HangarProfile p = Rich(); p.UnlockedSlots = unlocked; p.Experience = xp - 1;
            string before = Json(p);
            // The || stops at the first true, so the assertion fails if either CanUnlock or
            // TryUnlock says yes with one XP missing.
            Assert.False(p.CanUnlock || p.TryUnlock(), "place " + (unlocked + 1) + " without its XP");
            Assert.Equal(before, Json(p));

            // Now the experience is met but the place's currency is one coin short.
            p = Rich(); p.UnlockedSlots = unlocked; p.Experience = xp; LeaveOnly(p, currency, price - 1);
            before = Json(p);
            Assert.False(p.CanUnlock || p.TryUnlock(), "place " + (unlocked + 1) + " without its price");
            Assert.Equal(before, Json(p));

            p = Rich(); p.UnlockedSlots = unlocked; p.Experience = xp;
            var wallet = Wallet(p);
            // With both met, exactly one more place opens and exactly its price is charged.
            Assert.True(p.CanUnlock && p.TryUnlock(), "place " + (unlocked + 1));
            Assert.Equal(unlocked + 1, p.UnlockedSlots);
            Assert.Equal(Only((currency, price)), Spent(wallet, p));
        }
        // Rich already has all five places, so a further unlock is refused with no change.
        HangarProfile full = Rich();
        string all = Json(full);
        Assert.False(full.TryUnlock());
        Assert.Equal(all, Json(full));
        // The second place: 500 XP and 1.000 Ferrones, as HangarProfile's note and the shop say.
        Assert.Equal((500, 1000, "copper"), (HangarProfile.RequiredXP[1], HangarProfile.SlotPrice[1], HangarProfile.SlotCurrency[1]));
    }

    [Fact]
    public void AMechGoesOnlyIntoAnUnlockedPlaceAndComesOutStillOwned()
    {
        // 600 XP covers place 2's 500; the 10,000 Ferrones pay for the purchases and the unlock
        // that follow.
        var p = new HangarProfile { Credits = 10_000, Experience = 600 };
        p.Normalize();
        Assert.Equal(MechRoster.Depredador, p.MechAt(0));
        Assert.True(p.BuyMech(MechRoster.Pionero));
        Assert.Null(p.WithMechAt(1, MechRoster.Pionero));                  // place 2 still locked
        Assert.Null(p.WithMechAt(0, 9));                                    // Relevo not owned
        Assert.True(p.TryUnlock());
        // From here the returned profile is the one checked, not p.
        HangarProfile placed = p.WithMechAt(1, MechRoster.Pionero);
        Assert.NotNull(placed);
        // -1 marks an empty place; there is one entry for each of the five places.
        Assert.Equal(new[] { MechRoster.Depredador, MechRoster.Pionero, -1, -1, -1 }, placed.HangarPlaces);
        Assert.True(placed.Equipped[MechRoster.Pionero]);
        Assert.Null(placed.WithMechAt(0, MechRoster.Pionero));              // already in place 2: take it out first
        // A JSON round trip followed by Normalize must keep the places as they were.
        HangarProfile reloaded = JsonUtility.FromJson<HangarProfile>(Json(placed));
        reloaded.Normalize();
        Assert.Equal(placed.HangarPlaces, reloaded.HangarPlaces);
        // Removing empties the place, keeps ownership and clears the equipped flag; removing from
        // the now empty place then fails.
        Assert.True(reloaded.RemoveMechAt(1));
        Assert.Equal(-1, reloaded.MechAt(1));
        Assert.True(reloaded.OwnsMech(MechRoster.Pionero) && !reloaded.Equipped[MechRoster.Pionero]);
        Assert.False(reloaded.RemoveMechAt(1));
    }

    // ---------------------------------------------------------------- G4 mech upgrades

    // The label ReferenceEquipmentMenu puts on "Mejorar · …" for a mech.
    static string MechUpgradeLabel(HangarProfile p, int slot)
    {
        // The button shows the price of the next star: a 3★ mech shows the cost of 4★.
        int next = p.MechStars(slot) + 1;
        // Mechs for which MechRoster.Added is true, other than slot 9, use StarterMechs' price
        // table; the rest use the general label with no energy argument.
        return MechRoster.Added(slot) && slot != 9 ? StarterMechs.UpgradeLabel(slot, next) : EquipmentEconomy.UpgradeLabel(next, 0);
    }

    static void UpgradesChargeTheirLabelUntilTheMaximum(int slot)
    {
        HangarProfile p = Rich();
        if (!p.OwnsMech(slot)) Assert.True(p.BuyMech(slot));
        // energy keeps the last capacity, so each step can check that an upgrade never lowers it.
        int steps = 0, energy = EquipmentEconomy.MechCapacity(slot, p);
        while (!p.MechMaxed(slot))
        {
            string label = MechUpgradeLabel(p, slot);
            Dictionary<string, int> charge = Charge(label);
            // One coin short of the label: refused, nothing charged.
            foreach (var c in charge.Where(c => c.Value > 0))
            {
                // Each currency in the label is tried alone on a copy cut to one below its amount,
                // so a refusal cannot come from a different currency.
                HangarProfile poor = p.Copy();
                LeaveOnly(poor, c.Key, c.Value - 1);
                string before = Json(poor);
                Assert.False(poor.UpgradeMech(slot), $"mech {slot}: \"{label}\" upgraded with only {c.Value - 1} {c.Key}");
                Assert.Equal(before, Json(poor));
            }
            var wallet = Wallet(p);
            int stars = p.MechStars(slot);
            Assert.True(p.UpgradeMech(slot), $"mech {slot} {stars}★: {label}");
            // Both dictionaries are built by ToDictionary over Currencies in the same order with
            // no removals, so SequenceEqual compares all four amounts pairwise.
            Assert.True(charge.SequenceEqual(Spent(wallet, p)), $"mech {slot} {stars}★ shows \"{label}\" but charged " +
                string.Join(", ", Spent(wallet, p).Where(s => s.Value != 0).Select(s => s.Value + " " + s.Key)));
            // Either one more star or the step that reaches the maximum.
            Assert.True(p.MechStars(slot) == stars + 1 || p.MechMaxed(slot), $"mech {slot} {stars}★");
            Assert.True(EquipmentEconomy.MechCapacity(slot, p) >= energy, $"mech {slot} lost energy");
            energy = EquipmentEconomy.MechCapacity(slot, p);
            // More than six steps means the maximum is never reached; the check after the loop
            // also demands at least five, bounding the path from both sides.
            Assert.True(++steps <= 6, "mech " + slot + " never reaches its maximum");
        }
        Assert.True(steps >= 5, "mech " + slot + ": " + steps + " upgrades");
        string top = Json(p);
        // At the maximum a further upgrade is refused and nothing is charged.
        Assert.False(p.UpgradeMech(slot));
        Assert.Equal(top, Json(p));
    }

    [Fact]
    public void EveryMechUpgradeChargesThePriceItsButtonShowsUpToTheMaximum()
    {
        // Runs the whole upgrade path for every catalogue mech, bought first where not already
        // owned.
        foreach (int slot in MechRoster.Catalogue) UpgradesChargeTheirLabelUntilTheMaximum(slot);
        // Pionero, the shop's Común mech: 600, 1.500, 4.000, 10.000 and 24.000 Ferrones, the last one with 500 cores.
        Assert.Equal(new[] { "600 Ferrones", "1500 Ferrones", "4000 Ferrones", "10000 Ferrones", "24000 Ferrones + 500 núcleos" },
            Enumerable.Range(2, 5).Select(next => StarterMechs.UpgradeLabel(MechRoster.Pionero, next)));
    }


    // ---------------------------------------------------------------- G5 weapons: prices, refusals, equipping, upgrades

    [Fact]
    public void EveryWeaponOnSaleCostsItsListedPriceOnce()
    {
        int sold = 0;
        foreach (ArmoryEntry e in OnSale())
        {
            HangarProfile p = Rich();
            // Rocket Luncher 6 is the only weapon a new rich pilot may already own; it is skipped
            // rather than bought.
            if (e.Rank(p) > 0) { Assert.True(e.Family == ArmoryFamily.RocketLuncher && e.Energy == 6, e.Name + " owned by a new pilot"); continue; }
            // An empty requirement text is what lets the armory offer the purchase.
            Assert.Equal("", ArmoryEquipmentAction.PurchaseRequirement(p, e));
            var before = Wallet(p);
            Assert.True(Buy(p, e), e.Name);
            // The entry's own Currency and Price must be the whole charge.
            Assert.Equal(Only((e.Currency, e.Price)), Spent(before, p));
            Assert.Equal(1, e.Rank(p));
            string bought = Json(p);
            Assert.False(Buy(p, e), e.Name + " bought twice");
            Assert.Equal(bought, Json(p));
            sold++;
        }
        // Keeps the test from passing on an empty or shrunken catalogue: at least 30 weapons must
        // actually have been bought.
        Assert.True(sold >= 30, sold + " weapons on sale");
        // Currency and price follow from family and energy alone, as this bare entry shows.
        var starBreaker = new ArmoryEntry { Family = ArmoryFamily.StarBreaker, Energy = 6 };
        Assert.Equal(("gold", 100), (starBreaker.Currency, starBreaker.Price));
        // Retired weapons are not sold.
        foreach (ArmoryEntry e in ArmorySearch.Entries().Where(e => !CurrentContent.Weapon(e)))
            Assert.Equal("Este equipo fue retirado del catalogo.", ArmoryEquipmentAction.PurchaseRequirement(new HangarProfile(), e));
    }

    [Fact]
    public void AWeaponIsRefusedWithoutItsFullPriceWithTheGamesMessageAndNothingIsCharged()
    {
        // The refusal text groups thousands the Spanish way, e.g. 10500 as 10.500, so the expected
        // text is formatted with that culture.
        var es = System.Globalization.CultureInfo.GetCultureInfo("es-ES");
        foreach (ArmoryEntry e in OnSale())
        {
            HangarProfile p = Rich();
            if (e.Rank(p) > 0) continue;
            LeaveOnly(p, e.Currency, e.Price - 1);
            Assert.Equal("Necesitas " + e.Price.ToString("N0", es) + " " + EquipmentEconomy.CurrencyName(e.Currency) + " para comprar " + e.Name +
                         "; tienes " + (e.Price - 1).ToString("N0", es) + ".", ArmoryEquipmentAction.PurchaseRequirement(p, e));
            string before = Json(p);
            Assert.False(Buy(p, e), e.Name);
            Assert.Equal(before, Json(p));
        }
        // Poor(100) holds only 100 of the gold currency, named Lanratixes, so Star Breaker 8 at
        // 150 is refused with both figures.
        Assert.Equal("Necesitas 150 Lanratixes para comprar Star Breaker 8; tienes 100.",
            ArmoryEquipmentAction.PurchaseRequirement(Poor(100), new ArmoryEntry { Family = ArmoryFamily.StarBreaker, Energy = 8 }));
        // Prisma 10 also asks for 10.500 XP, money or not.
        HangarProfile novice = Rich(); novice.Experience = 10_499;
        var prisma = new ArmoryEntry { Family = ArmoryFamily.Prisma, Energy = 10 };
        // 10,499 is one XP short; the experience message is shown even with ample money.
        Assert.Equal("Necesitas 10.500 XP para comprar Prisma 10.", ArmoryEquipmentAction.PurchaseRequirement(novice, prisma));
        string rich = Json(novice);
        Assert.False(Buy(novice, prisma));
        Assert.Equal(rich, Json(novice));
    }

    /// <summary>
    /// A new profile whose only money is the given amount of gold.
    /// </summary>
    static HangarProfile Poor(int gold) { var p = new HangarProfile(); p.AddCurrency("gold", gold); p.Normalize(); return p; }

    [Fact]
    public void AWeaponIsEquippedLeftAndRightOnlyIfBoughtAndWithinTheMechsEnergy()
    {
        var p = new HangarProfile { Credits = 10_000, Experience = 600 };
        // 1,000 gold pays for both Star Breakers, 6 and 8.
        p.AddCurrency("gold", 1000);
        p.Normalize();
        // Pionero goes into place 2, which has to be unlocked first.
        Assert.True(p.BuyMech(MechRoster.Pionero) && p.TryUnlock());
        p = p.WithMechAt(1, MechRoster.Pionero);
        int pionero = MechRoster.Pionero;
        var sb6 = new ArmoryEntry { Family = ArmoryFamily.StarBreaker, Energy = 6 };
        var sb8 = new ArmoryEntry { Family = ArmoryFamily.StarBreaker, Energy = 8 };
        var rocket6 = new ArmoryEntry { Family = ArmoryFamily.RocketLuncher, Energy = 6 };

        // Side 0 is left and side 1 right, as the messages show; equipping an unbought weapon is
        // refused with a message.
        Assert.False(p.EquipSide(pionero, 0, sb6, out string message));
        Assert.Equal("Primero debes comprar Star Breaker 6.", message);
        Assert.True(Buy(p, sb6) && Buy(p, sb8));
        Assert.True(p.EquipSide(pionero, 0, sb6, out message), message);
        Assert.Equal("Izquierda: Star Breaker 6. Equipamiento guardado.", message);
        // Pionero at 1★ carries 8 energy: 6 + 8 does not fit, 6 + 6 does not either.
        Assert.Equal(8, EquipmentEconomy.MechCapacity(pionero, p));
        Assert.False(p.EquipSide(pionero, 1, sb8, out message));
        Assert.Equal("Necesitas 14 de energía entre ambos lados; capacidad 8.", message);
        // The refused equip leaves the right side empty.
        Assert.Null(p.SideWeapon(pionero, 1));
        // The Depredador's Rocket Luncher 6 stays with it.
        Assert.False(p.EquipSide(pionero, 1, rocket6, out message));
        Assert.StartsWith("Rocket Luncher 6 ya esta asignada a ", message);
        // Two upgrades (600 + 1.500 Ferrones) give 12 energy: Star Breaker 6 on both sides.
        Assert.True(p.UpgradeMech(pionero) && p.UpgradeMech(pionero));
        // 12 energy now fits 6 + 6.
        Assert.Equal(12, EquipmentEconomy.MechCapacity(pionero, p));
        Assert.True(p.EquipSide(pionero, 1, sb6, out message), message);
        Assert.Equal("Derecha: Star Breaker 6. Equipamiento guardado.", message);
        HangarProfile reloaded = JsonUtility.FromJson<HangarProfile>(Json(p));
        reloaded.Normalize();
        // After a save and load both sides still hold Star Breaker 6, and the mech is then ready
        // for combat.
        Assert.True(HangarProfile.SameWeapon(sb6, reloaded.SideWeapon(pionero, 0)) && HangarProfile.SameWeapon(sb6, reloaded.SideWeapon(pionero, 1)));
        Assert.True(reloaded.CombatReady(pionero));
    }

    [Fact]
    public void EveryWeaponUpgradeChargesThePriceItsButtonShowsUpToTheMaximum()
    {
        foreach (ArmoryEntry e in OnSale())
        {
            HangarProfile p = Rich();
            // A rich pilot may already own the entry (Rocket Luncher 6); otherwise it is bought to
            // reach rank 1.
            if (e.Rank(p) == 0) Assert.True(Buy(p, e), e.Name);
            int steps = 0;
            while (!e.Maxed(p))
            {
                int next = e.Rank(p) + 1;
                // The label ReferenceEquipmentMenu.WeaponUpgradeCost puts on "MEJORAR ARMA".
                string label = e.IsNemesis ? NemesisCatalog.UpgradeLabel(next) : EquipmentEconomy.WeaponUpgradeLabel(next, e.Energy);
                // Same pattern as the mech upgrades: each currency on the label is tried one coin
                // short on a copy, then the real upgrade must charge the label exactly.
                Dictionary<string, int> charge = Charge(label);
                foreach (var c in charge.Where(c => c.Value > 0))
                {
                    HangarProfile poor = p.Copy();
                    LeaveOnly(poor, c.Key, c.Value - 1);
                    string before = Json(poor);
                    Assert.False(Upgrade(poor, e), $"{e.Name}: \"{label}\" upgraded with only {c.Value - 1} {c.Key}");
                    Assert.Equal(before, Json(poor));
                }
                var wallet = Wallet(p);
                int rank = e.Rank(p);
                Assert.True(Upgrade(p, e), $"{e.Name} {rank}★: {label}");
                Assert.True(charge.SequenceEqual(Spent(wallet, p)), $"{e.Name} {rank}★ shows \"{label}\" but charged " +
                    string.Join(", ", Spent(wallet, p).Where(s => s.Value != 0).Select(s => s.Value + " " + s.Key)));
                // Either one more rank or the step that reaches the maximum.
                Assert.True(e.Rank(p) == rank + 1 || e.Maxed(p), $"{e.Name} {rank}★");
                Assert.True(++steps <= 6, e.Name + " never reaches its maximum");
            }
            // Between five and six upgrades take every weapon on sale from rank 1 to its maximum.
            Assert.True(steps >= 5, e.Name + ": " + steps + " upgrades");
            string top = Json(p);
            Assert.False(Upgrade(p, e), e.Name + " upgraded past its maximum");
            Assert.Equal(top, Json(p));
        }
        // 50 Pulsos a star above the first; the last step (6★ to its maximum) adds 200 cores, 10% more from 10 energy.
        Assert.Equal(new[] { 50, 100, 150, 200, 250, 300 }, Enumerable.Range(2, 6).Select(n => EquipmentEconomy.WeaponUpgradePrice(n)));
        // Cores are added only at rank 7; the second argument is the energy, 8 giving 200 cores
        // and 10 giving 220.
        Assert.Equal("300 Pulsos + 200 núcleos", EquipmentEconomy.WeaponUpgradeLabel(7, 8));
        Assert.Equal("300 Pulsos + 220 núcleos", EquipmentEconomy.WeaponUpgradeLabel(7, 10));
        // At rank 2 no cores are added, even at 16 energy.
        Assert.Equal("50 Pulsos", EquipmentEconomy.WeaponUpgradeLabel(2, 16));
    }

    // ---------------------------------------------------------------- G6 skins

    [Fact]
    public void AMechKeepsOneSkinWithValidColoursThatSurvivesASave()
    {
        var p = new HangarProfile();
        p.Normalize();
        int depredador = MechRoster.Depredador;
        // A new profile reports each mech's original skin until one is set.
        Assert.Equal(Json(MechSkin.Original(depredador)), Json(p.Skin(depredador)));
        // Out of range values: red 2 and green -1 are stored as 1 and 0, and alpha 0.2 as 1, as
        // checked below.
        var skin = new MechSkin { Primary = new Color(2f, -1f, 0.5f, 0.2f), Secondary = new Color(.1f, .2f, .3f), PrimaryEnabled = true };
        Assert.True(p.SetSkin(depredador, skin));
        // Setting the skin twice keeps one entry for the mech, not two.
        Assert.True(p.SetSkin(depredador, skin));
        Assert.Single(p.MechSkins);
        MechSkin saved = p.Skin(depredador);
        Assert.Equal((depredador, 1f, 0f, 0.5f, 1f), (saved.Mech, saved.Primary.r, saved.Primary.g, saved.Primary.b, saved.Primary.a));
        Assert.True(saved.PrimaryEnabled && !saved.SecondaryEnabled);
        saved.Primary = Color.green;                                           // a copy: the profile keeps its own
        Assert.Equal(1f, p.Skin(depredador).Primary.r);
        // Slot 13 and a null skin are both refused.
        Assert.False(p.SetSkin(13, skin));
        Assert.False(p.SetSkin(depredador, null));
        HangarProfile reloaded = JsonUtility.FromJson<HangarProfile>(Json(p));
        reloaded.Normalize();
        Assert.Equal(Json(p.Skin(depredador)), Json(reloaded.Skin(depredador)));
        // A mech never given a skin still reads as its original after a reload.
        Assert.Equal(Json(MechSkin.Original(MechRoster.Pionero)), Json(reloaded.Skin(MechRoster.Pionero)));
    }

    // ---------------------------------------------------------------- G11 rewards after a battle

    static readonly DateTime Day1 = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Participated is set to true; the default instance leaves it false, which pays nothing.
    /// </summary>
    static FerronesBattleStats Played(int captures = 0, int defenses = 0, int assists = 0, long damage = 0) =>
        new FerronesBattleStats { Participated = true, Captures = captures, Defenses = defenses, Assists = assists, Damage = damage };

    [Fact]
    public void FerronesPayOnlyAPilotWhoTookPartAndOnlyOnceAMatch()
    {
        var p = new HangarProfile();
        // The arguments after the profile are won, draw, stats, match id and time. Not taking part
        // pays nothing and does not record the id.
        FerronesBreakdown idle = FerronesRewards.Award(p, true, false, new FerronesBattleStats { Captures = 3 }, "m1", Day1);
        Assert.Equal(0, idle.Total);
        Assert.Equal(0, p.Credits);
        Assert.Empty(p.FerronesRewardMatches);

        // A win pays 175 as its result part.
        FerronesBreakdown won = FerronesRewards.Award(p, true, false, Played(), "m1", Day1);
        Assert.Equal(175, won.Result);
        Assert.Equal(175, p.Credits);
        // The same id pays nothing again, whatever the new stats.
        Assert.Equal(0, FerronesRewards.Award(p, true, false, Played(captures: 4), "m1", Day1).Total);
        Assert.Equal(175, p.Credits);
        // An empty match id and null stats each pay nothing.
        Assert.Equal(0, FerronesRewards.Award(p, true, false, Played(), "", Day1).Total);
        Assert.Equal(0, FerronesRewards.Award(p, true, false, null, "m9", Day1).Total);

        // A loss, a draw, and a match flagged as both won and drawn all pay 100.
        Assert.Equal(100, FerronesRewards.Award(p, false, false, Played(), "m2", Day1).Result);
        Assert.Equal(100, FerronesRewards.Award(p, false, true, Played(), "m3", Day1).Result);
        Assert.Equal(100, FerronesRewards.Award(p, true, true, Played(), "m4", Day1).Result);   // a draw is not a win
        // A match saved as paid stays paid after the profile is saved and loaded.
        HangarProfile reloaded = JsonUtility.FromJson<HangarProfile>(Json(p));
        // The list of paid ids is saved with the profile, so m2 stays paid after a reload.
        Assert.Equal(0, FerronesRewards.Award(reloaded, true, false, Played(), "m2", Day1).Total);
    }

    [Fact]
    public void FerronesPayCapturesDefencesAssistsAndDamageUpToItsCap()
    {
        var p = new HangarProfile();
        // Captures 2 × 100, defence 1 × 200, assists 3 × 50 and 45,000 damage giving 100; with the
        // loss's 100 the total is 750.
        FerronesBreakdown b = FerronesRewards.Award(p, false, false, Played(captures: 2, defenses: 1, assists: 3, damage: 45_000), "m1", Day1);
        Assert.Equal((100, 200, 200, 150, 100), (b.Result, b.Captures, b.Defenses, b.Assists, b.Damage));
        Assert.Equal(750, b.Total);
        Assert.Equal(750, p.Credits);
        // Damage pay stops at 250, however large the damage.
        Assert.Equal(250, FerronesRewards.Award(p, false, false, Played(damage: 5_000_000), "m2", Day1).Damage);
        FerronesBreakdown odd = FerronesRewards.Award(p, false, false, Played(captures: -2, defenses: -1, assists: -4, damage: -9), "m3", Day1);
        // Negative counts pay nothing rather than subtracting.
        Assert.Equal(0, odd.Captures + odd.Defenses + odd.Assists + odd.Damage);
        // This is the third match of the day, so the daily match mission may be paid here; without
        // it only the loss's 100 remains.
        Assert.Equal(100, odd.Total - odd.DailyMatches);
    }

    [Fact]
    public void DailyFerronesMissionsPayOnceADayAndStartAgainTheNextUtcDay()
    {
        var p = new HangarProfile();
        var paid = new List<FerronesBreakdown>();
        // Four matches an hour apart, the first two won, each with 2 captures.
        for (int i = 0; i < 4; i++) paid.Add(FerronesRewards.Award(p, i < 2, false, Played(captures: 2), "d1-" + i, Day1.AddHours(i)));
        // Each mission pays 300 on the match that crosses its target: the third match, the second
        // win, and the third match's captures taking the count from 4 to 6.
        Assert.Equal(new[] { 0, 0, 300, 0 }, paid.Select(b => b.DailyMatches));     // 3 matches
        Assert.Equal(new[] { 0, 300, 0, 0 }, paid.Select(b => b.DailyWins));        // 2 wins
        Assert.Equal(new[] { 0, 0, 300, 0 }, paid.Select(b => b.DailyCaptures));    // 5 captures
        // Credits equal the sum of every breakdown's total, so nothing was paid outside them.
        Assert.Equal(paid.Sum(b => b.Total), p.Credits);

        FerronesBreakdown nextDay = FerronesRewards.Award(p, true, false, Played(captures: 5), "d2-0", Day1.AddDays(1));
        // A new day restarts the counters: one match and one win pay nothing yet, but 5 captures
        // reach that mission at once.
        Assert.Equal((0, 0, 300), (nextDay.DailyMatches, nextDay.DailyWins, nextDay.DailyCaptures));
        Assert.Equal(1, p.FerronesDailyMatches);
        // A match reported with an earlier clock does not reopen the day before.
        Assert.Equal(0, FerronesRewards.Award(p, true, false, Played(captures: 5), "d1-late", Day1.AddHours(20)).DailyCaptures);
    }

    [Fact]
    public void ABeaconDefenceCountsWhenThePilotHeldItUntilTheEnemyLeft()
    {
        // Step(owner, team, enemyInside, enemyNear, humanInside, deltaTime, ending)
        var held = new FerronesDefenseEpisode();
        // The pilot's team owns the beacon, the enemy and the pilot are inside: nothing counts
        // while the enemy stays.
        Assert.False(held.Step(0, 0, true, true, true, 0.6f, false));
        Assert.False(held.Step(0, 0, false, true, true, 0.6f, false));         // still near: not over yet
        // After 1.2 seconds inside, the enemy being neither inside nor near ends the episode and
        // counts it.
        Assert.True(held.Step(0, 0, false, false, true, 0.1f, false));
        Assert.False(held.Step(0, 0, false, false, true, 0.1f, false));        // counted once

        var absent = new FerronesDefenseEpisode();
        absent.Step(0, 0, true, true, false, 3f, false);
        // The pilot was not inside himself, so even 3 seconds of holding earn no defence.
        Assert.False(absent.Step(0, 0, false, false, false, 0.1f, false));

        var brief = new FerronesDefenseEpisode();
        brief.Step(0, 0, true, true, true, 0.5f, false);
        Assert.False(brief.Step(0, 0, false, false, true, 0.1f, false));       // less than a second inside

        var lost = new FerronesDefenseEpisode();
        lost.Step(0, 0, true, true, true, 2f, false);
        // Owner 1 is not team 0, so the beacon is lost and the episode cannot count.
        Assert.False(lost.Step(1, 0, true, true, true, 0.1f, false));          // the enemy took it
        Assert.False(lost.Step(0, 0, false, false, true, 0.1f, false));

        var ending = new FerronesDefenseEpisode();
        ending.Step(0, 0, true, true, true, 1.5f, false);
        // 1.5 seconds held and ending set: the defence counts with the enemy still inside.
        Assert.True(ending.Step(0, 0, true, true, true, 0f, true));            // the match ends with the beacon still held
    }

    [Fact]
    public void AMatchPaysExperiencePulsosAndFerronesByItsResultAndTheMissionsOnce()
    {
        var p = new HangarProfile();
        BattleRewardReceipt win = ProgressRewards.AwardMatch(p, true, false, true, "r1", Day1, Played(captures: 1));
        // A win with one capture: 100 XP, 15 Pulsos and 275 Ferrones, the 175 result plus 100 for
        // the capture.
        Assert.Equal((100, 50, 15, 275, false), (win.XP, win.BonusXP, win.Silver, win.Copper, win.Reduced));
        Assert.Equal((100, 15, 275), (p.Experience, p.Balance("silver"), p.Credits));
        Assert.Equal("+100 XP · +0 Lanratixes · +15 Pulsos · +275 Ferrones", win.Summary);

        BattleRewardReceipt loss = ProgressRewards.AwardMatch(p, false, false, false, "r2", Day1, Played());
        // A loss pays 10 XP, 10 Pulsos and 100 Ferrones, with Reduced set.
        Assert.Equal((10, 10, 100, true), (loss.XP, loss.Silver, loss.Copper, loss.Reduced));
        BattleRewardReceipt draw = ProgressRewards.AwardMatch(p, false, true, true, "r3", Day1, Played());
        Assert.Equal((50, 10, 100), (draw.XP, draw.Silver, draw.Ferrones.Result));
        // The draw's Ferrones total includes the 300 of the daily match mission, and copper equals
        // that whole total.
        Assert.Equal((300, draw.Ferrones.Total), (draw.Ferrones.DailyMatches, draw.Copper));     // the third match of the day
        BattleRewardReceipt idle = ProgressRewards.AwardMatch(p, false, false, false, "r4", Day1, new FerronesBattleStats());
        // Without taking part the pilot still gets 10 XP but no Ferrones.
        Assert.Equal((10, 0), (idle.XP, idle.Copper));

        // The fifth match of the day pays the Lanratix daily mission (10 Lanratixes), once; the same match id pays it no more.
        BattleRewardReceipt fifth = ProgressRewards.AwardMatch(p, false, false, false, "r5", Day1, Played());
        // Gold equals the 10 of the mission, so no other gold was paid on this match.
        Assert.Equal((10, 10), (fifth.LanratixDaily, fifth.Gold));
        int gold = p.Balance("gold");
        // Repeating r5 pays nothing, and a sixth match the same day does not pay the mission
        // again.
        Assert.Equal(0, ProgressRewards.AwardMatch(p, false, false, false, "r5", Day1, Played()).LanratixDaily);
        Assert.Equal(0, ProgressRewards.AwardMatch(p, false, false, false, "r6", Day1, Played()).LanratixDaily);
        Assert.Equal(gold, p.Balance("gold"));

        // Reaching pilot level 2 (500 XP) pays 5 forge cores and 10 Lanratixes, once.
        var climber = new HangarProfile { Experience = 450 };
        // 450 plus a win's 100 XP crosses 500, reaching level 2.
        BattleRewardReceipt up = ProgressRewards.AwardMatch(climber, true, false, true, "l1", Day1, Played());
        Assert.Equal((2, 5, 10), (climber.CombatLevel, up.Forge, up.LanratixLevels));
        Assert.Equal((5, 10), (climber.Balance("forge"), climber.Balance("gold")));
        BattleRewardReceipt again = ProgressRewards.AwardMatch(climber, true, false, true, "l2", Day1, Played());
        // Already at level 2, another win pays no level rewards.
        Assert.Equal((0, 0), (again.Forge, again.LanratixLevels));
    }
}
