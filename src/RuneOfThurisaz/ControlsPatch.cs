/*
 * Turns off the local player's attack and block inputs while a rune is equipped, by passing Gate
 * to MagiaControlsGate.Register under the id "RuneOfThurisaz". TryApply must run first. Gate
 * forwards every flag except jump to Prefix, which clears flags in place through the ref
 * parameters.
 */
using System;
using HarmonyLib;
using MagiaRuniczna;

namespace RuneOfThurisaz
{
    /// <summary>
    /// Reguła <c>MagiaControlsGate</c> dla <c>Player.SetControls</c>: gdy aktywna runa, wyłączamy atak/blok LMB/RMB
    /// lokalnego gracza. Brak runy – nie zmieniamy, chyba że <c>SuppressBlock</c>: wtedy wyłączamy blok,
    /// gdy <c>MagiaBookAccess.InHandForInput</c>.
    /// </summary>
    internal static class ControlsPatch
    {
        public static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                // If reflection can't find SetControls, registration is skipped and only an error
                // is logged.
                if (AccessTools.Method(typeof(Player), "SetControls") == null)
                {
                    RuneOfThurisazPlugin.Log.LogError("Nie znaleziono Player.SetControls.");
                    return;
                }

                MagiaControlsGate.Register(harmony, "RuneOfThurisaz", Gate);
            }
            catch (Exception ex)
            {
                // Any exception is logged rather than rethrown, so it never reaches TryApply's
                // caller.
                RuneOfThurisazPlugin.Log.LogError("Patch sterowania: " + ex);
            }
        }

        private static void Gate(
            Player p,
            ref bool attack,
            ref bool attackHold,
            ref bool secondaryAttack,
            ref bool secondaryAttackHold,
            ref bool block,
            ref bool blockHold,
            ref bool jump)
        {
            // jump is never forwarded, so jumping stays unchanged even with a rune equipped.
            Prefix(p, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold, ref block, ref blockHold);
        }

        private static void Prefix(
            Player __instance,
            ref bool attack,
            ref bool attackHold,
            ref bool secondaryAttack,
            ref bool secondaryAttackHold,
            ref bool block,
            ref bool blockHold)
        {
            // A null player or any non-local player passes through with all flags unchanged.
            if (__instance == null || __instance != Player.m_localPlayer) return;

            if (!RuneCaster.IsRuneEquipped(__instance))
            {
                // With no rune, attack flags are always kept, and block is cleared only when both
                // conditions hold.
                if (RuneCaster.SuppressBlock
                    && MagiaBookAccess.InHandForInput(__instance))
                {
                    block = false;
                    blockHold = false;
                }

                return;
            }

            // With a rune equipped, all six flags are forced off, whatever the input was.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
        }
    }
}
