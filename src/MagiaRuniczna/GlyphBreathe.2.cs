/*
 * Computes per-frame multipliers and offsets for a glyph's scale, alpha, light, tint, ring and
 * shake from Time.time sine waves, with seed shifting each glyph's phase. Every public method
 * clamps urgency01 to 0..1. At or below 0.001 the idle breath applies; above it the shatter
 * variants take over. These share a curve, race = Lerp(u, u², 0.4), that raises frequency and
 * amplitude, and several switch to a separate frequency ramp in the top quarter from u = 0.75. No
 * state is kept, so the same seed and time always give the same result.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Subtelne „oddychanie” znaku: delikatna pulsacja skali i jasności glifu.
    /// Parametry celowo małe (rzędu ±4–8%) — efekt ma żyć, nie rozpraszać.
    /// Wszystkie mnożniki są deterministyczne na klatkę (bez akumulacji stanu poza Time).
    /// </summary>
    public static class GlyphBreathe
    {
        /// <summary>Mnożnik skali dla <see cref="GlyphVisualPatcher"/>: 1 ± ok. 5,5%.</summary>
        public static float ScaleMul(float seed, float urgency01) {
            float u = Mathf.Clamp01(urgency01);
            // There is no blend between idle and shatter: crossing 0.001 swaps the wave outright.
            if (u > 0.001f) return ShatterScaleMul(seed, u);

            float hz = 0.45f;
            float amp = 0.055f;
            // EasedSigned spans -1..1, so idle scale stays within 0.945..1.055, one cycle about
            // every 2.2 s at 0.45 Hz.
            return 1f + EasedSigned(seed, hz) * amp;
        }

        /// <summary>Mnożnik alfa (pozostaje nasycony — nigdy nie gaśnie do zera na sztywno).</summary>
        public static float AlphaMul(float seed, float urgency01) {
            float u = Mathf.Clamp01(urgency01);
            if (u > 0.001f) return ShatterAlphaMul(seed, u);

            float hz = 0.45f;
            return Mathf.Lerp(0.92f, 1f, Eased01(seed, hz)); // miękkie wahanie jasności
        }

        /// <summary>Mnożnik natężenia światła punktowego glifu.</summary>
        public static float LightMul(float seed, float urgency01) {
            float u = Mathf.Clamp01(urgency01);
            if (u > 0.001f) {
                float curved = EaseU2(u);
                float racePr = Mathf.Lerp(u, curved, 0.4f);
                // At u = 0.5, curved is 0.25 and racePr is 0.4, so fHz = 0.7 + 3.5 × 0.4 = 2.1 Hz.
                float fHz = Mathf.Lerp(0.7f, 4.2f, racePr);
                // From u = 0.75 the race-based value is replaced by a straight ramp from 4.2 Hz at
                // u = 0.75 to 6.0 Hz at u = 1.
                if (u >= 0.75f) fHz = Mathf.Lerp(4.2f, 6.0f, (u - 0.75f) / 0.25f);
                float s01 = 0.5f + 0.5f * Mathf.Sin(Time.time * (Mathf.PI * 2f) * fHz + seed * 1.09f);
                return Mathf.Lerp(0.72f, 1.28f, s01);
            }
            // Idle light pulses within 0.92..1.08, so unlike idle alpha it can rise above 1.
            return Mathf.Lerp(0.92f, 1.08f, Eased01(seed, 0.45f));
        }

        public static float EaseU2(float urgency01) {
            float u = Mathf.Clamp01(urgency01);
            return u * u;
        }

        /// <summary>Szarpnięcie skali w szarży, coraz szybsze wraz z pilnością.</summary>
        public static float ShatterScaleMul(float seed, float urgency01) {
            float u = Mathf.Clamp01(urgency01);
            float curved = EaseU2(u);
            // Mixes 60% linear and 40% quadratic urgency; for example, u = 0.5 gives 0.4.
            float race = Mathf.Lerp(u, curved, 0.4f);
            float hz = Mathf.Lerp(0.9f, 7.5f, race);
            if (u >= 0.75f) hz = Mathf.Lerp(7.5f, 9.0f, (u - 0.75f) / 0.25f);
            // At race 1 the amplitude is 0.48, so scale swings between 0.52 and 1.48.
            float amp = Mathf.Lerp(0.20f, 0.48f, race);
            float w = Mathf.Sin(Time.time * (Mathf.PI * 2f) * hz + seed);
            return 1f + w * amp;
        }

        /// <summary>Migotanie jasności w szarży; w ostatniej ćwiartce stroboskop.</summary>
        public static float ShatterAlphaMul(float seed, float urgency01) {
            float u = Mathf.Clamp01(urgency01);
            float curved = EaseU2(u);
            float race = Mathf.Lerp(u, curved, 0.4f);
            float hz = Mathf.Lerp(0.9f, 7.5f, race);
            if (u >= 0.75f) hz = Mathf.Lerp(7.5f, 9.5f, (u - 0.75f) / 0.25f);
            float s = 0.5f + 0.5f * Mathf.Sin(Time.time * (Mathf.PI * 2f) * hz + seed * 1.17f);
            float jas = Mathf.Lerp(0.28f, 1.0f, s);
            // In the top quarter the smooth range is replaced by two levels: full while s > 0.42
            // and 0.18 otherwise.
            if (u >= 0.75f) jas = (s > 0.42f) ? 1f : 0.18f; // stroboskop „zaraz wybuchnę”
            return jas;
        }

        public static Color ShatterTint(Color baseColor, float urgency01) {
            float u = Mathf.Clamp01(urgency01);
            if (u < 0.001f) return baseColor;
            float curved = EaseU2(u);
            // The result is scaled by 1.15 and clamped, so the color reaches full burn slightly
            // before u = 1.
            float danger = Mathf.Lerp(u, curved, 0.35f);
            // Carries the base alpha so the shift toward red does not change transparency.
            Color burn = new Color(1f, 0.12f, 0.06f, baseColor.a);
            Color mixed = Color.Lerp(baseColor, burn, Mathf.Clamp01(danger * 1.15f));
            if (u < 0.75f) return mixed;
            float k = (u - 0.75f) / 0.25f;
            // The phase is 28 rad/s without a 2π factor, about 4.5 Hz. The white weight grows with
            // k and reaches 0.55..1.0 at u = 1, and lerping toward white also pulls alpha toward
            // 1.
            float s = 0.5f + 0.5f * Mathf.Sin(Time.time * 28f);
            return Color.Lerp(mixed, Color.white, k * (0.55f + 0.45f * s));
        }

        /// <summary>Mocne wahadło pierścienia w szarży.</summary>
        public static float ShatterRingPulse(float seed, float urgency01) {
            float u = Mathf.Clamp01(urgency01);
            // Idle ring returns a neutral 1.
            if (u < 0.001f) return 1f;
            float curved = EaseU2(u);
            float race = Mathf.Lerp(u, curved, 0.4f);
            float hz = Mathf.Lerp(0.9f, 7.5f, race);
            if (u >= 0.75f) hz = Mathf.Lerp(7.5f, 9.5f, (u - 0.75f) / 0.25f);
            float p = 0.5f + 0.5f * Mathf.Sin(Time.time * (Mathf.PI * 2f) * hz + seed);
            // Output range is 0.4..1.35.
            return Mathf.Lerp(0.4f, 1.35f, p);
        }

        public static Vector3 ShatterShakePos(float seed, float urgency01) {
            float u = Mathf.Clamp01(urgency01);
            if (u < 0.001f) return Vector3.zero;
            float curved = EaseU2(u);
            float race = Mathf.Lerp(u, curved, 0.4f);
            // Offset amplitude 0.04..0.22 and frequency 1.6..10 Hz both follow race, with no
            // top-quarter override.
            float amp = Mathf.Lerp(0.04f, 0.22f, race);
            float hz = Mathf.Lerp(1.6f, 10f, race);
            float t = Time.time;
            float x = Mathf.Sin(t * (Mathf.PI * 2f) * hz + seed) * amp;
            // Different frequency ratios and phase factors on each axis keep the three components
            // out of step, so the shake does not trace a straight line.
            float y = Mathf.Sin(t * (Mathf.PI * 2f) * hz * 1.31f + seed * 2.1f) * amp * 0.85f;
            float z = Mathf.Cos(t * (Mathf.PI * 2f) * hz * 0.87f + seed * 0.7f) * amp * 0.7f;
            return new Vector3(x, y, z);
        }

        public static Vector3 ShatterShakeRot(float seed, float urgency01) {
            float u = Mathf.Clamp01(urgency01);
            if (u < 0.001f) return Vector3.zero;
            float curved = EaseU2(u);
            float race = Mathf.Lerp(u, curved, 0.4f);
            // Angle amplitude runs 2..16, then is scaled per axis by 0.6, 1 and 0.5.
            float deg = Mathf.Lerp(2f, 16f, race);
            float hz = Mathf.Lerp(2f, 11f, race);
            float t = Time.time;
            return new Vector3(
                Mathf.Sin(t * (Mathf.PI * 2f) * hz + seed * 1.3f) * deg * 0.6f,
                Mathf.Sin(t * (Mathf.PI * 2f) * hz * 1.1f + seed) * deg,
                Mathf.Cos(t * (Mathf.PI * 2f) * hz * 0.9f + seed * 0.5f) * deg * 0.5f);
        }

        private static float EasedSigned(float seed, float hz) {
            // Maps the eased 0..1 value to -1..1.
            return Eased01(seed, hz) * 2f - 1f;
        }

        private static float Eased01(float seed, float hz) {
            // Frequency is floored at 0.05 Hz, so a zero or negative hz still oscillates.
            float s = Mathf.Sin(Time.time * (Mathf.PI * 2f) * Mathf.Max(0.05f, hz) + seed);
            float v = 0.5f + 0.5f * s;
            // Smooth-step (S-krzywa) — brak „wyrzucenia” w skrajach sinusoidy.
            return v * v * (3f - 2f * v);
        }
    }
}
