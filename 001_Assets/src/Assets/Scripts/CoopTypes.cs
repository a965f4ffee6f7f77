/// <summary>
/// Shared data types for cooperative bot play: enums for beacon relation, order intent, a five-step
/// level and learned tactics, an order record, input and candidate structs, and the CoopTuning
/// constant table. None of these types has behaviour; they only carry values between other code.
/// </summary>
public enum BeaconRelation { Own, Enemy, Neutral }

public enum CoopIntent { None, Objective, Reinforce, Regroup }

public enum CoopLevel { Novice, Apprentice, Intermediate, Advanced, Expert }

public struct CoopOrder
{
    public CoopIntent Intent;
    public int Beacon;
    public CoopPoint Point;
    public float Until;
}

/// <summary>
/// Being const, each value is copied into every use at compile time, so code in another assembly
/// sees a change only after it is rebuilt.
/// </summary>
public static class CoopTuning
{
    /// <summary>
    /// The request fraction of 0.6 is below the finish fraction of 0.85, leaving a 0.25 band
    /// between the two.
    /// </summary>
    public const float HealRequestFraction = 0.6f;
    public const float HealFinishFraction = 0.85f;
    public const float HealStayRadius = 8f;
    public const float HealMaxDistance = 70f;
    public const float HealDomeMargin = 2f;
    public const float HealMaxSeekSeconds = 20f;
    public const float HealStallSeconds = 5f;
    public const float HealProgressMetres = 3f;
    public const float HealRetrySeconds = 10f;
    public const float HealMaxWaitAfterArrival = 4f;
    public const float HealStickySeconds = 3f;
    public const float PatientStickyMetres = 12f;
    public const float DomeMaxHeal = 0.45f;
    public const float HealMinBenefit = 0.35f;
    /// <summary>
    /// The minimum hold of 6 is below the maximum of 25.
    /// </summary>
    public const float PlanMinHoldSeconds = 6f;
    public const float PlanMaxHoldSeconds = 25f;
    public const float OrderLifetimeSeconds = 6f;
    public const float StickyMetres = 18f;
    public const float CrowdMetres = 25f;
    public const float QuietOwnPenaltyMetres = 40f;
    public const float EngagedRadius = 12f;
    public const float SupportMinHp = 0.4f;
    /// <summary>
    /// ReinforceRatio 0.9 is below HoldRatio 1.2, with a 0.3 gap between them.
    /// </summary>
    public const float ReinforceRatio = 0.9f;
    public const float HoldRatio = 1.2f;
    public const float RegroupMaxSeconds = 8f;
    /// <summary>
    /// RegroupMaxSeconds and RegroupCooldownSeconds are both 8.
    /// </summary>
    public const float RegroupCooldownSeconds = 8f;
    public const float SupportHoldSeconds = 6f;
    public const float BarrierEffectiveLength = 30f;
    /// <summary>
    /// The crossing range of 3 to 22 is shorter than BarrierEffectiveLength of 30.
    /// </summary>
    public const float BarrierMinCrossing = 3f;
    public const float BarrierMaxCrossing = 22f;
    public const float BarrierStartOffset = 1.5f;
    public const int RouteProbesPerFrame = 2;
}

public struct HealSeekInput
{
    public float Fraction;
    public float Distance;
    public float ExperienceCost;
    public bool InDanger;
    public bool InsideDome;
    public int TargetId;
}

public enum HealSeekOrder { None, Approach, Hold }

public enum LearnedTactic { Beacon, Cover, SeekHealing, GiveHealing }

public struct PatientCandidate
{
    public int Id;
    public float Fraction;
    public float Distance;
    public float ExperienceCost;
    public bool Reachable;
    public bool InsideDome;
}

public struct PerformanceSample
{
    public int Matches;
    public float Score;
}

public struct RecoveryBeaconCandidate
{
    public int Index;
    public int VisibleGuards;
    public int AssignedAllies;
    public bool Owned;
    public bool Contested;
    public bool Reachable;
    public float Distance;
    public float ExperienceCost;
}

public struct TeslaCandidate
{
    public int Id;
    public float Distance;
    public bool Reachable;
    public TeslaAbilityState State;
    public float Cooldown;
    public float Active;
    public float ExperienceCost;
}
