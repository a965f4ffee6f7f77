using UnityEngine;

public static class HealthStatus
{
    // Keep the transitions inclusive and deterministic: at or below 49% is yellow,
    // exactly 30% is already red.
    public static int Level(int hp, int max)
    {
        // A non-positive maximum is treated as critical.
        if (max <= 0) return 2;
        // Long math avoids int overflow. With max 100: hp 30 is red, hp 49 is yellow and hp 50 is
        // green.
        if (hp * 100L <= max * 30L) return 2;
        if (hp * 100L <= max * 49L) return 1;
        return 0;
    }

    public static Color BarColor(int hp, int max)
    {
        switch (Level(hp, max))
        {
            case 2: return new Color(1f, 0.1f, 0.06f);
            case 1: return new Color(1f, 0.85f, 0.08f);
            default: return new Color(0.15f, 0.95f, 0.35f);
        }
    }
}

/// <summary>
/// Plays the critical-health warning once per crisis in a human pilot's cockpit. It only
/// observes HP and never writes it.
/// </summary>
public class LocalHealthWarning : MonoBehaviour
{
    PracticeTarget health;
    bool wasCritical;
    float nextWarning;
    int slot = -1;

    void Start() { health = GetComponent<PracticeTarget>(); }

    void Update()
    {
        if (health == null || health.Pilot == null || !health.Pilot.IsHuman) return;
        if (health.Pilot.CurrentSlot != slot)
        {
            // Never let a cockpit swap replay a stale crisis sound or hold its cooldown.
            slot = health.Pilot.CurrentSlot;
            wasCritical = false;
            nextWarning = 0f;
        }
        // Being untargetable clears the crisis, so returning while still critical warns again.
        if (!health.IsTargetable) { wasCritical = false; return; }

        bool critical = HealthStatus.Level(health.HP, health.MaxHP) == 2;
        // The first critical observation after arming is also a state transition and fires once.
        if (critical && !wasCritical && Time.unscaledTime >= nextWarning)
        {
            CombatAudio.CriticalHealth();
            nextWarning = Time.unscaledTime + 12f;
        }
        wasCritical = critical;
    }
}
