using System;

namespace MagiaRuniczna
{
    // Eihwaz: Zwinny krok – skoki, sprint i hak bez kondycji przez czas zależny od ładowania E.
    // Wejście kosztuje 20 Y; obciążenie rośnie o 0,05 Y/s co sekundę, więc pełna minuta to
    // 20 + 90 = 110 Y.
    internal static class EihwazLightStepRules
    {
        internal const string SEName = "MagiaEihwazZwinnyKrok";
        internal const string FlowId = "eihwaz-zwinny-krok";
        internal const string HintId = "Eihwaz.zwinnykrok";
        internal const string LoadId = "utrzymanie:eihwaz-zwinny-krok";

        internal const float DefSeconds = 60f;    // minimalny czas (krótki gest)
        internal const float DefMaxSeconds = 150f;   // maksymalny czas (pełne ładowanie)
        internal const float DefEitr = 30f;       // koszt w eitrze
        internal const float DefY = 20f;          // koszt wejścia w Y
        internal const float DefGrowPerSec = 0.05f;   // po wejściu co sekundę wydania +0,05 Y/s do obciążenia
        internal const float DefChargeSec = 2.5f;   // czas pełnego ładowania
        internal const float MaxSeconds = 600f;
        internal const float MaxCost = 500f;
        internal const float MaxGrowPerSec = 1f;
        internal const string SecondsKey = "EihwazZwinnyKrokSekundyV1";
        internal const string MaxSecondsKey = "EihwazZwinnyKrokSekundyMaxV1";
        internal const string EitrKey = "EihwazZwinnyKrokEitrV1";
        internal const string YKey = "EihwazZwinnyKrokYV1";
        internal const string GrowKey = "ObciazenieEihwazZwinnyKrokYnaSekundeV1";

        /// <summary>Stary klucz dla każdego obecnego klucza, żeby istniejący zapis w świecie
        /// wczytał się z prawdziwych wartości, a nie z domyślnych.</summary>
        internal static readonly string[][] Renamed597 = new string[][]
        {
            new[] { "EihwazLekkiKrokSekundyV1", SecondsKey },
            new[] { "EihwazLekkiKrokEitrV1", EitrKey },
            new[] { "EihwazLekkiKrokYV1", YKey },
            new[] { "ObciazenieEihwazLekkiKrokYnaSekundeV1", GrowKey },
        };

        /// <summary>Starsze klucze dawnej mechaniki udźwigu Eihwaz, żeby stare wartości nie wróciły.</summary>
        internal static readonly string[] OldKeys = new string[]
        {
            "EihwazUdzwigEitrV1", "EihwazUdzwigSekundyV1", "ObciazenieEihwazUdzwigYnaPoziomV1",
            "ObciazenieEihwazPo90sV1", "UdzwigEihwazZPrzeplywuV1", "EihwazUdzwigBezLimituV1",
            "EihwazUdzwigPoziom2MnoznikV1",
        };

        /// <summary>Stary klucz dla danego nowego klucza albo null.</summary>
        internal static string OldKeyOf(string key)
        {
            // Returns the first match; a key with no old name gives null.
            foreach (string[] p in Renamed597) if (p[1] == key) return p[0];
            return null;
        }

        /// <summary>
        /// Non-finite input returns the default, finite input is clamped to 0…max, so negative
        /// values become 0.
        /// </summary>
        internal static float Clean(float v, float def, float max)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return def;
            return Math.Max(0f, Math.Min(max, v));
        }

