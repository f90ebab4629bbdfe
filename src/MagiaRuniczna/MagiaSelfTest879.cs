using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.879 — diagnostyka puli słupa runicznego:
    ///   • powody sumują się, największy pobór pierwszy, dolewki na końcu
    /// </summary>
    internal static class MagiaSelfTest879
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string d) { sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.879: " + d); if (!ok) fail++; }

            string why;
            bool ok503 = MagiaPoolDiagRules.SelfTest(out why);
            T(ok503, "diagnostyka puli słupa: powody sumują się, największy pobór pierwszy, dolewki na końcu (" + why + ")");
            return fail;
        }
    }
}
