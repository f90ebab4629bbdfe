using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace MagiaRuniczna
{
    /// <summary>
    /// Słownictwo energii w opisach przedmiotów moda: przy włączonym przepływie koszty w eitrze
    /// czytają się w Y („400 eitru” → „400 Y”, „2 eitru na sekundę” → „2 Y/s”).
    /// </summary>
    internal static class MagiaEnergyWords
    {
        internal static bool Patched;

        internal static void Apply(Harmony h)
        {
            if (h == null) return;
            try
            {
                // The overload is picked by shape: the item first, an int quality second.
                MethodInfo m = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(x => x.Name == "GetTooltip" && x.ReturnType == typeof(string)
                                         && x.GetParameters().Length >= 2
                                         && x.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                                         && x.GetParameters()[1].ParameterType == typeof(int));
                if (m == null) { MagiaRunicznaPlugin.Log?.LogWarning("Słowa energii: brak ItemData.GetTooltip"); return; }
                h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaEnergyWords), nameof(TooltipPost)));
                Patched = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnergyWords.Apply", e); }
        }

        private static void TooltipPost(ref string __result, object[] __args)
        {
            try
            {
                if (string.IsNullOrEmpty(__result) || __args == null || __args.Length == 0) return;
                var it = __args[0] as ItemDrop.ItemData;
                // Only the mod's own items: their tokens start with $item_magiaruniczna or $item_mr.
                string n = it != null && it.m_shared != null ? it.m_shared.m_name : null;
                if (n == null || !(n.StartsWith("$item_magiaruniczna", StringComparison.Ordinal) || n.StartsWith("$item_mr", StringComparison.Ordinal))) return;
                __result = MagiaEnergyLabels.E(__result);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnergyWords.Tooltip", e); }
        }
    }

    /// <summary>Czysta reguła podmiany jednostek energii.</summary>
    internal static class MagiaEnergyWordRules
    {
        private static readonly Regex s_rate = new Regex(@"(\d+(?:[.,]\d+)?)\s*(?:eitru|eitr)\s*(?:na sekundę|na s|/\s*s)(?![\p{L}])", RegexOptions.CultureInvariant);
        private static readonly Regex s_rateEn = new Regex(@"(\d+(?:[.,]\d+)?)\s*[Ee]itr\s*(?:per second|/\s*s)(?![\p{L}])", RegexOptions.CultureInvariant);
        private static readonly Regex s_amount = new Regex(@"(\d+(?:[.,]\d+)?)\s*(?:eitru|eitr|[Ee]itr)(?![\p{L}])", RegexOptions.CultureInvariant);

        /// <summary>
        /// With flow on, amounts and rates of eitr become Y and Y/s; without flow, or with no
        /// number before the word, the text is returned unchanged (same reference).
        /// </summary>
        internal static string Apply(bool flowOn, string text)
        {
            if (!flowOn || string.IsNullOrEmpty(text) || text.IndexOf("itr", StringComparison.Ordinal) < 0) return text;
            string s = s_rate.Replace(text, "$1 Y/s");
            s = s_rateEn.Replace(s, "$1 Y/s");
            s = s_amount.Replace(s, "$1 Y");
            return s == text ? text : s;
        }

        internal static bool SelfTest(out string why)
        {
            why = "";
            if (Apply(true, "Koszt 400 eitru") != "Koszt 400 Y") { why = "kwota"; return false; }
            if (Apply(true, "2,5 eitru na sekundę") != "2,5 Y/s") { why = "tempo"; return false; }
            if (Apply(false, "Koszt 400 eitru") != "Koszt 400 eitru") { why = "bez przepływu"; return false; }
            if (Apply(true, "Pasek eitru") != "Pasek eitru") { why = "słowo bez liczby"; return false; }
            why = "eitr → Y przy przepływie";
            return true;
        }
    }
}
