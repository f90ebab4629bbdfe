/*
 * Pure rules for converter pays, with old and new variants kept side by side, and SelfTest checks
 * the new ones against the old. The new rules let the recorded owner act (or anyone when there is
 * no owner), refuse sequences at or below the last one, and cap each pay at MaxPayPerRpc.
 */
namespace MagiaRuniczna
{
    /// <summary>OWNER: pid OK + seq monotoniczny + paid clamp —testowane.</summary>
    internal static class MagiaConverterCyclePayRules
    {
        /// <summary>
        /// ZDO key holding the last accepted pay sequence; MagiaConverterCycle reads and writes it.
        /// </summary>
        internal const string KeyCyPaySeq = "mr_prz_cypayseq";
        /// <summary>
        /// Cap on one pay: a request for 1000 is reduced to 100.
        /// </summary>
        internal const int MaxPayPerRpc = 100;

        /// <summary>OLD: pid==0 lub brak właściciela przepuszcza.</summary>
        internal static bool MayControl_OLD(long owner, long pid)
        { return owner == 0 || pid == 0 || owner == pid; }

        /// <summary>Właściciel steruje cyklem; pid==0 = blokada, gdy cykl ma właściciela.</summary>
        internal static bool MayControl_NEW(long owner, long pid)
        { return owner == 0 || (pid != 0 && owner == pid); }

        /// <summary>OLD: cycleId match bez seq (brak idempotencji).</summary>
        internal static bool AcceptPay_OLD(long cycleId, long curId, int paid, long seq, long lastSeq)
        { return cycleId == curId && paid > 0; }

        /// <summary>
        /// Accepts only the current cycle, a seq above lastSeq (seq 0 skips that check) and a
        /// positive amount, then caps it. Cycle 7/7, seq 5 over 4, paid 250 → true with clamped
        /// 100; seq 4 over 4 → false with clamped 0.
        /// </summary>
        internal static bool AcceptPay_NEW(long cycleId, long curId, int paid, long seq, long lastSeq,
            out int clamped)
        {
            clamped = 0;
            if (cycleId != curId)
                return false;
            if (seq > 0 && seq <= lastSeq)
                return false;
            if (paid <= 0)
                return false;
            clamped = paid;
            if (clamped > MaxPayPerRpc)
                clamped = MaxPayPerRpc;
            return clamped > 0;
        }

        /// <summary>
        /// Returns false with detail naming the first failed check: owner with pid 0, owner match,
        /// old pay without seq, duplicate seq, or cap.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!MayControl_OLD(5, 0) || MayControl_NEW(5, 0))
            { detail = "owner pid0"; return false; }
            if (!MayControl_NEW(5, 5) || MayControl_NEW(5, 9))
            { detail = "owner match"; return false; }
            if (!AcceptPay_OLD(1, 1, 1000, 1, 1))
            { detail = "OLD no seq"; return false; }
            int c;
            if (AcceptPay_NEW(1, 1, 1000, 1, 1, out c))
            { detail = "NEW dup seq"; return false; }
            if (!AcceptPay_NEW(1, 1, 1000, 2, 1, out c) || c != MaxPayPerRpc)
            { detail = "NEW clamp"; return false; }
            detail = "ok784 FAIL-old pid0+noSeq PASS-new owner+seq+cap";
            return true;
        }
    }
}
