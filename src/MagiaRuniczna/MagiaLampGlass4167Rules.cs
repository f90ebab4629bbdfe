/*
 * Computes emission color for lamp glass. Rune materials keep their emission unchanged. Other
 * materials get an emission whose strength is the brightest input channel, capped at 0.40 for
 * lights and 0.22 otherwise, recolored to the proportions of the chosen tint. SelfTest checks both
 * caps and the rune case.
 */
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaLampGlass4167Rules
    {
        internal const float CapLight = 0.40f;
        internal const float CapOther = 0.22f;

        // E(x)=min(cap,max_c x)·tint/max_c tint; runa bez zmian.
        internal static void TintCappedEmit(bool isRune, bool isLight, float er, float eg, float eb,
                                            float tr, float tg, float tb,
                                            out float r, out float g, out float b)
        {
            if (isRune) { r = er; g = eg; b = eb; return; }
            float cap = isLight ? CapLight : CapOther;
            // Example for a light: emission (0.8, 0.4, 0.2) has a brightest channel of 0.8, which
            // is capped to 0.40. Tint (1, 0.5, 0) then gives (0.40, 0.20, 0).
            float emitMax = er; if (eg > emitMax) emitMax = eg; if (eb > emitMax) emitMax = eb;
            if (emitMax > cap) emitMax = cap;
            float tintMax = tr; if (tg > tintMax) tintMax = tg; if (tb > tintMax) tintMax = tb;
            // A black tint gives black emission and avoids dividing by zero.
            if (tintMax < 1e-6f) { r = 0f; g = 0f; b = 0f; return; }
            r = tr / tintMax * emitMax; g = tg / tintMax * emitMax; b = tb / tintMax * emitMax;
        }

        /// <summary>
        /// Returns false at the first failing case, with a Polish reason in why. On success why
        /// holds a summary.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            // runa bez zmian
            float r, g, b;
            TintCappedEmit(true, true, 0.1f, 0.2f, 0.3f, 1f, 0.2f, 0.1f, out r, out g, out b);
            if (r != 0.1f || g != 0.2f || b != 0.3f) { why = "runa zmieniona"; return false; }
            // światło: sufit 0,40, kolor z wybranej barwy
            TintCappedEmit(false, true, 0.8f, 0.40f, 0.2f, 1f, 0.5f, 0f, out r, out g, out b);
            if (Mathf.Abs(r - 0.40f) > 1e-5f || Mathf.Abs(g - 0.2f) > 1e-5f || b > 1e-5f) { why = "cap 0,40 GlowLight"; return false; }
            // pozostałe źródła: sufit 0,22
            TintCappedEmit(false, false, 0.5f, 0.1f, 0.1f, 0f, 1f, 0f, out r, out g, out b);
            if (r > 1e-5f || Mathf.Abs(g - 0.22f) > 1e-5f || b > 1e-5f) { why = "cap 0,22 poza GlowLight"; return false; }
            why = "runa bez zmian, cap 0,40/0,22, hue/sat z wybranej barwy";
            return true;
        }
    }
}
