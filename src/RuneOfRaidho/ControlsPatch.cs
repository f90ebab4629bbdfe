/*
 * Hooks into the game's player controls through shared gates. One gate strips attack,
 * secondary-attack and block input from the local player while a rune is equipped, or only block
 * input when block suppression is on and the book is in hand. A second gate clears movement, jump,
 * crouch, run and dodge during a flight session. An arbiter callback refuses interaction while use
 * is suppressed or focus is active. TryApply must run once with a Harmony instance, and it
 * registers nothing if Player.SetControls cannot be found.
 */
using System;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfRaidho
{
    internal static class ControlsPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Without SetControls there is nothing for the gates to hook, so registration is
                // skipped.
                if (AccessTools.Method(typeof(Player), "SetControls") == null)
                {
                    RuneOfRaidhoPlugin.Log.LogError(
                        "Nie znaleziono Player.SetControls.");
                    return;
                }
                MagiaControlsGate.Register(harmony, "RuneOfRaidho",
                                           Gate);
                // The flight gate uses the full signature and its own key, so it runs alongside
                // the combat gate.
                MagiaControlsGate.RegisterFull(harmony, "RuneOfRaidho.Przelot",
                                               RaidhoFlightControlGate);
                // Blokada Interact, gdy runa tłumi użycie albo trwa focus.
                MagiaUseArbiter.Register(harmony, "RuneOfRaidho",
                    (Player p) => !InteractPrefix(p));
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the plugin keeps loading without control
                // gating.
                RuneOfRaidhoPlugin.Log.LogError("Patch sterowania: " + ex);
            }
        }

        private static void RaidhoFlightControlGate(Player p, ref Vector3 movedir,
            ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump,
            ref bool crouch, ref bool run, ref bool autoRun,
            ref bool dodge)
        {
            bool localPlayer = p == Player.m_localPlayer;
            bool flightSession = RaidhoFlight.Local != null
                || RaidhoCloudFlight.Busy;
            // Acts only for the local player, during a flight or a busy cloud flight, with the
            // book in hand.
            if (!localPlayer || !flightSession || !MagiaBookAccess.InHandForInput(p))
            {
                return;
            }
            // Movement inputs are cleared but attack and block are left to Gate.
            movedir = Vector3.zero;
            jump = false;
            crouch = false;
            run = false;
            autoRun = false;
            dodge = false;
        }

        /// <summary>
        /// The jump flag j is accepted to match the gate signature and passed on unchanged.
        /// </summary>
        private static void Gate(Player p, ref bool a, ref bool ah,
                                 ref bool s, ref bool sh,
                                 ref bool b, ref bool bh, ref bool j)
        {
            Prefix(p, ref a, ref ah, ref s, ref sh, ref b, ref bh);
        }

        private static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            // Without an equipped rune only blocking is suppressed, and only when the caster asks
            // for it and the book is in hand.
            if (!RuneCaster.IsRuneEquipped(__instance))
            {
                if (RuneCaster.SuppressBlock && MagiaBookAccess.InHandForInput(__instance))
                {
                    block = false;
                    blockHold = false;
                }
                return;
            }

            // With a rune equipped every attack and block input is cleared.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
        }

        /// <summary>
        /// Returns false when interaction should be refused; the registration inverts this for the
        /// arbiter.
        /// </summary>
        private static bool InteractPrefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }

            if (RuneCaster.SuppressUse || RaidhoFocusGate.Focusing)
            {
                return false;
            }

            return true;
        }
    }
}
