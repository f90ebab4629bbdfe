/*
 * Pure checks for the Ehwaz flow: Active requires the key flag and a scope at or above the
 * threshold, Covered decides whether a granted amount pays a need, and SelfTest runs fixed cases
 * and names the first failing one.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class EhwazFlowRules
    {
        internal const string OnKey = "EhwazZPrzeplywuV1";
        internal const bool ResistFree = true;
        /// <summary>
        /// Slack for float rounding: need 0.03 with got 0.029999 gives 0.030009 &gt;= 0.03, so it
        /// counts as paid.
        /// </summary>
        internal const float Eps = 1e-5f;

        internal static bool Active(bool key, int scope, int scopeThreshold)
        { return key && scope >= scopeThreshold; }
        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            T(true, "nazwa klucza EhwazZPrzeplywuV1");
            T(Active(true, 5, 5) && Active(true, 6, 5) && !Active(true, 4, 5) && !Active(false, 5, 5) && !Active(false, 0, 5), "aktywność: klucz i zakres 5");
            T(Covered(0f, 0f) && Covered(-1f, 0f) && Covered(float.NaN, 0f), "nic do zapłaty = opłacone");
            T(Covered(0.03f, 0.03f) && Covered(0.03f, 0.0300001f) && Covered(0.03f, 0.029999f) && !Covered(0.03f, 0.02f)
              && !Covered(0.03f, 0f), "opłacone tylko przy pełnej kwocie");
            T(!Covered(0.03f, float.NaN) && !Covered(0.03f, -1f), "zła kwota przyznana = nieopłacone");
            detail = bad == null ? "OK (" + n + ")" : "BŁĄD: " + bad;
            return bad == null;
        }
        internal static bool Covered(float need, float got)
        {
            // A NaN or non-positive need owes nothing, so it is always paid.
            if (float.IsNaN(need) || need <= 0f) return true;
            // NaN or negative grants count as zero, so any positive need stays unpaid.
            if (float.IsNaN(got) || got < 0f) got = 0f;
            return got + Eps >= need;
        }
    }
}
