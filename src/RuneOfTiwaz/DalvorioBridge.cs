/*
 * Holds three Harmony hooks for the Tiwaz rune. A prefix on Character.ApplyDamage multiplies the
 * blunt, slash and pierce damage dealt to sealed non-player characters by a factor from the shared
 * strip rules and counts each hit it scales. SelfCheck reports whether that prefix is installed,
 * whether the rule table passes its own test and whether SE_TiwazSeal declares ModifyDamageMods. A
 * small wrapper forwards wheel consumption to the shared scroll latch, and a tooltip postfix
 * appends the rune's stats for its level. The damage and tooltip TryApply methods log a warning
 * instead of throwing when patching fails.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RuneOfTiwaz
{
    /// <summary>
    /// Raises the physical damage taken by non-player characters that carry the Tiwaz seal.
    /// </summary>
    internal static class TiwazStripPatch
    {
        /// <summary>
        /// Counts the hits that Prefix has scaled, incremented once per sealed non-player hit.
        /// </summary>
        internal static int Stripped;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                var target = AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage));
                // When the method is missing, damage stays unscaled and only a warning is logged.
                if (target == null)
                {
                    RuneOfTiwazPlugin.Log.LogWarning("TiwazStripPatch: brak Character.ApplyDamage.");
                    return;
                }

                harmony.Patch(
                    original: target,
                    prefix: new HarmonyMethod(typeof(TiwazStripPatch), nameof(Prefix)));
            }
            catch (Exception ex) { RuneOfTiwazPlugin.Log.LogWarning("TiwazStripPatch: " + ex.Message); }
        }

        internal static bool SelfCheck(out string detail)
        {
            // detail starts from the table test's message, and each later failure is appended to
            // it after a "; " separator.
            bool tableOk = MagiaRuniczna.TiwazStripRules.SelfTest(out detail);
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage)));
            bool applied = false;
            if (info != null)
            {
                // Every prefix on ApplyDamage is scanned, including other mods' prefixes, and any
                // prefix declared by this class counts as applied.
                foreach (var pr in info.Prefixes)
                {
                    if (pr.PatchMethod != null && pr.PatchMethod.DeclaringType == typeof(TiwazStripPatch)) applied = true;
                }
            }
            // DeclaredMethod finds ModifyDamageMods only when SE_TiwazSeal declares it itself, not
            // when the method is inherited.
            bool hook = AccessTools.DeclaredMethod(typeof(SE_TiwazSeal), "ModifyDamageMods") != null;
            if (!applied) detail += "; brak łatki ApplyDamage";
            if (!hook) detail += "; SE_TiwazSeal bez ModifyDamageMods";
            // The check passes only when all three parts hold, while detail still names each part
            // that failed.
            return tableOk && applied && hook;
        }

        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance == null || hit == null) return;
                // Players are never affected, even when they carry the seal.
                if (__instance is Player) return;
                var se = __instance.GetSEMan();
                if (se == null || !se.HaveStatusEffect(SE_TiwazSeal.Hash)) return;
                // Bosses get their own factor. For example, with a factor of 1.15, a 40 blunt hit
                // becomes 46 before ApplyDamage uses it.
                float k = MagiaRuniczna.TiwazStripRules.Phys(__instance.IsBoss());
                hit.m_damage.m_blunt *= k;
                hit.m_damage.m_slash *= k;
                // Elemental and other damage types are left as they are.
                hit.m_damage.m_pierce *= k;
                Stripped++;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("TiwazStripPatch.Prefix", ex); }
        }
    }

    /// <summary>Mouse wheel consumption for the Tiwaz rune through the shared scroll latch.</summary>
    internal static class TiwazWheelBlock
    {
        private static bool _consume;
        internal static bool Consume
        {
            get { return _consume; }
            // Every write also pushes the value to the shared latch under the key "Tiwaz", so set
            // it through this property rather than through the field.
            set { _consume = value; MagiaRuniczna.MagiaScrollLatch.Set("Tiwaz", value); }
        }
        internal static void TryApply(Harmony harmony) { MagiaRuniczna.MagiaScrollLatch.Ensure(harmony); }
        internal static int ReadNotch() { return MagiaRuniczna.MagiaScrollLatch.LatchedNotch(); }
    }

    /// <summary>Description patch for the Tiwaz item tooltip.</summary>
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Scans public and non-public static methods for a GetTooltip that returns string
                // and whose first two parameters are ItemData and int; the first match is the one
                // patched.
                var getTooltip = typeof(ItemDrop.ItemData).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string) && m.GetParameters().Length >= 2 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData) && m.GetParameters()[1].ParameterType == typeof(int));
                if (getTooltip == null) { RuneOfTiwazPlugin.Log.LogWarning("Brak GetTooltip."); return; }
                harmony.Patch(original: getTooltip, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception ex) { RuneOfTiwazPlugin.Log.LogWarning("Patch opisu: " + ex.Message); }
        }

        /// <summary>
        /// __args is used because the matched overload is fixed only in its first two parameters.
        /// </summary>
        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                var item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfTiwazPlugin.IsRune(item)) return;
                // The int argument is taken as the level when it is boxed as an int, otherwise the
                // item's quality is used, and either value is clamped.
                int lvl = RuneOfTiwazPlugin.ClampLevel(__args[1] is int ? (int)__args[1] : item.m_quality);
                float rMin = RuneOfTiwazPlugin.RadiusMinFor();
                float rMax = RuneOfTiwazPlugin.RadiusMaxFor(lvl);
                float slow = RuneOfTiwazPlugin.SlowMaxFor(lvl) * 100f;
                float dur = RuneOfTiwazPlugin.DurationMaxFor(lvl);
                // Cost at size 0 and at size 1 gives the two ends of the eitr range shown.
                float etSmall = RuneOfTiwazPlugin.EitrCostFor(lvl, 0f);
                float etBig = RuneOfTiwazPlugin.EitrCostFor(lvl, 1f);
                // Fixed text, appended unchanged at every level.
                const string SplitLine = "\nPod pieczęcią: zdarty pancerz (obrażenia fizyczne +15%, boss +7,5%) i odporności o stopień niżej (boss bez zmiany)";
                // The appended text is built completely before it is added, so an exception leaves
                // the game's own tooltip untouched.
                __result += "\n\n<color=#C070FF>Tiwaz</color> — krąg pieczęci" +
                            $" · promień {rMin:0.#}–{rMax:0.#} m" +
                            $" · ciężar −{slow:0}% · {dur:0} s" +
                            $"\nKrąg {etSmall:0}–{etBig:0} eitru (koszt = rozmiar) · Odnowienie {RuneOfTiwazPlugin.CooldownFor(lvl):0} s · kręgi {RuneOfTiwazPlugin.MaxZonesFor(lvl)}" +
                            $"\nPocisk {RuneOfTiwazPlugin.ShotCostFor(lvl, 0f):0}–{RuneOfTiwazPlugin.ShotCostFor(lvl, 1f):0} eitru, 3 na sekundę" +
                            SplitLine +
                            "\n<color=yellow>lewy przycisk myszy</color> ładuj na ziemi · wróg wchodzi = pieczęć · <color=yellow>E</color> glif · <color=yellow>prawy przycisk myszy</color> gaś";
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfTiwaz/TooltipPatch.Postfix#1", ex); }
        }
    }
}
