/*
 * BarrierPolicy looks for a direction in which a guardian can move so that it cuts the line
 * between an ally and a threat. It tests twelve rays and intersects each with the ally-to-threat
 * segment using Intersect. It keeps the cheapest valid crossing and returns false when none
 * qualifies.
 */
using System;

public static class BarrierPolicy {
    public static bool TryPlan(CoopPoint guardian, CoopPoint ally, CoopPoint threat,
                               out CoopPoint aim, out float crossing) {
        aim = guardian;
        crossing = 0f;
        float best = float.MaxValue;
        bool found = false;
        // The step times π/6 gives twelve directions, 30 degrees apart.
        for (int step = 0; step < 12; step++) {
            double angle = step * Math.PI / 6.0;
            float dx = (float)Math.Cos(angle), dz = (float)Math.Sin(angle);
            var from = new CoopPoint(guardian.X + dx * 1.5f, guardian.Z + dz * 1.5f);
            var to = new CoopPoint(guardian.X + dx * 30f, guardian.Z + dz * 30f);
            float segment, other;
            if (!Intersect(from, to, ally, threat, out segment, out other)) continue;
            // Converts the ray parameter to a distance from the guardian; for example, segment 0.5
            // gives 1.5 + 14.25 = 15.75 units.
            float cross = 1.5f + segment * 28.5f;
            // The crossing must lie 3 to 22 units away and within the middle 20% to 80% of the
            // ally-to-threat line.
            if (cross < 3f || cross > 22f || other < .2f || other > .8f) continue;
            // Prefers crossing 35% of the way from ally to threat, then shorter moves; for
            // example, other 0.35 and cross 10 give cost 2. The aim is always 10 units out along
            // the winning ray.
            float cost = Math.Abs(other - .35f) * 10f + cross * .2f;
            if (cost < best) {
                best = cost; found = true; crossing = cross;
                aim = new CoopPoint(guardian.X + dx * 10f, guardian.Z + dz * 10f);
            }
        }
        return found;
    }

    /// <summary>
    /// Standard parametric segment intersection, where den is the 2D cross product of the two
    /// directions. Near-parallel segments are rejected; s and t are the positions along a and b and
    /// must both lie in [0, 1].
    /// </summary>
    static bool Intersect(CoopPoint a0, CoopPoint a1, CoopPoint b0, CoopPoint b1, out float s, out float t) {
        float rax = a1.X - a0.X, raz = a1.Z - a0.Z, rbx = b1.X - b0.X, rbz = b1.Z - b0.Z;
        float den = rax * rbz - raz * rbx; s = t = 0f;
        if (Math.Abs(den) < 1e-5f) return false;
        float qx = b0.X - a0.X, qz = b0.Z - a0.Z;
        s = (qx * rbz - qz * rbx) / den; t = (qx * raz - qz * rax) / den;
        return s >= 0f && s <= 1f && t >= 0f && t <= 1f;
    }
}
