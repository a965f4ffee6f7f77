/*
 * Counts Lanratix daily and weekly match goals and pilot-level rewards on a HangarProfile, and
 * pays them as gold through AddCurrency. Complete runs once per finished match. It skips empty or
 * already seen match ids, moves the stored day and week forward when the UTC period has advanced,
 * counts the match and pays each goal at most once per period. Levels pays for combat levels above
 * a stored checkpoint, and Progress only reads the counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Metas cíclicas de Lanratix. Sólo se guardan datos agregados y los identificadores de partida recientes;
/// las fechas siempre utilizan UTC para que el reinicio sea el mismo en cualquier zona horaria.
/// </summary>
public static class LanratixRewards
{
    public const int DailyTarget = 5, DailyPrize = 10, WeeklyTarget = 20, WeeklyPrize = 40, LevelPrize = 10;
    public struct Award { public int Daily, Weekly; public int Total => Daily + Weekly; }

    public static string Day(System.DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Week keys are the Monday of the UTC week. A Wednesday has DayOfWeek 3 and (3+6)%7 = 2, so
    /// the key is two days back; a Sunday gives (0+6)%7 = 6, the previous Monday.
    /// </summary>
    public static string Week(System.DateTime utc) { var date = utc.ToUniversalTime().Date; return Day(date.AddDays(-(((int)date.DayOfWeek + 6) % 7))); }

    static void Periods(HangarProfile p, System.DateTime utc) {
        string day = Day(utc), week = Week(utc);
        // Keys are yyyy-MM-dd, so ordinal order matches date order, and a stored null sorts below
        // any key, which forces a reset. An earlier utc leaves the counters untouched.
        if (string.CompareOrdinal(day, p.LanratixDay) > 0) { p.LanratixDay = day; p.LanratixDailyMatches = 0; p.LanratixDailyPaid = false; }
        if (string.CompareOrdinal(week, p.LanratixWeek) > 0) { p.LanratixWeek = week; p.LanratixWeeklyMatches = 0; p.LanratixWeeklyPaid = false; }
    }

    public static Award Complete(HangarProfile p, string matchId, System.DateTime utc) {
        var award = new Award(); if (string.IsNullOrEmpty(matchId)) return award;
        if (p.LanratixRewardMatches == null) p.LanratixRewardMatches = new List<string>();
        if (p.LanratixRewardMatches.Contains(matchId)) return award;
        Periods(p, utc); p.LanratixRewardMatches.Add(matchId);
        // Only the 64 most recent ids are kept, dropping the oldest, so duplicate detection covers
        // that window.
        if (p.LanratixRewardMatches.Count > 64) p.LanratixRewardMatches.RemoveAt(0);
        if (p.LanratixDay == Day(utc)) {
            p.LanratixDailyMatches = Mathf.Min(DailyTarget, p.LanratixDailyMatches + 1);
            // The paid flag limits the prize to once per day. The fifth match pays 10, or 50 in
            // total if it also completes the weekly 20.
            if (!p.LanratixDailyPaid && p.LanratixDailyMatches >= DailyTarget) { award.Daily = DailyPrize; p.LanratixDailyPaid = true; }
        }
        if (p.LanratixWeek == Week(utc)) {
            p.LanratixWeeklyMatches = Mathf.Min(WeeklyTarget, p.LanratixWeeklyMatches + 1);
            if (!p.LanratixWeeklyPaid && p.LanratixWeeklyMatches >= WeeklyTarget) { award.Weekly = WeeklyPrize; p.LanratixWeeklyPaid = true; }
        }
        p.AddCurrency("gold", award.Total); return award;
    }

    /// <summary>beforeLevel protege partidas de versiones previas; LanratixLevelCheckpoint evita pagos repetidos.</summary>
    public static int Levels(HangarProfile p, int beforeLevel) {
        int from = Mathf.Max(beforeLevel, p.LanratixLevelCheckpoint), to = p.CombatLevel;
        // Example: beforeLevel 3, checkpoint 5, CombatLevel 8 pays 30 and stores 8. A lower level
        // pays 0 and keeps the checkpoint.
        int paid = Mathf.Max(0, to - from) * LevelPrize; p.LanratixLevelCheckpoint = Mathf.Max(to, from);
        p.AddCurrency("gold", paid); return paid;
    }

    public static string Progress(HangarProfile p, System.DateTime utc) {
        // Counters from a past period show as 0 and are not reset here.
        int daily = p.LanratixDay == Day(utc) ? p.LanratixDailyMatches : 0;
        int weekly = p.LanratixWeek == Week(utc) ? p.LanratixWeeklyMatches : 0;
        return "Diaria: " + daily + "/" + DailyTarget + " partidas · premio " + DailyPrize + "\n" +
               "Semanal: " + weekly + "/" + WeeklyTarget + " partidas · premio " + WeeklyPrize + "\n" +
               "Cada nivel de piloto: +" + LevelPrize + "\nReinicio diario y lunes a las 00:00 UTC.";
    }
}
