/*
 * Registers a rule with the shared MagiaControlsGate that edits the local player's inputs. While
 * the rune is equipped, every attack and block flag is cleared. Otherwise, block alone is cleared
 * when SuppressBlock is on and the book is in hand for input.
 */
using System;
using HarmonyLib;
using UnityEngine;

// Rune ᚹ (WUNJO) — blokada ataku i bloku, gdy runa jest w dłoni.
// Patch Player.SetControls jest wspólny: reguła rejestrowana w MagiaRuniczna.MagiaControlsGate.
namespace RuneOfCalming
{
    internal static class ControlsPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // The lookup only checks that SetControls exists; the patch itself is installed
                // through MagiaControlsGate.Register.
                var orig = AccessTools.Method(typeof(Player), "SetControls");
                if (orig == null)
                {
                    RuneOfCalmingPlugin.Log.LogError("Nie znaleziono Player.SetControls – blokada ataku nie działa!");
                    return;
                }
                MagiaRuniczna.MagiaControlsGate.Register(harmony, "RuneOfCalming", new MagiaRuniczna.MagiaControlsGate.Rule(Gate));
            }
            catch (Exception ex)
            {
                RuneOfCalmingPlugin.Log.LogError("Patch sterowania nie powiódł się: " + ex);
            }
        }

        // Reguła dla wspólnego MagiaControlsGate.
        private static void Gate(Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j)
        {
            // The jump flag j is passed through unchanged.
            Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);
        }

        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            // Inputs of other players are never altered.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (!RuneCaster.IsRuneEquipped(__instance))
            {
                // Without the rune equipped, attacks pass untouched and only blocking may be
                // suppressed.
                if (RuneCaster.SuppressBlock && MagiaRuniczna.MagiaBookAccess.InHandForInput(__instance))
                { block = false; blockHold = false; }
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
}
