/*
 * Appends Isaz stats and controls to item tooltips by postfixing the static ItemData.GetTooltip
 * overload that takes an ItemData and an int as its first two parameters. Non-rune items keep
 * their text. For runes, a level taken from the int argument or the item's quality selects damage,
 * range and eitr values, which are shown with the concentration multipliers and mouse controls.
 * Patching and the postfix log failures instead of throwing.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;

namespace RuneOfIsaz
{
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // The target is matched by shape rather than exact signature: the first static,
                // string-returning GetTooltip whose first two parameters are ItemData and int.
                MethodInfo target = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string)
                                         && m.GetParameters().Length >= 2
                                         && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                                         && m.GetParameters()[1].ParameterType == typeof(int));
                if (target == null)
                {
                    RuneOfIsazPlugin.Log.LogWarning("Nie znaleziono ItemData.GetTooltip – opis bez statystyk.");
                    return;
                }
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception e) { RuneOfIsazPlugin.Log.LogWarning("Patch opisu pominięty: " + e.Message); }
        }

        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                var item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfIsazPlugin.IsRune(item)) return;
                // The second argument is used when it is a boxed int; otherwise the item's
                // m_quality is used. ClampLevel then bounds the result.
                int level = RuneOfIsazPlugin.ClampLevel(__args[1] is int q ? q : item.m_quality);
                // The multipliers are shown as configured. The 0.# format drops a zero fraction,
                // so 2.0 prints as 2 and 1.5 as 1.5.
                float dmg = RuneOfIsazPlugin.ConcentrateDamageMul.Value;
                float eit = RuneOfIsazPlugin.ConcentrateEitrMul.Value;
                __result += "\n\n<color=#9BD6FF>Isaz</color>"
                         + $" · {RuneOfIsazPlugin.DamagePerSecFor(level):0.#} dps · {RuneOfIsazPlugin.RangeFor(level):0.#} m"
                         + $"\nEitr <color=#9BD6FF>{RuneOfIsazPlugin.EitrPerSecFor(level):0.#} na sekundę</color>"
                         + $" · wiązka {RuneOfIsazPlugin.DefaultWidthFor():0.#} m"
                         + $"\n<color=yellow>E</color> koncentracja ×{dmg:0.#} obrażeń / ×{eit:0.#} eitr"
                         + "\n<color=yellow>lewy przycisk myszy</color> wiązka · <color=yellow>prawy przycisk myszy</color> stop";
            }
            catch (Exception e) { MagiaLog.Site("RuneOfIsaz/TooltipPatch.Postfix#1", e); }
        }
    }
}
