// Part of the stand-in for the Unity engine (not Unity): Random, a seedable xorshift128 generator with a copyable state.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal int s0;
            [SerializeField] internal int s1;
            [SerializeField] internal int s2;
            [SerializeField] internal int s3;
        }

        static State s_State = Seeded(Environment.TickCount);

        static State Seeded(int seed)
        {
            // The state words come from the seed by a Mersenne-Twister style initialisation, as Unity does.
            State st;
            uint s = (uint)seed;
            st.s0 = (int)s;
            st.s1 = (int)(s = 1812433253u * s + 1u);
            st.s2 = (int)(s = 1812433253u * s + 1u);
            st.s3 = (int)(1812433253u * s + 1u);
            return st;
        }

        public static void InitState(int seed) { s_State = Seeded(seed); }

        public static State state { get { return s_State; } set { s_State = value; } }

        static uint NextUInt()
        {
            uint t = (uint)s_State.s0;
            uint s = (uint)s_State.s3;
            s_State.s0 = s_State.s1;
            s_State.s1 = s_State.s2;
            s_State.s2 = s_State.s3;
            t ^= t << 11;
            t ^= t >> 8;
            s_State.s3 = (int)(t ^ s ^ (s >> 19));
            return (uint)s_State.s3;
        }

        static float NextFloat() { return (NextUInt() & 0x7FFFFFu) / 8388607f; }

        public static float value { get { return NextFloat(); } }

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = NextFloat();
            return t * minInclusive + (1f - t) * maxInclusive;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive)
            {
                uint span = (uint)(maxExclusive - minInclusive);
                return minInclusive + (int)(NextUInt() % span);
            }
            uint back = (uint)(minInclusive - maxExclusive);
            return minInclusive - (int)(NextUInt() % back);
        }
    }
}
