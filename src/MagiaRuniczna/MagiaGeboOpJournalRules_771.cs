/*
 * Keeps a per-request journal so edits to a fixed array of item stacks apply at most once, and
 * turns a before/after snapshot of those slots into Take and Put operations. Diff compares two
 * slot arrays and emits ops with consecutive request ids, and ApplyOp changes one slot. ApplyOnce
 * and ApplyBatchAtomic wrap ApplyOp so that a replayed id returns its recorded amount instead of
 * touching the slots again. The journal is a comma-separated string of id=amount entries, and
 * callers must store back the value these methods hand out. ExpectedSum and AckMeansDone judge
 * whether a batch fully landed, and RevAllows gates a close against the revision seen at open.
 * MagiaGeboSupplyBudget is a separate time-based allowance that refills at a fixed rate up to a
 * small cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    // #771 gebo-59 — server journal for Put/Take ops: idempotent per request id, Diff emits take+put, ack when sum == expected, UI revision gate.
    internal static class MagiaGeboOpJournalRules
    {
        internal const string ZOps = "mr_gb_ops";
        internal const int Keep_OLD = 48;
        internal const int Keep = 256;
        internal const string RpcOps = "MR_GeboOps";
        internal const string RpcOpsAck = "MR_GeboOpsAck";
        internal const string RpcOpQuery = "MR_GeboOpQuery";
        internal const string RpcOpQueryAck = "MR_GeboOpQueryAck";
        internal const int MaxSlotCount = 999;

        internal const char KindPut = 'P';
        internal const char KindTake = 'T';

        internal static int PutAccepted_OLD(int cur, int count)
        {
            return Math.Max(0, Math.Min(100 - cur, count));
        }

        /// <summary>
        /// Returns all of count or nothing, never a partial amount: cur 990 with count 10 gives
        /// 1000 &gt; 999 and so 0, while cur 989 gives 10.
        /// </summary>
        internal static int PutAccepted(int cur, int count)
        {
            // all-or-nothing: no silent per-slot clamp desync
            if (cur + count <= MaxSlotCount)
                return count;
            return 0;
        }

        internal static bool TryGet(string journal, long requestId, out int accepted)
        {
            // Lookup goes through MagiaSzafaOpJournalRules.TryGet; RememberKeep writes the
            // id=amount entries it is expected to find.
            return MagiaSzafaOpJournalRules.TryGet(journal, requestId, out accepted);
        }

        internal static string Remember(string journal, long requestId, int accepted)
        {
            // Caps the journal at Keep entries, so only the 256 most recent request ids stay
            // deduplicated; older ids fall out and would be applied again if replayed.
            return RememberKeep(journal, requestId, accepted, Keep);
        }

        internal static string RememberKeep(string journal, long requestId, int accepted, int keep)
        {
            // Id 0 means untracked: the journal comes back unchanged, so ApplyOnce with id 0
            // applies every time.
            if (requestId == 0L)
                return journal ?? "";
            // The floor of 8 stops a tiny or negative keep from trimming away every entry,
            // including the one just added.
            if (keep < 8)
                keep = 8;
            List<string> parts = new List<string>(string.IsNullOrEmpty(journal)
                ? new string[0]
                : journal.Split(new[] { ',' }));
            // The trailing '=' in the prefix stops id 12 from matching an entry for id 123.
            string prefix = requestId.ToString(CultureInfo.InvariantCulture) + "=";
            string entry = prefix + accepted.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < parts.Count; i++)
            {
                // Rewriting an existing id keeps its position and skips trimming, so a re-recorded
                // id does not become the newest and still ages out in its old order.
                if (parts[i] != null && parts[i].StartsWith(prefix, StringComparison.Ordinal))
                {
                    parts[i] = entry;
                    return string.Join(",", parts.ToArray());
                }
            }
            parts.Add(entry);
            // The oldest entries sit at the front; with keep 256, recording 261 distinct ids drops
            // the first five.
            while (parts.Count > keep)
                parts.RemoveAt(0);
            return string.Join(",", parts.ToArray());
        }

        internal static int ApplyOnce(string journal, long requestId, Func<int> apply, out bool duplicate, out string newJournal)
        {
            duplicate = false;
            newJournal = journal ?? "";
            int prev;
            // A journaled id returns its stored amount without calling apply, so a retried request
            // cannot move items twice.
            if (requestId != 0L && TryGet(journal, requestId, out prev))
            {
                duplicate = true;
                return prev;
            }
            int done;
            try
            {
                done = apply != null ? apply() : 0;
            }
            catch (Exception ex)
            {
                // A throwing apply is treated as 0 applied and is still journaled, so a retry of
                // the same id reports 0 as a duplicate instead of trying again.
                MagiaLog.Site("MagiaGeboOpJournalRules#L93", ex);
                done = 0;
            }
            // Negative results are stored as 0, so a recorded amount never reduces a sum of
            // accepted amounts.
            if (done < 0)
                done = 0;
            newJournal = Remember(journal, requestId, done);
            return done;
        }

        internal static int ExpectedSum(List<Op> ops)
        {
            int s = 0;
            if (ops == null)
                return 0;
            for (int i = 0; i < ops.Count; i++)
                s += Math.Max(0, ops[i].Count);
            return s;
        }

        internal static bool AckMeansDone_OLD(int acceptedSum, int expectedSum)
        {
            return acceptedSum > 0;
        }

        internal static bool AckMeansDone(int acceptedSum, int expectedSum)
        {
            // Needs an exact match and a nonzero expectation: with 45 expected, 40 accepted is not
            // done, and an empty batch (0 expected) is never done.
            return expectedSum > 0 && acceptedSum == expectedSum;
        }

        /// <summary>
        /// All-or-nothing batch: ops run against a copy of the slots, and only if each one applies
        /// exactly its count are the slots copied back and the journal replaced. Otherwise slots
        /// and journal stay as given and acceptedSum is 0.
        /// </summary>
        internal static bool ApplyBatchAtomic(Slot[] slots, List<Op> ops, ref string journal, out int acceptedSum)
        {
            acceptedSum = 0;
            if (slots == null || ops == null)
                return false;
            // Slot is a struct, so copying the elements gives an independent working array, and a
            // failed batch leaves the caller's array untouched.
            Slot[] backup = new Slot[slots.Length];
            for (int i = 0; i < slots.Length; i++)
                backup[i] = slots[i];
            string j = journal ?? "";
            for (int i = 0; i < ops.Count; i++)
            {
                Op op = ops[i];
                int prev;
                // Ids already in the journal add their stored amount to acceptedSum without being
                // applied again.
                if (op.ReqId != 0L && TryGet(j, op.ReqId, out prev))
                {
                    acceptedSum += prev;
                    continue;
                }
                int r = ApplyOp(backup, op);
                // Any short or refused op aborts the whole batch; for example, a Put of 10 onto a
                // stack of 995 returns 0 and fails the batch.
                if (r != Math.Max(0, op.Count))
                {
                    acceptedSum = 0;
                    return false;
                }
                // Journal updates go to the local copy j, so ids from an aborted batch are not
                // recorded.
                j = Remember(j, op.ReqId, r);
                acceptedSum += r;
            }
            for (int i = 0; i < slots.Length; i++)
                slots[i] = backup[i];
            journal = j;
            return true;
        }

        internal struct Slot
        {
            public string Prefab;
            public int Count;
            public int Quality;
            public int Variant;
            public string Payload;

            /// <summary>
            /// Empty uses Quality 1 and blank strings, the same floor ApplyOp applies to new
            /// stacks.
            /// </summary>
            public static Slot Empty { get { return new Slot { Prefab = "", Count = 0, Quality = 1, Variant = 0, Payload = "" }; } }
            /// <summary>
            /// A slot with a prefab but a count of 0 or less counts as empty.
            /// </summary>
            public bool IsEmpty { get { return string.IsNullOrEmpty(Prefab) || Count <= 0; } }

            public bool SameAs(Slot o)
            {
                // Two empty slots match whatever leftover fields they hold, so cleared slots never
                // produce ops in Diff.
                if (IsEmpty && o.IsEmpty) return true;
                if (IsEmpty != o.IsEmpty) return false;
                return Prefab == o.Prefab && Count == o.Count
                    && Quality == o.Quality && Variant == o.Variant
                    && (Payload ?? "") == (o.Payload ?? "");
            }
        }

        internal struct Op
        {
            public long ReqId;
            public char Kind; // P put T take
            public int Slot;
            public string Prefab;
            public int Count;
            public int Quality;
            public int Variant;
            public string Payload;
        }

        /// <summary>
        /// Compares only the first min(open.Length, close.Length) slots; ReqIds run consecutively
        /// from reqBase + 1 in slot order.
        /// </summary>
        internal static List<Op> Diff(Slot[] open, Slot[] close, long reqBase)
        {
            List<Op> ops = new List<Op>();
            if (open == null || close == null)
                return ops;
            int n = Math.Min(open.Length, close.Length);
            long rid = reqBase;
            for (int i = 0; i < n; i++)
            {
                Slot o = open[i];
                Slot c = close[i];
                if (o.SameAs(c))
                    continue;
                // Reaching here with a non-empty open slot means something differs, so the whole
                // old stack is taken and the whole new one is put; Wood 40 becoming Wood 30 gives
                // Take 40 then Put 30, not a Take of 10.
                if (!o.IsEmpty && (c.IsEmpty || o.Prefab != c.Prefab || o.Quality != c.Quality || o.Variant != c.Variant || (o.Payload ?? "") != (c.Payload ?? "") || o.Count != c.Count))
                {
                    // take old
                    if (!o.IsEmpty)
                        ops.Add(new Op { ReqId = ++rid, Kind = KindTake, Slot = i, Prefab = o.Prefab ?? "", Count = o.Count, Quality = Math.Max(1, o.Quality), Variant = Math.Max(0, o.Variant), Payload = o.Payload ?? "" });
                    if (!c.IsEmpty)
                        ops.Add(new Op { ReqId = ++rid, Kind = KindPut, Slot = i, Prefab = c.Prefab ?? "", Count = c.Count, Quality = Math.Max(1, c.Quality), Variant = Math.Max(0, c.Variant), Payload = c.Payload ?? "" });
                    continue;
                }
                // Going from empty to filled needs only a Put.
                if (o.IsEmpty && !c.IsEmpty)
                    ops.Add(new Op { ReqId = ++rid, Kind = KindPut, Slot = i, Prefab = c.Prefab ?? "", Count = c.Count, Quality = Math.Max(1, c.Quality), Variant = Math.Max(0, c.Variant), Payload = c.Payload ?? "" });
            }
            return ops;
        }

        internal static int ApplyOp(Slot[] slots, Op op)
        {
            // Out-of-range slot indexes and unknown kinds return 0 and change nothing.
            if (slots == null || op.Slot < 0 || op.Slot >= slots.Length)
                return 0;
            if (op.Kind == KindTake)
            {
                Slot s = slots[op.Slot];
                if (s.IsEmpty)
                    return 0;
                // Take checks the prefab only when the op names one; quality, variant and payload
                // are not checked.
                if (!string.IsNullOrEmpty(op.Prefab) && s.Prefab != op.Prefab)
                    return 0;
                // Takes at least 1 and at most the stack: Count 0 on a stack of 7 takes 1, and
                // Count 50 takes 7.
                int take = Math.Min(s.Count, Math.Max(1, op.Count));
                if (take <= 0)
                    return 0;
                // Taking the whole stack resets the slot to Slot.Empty rather than leaving a count
                // of 0.
                if (take >= s.Count)
                    slots[op.Slot] = Slot.Empty;
                else
                {
                    s.Count -= take;
                    slots[op.Slot] = s;
                }
                return take;
            }
            if (op.Kind == KindPut)
            {
                if (string.IsNullOrEmpty(op.Prefab) || op.Count <= 0)
                    return 0;
                Slot cur = slots[op.Slot];
                if (!cur.IsEmpty)
                {
                    // Merging compares op.Quality and op.Variant as given, without raising them,
                    // so an op with Quality 0 cannot join a stack of Quality 1.
                    if (cur.Prefab != op.Prefab || cur.Quality != op.Quality || cur.Variant != op.Variant || (cur.Payload ?? "") != (op.Payload ?? ""))
                        return 0; // never steal / replace other stack
                    // Over-capacity merges are refused whole, as in PutAccepted: 995 + 10 returns
                    // 0.
                    if (cur.Count + op.Count > MaxSlotCount)
                        return 0;
                    cur.Count += op.Count;
                    slots[op.Slot] = cur;
                    return op.Count;
                }
                if (op.Count > MaxSlotCount)
                    return 0;
                // In an empty slot, Quality is raised to at least 1 and Variant to at least 0.
                slots[op.Slot] = new Slot
                {
                    Prefab = op.Prefab,
                    Count = op.Count,
                    Quality = Math.Max(1, op.Quality),
                    Variant = Math.Max(0, op.Variant),
                    Payload = op.Payload ?? ""
                };
                return slots[op.Slot].Count;
            }
            return 0;
        }

        internal static int OnRevReject_OLD(int uiStackTotal)
        {
            return 0;
        }

        internal static int OnRevReject_NEW(int uiStackTotal)
        {
            // Returns the UI's stack total floored at 0, where OnRevReject_OLD returns 0 for any
            // input.
            return Math.Max(0, uiStackTotal);
        }

        internal static bool RevAllows(int openRev, int currentRev)
        {
            // Exact match only: a revision that has moved in either direction blocks the close.
            return openRev == currentRev;
        }

        /// <summary>
        /// Removing Wood 40 from slot 0 and adding Stone 5 in slot 1 must diff to Take 40 (id 7001)
        /// and Put 5 (id 7002).
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            Slot[] open = new Slot[3];
            Slot[] close = new Slot[3];
            for (int i = 0; i < 3; i++)
            {
                open[i] = Slot.Empty;
                close[i] = Slot.Empty;
            }
            open[0] = new Slot { Prefab = "Wood", Count = 40, Quality = 1, Variant = 0, Payload = "p1" };
            close[0] = Slot.Empty;
            close[1] = new Slot { Prefab = "Stone", Count = 5, Quality = 1, Variant = 0, Payload = "" };
            List<Op> ops = Diff(open, close, 7000L);
            if (ops.Count != 2) { detail = "diff count " + ops.Count; return false; }
            if (ops[0].Kind != KindTake || ops[0].Count != 40 || ops[0].Slot != 0) { detail = "diff take"; return false; }
            if (ops[1].Kind != KindPut || ops[1].Count != 5 || ops[1].Slot != 1) { detail = "diff put"; return false; }
            Slot[] slots = new Slot[3];
            for (int i = 0; i < 3; i++) slots[i] = open[i];
            string j = "";
            bool dup;
            int a1 = ApplyOnce(j, ops[0].ReqId, () => ApplyOp(slots, ops[0]), out dup, out j);
            if (a1 != 40 || dup || !slots[0].IsEmpty) { detail = "apply take " + a1; return false; }
            int a2 = ApplyOnce(j, ops[1].ReqId, () => ApplyOp(slots, ops[1]), out dup, out j);
            if (a2 != 5 || dup || slots[1].Count != 5) { detail = "apply put " + a2; return false; }
            // Replaying id 7001 must return the journaled 40 as a duplicate; running ApplyOp again
            // would give 0, because slot 0 is already empty.
            int a3 = ApplyOnce(j, ops[0].ReqId, () => ApplyOp(slots, ops[0]), out dup, out j);
            if (!dup || a3 != 40) { detail = "idempotent take"; return false; }
            int ui = 5;
            int old0 = OnRevReject_OLD(ui);
            int new0 = OnRevReject_NEW(ui);
            if (old0 != 0) { detail = "FAIL-old should lose"; return false; }
            if (new0 != 5) { detail = "PASS-new return"; return false; }
            if (RevAllows(3, 4) || !RevAllows(3, 3)) { detail = "rev gate"; return false; }
            string bulk = "";
            // 261 distinct ids exceed Keep, so the length of the split checks that trimming took
            // place.
            for (int i = 1; i <= 261; i++)
                bulk = Remember(bulk, 8000L + i, i);
            if (bulk.Split(new[] { ',' }).Length > Keep) { detail = "keep"; return false; }
            detail = "ok771 gebo Put/Take journal Diff+ApplyOnce FAIL-old lose0 PASS-new return5";
            return true;
        }
    }

    // #771 gebo-59 — rate-limited supply budget.
    internal sealed class MagiaGeboSupplyBudget
    {
        private readonly float _rate;
        private double _last;
        private bool _started;
        private float _available;

        internal MagiaGeboSupplyBudget(float rate = 2f)
        {
            // Only 4 is kept as given; any other rate, including 3 or 8, becomes 2.
            _rate = rate == 4f ? 4f : 2f;
        }

        /// <summary>
        /// Refills _available by the rate per unit of elapsed now, capped at half the rate, then
        /// grants the smallest of that, want and pool. With rate 2, a first call at 10 gives 0, and
        /// a call at 10.25 wanting 3 from a pool of 10 gives 0.5; after 0.5 or more of idle time
        /// the cap of 1 applies.
        /// </summary>
        internal float Take(double now, float want, float pool)
        {
            if (double.IsNaN(now) || double.IsInfinity(now))
                return 0f;
            // The first call, and any call whose clock runs backwards, restarts from zero credit,
            // so nothing is given until time passes.
            if (!_started || now < _last)
            {
                _started = true;
                _last = now;
                _available = 0f;
            }
            double dt = System.Math.Max(0d, now - _last);
            _available = (float)System.Math.Min(_rate * 0.5, _available + dt * _rate);
            _last = now;
            // Refill and the clock update happen before this check, so calls with a zero, NaN or
            // infinite want or pool still move the clock forward.
            if (!(want > 0f) || float.IsInfinity(want) || !(pool > 0f) || float.IsInfinity(pool))
                return 0f;
            float give = (float)System.Math.Min(_available, System.Math.Min(want, pool));
            _available -= give;
            return give;
        }

        internal void ReturnUnused(float amount)
        {
            if (!(amount > 0f) || float.IsInfinity(amount))
                return;
            // Returned credit is still capped at half the rate, so any amount beyond the cap is
            // lost.
            _available = (float)System.Math.Min(_rate * 0.5, _available + amount);
        }
    }
}
