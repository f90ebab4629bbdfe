/*
 * Small pure rules for converter commands and item returns. They cover key strings for per-slot
 * pending-return entries, a 30 s freshness window for those entries, and permission checks on
 * cycle owner and sender. They also cover command and range validation, the shape of a pay report,
 * how much of a returned amount is accepted, and when a bank resets. Most rules come as _OLD and
 * _NEW pairs with different behaviour for the same inputs.
 */
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaConverterShared818
    {
        internal const string KeyPendAmt = "mr_prz_pend";
        internal const string KeyPendPeer = "mr_prz_pendp";
        internal const long PendWindowMs = 30000L;

        /// <summary>
        /// The slot number is appended to the base key, so slot 3 gives "mr_prz_pend3"; PendPeerKey
        /// and PendAtKey follow the same pattern.
        /// </summary>
        internal static string PendAmtKey(int slot)
        {
            return KeyPendAmt + slot.ToString();
        }

        internal static string PendPeerKey(int slot)
        {
            return KeyPendPeer + slot.ToString();
        }

        internal static string PendAtKey(int slot)
        {
            return "mr_prz_pendAt" + slot.ToString();
        }

        internal static bool PendFresh(long at, long now)
        {
            // The stamp must be positive and not in the future. With at = 1000, now = 31000 is
            // still fresh (exactly 30000 ms), while now = 31001 is stale.
            return at > 0L && now >= at && now - at <= PendWindowMs;
        }

        internal static bool MayControl_OLD(long cycleOwner, long pid, bool isZdoOwner)
        {
            // Delegates to the cycle-pay rule first and then tries a reclaim; the reclaimed owner
            // is discarded and only the yes or no result is used.
            if (MagiaConverterCyclePayRules.MayControl_NEW(cycleOwner, pid))
                return true;
            long reclaimedOwner;
            return MagiaConverterFlowChargeRules.TryReclaimCycleOwner(cycleOwner, pid, isZdoOwner, out reclaimedOwner);
        }

        internal static bool MayControl_NEW(long cycleOwner, long pid, bool isZdoOwner)
        {
            // Returns true for every input; the arguments are ignored.
            return true;
        }

        internal static bool MayTake_OLD(long cycleOwner, long takerPid)
        {
            return MagiaConverterCyclePayRules.MayControl_NEW(cycleOwner, takerPid);
        }

        internal static bool MayTake_NEW(long cycleOwner, long takerPid)
        {
            return true;
        }

        internal static bool MayChargeFrame_OLD(long cycleOwner, long mePid)
        {
            // A zero on either side counts as unowned, so the frame may charge.
            return cycleOwner == 0L || mePid == 0L || cycleOwner == mePid;
        }

        internal static bool MayChargeFrame_NEW(long cycleOwner, long mePid)
        {
            return true;
        }

        internal static bool ValidCmd(int cmd)
        {
            // Only command codes 1, 2 and 3 are valid.
            return cmd == 1 || cmd == 2 || cmd == 3;
        }

        internal static bool InRange(float dist, float range)
        {
            // NaN and negative distances are rejected; the range limit is inclusive.
            return !float.IsNaN(dist) && dist >= 0f && dist <= range;
        }

        internal static bool RemotePayShapeOk(bool isLocal, long paid, long seq)
        {
            // Paid must be between 0 and 100 inclusive; a non-local report also needs a positive
            // sequence number.
            if (paid < 0L || paid > 100L)
                return false;
            if (!isLocal && seq <= 0L)
                return false;
            return true;
        }

        internal static int AcceptReturn_OLD(int amount, int pending, long pendingPeer, long sender)
        {
            if (amount <= 0)
                return 0;
            return amount;
        }

        /// <summary>
        /// Accepts a return only when something is pending and the sender is the recorded non-zero
        /// peer, and clamps the amount to what is pending. For example, amount 8 with 5 pending
        /// gives 5, amount 3 gives 3, and any other sender gives 0.
        /// </summary>
        internal static int AcceptReturn_NEW(int amount, int pending, long pendingPeer, long sender)
        {
            if (amount <= 0 || pending <= 0)
                return 0;
            if (pendingPeer == 0L || pendingPeer != sender)
                return 0;
            if (amount >= pending)
                return pending;
            return amount;
        }

        internal static bool BankReset_OLD(long lastKey, long lastCid, long key, long cid)
        {
            return lastCid != cid;
        }

        internal static bool BankReset_NEW(long lastKey, long lastCid, long key, long cid)
        {
            // A change in either the key or the cid triggers a reset.
            return lastCid != cid || lastKey != key;
        }
    }

    internal static class MagiaFix818B
    {
        internal static int DropCount_OLD(int stack)
        {
            return 1;
        }

        internal static int DropCount_NEW(int stack)
        {
            // A stack of one or less, including zero or negative, still drops one item.
            if (stack <= 1)
                return 1;
            return stack;
        }

        internal static List<T> MergeHeld_OLD<T>(List<T> pending, List<T> fresh)
        {
            return fresh;
        }

        internal static List<T> MergeHeld_NEW<T>(List<T> pending, List<T> fresh)
        {
            // When nothing is pending, fresh is returned unchanged, even if null. Otherwise a new
            // list holds the pending items first, then the fresh ones.
            if (pending == null || pending.Count == 0)
                return fresh;
            List<T> merged = new List<T>(pending.Count + (fresh != null ? fresh.Count : 0));
            merged.AddRange(pending);
            if (fresh != null)
                merged.AddRange(fresh);
            return merged;
        }

        internal static bool KillSenderOk_OLD(bool zdoExists, long zdoOwner, long sender)
        {
            return true;
        }

        internal static bool KillSenderOk(bool zdoExists, long zdoOwner, long sender)
        {
            // A missing ZDO lets any sender through; an existing ZDO must be owned by the sender.
            return !zdoExists || zdoOwner == sender;
        }

        internal static bool CfcAllow_OLD(bool szafa, bool converter)
        {
            return !szafa;
        }

        internal static bool CfcAllow_NEW(bool szafa, bool converter)
        {
            // Allowed only when both flags are false.
            return !szafa && !converter;
        }

        internal static bool IsazLog_OLD(float prevRate, float newRate)
        {
            return prevRate != newRate;
        }

        internal static bool IsazLog_NEW(float prevRate, float newRate)
        {
            // Logs only on a change from a zero rate to a positive one, not on other rate changes.
            return prevRate == 0f && newRate > 0f;
        }
    }
}
