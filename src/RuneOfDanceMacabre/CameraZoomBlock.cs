/*
 * Stops the mouse wheel from zooming the camera while the rune is equipped. TryApply first checks
 * that ZInput.GetMouseScrollWheel exists, then hands Postfix to MagiaScrollLatch.Filter under a
 * fixed id. Postfix then forces the returned scroll value to zero for the local player.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDanceMacabre
{
    /// Gdy runa jest w equipie, kółko myszy nie zmienia zoomu kamery: filtr rejestrowany przez
    /// `MagiaScrollLatch` zeruje wynik ZInput.GetMouseScrollWheel.
    internal static class CameraZoomBlock
    {
        internal static void TryApply(Harmony harmony)
        {
            try
            {
                // If the method is absent, only a warning is logged and Filter is never called.
                if (AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel") == null)
                {
                    RuneOfDanceMacabrePlugin.Log.LogWarning("ZInput.GetMouseScrollWheel not found");
                    return;
                }
                MagiaScrollLatch.Filter(harmony, "RuneOfDanceMacabre.CameraZoomBlock", Postfix);
            }
            catch (Exception e)
            {
                RuneOfDanceMacabrePlugin.Log.LogWarning("CameraZoomBlock: " + e.Message);
            }
        }

        private static void Postfix(ref float __result)
        {
            // Scroll values under 0.0001 in magnitude count as no scroll and skip the player and
            // rune checks.
            if (Mathf.Abs(__result) < 0.0001f) return;

            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                if (!RuneCaster.IsRuneEquipped(p)) return;
                __result = 0f;
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfDanceMacabre/CameraZoomBlock.Postfix#1", ex); }
        }
    }
}
