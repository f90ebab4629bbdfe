using System;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.878 — wzrok Mannaza:
    ///   • Mannaz „w skrócie” opisuje wzrok (krótkie E) i skupienie (przytrzymane E), PL i EN
    ///   • dawny klawisz P i kółko nie włączają wzroku
    /// </summary>
    internal static class MagiaSelfTest878
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string d) { sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.878: " + d); if (!ok) fail++; }

            string pl = MagiaRuneHow.For("Mannaz", false), en = MagiaRuneHow.For("Mannaz", true);
            T(pl != null && pl.Contains("Krótkie E – wzrok") && pl.Contains("skupienie")
              && en != null && en.Contains("Short E – sight"),
              "Mannaz „w skrócie” opisuje wzrok (krótkie E) i skupienie (przytrzymane E), PL i EN");
            T(!MannazVisionRules.LegacyKeyActivates && !MannazVisionRules.UsesWheel,
              "dawny klawisz P i kółko nie włączają wzroku");
            return fail;
        }
    }
}
