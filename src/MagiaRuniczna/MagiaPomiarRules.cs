/*
 * Pure arithmetic and formatting for the performance report, with no game types, so SelfTest can
 * check it directly. Tick counts become milliseconds through the stopwatch frequency. Raport
 * averages the total per frame and lists the most expensive slots, and Zglos uses the same total
 * to decide whether a window is logged. Names beginning with "w tym " mark sub-slots, which are
 * listed but left out of the total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>Logika pomiaru wydajności, czysta, sprawdzana bez gry.</summary>
    internal static class MagiaPomiarRules
    {
        internal const float OknoSekund = 60f;
        internal const double ProgMsNaKlatke = 1.0;
        internal const int Najdrozsze = 8; // ile kosztownych miejsc pokazać w raporcie, najdroższe pierwsze

        internal static double Ms(long ticks, long freq)
        {
            // For example, 360 ticks at 1000 per second give 360.0 ms. A non-positive frequency
            // yields 0 instead of dividing by it.
            return freq <= 0 ? 0.0 : (ticks * 1000.0 / freq);
        }

        /// <summary>Najdroższe pozycje malejąco, zera pominięte, ucięte do n.</summary>
        internal static List<int> Top(long[] sum, int n)
        {
            List<int> kol = new List<int>();
            for (int i = 0; i < sum.Length; i++) if (sum[i] > 0) kol.Add(i);
            // Sorted descending by sum. List.Sort is not stable, so slots with equal sums may come
            // out in any order.
            kol.Sort((a, b) => sum[b].CompareTo(sum[a]));
            if (kol.Count > n) kol.RemoveRange(n, kol.Count - n);
            return kol;
        }

        internal static string Raport(string[] nazwy, long[] sum, long[] max, int klatki, long freq)
        {
            long calosc = 0;
            // Sub-slots are left out of this total, yet Top below can still list them.
            for (int i = 0; i < sum.Length; i++) if (!Czesc(nazwy, i)) calosc += sum[i];
            double sr = klatki > 0 ? Ms(calosc, freq) / klatki : 0.0;
            StringBuilder sb = new StringBuilder();
            sb.Append("Wydajność moda: średnio ").Append(sr.ToString("0.00", Inv)).Append(" ms na klatkę (").Append(klatki).Append(" klatek)");
            foreach (int i in Top(sum, Najdrozsze))
            {
                // When the sum array is longer than the names, the extra slots are labelled
                // "#index".
                string nazwa = i < nazwy.Length ? nazwy[i] : "#" + i;
                // The per-slot average is taken over all frames of the window, while the maximum
                // is the largest single charge. Invariant culture keeps a dot as the decimal
                // separator.
                sb.Append("\n  ").Append(nazwa).Append(": śr. ").Append((klatki > 0 ? Ms(sum[i], freq) / klatki : 0.0).ToString("0.000", Inv))
                  .Append(" ms, najwięcej ").Append(Ms(max[i], freq).ToString("0.0", Inv)).Append(" ms");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Pozycja z nazwą zaczynającą się od "w tym " jest częścią innej pozycji — pokazywana
        /// osobno, ale nie wchodzi do sumy.
        /// </summary>
        internal static bool Czesc(string[] nazwy, int i)
        {
            return nazwy != null && i < nazwy.Length && nazwy[i] != null && nazwy[i].StartsWith("w tym ");
        }

        /// <summary>Czy okno jest na tyle drogie, żeby zapisać raport w dzienniku.</summary>
        internal static bool Zglos(long[] sum, int klatki, long freq)
        {
            // Without names, nothing counts as a sub-slot, so every entry enters the total.
            return Zglos(null, sum, klatki, freq);
        }

        internal static bool Zglos(string[] nazwy, long[] sum, int klatki, long freq)
        {
            long calosc = 0;
            for (int i = 0; i < sum.Length; i++) if (!Czesc(nazwy, i)) calosc += sum[i];
            // Zero frames never reports. Otherwise the total per frame must reach 1.0 ms; for
            // example, 50 ticks at 1000/s over 100 frames is 0.5 ms and is not reported.
            return klatki > 0 && Ms(calosc, freq) / klatki >= ProgMsNaKlatke;
        }

        internal static bool SelfTest(out string why)
        {
            long freq = 1000;
            long[] sum = { 10, 0, 300, 50 };
            long[] max = { 2, 0, 40, 9 };
            List<int> top = Top(sum, 2);
            // The entries with sum > 0 are 0, 2 and 3. Sorted, they give 300, 50, 10, and trimming
            // to 2 leaves indices 2 and 3.
            bool ok = top.Count == 2 && top[0] == 2 && top[1] == 3;
            // 10 + 300 + 50 = 360 ticks, which is 360 ms at freq 1000; over 100 frames that is
            // 3.60 ms.
            string r = Raport(new[] { "A", "B", "C", "D" }, sum, max, 100, freq); // 3,6 ms na klatkę, za progiem
            ok &= r.Contains("średnio 3.60 ms") && r.IndexOf("C:") < r.IndexOf("D:") && !r.Contains("B:") && r.Contains("najwięcej 40.0 ms");
            string r2 = Raport(new[] { "A", "w tym A1" }, new long[] { 100, 90 }, new long[] { 1, 1 }, 100, freq);
            // Only A's 100 ticks count: 100 ms over 100 frames gives 1.00.
            ok &= r2.Contains("średnio 1.00 ms"); // część nie podwaja sumy
            ok &= Zglos(sum, 100, freq) && !Zglos(new long[] { 50 }, 100, freq); // 3,6 i 0,5 ms na klatkę
            why = ok ? "pomiar: najdroższe pierwsze, zera pominięte, raport tylko powyżej 1 ms na klatkę" : "zły raport pomiaru: " + r;
            return ok;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
