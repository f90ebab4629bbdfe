/*
 * Connects to an optional external crafting-from-containers plugin found through BepInEx's plugin
 * table. Its nearby-containers method and two config entries are read by reflection and cached
 * once. Nearby calls that method directly and returns a filtered copy, while ApplyHarmony installs
 * NearbyPostfix so the plugin's own callers get the same filtering in place. Both paths drop Szafa
 * pieces that the foreign-read rule rejects and drop converters. The remaining static classes are
 * self-checking rule tables that compare _OLD and _NEW behaviour for craft label wrapping, craft
 * names and rune-less jewel crafting, each with a SelfTest that returns a detail string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Integration with the "Craft From Containers" mod. Its <c>GetNearbyContainers(Vector3)</c>
    /// and its <c>modEnabled</c> / <c>leaveOne</c> settings are looked up by reflection only, with
    /// no dependency. When the mod is absent, <see cref="Present"/> is false and no patch is applied.
    /// A Postfix on that method removes Szafa and converter containers from the list it returns.
    /// </summary>
    public static class MagiaCraftFromContainers
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos; Resolve and Smoke both depend on it matching
        /// the plugin's registered GUID exactly.
        /// </summary>
        public const string Guid = "examplemodder.CraftFromContainers";

        /// <summary>
        /// Set on the first Resolve call, before any lookup, so a failed or partial lookup is never
        /// retried during the session.
        /// </summary>
        private static bool s_resolved;
        /// <summary>
        /// Static GetNearbyContainers(Vector3) of the plugin type; null means the integration is
        /// off, and every public entry point checks it.
        /// </summary>
        private static MethodInfo s_nearby;
        private static object s_enabledEntry;   // ConfigEntry<bool>
        /// <summary>
        /// Value property of the entry's runtime type, read by reflection because the entry is held
        /// only as object.
        /// </summary>
        private static PropertyInfo s_enabledValue;
        private static object s_leaveEntry;
        private static PropertyInfo s_leaveValue;

        /// <summary>
        /// Shared result for the absent or disabled case; the same instance is returned on each
        /// such call.
        /// </summary>
        private static readonly List<Container> s_empty = new List<Container>();
        /// <summary>
        /// Scratch buffer reused by Nearby; it is cleared at the start of each call and copied out,
        /// so callers never hold it.
        /// </summary>
        private static readonly List<Container> s_buf = new List<Container>();

        /// <summary>Version of the mod, when found.</summary>
        internal static string Version = "";

        /// <summary>True when the mod is present and its method was found.</summary>
        public static bool Present
        {
            get
            {
                // Resolves lazily, so the first read of Present may do the reflection lookups and
                // write the log line.
                Resolve();
                return s_nearby != null;
            }
        }

        private static void Resolve()
        {
            if (s_resolved) return;
            s_resolved = true;
            try
            {
                // Bails out, leaving every cached member null, when the plugin is not loaded or
                // has no live instance; Present then stays false.
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info == null
                    || info.Instance == null) return;
                Type t = info.Instance.GetType();
                Version = info.Metadata != null ? info.Metadata.Version.ToString() : "";
                // Needs exactly one Vector3 parameter; an overload with any other parameter list
                // is not matched and leaves s_nearby null.
                s_nearby = t.GetMethod("GetNearbyContainers",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(Vector3) }, null);
                FieldInfo f = t.GetField("modEnabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    // A static field, hence GetValue(null); the entry object itself is cached and
                    // its Value is read on each query, so later config changes are seen.
                    s_enabledEntry = f.GetValue(null);
                    s_enabledValue = s_enabledEntry?.GetType().GetProperty("Value");
                }
                FieldInfo f2 = t.GetField("leaveOne", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f2 != null)
                {
                    s_leaveEntry = f2.GetValue(null);
                    s_leaveValue = s_leaveEntry?.GetType().GetProperty("Value");
                }

                MagiaRunicznaPlugin.Log?.LogInfo("Craft From Containers " + Version + ": "
                    + (s_nearby != null
                        ? "znaleziony – koszty Księgi i stacji run biorą też z jego skrzyń."
                        : "brak metody GetNearbyContainers(Vector3) – zgodność wyłączona."));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCraftFromContainers.Resolve", ex); s_nearby = null; }
        }

        private static bool ModEnabled()
        {
            // A missing entry or property counts as enabled, and so does a non-bool Value or a
            // throwing read, so the plugin is treated as off only when the setting positively
            // reads false.
            if (s_enabledEntry == null || s_enabledValue == null) return true;
            try { return s_enabledValue.GetValue(s_enabledEntry) is bool b ? b : true; }
            catch (Exception ex) { MagiaLog.Site("MagiaCraftFromContainers.ModEnabled", ex); return true; }
        }

        /// <summary>
        /// The mod's "leaveOne" setting; false when the mod or the setting is absent or unreadable.
        /// </summary>
        internal static bool LeaveOne
        {
            get
            {
                Resolve();
                if (s_leaveEntry == null || s_leaveValue == null) return false;
                // Unlike ModEnabled, every failure here falls back to false.
                try { object v = s_leaveValue.GetValue(s_leaveEntry); return v is bool b && b; }
                catch (Exception ex) { MagiaLog.Site("MagiaCraftFromContainers.LeaveOne", ex); return false; }
            }
        }

        /// <summary>
        /// The mod's nearby containers, Szafa and converters removed. Never null; empty when the mod is absent or disabled.
        /// </summary>
        public static List<Container> Nearby(Vector3 at)
        {
            Resolve();
            // An unresolved method and a disabled plugin both yield the empty list rather than
            // null.
            if (s_nearby == null || !ModEnabled()) return s_empty;
            s_buf.Clear();
            try
            {
                // Any IEnumerable return is accepted; a null or non-enumerable result leaves the
                // buffer empty.
                if (s_nearby.Invoke(null, new object[] { at }) is IEnumerable e)
                {
                    foreach (object o in e)
                    {
                        // The c != null test also drops destroyed Unity objects through
                        // UnityEngine.Object's overloaded equality, which the type pattern alone
                        // does not catch.
                        if (o is Container c && c != null)
                        {
                            bool szafa = false;
                            // A throwing component lookup is logged and the container is then
                            // treated as not a Szafa.
                            try { szafa = c.GetComponent<MagiaSzafaPiece>() != null; }
                            catch (Exception ex) { MagiaLog.Site("MagiaCraftFromContainers.IsSzafa", ex); }
                            // Same two filters as NearbyPostfix, so direct calls and the plugin's
                            // own patched calls agree on the list.
                            if (MagiaSzafaForeignModRules.AllowForeignRead_NEW(szafa) && !IsConverter(c))
                                s_buf.Add(c);
                        }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCraftFromContainers.Nearby", ex); s_buf.Clear(); }
            // Returns a fresh copy; if the invoke throws midway, the catch has cleared the buffer,
            // so the copy is empty.
            return new List<Container>(s_buf);
        }

        internal static void ApplyHarmony(Harmony h)
        {
            try
            {
                Resolve();
                if (s_nearby == null) return;
                // The postfix runs after every call of the plugin's method, so its own craft code
                // sees the filtered list too; the patch is applied only when Resolve found the
                // method.
                h.Patch(s_nearby, postfix: new HarmonyMethod(typeof(MagiaCraftFromContainers), nameof(NearbyPostfix)));
                MagiaRunicznaPlugin.Log?.LogInfo("Craft From Containers: filtr szafy (nr 23) i przetwornika (818) na GetNearbyContainers.");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCraftFromContainers.ApplyHarmony", ex); }
        }

        /// <summary>#818: a converter is not offered as a source through Craft From Containers.</summary>
        private static bool IsConverter(Container c)
        {
            bool conv = false;
            try { conv = c != null && c.GetComponent<MagiaConverterPiece>() != null; }
            catch (Exception ex) { MagiaLog.Site("MagiaCraftFromContainers.IsConverter", ex); }
            // Converter status is decided by MagiaFix818B.CfcAllow_NEW(false, conv): the container
            // counts as a converter exactly when that call returns false.
            return !MagiaFix818B.CfcAllow_NEW(false, conv);
        }

        private static void NearbyPostfix(ref object __result)
        {
            try
            {
                // Only an IList result can be filtered in place; other return types and empty
                // lists pass through unchanged.
                if (!(__result is IList list) || list.Count == 0) return;
                // Walks backwards so RemoveAt does not shift indices still to be visited; for
                // example, removing index 3 of 5 leaves indices 0 to 2 where they were.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    // Non-Container and destroyed entries are left in the list as they are.
                    if (!(list[i] is Container c) || c == null) continue;
                    bool szafa = false;
                    try { szafa = c.GetComponent<MagiaSzafaPiece>() != null; }
                    catch (Exception ex) { MagiaLog.Site("MagiaCraftFromContainers.IsSzafa", ex); }
                    if (!MagiaSzafaForeignModRules.AllowForeignRead_NEW(szafa) || IsConverter(c))
                        list.RemoveAt(i);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCraftFromContainers.NearbyPost", ex); }
        }

        /// <summary>Smoke line: mod absent → no patch and no containers.</summary>
        internal static bool Smoke(out string info)
        {
            bool installed = Chainloader.PluginInfos.ContainsKey(Guid);
            // When installed, this passes only if the method resolved; when absent, it requires
            // Present to be false and an empty Nearby result, checked at the origin.
            bool ok = installed ? Present : (!Present && Nearby(Vector3.zero).Count == 0);
            info = installed
                ? "Craft From Containers " + Version + (Present ? " podłączony" : " BEZ metody")
                : "Craft From Containers nie zainstalowany – bez zmian";
            return ok;
        }
    }

    /// <summary>
    /// Craft labels wrap onto up to two lines instead of being clipped.
    /// </summary>
    internal static class MagiaCraftLabelWrapRules807
    {
        internal static bool WordWrap_OLD => false;
        internal static bool WordWrap_NEW => true;
        internal static int MaxLines_NEW => 2;

        internal static bool Fits_OLD(string text, float widthPx, float fontPx)
        {
            if (string.IsNullOrEmpty(text) || widthPx <= 0f) return true;
            // Estimates width as half the font size per character on a single line; for example,
            // 32 characters at 18 px give 288 px.
            return text.Length * fontPx * 0.5f <= widthPx;
        }

        internal static bool Fits_NEW(string text, float widthPx, float fontPx, int maxLines)
        {
            if (string.IsNullOrEmpty(text) || widthPx <= 0f) return true;
            if (maxLines < 1) maxLines = 1;
            // Same estimate against width times line count, with maxLines clamped to at least 1;
            // the 288 px label fits 180 px over two lines (360).
            return text.Length * fontPx * 0.5f <= widthPx * maxLines;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (WordWrap_OLD || !WordWrap_NEW)
            {
                detail = "wrap flags";
                return false;
            }
            // 32 characters, estimated at 288 px: over both the 180 and 220 single-line widths,
            // but under the two-line widths of 360 and 440.
            string label = "potem Zaklinanie - Moc Straznika";
            bool narrowOld = Fits_OLD(label, 180f, 18f);
            bool narrowNew = Fits_NEW(label, 180f, 18f, MaxLines_NEW);
            bool wideOld = Fits_OLD(label, 220f, 18f);
            bool wideNew = Fits_NEW(label, 220f, 18f, MaxLines_NEW);
            // Fails only if the old rule fits both widths; clipping at either width is enough to
            // pass.
            if (narrowOld && wideOld)
            {
                detail = "FAIL-old expected clip on narrow";
                return false;
            }
            if (!narrowNew || !wideNew)
            {
                detail = "PASS-new must fit 2 lines";
                return false;
            }
            detail = "ok807 label-wrap FAIL-old clip PASS-new 2lines @1080/1440";
            return true;
        }
    }

    /// <summary>
    /// #1: empty <c>name</c> at craft no longer blocked.
    /// </summary>
    internal static class MagiaCraftNameRules807
    {
        /// <summary>Old AddChar bug: CleanName strip.</summary>
        internal static string TypeFrame_OLD(string field, char next)
            => MagiaAmulet.CleanName((field ?? "") + next);

        /// <summary>
        /// Appends the typed character without cleaning, so spaces survive while typing; the result
        /// is cut to 40 characters.
        /// </summary>
        internal static string TypeFrame_NEW(string field, char next)
        {
            string n = (field ?? "") + next;
            const int OnEditMax = 40;
            if (n.Length > OnEditMax) n = n.Substring(0, OnEditMax);
            return n;
        }

        /// <summary>Craft uses the cleaned user name, or the kind's default name when that is blank.</summary>
        internal static string ResolveAtCraft_NEW(string field, string defaultKindName)
        {
            // Cleaning happens once at craft; the self-test expects surrounding spaces to be
            // trimmed and an all-space field to fall back to the kind name.
            string n = MagiaAmulet.CleanName(field ?? "");
            return n.Length == 0 ? (defaultKindName ?? "") : n;
        }

        internal static bool NameRequired_OLD(string field)
            => MagiaAmulet.CleanName(field ?? "").Length > 0;

        /// <summary>
        /// Returns true for any input, including null.
        /// </summary>
        internal static bool NameRequired_NEW(string field) => true;

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            string f = "";
            // Types the name one character at a time through each frame function, so the old one's
            // cleaning runs after every keystroke.
            foreach (char c in "Pierścień Resnera")
                f = TypeFrame_OLD(f, c);
            // The old path is expected to lose the inner space.
            if (f.IndexOf(' ') >= 0)
            {
                detail = "FAIL-old should lose space got [" + f + "]";
                return false;
            }
            f = "";
            foreach (char c in "Pierścień Resnera")
                f = TypeFrame_NEW(f, c);
            if (f != "Pierścień Resnera")
            {
                detail = "PASS-new keep space got [" + f + "]";
                return false;
            }

            if (NameRequired_OLD(""))
            {
                detail = "OLD empty blocked";
                return false;
            }
            if (!NameRequired_NEW(""))
            {
                detail = "NEW empty allowed";
                return false;
            }
            string kind = "Pierścień z czarnego metalu";
            if (ResolveAtCraft_NEW("  ", kind) != kind)
            {
                detail = "empty→default";
                return false;
            }
            if (ResolveAtCraft_NEW("  Ala  ", kind) != "Ala")
            {
                detail = "clean at craft";
                return false;
            }
            detail = "ok807 name FAIL-old trim-space PASS-new keep+optional";
            return true;
        }
    }

    /// <summary>
    /// #2/#8: plain jewel craft without a rune; engraving paid with essence instead of recipe mats.
    /// </summary>
    internal static class MagiaCraftPlainRules808
    {
        /// <summary>Essence cost of engraving a plain jewel.</summary>
        internal const int EngraveEssCost_NEW = 3;

        /// <summary>Old engrave paid with recipe mats; new pays with essence.</summary>
        internal static bool JewelEngraveUsesMats_OLD => true;
        internal static bool JewelEngraveUsesMats_NEW => false;

        /// <summary>Old craft needed runeOf ≥ 0 for jewels; plain path allows -1.</summary>
        internal static bool CraftNeedsRune_OLD => true;
        internal static bool CraftNeedsRune_NEW => false;

        /// <summary>Plain craft passes no rune (-1); jewels list only without a rune (runeOf &lt; 0).</summary>
        internal static int CraftRuneArg_OLD(int selectedRune) => selectedRune;
        /// <summary>
        /// Ignores the selection and always passes -1, meaning no rune.
        /// </summary>
        internal static int CraftRuneArg_NEW(int selectedRune) => -1;

        internal static bool CanListForJewelEnch_OLD(bool isAmulet, int runeOf) => isAmulet;
        /// <summary>
        /// A jewel is listed only when it carries no rune, that is when runeOf is below 0.
        /// </summary>
        internal static bool CanListForJewelEnch_NEW(bool isAmulet, int runeOf) => isAmulet && runeOf < 0;

        internal static string EngravePay_OLD() => "mats";
        /// <summary>
        /// With the current cost this yields "ess:3".
        /// </summary>
        internal static string EngravePay_NEW() => "ess:" + EngraveEssCost_NEW;

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!CraftNeedsRune_OLD || CraftNeedsRune_NEW)
            {
                detail = "needs-rune flags";
                return false;
            }
            if (CraftRuneArg_OLD(7) != 7 || CraftRuneArg_NEW(7) != -1)
            {
                detail = "craft rune arg";
                return false;
            }
            if (!CanListForJewelEnch_OLD(true, 3) || CanListForJewelEnch_NEW(true, 3))
            {
                detail = "FAIL-old list with-rune";
                return false;
            }
            if (!CanListForJewelEnch_NEW(true, -1))
            {
                detail = "PASS-new list blank";
                return false;
            }
            if (JewelEngraveUsesMats_NEW || !JewelEngraveUsesMats_OLD)
            {
                detail = "pay mode";
                return false;
            }
            if (EngravePay_NEW() != "ess:" + EngraveEssCost_NEW)
            {
                detail = "pay tag";
                return false;
            }
            // Checks that the per-kind recipe for kind 4 has as many entries as the rune-specific
            // recipe with Algiz.
            var recA = MagiaAmulet.RecipeFor(4, MagiaRuneId.Algiz);
            var recB = MagiaAmulet.RecipeForKind(4);
            if (recA == null || recB == null || recA.Count != recB.Count)
            {
                detail = "kind recipe parity";
                return false;
            }
            detail = "ok808 plain-craft FAIL-old rune+mats PASS-new blank+ess" + EngraveEssCost_NEW;
            return true;
        }
    }
}
