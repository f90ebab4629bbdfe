/*
 * Classifies building material names into families, surface kinds, glow kinds, stone tints and hue
 * offsets. Each lookup first passes the name through Clean, so a numbered copy such as
 * "Basalt.001" is treated as "Basalt" and callers may pass raw names. The first matching test in
 * each method's fixed order decides the answer, so reordering the checks changes the result for
 * names that match several tests.
 */
using System;

namespace MagiaRuniczna
{
    #region MagiaBudowle972Mats

    // Materialy Budowli 972: klasyfikacja, barwy kamienia, powierzchnie i poswiata.
    internal static class MagiaBudowle972Mats
    {
        /// <summary>
        /// Glow categories returned by GlowKind; GlowNone is the fallback for any name that matches
        /// nothing.
        /// </summary>
        internal const int GlowNone = 0;
        internal const int GlowRune = 1;
        internal const int GlowLight = 2;
        internal const int GlowSteady = 3;

        internal enum Fam { GrafitStone, GrafitVein, FioletGrain, FioletBark, JotunWood, Rune, Flat }

        /// <summary>
        /// Names that Family reports as GrafitStone; this list is checked before every other
        /// family.
        /// </summary>
        private static readonly string[] s_stone = new[] {
            "GrafitStone", "Menhir0", "Menhir1", "Menhir2", "Menhir3", "Basalt",
            "AirStone", "Pebble", "Soil", "CairnStone", "CairnStone2", "RdzenZiemi",
            "BasinStone", "WaterStone" };

        /// <summary>
        /// Strips the suffix from the last dot when a digit follows it: "Soil.12" becomes "Soil",
        /// while ".5" (dot at index 0) and "Soil." stay unchanged; null becomes an empty string.
        /// </summary>
        internal static string Clean(string n)
        {
            n = n ?? "";
            int i = n.LastIndexOf('.');
            if (i > 0 && i < n.Length - 1 && char.IsDigit(n[i + 1])) n = n.Substring(0, i);
            return n;
        }

        internal static Fam Family(string name)
        {
            string n = Clean(name);
            if (Array.IndexOf(s_stone, n) >= 0) return Fam.GrafitStone;
            if (n == "GrafitVein") return Fam.GrafitVein;
            if (n == "FioletGrain") return Fam.FioletGrain;
            if (n == "FioletBark") return Fam.FioletBark;
            if (IsJotunWood(n)) return Fam.JotunWood;
            if (n == "RuneSilver") return Fam.Rune;
            return Fam.Flat;
        }

        internal static bool IsJotunWood(string name)
        {
            string n = Clean(name);
            return n == "JotunWood" || n == "JotunShingle" || n == "JotunShimmer";
        }

        /// <summary>
        /// Returns a new RGB triple for the tinted stones, or null for any other name, including
        /// the other names in the stone list.
        /// </summary>
        internal static float[] StoneTint(string name)
        {
            switch (Clean(name))
            {
                case "Basalt": return new[] { 0.55f, 0.52f, 0.52f };
                case "Soil": return new[] { 0.50f, 0.40f, 0.30f };
                case "RdzenZiemi": return new[] { 0.62f, 0.58f, 0.46f };
                case "CairnStone2": return new[] { 0.80f, 0.82f, 0.78f };
                case "WaterStone":
                case "BasinStone": return new[] { 0.85f, 0.90f, 1f };
            }
            return null;
        }

        internal static bool IsMetal(string name)
        {
            string n = Clean(name);
            return n == "IronDark" || n == "BlackMetal" || n == "Bronze";
        }

        /// <summary>
        /// Returns 0, 1, 2 or 3. The metal test runs before the "Dark" substring test, so
        /// "IronDark" gives 0, not 2. "Dark" and "Tar" are tested before "Wood", so a name
        /// containing both "Dark" and "Wood" gives 2. Unmatched names also give 0.
        /// </summary>
        internal static int SurfaceKind(string name)
        {
            string n = Clean(name);
            if (IsMetal(n)) return 0;
            if (n == "CarvingShadow") return 1;
            if (n.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Tar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n == "FioletBark") return 2;
            if (n.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Plank", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Shingle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Rope", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n == "FioletGrain" || n == "FioletEnd" || n == "JotunEnd") return 3;
            return 0;
        }

        internal static bool HideInsideShrine(string name)
        {
            string n = Clean(name);
            return n == "IskraBurzy" || n == "Arc" || n == "Pebble" || n == "AirRune";
        }

        internal static int GlowKind(string name)
        {
            string n = Clean(name);
            // The rune test runs first, so "AirRune", which ends in "Rune", is GlowRune.
            if (n == "RuneSilver" || n.EndsWith("Rune", StringComparison.Ordinal) ||
                n.StartsWith("Rune_", StringComparison.Ordinal)) return GlowRune;
            if (n.StartsWith("Crystal_", StringComparison.Ordinal) || n.StartsWith("Flame_", StringComparison.Ordinal) ||
                n.StartsWith("FlameJ", StringComparison.Ordinal) || n.StartsWith("Pane_", StringComparison.Ordinal)) return GlowLight;
            if (n == "Coal" || n == "ZarzacyRdzen" || n == "IskraBurzy" || n == "Arc" ||
                n == "LodoweSerce" || n == "Ice" || n == "GeodeGlow") return GlowSteady;
            return GlowNone;
        }

        internal static float HueOffset(string name)
        {
            string n = Clean(name);
            // A name made of exactly "FlameJ" plus one digit maps that digit to sixths: "FlameJ3"
            // gives 3/6 = 0.5, and digits above 6 give values over 1.
            if (n.StartsWith("FlameJ", StringComparison.Ordinal) && n.Length == 7 && char.IsDigit(n[6]))
                return (n[6] - '0') / 6f;
            if (GlowKind(n) == GlowLight && n.IndexOf("jotun", StringComparison.OrdinalIgnoreCase) >= 0)
                return 0f;
            // Minus one marks a name that has no hue offset.
            return -1f;
        }
    }
    #endregion
}
