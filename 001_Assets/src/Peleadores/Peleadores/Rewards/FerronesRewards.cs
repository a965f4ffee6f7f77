/*
 * Computes and pays a player's Ferrones for one match. Award checks participation and a list of
 * recent match ids so each match pays once. It prices the result from the configured copper
 * currency and the battle stats, then advances per-day counters that pay a daily prize once each
 * target is reached, and credits the total to the profile. FerronesDefenseEpisode is stepped per
 * beacon to decide when a defense counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>Lo que el jugador hizo en la partida y que cuenta para sus Ferrones.</summary>
public class FerronesBattleStats
{
    public bool Participated { get; set; }
    public int Captures { get; set; }
    public int Defenses { get; set; }
    public long Damage { get; set; }
    public int Assists { get; set; }
}

/// <summary>Desglose de los Ferrones de una partida.</summary>
public class FerronesBreakdown
{
    public int Result, Captures, Defenses, Assists, Damage, DailyMatches, DailyWins, DailyCaptures;
    public int Total => Result + Captures + Defenses + Assists + Damage + DailyMatches + DailyWins + DailyCaptures;
}

/// <summary>
/// Defensa de una baliza propia: empieza cuando un enemigo entra en ella y cuenta si el jugador estuvo
/// dentro defendiéndola y la baliza sigue siendo del equipo cuando el enemigo se aleja (o termina la partida).
/// </summary>
public class FerronesDefenseEpisode
{
    public const float RequiredPresence = 1f;
    bool threatened;
    float presence;

    public bool Step(int owner, int team, bool enemyInside, bool enemyNear, bool humanInside, float deltaTime, bool ending)
    {
        // When the team does not own the beacon, any open episode is discarded.
        if (owner != team) { threatened = false; presence = 0; return false; }
        if (enemyInside) threatened = true;
        if (threatened && humanInside && (enemyInside || enemyNear)) presence += deltaTime;
        // The episode closes once no enemy is near, or when the match ends; while an enemy lingers
        // nearby it stays open.
        if (!threatened || (enemyNear && !ending)) return false;
        // For example, 0.6 s inside alongside the enemy before it leaves gives false; 1 s or more
        // gives true.
        bool defended = presence >= RequiredPresence;
        threatened = false; presence = 0;
        return defended;
    }
}

/// <summary>
/// Ferrones de partida: por resultado (EconomyConfig, moneda "copper"), capturas, defensas, asistencias y daño,
/// más las misiones diarias. Solo cobra quien participó, y cada partida una vez.
/// </summary>
public static class FerronesRewards
{
    public const int CapturePrize = 100, DefensePrize = 200, AssistPrize = 50, DamageStep = 10000, DamagePrize = 25, DamageCap = 250;
    public const int DailyMatchTarget = 3, DailyWinTarget = 2, DailyCaptureTarget = 5, DailyPrize = 300;

    static CurrencyReward Copper()
    {
        if (ProgressRewards.Config?.Currencies != null)
            foreach (CurrencyReward reward in ProgressRewards.Config.Currencies)
                if (reward.Id == "copper" || reward.Id == "credits") return reward;
        return new CurrencyReward { Id = "copper", Name = "Ferrones", Win = 175, Loss = 100, Draw = 100 };
    }

    static void Day(HangarProfile p, DateTime utc)
    {
        string day = utc.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The fixed yyyy-MM-dd form sorts ordinally in date order, so counters reset only when the
        // UTC day moves forward, and never when the clock goes back.
        if (string.CompareOrdinal(day, p.FerronesDay ?? "") <= 0) return;
        p.FerronesDay = day;
        p.FerronesDailyMatches = p.FerronesDailyWins = p.FerronesDailyCaptures = 0;
        p.FerronesMatchesPaid = p.FerronesWinsPaid = p.FerronesCapturesPaid = false;
    }

    public static FerronesBreakdown Award(HangarProfile profile, bool won, bool draw, FerronesBattleStats stats, string matchId, DateTime utcNow)
    {
        var result = new FerronesBreakdown();
        if (profile == null || stats == null || !stats.Participated || string.IsNullOrEmpty(matchId)) return result;
        profile.FerronesRewardMatches ??= new List<string>();
        // A repeated match id pays nothing. The list keeps the last 64 ids and drops the oldest.
        if (profile.FerronesRewardMatches.Contains(matchId)) return result;
        profile.FerronesRewardMatches.Add(matchId);
        if (profile.FerronesRewardMatches.Count > 64) profile.FerronesRewardMatches.RemoveAt(0);

        CurrencyReward copper = Copper();
        // A win that is also flagged as a draw pays the draw amount.
        result.Result = won && !draw ? copper.Win : draw ? copper.Draw : copper.Loss;
        result.Captures = Mathf.Max(0, stats.Captures) * CapturePrize;
        result.Defenses = Mathf.Max(0, stats.Defenses) * DefensePrize;
        result.Assists = Mathf.Max(0, stats.Assists) * AssistPrize;
        // Integer division counts only full steps of 10000: 37500 damage gives 3 × 25 = 75, and
        // 100000 or more reaches the 250 cap.
        result.Damage = (int)Math.Min(DamageCap, Math.Max(0L, stats.Damage) / DamageStep * DamagePrize);

        Day(profile, utcNow);
        // Counters are clamped to their targets; 3 then 4 captures store 3, then 5. The paid flags
        // keep each daily prize to once per day.
        profile.FerronesDailyMatches = Mathf.Min(DailyMatchTarget, profile.FerronesDailyMatches + 1);
        if (won && !draw) profile.FerronesDailyWins = Mathf.Min(DailyWinTarget, profile.FerronesDailyWins + 1);
        profile.FerronesDailyCaptures = Mathf.Min(DailyCaptureTarget, profile.FerronesDailyCaptures + Mathf.Max(0, stats.Captures));
        if (!profile.FerronesMatchesPaid && profile.FerronesDailyMatches >= DailyMatchTarget) { result.DailyMatches = DailyPrize; profile.FerronesMatchesPaid = true; }
        if (!profile.FerronesWinsPaid && profile.FerronesDailyWins >= DailyWinTarget) { result.DailyWins = DailyPrize; profile.FerronesWinsPaid = true; }
        if (!profile.FerronesCapturesPaid && profile.FerronesDailyCaptures >= DailyCaptureTarget) { result.DailyCaptures = DailyPrize; profile.FerronesCapturesPaid = true; }

        profile.AddCurrency("copper", result.Total);
        return result;
    }
}
