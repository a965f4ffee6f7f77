/// <summary>
/// Gives no advice when the enemy is negligible or allies lead by 20%. It advises reinforcing if
/// reinforcements reach 90% of enemy strength, and regrouping otherwise.
/// </summary>
public enum SupportAdvice { None, Reinforce, Regroup }

public static class SupportPolicy {
    public static SupportAdvice Evaluate(float allyStrength, float enemyStrength, float reinforceStrength) {
        if (enemyStrength <= .05f) return SupportAdvice.None;
        if (allyStrength >= enemyStrength * 1.2f) return SupportAdvice.None;
        if (allyStrength + reinforceStrength >= enemyStrength * 0.9f)
            return SupportAdvice.Reinforce;
        return SupportAdvice.Regroup;
    }
}
