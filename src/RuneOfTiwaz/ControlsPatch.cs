/*
 * Turns off attack and block input for the local player while a Tiwaz rune is equipped. TryApply
 * checks that Player.SetControls exists, then registers Gate with MagiaControlsGate. Gate forwards
 * six flags by reference to Prefix and leaves the last one as it was.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfTiwaz;

// Player.SetControls: z założoną runą Tiwaz atak i blok są wyłączone.
internal static class ControlsPatch
{
    public static void TryApply(Harmony harmony)
    {
        try
        {
            MethodInfo m = AccessTools.Method(typeof(Player), "SetControls");
            if (m == null) { RuneOfTiwazPlugin.Log.LogError("Nie znaleziono Player.SetControls."); return; }
            MagiaControlsGate.Register(harmony, nameof(RuneOfTiwaz), new MagiaControlsGate.Rule(Gate));
        }
        catch (Exception e) { RuneOfTiwazPlugin.Log.LogError("Patch sterowania: " + e); }
    }

    private static void Gate(Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j)
        => Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);

    private static void Prefix(Player __instance,
                               ref bool attack, ref bool attackHold,
                               ref bool secondaryAttack, ref bool secondaryAttackHold,
                               ref bool block, ref bool blockHold)
    {
        // Other players' controls pass through unchanged.
        if (__instance == null || __instance != Player.m_localPlayer) return;

        // Without the rune only block is cleared, and only while RuneCaster.SuppressBlock is set
        // and MagiaBookAccess reports the book in hand for input.
        if (!RuneCaster.IsRuneEquipped(__instance))
        {
            if (RuneCaster.SuppressBlock
                && MagiaRuniczna.MagiaBookAccess.InHandForInput(__instance))
            {
                block = false;
                blockHold = false;
            }
            return;
        }

        attack = false;
        attackHold = false;
        secondaryAttack = false;
        secondaryAttackHold = false;
        block = false;
        blockHold = false;
    }
}
