/*
 * Colour rules kept as plain arithmetic with no Unity types, so the other classes and the
 * self-tests share one source. They cover clamping colour numbers, unpacking the palette into RGB
 * floats, and the brightness and light factors with their clamps. They also decide whether the
 * exact-colour switch overrides the legacy shape values. OkLab computes a perceptual lightness
 * that only the self-checks use, to keep the palette entries close in lightness.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaRuneColorRules
    {
        /// <summary>
        /// White and Grey are the two neutral numbers. They are excluded from whitening toward
        /// white.
        /// </summary>
        internal const int Count = 10, White = 9, Grey = 10;

        internal const float DefaultMarkBright = 0.12f, DefaultMarkLight = 1.2f, DefaultRest = 0.62f;

        internal const float DefaultTrailCore = 0.30f;

        internal const string ExactKey = "ZnakiBarwaDokladnaV1";

        internal const float ExactLine = 1f;

        /// <summary>
        /// One packed 0xRRGGBB value per colour number, so number n reads index n-1.
        /// </summary>
        internal static readonly int[] Hex = {
            0xFF726B,
            0xFA8927,
            0xD3AD1B,
            0x3BCA60,
            0x26C0CF,
            0x8394FE,
            0xC175FC,
            0xFA66BA,
            0xD8D8D8,
            0x8C8C8C
        };

        /// <summary>
        /// Clamp maps out-of-range numbers to the nearest end, while Valid rejects them. Clamp(-3)
        /// is 0 and Clamp(99) is 10.
        /// </summary>
        internal static int Clamp(int n) { return n < 0 ? 0 : (n > Count ? Count : n); }

        internal static bool Valid(int n) { return n >= 0 && n <= Count; }

        internal static bool Neutral(int n) { return n == White || n == Grey; }

        internal static void Rgb(int n, out float r, out float g, out float b)
        {
            n = Clamp(n);
            // Number 0 has no table entry and yields pure white.
            if (n == 0) { r = g = b = 1f; return; }
            // The packed value is unpacked one byte per channel. For example, 0x102030 gives r =
            // 16/255 ≈ 0.063, g = 32/255 and b = 48/255.
            int h = Hex[n - 1];
            r = ((h >> 16) & 255) / 255f;
            g = ((h >> 8) & 255) / 255f;
            b = (h & 255) / 255f;
        }

        internal static float Bright(int n, float cfg)
        {
            // Whitening is 0 for number 0 and for neutral colours. Otherwise the setting is
            // clamped to 0..1.
            return n > 0 && !Neutral(n) ? Math.Max(0f, Math.Min(1f, cfg)) : 0f;
        }

        internal static float RestMul(bool marked, float cfgRest)
        {
            return marked ? 1f : Math.Max(0.2f, Math.Min(1f, cfgRest));
        }

        internal static float LightMul(bool marked, float cfgLight, float cfgRest)
        {
            return marked ? Math.Max(0.5f, cfgLight) : Math.Max(0.2f, Math.Min(1f, cfgRest));
        }

        /// <summary>
        /// The exact-colour override applies only when the switch is on and a real colour 1..Count
        /// is chosen. In that case ShapeBright drops whitening to 0 and ShapeLineMul forces full
        /// line opacity. Otherwise both pass the legacy value through unchanged.
        /// </summary>
        internal static bool ExactApplies(int colorNo, bool key)
        {
            return key && colorNo > 0 && colorNo <= Count;
        }

        internal static float ShapeBright(int colorNo, bool key, float legacy)
        {
            return ExactApplies(colorNo, key) ? 0f : legacy;
        }

        internal static float ShapeLineMul(int colorNo, bool key, float legacy)
        {
            return ExactApplies(colorNo, key) ? ExactLine : legacy;
        }

        /// <summary>
        /// Standard sRGB transfer curve from encoded channel to linear light.
        /// </summary>
        static double Lin(double c) { return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }

        /// <summary>
        /// Returns the L (lightness) component of OKLab. Because Rgb clamps, number 0 is measured
        /// as white. For white all linear channels are 1, l, m and s are about 1, their cube roots
        /// are 1, and L ≈ 0.2105 + 0.7936 − 0.0041 ≈ 1.0.
        /// </summary>
        internal static double OkLab(int n)
        {
            float r, g, b;
            Rgb(n, out r, out g, out b);
            double lr = Lin(r), lg = Lin(g), lb = Lin(b);
            double l = 0.4122214708 * lr + 0.5363325363 * lg + 0.0514459929 * lb;
            double m = 0.2119034982 * lr + 0.6806995451 * lg + 0.1073969566 * lb;
            double s = 0.0883024619 * lr + 0.2817188376 * lg + 0.6299787005 * lb;
            double cl = Math.Pow(l, 1.0 / 3.0), cm = Math.Pow(m, 1.0 / 3.0), cs = Math.Pow(s, 1.0 / 3.0);
            return 0.2104542553 * cl + 0.7936177850 * cm - 0.0040720468 * cs;
        }

        /// <summary>
        /// Sweeps numbers from -2 to Count+2 against several legacy values. It checks that only
        /// 1..Count with the switch on is overridden, and that everything else passes through
        /// exactly.
        /// </summary>
        internal static bool ExactSmoke()
        {
            bool ok = true;
            foreach (float cfg in new float[] { 0f, 0.042f, DefaultMarkBright, 0.450f, DefaultRest, 0.806f, 0.936f })
            {
                for (int n = -2; n <= Count + 2; n++)
                {
                    bool exact = n >= 1 && n <= Count;
                    ok &= ExactApplies(n, true) == exact && !ExactApplies(n, false);
                    ok &= ShapeBright(n, true, cfg) == (exact ? 0f : cfg);
                    ok &= ShapeBright(n, false, cfg) == cfg;
                    ok &= ShapeLineMul(n, true, cfg) == (exact ? ExactLine : cfg);
                    ok &= ShapeLineMul(n, false, cfg) == cfg;
                }
            }
            return ok;
        }

        /// <summary>
        /// Requires Count distinct palette entries and entries 1..8 within a narrow 0.69–0.77
        /// lightness band. White must be lighter than entry 1 but below 0.93, and Grey darker than
        /// entry 1. It also checks the clamp, neutral and multiplier rules.
        /// </summary>
        internal static bool Smoke()
        {
            bool ok = Hex.Length == Count;
            for (int i = 0; i < Count; i++)
                for (int j = i + 1; j < Count; j++) ok &= Hex[i] != Hex[j];
            for (int i = 1; i <= 8; i++)
            {
                double t = OkLab(i);
                ok &= t >= 0.69 && t <= 0.77;
            }
            ok &= OkLab(White) > OkLab(1) && OkLab(Grey) < OkLab(1) && OkLab(White) < 0.93;
            ok &= Clamp(-3) == 0 && Clamp(99) == Count && Clamp(5) == 5 && Valid(0) && Valid(Count) && !Valid(Count + 1) && !Valid(-1);
            ok &= Neutral(White) && Neutral(Grey) && !Neutral(3) && !Neutral(0);
            ok &= Bright(3, DefaultMarkBright) == DefaultMarkBright && Bright(White, DefaultMarkBright) == 0f && Bright(Grey, DefaultMarkBright) == 0f && Bright(0, DefaultMarkBright) == 0f;
            ok &= RestMul(false, DefaultRest) < RestMul(true, DefaultRest);
            ok &= Math.Abs(RestMul(true, DefaultRest) - 1f) < 1e-6f;
            ok &= LightMul(true, DefaultMarkLight, DefaultRest) > LightMul(false, DefaultMarkLight, DefaultRest);
            { float r, g, b; Rgb(1, out r, out g, out b); ok &= Math.Abs(r - 1f) < 0.01f && Math.Abs(g - 0.4471f) < 0.01f && Math.Abs(b - 0.4196f) < 0.01f; }
            ok &= ExactSmoke();
            return ok;
        }
    }
}
