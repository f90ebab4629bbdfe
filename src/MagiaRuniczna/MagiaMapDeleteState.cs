using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Usuwanie z mapy z potwierdzeniem serwera: id czeka (ukryte) od prośby do odpowiedzi albo
    /// do terminu; potwierdzone usunięcie zostaje ukryte, odmowa i termin przywracają wpis.
    /// </summary>
    internal sealed class MagiaMapDeleteState<T>
    {
        readonly Dictionary<T, double> _pending = new Dictionary<T, double>();
        readonly HashSet<T> _gone = new HashSet<T>();

        /// <summary>false = już czeka (powtórny klik nie wysyła drugiej prośby).</summary>
        internal bool Begin(T id, double now)
        {
            if (_pending.ContainsKey(id)) return false;
            _pending[id] = now;
            return true;
        }

        /// <summary>false = id nie czekało (np. wygasło).</summary>
        internal bool Acknowledge(T id, bool ok)
        {
            if (!_pending.Remove(id)) return false;
            if (ok) _gone.Add(id);
            return true;
        }

        internal bool Hidden(T id) { return _pending.ContainsKey(id) || _gone.Contains(id); }

        /// <summary>Zdejmuje prośby starsze niż <paramref name="timeout"/> s i je zwraca.</summary>
        internal List<T> Expire(double now, double timeout)
        {
            var due = new List<T>();
            foreach (var kv in _pending) if (now - kv.Value >= timeout || now < kv.Value) due.Add(kv.Key);
            for (int i = 0; i < due.Count; i++) _pending.Remove(due[i]);
            return due;
        }

        internal void Clear() { _pending.Clear(); _gone.Clear(); }
    }
}
