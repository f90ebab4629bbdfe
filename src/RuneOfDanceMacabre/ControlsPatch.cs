/*
 * Clears attack and block input for the local player through a gate callback registered with
 * MagiaControlsGate. Gate forwards to Prefix and leaves the jump flag j alone. With the rune
 * equipped, Prefix clears all six attack and block flags. Without it, Prefix clears only block and
 * blockHold, and only when RuneCaster.SuppressBlock is set and MagiaBookAccess.InHandForInput
 * returns true.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDanceMacabre
{
    /// Invariant: gdy runa jest w equipie, żadne lewoklik/prawoklik gry nie wychodzi z <see cref="Player.SetControls"/>.
    internal static class ControlsPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // The lookup only confirms that Player.SetControls exists. Registration goes
                // through MagiaControlsGate, not through this MethodInfo.
                var target = AccessTools.Method(typeof(Player), "SetControls");
                if (target == null)
                {
                    RuneOfDanceMacabrePlugin.Log.LogError("Nie znaleziono Player.SetControls!");
                    return;
                }
                MagiaControlsGate.Register(harmony, "RuneOfDanceMacabre", Gate);
            }
            catch (Exception e)
            {
                RuneOfDanceMacabrePlugin.Log.LogError("Patch sterowania nie powiódł się: " + e);
            }
        }

        private static void Gate(Player p, ref bool a, ref bool ah, ref bool s2,
                                 ref bool sh, ref bool b, ref bool bh, ref bool j)
            => Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);

        private static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold)
        {
            // Null instances and other players' characters pass through with their inputs
            // untouched.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (!RuneCaster.IsRuneEquipped(__instance))
            {
                if (RuneCaster.SuppressBlock && MagiaBookAccess.InHandForInput(__instance))
                {
                    block = false;
                    blockHold = false;
                }
                return;
            }
            attack = false; attackHold = false;
            secondaryAttack = false; secondaryAttackHold = false;
            block = false; blockHold = false;
        }
    }
}
