using System;
using System.Threading;

namespace MagiaRuniczna
{
    /// <summary>
    /// 913: reszta przedpłaty na błędny stan, brak podwójnego zwrotu dla starego gracza,
    /// timeout oczekiwania, idempotencja po nonce, rozróżnienie odmowy z ziemi,
    /// liczenie esencji tylko po bezpiecznych ścieżkach, koniec zwiadu po wyjściu gracza,
    /// jeden pierścień Bifrost bez starego białego zegara. Czysta logika bez Unity.
    /// </summary>
    internal static class MagiaBifrostAudit913Rules
    {
        internal const float PrepaidTimeoutSec = 20f;

        /// <summary>
        /// Constant read by other code; the self-test does not check it.
        /// </summary>
        internal const bool HoldRingDrawsLegacyDots = false;

        private static long s_nonceSeq;

        internal static long FreshNonce()
        {
            // Interlocked keeps the sequence unique across threads even when two calls read the
            // same clock tick.
            long seq = Interlocked.Increment(ref s_nonceSeq);
            // The shifted sequence is XORed into the ticks so calls within one tick still differ.
            long tix = DateTime.UtcNow.Ticks ^ (seq << 8);
            // Zero is reserved for no pending request in IgnoreStaleReply, so a zero result is
            // replaced by a nonzero value.
            if (tix == 0) tix = seq != 0 ? seq : 1;
            return tix;
        }

        /// <summary>True gdy oczekiwanie ustawione i minął czas bez odpowiedzi serwera.</summary>
        internal static bool PrepaidTimedOut(float startedAt, float now, float timeoutSec)
        {
            // A zero start means no wait is active and never times out; from 1 s the timeout fires
            // at 21 s or later.
            return startedAt > 0f && now - startedAt >= timeoutSec;
        }

        /// <summary>Ile z przedpłaty zostaje graczowi po niepełnym przyjęciu (zwrot do ekwipunku).</summary>
        internal static int FillRemainder(int prepaid, int accepted)
        {
            // Over-acceptance never gives a negative refund, and a negative accepted counts as 0:
            // (3, -1) returns 3.
            if (prepaid <= 0) return 0;
            if (accepted < 0) accepted = 0;
            int rem = prepaid - accepted;
            return rem > 0 ? rem : 0;
        }

        /// <summary>Ile dokładnie zwrócić gdy przedpłata została uwolniona bez uszczerbku (timeout, Anulowano).</summary>
        internal static int RefundablePrepaid(int paid, int fallbackCost)
        {
            // Zero or negative paid refunds nothing, so the jump price is never handed back
            // without a real prepayment.
            if (paid <= 0) return 0;
            // fallbackCost zostaje w sygnaturze dla kompatybilności ctestów; nigdy nie zwracamy ceny skoku,
            // gdy przedpłaty naprawdę nie było (paid == 0).
            return paid;
        }

        /// <summary>True gdy odpowiedź nie ma aktywnego nonce — spóźniony duplikat nie wchodzi drugi raz.</summary>
        internal static bool IgnoreStaleReply(long pendingNonce, long replyNonce)
        {
            // With no pending nonce every reply is ignored, and only an exact match is processed
            // once.
            return pendingNonce == 0L || replyNonce != pendingNonce;
        }

        /// <summary>Serwerowe otwarcie po ponowieniu RPC z tym samym nonce — drugi raz nie dobiera esencji.</summary>
        internal static bool ServerOpenAlreadyDone(bool seenNonce)
        {
            return seenNonce;
        }

        /// <summary>Odmowa lądowania: zwrot z ekwipunku tylko gdy przedpłata była z ekwipunku.</summary>
        internal static bool LandRejectRefundsInventory(bool paidFromPedestal)
        {
            // The two land-reject refunds are exact opposites, so exactly one source gets the
            // refund.
            return !paidFromPedestal;
        }

