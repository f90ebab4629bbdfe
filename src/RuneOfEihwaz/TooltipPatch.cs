/*
 * Appends the Eihwaz rune's stats and controls to the game's item tooltip text. TryApply finds a
 * static GetTooltip overload by reflection and attaches Postfix. Postfix reads the item and
 * quality from the raw argument array and adds lines computed from the plugin's level formulas.
 * Other items are left untouched.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RuneOfEihwaz
{
    /// <summary>
    /// Opis w ekwipunku: czas, koszt eitru i modyfikatory ruchu – tylko dla tej runy.
    /// </summary>
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Matches by shape rather than exact signature: a static GetTooltip returning
                // string whose first two parameters are ItemData and int. The first such overload
                // wins.
                var getTooltip = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string)
                                         && m.GetParameters().Length >= 2
                                         && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                                         && m.GetParameters()[1].ParameterType == typeof(int));
                // Without a match the tooltip stays unchanged and only a warning is logged.
                if (getTooltip == null) { RuneOfEihwazPlugin.Log.LogWarning("Brak GetTooltip."); return; }
                harmony.Patch(getTooltip,
                    postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception e) { RuneOfEihwazPlugin.Log.LogWarning("Patch opisu: " + e.Message); }
        }

        /// <summary>
        /// Reads __args rather than named parameters, so it works with whichever overload TryApply
        /// found.
        /// </summary>
        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                var item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfEihwazPlugin.IsRune(item)) return;
                // If the second argument is not an int, the item's own quality is used. The result
                // is clamped to a valid level.
                int qty = __args[1] is int q ? q : item.m_quality;
                int level = RuneOfEihwazPlugin.ClampLevel(qty);
                // Charge fractions 0 and 1 give the two ends of each range. Bonus fractions print
                // as percentages, so 0.25 shows as 25.
                float dmin = RuneOfEihwazPlugin.DurationFor(level, 0f), dmax = RuneOfEihwazPlugin.DurationFor(level, 1f);
                float cmin = RuneOfEihwazPlugin.EitrCostFor(level, 0f), cmax = RuneOfEihwazPlugin.EitrCostFor(level, 1f);
                __result += "\n\n<color=#C8E86A>Eihwaz</color>" +
                            $" · czas {dmin:0}–{dmax:0} s · Eitr {cmin:0}–{cmax:0}" +
                            $"\nKondycja ×{RuneOfEihwazPlugin.StaminaCostMulFor(level):0.00} · regen +{RuneOfEihwazPlugin.StaminaRegenBonusFor(level) * 100f:0}%" +
                            $"\nSprint/pływanie +{RuneOfEihwazPlugin.SprintSpeedBonusFor(level) * 100f:0}% · skok +{RuneOfEihwazPlugin.JumpBonusFor(level, 0f) * 100f:0}–{RuneOfEihwazPlugin.JumpBonusFor(level, 1f) * 100f:0}% (z ładowaniem)" +
                            $"\nUpadek −{RuneOfEihwazPlugin.FallDamageReduceFor(level) * 100f:0}% · zmęczenie {RuneOfEihwazPlugin.FatigueSecondsFor(level):0} s" +
                            "\n<color=yellow>lewy przycisk myszy</color> ładuj · puść – rzut na siebie · " +
                            "<color=yellow>prawy przycisk myszy</color> anuluj ładowanie albo zakończ działające wzmocnienie" +
                            "\nWięź z Ansuz: wzmocnienie aktywne przy przemianie → lot zużywa 30% mniej eitru aż do lądowania";
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfEihwaz/TooltipPatch.Postfix#1", e); }
        }
    }
}
