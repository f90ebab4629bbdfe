/*
 * Runs the self-tests of four Bifrost rule classes in turn: bridge rules, map, surface and
 * placement. Each result becomes one PASS or FAIL line whose text carries the reason string that
 * self-test returned, and all four run even when an earlier one fails.
 */
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.880 — Most Bifrost: reguły mostu, mapa, powierzchnia i stawianie.
    /// </summary>
    internal static class MagiaSelfTest880
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string f) { sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.880: " + f); if (!ok) fail++; }
            string why;
            bool okL = MagiaBifrostRules.SelfTest(out why);
            T(okL, "Bifrost: reguły mostu (" + why + ")");
            string why2;
            bool okM = MagiaBifrostMapRules.SelfTest(out why2);
            T(okM, "Bifrost: mapa (" + why2 + ")");
            string why3;
            bool okS = MagiaBifrostSurface.SelfTest(out why3);
            T(okS, "Bifrost: powierzchnia (" + why3 + ")");
            string why4;
            bool okP = MagiaBifrostPlace.SelfTest(out why4);
            T(okP, "Bifrost: stawianie (" + why4 + ")");
            return fail;
        }
    }
}
