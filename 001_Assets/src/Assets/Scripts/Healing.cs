/*
 * Holds pure rules for Tesla healing: the ability state, who needs healing, how long a Tesla would
 * take, and cost-based choice of the best Tesla or the best patient. The current choice gets a
 * bonus, which damps switching. HealSeekState tracks one bot's healing request across repeated
 * Step calls, gives up when progress stalls, and then blocks new requests for 10 seconds.
 */
using System;
using System.Collections.Generic;
public enum TeslaAbilityState { Unavailable, Ready, Recharging, Active }

public static class HealingPolicy {
    /// <summary>
    /// Check order matters: unavailability outranks an active field, which outranks the cooldown.
    /// </summary>
    public static TeslaAbilityState State(bool enabled, bool alive, bool stunned, float cooldownRemaining, float activeRemaining) {
        if (!enabled || !alive || stunned) return TeslaAbilityState.Unavailable;
        if (activeRemaining > 0f) return TeslaAbilityState.Active;
        return cooldownRemaining <= 0f ? TeslaAbilityState.Ready : TeslaAbilityState.Recharging;
    }
    /// <summary>
    /// Hysteresis: a new request starts at 60% health or less, and an ongoing one continues below
    /// 85%; for example, 0.7 returns false when new and true when already asking.
    /// </summary>
    public static bool NeedsHealing(float fraction, bool alreadyAsking) {
        return alreadyAsking ? fraction < 0.85f : fraction <= 0.6f;
    }
    /// <summary>
    /// The 1.3 factor pads the straight-line distance; for example, 13 units at speed 10 gives 1.69
    /// seconds. Speeds of 0.1 or less count as never arriving.
    /// </summary>
    public static float EtaSeconds(float distance, float speed) {
        return speed <= .1f ? float.MaxValue : distance * 1.3f / speed;
    }
    /// <summary>
    /// Returns the wait before healing can happen, or -1 when waiting is not worth it. An active
    /// field counts only if it lasts one second past arrival. Otherwise the recharge must finish
    /// within four seconds of arrival; for example, eta 2 with cooldown 5 gives 5, but cooldown 7
    /// gives -1.
    /// </summary>
    public static float Delay(TeslaAbilityState state, float cooldown, float active, float eta) {
        switch (state) {
            case TeslaAbilityState.Ready: return eta;
            case TeslaAbilityState.Active: return active >= eta + 1f ? eta : cooldown <= eta + 4f ? Math.Max(eta, cooldown) : -1f;
            case TeslaAbilityState.Recharging: return cooldown <= eta + 4f ? Math.Max(eta, cooldown) : -1f;
            default: return -1f;
        }
    }
    /// <summary>
    /// Returns an index into candidates, not an Id, or -1 when no Tesla is within 70 units,
    /// reachable and usable in time.
    /// </summary>
    public static int PickTesla(IList<TeslaCandidate> candidates, float speed,
                                int currentId) {
        int best = -1; float bestCost = float.MaxValue;
        for (int i = 0; i < candidates.Count; i++) {
            var c = candidates[i];
            if (!c.Reachable || c.Distance > 70f) continue;
            float eta = Delay(c.State, c.Cooldown, c.Active, EtaSeconds(c.Distance, speed));
            if (eta < 0f) continue;
            // The current Tesla's cost drops by 3 seconds, and learned experience cost is added on
            // top.
            float cost = eta - (c.Id == currentId ? 3f : 0f) + c.ExperienceCost;
            if (cost < bestCost) {
                bestCost = cost; best = i;
            }
        }
        return best;
    }
    /// <summary>
    /// The current patient keeps the easier 85% threshold and a 12-unit bonus, and each missing
    /// tenth of health subtracts 4.
    /// </summary>
    public static int PickPatient(IList<PatientCandidate> candidates, int currentId) {
        int best = -1; float bestCost = float.MaxValue;
        for (int i = 0; i < candidates.Count; i++) {
            var c = candidates[i];
            if (!c.Reachable || c.Distance > 70f ||
                !NeedsHealing(c.Fraction, c.Id == currentId)) continue;
            // For example, distance 20 at 30% health gives 20 - 28 = -8.
            float cost = c.Distance - 40f * (1f - c.Fraction) - (c.Id == currentId ? 12f : 0f) + c.ExperienceCost;
            if (cost < bestCost) {
                bestCost = cost; best = i;
            }
        }
        return best;
    }
    /// <summary>
    /// Each fraction is clamped to [0, 1], and each ally adds its missing share capped at 0.45; for
    /// example, fractions 0.5 and 0.9 give 0.45 + 0.1 = 0.55.
    /// </summary>
    public static float Benefit(IList<float> fractions) {
        float sum = 0f;
        for (int i = 0; i < fractions.Count; i++) {
            float need = 1f - Math.Max(0f, Math.Min(1f, fractions[i]));
            sum += Math.Min(need, 0.45f);
        }
        return sum;
    }
    /// <summary>
    /// Needs the Ready state plus a total benefit of 0.35 or more, so one ally at 65% health is
    /// enough.
    /// </summary>
    public static bool ShouldActivate(TeslaAbilityState state, IList<float> fractionsInRange) {
        return state == TeslaAbilityState.Ready && Benefit(fractionsInRange) >= 0.35f;
    }
}

public sealed class HealSeekState {
    public bool Asking { get; private set; }
    public int TargetId { get; private set; } = -1;
    /// <summary>
    /// startedAt is set only when a new request begins. bestDistance and lastProgressAt measure
    /// progress toward the current target.
    /// </summary>
    float startedAt, lastProgressAt, bestDistance, blockedUntil;

    public bool Blocked(float now) {
        return now < blockedUntil;
    }

    /// <summary>
    /// Reset keeps any block in force; Clear also lifts it. Fail blocks new requests for 10
    /// seconds.
    /// </summary>
    public void Reset() { Asking = false; TargetId = -1; }
    public void Clear() { Reset(); blockedUntil = 0f; }
    void Fail(float now) { Reset(); blockedUntil = now + 10f; }

    public HealSeekOrder Step(float now, HealSeekInput input) {
        if (now < blockedUntil) { Reset(); return HealSeekOrder.None; }
        if (!HealingPolicy.NeedsHealing(input.Fraction, Asking) || input.TargetId < 0) {
            Reset(); return HealSeekOrder.None;
        }
        // Switching target resets progress tracking but keeps startedAt, so the 20-second limit
        // covers the whole request.
        if (!Asking || TargetId != input.TargetId) {
            if (!Asking) startedAt = now;
            Asking = true; TargetId = input.TargetId;
            lastProgressAt = now; bestDistance = input.Distance;
        }
        // While in danger no order is given, but the time still counts as progress so waiting does
        // not cause failure.
        if (input.InDanger) {
            lastProgressAt = now;
            return HealSeekOrder.None;
        }
        if (input.InsideDome) { lastProgressAt = now; return HealSeekOrder.Hold; }
        // Progress means ending up at least 3 units closer than the best distance so far.
        if (input.Distance < bestDistance - 3f) { bestDistance = input.Distance; lastProgressAt = now; }
        bool close = input.Distance <= 8f;
        if (close) lastProgressAt = now;
        // For example, a request with no 3-unit gain since time 2 fails at time 7.1 and blocks
        // until 17.1.
        if (now - startedAt > 20f || now - lastProgressAt > 5f) { Fail(now); return HealSeekOrder.None; }
        return close ? HealSeekOrder.Hold : HealSeekOrder.Approach;
    }
}
