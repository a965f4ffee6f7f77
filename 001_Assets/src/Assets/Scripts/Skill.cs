/*
 * Chooses the bot level for a cooperative match from each human's experience, shifted by recent
 * performance where enough matches exist. The result is kept near the weakest player.
 */
using System.Collections.Generic;

public static class CoopSkill {
    public const CoopLevel Fallback = CoopLevel.Intermediate;
    public const int MinMatchesForPerformance = 5;

    /// <summary>
    /// Returns the highest index i of 1 or more whose threshold the xp reaches, so thresholds[0] is
    /// never compared. For example, thresholds {0, 100, 300} with xp 150 give 1, capped at the last
    /// level.
    /// </summary>
    public static CoopLevel LevelFromExperience(int xp, int[] thresholds) {
        if (thresholds == null || thresholds.Length == 0) return Fallback;
        int level = 0;
        for (int i = 1; i < thresholds.Length; i++) if (xp >= thresholds[i]) level = i;
        return (CoopLevel)System.Math.Min(level, CoopLevels.Count - 1);
    }

    public static CoopLevel Estimate(IList<int> humanXp, int[] thresholds, IList<PerformanceSample> recent = null) {
        if (humanXp == null || humanXp.Count == 0 || thresholds == null || thresholds.Length == 0) return Fallback;
        int min = System.Int32.MaxValue; double sum = 0;
        for (int i = 0; i < humanXp.Count; i++) {
            int level = (int)LevelFromExperience(humanXp[i], thresholds);
            // Only players with 5 or more recent matches are adjusted: a score of 0.7 or more
            // raises the level by one, and 0.3 or less lowers it.
            if (recent != null && i < recent.Count && recent[i].Matches >= MinMatchesForPerformance) {
                if (recent[i].Score >= 0.7f) level++; else if (recent[i].Score <= 0.3f) level--;
            }
            level = System.Math.Max(0, System.Math.Min(CoopLevels.Count - 1, level));
            min = System.Math.Min(min, level); sum += level;
        }
        int avg = (int)System.Math.Round(sum / humanXp.Count, System.MidpointRounding.AwayFromZero);
        // Takes the rounded average but at most one above the weakest player; for example, levels
        // 0 and 4 average 2, which is capped to 1.
        return (CoopLevel)System.Math.Max(min, System.Math.Min(avg, min + 1));
    }
}
