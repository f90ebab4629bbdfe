/*
 * Adds this rune's stats to item tooltips. TryApply finds a static GetTooltip on ItemData by its
 * shape and attaches a Harmony postfix. For rune items, the postfix appends the circle radius
 * range, the creature cap, the eitr cost range, the duration and the control hints. A failed
 * lookup or patch is logged and leaves tooltips unchanged.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RuneOfCalming
{
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Matches by shape rather than by exact signature, so extra trailing parameters
                // are allowed and the first match is used.
                MethodInfo m = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(mi => mi.Name == "GetTooltip" && mi.ReturnType == typeof(string)
                        && mi.GetParameters().Length >= 2
                        && mi.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                        && mi.GetParameters()[1].ParameterType == typeof(int));
                if (m == null)
                {
                    RuneOfCalmingPlugin.Log.LogWarning("Nie znaleziono ItemData.GetTooltip – opis bez statystyk.");
                    return;
                }
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception e)
            {
                RuneOfCalmingPlugin.Log.LogWarning("Patch opisu pominięty: " + e.Message);
            }
        }

        /// <summary>
        /// __args holds the original arguments by position: the item at index 0 and the int at
        /// index 1, as guaranteed by the shape filter in TryApply.
        /// </summary>
        static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                ItemDrop.ItemData item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfCalmingPlugin.IsRune(item)) return;

                // Uses the int argument when it is a boxed int, otherwise the item's quality, and
                // clamps the result to the supported levels.
                int level = RuneOfCalmingPlugin.ClampLevel(__args[1] is int ? (int)__args[1] : item.m_quality);

                // The whole string is built before the assignment, so a throw inside it leaves
                // __result as the game produced it. The eitr range spans charge 0 to charge 1.
                // With {0:0.#}, 4.0 prints as "4" and 7.5 as "7.5".
                __result +=
                    "\n\n<color=orange>Oswajanie</color>" +
                    string.Format(" · krąg {0:0.#}–{1:0.#} m", RuneOfCalmingPlugin.RadiusBaseFor(level),
                        RuneOfCalmingPlugin.RadiusMaxFor(level)) +
                    string.Format(" · najwyżej {0}", RuneOfCalmingPlugin.MaxAnimalsFor(level)) +
                    string.Format("\nEitr <color=orange>{0:0}–{1:0}</color>",
                        RuneOfCalmingPlugin.EitrCostFor(level, 0f),
                        RuneOfCalmingPlugin.EitrCostFor(level, 1f)) +
                    " · " + RuneCaster.FormatDuration(RuneOfCalmingPlugin.DurationFor(level)) +
                    "\n<color=yellow>lewy przycisk myszy</color> ładuj/puść · <color=yellow>kółko</color> wielkość kręgu · <color=yellow>E</color> odnów · " +
                    "<color=yellow>prawy przycisk myszy</color> złam";
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfCalming/TooltipPatch.Postfix#1", e); }
        }
    }
}
