/*
 * TryApply checks that ZInput.GetMouseScrollWheel exists and passes Postfix to
 * MagiaScrollLatch.Filter under this id, logging a warning instead of throwing on any failure.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfAnsuz
{
    // Zeroes the scroll wheel while Consume is set, so the notch is not also
    // handled elsewhere. Building keeps the wheel untouched.
    internal static class AnsuzWheelBlock
    {
        /// <summary>
        /// This is a static switch that other code sets; it has no effect until TryApply has
        /// registered Postfix.
        /// </summary>
        internal static bool Consume;

        internal static void TryApply(Harmony harmony)
        {
            try
            {
                if (AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel") == null)
                {
                    RuneOfAnsuzPlugin.Log.LogWarning("ZInput.GetMouseScrollWheel not found");
                    return;
                }

                MagiaRuniczna.MagiaScrollLatch.Filter(harmony, "RuneOfAnsuz.AnsuzWheelBlock", Postfix);
            }
            catch (Exception ex)
            {
                RuneOfAnsuzPlugin.Log.LogWarning(string.Concat("AnsuzWheelBlock: ", ex.Message));
            }
        }

        private static void Postfix(ref float __result)
        {
            if (MagiaRuniczna.MagiaBuildGuard.Building())
            {
                return;
            }
            // The building check runs first, so building always wins over Consume; values at or
            // below 0.0001 are left as they are.
            if (Consume && Mathf.Abs(__result) > 0.0001f)
            {
                __result = 0f;
            }
        }

        internal static int ReadNotch()
        {
            return MagiaRuniczna.MagiaScrollLatch.UnityNotch();
        }
    }
}
