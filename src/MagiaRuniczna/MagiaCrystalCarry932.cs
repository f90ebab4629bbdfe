/*
 * Moves an undelivered meditation crystal grant id into a carried set when a session ends, then
 * lets a carried id be delivered once, with a delivered set blocking repeats. SelfTest replays
 * that sequence on fresh sets and reports the first step that failed.
 */
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.932: zaległy kryształ medytacji przechodzi do nowej sesji zamiast znikać. Wydanie
    /// przeniesionego kryształu nie liczy się jako punkt nowej sesji i jest idempotentne.
    /// </summary>
    internal static class MagiaCrystalCarry932
    {
        /// <summary>
        /// A pending id of 0, or one already delivered, is dropped; pending and remNoSession are
        /// cleared in every case.
        /// </summary>
        internal static void Carry(ref long? pending, ref bool remNoSession, HashSet<long> carried, HashSet<long> delivered)
        {
            if (pending.HasValue && pending.Value != 0L && carried != null && (delivered == null || !delivered.Contains(pending.Value)))
                carried.Add(pending.Value);
            pending = null;
            remNoSession = false;
        }

        /// <summary>true = to był przeniesiony kryształ; <paramref name="counted"/> = wydany pierwszy raz.</summary>
        internal static bool DeliverCarried(long grantId, HashSet<long> carried, HashSet<long> delivered, out bool counted)
        {
            counted = false;
            if (carried == null || !carried.Remove(grantId)) return false;
            // With a null delivered set, each carried id counts; otherwise HashSet.Add is false
            // for an id already present.
            counted = delivered == null || delivered.Add(grantId);
            return true;
        }

        /// <summary>
        /// Id 7 is carried and counted once, and a second delivery of it returns false; id 8,
        /// already delivered, is cleared but not carried.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "ok";
            var carried = new HashSet<long>(); var delivered = new HashSet<long>();
            long? pending = 7L; bool rem = true;
            Carry(ref pending, ref rem, carried, delivered);
            if (pending.HasValue || rem || !carried.Contains(7L)) { why = "przeniesienie do nowej sesji"; return false; }
            bool counted;
            if (!DeliverCarried(7L, carried, delivered, out counted) || !counted || !delivered.Contains(7L)) { why = "wydanie przeniesionego"; return false; }
            if (DeliverCarried(7L, carried, delivered, out counted) || counted) { why = "drugie wydanie"; return false; }
            pending = 8L; delivered.Add(8L);
            Carry(ref pending, ref rem, carried, delivered);
            if (carried.Contains(8L) || pending.HasValue) { why = "wydany nie jest przenoszony"; return false; }
            return true;
        }
    }
}
