/*
 * Tracks outgoing offers whose item quantities stay pending until a reply arrives. Reserve stores
 * a batch of parts under a fresh message number, and Reserved sums what is still pending for one
 * user and item. Confirm removes the entry and splits the reported amount across its parts in
 * order, so the caller can deduct stock. Expire drops entries older than a threshold, after which
 * a late Confirm returns nothing. A separate dedupe class remembers a result per sender and
 * message, forgetting everything whenever the cycle number changes.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal sealed class OdynOfferPart { public long User; public uint Id; public int Take; }

    internal sealed class OdynOfferLedger
    {
        public const int MarkHold = 60;

        /// <summary>
        /// Parts is the caller's list stored by reference, Count is the sum of its non-negative
        /// Take values, and Sent is the caller's timestamp used by Expire.
        /// </summary>
        private sealed class Entry { public List<OdynOfferPart> Parts; public int Count; public float Sent; }
        private readonly Dictionary<int, Entry> _out = new Dictionary<int, Entry>();
        /// <summary>
        /// Reused buffer for Expire: keys are collected first because removing from a dictionary
        /// while enumerating it throws.
        /// </summary>
        private readonly List<int> _due = new List<int>();
        /// <summary>
        /// Last issued message number; the first Reserve returns 1, so 0 is never issued.
        /// </summary>
        private int _msg;

        public int Count => _out.Count;

        /// Ile sztuk tego użytkownika i tego przedmiotu wciąż czeka na odpowiedź.
        public int Reserved(long user, uint id)
        {
            int n = 0;
            // Scans every pending entry and every part, so the cost grows with both.
            foreach (KeyValuePair<int, Entry> kv in _out)
                foreach (OdynOfferPart p in kv.Value.Parts)
                    if (p.User == user && p.Id == id) n += p.Take;
            return n;
        }

        /// Rezerwuje wszystkie paczki wysyłki naraz. Zwraca numer wiadomości.
        public int Reserve(List<OdynOfferPart> parts, float now)
        {
            int count = 0;
            // Negative Take values count as zero, so parts with Take 5 and -1 give a Count of 5.
            foreach (OdynOfferPart p in parts) count += Math.Max(0, p.Take);
            int msg = ++_msg;
            _out[msg] = new Entry { Parts = parts, Count = count, Sent = now };
            return msg;
        }

        /// Potwierdza wysyłkę wynikiem [took], najwyżej raz. Zwraca paczki do zdjęcia.
        public List<OdynOfferPart> Confirm(int msg, int took)
        {
            if (!_out.TryGetValue(msg, out Entry e)) return new List<OdynOfferPart>();
            // The entry is removed before splitting, so a repeated Confirm with the same number
            // hits the miss branch above and returns an empty list instead of a second deduction.
            _out.Remove(msg);
            // Clamps took to the range 0..Count: with a Count of 7, took 99 becomes 7, and took -3
            // becomes 0, which yields an empty list.
            int n = Math.Max(0, Math.Min(e.Count, took));
            var pack = new List<OdynOfferPart>();
            // Fills parts in list order: for Take values 5 and 2 with took 6, the first part gets
            // 5, leaving n at 1, and the second part gets 1.
            for (int i = 0; i < e.Parts.Count && n > 0; i++)
            {
                OdynOfferPart p = e.Parts[i];
                int t = Math.Min(n, p.Take);
                if (t <= 0) continue;
                pack.Add(new OdynOfferPart { User = p.User, Id = p.Id, Take = t });
                n -= t;
            }
            return pack;
        }

        /// Usuwa wysyłki starsze niż [after]. Zwraca ich liczbę.
        public int Expire(float now, float after)
        {
            _due.Clear();
            foreach (KeyValuePair<int, Entry> kv in _out)
                if (now - kv.Value.Sent > after) _due.Add(kv.Key);
            for (int i = 0; i < _due.Count; i++) _out.Remove(_due[i]);
            return _due.Count;
        }

        public void Clear() => _out.Clear();

        /// Rozdziela [took] po kolei na paczki, każdej najwyżej jej Take.
        public static List<OdynOfferPart> Split(List<OdynOfferPart> parts, int took)
        {
            var pack = new List<OdynOfferPart>();
            int n = Math.Max(0, took);
            if (parts == null) return pack;
            foreach (OdynOfferPart p in parts)
            {
                if (n <= 0) break;
                int t = Math.Min(n, p.Take);
                if (t <= 0) continue;
                pack.Add(new OdynOfferPart { User = p.User, Id = p.Id, Take = t });
                n -= t;
            }
            return pack;
        }

        /// <summary>
        /// Returns markN only when markSeq is non-zero and equal to seq, markN is positive, and now
        /// lies in markAt..markAt+MarkHold. With markAt 100, now 160 returns markN, while 161 or 99
        /// returns 0.
        /// </summary>
        public static int MarkReserved(int markSeq, long markAt, int markN, int seq, long now)
        {
            if (markSeq == 0 || markSeq != seq || markN <= 0) return 0;
            if (now < markAt || now - markAt > MarkHold) return 0;
            return markN;
        }

        /// <summary>
        /// Keeps a local stock map that changes only when Confirm results are subtracted from it.
        /// Returns true only if every check passes.
        /// </summary>
        internal static bool SelfTest()
        {
            var stock = new Dictionary<uint, int> { { 1, 5 }, { 2, 3 } };
            var l = new OdynOfferLedger();

            int m = l.Reserve(new List<OdynOfferPart>
            {
                new OdynOfferPart { User = 7, Id = 1, Take = 5 },
                new OdynOfferPart { User = 7, Id = 2, Take = 2 },
            }, 0);
            bool ok = stock[1] == 5 && stock[2] == 3              // wysłanie NIE zdejmuje
                && l.Reserved(7, 1) == 5 && l.Reserved(7, 2) == 2
                && l.Count == 1;
            // A second ledger whose reservation must leave the shared stock untouched.
            var moved = new OdynOfferLedger();
            moved.Reserve(
                new List<OdynOfferPart> { new OdynOfferPart { User = 7, Id = 1, Take = 5 } }, 0);
            ok = ok && stock[1] == 5;

            // Potwierdzone 6 z 7: pięć z pierwszej paczki, jedna z drugiej.
            foreach (OdynOfferPart p in l.Confirm(m, 6)) stock[p.Id] -= p.Take;
            ok = ok && stock[1] == 0 && stock[2] == 2
                && l.Count == 0 && l.Reserved(7, 2) == 0;

            // Odpowiedź raz. Drugi obrót tej samej to podwójne zdjęcie.
            ok = ok && l.Confirm(m, 6).Count == 0;

            // Wygasła wysyłka: spóźnione potwierdzenie nic nie zdejmuje.
            m = l.Reserve(
                new List<OdynOfferPart> { new OdynOfferPart { User = 7, Id = 2, Take = 2 } }, 10);
            ok = ok && l.Expire(25, 20) == 0                       // jeszcze w drodze
                && l.Expire(31, 20) == 1 && l.Confirm(m, 2).Count == 0
                && stock[2] == 2;                                   // zostaje u gracza

            // Potwierdzenie zerem i nieznany numer: pusto.
            int m2 = l.Reserve(new List<OdynOfferPart> { new OdynOfferPart { User = 7, Id = 2, Take = 2 } }, 40);
            ok = ok && l.Confirm(m2, 0).Count == 0 && l.Confirm(m2 + 100, 5).Count == 0;
            ok = ok && l.Count == 0;

            var pack = l.Confirm(l.Reserve(
                new List<OdynOfferPart> { new OdynOfferPart { User = 7, Id = 2, Take = 2 } }, 50), 99);
            ok = ok && pack.Count == 1 && pack[0].Take == 2;
            return ok;
        }
    }

    // Zapamiętuje wynik na nadawcę i numer wiadomości w obrębie jednego cyklu.
    internal sealed class OdynOfferDedupe
    {
        private readonly Dictionary<long, int> _took = new Dictionary<long, int>();
        private int _seq = -1;

        private static long Key(long sender, int msg) => (sender * 1000003L) ^ msg;

        public bool TryGet(int seq, long sender, int msg, out int took)
        {
            // A different seq wipes all stored results. TryGet and Put both do this, so only the
            // current cycle is ever remembered; the starting value of -1 makes the first call with
            // any other seq clear the empty map.
            if (seq != _seq) { _took.Clear(); _seq = seq; }
            return _took.TryGetValue(Key(sender, msg), out took);
        }

        public void Put(int seq, long sender, int msg, int took)
        {
            if (seq != _seq) { _took.Clear(); _seq = seq; }
            _took[Key(sender, msg)] = took;
        }
    }
}
