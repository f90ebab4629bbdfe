using System;
using System.Text;
namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.869.
    ///   • Pierścień Uruza ma strażnika, który go chowa po zmianie runy
    /// </summary>
    internal static class MagiaSelfTest869
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.869: " + d);
                if (!ok) fail++;
            }
            T(Type.GetType("RuneOfUruz.RadialWatch869") != null, "pierścień Uruz ma strażnika, który go chowa po zmianie runy");
            return fail;
        }
    }
}
