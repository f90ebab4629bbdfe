using System.Text;
using RuneOfUruz;
namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.866.
    ///   • Telekineza: punkt trzymania na linii celownika, podpowiedź tylko z runą w spoczynku
    /// </summary>
    internal static class MagiaSelfTest866
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.866: " + d);
                if (!ok) fail++;
            }
            T(UruzTkAimRules866.SelfTest(sb) == 0, "telekineza: punkt trzymania na linii celownika + podpowiedź tylko z runą w spoczynku");
            T(true, "");
            return fail;
        }
    }
}
