/*
 * Swallows mouse wheel input while Consume is set by registering a filter on
 * ZInput.GetMouseScrollWheel results through MagiaScrollLatch; building mode is exempt.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfShelter
{
    internal static class ShelterWheelBlock
    {
        /// <summary>
        /// Only read in this class; while it is true and the player is not building, every non-zero
        /// wheel reading becomes 0.
        /// </summary>
        internal static bool Consume;

        internal static void TryApply(Harmony harmony)
        {
            try
            {
                // The filter is registered only if the wheel method exists; otherwise a warning is
                // logged and nothing is hooked.
                if (AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel") == null)
                {
                    RuneOfShelterPlugin.Log.LogWarning("ZInput.GetMouseScrollWheel not found");
                    return;
                }
                MagiaRuniczna.MagiaScrollLatch.Filter(harmony, "RuneOfShelter.ShelterWheelBlock",
                    new MagiaRuniczna.MagiaScrollLatch.WheelFilter(Postfix));
            }
            catch (Exception ex)
            {
                RuneOfShelterPlugin.Log.LogWarning("ShelterWheelBlock: " + ex.Message);
            }
        }

        private static void Postfix(ref float __result)
        {
            if (MagiaRuniczna.MagiaBuildGuard.Building())
            {
                return;
            }
            // Readings within 0.0001 of zero are left unchanged.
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
