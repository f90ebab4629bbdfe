/*
 * Pure decision helpers for pending station transactions. Players are matched by non-zero
 * PlayerID, and AfterRetries picks Wait or Skip once retries run out. Charge replies are found by
 * sequence number, and finished items go into a bounded list through MagiaTxRules.DoneAdd. Older
 * and newer variants sit side by side, and SelfTest returns false with a detail naming the first
 * check that fails.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// 1.3.770: pending i potwierdzenia stacji — jawny PlayerID zamiast referencji gracza,
    /// timeout bez Return, listy odpowiedzi ladowania i dokonanych przedmiotow.
    /// </summary>
    internal static class MagiaStationPendingRules
    {
        /// <summary>
        /// Number of newest entries ItemDoneAdd keeps. SelfTest adds 70 nonces and expects 64 left,
        /// with nonce 1 gone.
        /// </summary>
        internal const int ItemDoneKeep = 64;
        internal const int ChargeDoneKeep = 0; // tylko pamiec tej klatki
        internal const string CustomPendKey = "mr_krag_pend";

        // === Ten sam gracz: oba PlayerID niezerowe i rowne
        internal static bool SamePlayer(long pendPid, long localPid)
        {
            // Zero means no known ID, so (0, 0) is not a match.
            return pendPid != 0L && localPid != 0L && pendPid == localPid;
        }

        // === PRZED: porownanie referencji gracza
        internal static bool MatchLocal_OLD(object pendPlayerRef, object localPlayerRef)
        {
            return pendPlayerRef != null && ReferenceEquals(pendPlayerRef, localPlayerRef);
        }

        // === PO: jawny PlayerID
        internal static bool MatchLocal_NEW(long pendPid, long localPid)
        {
            return SamePlayer(pendPid, localPid);
        }

        // === Timeout: Skip tylko gdy juz dokonane, inaczej Wait
        internal static MagiaStationRules.FallbackAct AfterRetries(
            char executedMark, char doneFromLocalZdo, bool localReadable)
        {
            // A zero executed mark means nothing was recorded as done, so the caller keeps
            // waiting.
            if (executedMark == '\0')
            {
                return MagiaStationRules.FallbackAct.Wait;
            }

            // Skip only when the local state can be read and shows the same mark: ('p', 'p',
            // readable) skips, while ('p', '\0', readable) waits. This method never returns
            // Return.
            if (localReadable && doneFromLocalZdo == executedMark)
            {
                return MagiaStationRules.FallbackAct.Skip;
            }

            return MagiaStationRules.FallbackAct.Wait;
        }

        // === Czy odpowiedz ladowania o tym seq juz przyszla
        internal static bool ChargeAlreadyDone(IList<long> replySeqs, long seq)
        {
            // Seq 0 and a null list count as not done; otherwise the list is scanned linearly.
            if (seq == 0L || replySeqs == null)
            {
                return false;
            }

            for (int i = 0; i < replySeqs.Count; i++)
            {
                if (replySeqs[i] == seq)
                {
                    return true;
                }
            }

            return false;
        }

        // === Dopisz dokonany przedmiot, trzymajac ostatnie ItemDoneKeep
        internal static string ItemDoneAdd(string list, long nonce, char k)
        {
            // Appends the nonce with mark k and trims the list through MagiaTxRules.DoneAdd, using
            // ItemDoneKeep as the bound.
            return MagiaTxRules.DoneAdd(list, nonce, k, ItemDoneKeep);
        }

        // === PRZED: jak AfterRetries z oznaczeniem 'c'
        internal static MagiaStationRules.FallbackAct CraftAfterRetries_OLD(
            char doneFromZdo, bool readable)
        {
            // Fixed mark 'c', so Skip requires 'c' read from a readable store.
            return AfterRetries('c', doneFromZdo, readable);
        }

        // === 1.3.818: Skip gdy dostawa wejscia przeszla, inaczej Return
        internal static MagiaStationRules.FallbackAct CraftAfterRetries818(
            bool giveReceived)
        {
            // Decided only by whether the input delivery arrived: Skip if it did, Return
            // otherwise.
            return giveReceived
                ? MagiaStationRules.FallbackAct.Skip
                : MagiaStationRules.FallbackAct.Return;
        }

        // === 1.3.819: powtorzony depozyt po dostawie nie jest potwierdzany.
        internal static bool CraftRepeatAck_OLD(bool afterDelivery, bool resent)
        {
            // Ignores both inputs.
            return true;
        }

        internal static bool CraftRepeatAck818(bool afterDelivery, bool resent)
        {
            // Withholds the acknowledgement only for a resend that comes after delivery; every
            // other combination is acknowledged.
            return !(afterDelivery && resent);
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            var a = new object();
            var b = new object();
            // Two distinct objects never match by reference.
            if (MatchLocal_OLD(a, b)) { detail = "OLD should fail on new ref"; return false; }
            if (!MatchLocal_NEW(42L, 42L) || MatchLocal_NEW(42L, 7L))
            {
                detail = "NEW pid";
                return false;
            }

            if (AfterRetries('p', '\0', true) != MagiaStationRules.FallbackAct.Wait)
            {
                detail = "no Return on stale";
                return false;
            }

            if (AfterRetries('p', 'p', true) != MagiaStationRules.FallbackAct.Skip)
            {
                detail = "Skip when done";
                return false;
            }

            if (AfterRetries('\0', '\0', true) != MagiaStationRules.FallbackAct.Wait)
            {
                detail = "Take Wait";
                return false;
            }

            var seqs = new List<long> { 1L, 2L, 3L };
            if (!ChargeAlreadyDone(seqs, 2L) || ChargeAlreadyDone(seqs, 9L))
            {
                detail = "charge replies";
                return false;
            }

            string dl = "";
            // Adding 70 nonces exceeds ItemDoneKeep by 6, which exercises eviction.
            for (int i = 1; i <= 70; i++)
            {
                dl = ItemDoneAdd(dl, i, 'p');
            }

            if (dl.Split(',').Length != ItemDoneKeep)
            {
                detail = "item keep 64 got " + dl.Split(',').Length;
                return false;
            }

            // The oldest nonce must be gone (DoneFind returns 0) and the newest kept with its
            // mark.
            if (MagiaTxRules.DoneFind(dl, 1L) != 0 || MagiaTxRules.DoneFind(dl, 70L) != 'p')
            {
                detail = "item fifo";
                return false;
            }

            detail = "ok770 pending PlayerID+noTimeoutReturn+charge/item lists "
                     + "FAIL-old ref PASS-new pid";
            return true;
        }
    }
}
