// Przy zamknieciu swiata (ZNet.OnDestroy) przywraca oryginalne kolory trawy
// zmienione przez astralny wzrok.
using System;
using System.Reflection;
using HarmonyLib;

namespace MagiaRuniczna
{
    /// <summary>
    /// Hooks world shutdown so grass colours changed by astral sight are put back.
    /// </summary>
    internal static class MagiaAstralRestore937
    {
        internal static void Apply(Harmony h)
        {
            // With no Harmony instance nothing is patched and nothing is logged.
            if (h == null) return;
            try
            {
                MethodInfo m = AccessTools.Method(typeof(ZNet), "OnDestroy");
                // If the method is missing, the code only warns; grass is then restored on the
                // next world entry.
                if (m != null)
                    h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaAstralRestore937), "Restore"));
                else
                    MagiaRunicznaPlugin.Log?.LogWarning("[Astralny wzrok] brak ZNet.OnDestroy – kolor trawy wróci dopiero po wejściu do świata");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaAstralRestore937.Apply", ex); }
        }

        /// <summary>
        /// Runs as a void prefix, so ZNet.OnDestroy still runs afterwards, and a restore error is
        /// logged instead of reaching shutdown.
        /// </summary>
        private static void Restore()
        {
            try { AstralGrass.RestoreNow(); }
            catch (Exception ex) { MagiaLog.Site("MagiaAstralRestore937.Restore", ex); }
        }
    }
}
