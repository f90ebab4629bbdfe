using System.Text;
using RuneOfUruz;
namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.864.
    ///   • Pierścień Uruza do zgaszenia, gdy żadna czynność go nie trzyma (dawniej wisiał)
    ///   • Szał w ładowaniu i telekineza – pierścień zostaje
    /// </summary>
    internal static class MagiaSelfTest864
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.864: " + d);
                if (!ok) fail++;
            }
            T(UruzRingRules864.Orphan(true, false, false, false, false, false),   "Uruz: widoczny pierścień bez czynności = do zgaszenia (dawniej wisiał)");
            T(!UruzRingRules864.Orphan(true, true, false, false, false, false) && !UruzRingRules864.Orphan(true, false, false, false, false, true), "Szał w ładowaniu / telekineza – pierścień zostaje");
            return fail;
        }
    }
}
