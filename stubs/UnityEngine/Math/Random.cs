// Stand-in for Unity's Random: a seedable xorshift128 generator (InitState) behind Unity's ranges and shapes.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly object Gate = new object();
        private static uint s0, s1, s2, s3;

        static Random()
        {
            // Unseeded runs differ from each other, as in Unity.
            Seed(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
        }

        public static void InitState(int seed)
        {
            lock (Gate) Seed(seed);
        }

        private static void Seed(int seed)
        {
            // Spread the seed over four words with a multiplicative LCG step; never all zero.
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
            if ((s0 | s1 | s2 | s3) == 0) s3 = 1u;
        }

        private static uint NextUInt()
        {
            lock (Gate)
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1; s1 = s2; s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        // Uniform in [0, 1], both ends included.
        private static float NextFloat01() => (NextUInt() & 0x7FFFFFu) / 8388607f;

        public static float value => NextFloat01();

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = NextFloat01();
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        // max is excluded; equal bounds give min; reversed bounds give a value in (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive)
            {
                long span = (long)maxExclusive - minInclusive;
                return (int)(minInclusive + (long)(NextUInt() % (ulong)span));
            }
            long back = (long)minInclusive - maxExclusive;
            return (int)(minInclusive - (long)(NextUInt() % (ulong)back));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = NextFloat01() * 2f * Mathf.PI;
                float r = MathF.Sqrt(NextFloat01());
                return new Vector2(MathF.Cos(angle) * r, MathF.Sin(angle) * r);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = NextFloat01() * 2f - 1f;
                float angle = NextFloat01() * 2f * Mathf.PI;
                float rxy = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
                return new Vector3(MathF.Cos(angle) * rxy, MathF.Sin(angle) * rxy, z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(NextFloat01());

        // Uniformly distributed rotation.
        public static Quaternion rotation
        {
            get
            {
                float u1 = NextFloat01(), u2 = NextFloat01() * 2f * Mathf.PI, u3 = NextFloat01() * 2f * Mathf.PI;
                float a = MathF.Sqrt(1f - u1), b = MathF.Sqrt(u1);
                return new Quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3)).normalized;
            }
        }
    }
}
