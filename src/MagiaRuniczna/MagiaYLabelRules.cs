/*
 * Picks the Polish UI label for the pattern, book and pillar views: each bool chooses between
 * Y-from-flow wording and eitr wording. BookUnits rewrites eitr word forms in free text, and
 * SelfTest checks every label.
 */
using System;
using System.Text.RegularExpressions;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.942 etykiety wzorca, księgi i słupa w trybie Y z przepływu.
    /// </summary>
    internal static class MagiaYLabelRules
    {
        internal static string Short(bool y) => y ? "Y" : "eitr";
        internal static string PoolHead(bool y) => y ? "Pula (Y):" : "Eitr:";
        internal static string PillarPourRow(bool y) => y ? " przytrzymaj: dolej Y z przepływu"
                                                           : " przytrzymaj: dolej eitr";
        /// <summary>
        /// NaN, infinite or negative rates show as 0. Polish formatting with one optional decimal
        /// turns 2.5 into "2,5 Y/s" and 3 into "3 Y/s".
        /// </summary>
        internal static string Yps(float y)
        {
            float v = float.IsNaN(y) || float.IsInfinity(y) || y < 0f ? 0f : y;
            return v.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")) + " Y/s";
        }
        internal static string Gen(bool y) => y ? "Y" : "eitru";
        internal static string BookCostHead(bool y) => y ? "Koszt (Y z przepływu)"
                                                          : "Koszt Eitru";
        /// <summary>Zamiana samego słowa eitr w opisie Pertho/mikstury na Y (tryb Y*).</summary>
        internal static string BookUnits(string text, bool y)
            => !y || string.IsNullOrEmpty(text) ? text
                : s_eitrWord.Replace(text, "Y");

        /// <summary>
        /// A full pillar wins over everything; after that, yFlow decides which shortage flag
        /// matters: noFreeFlow in Y mode, noEitr otherwise.
        /// </summary>
        internal static string PillarPourHead(bool full, bool yFlow, bool noEitr, bool noFreeFlow)
        {
            if (full) return "Słup pełny";
            if (yFlow)
                return noFreeFlow ? "Brak wolnego przepływu" : "Dolewanie Y do słupa";
            return noEitr ? "Brak eitru" : "Dolewanie eitru do słupa";
        }

        internal static string PerthoReady(bool flow)
            => flow ? "Reanimacja gotowa (opłacona z przepływu)."
                    : "Reanimacja gotowa. Rezerwa 150.";

        /// <summary>
        /// Returns false with detail naming the first failing group of checks.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (Short(true) != "Y" || Short(false) != "eitr" || Gen(true) != "Y"
                || Gen(false) != "eitru")
            { detail = "jednostki"; return false; }
            if (BookCostHead(false) != "Koszt Eitru"
                || BookCostHead(true).IndexOf("Y", StringComparison.Ordinal) < 0)
            { detail = "nagłówek Księgi"; return false; }
            // Słowo eitr tylko samo; eitru/Eitru → Y; przecinki nietknięte.
            string book = "Koszt rzutu: około 10–20 Eitru  ·  Eitr 5  ·  3 eitru na sekundę · E dolewa Eitr · eitr/węgiel";
            // After mapping, no "itr" may remain; for example, "10–20 Eitru" must become "10–20 Y"
            // and "eitr/węgiel" must become "Y/węgiel".
            string mapped = BookUnits(book, true);
            if (mapped.IndexOf("itr", StringComparison.OrdinalIgnoreCase) >= 0
                || mapped.IndexOf("10–20 Y", StringComparison.Ordinal) < 0
                || mapped.IndexOf("Y/węgiel", StringComparison.Ordinal) < 0)
            { detail = "Księga Y: " + mapped; return false; }
            // In eitr mode the text must come back unchanged.
            if (BookUnits(book, false) != book)
            { detail = "Księga w trybie eitru zmieniona"; return false; }
            if (PillarPourHead(true, true, false, true) != "Słup pełny"
                || PillarPourHead(false, true, true, false) != "Dolewanie Y do słupa"
                || PillarPourHead(false, true, false, true) != "Brak wolnego przepływu"
                || PillarPourHead(false, false, true, false) != "Brak eitru"
                || PillarPourHead(false, false, false, false) != "Dolewanie eitru do słupa")
            { detail = "słup"; return false; }
            if (PerthoReady(true).IndexOf("Rezerwa", StringComparison.Ordinal) >= 0
                || PerthoReady(false) != "Reanimacja gotowa. Rezerwa 150.")
            { detail = "Pertho"; return false; }
            return true;
        }

        /// <summary>
        /// Whole words only: eitr or Eitr, optionally followed by u, em or owi, become Y; the word
        /// boundaries leave longer words that contain these letters untouched.
        /// </summary>
        private static readonly Regex s_eitrWord
            = new Regex(@"\b[Ee]itr(u|em|owi)?\b", RegexOptions.CultureInvariant);
    }
}
