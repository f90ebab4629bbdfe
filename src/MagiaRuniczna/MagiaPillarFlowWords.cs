/*
 * Swaps eitr wording for energy wording only when flow is on and the text is non-empty; otherwise
 * the text comes back unchanged. SelfTest checks one sentence each way, plus null.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Podmienia słowa o eitrze na słowa o energii, gdy flow jest włączone.</summary>
    internal static class MagiaPillarFlowWords
    {
        internal static string Apply(string s, bool flow)
        {
            if (!flow || string.IsNullOrEmpty(s))
            {
                return s;
            }
            // The longer forms are replaced first. Doing "eitr" before "eitru" would turn "eitru"
            // into "energięu".
            return s.Replace("Eitru", "Energii").Replace("eitru", "energii").Replace("Eitr", "Energia").Replace("eitr", "energię");
        }
        internal static bool SelfTest(out string detail)
        {
            string a = Apply("Przytrzymaj E na słupie, aby dolać eitr. Wspólny zapas obu pól: 300 eitru.", true);
            string b = Apply("1.20 eitru na sekundę", false);
            bool ok = a == "Przytrzymaj E na słupie, aby dolać energię. Wspólny zapas obu pól: 300 energii." && b == "1.20 eitru na sekundę" && Apply(null, true) == null;
            detail = ok ? "ok" : a + " | " + b;
            return ok;
        }
    }
}
