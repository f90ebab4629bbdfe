/*
 * Checks the night-lamp effect list and brightness curve, then the wild-sign roll at 0% and 100%
 * chance, appending one PASS or FAIL line per check to the shared builder and returning how many
 * failed.
 */
using System;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.870.
    ///   • Lampka: lista efektów (PL i EN), jasność w bezpiecznym zakresie, zły numer efektu przycięty
    ///   • Dzikie znaki: szansa z zakładki Świat
    /// </summary>
    internal static class MagiaSelfTest870
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string p) { sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.870: " + p); if (!ok) fail++; }

            T(MagiaNightLampRules.FxNames.Length == 5 && MagiaNightLampRules.FxNamesEn.Length == 5,
                "lampka: 4 efekty + bez efektu (PL i EN)");

            /* Krzywa jasności: zawsze w granicy, a efekty się od siebie różnią */
            bool bounds = true; float mn = 9f, mx = -9f;
            // Samples effects 1 and 3 at 400 times spaced 0.037 apart; every value must lie within
            // 0.1–1.5, and the spread over both effects must exceed 0.4.
            foreach (int f in new int[] { 1, 3 })
                for (int i = 0; i < 400; i++)
                {
                    float k = MagiaNightLampRules.FxMul(f, i * 0.037, 1.3f);
                    if (k < 0.1f || k > 1.5f) bounds = false;
                    mn = Math.Min(mn, k); mx = Math.Max(mx, k);
                }
            T(bounds && mx - mn > 0.4f, "lampka: pulsowanie i oddech zmieniają jasność w bezpiecznym zakresie (" + mn.ToString("0.00") + "–" + mx.ToString("0.00") + ")");
            // Clamping 9 to 4 matches the five-entry name lists, whose indices run from 0 to 4.
            T(MagiaNightLampRules.FxMul(0, 12.3, 0f) == 1f && MagiaNightLampRules.FxClamp(9) == 4,
                "bez efektu = stała jasność; zły numer efektu przycięty");
            int hits = 0, full = 0;
            for (int I = 0; I < 200; I++)
            {
                float h, r, s;
                if (MagiaWildSignRules.Roll(7, I, 3, 64f, 0f, out h, out r, out s)) hits++;
                // The out values are not used here; with chance 1, every one of the 200 zones must
                // hit, while with chance 0 none may.
                if (MagiaWildSignRules.Roll(7, I, 3, 64f, 1f, out s, out r, out h)) full++;
            }
            T(hits == 0 && full == 200, "dzikie znaki: szansa z zakładki Świat działa (0% = żaden, 100% = każda strefa)");
            return fail;
        }
    }
}
