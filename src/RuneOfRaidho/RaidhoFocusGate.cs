/*
 * Registers an input prefix that, while Focusing is set, discards movement, jumping, dodging,
 * attacking and blocking input for the local player.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfRaidho
{
    // Zamrożenie sterowania podczas skupienia.
    internal static class RaidhoFocusGate
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                // Skupienie zamraża ruch i działania lokalnego gracza.
                MagiaRuniczna.MagiaControlsGate.RegisterFull(harmony, "RuneOfRaidho.FocusGate", Prefix);
            }
            catch (Exception ex)
            {
                // A registration failure is logged as a warning rather than thrown.
                RuneOfRaidhoPlugin.Log.LogWarning("RaidhoFocusGate: " + ex.Message);
            }
        }

        /// <summary>
        /// Static flag set from outside; input is frozen only while it is true.
        /// </summary>
        internal static bool Focusing;

        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            if (!Focusing) return;
            if (__instance == null || __instance != Player.m_localPlayer) return;
            movedir = Vector3.zero;
            run = false; autoRun = false; jump = false; crouch = false; dodge = false;
            attack = false; attackHold = false; secondaryAttack = false; secondaryAttackHold = false;
            block = false; blockHold = false;
        }
    }
}
