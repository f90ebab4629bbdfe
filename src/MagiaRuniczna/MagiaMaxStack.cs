/*
 * Keeps up to eight timed buffs as parallel value and expiry arrays, and reports the strongest
 * value and the longest time left among those still running. Add prunes expired slots first. It
 * then drops a new entry that an existing one beats in both strength and end time, removes entries
 * the new one beats, and evicts the weakest slot when all eight are full. Value and Remain skip
 * expired slots without removing them, so Count can include slots that have already run out.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>v0.3.150: wiele buffów z czasem; aktywny efekt = max wartość wśród jeszcze działających.</summary>
    public sealed class MagiaMaxStack
    {
        private const int Cap = 8;
        private readonly float[] _v = new float[Cap];
        private readonly float[] _u = new float[Cap];
        private int _n;

        /// <summary>Ile slotów jest w ogóle policzonych (wygasłe możesz zostawić do Prune).</summary>
        public int Count
        {
            get { return _n; }
        }

        public void Clear()
        {
            _n = 0;
        }

        public void Add(float value, float seconds, float now)
        {
            // A negative duration counts as zero, so the entry ends at now and Value already
            // treats it as expired.
            float until = now + Math.Max(0f, seconds);
            Prune(now);
            for (int i = 0; i < _n; i++)
            {
                // An existing entry at least as strong and lasting at least as long makes the new
                // one redundant; e.g. a stored value 5 until 10 swallows Add(3, ...) ending at 8.
                if (_v[i] >= value && _u[i] >= until)
                    return; // nowy nie wnosi — zostaje silniejszy dłuższy
            }
            int w = 0;
            for (int i = 0; i < _n; i++)
            {
                // Entries that the new one matches or beats in both value and end time are
                // compacted away in place, and the survivors keep their order.
                if (_v[i] <= value && _u[i] <= until)
                    continue;
                _v[w] = _v[i]; _u[w] = _u[i]; w++;
            }
            _n = w;
            if (_n >= Cap)
            {
                // When eight slots survive, the weakest value is removed (the first one on ties)
                // by shifting later slots down, which frees index _n for the new entry.
                int idx = 0;
                for (int i = 1; i < _n; i++)
                    if (_v[i] < _v[idx])
                        idx = i;
                for (int i = idx; i < _n - 1; i++)
                {
                    _v[i] = _v[i + 1]; _u[i] = _u[i + 1];
                }
                _n--;
            }
            _v[_n] = value;
            _u[_n] = until;
            _n++;
        }

        public void Prune(float now)
        {
            int w = 0;
            for (int i = 0; i < _n; i++)
            {
                // An end time equal to now counts as expired, the same boundary Value and Remain
                // use.
                if (_u[i] <= now)
                    continue;
                _v[w] = _v[i]; _u[w] = _u[i]; w++;
            }
            _n = w;
        }

        /// <summary>Najsilniejsza aktywna; 0 gdy brak.</summary>
        public float Value(float now)
        {
            float best = 0f;
            for (int i = 0; i < _n; i++)
            {
                if (_u[i] <= now) continue;
                if (_v[i] > best) best = _v[i];
            }
            return best;
        }

        /// <summary>Najdłuższy pozostały czas spośród aktywnych; 0 gdy żaden działa.</summary>
        public float Remain(float now)
        {
            float best = 0f;
            for (int i = 0; i < _n; i++)
            {
                if (_u[i] <= now) continue;
                float left = _u[i] - now;
                if (left > best) best = left;
            }
            return best;
        }

        public bool Active(float now)
        {
            return Remain(now) > 0f;
        }
    }
}
