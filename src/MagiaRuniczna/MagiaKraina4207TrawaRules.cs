/*
 * Holds static, stateless rules for placing grass at a height above water and for matching the one
 * plains grass name by a biome bitmask. It also clamps a maximum altitude and builds a one-line
 * Polish description of a grass entry. SelfTest runs these helpers against the shared constants.
 * It stops at the first failed check with a short reason in `why`, or returns true with a summary.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaKraina4207TrawaRules
    {
        /// <summary>
        /// Bit 4 of the biome mask, value 16.
        /// </summary>
        internal const int PlainsBit = 1 << 4;

        internal static readonly string[] PlainsNames = { "heath grass" };

        internal const string GreenPrefix = "MR4179_zielen_";

        internal const string PlainsPrefix = "MR4179_rowniny_";

        /// <summary>
        /// Both heights are measured above the water level, not as absolute y. With SceneWater 30,
        /// a value of 1.3 means ground at y 31.3 or higher.
        /// </summary>
        internal const float MinAboveWater = 1.3f;

        internal const float RustAboveWater = 3.2f;

        internal const float SceneWater = 30f;

        internal static bool AltOk(float groundY, float water, float minAlt, float maxAlt)
        {
            // Both bounds are inclusive. For example, ground 31.5 over water 30 gives 1.5, which
            // passes a 1.3 minimum, while ground 30.8 gives 0.8 and fails.
            float above = groundY - water;
            return above >= minAlt && above <= maxAlt;
        }

        internal static bool PlainsGrass(int biome, string name)
        {
            // Rejects a null or empty name, a mask without bit 4, or a mask with bit 10 (1024)
            // set, even when bit 4 is also set.
            if (string.IsNullOrEmpty(name) || (biome & PlainsBit) == 0 || (biome & 1024) != 0)
            {
                return false;
            }
            // The match is exact and case-sensitive, so "heath grass green" or a name carrying a
            // prefix is not accepted.
            return Array.IndexOf(PlainsNames, name) >= 0;
        }

        internal static float FullMaxAlt(float gameMaxAlt, float minAlt)
        {
            // A NaN maximum, or one below the minimum, becomes 1000; otherwise the value is
            // returned unchanged. For example, (10, 31.3) gives 1000.
            return float.IsNaN(gameMaxAlt) || gameMaxAlt < minAlt ? 1000f : gameMaxAlt;
        }

        internal static string Describe(
            string name,
            string prefab,
            bool enabled,
            int amount,
            float minAlt,
            float maxAlt,
            float minTilt,
            float maxTilt,
            float minVeg,
            float maxVeg,
            float scaleMin,
            float scaleMax,
            float fractal,
            float frMin,
            float frMax,
            bool onCleared,
            bool onUncleared)
        {
            // Invariant culture keeps '.' as the decimal separator on every locale, which the
            // "1.3–1000" search in SelfTest depends on.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            return name
                + " [prefab " + (prefab ?? "?") + (enabled ? "" : ", WYŁĄCZONY") + "]: ilość " + amount.ToString()
                + ", wysokość nad wodą " + minAlt.ToString("0.0#", c) + "–" + maxAlt.ToString("0.#", c) + " m"
                + ", nachylenie " + minTilt.ToString("0", c) + "–" + maxTilt.ToString("0", c) + "°"
                + ", maska roślinności " + (minVeg == maxVeg
                    ? "bez filtra"
                    : minVeg.ToString("0.0#", c) + "–" + maxVeg.ToString("0.0#", c))
                + ", skala " + scaleMin.ToString("0.0#", c) + "–" + scaleMax.ToString("0.0#", c)
                + ", fraktal " + (fractal > 0f
                    ? fractal.ToString("0.#", c) + " (" + frMin.ToString("0.0#", c) + "–" + frMax.ToString("0.0#", c) + ")"
                    : "brak")
                + (onCleared ? ", na odsłoniętym" : "")
                + (onUncleared ? ", na nieodsłoniętym" : "");
        }

        internal static bool SelfTest(out string why)
        {
            why = null;
            if (!PlainsGrass(PlainsBit, "heath grass"))
            {
                why = "trawa Równin gry";
                return false;
            }
            if (PlainsGrass(PlainsBit, "heath flowers")
                || PlainsGrass(PlainsBit, "heath grass green")
                || PlainsGrass((1 << 7) | 1, "grass green")
                || PlainsGrass(PlainsBit | (1 << 10), "heath grass")
                || PlainsGrass(PlainsBit, "MR4179_rowniny_heath grass")
                || PlainsGrass(PlainsBit, null)
                || PlainsGrass(1 << 0, "heath grass"))
            {
                why = "nie-trawa Równin";
                return false;
            }
            if (FullMaxAlt(1000f, 31.3f) != 1000f
                || FullMaxAlt(float.NaN, 31.3f) != 1000f
                || FullMaxAlt(10f, 31.3f) != 1000f)
            {
                why = "wysokość";
                return false;
            }
            if (!AltOk(31.5f, SceneWater, MinAboveWater, FullMaxAlt(1000f, MinAboveWater))
                || AltOk(30.8f, SceneWater, MinAboveWater, 1000f)
                || !AltOk(40f, SceneWater, MinAboveWater, 1000f)
                || AltOk(32f, SceneWater, RustAboveWater, 1000f)
                || !AltOk(34f, SceneWater, RustAboveWater, 1000f))
            {
                why = "wysokość nad wodą (Kraina y 31,5–40 m musi mieć trawę)";
                return false;
            }
            // Passing the absolute 31.3 as a height above water must fail for ground at 40, since
            // 40 − 30 = 10 is below 31.3.
            if (AltOk(40f, SceneWater, 31.3f, 1000f))
            {
                why = "stary błąd 31,3 m bezwzględne";
                return false;
            }
            // Formatting 1.3 with "0.0#" and 1000 with "0.#" yields "nad wodą 1.3–1000", and the
            // equal vegetation bounds of 0 and 0 yield "bez filtra".
            string d = Describe(
                "MR4179_rowniny_heath grass", "instanced_heath_grass", true, 200,
                MinAboveWater, 1000f, 0f, 30f, 0f, 0f, 0.7f, 1.5f, 0f, 0f, 0.8f,
                false, true);
            if (d.IndexOf("bez filtra", StringComparison.Ordinal) < 0
                || d.IndexOf("nad wodą 1.3–1000", StringComparison.Ordinal) < 0
                || d.IndexOf("ilość 200", StringComparison.Ordinal) < 0)
            {
                why = "opis: " + d;
                return false;
            }
            if (!GreenPrefix.StartsWith("MR4179_", StringComparison.Ordinal)
                || !PlainsPrefix.StartsWith("MR4179_", StringComparison.Ordinal))
            {
                why = "przedrostki";
                return false;
            }
            // On success, `why` carries a summary, so it is non-null on every return.
            why = "trawa Krainy od " + MinAboveWater.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + " m nad wodą: Łąki na całą wysokość, Równiny (" + string.Join(", ", PlainsNames)
                + "), maska roślinności wyzerowana w kopiach";
            return true;
        }
    }
}
