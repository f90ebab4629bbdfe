/*
 * Changes taming and breeding for creatures standing where MagiaSynergy.WunjoJeranAt reports the
 * Wunjo and Jera synergy. Apply hooks a prefix onto Tameable.DecreaseRemainingTime and a prefix
 * and postfix onto Procreation.Procreate, each in its own try, so one failed hook does not block
 * the other. For Procreate, the prefix saves the original pregnancy fields in a per-call ProcState
 * and writes divided values. The postfix writes the saved values back, so the change lasts only
 * for that call.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Synergia Wunjo + Jera z Tameable / Procreation: w strefie obu run oswajanie postępuje szybciej,
    // a przy rozmnażaniu szansa i czas ciąży są na czas wywołania dzielone przez mnożnik.
    internal static class MagiaSynergyPatches
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                // The float overload is looked up explicitly; if it is not found, a warning is
                // logged instead of patching.
                var m = AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime", new[] { typeof(float) });
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(MagiaSynergyPatches), nameof(TamePrefix)));
                else MagiaRunicznaPlugin.Log.LogWarning("Synergie: brak Tameable.DecreaseRemainingTime.");
            }
            catch (System.Exception ex) { MagiaRunicznaPlugin.Log.LogWarning("Synergie Tameable: " + ex.Message); }
            try
            {
                var m = AccessTools.Method(typeof(Procreation), "Procreate");
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(MagiaSynergyPatches), nameof(ProcreatePrefix)),
                    postfix: new HarmonyMethod(typeof(MagiaSynergyPatches), nameof(ProcreatePostfix)));
                else MagiaRunicznaPlugin.Log.LogWarning("Synergie: brak Procreation.Procreate.");
            }
            catch (System.Exception ex) { MagiaRunicznaPlugin.Log.LogWarning("Synergie Procreation: " + ex.Message); }
        }

        // Wunjo + Jera: ubywający czas oswajania mnożony przez mnożnik (co najmniej 1).
        private static void TamePrefix(Tameable __instance, ref float time)
        {
            if (__instance == null || time <= 0f) return;
            if (!MagiaSynergy.WunjoJeranAt(__instance.transform.position)) return;
            float mul = MagiaSynergy.WunjoJeranTameMul != null ? MagiaSynergy.WunjoJeranTameMul.Value : 1.5f;
            // Mathf.Max keeps the factor at or above 1, so a low setting never slows taming; with
            // 1.5, a time of 2 becomes 3.
            time *= Mathf.Max(1f, mul);
        }

        private struct ProcState { public bool Boosted; public float Chance; public float Duration; }

        private static void ProcreatePrefix(Procreation __instance, ref ProcState __state)
        {
            // Reset first so every early return leaves Boosted false and the postfix does nothing.
            __state = default;
            if (__instance == null) return;
            if (!MagiaSynergy.WunjoJeranAt(__instance.transform.position)) return;
            float mul = MagiaSynergy.WunjoJeranProcMul != null ? MagiaSynergy.WunjoJeranProcMul.Value : 1.25f;
            // A factor at or near 1 skips the swap entirely.
            if (mul <= 1.001f) return;
            __state.Boosted = true;
            __state.Chance = __instance.m_pregnancyChance;
            __state.Duration = __instance.m_pregnancyDuration;
            // With mul 1.25, a chance of 0.5 becomes 0.4 and a duration of 60 becomes 48; the
            // duration never drops below 0.5.
            __instance.m_pregnancyChance = Mathf.Clamp01(__state.Chance / mul);
            __instance.m_pregnancyDuration = Mathf.Max(0.5f, __state.Duration / mul);
        }

        private static void ProcreatePostfix(Procreation __instance, ProcState __state)
        {
            // Restores only when the prefix actually replaced the fields.
            if (!__state.Boosted || __instance == null) return;
            __instance.m_pregnancyChance = __state.Chance;
            __instance.m_pregnancyDuration = __state.Duration;
        }
    }
}
