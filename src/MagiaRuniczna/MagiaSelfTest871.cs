using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.871.
    ///   • Rozpoznanie: Raidho z pniem dłuższym niż noga nie wpada w Berkano
    /// </summary>
    internal static class MagiaSelfTest871
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string p) { sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.871: " + p); if (!ok) fail++; }
            string why;
            { bool __l866 = MagiaGlyphRecognizer.LegSelfTest(out why);
            T(__l866, "Raidho z pniem dłuższym niż noga nie wpada w Berkano; wzorce Raidho i Berkano bez zmian" + (__l866 ? "" : " (" + why + ")")); }
            return fail;
        }
    }
}
