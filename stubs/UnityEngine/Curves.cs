// The engine's stand-in (UnityEngine): Random (seeded), Gradient and its keys, AnimationCurve and Keyframe, ColorUtility, computed for real.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Starts from the fixed seed 12345, so each run draws the same sequence until state is
        /// set; Unity seeds its generator differently on each start.
        /// </summary>
        private static System.Random s_rng = new System.Random(12345);
        public struct State { internal int seed; internal long draws; }
        private static State s_state = new State { seed = 12345 };
        public static State state
        {
            get => s_state;
            set { s_rng = new System.Random(value.seed); s_state = new State { seed = value.seed }; for (long i = 0; i < value.draws; i++) Next(); }
        }
        private static double Next() { s_state.draws++; return s_rng.NextDouble(); }
        public static float value => (float)Next();
        /// <summary>
        /// NextDouble is below 1, so max itself is never returned; Unity's float Range can return
        /// max.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * (float)Next();
        public static int Range(int min, int max) { if (max <= min) return min; return min + (int)Math.Floor(Next() * (max - min)); }
        public static Vector3 onUnitSphere
        {
            get { float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = (float)Math.Sqrt(1f - z * z); return new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), z); }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(Next(), 1.0 / 3.0);
        public static Vector2 insideUnitCircle { get { float a = Range(0f, 2f * Mathf.PI), r = (float)Math.Sqrt(Next()); return new Vector2(r * (float)Math.Cos(a), r * (float)Math.Sin(a)); } }
        public static Quaternion rotation => rotationUniform;
        public static Quaternion rotationUniform
        {
            get
            {
                double u1 = Next(), u2 = Next() * 2 * Math.PI, u3 = Next() * 2 * Math.PI;
                double a = Math.Sqrt(1 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }
    }

    public static class ColorUtility
    {
        private static string H(float f) => ((byte)Math.Round(Mathf.Clamp01(f) * 255f)).ToString("X2");
        public static string ToHtmlStringRGB(Color c) => H(c.r) + H(c.g) + H(c.b);
    }

    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable]
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public class Gradient : IEngineData
    {
        object IEngineData.Copy() => new Gradient { m_color = m_color, m_alpha = m_alpha, mode = mode };
        private GradientColorKey[] m_color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_color.Clone(); set => m_color = Sorted(value, k => k.time) ?? m_color; }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alpha.Clone(); set => m_alpha = Sorted(value, k => k.time) ?? m_alpha; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        private static T[] Sorted<T>(T[] a, Func<T, float> time) { if (a == null || a.Length == 0) return null; var c = (T[])a.Clone(); Array.Sort(c, (x, y) => time(x).CompareTo(time(y))); return c; }
        public Color Evaluate(float t)
        {
            int ci = Find(m_color, k => k.time, t, out float cf), ai = Find(m_alpha, k => k.time, t, out float af);
            Color c = mode == GradientMode.Fixed || ci + 1 >= m_color.Length ? m_color[ci].color : Color.LerpUnclamped(m_color[ci].color, m_color[ci + 1].color, cf);
            c.a = mode == GradientMode.Fixed || ai + 1 >= m_alpha.Length ? m_alpha[ai].alpha : Mathf.LerpUnclamped(m_alpha[ai].alpha, m_alpha[ai + 1].alpha, af);
            return c;
        }
        private static int Find<T>(T[] keys, Func<T, float> time, float t, out float f)
        {
            f = 0f;
            if (t <= time(keys[0])) return 0;
            for (int i = 0; i + 1 < keys.Length; i++)
                if (t <= time(keys[i + 1])) { float a = time(keys[i]), b = time(keys[i + 1]); f = b > a ? (t - a) / (b - a) : 1f; return i; }
            return keys.Length - 1;
        }
    }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, Clamp = 1 }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; inWeight = outWeight = 1f / 3f; }
        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; this.inWeight = inWeight; this.outWeight = outWeight; }
    }

    // A Hermite curve through its keys, clamped (or repeated) outside them.
    [Serializable]
    public class AnimationCurve : IEngineData
    {
        object IEngineData.Copy() => new AnimationCurve(keys) { preWrapMode = preWrapMode, postWrapMode = postWrapMode };
        private readonly List<Keyframe> m_keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { if (keys != null) { m_keys.AddRange(keys); Sort(); } }
        public Keyframe[] keys { get => m_keys.ToArray(); set { m_keys.Clear(); if (value != null) m_keys.AddRange(value); Sort(); } }
        public int length => m_keys.Count;
        public WrapMode preWrapMode { get; set; } = WrapMode.Clamp;
        public WrapMode postWrapMode { get; set; } = WrapMode.Clamp;
        private void Sort() => m_keys.Sort((a, b) => a.time.CompareTo(b.time));
        public int AddKey(Keyframe key) { foreach (var k in m_keys) if (k.time == key.time) return -1; m_keys.Add(key); Sort(); return m_keys.IndexOf(key); }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float t = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, t), new Keyframe(timeEnd, valueEnd, t, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
        public float Evaluate(float time)
        {
            int n = m_keys.Count;
            if (n == 0) return 0f;
            if (n == 1) return m_keys[0].value;
            float t0 = m_keys[0].time, t1 = m_keys[n - 1].time;
            if (time < t0 && preWrapMode == WrapMode.Loop || time > t1 && postWrapMode == WrapMode.Loop) time = t0 + Mathf.Repeat(time - t0, t1 - t0);
            else if (time < t0 && preWrapMode == WrapMode.PingPong || time > t1 && postWrapMode == WrapMode.PingPong) time = t0 + Mathf.PingPong(time - t0, t1 - t0);
            if (time <= t0) return m_keys[0].value;
            if (time >= t1) return m_keys[n - 1].value;
            int i = 0;
            while (i + 1 < n && m_keys[i + 1].time < time) i++;
            Keyframe a = m_keys[i], b = m_keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
            if (float.IsInfinity(m0) || float.IsInfinity(m1)) return a.value;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * m0 + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * m1;
        }
    }
}
