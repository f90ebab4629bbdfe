/*
 * Registers a gate on player control input through MagiaControlsGate. For the local player with
 * the rune equipped it clears the attack, secondary-attack and block flags. Without the rune it
 * clears only block, and only when SuppressBlock is set and the book is in hand for input. The
 * jump flag is always left as it was.
 */
using System;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAlgiz;

internal static class ControlsPatch
{
    public static void TryApply(Harmony harmony)
    {
        try
        {
            if (AccessTools.Method(typeof(Player), "SetControls") == null)
            {
                RuneOfAlgizPlugin.Log.LogError("Nie znaleziono Player.SetControls!");
                return;
            }

            MagiaControlsGate.Register(harmony, "RuneOfAlgiz", Gate);
        }
        catch (Exception ex)
        {
            RuneOfAlgizPlugin.Log.LogError($"Patch sterowania nie powiódł się: {ex}");
        }
    }

    /// <summary>
    /// Adapts the gate's seven-flag signature to Prefix and drops the jump flag.
    /// </summary>
    private static void Gate(Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j)
    {
        Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);
    }

    private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
    {
        // Only the local player's input is changed; other Player instances pass through.
        if (__instance == null || __instance != Player.m_localPlayer) return;

        if (!RuneCaster.IsRuneEquipped(__instance))
        {
            if (RuneCaster.SuppressBlock && MagiaBookAccess.InHandForInput(__instance))
            {
                block = false; blockHold = false;
            }
            return;
        }

        attack = false; attackHold = false; secondaryAttack = false; secondaryAttackHold = false;
        block = false; blockHold = false;
    }
}
