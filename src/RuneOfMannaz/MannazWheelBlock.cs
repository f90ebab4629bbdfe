/*
 * Zeroes the mouse-wheel value while places mode is on and the local player has a rune equipped.
 * It does this through a postfix installed with MagiaScrollLatch.Filter under Name.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace RuneOfMannaz
{
    // Blokada rolki myszy: gdy tryb miejsc jest włączony, a gracz ma założoną runę,
    // ruch rolki jest zerowany.
    internal static class MannazWheelBlock
    {
        internal const string Name = "RuneOfMannaz.MannazWheelBlock";

        internal static void TryApply(Harmony harmony)
        {
            try
            {
                MagiaRuniczna.MagiaScrollLatch.Filter(harmony, Name,
                    new MagiaRuniczna.MagiaScrollLatch.WheelFilter(Postfix));
            }
            catch (System.Exception e)
            {
                RuneOfMannazPlugin.Log?.LogWarning("MannazWheelBlock: " + e.Message);
            }
        }

        private static void Postfix(ref float __result)
        {
            // Values already near zero return at once, before any mode or player lookup.
            if (Mathf.Abs(__result) < 0.0001f) return;
            try
            {
                if (!MannazPlaces.On) return;
                Player p = Player.m_localPlayer;
                // Without a local player or an equipped rune, the wheel value passes through
                // unchanged.
                if (p == null || !RuneCaster.IsRuneEquipped(p)) return;
                __result = 0f;
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("MannazWheelBlock.Postfix", e); }
        }
    }
}
