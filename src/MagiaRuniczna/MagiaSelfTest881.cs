/*
 * Checks that a Bifrost crossing's price scales with time. With provisional settings changed to 2
 * essence per minute, 60 seconds must cost 2 and 300 seconds must cost 10, both marked known. The
 * computed values are appended to the line, so a mismatch shows what was produced.
 */
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.881 — Bifrost: cena przejścia liczona z esencji na minutę.
    /// </summary>
    internal static class MagiaSelfTest881
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string e) { sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.881: " + e); if (!ok) fail++; }

            var s = MagiaBifrostRules.Settings.Provisional();
            s.EssencePerMinute = 2; s.DefaultMinuteMode = 1; s.RangeMeters = 4000; s.PulseCost = 2;
            var one = MagiaBifrostRules.Price(60, s);
            var five = MagiaBifrostRules.Price(300, s);
            T(one.Known && one.Essence == 2 && five.Known && five.Essence == 10,
                "Bifrost testowo: minuta 2 esencji, 5 minut 10 (" + one.Essence + "/" + five.Essence + ")");
            return fail;
        }
    }
}
