/*
 * Zeroes the value ZInput.GetMouseScrollWheel returns while the rune caster claims the wheel, so
 * the camera does not zoom. TryApply registers Postfix as a scroll filter through
 * MagiaScrollLatch, and any failure during setup is only logged.
 */
using System;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfLight
{
    // Blokuje przybliżanie kamery kółkiem myszy, gdy kółko obsługuje mechanika rzucania.
    internal static class CameraZoomBlock
    {
        internal static void TryApply(Harmony harmony)
        {
            try
            {
                // Checking the target first turns a missing method into a named warning instead of
                // an exception.
                if (AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel") == null)
                {
                    RuneOfLightPlugin.Log.LogWarning("ZInput.GetMouseScrollWheel not found");
                    return;
                }
                MagiaScrollLatch.Filter(harmony, "RuneOfLight.CameraZoomBlock", Postfix);
                MagiaScrollLatch.Ensure(harmony);
            }
            catch (Exception e)
            {
                RuneOfLightPlugin.Log.LogWarning("CameraZoomBlock: " + e.Message);
            }
        }

        private static void Postfix(ref float __result)
        {
            // W trybie budowania kółko zostaje dla gry.
            if (MagiaBuildGuard.Building()) return;
            // A scroll value near zero is left as is, without querying the caster.
            if (Mathf.Abs(__result) < 0.0001f) return;
            try
            {
                if (RuneCaster.ConsumesScrollWheel) __result = 0f;
            }
            catch (Exception e)
            {
                MagiaLog.Site("RuneOfLight/CameraZoomBlock.Postfix#1", e);
            }
        }
    }
}
