/*
 * Decides which Odyn network messages a client accepts, based on opcode and sender, and limits how
 * often a sender may act. Server-origin ops (Grant, Notice, Storm, OfferBack) pass only when they
 * come from the server. Killed and Event are owner reports, checked by AcceptOwnerReport against
 * the victim's owner. RateOk is a fixed-window counter whose window state the caller keeps.
 * SelfTest runs all three rules through fixed cases and puts either a failure tag or a summary in
 * detail.
 */
namespace MagiaRuniczna
{
    // Ktore komunikaty Sieci Odyna przyjmowac: Grant/Notice/Storm/OfferBack
    // tylko od serwera, Killed/Event od wlasciciela ofiary.
    internal static class MagiaOdynPeerAuthRules
    {
        /// <summary>
        /// Opcodes run from 10 to 16. OpGrantAck is in neither group below, so AcceptClientOp_NEW
        /// lets it through from any sender.
        /// </summary>
        internal const int OpGrant = 10, OpNotice = 11, OpStorm = 12,
            OpOfferBack = 13, OpKilled = 14, OpEvent = 15, OpGrantAck = 16;

        // Dawna klasyfikacja traktowala Killed/Event jako komunikaty serwera.
        internal static bool IsServerOriginOp_OLD(int op) =>
            op == OpGrant || op == OpNotice || op == OpStorm ||
            op == OpOfferBack || op == OpKilled || op == OpEvent;
        internal static bool IsServerOriginOp(int op) =>
            op == OpGrant || op == OpNotice || op == OpStorm || op == OpOfferBack;
        internal static bool IsOwnerReportOp(int op) =>
            op == OpKilled || op == OpEvent;

        /// <summary>
        /// Ops outside the server group pass from anyone; server ops pass only when fromServer is
        /// true.
        /// </summary>
        internal static bool AcceptClientOp_NEW(int op, bool fromServer) =>
            !IsServerOriginOp(op) || fromServer;

        // Raport o ofierze przyjmujemy od serwera, od siebie albo od jej wlasciciela.
        internal static bool AcceptOwnerReport(bool fromServer, bool fromSelf,
            long sender, long victimOwner) =>
            fromServer || fromSelf ||
            (sender != 0 && (victimOwner == 0 || victimOwner == sender));

        /// <summary>
        /// The window restarts when more than windowSec has passed since windowStart, or when now
        /// is earlier than windowStart; after that, up to max calls pass per window. With
        /// windowStart 0, windowSec 2 and max 10: ten calls at 1 pass, a call at 1.5 is refused,
        /// and a call at 4 restarts the window and passes.
        /// </summary>
        internal static bool RateOk(ref float windowStart, ref int count,
            float now, float windowSec, int max)
        {
            if (now - windowStart > windowSec || now < windowStart) { windowStart = now; count = 0; }
            if (count >= max) return false;
            count++;
            return true;
        }

        // Test samokontrolny.
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (AcceptClientOp_NEW(OpGrant, false))
            { detail = "NEW reject peer grant"; return false; }
            if (!AcceptClientOp_NEW(OpGrant, true))
            { detail = "NEW accept server grant"; return false; }
            if (AcceptClientOp_NEW(OpStorm, false) || !AcceptClientOp_NEW(OpStorm, true))
            { detail = "storm"; return false; }
            if (AcceptClientOp_NEW(OpNotice, false) || !AcceptClientOp_NEW(OpNotice, true))
            { detail = "notice"; return false; }

            // IsServerOriginOp_OLD must still count Killed as a server op, while IsServerOriginOp
            // must count none of Killed, Event and GrantAck.
            if (!IsServerOriginOp_OLD(OpKilled))
            { detail = "old classify"; return false; }
            if (IsServerOriginOp(OpKilled) || IsServerOriginOp(OpEvent) || IsServerOriginOp(OpGrantAck))
            { detail = "classify"; return false; }
            if (!AcceptClientOp_NEW(OpKilled, false) || !AcceptClientOp_NEW(OpEvent, false))
            { detail = "kill from client"; return false; }

            if (!AcceptOwnerReport(false, true, 5, 9))
            { detail = "self"; return false; }
            // A victim owner of 0 lets any nonzero sender report. A sender of 0 is refused unless
            // the report comes from the server or from self.
            if (!AcceptOwnerReport(false, false, 7, 7) || !AcceptOwnerReport(false, false, 7, 0))
            { detail = "owner"; return false; }
            if (AcceptOwnerReport(false, false, 7, 8) || AcceptOwnerReport(false, false, 0, 0))
            { detail = "stranger"; return false; }

            float t = 0; int c = 0; bool ok = true;
            // OpGrant is used here only as the number 10, both for the call count and for max.
            for (int i = 0; i < OpGrant; i++) ok &= RateOk(ref t, ref c, 1f, 2f, OpGrant);
            if (!ok || RateOk(ref t, ref c, 1.5f, 2f, OpGrant) || !RateOk(ref t, ref c, 4f, 2f, OpGrant))
            { detail = "rate"; return false; }
            detail = "ok818 Odyn: Grant/Storm/Notice tylko od serwera, Killed/Event od właściciela ofiary";
            return true;
        }
    }
}
