/*
 * Pure rules for speeding up root growth inside a Jera circle. A configured multiplier is clamped
 * to 1..3, and non-finite values fall back to 1.5. The multiplier applies in full for intervals up
 * to 30 s and is diluted over longer gaps. ZoneWorks decides whether a zone time multiplier counts
 * as active. SelfTest returns the names of the failed checks separated by spaces, or an empty
 * string when all of them pass.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Jera: przyspieszenie korzeni w kręgu — mnożnik z konfiguracji, pełny w oknie MaxOkno,
    /// po dłuższej nieobecności rozcieńczany proporcjonalnie.</summary>
    internal static class JeranRootRules
    {
        internal const string OnKey = "JeranKorzeniePrzyspieszenieV1";
        internal const string MulKey = "JeranKorzenieMnoznikV1";
        internal const float MulDefault = 1.5f;
        internal const float MulMin = 1f;
        internal const float MulMax = 3f;
        internal const float MaxOkno = 30f;
        /// <summary>
        /// Must be strictly exceeded: 1.01 itself, 1, 0 and NaN all fail ZoneWorks.
        /// </summary>
        internal const float ZoneMulMin = 1.01f;

        internal static float Mul(float cfg)
        {
            // Non-finite values take the default rather than the nearest bound, so +∞ gives 1.5,
            // not 3.
            if (float.IsNaN(cfg) || float.IsInfinity(cfg)) return MulDefault;
            if (cfg < MulMin) return MulMin;
            if (cfg > MulMax) return MulMax;
            return cfg;
        }

        internal static bool ZoneWorks(float zoneTimeMul) => zoneTimeMul > ZoneMulMin;

        /// <summary>
        /// Returns the growth multiplier for one elapsed interval. A result of 1 means no speed-up:
        /// the feature is off, the spot is not covered, or the elapsed time is zero, negative or
        /// NaN.
        /// </summary>
        internal static float Factor(bool on, bool covered, float cfgMul, float elapsedSec)
        {
            if (!on || !covered) return 1f;
            if (float.IsNaN(elapsedSec) || elapsedSec <= 0f) return 1f;
            float mul = Mul(cfgMul);
            if (elapsedSec <= MaxOkno) return mul;
            // A long gap gets the boost only for 30 s of it. With mul 1.5 and 60 s, share is 0.5
            // and the result is 1.25. With mul 2 and 90 s, the result is 1 + 1/3 ≈ 1.3333.
            float share = MaxOkno / elapsedSec;
            return 1f + (mul - 1f) * share;
        }

        internal static string SelfTest()
        {
            string bad = "";
            Action<bool, string> check = (ok, n) => { if (!ok) bad = bad + n + " "; };
            check(Mul(MulDefault) == MulDefault && Mul(2f) == 2f && Mul(1f) == 1f && Mul(3f) == 3f, "mul");
            check(Mul(0.5f) == 1f && Mul(-4f) == 1f && Mul(9f) == 3f, "mulclamp");
            check(Mul(float.NaN) == MulDefault && Mul(float.PositiveInfinity) == MulDefault && Mul(float.NegativeInfinity) == MulDefault, "mulnan");
            check(Factor(true, true, MulDefault, 10f) == MulDefault && Factor(true, true, MulDefault, MaxOkno) == MulDefault, "takt");
            check(Factor(false, true, MulDefault, 10f) == 1f && Factor(true, false, MulDefault, 10f) == 1f, "wylaczone");
            check(Factor(true, true, MulDefault, 0f) == 1f && Factor(true, true, MulDefault, -3f) == 1f && Factor(true, true, MulDefault, float.NaN) == 1f, "czas");
            check(Math.Abs(Factor(true, true, MulDefault, 60f) - 1.25f) < 1e-05f && Math.Abs(Factor(true, true, 2f, 90f) - 1.3333334f) < 1e-05f, "dlugaNieobecnosc");
            check(Factor(true, true, 1f, 10f) == 1f && Factor(true, true, 3f, 10f) == 3f, "skrajne");
            check(ZoneWorks(MulDefault) && ZoneWorks(18f) && !ZoneWorks(1f) && !ZoneWorks(ZoneMulMin) && !ZoneWorks(0f) && !ZoneWorks(float.NaN), "krag");
            float growth = 20000f;
            // Growth time is divided by the factor: 20000 / 1.5 ≈ 13333.33.
            float faster = growth / Factor(true, true, MulDefault, 10f);
            check(Math.Abs(growth - 20000f) < 1f && Math.Abs(faster - 13333.333f) < 1f, "tempo");
            return bad;
        }
    }
}
