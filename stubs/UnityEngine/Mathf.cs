// Stand-in for the Unity engine (no Unity on these machines): Mathf and Random, written from how src/ calls them.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int v) => Math.Abs(v);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Exp(float p) => MathF.Exp(p);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Tan(float f) => MathF.Tan(f);
        public static float Asin(float f) => MathF.Asin(f);
        public static float Atan(float f) => MathF.Atan(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Max(params float[] values) {
            float m = values.Length > 0 ? values[0] : 0f;
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }
        public static int Max(int a, int b) => a > b ? a : b;

        // Round and RoundToInt round halves to even, as System.Math.Round does.
        public static float Floor(float f) => MathF.Floor(f);
        public static float Round(float f) => MathF.Round(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        public static bool Approximately(float a, float b) =>
            MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);

        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

        public static float DeltaAngle(float current, float target) {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }

        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

        public static float MoveTowardsAngle(float current, float target, float maxDelta) {
            float d = DeltaAngle(current, target);
            if (-maxDelta < d && d < maxDelta) return target;
            return MoveTowards(current, current + d, maxDelta);
        }

        // 2D gradient noise: lattice gradients from a fixed hashed table, quintic fade, 0..1 with 0.5 on lattice points.
        static readonly int[] perm = MakePerm();

        static int[] MakePerm() {
            int[] p = new int[512];
            for (int i = 0; i < 256; i++) p[i] = i;
            uint s = 0x9E3779B9u;
            for (int i = 255; i > 0; i--) {
                s ^= s << 13; s ^= s >> 17; s ^= s << 5;
                int j = (int)(s % (uint)(i + 1));
                (p[i], p[j]) = (p[j], p[i]);
            }
            for (int i = 0; i < 256; i++) p[256 + i] = p[i];
            return p;
        }

        static float Grad(int h, float x, float y) => ((h & 1) == 0 ? x : -x) + ((h & 2) == 0 ? y : -y);
        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        /// <summary>
        /// Unity computes its own noise, so values here differ from Unity's for the same x and y.
        /// They are also clamped to 0..1, where Unity's result can fall slightly outside that
        /// range.
        /// </summary>
        public static float PerlinNoise(float x, float y) {
            float fx = MathF.Floor(x), fy = MathF.Floor(y);
            int xi = (int)((long)fx & 255), yi = (int)((long)fy & 255);
            x -= fx; y -= fy;
            float u = Fade(x), v = Fade(y);
            int a = perm[xi] + yi, b = perm[xi + 1] + yi;
            float n0 = Grad(perm[a], x, y) + u * (Grad(perm[b], x - 1f, y) - Grad(perm[a], x, y));
            float n1 = Grad(perm[a + 1], x, y - 1f) + u * (Grad(perm[b + 1], x - 1f, y - 1f) - Grad(perm[a + 1], x, y - 1f));
            return Clamp01(0.5f + 0.5f * (n0 + v * (n1 - n0)));
        }
    }

    // Xorshift128 generator with a saveable state.
    public static class Random
    {
        [Serializable]
        public struct State
        {
            public int s0, s1, s2, s3;
        }

        static uint s0, s1, s2, s3;

        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed) {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        public static State state {
            get => new State { s0 = (int)s0, s1 = (int)s1, s2 = (int)s2, s3 = (int)s3 };
            set { s0 = (uint)value.s0; s1 = (uint)value.s1; s2 = (uint)value.s2; s3 = (uint)value.s3; }
        }

        static uint Next() {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // 0..1 inclusive at both ends
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive) {
            if (minInclusive == maxExclusive) return minInclusive;
            long span = (long)maxExclusive - minInclusive;
            long r = (long)(Next() % (ulong)Math.Abs(span));
            return (int)(span > 0 ? minInclusive + r : minInclusive - r);
        }

        public static Vector2 insideUnitCircle {
            get {
                float ang = value * 2f * MathF.PI, r = MathF.Sqrt(value);
                return new Vector2(MathF.Cos(ang) * r, MathF.Sin(ang) * r);
            }
        }
    }
}
