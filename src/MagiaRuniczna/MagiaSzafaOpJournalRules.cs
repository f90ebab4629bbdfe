/*
 * Keeps a journal of operation results as a comma-separated string of "requestId=accepted" entries
 * so that each request takes effect once, and works out how many items fit into stacks. ApplyOnce
 * is the entry point: it looks up the id with TryGet and runs the supplied action only when the id
 * is absent, then records the result through Remember. Remember rewrites an existing entry, or
 * appends a new one and trims the journal to the newest Keep entries. The caller owns the journal
 * string and must store the returned newJournal for later calls to see the entry. SelfTest checks
 * these paths on local data.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>Niezależny od Unity dziennik wyników operacji (requestId=przyjęte) oraz obliczanie miejsca na stosy.</summary>
    internal static class MagiaSzafaOpJournalRules
    {
        internal const string ZOps = "mr_sz_ops";
        /// <summary>
        /// Upper bound on journal entries; Remember drops the oldest ones beyond this count.
        /// </summary>
        internal const int Keep = 48;
        /// <summary>RPC: zapytanie o wynik requestId.</summary>
        internal const string RpcOpQuery = "MR_SzafaOpQuery";
        internal const string RpcOpQueryAck = "MR_SzafaOpQueryAck";

        /// <summary>
        /// Finds the first entry for requestId and parses its value; an id of 0 never matches, and
        /// a matching entry whose value fails to parse ends the search with false instead of
        /// looking further.
        /// </summary>
        internal static bool TryGet(string journal, long requestId, out int accepted)
        {
            accepted = 0;
            if (string.IsNullOrEmpty(journal) || requestId == 0L) { return false; }
            // The trailing '=' stops id 100 from matching an entry for 1001; for example, prefix
            // "1001=" on "1001=50" leaves the tail "50".
            string prefix = requestId.ToString(CultureInfo.InvariantCulture) + "=";
            var entries = journal.Split(',');
            for (int i = 0; i < entries.Length; i++)
            {
                string e = entries[i];
                // Entries with nothing after the '=' are skipped.
                if (e == null || e.Length <= prefix.Length || !e.StartsWith(prefix, StringComparison.Ordinal)) { continue; }
                string tail = e.Substring(prefix.Length);
                if (int.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out accepted)) { return true; }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns a new journal string; id 0 is never recorded, and the input comes back
        /// unchanged, with null turned into an empty string.
        /// </summary>
        internal static string Remember(string journal, long requestId, int accepted)
        {
            if (requestId == 0L) { return journal ?? ""; }
            int existing;
            // For a known id the value is replaced in place, so the order and count of entries
            // stay the same and no trimming happens.
            if (TryGet(journal, requestId, out existing))
            {
                var parts = new List<string>((string.IsNullOrEmpty(journal)) ? new string[0] : journal.Split(','));
                string pre = requestId.ToString(CultureInfo.InvariantCulture) + "=";
                for (int i = 0; i < parts.Count; i++)
                {
                    if (parts[i] != null && parts[i].StartsWith(pre, StringComparison.Ordinal))
                    {
                        parts[i] = pre + accepted.ToString(CultureInfo.InvariantCulture);
                        return string.Join(",", parts.ToArray());
                    }
                }
            }
            // A new id goes at the end, so the front holds the oldest entries and RemoveAt(0)
            // evicts them first; for example, 49 entries become 48 by dropping the first.
            var list = new List<string>((string.IsNullOrEmpty(journal)) ? new string[0] : journal.Split(','));
            list.Add(requestId.ToString(CultureInfo.InvariantCulture) + "=" + accepted.ToString(CultureInfo.InvariantCulture));
            int keep = Keep;
            while (list.Count > keep) { list.RemoveAt(0); }
            return string.Join(",", list.ToArray());
        }

        /// <summary>Jednokrotna ścieżka operacji: jeśli requestId jest już w dzienniku, zwraca zapisany wynik bez ponownego apply;
        /// w przeciwnym razie wykonuje apply i zapisuje wynik w dzienniku.</summary>
        internal static int ApplyOnce(string journal, long requestId, Func<int> apply, out bool duplicate, out string newJournal)
        {
            duplicate = false;
            newJournal = journal ?? "";
            int prev;
            // A repeated id returns the stored result without calling apply; id 0 skips this check
            // and, since Remember ignores it, is applied every time.
            if (requestId != 0L && TryGet(journal, requestId, out prev)) { duplicate = true; return prev; }
            int n = 0;
            // A missing or throwing action counts as 0 accepted, and that 0 is still recorded, so
            // a retry with the same id returns 0 without running the action again.
            try { n = apply != null ? apply() : 0; } catch (Exception e) { MagiaLog.Site("MagiaSzafaOpJournalRules#L72", e); n = 0; }
            // Negative results are stored as 0.
            if (n < 0) { n = 0; }
            newJournal = Remember(journal, requestId, n);
            return n;
        }

        /// <summary>Wolne miejsce na stosach + wolne sloty × maxStack.</summary>
        internal static int FreeStackRoom(int freeStackSpace, int emptySlots, int maxStackPerSlot)
        {
            // Inputs are clamped first: slot capacity to at least 1, and both counts to at least
            // 0.
            if (maxStackPerSlot < 1) { maxStackPerSlot = 1; }
            if (freeStackSpace < 0) { freeStackSpace = 0; }
            if (emptySlots < 0) { emptySlots = 0; }
            // The sum is computed in long so a large product cannot wrap, then capped at
            // int.MaxValue; for example, 10 + 2 × 50 = 110.
            long r = (long)freeStackSpace + ((long)emptySlots) * maxStackPerSlot;
            return (int)(r > 2147483647L ? 2147483647 : r);
        }
        /// <summary>
        /// Returns the smaller of want and room, or 0 when either is below 1; for example, want 200
        /// with room 110 gives 110.
        /// </summary>
        internal static int ClampAskToRoom(int want, int room)
        {
            if (want < 1) return 0;
            if (room < 1) return 0;
            return (want > room) ? room : want;
        }

        /// <summary>
        /// Returns false with the name of the first failed check in detail, or true with a fixed
        /// summary.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            string j = "";
            bool d;
            if (ApplyOnce(j, 1001L, () => { return 50; }, out d, out j) != 50 || d) { detail = "first apply"; return false; }
            int dup = ApplyOnce(j, 1001L, () => { return 50; }, out d, out j);
            if (!d || dup != 50) { detail = "idempotent"; return false; }
            int cells = 100;
            // This action would take 50 cells, but because 1001 is already recorded it must not
            // run, so cells staying at 100 shows there is no double take.
            int again = ApplyOnce(j, 1001L, () => { cells -= 50; return 50; }, out d, out j);
            if (!d || again != 50 || cells != 100) { detail = "no double take"; return false; }
            int b = 0; int a;
            if (!TryGet(j, 1001L, out a) || a != 50) { detail = "journal get"; return false; }
            if (b == a) { detail = "FAIL-old unexpected equal"; return false; }
            if (a != 50) { detail = "PASS-new query"; return false; }
            int wiekSt = FreeStackRoom(10, 2, 50);
            if (wiekSt != 110) { detail = "room " + wiekSt.ToString(); return false; }
            if (ClampAskToRoom(200, wiekSt) != 110) { detail = "clamp ask"; return false; }
            if (ClampAskToRoom(50, 0) != 0) { detail = "full pack"; return false; }
            string j2 = "";
            // Adding 58 distinct ids against a Keep of 48 forces the oldest 10, ids 5001 to 5010,
            // out of the journal.
            for (int i = 1; i <= 58; i++) { j2 = Remember(j2, 5000L + i, i); }
            if (j2.Split(',').Length > Keep) { detail = "keep " + j2.Split(',').Length.ToString(); return false; }
            detail = "ok767 journal idempotent FAIL-old timeout0 PASS-new query50 room";
            return true;
        }
    }
}
