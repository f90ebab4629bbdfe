/*
 * Maps belt effect ids to a stat hook, a value, a filter and an optional attack-proc check for
 * other code to query. Ensure fills the map once from MagiaBeltCatalog on first use, and every
 * query calls it first, so callers need no setup step. RegisterStat and RegisterAttackProc merge
 * into one entry per id, so registering one part keeps the other.
 */
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.44.605 (→MagiaFlowCore): centralny rejestr hooków pasów (ID → hook + filtr + procek).
    /// </summary>
    internal static class MagiaBeltHookRegistry
    {
        /// <summary>
        /// Set before the catalog loop, so a nested call to Ensure while the map is filling returns
        /// at once.
        /// </summary>
        private static bool s_ready;
        private static readonly Dictionary<string, Entry> s_byId = new Dictionary<string, Entry>(64);

        internal delegate float StatContributor(MagiaBeltEffectDef def);
        internal delegate bool ProcApplies(MagiaBeltEffectDef def);

        /// <summary>
        /// Entry is a struct, so the register methods read a copy (default for a missing id),
        /// change it and write it back; changing the copy alone would leave the map unchanged.
        /// </summary>
        private struct Entry
        {
            public MagiaBeltHook StatHook;
            public float StatValue;
            public StatContributor Stat;
            public ProcApplies AttackProc;
            public MagiaBeltFilter Filter;
        }

        internal static void Ensure()
        {
            if (s_ready) { return; }
            s_ready = true;
            MagiaBeltCatalog.Ensure();
            foreach (MagiaBeltEffectDef def in MagiaBeltCatalog.All)
            {
                if (def == null || string.IsNullOrEmpty(def.Id) || def.Hook == MagiaBeltHook.None) { continue; }
                // Active effects are recorded with value 0 and get no attack proc.
                if (def.Hook == MagiaBeltHook.Active)
                {
                    RegisterStat(def.Id, MagiaBeltHook.Active, 0f, null, def.Filter);
                    continue;
                }
                RegisterStat(def.Id, def.Hook, def.HookValue, null, def.Filter);
                // Attack procs are registered only for per-proc damage-percent effects without a
                // filter, and their check always returns true.
                if (def.CostKind == MagiaBeltCostKind.PerProc &&
                    def.Hook == MagiaBeltHook.DamagePct &&
                    def.Filter == MagiaBeltFilter.None)
                {
                    RegisterAttackProc(def.Id, d => true);
                }
            }
        }

        internal static void RegisterStat(string effectId, MagiaBeltHook hook, float value,
            StatContributor contrib = null, MagiaBeltFilter filter = MagiaBeltFilter.None)
        {
            if (string.IsNullOrEmpty(effectId) || hook == MagiaBeltHook.None) { return; }
            Entry e;
            // For a missing id e stays default, so a new entry starts empty; an existing entry
            // keeps its AttackProc.
            s_byId.TryGetValue(effectId, out e);
            e.StatHook = hook;
            e.StatValue = value;
            // Without a contributor, the value is captured in a lambda that returns it for any
            // def; for example, value 0.1 comes back from TryGetStat as 0.1.
            e.Stat = contrib ?? (d => value);
            e.Filter = filter;
            s_byId[effectId] = e;
        }

        internal static void RegisterAttackProc(string effectId, ProcApplies applies)
        {
            if (string.IsNullOrEmpty(effectId) || applies == null) { return; }
            Entry e;
            s_byId.TryGetValue(effectId, out e);
            e.AttackProc = applies;
            s_byId[effectId] = e;
        }

        internal static bool TryGetStat(string effectId, out MagiaBeltHook hook, out float value)
        {
            Ensure();
            hook = MagiaBeltHook.None;
            value = 0f;
            Entry e;
            if (string.IsNullOrEmpty(effectId) || !s_byId.TryGetValue(effectId, out e)) { return false; }
            if (e.StatHook == MagiaBeltHook.None) { return false; }
            hook = e.StatHook;
            // The contributor receives the catalog def, which the default lambda ignores.
            value = e.Stat != null ? e.Stat(MagiaBeltCatalog.Get(effectId)) : e.StatValue;
            return true;
        }

        internal static MagiaBeltFilter FilterOf(string effectId)
        {
            Ensure();
            Entry e;
            if (string.IsNullOrEmpty(effectId) || !s_byId.TryGetValue(effectId, out e)) { return MagiaBeltFilter.None; }
            return e.Filter;
        }

        internal static bool AttackProcApplies(MagiaBeltEffectDef def)
        {
            Ensure();
            // Only per-proc effects can proc on attack, so other cost kinds return false even if a
            // check is registered.
            if (def == null || def.CostKind != MagiaBeltCostKind.PerProc) { return false; }
            Entry e;
            if (!s_byId.TryGetValue(def.Id, out e) || e.AttackProc == null) { return false; }
            return e.AttackProc(def);
        }

        internal static int RegisteredStatCount()
        {
            Ensure();
            int n = 0;
            foreach (KeyValuePair<string, Entry> kv in s_byId)
            {
                if (kv.Value.StatHook != MagiaBeltHook.None) { n++; }
            }
            return n;
        }

        internal static void ResetForTests()
        {
            // After clearing, the next query rebuilds the map from the catalog through Ensure.
            s_byId.Clear();
            s_ready = false;
        }
    }
}
