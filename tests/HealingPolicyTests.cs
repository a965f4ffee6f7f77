/*
 * Checks HealingPolicy without the engine: State turns two flags, a third flag and two timers into
 * a TeslaAbilityState, and ShouldActivate weighs that state against a list of values.
 */
using Xunit;

// Bots decide when a Tesla heals through HealingPolicy (BeaconBot): its state machine and benefit threshold.
public class HealingPolicyTests
{
    [Fact]
    public void TheStateFollowsAvailabilityCooldownAndActiveTime()
    {
        Assert.Equal(TeslaAbilityState.Unavailable, HealingPolicy.State(false, true, false, 0f, 0f));
        Assert.Equal(TeslaAbilityState.Unavailable, HealingPolicy.State(true, false, false, 0f, 0f));
        // A positive fifth argument gives Active even though the fourth is also positive, so the
        // active time outranks the cooldown.
        Assert.Equal(TeslaAbilityState.Active, HealingPolicy.State(true, true, false, 5f, 2f));
        Assert.Equal(TeslaAbilityState.Recharging, HealingPolicy.State(true, true, false, 5f, 0f));
        Assert.Equal(TeslaAbilityState.Ready, HealingPolicy.State(true, true, false, 0f, 0f));
    }

    [Fact]
    public void OnlyAReadyTeslaWithEnoughBenefitActivates()
    {
        var hurt = new[] { 0.2f, 0.3f };
        Assert.True(HealingPolicy.ShouldActivate(TeslaAbilityState.Ready, hurt));
        Assert.False(HealingPolicy.ShouldActivate(TeslaAbilityState.Recharging, hurt));
        // With both values at 1 the benefit stays under the threshold, so a Ready state alone does
        // not activate.
        Assert.False(HealingPolicy.ShouldActivate(TeslaAbilityState.Ready, new[] { 1f, 1f }));
    }
}
