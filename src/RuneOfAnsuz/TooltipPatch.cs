/*
 * Appends Ansuz rules to item tooltips through a Harmony postfix on the
 * ItemDrop.ItemData.GetTooltip method whose first two parameters are an ItemData and an int.
 * TryApply finds that method by reflection and logs a warning if it is absent or if patching
 * throws. For rune items the postfix adds one of two texts. With AnsuzFormsConfig.On it adds the
 * eight-form summary with entry costs; otherwise it adds the flight stats for the item's level.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RuneOfAnsuz;

// Tooltip Ansuz.
internal static class TooltipPatch
{
    public static void TryApply(Harmony harmony)
    {
        try
        {
            // Matched by signature, not by a fixed parameter list, so any static overload with at
            // least those two leading parameters qualifies; the first match wins.
            MethodInfo m = typeof(ItemDrop.ItemData)
                .GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == "GetTooltip"
                    && x.ReturnType == typeof(string)
                    && x.GetParameters().Length >= 2
                    && x.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                    && x.GetParameters()[1].ParameterType == typeof(int));
            if (m == null) { RuneOfAnsuzPlugin.Log.LogWarning("Ansuz: brak GetTooltip."); return; }
            harmony.Patch(m, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
        }
        catch (Exception e)
        {
            RuneOfAnsuzPlugin.Log.LogWarning("Ansuz tooltip: " + e.Message);
        }
    }

    /// <summary>
    /// __args holds the patched call's arguments by position: 0 is the item, 1 the quality. Any
    /// exception is logged, and the tooltip is left without the Ansuz text.
    /// </summary>
    private static void Postfix(ref string __result, object[] __args)
    {
        try
        {
            ItemDrop.ItemData item = __args[0] as ItemDrop.ItemData;
            if (!RuneOfAnsuzPlugin.IsRune(item)) return;

            // If argument 1 is not a boxed int, the item's own quality is used; either value is
            // then clamped by ClampLevel.
            int lvl = (__args[1] is int q) ? q : item.m_quality;
            int level = RuneOfAnsuzPlugin.ClampLevel(lvl);
            // With forms enabled, only the form text is appended and the flight stats below are
            // skipped. Entry costs for forms 4 to 7 come straight from AnsuzFormsConfig.Entry,
            // while the first four share EnterCost(level).
            if (AnsuzFormsConfig.On)
            {
                __result += "\n\nAnsuz: przemiana · kółko wybiera jedną z ośmiu postaci.\n"
                    + "Przytrzymaj E: zbierz pełny koszt z wolnego przepływu. E w postaci: powrót.\n"
                    + "Kruk: krzyk i podmuch. Wilk: ugryzienie i sfora do dwóch wilków.\n"
                    + "Wąż: łowienie / ugryzienie i sztorm. Smok: lodowy pocisk i mroźny oddech.\n"
                    + "Poszukiwacz: skok, szybowanie Spacją i kamuflaż. Troll: zamach i głaz.\n"
                    + "Foka: szybkie zimne wody i kra, bez ataku. Bonemaw: gorące morze, ugryzienie i odrzut wody.\n"
                    + "Foka wymaga modelu dostępnego w zainstalowanej wersji gry.\n"
                    + "Smok zwalnia w Ashlands i gdy płonie. Wąż i foka nie znoszą gorącej wody.\n"
                    + "Kruk, wilk, wąż, smok: wejście " + RuneOfAnsuzPlugin.EnterCost(level).ToString("0.#") + " Y.\n"
                    + "Nowe formy: Poszukiwacz " + AnsuzFormsConfig.Entry[4].Value.ToString("0.#")
                    + ", Troll " + AnsuzFormsConfig.Entry[5].Value.ToString("0.#")
                    + ", Foka " + AnsuzFormsConfig.Entry[6].Value.ToString("0.#")
                    + ", Bonemaw " + AnsuzFormsConfig.Entry[7].Value.ToString("0.#") + " Y.\n"
                    + "Po przemianie utrzymanie zajmuje przepływ; umiejętności zbierają osobny koszt. "
                    + "Podstawowe ugryzienia są darmowe.";
                return;
            }
            float enter = RuneOfAnsuzPlugin.EnterCost(level);
            float drain = RuneOfAnsuzPlugin.Drain(level);
            float flap = RuneOfAnsuzPlugin.FlapCost(level);
            float maxH = RuneOfAnsuzPlugin.MaxHeight(level);
            float cruise = RuneOfAnsuzPlugin.CruiseSpeed(level);
            float sprint = RuneOfAnsuzPlugin.SprintSpeed(level);
            float cd = RuneOfAnsuzPlugin.Cooldown(level);
            float envMul = RuneOfAnsuzPlugin.EnvHarshMul();
            // Config entries that are null fall back to fixed defaults; here sprint drain defaults
            // to 2.
            float sprintMul = RuneOfAnsuzPlugin.SprintDrainMul?.Value ?? 2f;
            float hold = RuneOfAnsuzPlugin.FocusSeconds.Value;

            // Cooldowns of a minute or more are shown in minutes with one decimal: 90 s shows as
            // 1.5 min, while 45 s stays 45 s.
            string cdTxt = cd >= 60f ? $"{cd / 60f:0.#} min" : $"{cd:0} s";

            // Level 3 adds the Mark line, and level 4 adds the Stealth line as well, each with its
            // own config defaults.
            string extras = "";
            if (level >= 3)
            {
                float markDur = RuneOfAnsuzPlugin.MarkDuration?.Value ?? 40f;
                float markRadNow = RuneOfAnsuzPlugin.MarkRadius?.Value ?? 150f;
                extras += $"\n<color=yellow>LMB</color> w locie – Znak (radar) ~{markRadNow:0} m, do {markDur:0} s (jelenie/dziki/szarołęki+wrogowie, bez ptaków)";
            }
            if (level >= 4)
            {
                float stealthDur = RuneOfAnsuzPlugin.StealthDuration?.Value ?? 20f;
                float stealthCd = RuneOfAnsuzPlugin.StealthCooldown?.Value ?? 10f;
                float stealthCost = RuneOfAnsuzPlugin.StealthEitrCost?.Value ?? 40f;
                extras += $"\n<color=yellow>prawy przycisk myszy</color> w locie – Ukrycie {stealthDur:0} s (koszt {stealthCost:0} eitr, odnowienie {stealthCd:0} s); limit wysokości bez zmian";
            }
            __result +=
                "\n\n<color=#C8B8FF>Ansuz</color>" +
                $" · wejście {enter:0} eitr · ubytek {drain:0.#} eitru na sekundę (lot płaski)" +
                $" · klapa +{flap:0.#}" +
                $" · najwyżej {maxH:0} metrów · {cruise:0.#}–{sprint:0} metrów na sekundę" +
                $" · Odnowienie {cdTxt}" +
                $"\nShift sprint: drain ×{sprintMul:0.#} · Środowisko (woda/góry/burza): drain ×{envMul:0.#}" +
                $"\n<color=yellow>E</color> przytrzymaj ~{hold:0.#} s – przemiana / odmiana (krótki tap nic)" +
                "\n<color=yellow>Spacja</color> wznieś · <color=yellow>Kucanie</color> nurkuj · <color=yellow>Shift</color> szybciej (drożej)" +
                extras +
                "\nWięź Eihwaz+Ansuz: przy aktywnym Eihwaz na starcie lotu — drain i klapa ×0.70 do lądowania (nie Mark/Stealth)" +
                "\nRuda: jak portale · obrażenia nie zrywają lotu · bez walki przy starcie (20 m)";
        }
        catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz/TooltipPatch.Postfix#1", site); }
    }
}
