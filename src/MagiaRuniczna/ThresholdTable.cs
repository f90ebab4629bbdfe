/*
 * Looks up a rune's saturation threshold by exact name in two parallel tables. From that lookup it
 * answers whether the rune has a threshold, whether a power meets it, which level to move to, and
 * a display value capped at three times the threshold. Names not in the table, null and empty give
 * Undefined (-1), and every check treats a non-positive threshold as never met. SelfTest compares
 * the lookups with fixed values and returns either a summary with the check count or the first
 * failure.
 */
namespace MagiaRuniczna
{
    // Próg runy, czyli E_ref tej runy z planu v2 rozdz. 6. Runy bez progu
    // w planie są nieokreślone (Undefined). To same wartości i porównania,
    // łatwe do samotestu.
    internal static class ThresholdTable
    {
        // Klucz i wartość nieokreślonego progu: próg to dodatnia liczba energii.
        internal const string OnKey = "ProgiNasycaniaV1";
        /// <summary>
        /// Negative, so every "&gt; 0" test in this class treats an unknown rune as having no
        /// threshold.
        /// </summary>
        internal const float Undefined = -1f;

        // Tabela: runa → E_ref (plan v2 rozdz. 6).
        private static readonly string[] s_tokens = new[] { "Kenaz", "Tiwaz", "Sowilo", "Laguz", "Thurisaz", "Hagalaz", "Dagaz", "Mannaz", "Eihwaz", "Wunjo" };
        /// <summary>
        /// Indexed in step with s_tokens: entry i is the threshold of rune i. The first six match
        /// the order of SaturationRules' default E_ref values.
        /// </summary>
        private static readonly float[] s_eref = new[] { 30f, 30f, 30f, 27f, 50f, 8f, 15f, 10f, 12f, 10f };

        internal static int Count { get { return s_tokens.Length; } }
        /// <summary>
        /// There is no bounds check, so an index outside 0..Count−1 throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal static string TokenAt(int i) { return s_tokens[i]; }
        internal static float ErefAt(int i) { return s_eref[i]; }

        // Próg runy albo Undefined; nazwa porównywana dokładnie.
        internal static float Threshold(string token)
        {
            if (string.IsNullOrEmpty(token)) return Undefined;
            for (int i = 0; i < s_tokens.Length; i++)
                if (s_tokens[i] == token) return s_eref[i];
            return Undefined;
        }

        internal static bool Defined(string token) { return Threshold(token) > 0f; }

        // Gotowa: siła ≥ próg; nieokreślony próg, NaN i ujemna siła nigdy.
        internal static bool Ready(string token, float power)
        {
            float t = Threshold(token);
            // Rejects Undefined, NaN, infinite and negative power before comparing. Sowilo needs
            // 30, so 29.9 fails and 30 passes within the 0.0001 tolerance.
            if (!(t > 0f) || float.IsNaN(power) || float.IsInfinity(power) || power < 0f) return false;
            return power >= t - 0.0001f;
        }

        internal static int LevelFor(string token, float power, int level, int toLevel)
        {
            // Only raises the level: LevelFor("Sowilo", 99, 4, 3) stays 4 because toLevel is not
            // above level.
            return Ready(token, power) && toLevel > level ? toLevel : level;
        }

        // Wygląd: min(E, 3 × próg); bez progu albo przy złej sile 0.
        internal static float VisualPower(string token, float power)
        {
            float t = Threshold(token);
            // An unknown rune, NaN or negative power returns 0, and a power of 0 passes this test
            // and also returns 0.
            if (!(t > 0f) || float.IsNaN(power) || power < 0f) return 0f;
            float cap = 3f * t;
            // Kenaz, with threshold 30, caps at 90, so power 500 shows as 90 and 40 shows as 40.
            return power > cap ? cap : power;
        }

        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            int checks = 0;
            checks++;
            checks++;
            if (Threshold("Kenaz") != 30f || Threshold("Tiwaz") != 30f || Threshold("Sowilo") != 30f
                || Threshold("Laguz") != 27f || Threshold("Thurisaz") != 50f || Threshold("Hagalaz") != 8f
                || Threshold("Dagaz") != 15f || Threshold("Mannaz") != 10f || Threshold("Eihwaz") != 12f
                || Threshold("Wunjo") != 10f)
                if (fail == null) fail = "wartości E_ref z planu (rozdz. 6)";
            checks++;
            if (Threshold("Raidho") != -1f || Threshold("Pertho") != -1f || Threshold("Ingwaz") != -1f
                || Threshold("Ansuz") != -1f || Threshold(null) != -1f || Threshold("") != -1f
                || Threshold("kenaz") != -1f)
                if (fail == null) fail = "runy bez progu w planie są nieokreślone";
            checks++;
            if (!Ready("Sowilo", 30f) || Ready("Sowilo", 29.9f) || !Ready("Sowilo", 60f)
                || Ready("Hagalaz", 7.9f) || !Ready("Hagalaz", 8f))
                if (fail == null) fail = "próg: siła ≥ próg";
            checks++;
            if (Ready("Raidho", 1000f) || Ready("Sowilo", float.NaN) || Ready("Sowilo", -5f) || Ready(null, 5f))
                if (fail == null) fail = "nic nie jest gotowe samo z siebie (nieokreślony próg, NaN, ujemna siła)";
            checks++;
            if (LevelFor("Sowilo", 30f, 1, 4) != 4 || LevelFor("Sowilo", 29.9f, 1, 4) != 1
                || LevelFor("Sowilo", 60f, 4, 4) != 4 || LevelFor("Raidho", 99f, 2, 4) != 2
                || LevelFor("Sowilo", 99f, 4, 3) != 4)
                if (fail == null) fail = "LevelFor = dawny ThresholdLevel z progiem z tabeli";
            checks++;
            if (VisualPower("Kenaz", 500f) != 90f || VisualPower("Kenaz", 40f) != 40f
                || VisualPower("Raidho", 40f) != 0f || VisualPower("Kenaz", float.NaN) != 0f)
                if (fail == null) fail = "wygląd min(E, 3 × próg)";
            checks++;
            if (!Defined("Kenaz") || !Defined("Wunjo") || Defined("Raidho") || Defined(null) || Defined("")
                || VisualPower("Kenaz", -5f) != 0f || VisualPower("Kenaz", 0f) != 0f)
                if (fail == null) fail = "Defined i wygląd ujemnej siły";
            detail = fail == null
                ? "tabela progów (" + checks + " sprawdzeń)"
                : fail;
            return fail == null;
        }
    }
}
