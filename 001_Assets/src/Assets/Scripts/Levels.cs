/*
 * CoopLevelProfile bundles one level's bot tuning values, and CoopLevels maps a CoopLevel to one
 * of five fixed profiles. Down the table, reaction time, aim spread and planning interval fall,
 * while lead, cover and awareness rise.
 */
using UnityEngine;

public sealed class CoopLevelProfile {
    public readonly CoopLevel Level;
    public readonly string Name;
    public readonly float ReactionSeconds;
    public readonly float AimSpreadDegrees;
    public readonly float LeadFactor;
    public readonly float CoverQuality;
    public readonly float PlanIntervalSeconds;
    public readonly float AwarenessMetres;
    public CoopLevelProfile(CoopLevel level, string name, float reaction, float spread, float lead, float cover,
                            float planInterval, float awareness) {
        Level = level; Name = name; ReactionSeconds = reaction; AimSpreadDegrees = spread;
        LeadFactor = lead; CoverQuality = cover; PlanIntervalSeconds = planInterval; AwarenessMetres = awareness;
    }
}

public static class CoopLevels {
    /// <summary>
    /// Get indexes this table by the enum's integer value, so each row must sit at its level's
    /// position.
    /// </summary>
    static readonly CoopLevelProfile[] table = {
        new CoopLevelProfile(CoopLevel.Novice, "Principiante", 0.40f, 3.5f, 0.35f, 0.35f, 2.5f, 28f),
        new CoopLevelProfile(CoopLevel.Apprentice, "Aprendiz", 0.28f, 3.0f, 0.55f, 0.50f, 2.0f, 32f),
        new CoopLevelProfile(CoopLevel.Intermediate, "Intermedio", 0.18f, 2.5f, 0.75f, 0.70f, 1.5f, 38f),
        new CoopLevelProfile(CoopLevel.Advanced, "Avanzado", 0.08f, 2.2f, 0.90f, 0.85f, 1.0f, 44f),
        new CoopLevelProfile(CoopLevel.Expert, "Experto", 0.00f, 2.0f, 1.00f, 0.95f, 0.75f, 50f)
    };
    public static int Count { get { return table.Length; } }
    public static CoopLevelProfile Get(CoopLevel level) {
        // Out-of-range values are clamped; for example, -1 gives Novice and 9 gives Expert.
        return table[Mathf.Clamp((int)level, 0, table.Length - 1)];
    }
}