        /// <summary>Czas wydania z przedziału: gest krótki daje minimum, pełne trzymanie
        /// maksimum, pośrednie liniowo pomiędzy nimi.</summary>
        internal static float Duration(float charge01, float minSec, float maxSec)
        {
            float lo = Clean(minSec, DefSeconds, MaxSeconds);
            float hi = Clean(maxSec, DefMaxSeconds, MaxSeconds);
            // An inverted range collapses to the minimum, so the result never drops below lo.
            if (hi < lo) hi = lo;
            float c = float.IsNaN(charge01) || float.IsInfinity(charge01)
                ? 0f : Math.Max(0f, Math.Min(1f, charge01));
            // Example with defaults: charge 0.5 gives 60 + 90 × 0.5 = 105 s.
            return lo + (hi - lo) * c;
        }
        /// <summary>Trzymanie E jak łucznik napinający cięciwę – pełny ładunek po chargeSec,
        /// krótszy daje mniej (1,5 s = 0,6). chargeSec <= 0 → natychmiast pełny.</summary>
        internal static float Charge01(float heldSec, float chargeSec)
        {
            // The chargeSec ceiling reuses DefEitr (30), so charge time is capped at 30 s; NaN or
            // infinite input falls back to 2.5 s.
            float cs = Clean(chargeSec, DefChargeSec, DefEitr);
            // A zero or negative charge time means the gesture is full at once, which also avoids
            // dividing by zero.
            if (cs <= 0.0001f) return 1f;
            float h = float.IsNaN(heldSec) || heldSec <= 0f ? 0f : heldSec;
            // Example: 1.5 s held of 2.5 s gives 0.6; holding longer stays at 1.
            return Math.Max(0f, Math.Min(1f, h / cs));
        }


        /// <summary>Obciążenie po danym czasie wydania: sekundy × przyrost na sekundę
        /// (60 × 0,05 = 3 Y/s).</summary>

        internal static float Load(float seconds, float perSec)
        {
            if (float.IsNaN(seconds) || seconds <= 0f) return 0f;
            // Seconds are capped at 600, and the rate at 1 Y/s, so the load tops out at 600 Y/s;
            // 10 s at a requested 9 gives 10.
            return Math.Min(seconds, MaxSeconds) * Clean(perSec, DefGrowPerSec, MaxGrowPerSec);
        }

        /// <summary>Łączny koszt: wejście w Y plus obciążenie narastające liniowo przez cały czas
        /// (½ × przyrost × sekundy²).</summary>
        internal static float TotalY(float entryY, float seconds, float perSec)
        {
            // The load grows linearly, so the cost is its area: 0.5 × 0.05 × 60² = 90, plus entry
            // 20 gives 110 Y. Seconds are not clamped here.
            return Clean(entryY, DefY, MaxCost) +
                0.5f * Clean(perSec, DefGrowPerSec, MaxGrowPerSec) * seconds * seconds;
        }

        /// <summary>Zwinny krok nie zużywa kondycji – skoki, sprint i hak pobierają 0 z
        /// dowolnego kosztu w czasie trwania.</summary>
        internal static float Stamina(float cost, bool on) { return on ? 0f : cost; }

        /// <summary>Wejście jest zebrane, gdy zebrano co najmniej cel (z tolerancją 0,001).</summary>
        internal static bool Complete(float collected, float target)
        {
            // The 0.001 tolerance absorbs float rounding from collection in small steps; 19.5 of
            // 20 still fails.
            return !float.IsNaN(collected) && collected >= Math.Max(0f, target) - 0.001f;
        }

        // Jeden zwięzły format: pełne minuty jako „2 min”, reszta w sekundach („90 s”).
        internal static string Dur(float s)
        {
            // The 0.5 s window accepts 119.7 s as a whole 2 min; anything under 60 s is always
            // shown in seconds.
            if (s >= DefSeconds && Math.Abs(s % DefSeconds) < 0.5f) return (s / DefSeconds).ToString("0") + " min";
            return s.ToString("0") + " s";
        }

