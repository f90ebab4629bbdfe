/*
 * Patches Player.SetControls once with a Harmony prefix and routes every call through a list of
 * named rules. Each rule can rewrite the control inputs by reference before the game sees them.
 * Register and RegisterFull add rules under a unique key, the first Add with a Harmony instance
 * applies the patch, and Unregister takes rules out again. RunRules calls the rules in
 * registration order, so each rule sees the values left by the ones before it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Jedna patch na Player.SetControls, wiele malutkich bramek.
    /// </summary>
    public static class MagiaControlsGate
    {
        /// <summary>
        /// An entry built by Register or RegisterFull holds either a short Rule or a FullRule.
        /// RunRules calls Full when it is set and otherwise calls Rule.
        /// </summary>
        internal sealed class Entry
        {
            public readonly string Key;
            public readonly Rule Rule;
            public readonly FullRule Full;
            public Entry(string key, Rule rule, FullRule full) { Key = key; Rule = rule; Full = full; }
        }
        private static readonly List<Entry> s_rules = new List<Entry>();
        /// <summary>
        /// Set only after the patch has been applied. If the SetControls lookup fails it stays
        /// false, and a later Add tries again.
        /// </summary>
        private static bool s_patched;

        internal static int Count { get { return s_rules.Count; } }
        internal static bool Has(string name)
        {
            for (int i = 0; i < s_rules.Count; i++)
            {
                if (s_rules[i].Key == name) return true;
            }
            return false;
        }
        internal static void Unregister(string name)
        {
            // Takes out every entry with this key. The Harmony patch stays in place and simply
            // runs over fewer rules.
            s_rules.RemoveAll(r => r.Key == name);
        }

        /// <summary>
        /// Short form of a rule, which can change only the attack, block and jump flags.
        /// </summary>
        public delegate void Rule(Player p, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump);

        /// <summary>Pelny zestaw parametrow SetControls (ruch, kucanie, bieg, unik).</summary>
        public delegate void FullRule(Player p, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump,
            ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge);

        public static void Register(Harmony harmony, string name, Rule rule)
        {
            // A null rule is ignored without any log entry.
            if (rule == null) return;
            Add(harmony, new Entry(name, rule, null));
        }

        public static void RegisterFull(Harmony harmony, string name, FullRule rule)
        {
            if (rule == null) return;
            Add(harmony, new Entry(name, null, rule));
        }

        private static void Add(Harmony harmony, Entry e)
        {
            // Keys are unique, and the first registration wins. A second Register with the same
            // name is dropped, even with a different rule.
            if (Has(e.Key)) return;
            s_rules.Add(e);
            // The rule is stored even when harmony is null, but the patch waits until some Add
            // passes a Harmony instance.
            if (s_patched || harmony == null) return;

            MethodInfo mi = AccessTools.Method(typeof(Player), "SetControls");
            if (mi == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("Brak Player.SetControls – blokada ataku run nie działa");
                return;
            }

            // The prefix returns void, so the original SetControls always runs, using the
            // rewritten argument values.
            harmony.Patch(mi,
                prefix: new HarmonyMethod(typeof(MagiaControlsGate), nameof(Prefix)));
            s_patched = true;
        }

        private static void Prefix(Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump,
            ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Runs the live shared list with logging on.
            RunRules(s_rules, true, __instance,
                ref movedir, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold,
                ref block, ref blockHold, ref jump, ref crouch, ref run, ref autoRun, ref dodge);
        }

        /// <summary>
        /// 0.42.218: logika SetControls na podanej liscie regul – parametry ByRef.
        /// </summary>
        internal static void RunRules(List<Entry> rules, bool log, Player p,
            ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump,
            ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Each rule gets the values left by the rules before it, so the last rule to write a
            // flag decides it. For example, one rule can set attack to false and a later one can
            // set it back to true.
            for (int i = 0; i < rules.Count; i++)
            {
                Entry e = rules[i];
                try
                {
                    if (e.Full != null)
                        e.Full(p, ref movedir, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold,
                            ref block, ref blockHold, ref jump, ref crouch, ref run, ref autoRun, ref dodge);
                    else
                        e.Rule(p, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold,
                            ref block, ref blockHold, ref jump);
                }
                catch (Exception ex)
                {
                    // A rule that throws is skipped, and the remaining rules still run. Its
                    // earlier ref writes stay in place.
                    if (log) MagiaLog.Site("MagiaControlsGate." + e.Key, ex);
                }
            }
        }
    }
}
