/*
 * Time-driven multipliers and offsets for animating glyphs. Each one reads Time.time and uses a
 * per-glyph seed as its phase, so glyphs with the same settings move out of step. Urgency is
 * clamped to 0..1. Near zero, scale, alpha and light breathe slowly through the smoothed 0.45 Hz
 * wave of Eased01. Above 0.001 the shatter curves take over, with frequency and amplitude growing
 * with urgency; most of them blend linear and squared urgency and switch to a steeper frequency
 * ramp from 0.75. Nothing is stored, so values must be requested every frame.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    public static class GlyphBreathe
    {
        public static float ScaleMul(float seed, float urgency01)
        {
            // Idle scale stays within 1 ± 0.055.
            float u = Mathf.Clamp01(urgency01);
            if (u > 0.001f)
                return ShatterScaleMul(seed, u);
            float hz = 0.45f;
            float amp = 0.055f;
            return 1f + EasedSigned(seed, hz) * amp;
        }

        public static float AlphaMul(float seed, float urgency01)
        {
            float u = Mathf.Clamp01(urgency01);
            if (u > 0.001f)
                return ShatterAlphaMul(seed, u);
            // Idle alpha swings between 0.92 and 1.
            float hz = 0.45f;
            return Mathf.Lerp(0.92f, 1f, Eased01(seed, hz));
        }

        public static float LightMul(float seed, float urgency01)
        {
            float u = Mathf.Clamp01(urgency01);
            if (u > 0.001f)
            {
                // Urgent light swings between 0.72 and 1.28 at 0.7..4.2 Hz. In the last quarter
                // this is replaced by 4.2 Hz rising to 6 Hz at urgency 1.
                float ease = EaseU2(u);
                float intensity = Mathf.Lerp(u, ease, 0.4f);
                float waveHz = Mathf.Lerp(0.7f, 4.2f, intensity);
                if (u >= 0.75f)
                    waveHz = Mathf.Lerp(4.2f, 6f, (u - 0.75f) / 0.25f);
                float wave = 0.5f + 0.5f * Mathf.Sin(Time.time * (2f * Mathf.PI * waveHz) + seed * 1.09f);
                return Mathf.Lerp(0.72f, 1.28f, wave);
            }
            // Idle light stays within 0.92..1.08.
            return Mathf.Lerp(0.92f, 1.08f, Eased01(seed, 0.45f));
        }

        /// <summary>
        /// Squared urgency, so curves that use it stay gentle at low urgency and rise fast near 1.
        /// </summary>
        public static float EaseU2(float urgency01)
        {
            float u = Mathf.Clamp01(urgency01);
            return u * u;
        }

        public static float ShatterScaleMul(float seed, float urgency01)
        {
            float u = Mathf.Clamp01(urgency01);
            float ease = EaseU2(u);
            // Intensity is 0.6u + 0.4u². At u = 0.5 it is 0.4, which gives 3.54 Hz and an
            // amplitude of 0.312; the result stays within 1 ± 0.48.
            float intensity = Mathf.Lerp(u, ease, 0.4f);
            float freqHz = Mathf.Lerp(0.9f, 7.5f, intensity);
            // From u = 0.75 the frequency no longer follows intensity: it starts at 7.5 Hz and
            // climbs to 9 Hz at u = 1.
            if (u >= 0.75f)
                freqHz = Mathf.Lerp(7.5f, 9f, (u - 0.75f) / 0.25f);
            float amp = Mathf.Lerp(0.2f, 0.48f, intensity);
            float wave = Mathf.Sin(Time.time * (2f * Mathf.PI * freqHz) + seed);
            return 1f + wave * amp;
        }

        public static float ShatterAlphaMul(float seed, float urgency01)
        {
            float u = Mathf.Clamp01(urgency01);
            float ease = EaseU2(u);
            float intensity = Mathf.Lerp(u, ease, 0.4f);
            float freqHz = Mathf.Lerp(0.9f, 7.5f, intensity);
            if (u >= 0.75f)
                freqHz = Mathf.Lerp(7.5f, 9.5f, (u - 0.75f) / 0.25f);
            float wave = 0.5f + 0.5f * Mathf.Sin(Time.time * (2f * Mathf.PI * freqHz) + seed * 1.17f);
            float mul = Mathf.Lerp(0.28f, 1f, wave);
            // In the last quarter the smooth fade becomes a hard blink: full alpha while the wave
            // is above 0.42, otherwise 0.18.
            if (u >= 0.75f)
                mul = wave > 0.42f ? 1f : 0.18f;
            return mul;
        }

        public static Color ShatterTint(Color baseColor, float urgency01)
        {
            float u = Mathf.Clamp01(urgency01);
            if (u < 0.001f)
                return baseColor;
            float ease = EaseU2(u);
            // Tint gives the squared term a 0.35 share and reaches full red sooner through the
            // 1.15 factor. The red keeps the base alpha, so the tint leaves transparency alone.
            float intensity = Mathf.Lerp(u, ease, 0.35f);
            Color blood = new Color(1f, 0.12f, 0.06f, baseColor.a);
            Color c = Color.Lerp(baseColor, blood, Mathf.Clamp01(intensity * 1.15f));
            if (u < 0.75f)
                return c;
            // In the last quarter the color fades toward white by up to f. A flicker at 28 rad/s
            // varies that amount between 55% and 100%, so at u = 1 the color reaches white at each
            // flicker peak.
            float f = (u - 0.75f) / 0.25f;
            float flick = 0.5f + 0.5f * Mathf.Sin(Time.time * 28f);
            return Color.Lerp(c, Color.white, f * (0.55f + 0.45f * flick));
        }

        public static float ShatterRingPulse(float seed, float urgency01)
        {
            float u = Mathf.Clamp01(urgency01);
            if (u < 0.001f)
                return 1f;
            float ease = EaseU2(u);
            float intensity = Mathf.Lerp(u, ease, 0.4f);
            float freqHz = Mathf.Lerp(0.9f, 7.5f, intensity);
            if (u >= 0.75f)
                freqHz = Mathf.Lerp(7.5f, 9.5f, (u - 0.75f) / 0.25f);
            float w = 0.5f + 0.5f * Mathf.Sin(Time.time * (2f * Mathf.PI * freqHz) + seed);
            // Ring scale pulses between 0.4 and 1.35.
            return Mathf.Lerp(0.4f, 1.35f, w);
        }

        public static Vector3 ShatterShakePos(float seed, float urgency01)
        {
            float u = Mathf.Clamp01(urgency01);
            if (u < 0.001f)
                return Vector3.zero;
            float ease = EaseU2(u);
            float intensity = Mathf.Lerp(u, ease, 0.4f);
            // Position shake on x grows from 0.04 to 0.22. The y and z axes use 85% and 70% of
            // that, with frequency ratios of 1.31 and 0.87 and shifted phases, so the axes do not
            // move in lockstep.
            float amp = Mathf.Lerp(0.04f, 0.22f, intensity);
            float freq = Mathf.Lerp(1.6f, 10f, intensity);
            float t = Time.time;
            float x = Mathf.Sin(t * (2f * Mathf.PI * freq) + seed) * amp;
            float y = Mathf.Sin(t * (2f * Mathf.PI * freq * 1.31f) + seed * 2.1f) * amp * 0.85f;
            float z = Mathf.Cos(t * (2f * Mathf.PI * freq * 0.87f) + seed * 0.7f) * amp * 0.7f;
            return new Vector3(x, y, z);
        }

        public static Vector3 ShatterShakeRot(float seed, float urgency01)
        {
            float u = Mathf.Clamp01(urgency01);
            if (u < 0.001f)
                return Vector3.zero;
            float ease = EaseU2(u);
            float intensity = Mathf.Lerp(u, ease, 0.4f);
            // Rotation shake amplitude runs from 2 to 16 on y, with 60% of it on x and 50% on z,
            // each axis at its own frequency ratio.
            float amp = Mathf.Lerp(2f, 16f, intensity);
            float freq = Mathf.Lerp(2f, 11f, intensity);
            float t = Time.time;
            float rx = Mathf.Sin(t * (2f * Mathf.PI * freq) + seed * 1.3f) * amp * 0.6f;
            float ry = Mathf.Sin(t * (2f * Mathf.PI * freq * 1.1f) + seed) * amp;
            float rz = Mathf.Cos(t * (2f * Mathf.PI * freq * 0.9f) + seed * 0.5f) * amp * 0.5f;
            return new Vector3(rx, ry, rz);
        }

        private static float EasedSigned(float seed, float hz)
        {
            // The same smoothed wave, mapped to −1..1.
            return Eased01(seed, hz) * 2f - 1f;
        }

        private static float Eased01(float seed, float hz)
        {
            // Frequency is floored at 0.05 Hz. The sine is mapped to 0..1 and smoothed with 3u² −
            // 2u³, so it lingers near both ends.
            float s = Mathf.Sin(Time.time * (2f * Mathf.PI * Mathf.Max(0.05f, hz)) + seed);
            float u = 0.5f + 0.5f * s;
            return u * u * (3f - 2f * u);
        }
    }
}
