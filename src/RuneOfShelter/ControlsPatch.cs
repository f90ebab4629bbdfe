using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfShelter;

/// <summary>
/// Wyłącza ataki i bloki gracza lokalnego, gdy runa jest założona.
/// Bez runy tłumi tylko blok, gdy włączone i Księga jest w dłoni.
/// Reguła jest rejestrowana we wspólnej bramce Player.SetControls.
/// </summary>
internal static class ControlsPatch
{
    public static void TryApply(Harmony harmony)
    {
        try
        {
            MethodInfo sc = AccessTools.Method(typeof(Player), "SetControls");
            // Player.SetControls is looked up only to confirm the gate has something to hook;
            // registration goes through the shared gate.
            if (sc == null)
            {
                RuneOfShelterPlugin.Log.LogError(
                    "Nie znaleziono Player.SetControls – blokada ataku nie działa!");
                return;
            }
            MagiaControlsGate.Register(harmony, "RuneOfShelter", Gate);
        }
        catch (System.Exception ex)
        {
            RuneOfShelterPlugin.Log.LogError("Patch sterowania nie powiódł się: " + ex);
        }
    }

    /// <summary>Reguła dla wspólnej bramki sterowania.</summary>
    private static void Gate(Player p,
        ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j
    ) => Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);

    private static void Prefix(
        Player __instance,
        ref bool attack,
        ref bool attackHold,
        ref bool secondaryAttack,
        ref bool secondaryAttackHold,
        ref bool block,
        ref bool blockHold
    )
    {
        if (__instance == null || __instance != Player.m_localPlayer) return;   // tylko gracz lokalny

        // Without the rune, attacks are never touched; only block may be cleared.
        if (!RuneCaster.IsRuneEquipped(__instance))
        {
            // Bez runy: blok tłumiony tylko z Księgą w dłoni.
            if (RuneCaster.SuppressBlock && MagiaBookAccess.InHandForInput(__instance))
            {
                block = false;
                blockHold = false;
            }
            return;
        }

        // With the rune equipped, both press and hold flags are cleared for every attack and
        // block, so neither a tap nor a held input gets through.
        attack = false;
        attackHold = false;
        secondaryAttack = false;
        secondaryAttackHold = false;
        block = false;
        blockHold = false;
    }
}
