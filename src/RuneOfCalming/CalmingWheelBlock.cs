/*
 * Zeroes the mouse-wheel value returned by ZInput.GetMouseScrollWheel while Consume is set, except
 * during building. Setting Consume also updates the shared scroll latch under "Wunjo". TryApply
 * installs the filter with a Harmony instance, and ReadNotch returns the notch held by that latch.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfCalming
{
    /// <summary>Swallows the mouse wheel while the calming circle consumes it (not while building).</summary>
    internal static class CalmingWheelBlock
    {
        private static bool _consume;

        internal static bool Consume
        {
            get => _consume;
            set
            {
                _consume = value;
                // Keeps the shared latch in step with the local flag, so both change together.
                MagiaRuniczna.MagiaScrollLatch.Set("Wunjo", value);
            }
        }

        internal static void TryApply(Harmony harmony)
        {
            MagiaRuniczna.MagiaScrollLatch.Ensure(harmony);

            try
            {
                // If the method can't be found, no filter is installed and the wheel is never
                // blocked.
                if (AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel)) == null)
                {
                    RuneOfCalmingPlugin.Log.LogWarning("ZInput.GetMouseScrollWheel not found");
                    return;
                }
                MagiaRuniczna.MagiaScrollLatch.Filter(
                    harmony,
                    "RuneOfCalming.CalmingWheelBlock",
                    Postfix);
            }
            catch (Exception ex)
            {
                RuneOfCalmingPlugin.Log.LogWarning("CalmingWheelBlock: " + ex.Message);
            }
        }

        private static void Postfix(ref float __result)
        {
            // While building the wheel value passes through unchanged.
            if (MagiaRuniczna.MagiaBuildGuard.Building())
            {
                return;
            }
            // Only a non-zero reading is replaced with 0.
            if (Consume && Mathf.Abs(__result) > 0.0001f)
            {
                __result = 0f;
            }
        }

        internal static int ReadNotch()
        {
            return MagiaRuniczna.MagiaScrollLatch.LatchedNotch();
        }
    }
}
