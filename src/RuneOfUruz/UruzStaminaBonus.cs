/*
 * Adds a temporary stamina bonus by patching Player.GetTotalFoodValue with a Harmony postfix. The
 * postfix raises the stamina result while the player's Uruz effect has a positive bonus and its
 * end time is still ahead. TryApply installs the patch, and any failure is logged, leaving the
 * method unpatched.
 */
using System;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfUruz
{
    // ============================================================
    //  RUNA URUZA – premia do wytrzymałości (stamina) doliczana w postfiksie
    //  Player.GetTotalFoodValue, dopóki trwa efekt Uruza gracza.
    // ============================================================
    internal static class UruzStaminaBonus
    {
        internal static void TryApply(Harmony h)
        {
            try
            {
                var m = AccessTools.Method(typeof(Player), "GetTotalFoodValue");
                if (m == null)
                {
                    MagiaLog.Site("UruzStaminaBonus.TryApply", new MissingMethodException("Player.GetTotalFoodValue"));
                    return;
                }
                h.Patch(m, postfix: new HarmonyMethod(typeof(UruzStaminaBonus), nameof(Postfix)));
            }
            catch (Exception e) { MagiaLog.Site("UruzStaminaBonus.TryApply", e); }
        }

        /// <summary>
        /// Harmony binds stamina by name to the original method's parameter, so renaming it breaks
        /// the patch; the bonus stops once Time.time reaches m_staminaUntil.
        /// </summary>
        private static void Postfix(Player __instance, ref float stamina)
        {
            try
            {
                if (__instance == null) return;
                var e = UruzEffects.Get(__instance);
                if (e != null && e.m_staminaBonus > 0f && Time.time < e.m_staminaUntil)
                    stamina += e.m_staminaBonus;
            }
            catch (Exception e) { MagiaLog.Site("UruzStaminaBonus.Postfix", e); }
        }
    }
}