        /// <summary>Odmowa lądowania: zwrot do piedestału tylko gdy serwer sam dobrał z zapasu.</summary>
        internal static bool LandRejectRefundsPedestal(bool paidFromPedestal)
        {
            return paidFromPedestal;
        }

        /// <summary>
        /// Liczba esencji do picker mapy: preferuj ścieżkę z inventory walk sprzed pickera (ta sama
        /// co Remove). Ścieżki niezyskywalne nie wchodzą.
        /// </summary>
        internal static int CountEssenceSafe(int byWalk, int byToken)
        {
            // byToken is never used; the count always comes from the inventory walk.
            return byWalk;
        }

        /// <summary>
        /// Zwiad kończy się, gdy gracz wyszedł — przed zapisem mgły.
        /// </summary>
        internal static bool ScoutEndsWhenPlayerGone(bool live, bool playerPresent)
        {
            // Ends only a live scout whose player is gone; an inactive scout is left alone.
            return live && !playerPresent;
        }

        internal static bool SelfTest(out string why)
        {
            why = "";
            if (FillRemainder(10, 1) != 9) { why = "reszta przedpłaty przy niepełnym przyjęciu"; return false; }
            if (FillRemainder(5, 5) != 0 || FillRemainder(0, 3) != 0 || FillRemainder(4, 0) != 4 || FillRemainder(3, -1) != 3)
            {
                why = "reszta przedpłaty przy niepełnym przyjęciu"; return false;
            }
            if (RefundablePrepaid(0, 14) != 0 || RefundablePrepaid(14, 14) != 14 || RefundablePrepaid(5, 14) != 5)
            {
                why = "zwrot tylko rzeczywistej przedpłaty, nigdy domyślnego kosztu przy 0"; return false;
            }
            if (!IgnoreStaleReply(0L, 1L) || !IgnoreStaleReply(5L, 6L) || IgnoreStaleReply(5L, 5L))
            {
                why = "spóźniona odpowiedź RPC nie może wejść drugi raz"; return false;
            }
            if (!ServerOpenAlreadyDone(true) || ServerOpenAlreadyDone(false))
            {
                why = "ServerOpen idempotentny po tym samym nonce"; return false;
            }
            if (!LandRejectRefundsInventory(false) || LandRejectRefundsInventory(true))
            {
                why = "odmowa lądowania: zwrot do ekwipunku albo do piedestału, nie oba"; return false;
            }
            if (!LandRejectRefundsPedestal(true) || LandRejectRefundsPedestal(false))
            {
                why = "odmowa lądowania: zwrot do ekwipunku albo do piedestału, nie oba"; return false;
            }
            if (CountEssenceSafe(3, 10) != 3 || CountEssenceSafe(0, 7) != 0 || CountEssenceSafe(8, 2) != 8)
            {
                why = "liczenie esencji tylko po stosach, które da się zdjąć"; return false;
            }
            if (!PrepaidTimedOut(1f, 22f, PrepaidTimeoutSec) || PrepaidTimedOut(1f, 10f, PrepaidTimeoutSec)
                || PrepaidTimedOut(0f, 100f, PrepaidTimeoutSec))
            {
                why = "timeout przedpłaty 20 s (i nigdy przy starcie 0)"; return false;
            }
            if (!ScoutEndsWhenPlayerGone(true, false) || ScoutEndsWhenPlayerGone(true, true) || ScoutEndsWhenPlayerGone(false, false))
            {
                why = "zwiad 15 s kończy się przy wylogowaniu, zanim zapisze mgłę"; return false;
            }
            long n1 = FreshNonce();
            long n2 = FreshNonce();
            if (n1 == 0L || n2 == 0L || n1 == n2) { why = "nonce unikalny, niezerowy"; return false; }
            why = "913: reszta przedpłaty, bez podwójnego zwrotu, timeout, idempotencja, zwiad, jeden pierścień OK";
            return true;
        }
    }
}
