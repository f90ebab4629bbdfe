/*
 * Pure rules for the second Eihwaz carry level. Its price is the level 1 price times a multiplier,
 * and it can start only while level 1 runs with time left. It grants +300 carry for a duration no
 * shorter than the level 1 cap. Price, CanStart, Complete and Total make the decisions, while
 * Status, Done and TooLittle build one-line messages that format durations through
 * EihwazCarryRules.Dur, and SelfTest checks each rule.
 */
using System;
using MagiaRuniczna;

namespace RuneOfEihwaz
{
    // ============================================================
    //  CZYSTA LOGIKA DWUPOZIOMOWEGO EIHWAZU: drugi poziom kosztuje cenę
    //  poziomu 1 razy mnożnik (domyślnie x2) i daje łącznie +300 udźwigu.
    // ============================================================
    internal static class EihwazCarryLevel2Rules
    {
        internal const string Key = "EihwazUdzwigPoziom2MnoznikV1";
        internal const float DefaultMul = 2f;
        internal const float Bonus2 = 300f;

        /// <summary>
        /// True only for finite values, so NaN or infinite inputs fall to a default instead of
        /// reaching arithmetic or comparisons.
        /// </summary>
        static bool Ok(float v)
        {
            return !(float.IsNaN(v) || float.IsInfinity(v));
        }

        internal static float Price(float price1, float mul)
        {
            // A non-finite or near-zero multiplier gives price 0, which Complete treats as already
            // paid; a negative price1 is clamped to 0, and 150 at x2 gives 300.
            if (!Ok(price1) || !Ok(mul) || mul <= 0.0001f) return 0f;
            return Math.Max(0f, price1) * mul;
        }

        internal static bool CanStart(bool level1Running, float remaining,
            bool level2Running, float mul)
        {
            // Level 2 is an upgrade on a running level 1 with time left and cannot stack on
            // itself; the multiplier bounds match those in Price.
            return level1Running && remaining > 0f && !level2Running
                && Ok(mul) && mul > 0.0001f;
        }

        /// <summary>
        /// The 0.5 margin stops a value close to bonus1 from counting as level 2: 300 against 150
        /// passes, 150 against 150 does not.
        /// </summary>
        internal static bool IsLevel2(float addCarry, float bonus1)
        {
            // Poziom 1 = 150, poziom 2 = 300.
            return Ok(addCarry) && addCarry > bonus1 + 0.5f;
        }

        internal static bool Complete(float collected, float price2)
        {
            // A zero, negative or NaN price counts as complete with no flow; otherwise collected
            // may fall short of price2 by up to 0.0001, and NaN collected never completes.
            return !(price2 > 0.0001f) || (Ok(collected) && collected >= price2 - 0.0001f);
        }

        internal static float Total(float remaining, float cap1)
        {
            float r = Ok(remaining) && remaining > 0f ? remaining : 0f;
            // Level 2 lasts whichever is longer, the time left on level 1 or the level 1 cap,
            // using 180 s when cap1 is unusable: 20 s left with cap 180 gives 180, and 500 s left
            // gives 500.
            float c = Ok(cap1) && cap1 > 0f ? cap1 : 180f;
            return Math.Max(r, c);
        }

        internal static string Status(float collected, float price2, float total)
        {
            float c = Ok(collected) && collected > 0f ? collected : 0f;
            string ct = c < 10f ? c.ToString("0.0") : c.ToString("0");
            return "Eihwaz  •  poziom 2: udźwig +" + Bonus2.ToString("0")
                + " na " + EihwazCarryRules.Dur(total)
                + "  •  zebrano " + ct + " / " + price2.ToString("0")
                + " Y  •  trzymaj E (puścisz wcześniej = czas dla +150)";
        }

        internal static string Done(float total, float collected)
        {
            float c = Ok(collected) ? collected : 0f;
            return "Eihwaz: poziom 2 – +" + Bonus2.ToString("0") + " udźwigu na " + EihwazCarryRules.Dur(total)
                + " (z " + c.ToString("0.#") + " Y przepływu)";
        }

        internal static string TooLittle(float collected, float price2)
        {
            float c = Ok(collected) && collected > 0f ? collected : 0f;
            return "Za mało przepływu na poziom 2 udźwigu (zebrano " + c.ToString("0.#")
                + " z " + price2.ToString("0") + " Y)";
        }

        internal static bool SelfTest()
        {
            int t = 1;
            t &= (Price(150f, 2f) == Bonus2 && Price(150f, 0f) == 0f && Price(150f, -1f) == 0f && Price(150f, float.NaN) == 0f && Price(100f, 3f) == Bonus2) ? 1 : 0;
            t &= (CanStart(true, 50f, false, 2f) && !CanStart(false, 0f, false, 2f) && !CanStart(true, 0f, false, 2f) && !CanStart(true, 50f, true, 2f) && !CanStart(true, 50f, false, 0f)) ? 1 : 0;
            t &= (!IsLevel2(150f, 150f) && IsLevel2(Bonus2, 150f) && !IsLevel2(float.NaN, 150f)) ? 1 : 0;
            t &= (!Complete(299f, Bonus2) && Complete(Bonus2, Bonus2) && Complete(0f, 0f) && !Complete(float.NaN, Bonus2)) ? 1 : 0;
            t &= (Total(20f, 180f) == 180f && Total(500f, 180f) == 500f && Total(float.NaN, 180f) == 180f && Total(10f, 0f) == 180f) ? 1 : 0;
            string s = Status(45f, Bonus2, 180f);
            string d = Done(180f, Bonus2);
            t &= (s.Contains("poziom 2") && s.Contains("+300") && s.Contains("45 / 300 Y") && !s.Contains("\n") &&
                  d.Contains("poziom 2") && d.Contains("+300") && d.Contains("3 min") &&
                  TooLittle(40f, Bonus2).Contains("40 z 300 Y")) ? 1 : 0;
            return t == 1;
        }
    }
}
