/*
 * Keeps the economy state in one static API. It loads an economy config once and applies daily,
 * capture and match rewards to a HangarProfile. Each award method records its gains in a
 * BattleRewardReceipt. The daily cooldown is a rolling 24 hours from an ISO-8601 UTC stamp.
 * MigrateDailyClock fills that stamp from the older local-date field, so it must run before the
 * first readiness check on such a profile.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Encapsulates all economy state changes behind a single API.
/// </summary>
public static class ProgressRewards
{
    static EconomyConfig config;
    public const int CaptureExperience = 1000;

    public static EconomyConfig Config
    {
        get
        {
            // Loads lazily and caches for later calls. When the EconomyConfig text asset is
            // absent, it falls back to three built-in currencies, and gold has no amounts set.
            if (config == null)
            {
                var file = Resources.Load<TextAsset>("EconomyConfig");
                config = file == null ? new EconomyConfig { Currencies = new[] { new CurrencyReward { Id = "copper", Name="Ferrones", Daily=200, Win=175, Loss=100, Draw=100 }, new CurrencyReward { Id = "silver", Name="Pulsos", Daily=25, Win=15, Loss=10, Draw=10 }, new CurrencyReward { Id = "gold", Name="Lanratixes" } } } : JsonUtility.FromJson<EconomyConfig>(file.text);
            }
            return config;
        }
    }

    /// <summary>Converts a profile from old DateTime.Now persistence to
    /// absolute UTC without shortening a daily cooldown already in progress.</summary>
    public static bool MigrateDailyClock(HangarProfile profile, DateTime utcNow)
    {
        // Runs only when no UTC stamp exists yet and a legacy local date does, so a second call
        // returns false.
        if (!string.IsNullOrEmpty(profile.LastDailyClaimUtc) || string.IsNullOrEmpty(profile.LastDailyRewardDate)) return false;
        if (DateTime.TryParseExact(profile.LastDailyRewardDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var localDay))
        {
            // A legacy day of today or later restarts the full 24 hours from now, which never
            // shortens a running cooldown. An earlier day has Unspecified kind, is treated as
            // local midnight when converted, and has usually expired already.
            var localClaim = localDay.Date >= utcNow.ToLocalTime().Date ? utcNow : localDay.ToUniversalTime();
            profile.LastDailyClaimUtc = localClaim.ToString("O");
            return true;
        }
        return false;
    }

    public static TimeSpan DailyRemaining(HangarProfile profile, DateTime utcNow)
    {
        // A missing or unparseable stamp counts as ready.
        if (!DateTime.TryParse(profile.LastDailyClaimUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var claimed)) return TimeSpan.Zero;
        // For example, a claim 10 hours ago leaves 14 hours, and a claim 30 hours ago gives a
        // negative value that clamps to zero.
        var remaining = claimed.ToUniversalTime().AddHours(24) - utcNow.ToUniversalTime();
        return remaining <= TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    public static bool DailyReady(HangarProfile profile, DateTime utcNow) => DailyRemaining(profile, utcNow) == TimeSpan.Zero;

    public static string ClaimDaily(HangarProfile profile, DateTime utcNow)
    {
        // An empty string means the cooldown is still running and nothing changed.
        if (!DailyReady(profile, utcNow)) return "";
        var text = new StringBuilder("RECOMPENSA DIARIA");
        foreach (var reward in Config.Currencies) if (reward.Daily > 0) { profile.AddCurrency(reward.Id, reward.Daily); text.Append(" · +" + reward.Daily + " " + reward.Name); }
        profile.LastDailyClaimUtc = utcNow.ToUniversalTime().ToString("O");
        // Also keeps the legacy local date in step.
        profile.LastDailyRewardDate = utcNow.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return text.ToString();
    }

    /// <summary>Capture XP.</summary>
    public static BattleRewardReceipt AwardCapture(HangarProfile profile)
    {
        int oldXp = profile.Experience, oldLevel = profile.CombatLevel;
        // Adds in long and clamps, so near int.MaxValue the receipt reports only the XP actually
        // gained.
        profile.Experience = (int)Math.Min(int.MaxValue, oldXp + (long)CaptureExperience);
        var receipt = new BattleRewardReceipt { XP = profile.Experience - oldXp };
        // Forge is paid per combat level crossed, read after the XP change.
        receipt.Forge = Mathf.Max(0, profile.CombatLevel - oldLevel) * Config.ForgePerPilotLevel;
        profile.AddCurrency("forge", receipt.Forge);
        receipt.Gold = LanratixRewards.Levels(profile, oldLevel);
        receipt.LanratixLevels = receipt.Gold;
        return receipt;
    }

    /// <summary>Awards the XP and currencies of a finished match.</summary>
    public static BattleRewardReceipt AwardMatch(HangarProfile profile, bool won, bool draw, bool topThree, string matchId = null, DateTime? utcNow = null, FerronesBattleStats ferrones = null)
    {
        matchId = matchId ?? Guid.NewGuid().ToString("N");
        var now = utcNow ?? DateTime.UtcNow;
        int oldLevel = profile.CombatLevel;
        bool reduced = !won && !topThree;
        int podium = won && topThree ? 50 : 0;
        // XP is 100 when the player won and placed top three (50 of it as bonus), 50 for a win or
        // a top-three place alone, and 10 otherwise, which marks the receipt Reduced.
        var receipt = new BattleRewardReceipt { XP = (won ? 50 : (topThree ? 50 : 10)) + podium, BonusXP=podium, Won = won, TopThree = topThree, Reduced = reduced };
        profile.Experience += receipt.XP;
        foreach (var reward in Config.Currencies)
        {
            // Copper is paid below through FerronesRewards, so it is skipped here.
            if (reward.Id == "copper" || reward.Id == "credits") continue;
            // For silver, a draw takes precedence over a win. The other currencies pay Win unless
            // the result is reduced.
            int amount = reward.Id == "silver" ? (won && !draw ? reward.Win : draw ? reward.Draw : reward.Loss) : (reduced ? reward.Loss : reward.Win);
            if (amount <= 0) continue;
            profile.AddCurrency(reward.Id, amount);
            if (reward.Id == "silver") receipt.Silver = amount;
            else if (reward.Id == "gold") receipt.Gold = amount;
        }
        // This runs after the XP is added, so it sees the level gained in this match.
        receipt.Forge = Mathf.Max(0, profile.CombatLevel - oldLevel) * Config.ForgePerPilotLevel;
        profile.AddCurrency("forge", receipt.Forge);
        receipt.LanratixLevels = LanratixRewards.Levels(profile, oldLevel);
        var mission = LanratixRewards.Complete(profile, matchId, now);
        receipt.LanratixDaily = mission.Daily; receipt.LanratixWeekly = mission.Weekly;
        // Gold combines any config payout, level rewards and mission rewards.
        receipt.Gold += receipt.LanratixLevels + mission.Total;
        receipt.Ferrones = FerronesRewards.Award(profile, won, draw, ferrones ?? new FerronesBattleStats(), matchId, now);
        receipt.Copper = receipt.Ferrones.Total;
        return receipt;
    }

    /// <summary>Awards a match with a new id and the current time and returns its summary.</summary>
    public static string CompleteMatch(HangarProfile profile, bool won, bool draw) => AwardMatch(profile, won, draw, false).Summary;
}
