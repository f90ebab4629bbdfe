/*
 * Pure calculations and messages for Eihwaz's quick step. Holding the key builds a 0..1 charge
 * through Charge01, and Duration maps that charge onto a clamped 60..150 s window. The Y price is
 * a fixed entry fee plus a load that grows linearly with elapsed time; Load gives that load at a
 * given moment and TotalY gives the price of the whole run. Most numeric inputs pass through Clean
 * or an inline NaN check, so bad values fall back to defaults or ranges. The message builders
 * share Dur for time formatting, and SelfTest replays worked cases and names the first failing
 * group in detail.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Zasady Eihwaza „Zwinny krok”: trzymając E ładujesz czas działania od 60 do 150 s
    /// (pełny ładunek po 2,5 s); wejście 20 Y, obciążenie rośnie o 0,05 Y/s co sekundę,
    /// a skoki, hak i sprint nie zużywają kondycji.
    /// </summary>
    internal static class EihwazLightStepRules
    {
        internal const string SEName = "MagiaEihwazZwinnyKrok";
        internal const string FlowId = "eihwaz-zwinny-krok";
        internal const string HintId = "Eihwaz.zwinnykrok";
        internal const string LoadId = "utrzymanie:eihwaz-zwinny-krok";
        /// <summary>
        /// Default values: a 60..150 s window, 30 eitr, a 20 Y entry fee, a load growing by 0.05
        /// Y/s each second and 2.5 s to a full charge. Clean falls back to some of these when a
        /// value is NaN or infinite.
        /// </summary>
        internal const float DefSeconds = 60f;
        internal const float DefMaxSeconds = 150f;
        internal const float DefEitr = 30f;
        internal const float DefY = 20f;
        internal const float DefGrowPerSec = 0.05f;
        internal const float DefChargeSec = 2.5f;
        /// <summary>
        /// Ceilings used with Clean: duration bounds stay within 150 s, the entry fee within 500 Y
        /// and load growth within 1 Y/s per second.
        /// </summary>
        internal const float MaxSeconds = 150f;
        internal const float MaxCost = 500f;
        internal const float MaxGrowPerSec = 1f;
        /// <summary>
        /// Current keys. Four of them have a predecessor in Renamed597; MaxSecondsKey has none, so
        /// OldKeyOf returns null for it.
        /// </summary>
        internal const string SecondsKey = "EihwazZwinnyKrokSekundyV1";
        internal const string MaxSecondsKey = "EihwazZwinnyKrokSekundyMaxV1";
        internal const string EitrKey = "EihwazZwinnyKrokEitrV1";
        internal const string YKey = "EihwazZwinnyKrokYV1";
        internal const string GrowKey = "ObciazenieEihwazZwinnyKrokYnaSekundeV1";

        // starsze klucze „Lekki krok” i ich nowe odpowiedniki
        internal static readonly string[][] Renamed597 = new string[][]
        {
            new[] { "EihwazLekkiKrokSekundyV1", SecondsKey },
            new[] { "EihwazLekkiKrokEitrV1", EitrKey },
            new[] { "EihwazLekkiKrokYV1", YKey },
            new[] { "ObciazenieEihwazLekkiKrokYnaSekundeV1", GrowKey },
        };

        // klucze dawnego „Udźwigu”
        internal static readonly string[] OldKeys = new string[]
        {
            "EihwazUdzwigEitrV1", "EihwazUdzwigSekundyV1",
            "ObciazenieEihwazUdzwigYnaPoziomV1", "ObciazenieEihwazPo90sV1",
            "UdzwigEihwazZPrzeplywuV1", "EihwazUdzwigBezLimituV1",
            "EihwazUdzwigPoziom2MnoznikV1",
        };

        /// <summary>
        /// Reverse lookup over Renamed597, where each pair is {old, new}. Given a current key it
        /// returns the old name, so YKey gives "EihwazLekkiKrokYV1". Keys without a pair, and null,
        /// return null.
        /// </summary>
        internal static string OldKeyOf(string key)
        {
            for (int i = 0; i < Renamed597.Length; i++)
            {
                if (Renamed597[i][1] == key) return Renamed597[i][0];
            }
            return null;
        }

        /// <summary>Czyszczenie wartości z konfiguracji: NaN i nieskończoność dają wartość domyślną,
        /// reszta przycięta do 0..max.
        /// </summary>
        internal static float Clean(float v, float def, float max)
        {
            // NaN or infinity returns def without clamping it. Finite values are clamped into
            // 0..max, so Clean(-5, 20, 500) is 0 and Clean(800, 20, 500) is 500.
            if (float.IsNaN(v) || float.IsInfinity(v)) return def;
            return Math.Max(0f, Math.Min(max, v));
        }

        /// <summary>Czas działania = min + (max - min) * ładunek, granice uporządkowane, ładunek przycięty do 0..1
        /// </summary>
        internal static float Duration(float charge01, float minSec, float maxSec)
        {
            // Each bound is cleaned separately: a NaN minimum becomes 60 and a NaN maximum 150,
            // and both stay within 0..150.
            float lo = Clean(minSec, DefSeconds, MaxSeconds);
            float hi = Clean(maxSec, MaxSeconds, MaxSeconds);
            // If the bounds arrive inverted, the window collapses to the minimum and the charge no
            // longer changes the result.
            if (hi < lo) hi = lo;
            // A NaN or infinite charge counts as 0, which gives the shortest duration. Example:
            // charge 0.5 with bounds 60 and 150 gives 60 + 90 × 0.5 = 105 s.
            float ch = float.IsNaN(charge01) || float.IsInfinity(charge01) ? 0f
                : Math.Max(0f, Math.Min(1f, charge01));
            return lo + (hi - lo) * ch;
        }

        /// <summary>Stopień naładowania od 0 do 1; przy zerowym chargeSec od razu pełny
        /// </summary>
        internal static float Charge01(float heldSec, float chargeSec)
        {
            // Charge time is cleaned into 0..30, with 2.5 s as the fallback. A value at or near 0
            // means an instant full charge.
            float c = Clean(chargeSec, DefChargeSec, DefEitr);
            if (c <= 0.0001f) return 1f;
            // A NaN or non-positive hold time counts as 0, and positive infinity is clamped to 1
            // after the division. Example: 1.25 s held out of 2.5 s gives 0.5.
            float h = float.IsNaN(heldSec) || heldSec <= 0f ? 0f : heldSec;
            return Math.Max(0f, Math.Min(1f, h / c));
        }

        /// <summary>Obciążenie Y/s po danej liczbie sekund działania: rośnie o perSec co sekundę
        /// </summary>
        internal static float Load(float seconds, float perSec)
        {
            // Load is the price per second at one moment, not a total. Elapsed time is capped at
            // 150 s and the rate is cleaned into 0..1. So 60 s at 0.05 gives 3 Y/s, and 10 s at 9
            // gives 10 Y/s because the rate is clamped to 1.
            if (float.IsNaN(seconds) || seconds <= 0f) return 0f;
            return Math.Min(seconds, MaxSeconds) * Clean(perSec, DefGrowPerSec, MaxGrowPerSec);
        }

        /// <summary>Suma opłaty wejścia i obciążenia za cały czas działania w Y
        /// </summary>
        internal static float TotalY(float entryY, float seconds, float perSec)
        {
            // The load rises linearly from 0, so the whole run costs the area under it, 0.5 × rate
            // × seconds², plus the cleaned entry fee. Example: 60 s at 0.05 gives 20 + 90 = 110 Y.
            return Clean(entryY, DefY, MaxCost) + 0.5f
                * Clean(perSec, DefGrowPerSec, MaxGrowPerSec) * seconds * seconds;
        }

        /// <summary>Koszt kondycji: przy działającym kroku zero.
        /// </summary>
        internal static float Stamina(float cost, bool on)
        {
            // Callers pass the normal stamina cost and whether the step is running; the cost
            // passes through unchanged only when the step is off.
            return on ? 0f : cost;
        }

        /// <summary>
        /// Checks the entry fee with a 0.001 tolerance for float drift. NaN collected never
        /// completes, and a negative target counts as 0. So 19.9995 of 20 passes but 19.5 does not.
        /// </summary>
        internal static bool Complete(float collected, float target)
        {
            return !float.IsNaN(collected) && collected >= Math.Max(0f, target) - 0.001f;
        }

        internal static string Dur(float s)
        {
            // A time is shown in minutes when it is at least 60 s and the remainder is under half
            // a second. So 60 gives "1 min" and 120 gives "2 min", while 90 and the 150 s maximum
            // stay in seconds.
            return s >= DefSeconds && Math.Abs(s % DefSeconds) < 0.5f
                ? (s / DefSeconds).ToString("0") + " min" : s.ToString("0") + " s";
        }

        internal static string Status(float collected, float target, float seconds)
        {
            // Progress line while collecting. Collected is floored at 0 and both figures are
            // rounded to whole Y, so 5 of 20 reads "5 / 20 Y".
            return "Eihwaz  •  Zwinny krok na " + Dur(seconds)
                + "  •  zebrano " + Math.Max(0f, collected).ToString("0") + " / "
                + target.ToString("0") + " Y  •  trzymaj E";
        }

        /// <summary>Status podczas ładowania: czas działania i stan ładunku
        /// </summary>
        internal static string StatusDur(float seconds, float charge01)
        {
            // A charge of 0.999 or more counts as full. Otherwise the line shows how far charging
            // can go, which Dur renders as "150 s".
            return "Eihwaz  •  Zwinny krok na " + Dur(seconds)
                + (charge01 >= 0.999f ? " (pełne)" : "  •  ładuj dłużej do " + Dur(MaxSeconds))
                + "  •  puść E";
        }

        internal static string Done(float seconds, bool flow, float perSec)
        {
            // The load-growth note appears only when flow is true and the rate is positive, shown
            // with at most two decimals, such as 0.05.
            return "Eihwaz: Zwinny krok na " + Dur(seconds)
                + " – skoki, hak i sprint bez kondycji"
                + (flow && perSec > 0f
                    ? " (obciążenie rośnie o " + perSec.ToString("0.##") + " Y/s co sekundę)" : "");
        }

        internal static string TooLittle(float collected, float target)
        {
            // Collected is floored at 0, NaN is shown as 0, and one decimal is shown only when
            // present, so 3 reads "3".
            return "Za mało przepływu na Zwinny krok (zebrano "
                + Math.Max(0f, float.IsNaN(collected) ? 0f : collected).ToString("0.#")
                + " / " + target.ToString("0") + " Y)";
        }

        internal static string Running(float left)
        {
            // Remaining time is floored at 0 before formatting, so an overrun reads "0 s".
            return "Zwinny krok już działa (zostało " + Dur(Math.Max(0f, left)) + ")";
        }

        internal static bool SelfTest(out string detail)
        {
            // Checks run in a fixed order and stop at the first failing group, whose short name
            // goes to detail. approx allows a difference under 0.001.
            Func<float, float, bool> approx = (a, b) => Math.Abs(a - b) < 1e-3f;
            if (!approx(Load(0f, DefGrowPerSec), 0f) || !approx(Load(1f, DefGrowPerSec), DefGrowPerSec)
                || !approx(Load(DefSeconds, DefGrowPerSec), 3f)
                || !approx(Load(float.NaN, 1f), 0f) || !approx(Load(10f, 9f), 10f))
            {
                detail = "obciążenie +0,05 Y/s co sekundę (60 s = 3 Y/s)"; return false;
            }
            if (!approx(TotalY(DefY, DefSeconds, DefGrowPerSec), 110f))
            {
                detail = "cała minuta = 20 + 90 Y"; return false;
            }
            // Stamina is compared exactly because it returns either 0 or its input unchanged.
            if (Stamina(12f, true) != 0f || Stamina(12f, false) != 12f) { detail = "kondycja 0"; return false; }
            if (!Complete(DefY, DefY) || Complete(19.5f, DefY) || Complete(float.NaN, 1f))
            {
                detail = "wejście"; return false;
            }
            if (!approx(Duration(0f, DefSeconds, MaxSeconds), DefSeconds)
                || !approx(Duration(1f, DefSeconds, MaxSeconds), MaxSeconds)
                || !approx(Duration(0.5f, DefSeconds, MaxSeconds), 105f))
            {
                detail = "ładowanie czasu 60→150"; return false;
            }
            if (!approx(Charge01(0f, DefChargeSec), 0f)
                || !approx(Charge01(DefChargeSec, DefChargeSec), 1f)
                || !approx(Charge01(1.25f, DefChargeSec), 0.5f))
            {
                detail = "Charge01"; return false;
            }
            if (!Done(DefSeconds, true, DefGrowPerSec).Contains("1 min")
                || !Status(5f, DefY, DefSeconds).Contains("5 / 20 Y")
                || TooLittle(3f, DefY).IndexOf("3", StringComparison.Ordinal) < 0)
            {
                detail = "napisy"; return false;
            }
            // Guards the list of retired keys: it must hold exactly seven entries, including the
            // per-level load key.
            if (Array.IndexOf(OldKeys, "ObciazenieEihwazUdzwigYnaPoziomV1") < 0 || OldKeys.Length != 7)
            {
                detail = "stare klucze udźwigu"; return false;
            }
            // When every check passes, detail becomes a summary built from the default constants
            // and the method returns true.
            detail = "Zwinny krok " + DefSeconds + "–" + MaxSeconds + " s (ładuj E): wejście " + DefY
                + " Y (eitr: " + DefEitr + " + 1 ładunek), obciążenie +"
                + DefGrowPerSec + " Y/s co sekundę";
            return true;
        }
    }
}
