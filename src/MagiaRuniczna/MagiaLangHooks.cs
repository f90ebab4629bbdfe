/*
 * Puts this mod's language and wording rules on the game's GUI drawing and text measuring, message
 * popups, Localization.Localize, item tooltips and the hover text of this assembly's Hoverable
 * types, using Harmony prefixes and postfixes. Apply must run once with a Harmony instance before
 * anything is rewritten. Every hook passes its text through Show or TranslateOwnLines, which call
 * MagiaFlowWords.Show or MagiaLang.Tr. A hook leaves its text alone when MagiaLang.En and both
 * wording flags are off, or when nothing changes. The static counters record how many patches were
 * applied and how many texts were replaced, per hook.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaLangHooks
    {
        /// <summary>
        /// Patched counts methods that Try patched successfully; Swaps counts GUIContent
        /// replacements made by ContentPre.
        /// </summary>
        internal static int Patched, Swaps;

        /// <summary>Pierścień buforów GUIContent, żeby ContentPre nie alokował przy każdym wywołaniu.</summary>
        private static readonly GUIContent[] s_ring = new GUIContent[16];
        /// <summary>
        /// Index of the next ring slot to hand out; it wraps modulo 16, so a replacement object
        /// keeps its text only until 16 further swaps reuse the slot.
        /// </summary>
        private static int s_ringAt;

        /// <summary>
        /// FlowSwaps is only raised by MessagePre when flow wording applied; TooltipSwaps counts
        /// whole strings changed by TranslateOwnLines, not lines.
        /// </summary>
        internal static int FlowSwaps, LocalizeSwaps, TooltipSwaps;

        internal static void Apply(Harmony h)
        {
            HarmonyMethod contentPre = new HarmonyMethod(typeof(MagiaLangHooks), "ContentPre");

            // --- Wspólna podmiana GUIContent ----------------------------------------------------- //
            // GUI.Label / Box / Button przyjmują GUIContent (tekst + tooltip + ikona).
            Try(h, AccessTools.Method(typeof(GUI), "DoLabel", new[] { typeof(Rect), typeof(GUIContent), typeof(GUIStyle) }), contentPre);

            // Kreślące przeciążenia z GUIContent: DoControl, DoRepeatButton i Box.
            foreach (MethodInfo m in typeof(GUI).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                // Keeps DoControl and DoRepeatButton of any shape, and Box only when it takes a
                // GUIContent.
                if (m.Name != "DoControl" && m.Name != "DoRepeatButton" && (m.Name != "Box" || !Has(m, typeof(GUIContent)))) continue;
                // Even DoControl and DoRepeatButton are patched only when a parameter is exactly
                // GUIContent, because ContentPre binds to a parameter named content.
                if (Has(m, typeof(GUIContent))) Try(h, m, contentPre);
            }

            // Pomiar — żeby ramka zmierzyła się już z podmienionym tekstem.
            Try(h, AccessTools.Method(typeof(GUIStyle), "CalcSize", new[] { typeof(GUIContent) }), contentPre);
            // Patching the measuring methods too keeps sizes computed from the same replaced text
            // that DoLabel later draws.
            Try(h, AccessTools.Method(typeof(GUIStyle), "CalcHeight", new[] { typeof(GUIContent), typeof(float) }), contentPre);
            foreach (MethodInfo m in typeof(GUIStyle).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                if (m.Name == "CalcMinMaxWidth") Try(h, m, contentPre);

            // --- Popupy: MessageHud.ShowMessage ---------------------------------------------------- //
            Try(h, AccessTools.Method(typeof(MessageHud), "ShowMessage"), new HarmonyMethod(typeof(MagiaLangHooks), "MessagePre"));

            // --- Lokalizacja kluczy moda ----------------------------------------------------------- //
            Try(h, AccessTools.Method(typeof(Localization), "Localize", new[] { typeof(string) }), null, new HarmonyMethod(typeof(MagiaLangHooks), "LocalizePost"));
            // Tooltipy przedmiotów — wszystkie przeciążenia GetTooltip z ciałem.
            HarmonyMethod tp = new HarmonyMethod(typeof(MagiaLangHooks), "TooltipPost") { priority = Priority.Last };
            // GetMethodBody() returning null excludes overloads with no IL body, which Harmony
            // cannot patch.
            foreach (MethodInfo m in typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                if (m.Name == "GetTooltip" && m.ReturnType == typeof(string) && m.GetMethodBody() != null) Try(h, m, null, tp);

            // GetHoverText/GetHoverName zadeklarowane w typach tego assembly.
            HarmonyMethod hp = new HarmonyMethod(typeof(MagiaLangHooks), "StringPost");
            // Only this assembly's own types are scanned, so hover text of the game's types is not
            // hooked here.
            foreach (Type t in SafeTypes(typeof(MagiaLangHooks).Assembly))
            {
                // Null entries come from SafeTypes when some types failed to load; abstract and
                // open generic types have no concrete method to patch.
                if (t == null || t.IsInterface || t.IsAbstract || t.ContainsGenericParameters) continue;
                if (!typeof(Hoverable).IsAssignableFrom(t)) continue;
                foreach (string mn in new[] { "GetHoverText", "GetHoverName" })
                {
                    // DeclaredOnly with Type.EmptyTypes picks only the parameterless overload
                    // declared on this exact type, so inherited methods are not patched twice.
                    MethodInfo m = t.GetMethod(mn, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (m != null && m.ReturnType == typeof(string) && m.GetMethodBody() != null) Try(h, m, null, hp);
                }
            }
        }

        /// <summary>Assemblies potrafią wybuchnąć przy GetTypes() gdy brakuje zależności opcjonalnej.</summary>
        private static IEnumerable<Type> SafeTypes(Assembly a)
        {
            // The exception's Types array still holds the types that loaded, with null in place of
            // the failed ones.
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types; }
        }

        /// <summary>
        /// Matches only the exact parameter type; subclasses of t or ref parameters do not count.
        /// </summary>
        private static bool Has(MethodInfo m, Type t)
        {
            foreach (ParameterInfo p in m.GetParameters()) if (p.ParameterType == t) return true;
            return false;
        }

        /// <summary>
        /// A null method is skipped silently, and a failing patch is logged rather than thrown, so
        /// one broken target does not stop the rest of Apply.
        /// </summary>
        private static void Try(Harmony h, MethodBase m, HarmonyMethod pre, HarmonyMethod post = null)
        {
            if (m == null) return;
            try { h.Patch(m, prefix: pre, postfix: post); Patched++; }
            catch (Exception e) { MagiaLog.Site("MagiaLangHooks.Patch#" + m.Name, e); }
        }

        /// <summary>Podmienia tekst i tooltip GUIContent na bufor z pierścienia, gdy tłumaczenie coś zmienia.</summary>
        private static void ContentPre(ref GUIContent content)
        {
            // As a Harmony prefix taking content by ref, assigning content makes the original
            // method use the replacement object.
            try
            {
                if (content == null) return;
                bool fw = MagiaFlowWords.ModGui > 0 && FlowWords;
                bool zw = MagiaFlowWords.ModGui > 0 && ZapasWords;
                if (!MagiaLang.En && !fw && !zw) return; // PL bez flowa: nie dotykamy NIC

                string t = content.text;
                string tt = content.tooltip;
                string nt = Show(t, fw);
                string ntt = Show(tt, fw);
                // Relies on Show returning the same instance when nothing changed, so the common
                // case allocates nothing.
                if (ReferenceEquals(nt, t) && ReferenceEquals(ntt, tt)) return; // nic do zrobienia — zero alokacji

                // Pierścień buforów zamiast `new` przy każdym wywołaniu.
                GUIContent box = s_ring[s_ringAt];
                if (box == null) box = s_ring[s_ringAt] = new GUIContent();
                // After slot 15 the index returns to 0.
                s_ringAt = (s_ringAt + 1) % s_ring.Length;
                // The image is copied so icons survive; the caller's original GUIContent is never
                // modified.
                box.text = nt; box.tooltip = ntt; box.image = content.image;
                content = box;
                Swaps++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaLangHooks.ContentPre", e); }
        }

        internal static bool FlowWords
        {
            // Any exception from the label flag is logged and treated as off.
            get { try { return MagiaEnergyLabels.BookY; } catch (Exception e) { MagiaLog.Site("MagiaLangHooks#L86", e); return false; } }
        }

        internal static bool ZapasWords
        {
            get { try { return MagiaEnergyLabels.ZapasEverywhere; } catch (Exception e) { MagiaLog.Site("MagiaLangHooks#L93", e); return false; } }
        }

        /// <summary>
        /// Null or empty input is returned as is.
        /// </summary>
        internal static string Show(string t, bool fw)
        {
            if (string.IsNullOrEmpty(t)) return t;
            // The third flag is on only without flow wording, when ZapasWords is set and either
            // mod GUI is active or the text looks like this mod's own.
            string r = MagiaFlowWords.Show(t, fw, !fw && ZapasWords && (MagiaFlowWords.ModGui > 0 || MagiaLang.LooksOwn(t)), MagiaLang.En, MagiaLang.Tr);
            // When the result equals the input by value, the input instance is returned, so
            // callers can detect change with ReferenceEquals.
            return r != t ? r : t;
        }

        private static void MessagePre(ref string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                // Popups get flow wording only when the message itself looks like this mod's text.
                bool fw = FlowWords && MagiaLang.LooksOwn(text);
                if (!(MagiaLang.En || fw || (ZapasWords && MagiaLang.LooksOwn(text)))) return;
                string r = Show(text, fw);
                if (!ReferenceEquals(r, text))
                {
                    text = r; if (fw) FlowSwaps++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaLangHooks.MessagePre", e); }
        }

        /// <summary>
        /// Runs after Localize and rewrites its result in English mode only.
        /// </summary>
        private static void LocalizePost(string text, ref string __result)
        {
            try
            {
                if (string.IsNullOrEmpty(__result) || !MagiaLang.En) return;
                // Accepts keys containing "magiaruniczna" in any case or "_mr_" with exact case,
                // or any result that itself looks like this mod's text; everything else stays as
                // the game localized it.
                if (!((text != null && (text.IndexOf("magiaruniczna", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("_mr_", StringComparison.Ordinal) >= 0)) || MagiaLang.LooksOwn(__result))) return;
                string r = MagiaLang.Tr(__result);
                if (!ReferenceEquals(r, __result)) { __result = r; LocalizeSwaps++; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaLangHooks.LocalizePost", e); }
        }

        private static void TooltipPost(ref string __result)
        {
            try
            {
                // Priority.Last makes this postfix run after other postfixes on GetTooltip, so it
                // sees their final text.
                if (string.IsNullOrEmpty(__result)) return;
                bool fw = FlowWords;
                bool zw = ZapasWords;
                if (!MagiaLang.En && !fw && !zw) return; // PL bez flowa: nie dotykamy NIC
                // Tooltip bywa wielowierszowy i nie cały jest nasz — tłumaczymy wierszami.
                if (fw) __result = TranslateOwnLines(__result, x => Show(x, true));
                else if (zw) __result = TranslateOwnLines(__result, x => Show(x, false));
                else __result = TranslateOwnLines(__result);
            }
            catch (Exception e) { MagiaLog.Site("MagiaLangHooks.TooltipPost", e); }
        }

        /// <summary>Tłumaczy tylko wiersze rozpoznane jako własne (po usunięciu tagów). tr=null → MagiaLang.Tr.</summary>
        internal static string TranslateOwnLines(string s, Func<string, string> tr = null)
        {
            // The default translator is MagiaLang.Tr, as used for English without wording flags.
            if (string.IsNullOrEmpty(s)) return s;
            if (tr == null) tr = MagiaLang.Tr;
            string[] lines = s.Split('\n');
            bool any = false;
            for (int i = 0; i < lines.Length; i++)
            {
                // Recognition looks at the line without tags, but the translator receives the full
                // line with its tags.
                if (!MagiaLang.LooksOwn(StripTags(lines[i]))) continue;
                string nl = tr(lines[i]);
                // A result counts as a change only when it differs by value.
                if (!ReferenceEquals(nl, lines[i]) && nl != lines[i]) { lines[i] = nl; any = true; }
            }
            // With no changed line the original string is returned untouched, avoiding a Join.
            if (!any) return s;
            TooltipSwaps++;
            return string.Join("\n", lines);
        }

        /// <summary>Usuwa znaczniki w nawiasach ostrych, żeby rozpoznanie wiersza patrzyło na sam tekst.</summary>
        private static string StripTags(string s)
        {
            // Strings without '<' are returned unchanged at no cost.
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            bool inTag = false;
            foreach (char c in s)
            {
                // For example "<b>Run</b>a" becomes "Runa"; a '<' with no closing '>' drops the
                // rest of the line.
                if (c == '<') inTag = true;
                else if (c == '>') inTag = false;
                else if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Postfix for hover text and names; it applies the same conditions as MessagePre but
        /// counts nothing.
        /// </summary>
        private static void StringPost(ref string __result)
        {
            try
            {
                if (string.IsNullOrEmpty(__result)) return;
                bool fw = FlowWords && MagiaLang.LooksOwn(__result);
                if (!(MagiaLang.En || fw || (ZapasWords && MagiaLang.LooksOwn(__result)))) return;
                __result = Show(__result, fw);
            }
            catch (Exception e) { MagiaLog.Site("MagiaLangHooks.StringPost", e); }
        }
    }
}
