using System;
using HarmonyLib;

namespace RuneOfJeran
{
    /// <summary>
    /// Blokada ataku przy noszonej runie Jerana: reguła wspólnej bramki sterowania czyści flagi
    /// ataku i bloku, gdy runa jest w ręce lokalnego gracza.
    /// </summary>
    internal static class ControlsPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Only checks that the method exists; the actual patching is done by the shared
                // gate.
                var m = AccessTools.Method(typeof(Player), "SetControls");
                if (m == null)
                {
                    RuneOfJeranPlugin.Log.LogError("Nie znaleziono Player.SetControls – blokada ataku nie działa!");
                    return;
                }
                MagiaRuniczna.MagiaControlsGate.Register(harmony, "RuneOfJeran", Gate);
            }
            catch (Exception e) { RuneOfJeranPlugin.Log.LogError("Patch sterowania nie powiódł się: " + e); }
        }

        /// <summary>
        /// The jump flag j is accepted but never passed on, so jumping stays allowed while the rune
        /// is held.
        /// </summary>
        private static void Gate(Player p,
            ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j)
        { Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh); }

        // __instance = gracz, którego wejście jest właśnie ustawiane;
        // ref bool = flagi wejścia, które można wyczyścić.
        private static void Prefix(
            Player __instance,
            ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold)
        {
            // Only the local player's input is filtered; other players' controls pass through.
            if (__instance == null || __instance != Player.m_localPlayer) return;

            if (!RuneCaster.IsRuneEquipped(__instance))
            {
                // Bez runy w ręce blok czyścimy tylko wtedy, gdy RuneCaster tego wymaga,
                // a przedmiot magii jest w ręce.
                if (RuneCaster.SuppressBlock && MagiaRuniczna.MagiaBookAccess.InHandForInput(__instance))
                {
                    block = false;
                    blockHold = false;
                }
                return;
            }

            // With the rune in hand every attack and block flag is cleared, so casting input
            // cannot also swing or block.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
        }
    }
}
