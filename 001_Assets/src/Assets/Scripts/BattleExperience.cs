using System.Collections.Generic;

// Experiencia de una sola batalla: cada táctica probada (baliza, cobertura, pedir o dar curación)
// en su contexto acumula fracasos y éxitos que envejecen durante la partida. El coste resultante
// se mide en metros, está acotado y solo desempata decisiones que las reglas observadas permiten.
public sealed class BattleExperience
{
    public const int MaxEntries = 128;
    const int MaxOutcomes = 16;
    const float MemorySeconds = 60f;
    const float MaxInfluence = 12f;

    struct Outcome { public float At; public bool Success; }
    sealed class Entry { public readonly List<Outcome> Outcomes = new List<Outcome>(); public float Last; }

    readonly Dictionary<long, Entry> entries = new Dictionary<long, Entry>();
    public int EntryCount => entries.Count;
    public int ObservationCount { get; private set; }

    static long Key(LearnedTactic tactic, int context) { return ((long)tactic << 32) | (uint)context; }

    public void Reset() { entries.Clear(); ObservationCount = 0; }

    public void Observe(LearnedTactic tactic, int context, bool success, float now)
    {
        long key = Key(tactic, context);
        if (!entries.TryGetValue(key, out Entry entry))
        {
            if (entries.Count >= MaxEntries) ForgetOldest();
            entry = new Entry();
            entries.Add(key, entry);
        }
        if (entry.Outcomes.Count >= MaxOutcomes) entry.Outcomes.RemoveAt(0);
        entry.Outcomes.Add(new Outcome { At = now, Success = success });
        entry.Last = now;
        ObservationCount++;
    }

    // Positivo tras fracasos recientes, negativo tras éxitos, cero sin evidencia vigente.
    public float Cost(LearnedTactic tactic, int context, float now)
    {
        if (!entries.TryGetValue(Key(tactic, context), out Entry entry)) return 0f;
        float failed = 0f, succeeded = 0f;
        foreach (Outcome outcome in entry.Outcomes)
        {
            float weight = 1f - System.Math.Max(0f, now - outcome.At) / MemorySeconds;
            if (weight <= 0f) continue;
            if (outcome.Success) succeeded += weight; else failed += weight;
        }
        if (failed == succeeded) return 0f;
        return MaxInfluence * (failed - succeeded) / (failed + succeeded + 1f);
    }

    void ForgetOldest()
    {
        long oldest = 0; float last = float.MaxValue;
        foreach (var pair in entries)
            if (pair.Value.Last < last) { last = pair.Value.Last; oldest = pair.Key; }
        entries.Remove(oldest);
    }
}
