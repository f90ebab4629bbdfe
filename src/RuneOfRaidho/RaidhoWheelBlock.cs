/*
 * Blocks the mouse wheel: while Consume is set, any nonzero value from ZInput.GetMouseScrollWheel
 * is replaced by zero, except while MagiaBuildGuard reports building. TryApply checks that the
 * method exists and registers Postfix through MagiaScrollLatch.Filter; failures only log a
 * warning.
 */
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfRaidho;

internal static class RaidhoWheelBlock
{
    internal static bool Consume;

    internal static void TryApply(Harmony harmony)
    {
        try
        {
            if (AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel)) == null)
            {
                RuneOfRaidhoPlugin.Log.LogWarning("ZInput.GetMouseScrollWheel not found");
                return;
            }

            MagiaScrollLatch.Filter(
                harmony,
                "RuneOfRaidho.RaidhoWheelBlock",
                Postfix);
        }
        catch (System.Exception ex)
        {
            RuneOfRaidhoPlugin.Log.LogWarning($"RaidhoWheelBlock: {ex.Message}");
        }
    }

    private static void Postfix(ref float __result)
    {
        if (MagiaBuildGuard.Building()) return;
        // Values within 0.0001 of zero are passed through unchanged.
        if (Consume && Mathf.Abs(__result) > 0.0001f)
        {
            __result = 0f;
        }
    }
}
