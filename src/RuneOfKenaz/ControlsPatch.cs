/*
 * Keeps the local player from attacking or blocking while holding a rune. TryApply first checks
 * that Player.SetControls exists, then registers Gate with the shared controls gate. Any exception
 * is logged, not rethrown. Gate forwards to Prefix, which clears the input flags passed by
 * reference.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfKenaz
{
    // Blokada ataku i bloku, gdy gracz trzyma Runę.
    internal static class ControlsPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // When the method is missing, no rule is registered and inputs pass through
                // unchanged.
                if (AccessTools.Method(typeof(Player), "SetControls") == null)
                {
                    RuneOfKenazPlugin.Log.LogError("Nie znaleziono Player.SetControls – blokada ataku nie działa!");
                    return;
                }

                MagiaRuniczna.MagiaControlsGate.Register(harmony, "RuneOfKenaz",
                    new MagiaRuniczna.MagiaControlsGate.Rule(Gate));
            }
            catch (Exception e)
            {
                RuneOfKenazPlugin.Log.LogError("Patch sterowania nie powiódł się: " + e?.ToString());
            }
        }

        /// <summary>
        /// Matches the Rule signature. The jump flag is accepted but never passed on, so jumping is
        /// never blocked.
        /// </summary>
        private static void Gate(Player player, ref bool attack, ref bool attackHold,
                                 ref bool secondaryAttack, ref bool secondaryAttackHold,
                                 ref bool block, ref bool blockHold, ref bool jump)
        {
            Prefix(player, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold,
                   ref block, ref blockHold);
        }

        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
                                   ref bool secondaryAttack, ref bool secondaryAttackHold,
                                   ref bool block, ref bool blockHold)
        {
            // Only the local player's inputs are changed; other Player instances pass through
            // untouched.
            if (__instance == null || __instance != Player.m_localPlayer) return;

            if (!RuneCaster.IsRuneEquipped(__instance))
            {
                // Księga w ręce: tylko blok jest wyłączany.
                if (RuneCaster.SuppressBlock && MagiaRuniczna.MagiaBookAccess.InHandForInput(__instance))
                {
                    block = false;
                    blockHold = false;
                }

                return;
            }

            // A rune in hand clears both primary and secondary attack and block, including their
            // hold variants.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
        }
    }
}
