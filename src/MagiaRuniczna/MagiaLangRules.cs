/*
 * Holds the pure language rules: parsing the configured mode, deciding English from the mode and
 * the game's language, cycling modes, and checking the MagiaLangTexts dictionary. None of it
 * touches game state, so SelfTest569 can verify it with plain strings.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Przełącznik języka i integralność słownika — sama reguła, suchy tekst, bez Valheima.
    /// </summary>
    public static class MagiaLangRules
    {
        public const string Key = "JezykModaV1";
        public const string Section = "0 - Język / Language";
        public enum Mode { Auto, PL, EN }
        /// <summary>
        /// The order must match the Mode enum, because Name indexes this array by the enum value.
        /// </summary>
        public static readonly string[] Values = { "Auto", "PL", "EN" };

        /// <summary>Odczytuje tryb z tekstu; nieznane lub puste → Auto.</summary>
        public static Mode Parse(string s)
        {
            // Null becomes empty, and trimming plus upper-casing makes " en " parse as EN.
            switch ((s ?? "").Trim().ToUpperInvariant())
            {
                case "PL": return Mode.PL;
                case "EN": return Mode.EN;
                default: return Mode.Auto;
            }
        }

        /// <summary>Auto: wszystko poza polskim językiem gry odpowiada angielskiemu.</summary>
        public static bool English(Mode m, string gameLanguage)
        {
            if (m == Mode.PL) return false;
            if (m == Mode.EN) return true;
            // Only "Polish", ignoring case and spaces, selects Polish in Auto; null, empty or any
            // other language selects English.
            return !string.Equals((gameLanguage ?? "").Trim(), "Polish", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Auto→PL→EN→Auto.</summary>
        public static Mode Next(Mode m)
        {
            // Cycle: Auto to PL, PL to EN, EN back to Auto.
            switch (m)
            {
                case Mode.PL: return Mode.EN;
                case Mode.Auto: return Mode.PL;
                default: return Mode.Auto;
            }
        }
        public static string Name(Mode m) => Values[(int)m];

        /// <summary>Każdy wpis ma trzy niepuste pola; pierwsze i drugie pole bez powtórek.</summary>
        public static bool TableOk(string[][] e, out string bad)
        {
            // Set a tracks first fields and b second fields; third fields may repeat.
            HashSet<string> a = new HashSet<string>(), b = new HashSet<string>();
            foreach (var p in e)
            {
                // Reports the entry's first field, or "?" when the entry is null or empty.
                if (p == null || p.Length != 3 || string.IsNullOrEmpty(p[0]) || string.IsNullOrEmpty(p[1]) || string.IsNullOrEmpty(p[2]))
                { bad = p != null && p.Length > 0 ? p[0] : "?"; return false; }
                // A duplicate first or second field stops the check at the first repeat found.
                if (!a.Add(p[0]) || !b.Add(p[1])) { bad = "powtórka " + p[0]; return false; }
            }
            // An empty table passes.
            bad = null;
            return true;
        }

        /// <summary>Samosprawdzenie reguł języka i słownika.</summary>
        public static bool SelfTest569(out string detail)
        {
            // Checks Auto with Polish, English, German and null, and that PL and EN override the
            // game language.
            if (English(Mode.Auto, "Polish") || !English(Mode.Auto, "English") || !English(Mode.Auto, "German")
                || !English(Mode.Auto, null) || English(Mode.PL, "English") || !English(Mode.EN, "Polish"))
            { detail = "Auto: Polish → PL, inne → EN; PL/EN wymuszone"; return false; }
            if (Parse("en") != Mode.EN || Parse("PL") != Mode.PL || Parse("cokolwiek") != Mode.Auto
                || Next(Mode.Auto) != Mode.PL || Next(Mode.PL) != Mode.EN || Next(Mode.EN) != Mode.Auto)
            { detail = "przełącznik Auto → PL → EN"; return false; }
            // The dictionary check runs last, after the mode rules pass.
            if (!TableOk(MagiaLangTexts.Entries, out string bad)) { detail = "słownik: " + bad; return false; }
            detail = "język: Auto/PL/EN, słownik " + MagiaLangTexts.Entries.Length + " wpisów";
            return true;
        }
    }
}
