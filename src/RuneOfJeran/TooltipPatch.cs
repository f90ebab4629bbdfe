/*
 * Adds a Jeran section to item tooltips. TryApply looks for a static GetTooltip on ItemData that
 * returns string and takes ItemData and int as its first two parameters, then attaches Postfix to
 * it. For rune items only, Postfix appends the radius range, the duration, the eitr cost range and
 * key hints. Any error is logged and the tooltip is left as it was.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RuneOfJeran;

internal static class TooltipPatch
{
    public static void TryApply(Harmony harmony)
    {
        try
        {
            // ItemData.GetTooltip ma różne przeciążenia – bierzemy dowolne (ItemData, int, ...), które zwraca string.
            var mi = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string) &&
                                     m.GetParameters().Length >= 2 &&
                                     m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData) &&
                                     m.GetParameters()[1].ParameterType == typeof(int));
            // With no matching overload, tooltips stay unpatched and only a warning is logged.
            if (mi == null) { RuneOfJeranPlugin.Log.LogWarning("Nie znaleziono ItemData.GetTooltip – opis bez statystyk."); return; }
            harmony.Patch(mi, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
        }
        catch (Exception e) { RuneOfJeranPlugin.Log.LogWarning("Patch opisu pominięty: " + e.Message); }
    }

    static void Postfix(ref string __result, object[] __args)
    {
        try
        {
            var item = __args[0] as ItemDrop.ItemData;
            if (!RuneOfJeranPlugin.IsRune(item)) return;

            // The int argument is used as the level when it is present, otherwise the item's own
            // quality; either way it is then clamped.
            int level = __args[1] is int q ? q : item.m_quality;
            level = RuneOfJeranPlugin.ClampLevel(level);
            // A duration of 0.5 s or less is shown as lasting until the right mouse button instead
            // of as a time.
            string duration = RuneOfJeranPlugin.DurationFor(level) <= 0.5f
                ? "aż do prawy przycisk myszy"
                : RuneCaster.FormatDuration(RuneOfJeranPlugin.DurationFor(level));
            // Levels 4 and above add the larger-yield note.
            string max = level >= 4 ? " · większy plon przy wlewaniu" : "";
            // The cost range comes from EitrCostFor with its second argument at 0 and at 1; radii
            // are printed with at most one decimal.
            __result +=
                $"\n\n<color=#A8E86A>Jeran</color> — wzrost roślin" +
                $" · {RuneOfJeranPlugin.RadiusBaseFor(level):0.#}–{RuneOfJeranPlugin.RadiusMaxFor(level):0.#} m · {duration}" +
                $"\nKoszt postawienia <color=#A8E86A>{RuneOfJeranPlugin.EitrCostFor(level, 0f):0}–{RuneOfJeranPlugin.EitrCostFor(level, 1f):0} eitr</color>" + max +
                $"\n<color=yellow>lewy przycisk myszy</color> postaw · <color=yellow>E</color> wlewaj Eitr · <color=yellow>prawy przycisk myszy</color> przytrzymaj 1,5 s, aby złamać";
        }
        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfJeran/TooltipPatch.Postfix#1", ex); }
    }
}
