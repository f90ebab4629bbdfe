/*
 * Filters the local player's combat input while the Fehu rune is equipped by registering Gate with
 * the shared controls gate. Gate passes six of its flags to Prefix and leaves the seventh
 * untouched. With the rune equipped, attack, secondary attack and block are all cleared. Without
 * it, only block is cleared, and only while SuppressBlock is set and the book is in hand for
 * input.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfFehu
{
    /// <summary>Blocks attack and block input while the Fehu rune is equipped.</summary>
    internal static class ControlsPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                var target = AccessTools.Method(typeof(Player), nameof(Player.SetControls));
                // SetControls is only looked up to confirm it exists; if it is missing, the gate
                // is never registered and only an error is logged.
                if (target == null)
                {
                    RuneOfFehuPlugin.Log.LogError("Nie znaleziono Player.SetControls – blokada ataku nie działa!");
                    return;
                }

                MagiaRuniczna.MagiaControlsGate.Register(harmony, "RuneOfFehu", Gate);
            }
            catch (Exception ex) { RuneOfFehuPlugin.Log.LogError("Patch sterowania nie powiódł się: " + ex); }
        }

        private static void Gate(Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j)
        {
            Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);
        }

        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            // Null and remote players pass through unchanged, so only this client's own input is
            // filtered.
            if (__instance == null || __instance != Player.m_localPlayer) return;

            if (!RuneCaster.IsRuneEquipped(__instance))
            {
                if (RuneCaster.SuppressBlock && MagiaRuniczna.MagiaBookAccess.InHandForInput(__instance))
                {
                    block = false; blockHold = false;
                }
                return;
            }

            attack = false; attackHold = false;
            secondaryAttack = false; secondaryAttackHold = false;
            block = false; blockHold = false;
        }
    }
}
