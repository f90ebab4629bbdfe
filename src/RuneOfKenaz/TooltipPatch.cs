/*
 * Adds the Kenaz stats to item tooltips. TryApply uses reflection to find a static,
 * string-returning GetTooltip on ItemDrop.ItemData whose first two parameters are an ItemData and
 * an int, then attaches Postfix. If no method matches, only a warning is logged. For rune items,
 * Postfix appends range, fire damage, eitr costs, edge slow and control hints at the tooltip's
 * quality level.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RuneOfKenaz;

internal static class TooltipPatch
{
    public static void TryApply(Harmony harmony)
    {
        try
        {
            // Matching only the first two parameter types lets an overload with extra trailing
            // parameters qualify; the first such method found is used.
            var getter = typeof(ItemDrop.ItemData).GetMethods(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string)
                                     && m.GetParameters().Length >= 2 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                                     && m.GetParameters()[1].ParameterType == typeof(int));
            if (getter == null) { RuneOfKenazPlugin.Log.LogWarning("Brak GetTooltip."); return; }
            harmony.Patch(getter, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
        }
        catch (Exception e) { RuneOfKenazPlugin.Log.LogWarning("Tooltip: " + e.Message); }
    }

    /// <summary>
    /// __args reads the arguments by position, so the postfix does not depend on parameter names.
    /// </summary>
    private static void Postfix(ref string __result, object[] __args)
    {
        try
        {
            var item = __args[0] as ItemDrop.ItemData;
            if (!RuneOfKenazPlugin.IsRune(item)) return;
            // The int argument gives the level shown; if it is not an int, the item's own quality
            // is used, then clamped.
            int lvl = RuneOfKenazPlugin.ClampLevel(__args[1] is int q ? q : item.m_quality);
            // Each cost range is the formula taken at 0 and at 1, and knockback is mentioned only
            // above a force of 0.1. The whole string is built before the append, so if any formula
            // throws, the tooltip stays unchanged.
            __result += "\n\n<color=#FFB060>Kenaz</color>"
                        + $" · zasięg {RuneOfKenazPlugin.RadiusMinFor():0.#}–{RuneOfKenazPlugin.RadiusMaxFor(lvl):0.#} m (lewy przycisk myszy)"
                        + $" · ogień {RuneOfKenazPlugin.FireDamageFor(lvl):0} na sekundę"
                        + $"\nKrąg {RuneOfKenazPlugin.EitrCostFor(lvl, 0f):0}–{RuneOfKenazPlugin.EitrCostFor(lvl, 1f):0} eitru (w pulę)"
                        + $"\nPocisk {RuneOfKenazPlugin.ShotCostFor(lvl, 0f):0}–{RuneOfKenazPlugin.ShotCostFor(lvl, 1f):0} eitru, 3 na sekundę"
                        + $" · pełna pula ~{RuneOfKenazPlugin.PoolForFullRadius(lvl):0} eitr"
                        + $"\nSpowolnienie krawędzi {RuneOfKenazPlugin.SlowEdgeFor(lvl) * 100f:0}%"
                        + (RuneOfKenazPlugin.KnockbackForceFor(lvl) > 0.1f ? " · odepchnięcie" : "")
                        + $"\nEitru za obrażenie ×{RuneOfKenazPlugin.EitrPerDamageFor(lvl):0.0}"
                        + "\n<color=yellow>lewy przycisk myszy</color> postaw · <color=yellow>E</color> wlewaj · <color=yellow>prawy przycisk myszy</color> złam";
        }
        catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfKenaz/TooltipPatch.Postfix#1", e); }
    }
}
