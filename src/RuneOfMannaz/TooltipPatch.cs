/*
 * Appends a Mannaz section to item tooltips. TryApply uses reflection to find a GetTooltip method
 * on ItemDrop.ItemData that is static, returns a string, and takes an ItemData and an int as its
 * first two parameters. It then registers Postfix through Harmony. If no such method is found or
 * patching throws, it only logs a warning. Postfix reads the item and level from the call
 * arguments and, for rune items only, appends the radar range, duration, Eitr cost and control
 * hints.
 */
using HarmonyLib;
using MagiaRuniczna;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RuneOfMannaz
{
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Matching on the leading parameter types, rather than the exact signature, picks
                // the first overload that has at least those two parameters.
                var method = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(m =>
                        m.Name == "GetTooltip"
                     && m.ReturnType == typeof(string)
                     && m.GetParameters().Length >= 2
                     && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                     && m.GetParameters()[1].ParameterType == typeof(int));

                if (method == null)
                {
                    RuneOfMannazPlugin.Log.LogWarning("Brak GetTooltip.");
                    return;
                }

                harmony.Patch(method, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception e)
            {
                RuneOfMannazPlugin.Log.LogWarning("Patch opisu: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony fills __args with the original call's arguments, so index 0 is the item and
        /// index 1 the int chosen when the method was matched.
        /// </summary>
        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                var item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfMannazPlugin.IsRune(item)) return;
                // If the second argument is not a boxed int, the item's own quality is used
                // instead.
                var level = __args[1] is int q ? q : item.m_quality;
                var lvl = RuneOfMannazPlugin.ClampLevel(level);
                var seconds = RuneOfMannazPlugin.DurationFor(lvl);
                var eitr = RuneOfMannazPlugin.EitrCostFor(lvl);
                var radiusMeters = RuneOfMannazPlugin.RadiusMeters();
                // Falls back to 2 seconds when the config entry is not bound.
                var charge = RuneOfMannazPlugin.ChargeTime != null ? RuneOfMannazPlugin.ChargeTime.Value : 2f;
                // Numbers are rounded to whole values, except the charge time, which shows one
                // optional decimal: 1.5 stays 1.5 and 2.0 shows as 2.
                __result += "\n\n" + "<color=#9EC8FF>Mannaz</color>"
                    + string.Format(" · radar {0:0}–{1:0} m · {2:0} s · Eitr {3:0}",
                        RuneOfMannazPlugin.MinRadiusMeters(), radiusMeters, seconds, eitr)
                    + string.Format("\n<color=yellow>lewy przycisk myszy</color> przytrzymaj ~{0:0.#} s – Znak (jak Ansuz); puść wcześniej = mniejszy promień", charge)
                    + "\nJelenie / dziki / szarołęki + wrogowie (bez ptaków) · mapa" 
                    + "\n<color=yellow>krótkie E</color> – wzrok (stwory, rudy, miejsca, kamienie, dzikie znaki)" 
                    + "\n<color=yellow>przytrzymaj E</color> – skupienie w celownik"
                    + "\n<color=yellow>prawy przycisk myszy</color> – zdejmij swoje oznaczenia";
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfMannaz/TooltipPatch.Postfix#1", ex); }
        }
    }
}
