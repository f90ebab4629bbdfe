/*
 * Keeps a registry of named per-second burdens: each id maps to a rate, a GraceMode and an arrival
 * number, and Total is adjusted on every Set and Remove rather than recomputed. Set and Remove are
 * the only writers, and they keep the three dictionaries on the same keys; every other method only
 * reads them. For overload handling, NextVictim550 picks one entry to drop by tier and then by
 * age. IsVictim orders all entries newest first and asks MagiaEnergyBurdenRules.Victims which of
 * them would fall. AnyDecay reports whether any decaying entry is left outside a given spent set.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // 0.40.276 – rejestr sekundowych obciążeń przepływu eitru bez Unity: wpisy nazwane,
    // ponowny wpis nadpisuje, Total = suma stawek, kolejność wpisów zapamiętana
    // do wyboru ofiary przy przeciążeniu.
    internal sealed class EnergyBurdens
    {
        /// <summary>
        /// Rates per id; _grace and _seq hold the other columns for exactly the same keys.
        /// </summary>
        private readonly Dictionary<string, float> _rate = new Dictionary<string, float>();
        private readonly Dictionary<string, GraceMode> _grace = new Dictionary<string, GraceMode>();
        /// <summary>
        /// Arrival number per id, taken from _next, where larger means added later. It is assigned
        /// only on the first Set, so overwriting does not make an entry younger: Set a, Set b, then
        /// Set a again leaves a at 1 and b at 2.
        /// </summary>
        private readonly Dictionary<string, long> _seq = new Dictionary<string, long>();
        /// <summary>
        /// Last arrival number handed out. It never decreases, so numbers stay unique even after
        /// removals.
        /// </summary>
        private long _next;

        internal float Total { get; private set; }
        internal int Count { get { return _rate.Count; } }

        // Ustaw wpis (ponowny wpis nadpisuje, ujemna stawka = 0); wpis chroniony dostaje GraceMode.None.
        internal void Set(string id, float ratePerSec, GraceMode grace)
        {
            if (id == null) { return; }
            float old;
            // The old rate is subtracted first so an overwrite replaces it rather than adding to
            // it: a=3 followed by a=4 moves Total from 3 to 4, not to 7.
            if (_rate.TryGetValue(id, out old)) { Total -= old; }
            if (ratePerSec < 0f) { ratePerSec = 0f; }
            // While Keep550Rules.On is set at the time of this call, the protected id is stored as
            // GraceMode.None, so NextVictim550 and AnyDecay never treat it as decaying.
            grace = Keep550Rules.Grace(id, grace);
            _rate[id] = ratePerSec;
            _grace[id] = grace;
            Total += ratePerSec;
            if (!_seq.ContainsKey(id)) { _seq[id] = ++_next; }
        }

        internal void Remove(string id)
        {
            float old;
            if (id == null || !_rate.TryGetValue(id, out old)) { return; }
            Total -= old;
            _rate.Remove(id);
            _grace.Remove(id);
            _seq.Remove(id);
            // Resetting to zero when the registry empties discards float rounding left over from
            // repeated adds and subtracts.
            if (_rate.Count == 0) { Total = 0f; }
        }

        internal bool Has(string id)
        {
            return id != null && _rate.ContainsKey(id);
        }

        internal void AppendDump(StringBuilder sb)
        {
            if (sb == null) { return; }
            // Appends " id=rate" for each entry, with up to two decimals, in the dictionary's
            // enumeration order.
            foreach (KeyValuePair<string, float> kv in _rate)
            {
                sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value.ToString("0.##"));
            }
        }

        // 0.40.280: dodaje stawki wpisów do słownika, sumując z tym, co już w nim jest.
        internal void AddTo(IDictionary<string, float> dst)
        {
            if (dst == null) { return; }
            foreach (KeyValuePair<string, float> kv in _rate)
            {
                float ex;
                // A missing key leaves ex at 0, so new keys get just this rate and existing keys
                // are summed: dst a=1 plus an entry a=2 gives 3.
                dst.TryGetValue(kv.Key, out ex);
                dst[kv.Key] = ex + kv.Value;
            }
        }

        // Ofiara przy przeciążeniu: wpis z rozpadem, niechroniony, ze stawką > 0 i spoza spent;
        // najpierw niższy poziom (Keep550Rules.Tier), w obrębie poziomu najmłodszy.
        // null, gdy przepływ nie jest przekroczony albo brak kandydata.
        internal string NextVictim550(float flow, ICollection<string> spent = null)
        {
            // Nothing is chosen unless MagiaEnergyBurdenRules.Over(flow, Total) returns true.
            if (!MagiaEnergyBurdenRules.Over(flow, Total)) { return null; }
            string best = null;
            int bestTier = int.MaxValue;
            long bestSeq = long.MinValue;
            foreach (KeyValuePair<string, GraceMode> kv in _grace)
            {
                // A candidate must be decaying, unprotected and have a positive rate. The spent
                // set lets a caller skip entries it has already picked in this pass.
                if (kv.Value != GraceMode.Decay || Keep550Rules.Protected(kv.Key) || !(_rate[kv.Key] > 0f)) { continue; }
                if (spent != null && spent.Contains(kv.Key)) { continue; }
                int tier = Keep550Rules.Tier(kv.Key);
                long seq = _seq[kv.Key];
                // The lower tier wins, and within a tier the larger arrival number (the newest)
                // wins. Example: forma:x is added first and stwor:1 later, both decaying; forma:x
                // is tier 0, so it is picked first.
                if (tier < bestTier || (tier == bestTier && seq > bestSeq))
                {
                    best = kv.Key;
                    bestTier = tier;
                    bestSeq = seq;
                }
            }
            return best;
        }

        /// <summary>
        /// True when at least one GraceMode.Decay entry remains outside spent. Rates are not
        /// checked, so a decaying entry with rate 0 still counts.
        /// </summary>
        internal bool AnyDecay(ICollection<string> spent = null)
        {
            foreach (KeyValuePair<string, GraceMode> kv in _grace)
            {
                if (kv.Value == GraceMode.Decay)
                {
                    if (spent != null && spent.Contains(kv.Key)) { continue; }
                    return true;
                }
            }
            return false;
        }

        // 0.40.279: suma stawek wpisów o danym prefiksie (diagnostyka).
        internal float RateOfPrefix(string prefix)
        {
            // Uses an ordinal prefix match. A null or empty prefix gives 0 rather than summing
            // everything.
            if (string.IsNullOrEmpty(prefix)) { return 0f; }
            float sum = 0f;
            foreach (KeyValuePair<string, float> kv in _rate)
            {
                if (kv.Key.StartsWith(prefix, StringComparison.Ordinal)) { sum += kv.Value; }
            }
            return sum;
        }

        internal bool HasPrefix(string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) { return false; }
            foreach (string k in _rate.Keys)
            {
                if (k.StartsWith(prefix, StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        // Czy dany wpis padłby przy tym przepływie (reguła MagiaEnergyBurdenRules.Victims nad
        // wpisami od najmłodszego); wpis chroniony nigdy. Celuje, nie gasi.
        internal bool IsVictim(string id, float flow)
        {
            // Unknown and protected ids are never victims, whatever the flow.
            if (id == null || !_rate.ContainsKey(id)) { return false; }
            if (Keep550Rules.Protected(id)) { return false; }
            List<string> ids = new List<string>(_rate.Keys);
            // Sorted by arrival number, descending, so index 0 of the arrays passed to Victims is
            // the latest entry.
            ids.Sort((a, b) => _seq[b].CompareTo(_seq[a]));
            float[] rates = new float[ids.Count];
            bool[] decay = new bool[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                rates[i] = _rate[ids[i]];
                decay[i] = _grace[ids[i]] == GraceMode.Decay;
            }
            // rates and decay are parallel to ids, and the flag for id is read back from its own
            // position.
            bool[] victims = MagiaEnergyBurdenRules.Victims(flow, rates, decay);
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] == id) { return victims[i]; }
            }
            return false;
        }
    }
}
