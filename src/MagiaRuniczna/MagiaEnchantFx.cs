using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wizualny feedback zaklinania: aura na graczu, opis runy w tooltipie
    /// przedmiotu i marker na zaklętych przedmiotach leżących na ziemi.
    /// </summary>
    internal static class MagiaEnchantFx
    {
        /// <summary>
        /// Patches each hook independently; a hook that cannot be found is skipped, and any
        /// exception aborts the remaining patches but is logged instead of stopping the game.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                // ---- tooltip w Ekwipunku ----
                // GetTooltip ma kilka przeciążeń; celujemy w statyczny z
                // sygnaturą (ItemData, int, ...). Brak → log i brak opisu runy.
                MethodInfo tip = typeof(ItemDrop.ItemData).GetMethods(System.Reflection.BindingFlags.Public
                                                                      | System.Reflection.BindingFlags.Static
                                                                      | System.Reflection.BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "GetTooltip"
                                         && m.ReturnType == typeof(string)
                                         && m.GetParameters().Length >= 2
                                         && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                                         && m.GetParameters()[1].ParameterType == typeof(int));
                // Without a matching overload the game runs unchanged and only a one-time warning
                // is logged.
                if (tip != null)
                    h.Patch(tip, postfix: new HarmonyMethod(typeof(MagiaEnchantFx), nameof(TooltipPostfix)));
                else
                    MagiaLog.Once("ench-tip", "Zaklinanie: nie znaleziono ItemData.GetTooltip – bez opisu runy", LogLevel.Warning);

                // ---- wizualny marker na przedmiocie leżącym na ziemi ----
                // Zaklęty przedmiot leżący na ziemi dostaje marker.
                MethodInfo awake = AccessTools.Method(typeof(ItemDrop), "Awake");
                // Awake is a non-public Unity message, so AccessTools is used to reach it; a null
                // result simply skips this hook.
                if (awake != null)
                    h.Patch(awake, postfix: new HarmonyMethod(typeof(MagiaEnchantFx), nameof(DropAwakePostfix)));
                // Only a public static DropItem returning ItemDrop qualifies, so the postfix can
                // read the spawned drop from __result.
                MethodInfo dropItem = typeof(ItemDrop).GetMethods(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "DropItem" && m.ReturnType == typeof(ItemDrop));
                if (dropItem != null)
                    h.Patch(dropItem, postfix: new HarmonyMethod(typeof(MagiaEnchantFx), nameof(DropItemPostfix)));

                // Aura na graczu dodawana przy Awake.
                MethodInfo pAwake = AccessTools.Method(typeof(Player), "Awake");
                if (pAwake != null)
                    h.Patch(pAwake, postfix: new HarmonyMethod(typeof(MagiaEnchantFx), nameof(PlayerAwakePostfix)));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnchantFx.Apply", ex); }
        }

        // ==========================================================
        // TOOLTIP
        // ==========================================================

        static void TooltipPostfix(ref string __result, object[] __args)
        {
            try
            {
                // Harmony's __args carries the original arguments positionally; the search in
                // Apply guarantees index 0 is the ItemData, but a null item still falls through to
                // the checks below.
                ItemDrop.ItemData item = __args != null && __args.Length > 0 ? __args[0] as ItemDrop.ItemData : null;
                // Wardstone items are skipped so their own window is not given a second rune line.
                if (MagiaWardStone.IsOurs(item)) return;      // wardstone ma swoje okno
                // Appending to __result keeps the game's tooltip text and adds the rune line at
                // the end.
                if (MagiaEnchant.Has(item)) __result += MagiaEnchant.TooltipLine(item);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnchantFx.TooltipPostfix", ex); }
        }

        // ==========================================================
        // MARKER NA ZIEMI
        // ==========================================================

        /// <summary>Idempotentne: dostawia marker zaklętemu przedmiotowi,
        /// jeśli jeszcze go nie ma.</summary>
        internal static void EnsureGround(ItemDrop d)
        {
            // The component check makes repeated calls harmless, which matters because both the
            // Awake and DropItem postfixes can reach the same drop.
            if (d == null || !MagiaEnchant.Has(d.m_itemData) ||
                d.GetComponent<MagiaAmuletGround>() != null) return;
            d.gameObject.AddComponent<MagiaAmuletGround>();
        }

        // ItemDrop.Awake i ItemDrop.DropItem – dwie drogi, którymi przedmiot
        // trafia na świat; EnsureGround jest idempotentny.
        static void DropAwakePostfix(ItemDrop __instance)
        { try { EnsureGround(__instance); } catch (Exception ex) { MagiaLog.Site("MagiaEnchantFx.DropAwake", ex); } }

        /// <summary>
        /// __result may be null if DropItem produced nothing; EnsureGround returns early in that
        /// case.
        /// </summary>
        static void DropItemPostfix(ItemDrop __result)
        { try { EnsureGround(__result); } catch (Exception ex) { MagiaLog.Site("MagiaEnchantFx.DropItem", ex); } }

        // ==========================================================
        // AURA GRACZA
        // ==========================================================

        // Player.Awake – wykrywa KAŻDY Player na scenie i dostawia aurę,
        // jeżeli jej jeszcze nie ma.
        static void PlayerAwakePostfix(Player __instance)
        {
            try
            {
                // The existing-component check keeps one aura per player even if Awake runs again
                // on the same object.
                if (__instance != null && __instance.GetComponent<MagiaEnchantGlow>() == null)
                    __instance.gameObject.AddComponent<MagiaEnchantGlow>();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnchantFx.PlayerAwake", ex); }
        }
    }
}
