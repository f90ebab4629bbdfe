/*
 * Appends a rune description to item tooltips through a Harmony postfix applied at runtime.
 * TryApply finds a static string-returning GetTooltip on the item data type by reflection and
 * logs, rather than throws, when it cannot. The postfix adds text only for rune items. It chooses
 * between a charge-flow layout and a standard layout using a shared cast-flow flag.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDanceMacabre {
    /// <summary>Dopisuje opis Runy do tooltipa przedmiotu.</summary>
    internal static class TooltipPatch {
        public static void TryApply(Harmony harmony) {
            try {
                // Szukaj po nazwie i dwóch pierwszych parametrach
                var tip = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string)
                                         && m.GetParameters().Length >= 2
                                         && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                                         && m.GetParameters()[1].ParameterType == typeof(int));
                if (tip == null) {
                    RuneOfDanceMacabrePlugin.Log.LogWarning("Nie znaleziono ItemData.GetTooltip.");
                    return;
                }
                harmony.Patch(tip, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            } catch (Exception ex) {
                RuneOfDanceMacabrePlugin.Log.LogWarning("Patch opisu pominięty: " + ex.Message);
            }
        }

        /// <summary>
        /// __args gives positional access to the arguments whatever extra parameters the matched
        /// overload has.
        /// </summary>
        private static void Postfix(ref string __result, object[] __args) {
            try {
                // Argument 0 = ItemDrop.ItemData.
                var inst = __args[0] as ItemDrop.ItemData;
                if (!RuneOfDanceMacabrePlugin.IsRune(inst)) return;

                // If the second argument is not a boxed int, the item's own quality is used, and
                // the result is clamped to a valid rune level.
                int qual = __args[1] is int qi ? qi : inst.m_quality;   // [1] = qualityLevel
                int lvl = RuneOfDanceMacabrePlugin.ClampLevel(qual);
                // Both layouts print ranges. The left value is the minimum or zero-charge figure
                // and the right is computed at full charge 1.
                if (MagiaCastFlow.HagalazHoldOn) {
                    __result += "\n\nHagalaz · przytrzymaj LPM i zbieraj przepływ"
                         + $"\nPrzywołanie: {RuneOfDanceMacabrePlugin.EitrBaseFor(lvl):0}–{RuneOfDanceMacabrePlugin.EitrCostFor(lvl, 1f):0} Y"
                         + $"\nUlv: {UlvRules.Cost:0}–{(UlvRules.Cost + RuneOfDanceMacabrePlugin.EitrChargeFor(lvl)):0} Y"
                         + $" · {UlvRules.Life:0}–{RuneOfDanceMacabrePlugin.UlvFlowLife(lvl, 1f):0.#} s"
                         + $" · {UlvRules.Hp:0}–{RuneOfDanceMacabrePlugin.UlvFlowHp(lvl, 1f):0.#} zdrowia"
                         + "\nPełne kółko = zebrane minimum. Dalsze nasycenie zwiększa czas życia i zdrowie.";
                } else {
                    __result += $"\n\n<color=#B8FF7A>Dance Macabre</color> · najwyżej {RuneOfDanceMacabrePlugin.MaxSummonsFor(lvl)}"
                     + $" · {RuneOfDanceMacabrePlugin.DurationForCharge(lvl, 0f):0}–{RuneOfDanceMacabrePlugin.DurationForCharge(lvl, 1f):0} s"
                     + $"\nEitr rzutu <color=#B8FF7A>{RuneOfDanceMacabrePlugin.EitrCostFor(lvl, 0f):0}–{RuneOfDanceMacabrePlugin.EitrCostFor(lvl, 1f):0}</color>"
                     + $"\nUlv: {UlvRules.Cost:0} eitru, {UlvRules.Life:0} s, {UlvRules.Hp:0} zdrowia, ugryzienie {UlvRules.Bite(lvl):0}"
                     + "\n<color=yellow>Kółko</color> typ · <color=yellow>lewy przycisk myszy</color> ładuj/puść · <color=yellow>E</color> atak · <color=yellow>prawy przycisk myszy</color> odeślij";
                }
            } catch (Exception ex) {
                // Failures are logged and not rethrown to the tooltip caller.
                MagiaLog.Site("RuneOfDanceMacabre/TooltipPatch.Postfix#1", ex);
            }
        }
    }
}
