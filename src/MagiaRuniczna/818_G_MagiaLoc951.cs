/*
 * Chooses between a Polish and an English value, returning the Polish one only when the language
 * mode is PL. ForcePl binds the language config from the plugin instance if it is not bound yet,
 * then checks the mode. Any exception is logged through MagiaLog.Site and treated as not PL, so
 * English is the fallback.
 */
namespace MagiaRuniczna
{
    internal static class MagiaLoc951
    {
        internal static bool ForcePl()
        {
            try
            {
                if (MagiaLang.Cfg == null
                    && MagiaRunicznaPlugin.Instance != null)
                {
                    MagiaLang.Bind(MagiaRunicznaPlugin.Instance.Config);
                }
                return MagiaLoc951Rules.EnglishTableIsPolish(MagiaLang.Mode);
            }
            catch (System.Exception e)
            {
                MagiaLog.Site("MagiaLoc951.ForcePl", e);
                return false;
            }
        }

        internal static System.Collections.Generic.Dictionary<string, string>
            EnglishTable(
                System.Collections.Generic.Dictionary<string, string> pl,
                System.Collections.Generic.Dictionary<string, string> en)
        {
            // Returns a new dictionary built from the chosen one, so callers can change the result
            // without altering either source table.
            return new System.Collections.Generic.Dictionary<string, string>(
                ForcePl() ? pl : en);
        }

        internal static string En(string pl, string en)
        {
            return ForcePl() ? pl : en;
        }
    }

    internal static class MagiaLoc951Rules
    {
        internal static bool EnglishTableIsPolish(MagiaLangRules.Mode m)
        {
            return m == MagiaLangRules.Mode.PL;
        }
    }
}
