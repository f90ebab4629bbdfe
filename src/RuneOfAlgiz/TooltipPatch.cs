/*
 * Adds an Algiz section to the rune's item tooltip by attaching a Harmony postfix to the game's
 * static tooltip builder. TryApply finds the target by reflection and skips patching with a
 * warning if the method is absent or patching throws. The postfix appends the summon limit,
 * duration range, costs and controls, computed by the plugin for the tooltip's level.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfAlgiz
{
    /// <summary>Sekcja opisu runy.</summary>
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Matches on name, string return type and the types of the first two parameters.
                // An overload with extra trailing parameters is accepted, and the first match
                // wins.
                var m = typeof(ItemDrop.ItemData)
                    .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(mi => mi.Name == "GetTooltip"
                        && mi.ReturnType == typeof(string)
                        && mi.GetParameters().Length >= 2
                        && mi.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                        && mi.GetParameters()[1].ParameterType == typeof(int));
                if (m == null)
                {
                    RuneOfAlgizPlugin.Log.LogWarning("Nie znaleziono ItemData.GetTooltip.");
                    return;
                }
                // The postfix is bound by method name, so renaming Postfix makes patching fail
                // into the catch below.
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(TooltipPatch), "Postfix"));
            }
            catch (Exception ex)
            {
                RuneOfAlgizPlugin.Log.LogWarning("Patch opisu pominięty: " + ex.Message);
            }
        }

        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                // Arguments are read by position so the postfix fits whichever overload was
                // matched.
                var item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfAlgizPlugin.IsRune(item)) return;

                // Drugi parametr GetTooltip to poziom itemu; gdy go brak, quality itemu.
                int raw;
                // For example, a tooltip requested for level 3 shows level-3 values even if the
                // item's own quality is lower. ClampLevel then bounds the result.
                if (__args[1] is int tip) raw = tip;
                else raw = item.m_quality;
                int lvl = RuneOfAlgizPlugin.ClampLevel(raw);
                // In energy mode, an extra line lists the base flow costs of the four reserve
                // kinds at this level.
                if (MagiaCastFlow.AlgizEnergyOn)
                {
                    __result += "\nPodstawa: "
                        + "Nyks " + AlgizFlowCosts.Basic(SummonKind.Neck, lvl).ToString("0")
                        + ", Dzik " + AlgizFlowCosts.Basic(SummonKind.Boar, lvl).ToString("0")
                        + ", Wilk " + AlgizFlowCosts.Basic(SummonKind.Wolf, lvl).ToString("0")
                        + ", Wyvern " + AlgizFlowCosts.Basic(SummonKind.Hatchling, lvl).ToString("0")
                        + " Y z przepływu; dodatkowa energia zwiększa czas życia, zdrowie i szansę gwiazdek. Golem i rój mają osobne zasady.\n";
                }
                // Durations and eitr costs are shown as a range from empty charge (0) to full
                // charge (1). The eitr line is dropped when flow casting is on.
                __result +=
                    "\n\n<color=#B8FF7A>Algiz</color>"
                    + string.Format(" · najwyżej {0}", RuneOfAlgizPlugin.MaxSummonsFor(lvl))
                    + string.Format(" · {0:0}–{1:0} s",
                        RuneOfAlgizPlugin.DurationForCharge(lvl, 0f),
                        RuneOfAlgizPlugin.DurationForCharge(lvl, 1f))
                    + (MagiaCastFlow.AlgizOn ? ""
                    : string.Format("\nKoszt rzutu w eitrze <color=#B8FF7A>{0:0}–{1:0}</color>",
                        RuneOfAlgizPlugin.EitrCostFor(lvl, 0f), RuneOfAlgizPlugin.EitrCostFor(lvl, 1f)))
                    + "\n<color=yellow>Kółko</color> typ · <color=yellow>lewy przycisk myszy</color> ładuj/puść"
                    + " · <color=yellow>E</color> atak"
                    + " · <color=yellow>prawy przycisk myszy</color> odeślij";
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfAlgiz/TooltipPatch.Postfix#1", ex); }
        }
    }
}
