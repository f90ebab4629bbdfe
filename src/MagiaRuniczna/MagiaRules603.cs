/*
 * Computes the carry and health bonus of the Uruz armour set from how many parts are worn, and
 * builds the two-line tooltip showing the per-part value and the worn total. Both bonuses clamp
 * the part count to 0..4. SelfTest checks these figures and the matching entries in
 * MagiaEnchantFxRules.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// 603 · Urok Uruz:
    /// każda część zestawu daje 100 udźwigu i 25 zdrowia,
    /// liczone najwyżej z czterech części.
    /// </summary>
    public static class MagiaRules603
    {
        /// <summary>
        /// Carry added by each counted part, so four or more parts give 400.
        /// </summary>
        public const float UruzCarryPerPart = 100f;
        /// <summary>
        /// Health added by each counted part, so four or more parts give 100.
        /// </summary>
        public const float UruzHpPerPart = 25f;

        public static float UruzCarry(int parts)
        {
            // The count is clamped to 0..4 before scaling: 6 parts give 400, -1 gives 0.
            return UruzCarryPerPart * Math.Max(0, Math.Min(4, parts));
        }

        public static float UruzHp(int parts)
        {
            // Same clamp as UruzCarry: 1 part gives 25, 4 or more give 100, 0 or fewer give 0.
            return UruzHpPerPart * Math.Max(0, Math.Min(4, parts));
        }

        public static string UruzTipLine(int wornParts)
        {
            // The per-part value is always the full constant, while the totals use the clamped
            // count; the shown part count is only floored at 0, so 6 worn parts print "części: 6 z
            // 4" next to a total of 400.
            return "Udźwig: +" + UruzCarryPerPart.ToString("0")
                + " z tej części · razem z założonych: +"
                + UruzCarry(wornParts).ToString("0")
                + " (części: " + Math.Max(0, wornParts) + " z " + 4 + ")\n"
                + "Zdrowie: +" + UruzHpPerPart.ToString("0")
                + " z tej części · razem z założonych: +"
                + UruzHp(wornParts).ToString("0");
        }

        internal static bool SelfTest(out string detail)
        {
            // Covers both clamp ends, a sum of three part values through
            // MagiaEnchantFxRules.PartsCarry (300), the tooltip totals for 3 parts (+300 and +75),
            // and the "uruz.zbroja.sila_tura" effect giving 9.375, 15.625 and 25 at levels 1, 2
            // and 3.
            bool ok =
                UruzCarry(0) == 0f &&
                UruzCarry(1) == UruzCarryPerPart &&
                UruzCarry(2) == UruzCarryPerPart * 2f &&
                UruzCarry(4) == UruzCarryPerPart * 4f &&
                UruzCarry(6) == UruzCarryPerPart * 4f &&
                UruzHp(1) == UruzHpPerPart &&
                UruzHp(4) == UruzCarryPerPart &&
                UruzHp(6) == UruzCarryPerPart &&
                UruzHp(0) == 0f &&
                MagiaEnchantFxRules.PartsCarry(
                    new System.Collections.Generic.List<float>
                        { UruzCarryPerPart, UruzCarryPerPart, UruzCarryPerPart }) ==
                    UruzCarryPerPart * 3f &&
                UruzTipLine(3).Contains("razem z założonych: +300") &&
                UruzTipLine(3).Contains("razem z założonych: +75") &&
                MagiaEnchantFxRules.Find("uruz.zbroja.sila_tura") != null &&
                MagiaEnchantFxRules.Find("uruz.zbroja.sila_tura").Val(3) == UruzHpPerPart &&
                MagiaEnchantFxRules.Find("uruz.zbroja.sila_tura").Val(1) == 9.375f &&
                MagiaEnchantFxRules.Find("uruz.zbroja.sila_tura").Val(2) == 15.625f;
            // On success detail carries the full rule summary; on failure only a short label
            // naming the checked rule.
            detail = ok
                ? "zbroja Uruz: +100 udźwigu za każdą część (4 części = +400, limit zaklęć 500), +25 zdrowia za każdą część (4 = +100; P1/P2/P3 = 9,375/15,625/25)"
                : "udźwig Uruz za część";
            return ok;
        }
    }
}
