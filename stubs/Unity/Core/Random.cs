// Stand-in for the Unity engine: Random, a xorshift128 generator; InitState pins the sequence.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static uint s0, s1, s2, s3;

        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // 0 to 1, both included.
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        // min to max, both included.
        public static float Range(float minInclusive, float maxInclusive)
            => minInclusive + (maxInclusive - minInclusive) * value;

        // min included, max excluded (when max < min: max excluded, min included, as the engine does).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive)
                return (int)(minInclusive + (long)(Next() % (uint)((long)maxExclusive - minInclusive)));
            return (int)(minInclusive - (long)(Next() % (uint)((long)minInclusive - maxExclusive)));
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = insideUnitSphere;
                    if (v.sqrMagnitude > 1e-4f) return v.normalized;
                }
            }
        }
    }
}
