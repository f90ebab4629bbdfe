/*
 * Blocks the local player's attack, secondary attack and block inputs while the rune is equipped.
 * TryApply checks that Player.SetControls exists, then registers Gate with the shared controls
 * gate. Gate passes every flag except the jump flag to Prefix, which clears them.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RuneOfEihwaz;

// Gdy runa jest założona, blokuje atak, atak dodatkowy i blok lokalnego gracza.
internal static class ControlsPatch
{
    public static void TryApply(Harmony harmony)
    {
        try
        {
            // If the lookup finds nothing, Gate is never registered, so inputs stay unchanged for
            // the whole session.
            if (AccessTools.Method(typeof(Player), "SetControls") == null)
            { RuneOfEihwazPlugin.Log.LogError("Nie znaleziono Player.SetControls."); return; }
            MagiaRuniczna.MagiaControlsGate.Register(harmony, "RuneOfEihwaz", Gate);
        }
        catch (Exception e) { RuneOfEihwazPlugin.Log.LogError("Patch sterowania: " + e); }
    }

    private static void Gate(Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j)
        => Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);

    private static void Prefix(Player __instance,
        ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
    {
        // Remote players and a null player are skipped, so only this client's own input is
        // affected.
        if (__instance == null || __instance != Player.m_localPlayer) return;
        if (!RuneCaster.IsRuneEquipped(__instance)) return;
        attack = false; attackHold = false; secondaryAttack = false; secondaryAttackHold = false; block = false; blockHold = false;
    }
}
