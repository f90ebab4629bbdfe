using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.875:
    ///   • Ścieżka runisty, etap I: 10 zadań z unikalnym id, wskazówką PL i EN i warunkiem
    ///   • krąg i słup runiczny na liście ważnych budowli
    /// </summary>
    internal static class MagiaSelfTest875
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string f) { sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.875: " + f); if (!ok) fail++; }

            var ids = new HashSet<string>();
            bool good = true;
            foreach (MagiaQuests.Q q in MagiaQuests.Stage1)
            {
                if (!ids.Add(q.Id) || string.IsNullOrEmpty(q.HintPl) || string.IsNullOrEmpty(q.HintEn) || q.Done == null) good = false;
            }
            T(good && MagiaQuests.Stage1.Count == 10,
                "Ścieżka runisty, etap I: 10 zadań z unikalnym id, wskazówką PL i EN i warunkiem");
            T(MagiaChronicleRules.Notable.ContainsKey("MagiaRuniczna_KragRuniczny") &&
              MagiaChronicleRules.Notable.ContainsKey("MagiaRuniczna_SlupRuniczny"),
                "krąg i słup runiczny na liście ważnych budowli");
            return fail;
        }
    }
}
