/*
 * Normalises a comma-separated list of seven non-negative step values. Initial swaps two known
 * legacy strings, compared with spaces removed, for DefaultSteps. Steps parses text into seven
 * floats, keeping the default for each position that is missing or invalid.
 */
using System.Globalization;

namespace MagiaRuniczna
{
    // Stare domyślne kroki zastępowane są obecnymi domyślnymi; pozostałe wartości zostają bez zmian.
    internal static class MagiaFlowProgressRules
    {
        internal const string DefaultSteps = "2,2,3,3,3,3,0";

        internal static string Initial(string old)
        {
            string legacy = (old ?? "").Replace(" ", "");
            return legacy == "1,0,0,0,0,0,0" || legacy == "1,3,4,5,5,6,7" ? DefaultSteps : old;
        }

        internal static float[] Steps(string text)
        {
            float[] values = new[] { 2f, 2f, 3f, 3f, 3f, 3f, 0f };
            string[] parts = (text ?? "").Split(',');

            for (int i = 0; i < values.Length; i++)
            {
                float parsed;
                // A slot takes the parsed value only if its part exists and parses under invariant
                // culture to a finite number of at least 0, so "5,x" gives 5,2,3,3,3,3,0; parts
                // beyond the seventh are ignored.
                if (i < parts.Length
                    && float.TryParse(parts[i].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out parsed)
                    && !float.IsNaN(parsed)
                    && !float.IsInfinity(parsed)
                    && parsed >= 0f)
                    values[i] = parsed;
            }

            return values;
        }
    }
}
