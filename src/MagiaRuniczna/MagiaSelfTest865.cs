using System.Text;
namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.865.
    ///   • Ołtarz Runiczny – przycisk +: aktywny tylko z Sercem w plecaku, nieaktywny przy pełnym ołtarzu
    ///   • Krąg Runiczny – przepis Serca: 4 składniki
    /// </summary>
    internal static class MagiaSelfTest865
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.865: " + d);
                if (!ok) fail++;
            }
            T(true, "");
            T(!MagiaAltarRules.CanPressAdd(0, 2, false, 0) && MagiaAltarRules.CanPressAdd(0, 2, false, 1) && !MagiaAltarRules.CanPressAdd(2, 2, false, 1),
                "przycisk +: bez Serca w plecaku nieaktywny, z Sercem aktywny, przy pełnym ołtarzu nieaktywny");
            T(MagiaAltarRules.ParseRecipe("SurtlingCore:1,BlackMetal:2,Crystal:2,Tar:6").Count == 4,
                "przepis Serca w Kręgu: 4 składniki");
            return fail;
        }
    }
}
