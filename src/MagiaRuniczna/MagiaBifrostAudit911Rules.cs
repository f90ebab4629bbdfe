/*
 * Rules for choosing a Bifrost destination and opening the passage. A charge on either the ring or
 * its linked pedestal is enough, on the local side and the partner side alike. Choosing a partner
 * opens the passage automatically unless the ring uses E to open it. MessageAsksPressEOnRing
 * checks that neither message tells the player to press E at the ring, and SelfTest exercises each
 * rule.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaBifrostAudit911Rules
    {
        internal static bool MayChooseDestination(
            bool ringHasJumpCharge,
            bool linkedPedestalHasCharge)
        {
            return ringHasJumpCharge || linkedPedestalHasCharge;
        }

        internal static bool PartnerHasCharge(
            bool farRingHasJumpCharge,
            bool farLinkedPedestalHasCharge)
        {
            return farRingHasJumpCharge || farLinkedPedestalHasCharge;
        }

        /// <summary>
        /// Returns true only when automatic opening is requested and the ring does not use E to
        /// open. If either condition fails, it returns false.
        /// </summary>
        internal static bool AfterPartnerSelectOpensPassage(bool autoAskOpen, bool ringHasEToOpen)
        {
            return autoAskOpen && !ringHasEToOpen;
        }

        internal const string PartnerSelectedOpenMessage =
            "Wybrano drugi Bifrost. Most się otwiera — wejdź do środka kręgu, gdy będzie gotowy.";

        internal const string MissingSourceMessage =
            "Brak Bifrostu źródłowego — otwórz mapę z piedestału (E).";

        /// <summary>
        /// Searches, ignoring case, for two Polish phrasings of pressing E at the ring; null or
        /// empty messages return false. SelfTest uses it to keep both messages free of that
        /// instruction and to confirm it catches a sentence that does contain it.
        /// </summary>
        internal static bool MessageAsksPressEOnRing(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return false;
            }
            return msg.IndexOf("naciśnij E przy kręgu", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("naciśnij E na kręgu", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Runs the fixed cases in order and sets why to the first failing rule, or to a summary on
        /// success.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            if (!MayChooseDestination(false, true))
            {
                why = "ładunek na piedestale musi pozwolić wybrać cel";
                return false;
            }
            if (MayChooseDestination(false, false))
            {
                why = "bez ładunku nie wybierać celu";
                return false;
            }
            if (!MayChooseDestination(true, false))
            {
                why = "ładunek w kręgu (kompat) musi przejść";
                return false;
            }
            if (!PartnerHasCharge(false, true) || PartnerHasCharge(false, false))
            {
                why = "partner: ładunek z piedestału";
                return false;
            }
            if (!AfterPartnerSelectOpensPassage(true, false))
            {
                why = "po wyborze partnera auto-most, bez E na kręgu";
                return false;
            }
            if (AfterPartnerSelectOpensPassage(false, false) || AfterPartnerSelectOpensPassage(true, true))
            {
                why = "E na kręgu nie otwiera mostu";
                return false;
            }
            if (MessageAsksPressEOnRing(PartnerSelectedOpenMessage)
                || MessageAsksPressEOnRing(MissingSourceMessage))
            {
                why = "komunikaty nie mogą kazać E na kręgu";
                return false;
            }
            if (!MessageAsksPressEOnRing("Podejdź i naciśnij E przy kręgu, żeby otworzyć most (esencja).")
                )
            {
                why = "detekcja starego komunikatu";
                return false;
            }
            why = "ok: wybór celu z ładunku piedestału, most po wyborze partnera, bez E na kręgu";
            return true;
        }
    }
}
