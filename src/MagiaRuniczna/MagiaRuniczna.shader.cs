/*
 * Holds static rules for how materials look. These cover which materials are skipped by name,
 * which look like crystal, how emission is capped, and how gold colours get albedo, emission and a
 * 24-bit key. Quantize reduces a colour list to a small palette with farthest-point seeding and
 * k-means. The other helpers give size-fit factors, crystal target sizes and lamp light range.
 * None of it touches engine objects; callers pass plain numbers and strings.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Filtr materiałów i górna granica emisji.
    internal static class MagiaShader951Rules
    {
        internal const float EmissionMax = 0.45f;

        /// <summary>
        /// string.Contains is ordinal and case-sensitive, so both names must already be lowercase
        /// and non-null to match.
        /// </summary>
        internal static bool Rejected(string matLower, string shaderLower)
        {
            if (matLower.Contains("snow") || shaderLower.Contains("snow")) return true;
            if (shaderLower.Contains("internalerror") || shaderLower.Contains("hidden/")) return true;
            return false;
        }

        internal static bool LooksCrystal(string matLower)
            => matLower.Contains("crystal") || matLower.Contains("glass") ||
               matLower.Contains("krysztal");

        /// <summary>
        /// Scales all three channels by one factor so the brightest equals 0.45, keeping their
        /// ratio; e.g. (0.9, 0.45, 0) is scaled by 0.5 to (0.45, 0.225, 0). Negative results become
        /// 0.
        /// </summary>
        internal static float[] ClampEmission(float r, float g, float b)
        {
            float max = System.Math.Max(r, System.Math.Max(g, b));
            float scale = max > EmissionMax ? EmissionMax / max : 1f;
            return new[] { System.Math.Max(0f, r * scale), System.Math.Max(0f, g * scale), System.Math.Max(0f, b * scale) };
        }
    }

    internal static class MagiaKragLook951Rules
    {
        internal const int SideColors = 8;
        internal const int FitColors = 4;
        internal const float PlateTone = 0.82f;
        internal const float LineHeatScale = 0.55f;

        /// <summary>
        /// Red must exceed blue by more than 0.3 and be above 0.4; (0.8, 0.6, 0.3) passes, while
        /// (0.8, 0.8, 0.8) does not.
        /// </summary>
        internal static bool IsGold(float r, float g, float b)
            => r - b > 0.3f && r > 0.4f;

        internal static float[] Albedo(float r, float g, float b, float gain)
            => new[] { Clamp01(r * gain), Clamp01(g * gain), Clamp01(b * gain) };

        /// <summary>
        /// Non-gold colours get zero emission; gold glows at 7 % of its own colour.
        /// </summary>
        internal static float[] Emission(float r, float g, float b)
        {
            if (!IsGold(r, g, b)) return new float[3];
            return new[] { r * 0.07f, g * 0.07f, b * 0.07f };
        }

        /// <summary>
        /// Rounds each clamped channel to 0–255 and packs it into 24 bits; (1, 0.5, 0) gives 255,
        /// 128, 0, or 0xFF8000.
        /// </summary>
        internal static int Key(float r, float g, float b)
        {
            int R = (int)(Clamp01(r) * 255f + 0.5f);
            int G = (int)(Clamp01(g) * 255f + 0.5f);
            int B = (int)(Clamp01(b) * 255f + 0.5f);
            return (R << 16) | (G << 8) | B;
        }

        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        /// <summary>
        /// Kwantyzacja kolorów: paleta startuje od najdalszych punktów, potem 12 przebiegów
        /// k-średnich. rgb = 3 wartości na piksel; wynik to indeks palety dla każdego piksela.
        /// </summary>
        internal static int[] Quantize(float[] rgb, int k, out float[] palette)
        {
            int n = rgb.Length / 3;
            int[] idx = new int[n];
            if (n == 0) { palette = new float[0]; return idx; }

            // Seeded from the first pixel; rgb must have at least three values per pixel, and any
            // leftover values are ignored.
            var pal = new System.Collections.Generic.List<float[]> { new[] { rgb[0], rgb[1], rgb[2] } };
            var dist = new float[n];
            for (int i = 0; i < n; i++) dist[i] = float.MaxValue;
            // Each pass updates every pixel's distance to its nearest chosen colour and adds the
            // farthest pixel. It stops early once all pixels lie within 1e-5, so the palette can
            // hold fewer than k colours; k ≤ 1 keeps only the seed.
            while (pal.Count < k)
            {
                var lastC = pal[pal.Count - 1];
                int far = -1; float farD = 1e-5f;
                for (int i = 0; i < n; i++)
                {
                    float d = D2(rgb, i, lastC);
                    if (d < dist[i]) dist[i] = d;
                    if (dist[i] > farD) { farD = dist[i]; far = i; }
                }
                if (far < 0) break;
                pal.Add(new[] { rgb[far * 3], rgb[far * 3 + 1], rgb[far * 3 + 2] });
            }
            int got = pal.Count;
            // Twelve fixed rounds assign each pixel to its nearest colour, then move each colour
            // to its cluster's mean; a colour with no pixels keeps its place.
            for (int it = 0; it < 12; it++)
            {
                var sum = new double[got * 3];
                var cnt = new int[got];
                for (int i = 0; i < n; i++)
                {
                    int best = 0; float bd = float.MaxValue;
                    for (int c = 0; c < got; c++)
                    {
                        float d = D2(rgb, i, pal[c]);
                        if (d < bd) { bd = d; best = c; }
                    }
                    idx[i] = best; cnt[best]++;
                    sum[best * 3] += rgb[i * 3]; sum[best * 3 + 1] += rgb[i * 3 + 1]; sum[best * 3 + 2] += rgb[i * 3 + 2];
                }
                for (int c = 0; c < got; c++)
                    if (cnt[c] > 0)
                        pal[c] = new[] { (float)(sum[c * 3] / cnt[c]), (float)(sum[c * 3 + 1] / cnt[c]), (float)(sum[c * 3 + 2] / cnt[c]) };
            }
            palette = new float[got * 3];
            for (int c = 0; c < got; c++) { palette[c * 3] = pal[c][0]; palette[c * 3 + 1] = pal[c][1]; palette[c * 3 + 2] = pal[c][2]; }
            return idx;
        }

        private static float D2(float[] rgb, int i, float[] c)
        {
            float dr = rgb[i * 3] - c[0], dg = rgb[i * 3 + 1] - c[1], db = rgb[i * 3 + 2] - c[2];
            // The blue difference counts double in the squared distance.
            return dr * dr + dg * dg + db * db * 2f;
        }
    }

    internal static class MagiaFit951Rules
    {
        internal static float Factor(float now, float target)
        {
            // Returns target / now clamped to 0.02–50, or 1 when the current size is near zero or
            // the target is not positive; e.g. now 0.25 and target 1.148 give 4.592.
            if (now < 0.0001f || target <= 0f) return 1f;
            float f = target / now;
            return System.Math.Max(0.02f, System.Math.Min(50f, f));
        }
    }

    internal static class MagiaKrysztal951Rules
    {
        internal const float LampH = 0.41f;

        internal static float TargetM(MagiaKrysztaly944Rules.Shape s)
        {
            switch (s)
            {
                case MagiaKrysztaly944Rules.Shape.Pojedynczy: return 0.5125f;
                case MagiaKrysztaly944Rules.Shape.Kepa: return 0.533f;
                case MagiaKrysztaly944Rules.Shape.Duzy: return 1.148f;
                case MagiaKrysztaly944Rules.Shape.Geoda: return 0.69289994f;
                case MagiaKrysztaly944Rules.Shape.MalaGeoda: return 0.533f;
                // Shapes not listed here, such as Glaz, take 0.66625.
                default: return 0.66625f;
            }
        }

        // Geoda, mała geoda i głaz mierzone największym wymiarem.
        internal static bool UseMaxDim(MagiaKrysztaly944Rules.Shape s)
            => s == MagiaKrysztaly944Rules.Shape.Geoda ||
               s == MagiaKrysztaly944Rules.Shape.MalaGeoda ||
               s == MagiaKrysztaly944Rules.Shape.Glaz;

        internal const float GlassEmission = 0.22f;

        internal const float LightK = 0.45f;
        internal const float Glow4155K = 0.3f;

        /// <summary>
        /// Grows linearly with scale; sc = 1 gives 3.0 and sc = 0 gives 2.2.
        /// </summary>
        internal static float LightRange(float sc) => 2.2f + 0.8f * sc;
    }
}