        internal static string Status(float collected, float target, float seconds)
        {
            // Negative collected amounts are shown as 0.
            return "Eihwaz  •  Zwinny krok na " + Dur(seconds) + "  •  zebrano " + Math.Max(0f, collected).ToString("0") + " / " + target.ToString("0") + " Y  •  trzymaj E";
        }
        /// <summary>Podgląd bieżącego ładunku (E trzymane, aktywna runa Eihwaz).</summary>
        internal static string StatusDur(float seconds, float charge01)
        {
            // 0.999 counts as full so rounding in Charge01 still shows the full label.
            return "Eihwaz  •  Zwinny krok na " + Dur(seconds) + (charge01 >= 0.999f
                ? " (pełne)"
                : "  •  ładuj dłużej do " + Dur(DefMaxSeconds))
                + "  •  puść E";
        }

        internal static string Done(float seconds, bool flow, float perSec)
        {
            return "Eihwaz: Zwinny krok na " + Dur(seconds) + " – skoki, hak i sprint bez kondycji" +
                (flow && perSec > 0f ? " (obciążenie rośnie o " + perSec.ToString("0.##") + " Y/s co sekundę)" : "");
        }

        internal static string TooLittle(float collected, float target)
        {
            return "Za mało przepływu na Zwinny krok (zebrano " + Math.Max(0f, float.IsNaN(collected) ? 0f : collected).ToString("0.#") + " / " + target.ToString("0") + " Y)";
        }

        internal static string Running(float left)
        {
            return "Zwinny krok już działa (zostało " + Dur(Math.Max(0f, left)) + ")";
        }

        internal static bool SelfTest(out string detail)
        {
            Func<float, float, bool> near = (a, b) => Math.Abs(a - b) < 0.001f;
            if (!near(Load(0f, DefGrowPerSec), 0f) || !near(Load(1f, DefGrowPerSec), 0.05f) ||
                !near(Load(60f, DefGrowPerSec), 3f) || !near(Load(float.NaN, 1f), 0f) ||
                !near(Load(10f, 9f), 10f * MaxGrowPerSec)) { detail = "obciążenie +0,05 Y/s co sekundę (60 s = 3 Y/s)"; return false; }
            if (!near(TotalY(DefY, DefSeconds, DefGrowPerSec), 110f)) { detail = "cała minuta = 20 + 90 Y"; return false; }
            if (Stamina(12f, true) != 0f || Stamina(12f, false) != 12f) { detail = "kondycja 0"; return false; }
            if (!Complete(DefY, DefY) || Complete(19.5f, DefY) || Complete(float.NaN, 1f)) { detail = "wejście"; return false; }
            // ładowanie czasu 60→150 s
            if (!near(Duration(0f, DefSeconds, DefMaxSeconds), DefSeconds) ||
                !near(Duration(1f, DefSeconds, DefMaxSeconds), DefMaxSeconds) ||
                !near(Duration(0.5f, DefSeconds, DefMaxSeconds), 105f)) { detail = "ładowanie czasu 60→150"; return false; }
            // ładunek – połowa czasu ładowania daje połowę
            if (!near(Charge01(0f, DefChargeSec), 0f) || !near(Charge01(DefChargeSec, DefChargeSec), 1f) ||
                !near(Charge01(1.25f, DefChargeSec), 0.5f)) { detail = "Charge01"; return false; }
            if (!Done(DefSeconds, true, DefGrowPerSec).Contains("1 min") || !Status(5f, DefY, DefSeconds).Contains("5 / 20 Y") || TooLittle(3f, DefY).IndexOf("3", StringComparison.Ordinal) < 0)
            { detail = "napisy"; return false; }
            // stare klucze udźwigu
            if (Array.IndexOf(OldKeys, "ObciazenieEihwazUdzwigYnaPoziomV1") < 0 || OldKeys.Length != 7) { detail = "stare klucze udźwigu"; return false; }
            detail = "Zwinny krok 60–150 s (ładuj E): wejście " + DefY + " Y (eitr: " + DefEitr + " + 1 ładunek), obciążenie +" + DefGrowPerSec + " Y/s co sekundę";
            return true;
        }
    }
}
