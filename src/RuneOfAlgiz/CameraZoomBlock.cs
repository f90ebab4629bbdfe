/*
 * Zeroes the value returned by ZInput.GetMouseScrollWheel while the local player has the rune
 * equipped. It does this through a postfix registered with MagiaScrollLatch.Filter, so scrolling
 * has no effect during that time.
 */
using System;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAlgiz;

internal static class CameraZoomBlock
{
    internal static void TryApply(Harmony harmony)
    {
        try
        {
            // If the scroll method does not exist, the filter is not registered and a warning is
            // logged instead.
            if (AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel)) == null)
            {
                RuneOfAlgizPlugin.Log.LogWarning("ZInput.GetMouseScrollWheel not found");
                return;
            }

            MagiaScrollLatch.Filter(harmony, "RuneOfAlgiz.CameraZoomBlock", Postfix);
        }
        catch (Exception ex)
        {
            RuneOfAlgizPlugin.Log.LogWarning($"CameraZoomBlock: {ex.Message}");
        }
    }

    private static void Postfix(ref float __result)
    {
        // Near-zero readings return at once, so the player lookup runs only on actual scroll
        // input.
        if (Mathf.Abs(__result) < 0.0001f) return;
        try
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (!RuneCaster.IsRuneEquipped(player)) return;
            __result = 0f;
        }
        catch (Exception e) { MagiaLog.Site("RuneOfAlgiz/CameraZoomBlock.Postfix#1", e); }
    }
}
