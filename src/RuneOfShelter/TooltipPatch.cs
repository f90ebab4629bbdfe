/*
 * Adds a stats block to the rune's item tooltip. TryApply uses reflection to find a static,
 * string-returning GetTooltip on ItemDrop.ItemData whose first two parameters are an ItemData and
 * an int, then attaches Postfix to the first match. Postfix reads those two arguments from __args,
 * clamps the level and builds the text from the plugin's per-level radius, duration, eitr cost and
 * comfort values.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;

namespace RuneOfShelter
{
    /// Dopisuje statystyki do dymka runy: zasięg, czas trwania, koszt eitru i komfort.
    /// Żadnych hardkodowanych liczb w opisie.
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Matching by signature rather than by a fixed overload lets extra parameters
                // after the second one through; the first overload in reflection order wins.
                var m = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(x => x.Name == "GetTooltip" && x.ReturnType == typeof(string)
                        && x.GetParameters().Length >= 2 && x.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                        && x.GetParameters()[1].ParameterType == typeof(int));
                if (m == null) { RuneOfShelterPlugin.Log.LogWarning("Nie znaleziono ItemData.GetTooltip – opis bez statystyk."); return; }
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception e) { RuneOfShelterPlugin.Log.LogWarning("Patch opisu pominięty: " + e.Message); }
        }

        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                var item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfShelterPlugin.IsRune(item)) return;
                // If the second argument is not a boxed int, the item's own m_quality is used
                // instead. For example, an argument of 3 sends 3 to ClampLevel.
                int level = RuneOfShelterPlugin.ClampLevel(__args[1] is int v ? v : item.m_quality);
                // Radius uses at most one decimal. Eitr is shown as a whole-number range from
                // EitrCostFor at 0 to EitrCostFor at 1.
                __result += "\n\n<color=orange>Schronienie</color>"
                          + string.Format(" · {0:0.#}–{1:0.#} m", RuneOfShelterPlugin.RadiusBaseFor(level), RuneOfShelterPlugin.RadiusMaxFor(level))
                          + " · " + RuneCaster.FormatDuration(RuneOfShelterPlugin.DurationFor(level))
                          + string.Format("\nEitr <color=orange>{0:0}–{1:0}</color>", RuneOfShelterPlugin.EitrCostFor(level, 0f), RuneOfShelterPlugin.EitrCostFor(level, 1f))
                          + string.Format(" · komfort +{0}", RuneOfShelterPlugin.ComfortFor(level))
                          + "\n<color=yellow>lewy przycisk myszy</color> ładuj/puść · <color=yellow>E</color> odnów · <color=yellow>prawy przycisk myszy</color> złam";
            }
            catch (Exception e) { MagiaLog.Site("RuneOfShelter/TooltipPatch.Postfix#1", e); }
        }
    }
}
