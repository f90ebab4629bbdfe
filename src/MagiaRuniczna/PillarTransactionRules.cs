using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Pula słupa: jedno miejsce prawdy — właściciel stosuje przyrosty.</summary>
    internal static class MagiaTxRules
    {
        internal const string ConfigKey = "TransakcjeKregowV1";
        internal const string PerthoConfigKey = "TransakcjePerthoV1";
        /// <summary>
        /// Key under which the owner stores its applied sender:seq list.
        /// </summary>
        internal const string ZSeen = "mr_tx_seen";
        internal const string RpcTx = "MR_Tx";
        internal const string RpcAck = "MR_TxAck";
        internal const string RpcState = "MR_TxState";
        internal const string RpcFlag = "MR_TxFlag";

        // Najwyżej DoneKeep najświeższych numerów na nadawcę, łącznie MaxTotal.
        internal const int DoneKeep = 80;
        internal const int MaxSenders = 8;
        internal const int MaxTotal = 240;
        internal const float RetrySec = 1f;
        internal const int MaxTries = 5;
        internal const float MinGapSec = 0.2f;
        internal const float Eps = 0.0001f;
        // --- Walidacja u właściciela ---
        internal const string ValidationConfigKey = "TxWalidacjaV1";

        /// <summary>Czy liczba nadaje się do puli. NaN psuje nierówności.</summary>
        internal static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>Zapisuje numer ze znakiem wyniku, zostawiając najwyżej
        /// <paramref name="keep"/> najświeższych wpisów (co najmniej jeden).</summary>
        internal static string DoneAdd(string list, long nonce, char k, int keep)
        {
            // Entries are appended in order, so index 0 is always the oldest one dropped when over
            // the limit.
            var l = new List<string>(string.IsNullOrEmpty(list) ? new string[0] : list.Split(','));
            l.Add(nonce.ToString(CultureInfo.InvariantCulture) + ":" + k);
            // A limit below one is raised to one so the entry just added always survives.
            if (keep < 1) keep = 1;
            while (l.Count > keep) l.RemoveAt(0);
            return string.Join(",", l.ToArray());
        }

        /// <summary>Znajduje znak zapisany przy danym numerze; 0 = nie ma
        /// (także dla numeru 0 i uszkodzonego wpisu).</summary>
        internal static char DoneFind(string list, long nonce)
        {
            if (string.IsNullOrEmpty(list) || nonce == 0) return '\0';
            string key = nonce.ToString(CultureInfo.InvariantCulture) + ":";
            foreach (var part in list.Split(','))
                if (part.StartsWith(key, StringComparison.Ordinal) && part.Length == key.Length + 1)
                    return part[key.Length];
            return '\0';
        }

        /// <summary>Czy zapytanie bez odpowiedzi trzeba wysłać ponownie.</summary>
        internal static bool RetryDue(float sentAt, float now, float retrySec)
        {
            // NaN or infinite times never trigger a retry, since the subtraction would not give a
            // usable elapsed time.
            return IsFinite(sentAt) && IsFinite(now) && now - sentAt >= retrySec;
        }

        /// <summary>Czy nadawca może zdjąć wszystkie portale postaci. Pid 0 zawsze
        /// odrzucony. Wywołanie lokalne (nadawca 0) i wyłączona walidacja ufają
        /// pid z pakietu; inaczej pid nadawcy musi być ustalony i zgodny.</summary>
        internal static bool DelAllAllowed(bool validationOn, long sender,
            long senderPid, long requestedPid)
        {
            // Pid 0 never names a character, so it is refused even when validation is off.
            if (requestedPid == 0) return false;
            if (!validationOn || sender == 0) return true;
            // With validation on, a remote sender whose pid is still 0 is refused rather than
            // trusted.
            return senderPid != 0 && senderPid == requestedPid;
        }

        /// <summary>Odtworzenie błędu A16: zaokrąglenie okruchu wlewu z jednej
        /// klatki daje 0.</summary>
        private static int OldSealRound(float cur, float add) { return (int)Math.Round(cur + add); }
        private static List<string> Parse(string list)
        {
            return new List<string>(string.IsNullOrEmpty(list) ? new string[0] : list.Split(','));
        }
        private static string Key(long sender, long seq)
        {
            return sender.ToString(CultureInfo.InvariantCulture) + ":" + seq.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool SeenHas(string list, long sender, long seq)
        {
            // Seq 0 is never recorded as seen, so it can never be reported as a duplicate.
            if (string.IsNullOrEmpty(list) || seq == 0) return false;
            string k = Key(sender, seq);
            foreach (var s in list.Split(','))
                if (s == k) return true;
            return false;
        }

        /// <summary>Czy numer był zastosowany albo wypadł z listy: nadawca ma
        /// pełne DoneKeep wpisów, a numer jest niższy od najstarszego
        /// zapamiętanego. Wypadły numer rozstrzyga się jak zastosowany.</summary>
        internal static bool SeenHasOrEvicted(string list, long sender, long seq)
        {
            // Seq 0 never counts as applied or evicted.
            if (string.IsNullOrEmpty(list) || seq == 0) return false;
            string prefix = sender.ToString(CultureInfo.InvariantCulture) + ":";
            int count = 0;
            long min = long.MaxValue;
            bool hit = false;
            foreach (var p in list.Split(','))
            {
                long n;
                // Entries of other senders are skipped by prefix; unparsable entries are ignored
                // rather than failing.
                if (p.StartsWith(prefix, StringComparison.Ordinal) &&
                    long.TryParse(p.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                {
                    count++;
                    if (n == seq) hit = true;
                    if (n < min) min = n;
                }
            }
            if (hit) return true;
            // Eviction is assumed only when this sender's list is full; with 80 entries kept
            // starting at 21, seq 3 counts as applied while seq 101 does not.
            return count >= DoneKeep && seq < min;
        }

        internal static string SeenAdd(string list, long sender, long seq)
        {
            var l = Parse(list);
            l.Add(Key(sender, seq));
            // Limit na nadawcę: najwyżej DoneKeep najświeższych numerów.
            string prefix = sender.ToString(CultureInfo.InvariantCulture) + ":";
            int cnt = 0;
            for (int i = 0; i < l.Count; i++)
                if (l[i].StartsWith(prefix, StringComparison.Ordinal)) cnt++;
            // Removal runs from the front, so this sender's oldest entries go first; the loop
            // stops as soon as the count is back within DoneKeep.
            for (int i = 0; i < l.Count;)
            {
                if (l[i].StartsWith(prefix, StringComparison.Ordinal) && cnt > DoneKeep)
                {
                    l.RemoveAt(i); cnt--; continue;
                }
                i++;
                if (cnt <= DoneKeep) break;
            }
            // Limit całkowity usuwa najstarsze wpisy.
            while (l.Count > MaxTotal) l.RemoveAt(0);
            return string.Join(",", l.ToArray());
        }

        /// <summary>Operacja właściciela dla paczki z numerem. Zwraca nową pulę,
        /// przyjęty przyrost (po cap), informację o duplikacie i listę numerów.
        /// Duplikat nie zmienia puli ani listy.</summary>
        internal static float OwnerApply(float pool, string seen, long sender, long seq,
            float delta, Func<float, float> clamp, out float accepted, out bool duplicate,
            out string newSeen)
        {
            accepted = 0f;
            duplicate = false;
            newSeen = seen;
            // The duplicate check must come before Apply, otherwise a retried packet would be
            // poured into the pool twice.
            if (SeenHas(seen, sender, seq))
            {
                duplicate = true;
                return pool;
            }
            // The seq is recorded even when the cap trims the delta to 0, so a retry still counts
            // as a duplicate.
            float next = Apply(pool, delta, clamp, out accepted);
            newSeen = SeenAdd(seen, sender, seq);
            return next;
        }

        /// <summary>Zastosowanie przyrostu z cap i poszanowaniem NaN/inf. Zwraca
        /// nową pulę i do out przyjęty przyrost. Niepoprawna pula liczy się
        /// jako 0; niepoprawny przyrost lub wynik cap zostawia pulę.</summary>
        internal static float Apply(float pool, float delta, Func<float, float> clamp, out float accepted)
        {
            accepted = 0f;
            // A corrupt pool restarts from 0 instead of poisoning every later sum.
            if (!IsFinite(pool)) pool = 0f;
            if (!IsFinite(delta)) return pool; // paczka bez sensu
            float next = pool + delta;
            if (clamp != null) next = clamp(next);
            if (!IsFinite(next)) return pool; // cap (lub inny) dał NaN/inf
            // The accepted amount reflects the cap: a pool of 395 with +20 under a cap of 400
            // accepts 5; a pool of 10 with −50 floored at 0 accepts −10.
            accepted = next - pool;
            return next;
        }

        // --- Testy w samej grze ---
        internal static bool ValidationSelfTest(out string det)
        {
            det = null;
            // NaN i nieskończoność odrzucone.
            if (IsFinite(float.NaN) || IsFinite(float.PositiveInfinity) ||
                IsFinite(float.NegativeInfinity) ||
                !IsFinite(0f) || !IsFinite(-5f) || !IsFinite(1e30f)) { det = "IsFinite: NaN i nieskończoność odrzucone, zwykłe liczby przyjęte"; return false; }
            // DoneAdd trzyma najświeższe wpisy, DoneFind je znajduje.
            string lst2 = "";
            for (int s = 1; s <= 20; s++)
                lst2 = DoneAdd(lst2, 1000 + s, s % 2 == 0 ? 'p' : 'q', 12);
            // 20 entries with a limit of 12 keep seqs 1009–1020.
            if (lst2.Split(',').Length != 12) { det = "DoneAdd ogranicza listę do 12"; return false; }
            if (DoneFind(lst2, 1008) != 0 || DoneFind(lst2, 1009) != 'q' || DoneFind(lst2, 1020) != 'p') { det = "DoneFind: najstarsze wypadły, nowsze są"; return false; }
            if (DoneFind(lst2, 0) != 0 || DoneFind("", 5) != 0 || DoneFind(null, 5) != 0 ||
                DoneFind("5:", 5) != 0 || DoneFind("5:xy", 5) != 0) { det = "DoneFind: numer 0, pusta lista i uszkodzony wpis = brak"; return false; }
            if (DoneAdd("", -77, 'k', 12) != "-77:k" || DoneFind("-77:k", -77) != 'k') { det = "numer ujemny zapisany bez zależności od regionu"; return false; }
            if (DoneAdd("a:1", 9, 'z', 0).Split(',').Length != 1) { det = "DoneAdd: limit mniejszy niż 1 trzyma jeden wpis"; return false; }
            // Ponowienie zapytania po czasie.
            if (!RetryDue(10f, 13f, 3f) || RetryDue(10f, 12.9f, 3f) ||
                RetryDue(float.NaN, 100f, 3f) || RetryDue(10f, float.PositiveInfinity, 3f)) { det = "RetryDue: po czasie tak, przed czasem nie, NaN nie"; return false; }
            // OnDelAll: kto może zdjąć czyje portale.
            if (!DelAllAllowed(true, 0L, 0L, 5L)) { det = "OnDelAll: wywołanie lokalne gospodarza zaufane"; return false; }
            if (!DelAllAllowed(true, 77L, 5L, 5L)) { det = "OnDelAll: gość zdejmuje własne portale"; return false; }
            if (DelAllAllowed(true, 77L, 6L, 5L)) { det = "OnDelAll: gość nie zdejmie cudzych portali"; return false; }
            if (DelAllAllowed(true, 77L, 0L, 5L)) { det = "OnDelAll: nadawca bez ustalonej postaci = odmowa"; return false; }
            if (DelAllAllowed(true, 0L, 0L, 0L) || DelAllAllowed(false, 77L, 0L, 0L)) { det = "OnDelAll: pid 0 zawsze odrzucony"; return false; }
            if (!DelAllAllowed(false, 77L, 6L, 5L)) { det = "OnDelAll: klucz wyłączony = dawne zachowanie (ufa pid z pakietu)"; return false; }
            return true;
        }

        internal static bool SelfTest(out string det)
        {
            det = null;
            // Pool cap used in the tests: [0, 400].
            Func<float, float> clamp = (v) => Math.Min(400f, Math.Max(0f, v));
            float acc;
            bool dup;
            string seen;
            float p = OwnerApply(100f, "", 7L, 1L, 20f, clamp, out acc, out dup, out seen);
            if (p != 120f || acc != 20f || dup) { det = "pierwsze zastosowanie"; return false; }
            p = OwnerApply(p, seen, 7L, 1L, 20f, clamp, out acc, out dup, out seen);
            if (p != 120f || acc != 0f || !dup) { det = "powtórzony numer nie może dolać drugi raz"; return false; }
            p = OwnerApply(p, seen, 9L, 1L, 30f, clamp, out acc, out dup, out seen);
            if (p != 150f || dup) { det = "ten sam seq u innego nadawcy to inna transakcja"; return false; }
            p = OwnerApply(395f, seen, 7L, 2L, 20f, clamp, out acc, out dup, out seen);
            if (p != 400f || acc != 5f) { det = "cap 400 obcina deltę (przyjęte 5)"; return false; }
            p = OwnerApply(10f, seen, 7L, 3L, -50f, clamp, out acc, out dup, out seen);
            if (p != 0f || acc != -10f) { det = "pobranie nie schodzi poniżej 0"; return false; }
            p = OwnerApply(50f, seen, 7L, 4L, float.NaN, clamp, out acc, out dup, out seen);
            if (p != 50f || acc != 0f) { det = "NaN odrzucone"; return false; }
            // Lista numerów odrzuca najstarsze ponad DoneKeep na nadawcę.
            string ls = "";
            // Adding 100 seqs leaves 21–100 (80 entries), so 20 has dropped out and 21 is present.
            for (int i = 1; i <= 100; i++) ls = SeenAdd(ls, 5L, i);
            if (SeenHas(ls, 5L, 20L) || !SeenHas(ls, 5L, 21L) || !SeenHas(ls, 5L, 100L))
            { det = "lista numerów trzyma najwyżej 80 na nadawcę (0.40.818)"; return false; }
            if (!SeenHasOrEvicted(ls, 5L, 3L) || SeenHasOrEvicted(ls, 5L, 101L))
            { det = "wypadły numer = zastosowany przy rozstrzyganiu (0.40.818)"; return false; }
            // Jednostka nadawcy: przyrosty scalają się, powtórka idzie z tym samym numerem.
            var tx = new TxSender(100L);
            // Both adds should merge into one packet with delta 5 under seq 100.
            tx.Add(2f); tx.Add(3f);
            long s; float d;
            if (!tx.Poll(0f, out s, out d) || s != 100L || d != 5f) { det = "nadawca zbiera przyrosty w jedną paczkę"; return false; }
            if (tx.Poll(0.5f, out s, out d)) { det = "bez Ack przed upływem 1 s nic nie idzie"; return false; }
            if (!tx.Poll(1.1f, out s, out d) || s != 100L || d != 5f) { det = "powtórka z tym samym numerem"; return false; }
            if (!tx.OnAck(100L, false) || tx.Pending) { det = "Ack kończy transakcję"; return false; }
            if (!SealSelfTest(out det)) return false;
            return true;
        }

        /// <summary>Pieczęć wlewu: drobne przyrosty z klatek nie przepadają
        /// przy zaokrąglaniu.</summary>
        internal static bool SealSelfTest(out string det)
        {
            det = null;
            if (OldSealRound(0f, 0.015f) != 0) { det = "odtworzenie błędu A16"; return false; }
            var seal = new TxSealPour();
            int v;
            int sends = 0; int last = 0;                     // 5 s wlewu
            // 300 frames at 60 per second is 5 s; 300 × 0.015 = 4.5, which rounds to a variant of
            // 4 or 5.
            for (int i = 0; i < 300; i++)
                if (seal.Step(77L, 0f, 0.015f, 12f, i / 60f, out v)) { sends++; last = v; }
            if (last < 4 || sends < 4) { det = "5 s wlewu po 0,015 na klatkę daje przyrost ≥ 4 (a nie 0)"; return false; }
            if (sends > 12) { det = "paczek z przyrostem najwyżej około jedna na sekundę"; return false; }
            return true;
        }
    }

    /// <summary>Pieczęć wlewu: zbiera drobne przyrosty z kolejnych klatek i wysyła
    /// wariant całkowity, żeby zaokrąglenie okruchu z jednej klatki nie dawało 0.
    /// Wielkość pakietu zostaje całkowita; zaokrąglany jest tylko próg wysyłania.</summary>
    internal sealed class TxSealPour
    {
        internal const float RefreshSec = 2f;
        internal const float ResetGapSec = 0.5f;
        private long _target = 0;
        private float _base, _acc, _lastStep = -999f, _lastSend = -999f;
        private int _sent = 0;

        /// <summary>Wartość na teraz (cap jak w Apply).</summary>
        internal float Value(float cap) { return Math.Min(cap, _base + _acc); }

        /// <summary>Zwraca true, gdy warto wysłać: wariant podniósł się o co najmniej 1
        /// albo od ostatniej wysyłki minęło RefreshSec. Inny cel lub przerwa dłuższa
        /// niż ResetGapSec zaczyna wlew od nowa.</summary>
        internal bool Step(long target, float baseDps, float add, float cap, float now, out int variant)
        {
            variant = 0;
            if (!MagiaTxRules.IsFinite(add) || add <= 0f) return false;
            // A change of target or a gap in frames longer than ResetGapSec drops the accumulated
            // pour, so stale crumbs never carry over.
            if (target != _target || now - _lastStep > ResetGapSec)
            {
                _target = target;
                _base = MagiaTxRules.IsFinite(baseDps) ? Math.Max(0f, baseDps) : 0f;
                _acc = 0f;
                // The starting variant is treated as already sent, so only a rise above the base
                // causes a send.
                _sent = ToVariant(_base, cap);
                _lastSend = -999f;
            }
            _lastStep = now;
            _acc += add;

            int v = ToVariant(_base + _acc, cap);
            bool up = v > _sent;
            // Refresh resends an unchanged nonzero variant every RefreshSec; a variant of 0 is
            // never refreshed.
            bool refresh = v >= 1 && now - _lastSend >= RefreshSec;
            if (!up && !refresh) return false;
            if (up) _sent = v;
            _lastSend = now;
            variant = v;
            return true;
        }

        private static int ToVariant(float dps, float cap)
        {
            // Zaokrąglony wlew w granicach [0, cap], najwyżej 32767.
            int r = (int)Math.Round(Math.Min(cap, Math.Max(0f, dps)));
            // Clamped to 32767, the largest short value.
            return r > 32767 ? 32767 : r;
        }

        internal void Reset()
        {
            _target = 0; _acc = 0f; _base = 0f; _sent = 0;
            _lastStep = -999f; _lastSend = -999f;
        }
    }

    /// <summary>Nadawca: zbiera przyrosty w jedną paczkę ze stałym numerem;
    /// ponawianie z tym samym numerem do Ack-a; po MaxTries próbach strata jawna.</summary>
    internal sealed class TxSender
    {
        private float _acc = 0f;        // niewysłane
        private float _delta;           // w locie
        private bool _inflight = false;
        private bool _resendNow = false;
        private long _seq;
        /// <summary>
        /// The next seq grows without reuse; the constructor makes sure it starts at 1 or above.
        /// </summary>
        private long _next;
        private int _tries;
        private float _sentAt = -999f;
        private float _nextAt = -999f;
        // Porzucone paczki z zapłatą; odpowiedź na nie może jeszcze przyjść.
        private readonly List<LostPacket> _limbo = new List<LostPacket>();
        // Zapłata doliczona do przyrostów zbieranej i wysłanej paczki.
        private float _paidAcc = 0f;
        private float _paid = 0f;
        internal int GaveUp;            // strata jawna: transakcje, które nie doszły
        internal float LostDelta;       // strata jawna: sumaryczny przyrost pogubiony

        private struct LostPacket { public long Seq; public float Paid; public float Since; }

        /// <summary>
        /// Seq 0 is avoided because owners treat 0 as never seen.
        /// </summary>
        internal TxSender(long firstSeq) { _next = firstSeq <= 0 ? 1 : firstSeq; }

        internal bool Pending { get { return _inflight || Math.Abs(_acc) > MagiaTxRules.Eps || _limbo.Count > 0; } }
        internal bool InFlight { get { return _inflight; } }
        /// <summary>Przyrost jeszcze niezatwierdzony u właściciela (zebrany + w locie).</summary>
        internal float Unconfirmed { get { return _acc + (_inflight ? _delta : 0f); } }

        internal void Add(float delta)
        {
            if (!MagiaTxRules.IsFinite(delta)) return; // NaN/inf poza pulę
            _acc += delta;
        }

        /// <summary>Przyrost z zapłatą. Liczy się tylko dodatnia, skończona zapłata.</summary>
        internal void Add(float delta, float paid)
        {
            if (!MagiaTxRules.IsFinite(delta)) return;
            _acc += delta;
            if (MagiaTxRules.IsFinite(paid) && paid > 0f) _paidAcc += paid;
        }

        /// <summary>Gotowa paczka do wysłania: numer i łączny przyrost. Dopóki jest
        /// w locie, ponawianie z tym samym numerem co RetrySec; po MaxTries
        /// próbach strata jawna.</summary>
        internal bool Poll(float now, out long seq, out float delta)
        {
            seq = 0; delta = 0f;
            if (_inflight)
            {
                // Ponowienie po RetrySec albo od razu na żądanie.
                if (!_resendNow && now - _sentAt < MagiaTxRules.RetrySec) return false;
                // After MaxTries sends the packet is given up; a packet with payment goes to
                // limbo, because the owner may still have applied it.
                if (_tries >= MagiaTxRules.MaxTries)
                {
                    _inflight = false; _resendNow = false;
                    GaveUp++; LostDelta += _delta;
                    if (_paid > 0f) _limbo.Add(new LostPacket { Seq = _seq, Paid = _paid, Since = now });
                }
                else
                {
                    _tries++; _sentAt = now;
                    _resendNow = false;
                    seq = _seq; delta = _delta;
                    return true;
                }
            }
            // Nothing new is sent while a packet is in flight? No — this point is reached only
            // after give-up or when idle; the float residue below Eps is zeroed only when no
            // packet is in flight.
            if (Math.Abs(_acc) <= MagiaTxRules.Eps) { if (!_inflight) _acc = 0f; return false; }
            // Najmniejszy odstęp między nowymi paczkami.
            if (now < _nextAt) return false;
            // The delta and payment are frozen into this seq; later Adds go to the next packet, so
            // retries always resend identical content.
            _seq = _next++;
            _delta = _acc;
            _acc = 0f;
            _paid = _paidAcc;
            _paidAcc = 0f;
            _inflight = true;
            _tries = 1;
            _sentAt = now;
            _nextAt = now + MagiaTxRules.MinGapSec;
            _resendNow = false;
            seq = _seq; delta = _delta;
            return true;
        }

        internal bool OnAck(long seq, bool notOwner)
        {
            float paid, delta;
            return OnAck(seq, notOwner, out paid, out delta);
        }

        /// <summary>Odpowiedź na paczkę. Odpowiedź „nie właściciel” każe ponowić
        /// od razu; odpowiedź na porzuconą paczkę zdejmuje ją z odłożonych.</summary>
        internal bool OnAck(long seq, bool notOwner, out float paid, out float delta)
        {
            paid = 0f; delta = 0f;
            // A reply for some other seq can only concern a given-up packet; removing it from
            // limbo means it was applied and must not be refunded.
            if (!_inflight || seq != _seq)
            {
                // Odpowiedź po porzuceniu paczki: szukaj wśród odłożonych.
                if (!notOwner)
                    for (int i = 0; i < _limbo.Count; i++)
                        if (_limbo[i].Seq == seq) { _limbo.RemoveAt(i); return true; }
                return false;
            }
            // A not-owner reply keeps the packet in flight with the same seq, so it is resent to
            // the new owner without being applied twice.
            if (notOwner) { _resendNow = true; return true; }
            paid = _paid; delta = _delta;
            _inflight = false; _resendNow = false; _paid = 0f;
            return true;
        }

        /// <summary>Oddaje paczkę w locie albo zebrany przyrost jako ostatnią paczkę.</summary>
        internal bool Drain(out long seq, out float delta)
        {
            float paid;
            return Drain(out seq, out delta, out paid);
        }

        /// <summary>Jak wyżej, z zapłatą tej paczki.</summary>
        internal bool Drain(out long seq, out float delta, out float paid)
        {
            seq = 0; delta = 0f; paid = 0f;
            // The in-flight packet takes priority; collected but unsent delta stays for a later
            // Drain.
            if (_inflight)
            {
                _inflight = false; _resendNow = false;
                seq = _seq; delta = _delta; paid = _paid; _paid = 0f;
                return true;
            }
            if (Math.Abs(_acc) <= MagiaTxRules.Eps) { _acc = 0f; _paidAcc = 0f; return false; }
            // A drained collected packet uses a fresh seq and never goes through Poll's retry or
            // limbo.
            seq = _next++;
            delta = _acc;
            paid = _paidAcc;
            _acc = 0f;
            _paidAcc = 0f;
            return true;
        }

        /// <summary>Rozlicza odłożone paczki starsze niż <paramref name="settleSec"/>:
        /// zapłata tych, których właściciel nie zastosował, idzie do zwrotu.</summary>
        internal void SettleLost(float now, float settleSec, Func<long, bool> applied, out float refund)
        {
            refund = 0f;
            for (int i = 0; i < _limbo.Count; i++)
            {
                var lp = _limbo[i];
                // A packet stays in limbo for settleSec so that a late reply can still clear it
                // first.
                if (now - lp.Since < settleSec) continue;
                _limbo.RemoveAt(i); i--;
                // With no applied check, every expired payment is refunded.
                if (applied == null || !applied(lp.Seq)) refund += lp.Paid;
            }
        }

        internal int LimboCount { get { return _limbo.Count; } }

        internal void Reset() { _acc = 0f; _inflight = false; _resendNow = false; _paidAcc = 0f; _paid = 0f; _limbo.Clear(); }
    }
}
