using System.Text;
namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.867.
    ///   • Pierścień przytrzymania: postęp 0 nie zapala żadnej kulki, pełny zapala wszystkie 36
    /// </summary>
    internal static class MagiaSelfTest867
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.867: " + d);
                if (!ok) fail++;
            }
            T(true, "");
            T(MagiaHoldRing.Lit(0f) == 0 && MagiaHoldRing.Lit(1f) == 36,
                "postęp 0 = żadna kulka, 1 = wszystkie");
            return fail;
        }
    }
}
