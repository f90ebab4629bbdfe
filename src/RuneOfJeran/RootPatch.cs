/*
 * Multiplies a ResourceRoot's regeneration rate for a single UpdateTick when the root stands in a
 * working growth zone. TryApply resolves the private method and fields by reflection and installs
 * a Harmony prefix and postfix, logging a warning and skipping the patch if any lookup fails or
 * throws. The prefix measures elapsed time like the root does, gets a factor from JeranRootRules,
 * and when it exceeds 1 saves the original rate in Harmony's __state before scaling the field; the
 * postfix writes that value back.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfJeran
{
    // Korzenie (ResourceRoot) w kręgu Jerana: regeneracja mnożona tylko gdy strefa wzrostu działa.
    // Patch: prefix podmienia m_regenPerSec tylko na czas UpdateTick, postfix przywraca — bez skutków ubocznych.
    internal static class RootPatch
    {
        /// <summary>
        /// Set once in TryApply and read by Prefix; patching happens only after both resolved.
        /// </summary>
        private static FieldInfo s_nview, s_regen;

        internal static void TryApply(Harmony harmony)
        {
            try
            {
                var update = AccessTools.Method(typeof(ResourceRoot), "UpdateTick");
                s_nview = AccessTools.Field(typeof(ResourceRoot), "m_nview");
                s_regen = AccessTools.Field(typeof(ResourceRoot), "m_regenPerSec");
                if (update == null || s_nview == null || s_regen == null)
                {
                    RuneOfJeranPlugin.Log.LogWarning("RootPatch: brak ResourceRoot.UpdateTick albo pól");
                    return;
                }
                harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(RootPatch), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(RootPatch), nameof(Postfix)));
                RuneOfJeranPlugin.Log.LogInfo("RootPatch 0.40.303: korzenie Yggdrasila w kręgu Jerana ×"
                    + JeranRootRules.Mul(RuneOfJeranPlugin.RootMulValue).ToString());
            }
            catch (Exception e)
            {
                RuneOfJeranPlugin.Log.LogWarning("RootPatch pominięty: " + e.Message);
            }
        }

        // NaN = bez patchu — postfix nie rusza regenPerSec
        private static void Prefix(ResourceRoot __instance, out float __state)
        {
            __state = float.NaN;
            try
            {
                if (!RuneOfJeranPlugin.RootOn || __instance == null) return;
                var nview = s_nview.GetValue(__instance) as ZNetView;
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null) return;
                DateTime now = ZNet.instance.GetTime();
                long last = nview.GetZDO().GetLong(ZDOVars.s_lastTime, now.Ticks); // jak vanilla ResourceRoot
                // Seconds since the stored last time; when none is stored the default is now,
                // giving 0 and an early return.
                float dt = (float)(now - new DateTime(last)).TotalSeconds;
                if (dt <= 0f) return;
                var zone = GrowthZone.FindCovering(__instance.transform.position);
                bool inZone = zone != null && JeranRootRules.ZoneWorks(zone.TimeMultiplier);
                float mul = JeranRootRules.Factor(true, inZone, RuneOfJeranPlugin.RootMulValue, dt);
                // Factors within 0.0001 of 1 leave the field untouched and __state NaN.
                if (mul <= 1.0001f) return; // brak mnożnika
                float saved = __instance.m_regenPerSec;
                __state = saved;
                __instance.m_regenPerSec = saved * mul;
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfJeran/RootPatch.Prefix#1", ex); }
        }

        private static void Postfix(ResourceRoot __instance, float __state)
        {
            try { if (!float.IsNaN(__state) && __instance != null) __instance.m_regenPerSec = __state; }
            catch (Exception ex) { MagiaLog.Site("RuneOfJeran/RootPatch.Postfix#1", ex); }
        }
    }
}
