/*
 * Blocks the local player's attack, secondary attack and block input while a rune is equipped. It
 * registers a control filter through MagiaControlsGate, but only after confirming that
 * Player.SetControls exists.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Entities;
using Jotunn.Configs;
using MagiaRuniczna;

namespace RuneOfUruz
{
    internal static class ControlsPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                if (AccessTools.Method(typeof(Player), "SetControls") == null)
                {
                    RuneOfUruzPlugin.Log.LogError("Nie znaleziono Player.SetControls.");
                    return;
                }
                // The gate's seventh flag is not forwarded, so it passes through unchanged.
                MagiaControlsGate.Register(harmony, "RuneOfUruz",
                    (Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j) =>
                    {
                        Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);
                    });
            }
            catch (Exception e)
            {
                RuneOfUruzPlugin.Log.LogError("Patch sterowania: " + e);
            }
        }
        private static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold)
        {
            // Remote players and players without a rune keep their input.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            if (!RuneCaster.IsRuneEquipped(__instance))
            {
                return;
            }
            // Both the press and the hold flags are cleared, so neither a tap nor a held button
            // gets through.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
        }
    }
}
