/*
 * Blocks attack, secondary attack and block inputs for the local player while a rune is equipped.
 * TryApply first checks that Player.SetControls exists, then registers Gate with MagiaControlsGate
 * under the "RuneOfMannaz" key. Gate forwards to Prefix.
 */
using HarmonyLib;
using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfMannaz
{
    /// <summary>Blokada walki przy założonej runie: bez ataków i bloku.</summary>
    internal static class ControlsPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                var orig = AccessTools.Method(typeof(Player), "SetControls");
                // When the method is missing, the error is logged and Gate is never registered, so
                // rune wearers keep full combat controls.
                if (orig == null)
                {
                    RuneOfMannazPlugin.Log.LogError("Nie znaleziono Player.SetControls.");
                    return;
                }
                MagiaControlsGate.Register(harmony, "RuneOfMannaz", Gate);
            }
            catch (Exception ex)
            {
                RuneOfMannazPlugin.Log.LogError("Patch sterowania: " + ex);
            }
        }

        /// <summary>
        /// The seventh flag, j, is not passed to Prefix, so it passes through unchanged.
        /// </summary>
        private static void Gate(Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh,
            ref bool b, ref bool bh, ref bool j)
        {
            Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);
        }

        private static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold)
        {
            // Only the local player's inputs are cleared, and only when RuneCaster reports a rune
            // equipped.
            if (__instance == null || __instance != Player.m_localPlayer) return; // nie ruszaj NPC
            if (!RuneCaster.IsRuneEquipped(__instance)) return;
            attack = false; attackHold = false;
            secondaryAttack = false; secondaryAttackHold = false;
            block = false; blockHold = false;
        }
    }
}
