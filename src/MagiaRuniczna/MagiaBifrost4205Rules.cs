/*
 * Prices and displays the optional extra seconds that can be bought for a Bifrost jump window, and
 * decides whether a map click or a player position counts as the known start circle. MaxExtra,
 * Clamp and Step keep the chosen number of extra essences between 0 and what fits under the
 * maximum window. OpenSec, OpenMs and Price turn that choice into a window length and an essence
 * total. Parse and Format move the choice to and from invariant-culture text. Line and CostLine
 * build the on-screen text. SelfTest runs the rules against fixed examples and reports the first
 * mismatch.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>
    /// Opcjonalne, płatne dodatkowe sekundy okna skoku Bifrost (4.20.5). Bez Unity.
    /// </summary>
    internal static class MagiaBifrost4205Rules
    {
        /// <summary>Każda dodatkowa esencja daje 30 s okna skoku.</summary>
        internal const int ExtraSecPerEssence = 30;
        /// <summary>Klucz danych z wybraną liczbą dodatkowych esencji; wartość w tekście.</summary>
        internal const string DataKey = "MR_BifrostDodEs205";
        /// <summary>Kliknięcie na mapie wybiera krąg startu w promieniu 25 m (albo większej tolerancji kliknięcia).</summary>
        internal const float StartPickMeters = 25f;
        /// <summary>Serwer: start to środek kręgu z tolerancją startu +3 m.</summary>
        internal const float StartServerTolMeters = 3f;
        /// <summary>Podpowiedź o przyciskach czasu okna na mapie.</summary>
        internal const string ButtonsHint = "Czas okna: przyciski − / + na mapie (+30 s za esencję, pobierana przy skoku).";

        /// <summary>Ile dodatkowych esencji mieści się między oknem bazowym a maksimum (zaokrąglone w dół).</summary>
        internal static int MaxExtra(float baseSec, int maxSec)
        {
            // A NaN or negative base window counts as 0, so the whole maximum is available for
            // extras.
            if (float.IsNaN(baseSec) || baseSec < 0f) baseSec = 0f;
            if (maxSec <= 0) return 0;
            float room = maxSec - baseSec;
            if (room <= 0f) return 0;
            // The small epsilon keeps an exact multiple from flooring one step too low after float
            // rounding. For example, base 100 and max 600 give room 500, and 500 / 30 ≈ 16.67
            // floors to 16.
            return (int)Math.Floor(room / ExtraSecPerEssence + 0.0001);
        }

        internal static int Clamp(int n, int max)
        {
            // A negative maximum becomes 0, so every result is 0 or more.
            if (max < 0) max = 0;
            if (n < 0) return 0;
            return n <= max ? n : max;
        }

        internal static int Step(int cur, int delta, int max)
        {
            // The current value is clamped before the delta is added, so a stored choice above a
            // lowered maximum is first pulled down. Step(20, 0, 16) gives 16, and Step(16, 1, 16)
            // stays 16.
            return Clamp(Clamp(cur, max) + delta, max);
        }

        internal static float OpenSec(float baseSec, int extra)
        {
            // Negative extras add nothing. For example, base 100 plus 4 essences × 30 s gives 220
            // s.
            return baseSec + (extra < 0 ? 0 : extra) * (float)ExtraSecPerEssence;
        }

        internal static long OpenMs(float baseSec, int extra)
        {
            // The cast truncates toward zero instead of rounding. OpenMs(100, 0) is 100000.
            return (long)(OpenSec(baseSec, extra) * 1000f);
        }

        /// <summary>Esencje do zużycia: odległość + dodatkowe. Ujemny koszt odległości przechodzi bez zmian.</summary>
        internal static int Price(int distanceCost, int extra)
        {
            // A negative distance cost is returned as-is, without extras added, so the caller
            // still sees its original value.
            if (distanceCost < 0) return distanceCost;
            return distanceCost + (extra < 0 ? 0 : extra);
        }

        /// <summary>Liczba z zapisanego wyboru; zły zapis albo liczba niedodatnia = 0.</summary>
        internal static int Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return 0;
            int n;
            // Leading and trailing whitespace is trimmed and a sign is accepted. Text that does
            // not parse, including values outside the int range, yields 0.
            if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return 0;
            return n > 0 ? n : 0;
        }

        internal static string Format(int n)
        {
            return (n < 0 ? 0 : n).ToString(CultureInfo.InvariantCulture);
        }

        static string Clock(int sec)
        {
            if (sec < 0) sec = 0;
            // Minutes are not padded and can go past 59, while seconds are always two digits. 220
            // gives "3:40".
            return (sec / 60).ToString() + ":" + (sec % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        internal static string Line(int extra, float baseSec)
        {
            if (extra < 0) extra = 0;
            // Line(4, 100) shows the extras' share as +2:00 (4 × 30 s) and the whole window
            // rounded to whole seconds, 220 s = "3:40".
            return "Dodatkowa esencja: " + extra + " (+" + Clock(extra * ExtraSecPerEssence)
                + ") · okno " + Clock((int)Math.Round(OpenSec(baseSec, extra)));
        }

        internal static string CostLine(int distanceCost, float baseSec, int extra)
        {
            if (distanceCost < 0) distanceCost = 0;
            if (extra < 0) extra = 0;
            // The clock shows the whole window, while the total adds only distance and extras.
            // CostLine(5, 100, 4) gives "odległość 5 + 3:40 4 = razem 9 esencji".
            return "odległość " + distanceCost + " + " + Clock((int)Math.Round(OpenSec(baseSec, extra))) + " " + extra
                + " = razem " + (distanceCost + extra) + " esencji";
        }

        /// <summary>
        /// Wrzucanie esencji przedłuża okno; wyłączone wyłącznie, gdy to okno Bifrostu.
        /// </summary>
        internal static bool DropExtends(bool isBifrostWindow)
        {
            return !isBifrostWindow;
        }

        static float D2(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            // Squared distance on the X/Z plane, so callers compare against a squared radius and
            // need no square root.
            return dx * dx + dz * dz;
        }

        /// <summary>Wybór znanego kręgu startu kliknięciem na mapie.</summary>
        internal static bool PicksStart(
            bool startKnown, float clickX, float clickZ, float sx, float sz, float clickTol)
        {
            if (!startKnown) return false;
            // The pick radius is the larger of 25 m and the click tolerance. A click 30 m away
            // misses with tolerance 1 (900 > 625) but hits with tolerance 40 (900 ≤ 1600).
            float r = Math.Max(StartPickMeters, clickTol);
            return D2(clickX, clickZ, sx, sz) <= r * r;
        }

        /// <summary>Serwer: gracz w promieniu 3 m od środka kręgu startu.</summary>
        internal static bool IsStart(bool startKnown, float px, float pz, float sx, float sz)
        {
            // The fixed 3 m tolerance means a squared distance of at most 9.
            return startKnown && D2(px, pz, sx, sz) <= StartServerTolMeters * StartServerTolMeters;
        }

        /// <summary>Ze startu odległość nie liczy się do limitu zasięgu.</summary>
        internal static float RangeDistance(bool isStart, float dist)
        {
            return isStart ? 0f : dist;
        }

        /// <summary>
        /// The checks run in order and stop at the first failure. Its label goes into why, and why
        /// stays empty on success.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            if (OpenSec(0f, 1) != 30f)
            {
                why = "30 s za esencję";
                return false;
            }
            if (OpenSec(100f, 4) != 220f || OpenMs(100f, 0) != 100000L || OpenSec(100f, -3) != 100f)
            {
                why = "+4 esencje = +2 min, 0 = jak dotąd";
                return false;
            }
            if (MaxExtra(100f, 600) != 16 || MaxExtra(600f, 600) != 0 || MaxExtra(100f, 0) != 0)
            {
                why = "maksimum dodatkowych";
                return false;
            }
            if (Step(0, -1, 16) != 0 || Step(0, 1, 16) != 1 || Step(16, 1, 16) != 16 || Step(20, 0, 16) != 16)
            {
                why = "przyciski: minimum 0, maksimum";
                return false;
            }
            if (Price(5, 4) != 9 || Price(5, 0) != 5 || Price(-1, 3) != -1)
            {
                why = "cena = odległość + dodatkowe";
                return false;
            }
            if (Parse(null) != 0 || Parse("7") != 7 || Parse("-2") != 0 || Parse("x") != 0
                || Format(4) != "4" || Format(-1) != "0")
            {
                why = "zapis wyboru";
                return false;
            }
            if (Line(4, 100f) != "Dodatkowa esencja: 4 (+2:00) · okno 3:40")
            {
                why = "napis przycisków: " + Line(4, 100f);
                return false;
            }
            if (CostLine(5, 100f, 4) != "odległość 5 + 3:40 4 = razem 9 esencji"
                || CostLine(3, 100f, 0) != "odległość 3 + 1:40 0 = razem 3 esencji")
            {
                why = "linia kosztu";
                return false;
            }
            if (DropExtends(true) || !DropExtends(false))
            {
                why = "wrzucanie: tylko okno Bifrostu wyłączone";
                return false;
            }
            if (!PicksStart(true, 10f, 10f, 0f, 0f, 1f) || PicksStart(true, 30f, 0f, 0f, 0f, 1f)
                || !PicksStart(true, 30f, 0f, 0f, 0f, 40f) || PicksStart(false, 0f, 0f, 0f, 0f, 1f))
            {
                why = "wybór kręgu startu na mapie";
                return false;
            }
            if (!IsStart(true, -60.5f, 3.3f, -60.67f, 3.32f) || IsStart(true, -50f, 3f, -60.67f, 3.32f)
                || IsStart(false, 0f, 0f, 0f, 0f))
            {
                why = "serwer: środek kręgu startu";
                return false;
            }
            if (RangeDistance(true, 9000f) != 0f || RangeDistance(false, 9000f) != 9000f)
            {
                why = "start bez limitu zasięgu";
                return false;
            }
            return true;
        }
    }
}
