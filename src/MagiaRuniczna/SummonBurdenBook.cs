using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Księga aktywnych wpisów obciążenia z trwałością. ID stwora →
    // stawka Y/s, koniec czasu życia i wyrok.
    internal sealed class SummonBurdenBook
    {
        private readonly Dictionary<string, E> _e = new Dictionary<string, E>();

        internal int Count { get { return _e.Count; } }
        // Suma stawek bez skazanych wpisów.
        internal float Total
        {
            get
            {
                float total = 0f;
                foreach (var kv in _e)
                    if (!kv.Value.Condemned) total += kv.Value.Rate;
                return total;
            }
        }

        // Dodaj lub odnów wpis. Ignoruje: nie mój, zerowa/ujemna stawka.
        // Zwraca pasujący wynik (odnowienie odświeża koniec czasu życia, zero go nie kasuje).
        internal SummonAdopt Adopt(string id, long ownerPid, long localPid, float rate, long expireMs)
        {
            // A NaN rate is rejected by the negated comparison as well.
            if (id == null || !MagiaEnergySummonRules.Mine(ownerPid, localPid) || !(rate > 0f)) return SummonAdopt.Ignored;
                E e;
            // A repeat adopt keeps the original rate; only the expiry can change.
            if (_e.TryGetValue(id, out e))
            {
                // A zero expiry on renewal does not clear a lifetime that is already set.
                if (expireMs > 0) e.ExpireMs = expireMs;
                // A condemned entry reports Condemned so the caller can drop it, and it stays in
                // the book until removed.
                return e.Condemned ? SummonAdopt.Condemned : SummonAdopt.Held;
            }
            _e[id] = new E { Rate = rate, ExpireMs = expireMs };
            return SummonAdopt.Added;
        }

        internal bool Contains(string id) { return id != null && _e.ContainsKey(id); }
        internal bool IsCondemned(string id) { E e; return id != null && _e.TryGetValue(id, out e) && e.Condemned; }
        internal float RateOf(string id) { E e; return id != null && _e.TryGetValue(id, out e) ? e.Rate : 0f; }
        internal long ExpireOf(string id) { E e; return id != null && _e.TryGetValue(id, out e) ? e.ExpireMs : 0L; }
        // Skaż wpis: zostaje w księdze, ale nie liczy się do obciążenia.
        internal bool Condemn(string id)
        {
            E e;
            if (id == null || !_e.TryGetValue(id, out e)) return false;
            e.Condemned = true;
            return true;
        }
        // Usuń wpis.
        internal bool Remove(string id) { return id != null && _e.Remove(id); }
        internal void Ids(List<string> into)
        {
            // The caller's list is reused; it is cleared first so it holds only the current ids.
            into.Clear();
            foreach (var kv in _e)
                into.Add(kv.Key);
        }

        private sealed class E
        {
            internal float Rate;
            // Koniec czasu życia (ms), 0 = bez końca.
            internal long ExpireMs;
            internal bool Condemned;
        }
    }
}
