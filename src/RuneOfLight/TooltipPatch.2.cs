/*
 * Adds Sowilo stone statistics to the item tooltip text. TryApply finds a static GetTooltip
 * overload on ItemDrop.ItemData by reflection and attaches Postfix through Harmony. When no match
 * is found, or patching throws, it logs a warning and tooltips stay unchanged. Postfix then
 * appends light radius, duration, eitr costs, cooldown and optional perks for the item's clamped
 * level.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RuneOfLight
{
    /// <summary>
    /// Opis kamienia Sowilo w ekwipunku: co świeci, na ile, jak daleko i na co wystarczy eitru.
    /// </summary>
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Matches by shape rather than exact signature: a method returning string whose
                // first two parameters are ItemData and int, so overloads with extra trailing
                // parameters also match; the first one found is used.
                var mi = typeof(ItemDrop.ItemData)
                    .GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "GetTooltip"
                                         && m.ReturnType == typeof(string)
                                         && m.GetParameters().Length >= 2
                                         && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                                         && m.GetParameters()[1].ParameterType == typeof(int));
                if (mi == null)
                {
                    RuneOfLightPlugin.Log.LogWarning("Nie znaleziono ItemData.GetTooltip – opis bez statystyk.");
                    return;
                }
                // Postfix is private and named by a string, which Harmony resolves by name.
                harmony.Patch(mi, postfix: new HarmonyMethod(typeof(TooltipPatch), "Postfix"));
            }
            catch (Exception ex)
            {
                RuneOfLightPlugin.Log.LogWarning("Patch opisu pominięty: " + ex.Message);
            }
        }

        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                // __args carries the patched method's arguments; a first argument that is not
                // ItemData becomes null here and is left to IsRune to reject.
                var item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfLightPlugin.IsRune(item))
                    return;
                // Uses the passed quality when it is a boxed int, otherwise the item's own
                // quality.
                int lvl = __args[1] is int i ? i : item.m_quality;

                int level = RuneOfLightPlugin.ClampLevel(lvl);
                float baseR = RuneOfLightPlugin.RadiusBaseFor(level);
                float maxR = RuneOfLightPlugin.RadiusMaxFor(level);

                // Each cost range comes from calling the helper at 0 and at 1, giving the low and
                // high ends. Comfort and deterrent notes appear only when their config switches
                // are on and the level qualifies.
                __result += "\n\n<color=orange>Światło</color>"
                          + $" · {baseR:0.#}–{maxR:0.#} m · {RuneCaster.FormatDuration(RuneOfLightPlugin.DurationFor(level))}"
                          + $"\nKrąg {RuneOfLightPlugin.EitrCostFor(level, 0f):0}–{RuneOfLightPlugin.EitrCostFor(level, 1f):0} eitru"
                          + $"\nPocisk {RuneOfLightPlugin.ShotCostFor(level, 0f):0}–{RuneOfLightPlugin.ShotCostFor(level, 1f):0} eitru, 3 na sekundę"
                          + $" · Odnowienie {RuneOfLightPlugin.CooldownFor(level):0.#}s"
                          + (RuneOfLightPlugin.ComfortEnabled.Value && ComfortBuff.BonusFor(level) > 0
                              ? $" · komfort +{ComfortBuff.BonusFor(level)}" : "")
                          + (RuneOfLightPlugin.DeterrentEnabled.Value && level >= RuneOfLightPlugin.DeterrentMinLevel.Value
                              ? " · odstrasza" : "")
                          + "\n<color=yellow>lewy przycisk myszy</color> ładuj/puść · <color=yellow>E</color> podnieś · "
                          + "<color=yellow>prawy przycisk myszy</color> złam";
            }
            catch (Exception ex)
            {
                // The string is appended only after it is fully built, so any failure leaves the
                // tooltip as the game made it and is only logged.
                MagiaRuniczna.MagiaLog.Site("RuneOfLight/TooltipPatch.Postfix#1", ex);
            }
        }
    }
}
