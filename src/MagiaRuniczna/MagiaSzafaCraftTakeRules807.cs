namespace MagiaRuniczna
{
    /// <summary>
    /// 807: remote craft-take is a real request on the wardrobe ZDO owner, identical to manual WITHDRAW:
    /// clamped accept, applied once per requestId, echoed confirmation, inventory overflow restored.
    /// SelfTest: duplicate apply takes nothing twice; partial availability; client deliver/restore split.
    /// </summary>
    internal static class MagiaSzafaCraftTakeRules807
    {
        internal const string RpcReq = "MR_SzafaCraftTake";
        internal const string RpcAck = "MR_SzafaCraftTakeAck";
        internal const string RpcConfirm = "MR_SzafaCraftTakeConfirm";
        internal const string RpcConfirmAck = "MR_SzafaCraftTakeConfirmAck";

        /// <summary>Owner applies at most once per requestId: stock' = stock - min(want,avail) from OP journal.</summary>
        internal static int OwnerApplyOnce(ref string journal, long reqId, int stock, int want, out bool duplicate, out int stockAfter)
        {
            duplicate = false; stockAfter = stock;
            // A want below 1 returns 0 without touching the journal, so no request id is recorded.
            if (want < 1) return 0;
            int left = stock;
            int acc = MagiaSzafaOpJournalRules.ApplyOnce(journal, reqId, () =>
            {
                // The give is clamped to stock. For example, want 4 with stock 1 gives 1 and
                // leaves 0.
                int give0 = want <= left ? want : left;
                left -= give0;
                return give0;
            }, out duplicate, out journal);
            // A duplicate returns the journaled amount again without debiting the stock a second
            // time.
            stockAfter = duplicate ? stock : left; // duplicate: journal may deliver got; stock/wardrobe unchanged
            return acc;
        }

        /// <summary>Client gain path: inv-first clamp, restore rest on surviving wardrobe stock.</summary>
        internal static void ClientReceive(int got, int invRoom, out int delivered, out int restore)
        {
            if (got < 0) got = 0;
            if (invRoom < 0) invRoom = 0;
            // The inventory is filled first and the rest is restored. For example, got 3 with room
            // 2 delivers 2 and restores 1.
            delivered = got > invRoom ? invRoom : got;
            restore = got - delivered;
        }

        /// <summary>Ownership change safe: same requestId on new owner re-applies 0 and client gets the journal got, not vanish.</summary>
        internal static bool OwnerChangeSafe(string journal, long reqId, int firstAccepted)
        {
            int got;
            // An id missing from the journal counts as unsafe.
            if (!MagiaSzafaOpJournalRules.TryGet(journal, reqId, out got)) return false;
            return got == firstAccepted;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            string j = ""; int avail = 5;
            bool dup; int after;
            int a1 = OwnerApplyOnce(ref j, 42L, avail, 3, out dup, out after);
            if (a1 != 3 || dup || after != 2) { detail = "first take"; return false; }
            int acc = after;
            int a2 = OwnerApplyOnce(ref j, 42L, acc, 3, out dup, out after);
            // Re-applying id 42 must return the first result, 3, and leave the stock at 2.
            if (!dup || a2 != 3 || after != acc) { detail = "no duplication"; return false; }
            if (!OwnerChangeSafe(j, 42L, 3)) { detail = "owner change journal"; return false; }

            // partial availability
            j = ""; avail = 1;
            int a3 = OwnerApplyOnce(ref j, 7L, avail, 4, out dup, out after);
            if (a3 != 1 || after != 0) { detail = "partial avail"; return false; }

            // inventory overflow
            int delivered, restore;
            // Negative inputs are floored to 0 before this split.
            ClientReceive(3, 2, out delivered, out restore);
            if (delivered != 2 || restore != 1) { detail = "deliver/restore"; return false; }
            ClientReceive(0, 10, out delivered, out restore);
            if (delivered != 0 || restore != 0) { detail = "zero"; return false; }

            detail = "ok807 craft-take FAIL-old none PASS-new idempotent+partial+deliver";
            return true;
        }
    }
}
