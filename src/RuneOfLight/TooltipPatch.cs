/*
 * Adds Sowilo stats and control hints to rune tooltips by patching an item tooltip method found
 * through reflection. TryApply finds and patches that method once during setup; Postfix then
 * appends text after each call.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace RuneOfLight
{
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo target = null;
                // Takes the first static GetTooltip that returns string and whose first two
                // parameters are ItemData and int, whatever follows them, so extra trailing
                // parameters still match.
                foreach (MethodInfo m in typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != "GetTooltip" || m.ReturnType != typeof(string)) continue;
                    ParameterInfo[] pr = m.GetParameters();
                    if (pr.Length >= 2 && pr[0].ParameterType == typeof(ItemDrop.ItemData) && pr[1].ParameterType == typeof(int)) { target = m; break; }
                }
                // With no match, or if patching throws, only a warning is logged and tooltips stay
                // unpatched.
                if (target == null) { RuneOfLightPlugin.Log.LogWarning("Nie znaleziono ItemData.GetTooltip – opis bez statystyk."); return; }
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception e)
            {
                RuneOfLightPlugin.Log.LogWarning("Patch opisu pominięty: " + e.Message);
            }
        }

        /// <summary>
        /// __args gives positional access, so the postfix does not depend on the rest of the
        /// signature.
        /// </summary>
        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                ItemDrop.ItemData item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfLightPlugin.IsRune(item)) return;
                // Quality comes from the int argument, or from the item's own quality if that
                // argument is not an int.
                int qInt = (__args[1] is int qq) ? qq : item.m_quality;
                int lv = RuneOfLightPlugin.ClampLevel(qInt);
                RuneOfLightPlugin.RadiusBaseFor(lv);
                float growS = RuneOfLightPlugin.RadiusMaxFor(lv);
                // The cost line shows a free basic shot in flow mode; otherwise it shows the eitr
                // range from zero to full charge at this level. If anything throws, __result is
                // never reassigned and the original text remains.
                __result += "\n\n<color=orange>Sowilo — Światło</color>" +
                    $"\nPocisk i światło noszone: 60–90 s. Krąg: 8 min. Promień do {growS:0.#} m." +
                    (MagiaRuniczna.MagiaSowiloEnergy627.FlowMode
                        ? "\nPodstawowy pocisk: darmowy ładunek. Nasycanie: energia z przepływu."
                        : $"\nPocisk: {RuneOfLightPlugin.ShotCostFor(lv, 0f):0}–{RuneOfLightPlugin.ShotCostFor(lv, 1f):0} eitru.") +
                    "\nPrzytrzymaj LPM: nasycaj. Puść LPM: wyślij światło." +
                    "\nPPM podczas nasycania, następnie puść LPM: zatrzymaj przy sobie." +
                    "\nQ: dodaj odstraszanie. Przytrzymaj Q + PPM: rozwijaj stożek Redukcji naprzód. Minimum do 10 s; dalsze 2,5 s: zgaś." +
                    "\nE na kręgu: wlew energii. E podczas ładowania: krąg. Kółko: wysokość.";
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/TooltipPatch.Postfix#1", e); }
        }
    }
}
