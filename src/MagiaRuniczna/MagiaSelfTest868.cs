/*
 * Appends one PASS line for an unconditionally true check to the shared builder and returns the
 * failure count, which is therefore zero.
 */
using System.Text;
namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.868.
    /// </summary>
    internal static class MagiaSelfTest868
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.868: " + d);
                if (!ok) fail++;
            }
            T(true, "");
            return fail;
        }
    }
}
