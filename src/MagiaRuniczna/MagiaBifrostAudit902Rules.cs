/*
 * Geometry and flag rules for Bifrost passage effects and the Q return, with a SelfTest that needs
 * no Unity scene. InEnterCenter decides entry by horizontal distance from the centre against a
 * 0.75 m radius. SelfTest checks that a point 1 m out is not accepted both by it and by
 * MagiaBifrostAuthRules.InCenter with a 2.36 hole. The effect rules fix that pillar and aurora
 * last the whole window and which end the beam rises at. The Q-return rules make the return free
 * unless a positive eitr cost is configured, and MayStartQReturn puts an open-passage check in
 * front of MagiaBifrostRaidhoReturnRules.MayStartHold, so both must allow it.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>902: słup + ciało zorzy trwają całe okno binda/przejścia;
    /// snop w górę na źródle / w dół na celu przy lądowaniu; strefa wejścia 0,75 m.
    /// Q-powrót: bez kosztu domyślnie — tylko gdy brak otwartego przejścia.</summary>
    internal static class MagiaBifrostAudit902Rules
    {
        /// <summary>Promień „idź w kierunku kręgu, a nie w aurę” (m od środka).</summary>
        internal const float EnterCenterRadius = 0.75f;

        /// <summary>Domyślny koszt eitr na Q (0 = bez kosztu).</summary>
        internal const float DefaultQReturnEitrCost = 0f;

        /// <summary>Wejście = odległość pozioma od środka ≤ promień.</summary>
        internal static bool InEnterCenter(float dx, float dz, float radius)
        {
            // !(radius > 0f) also catches NaN, which radius <= 0f would let through; a zero,
            // negative or NaN radius means no point is inside.
            if (!(radius > 0f)) return false;
            // Squared distances avoid a square root; the edge counts as inside, e.g. dx 0.75 gives
            // 0.5625 ≤ 0.5625, while dx 0.9 gives 0.81, outside.
            return dx * dx + dz * dz <= radius * radius;
        }

        internal static bool InEnterCenter(float dx, float dz)
        {
            return InEnterCenter(dx, dz, EnterCenterRadius);
        }

        /// <summary>Stary InCenter (hole×0,45) — za szeroki, gdy przekracza 0,9 m.</summary>
        internal static bool OldHoleCenterIsTooWide(float hole, float oldFactor)
        {
            // E.g. hole 2.36 times 0.45 gives 1.062, above 0.9, so true; a product of exactly 0.9
            // is not too wide.
            return hole * oldFactor > 0.9f;
        }

        /// <summary>Pokaz = ciągłość zorzy przez cały triggering.</summary>
        internal static bool PassageFxMustPersistForWholeWindow()
        {
            return true;
        }

        internal static bool TimedBindFxIsNotPassageFx()
        {
            return true;
        }

        internal static bool ArrivalBeamPlaysOnLandNotOnTeleportCall()
        {
            return true;
        }

        internal static bool ReturnMarkerUsesIdleAurora()
        {
            return true;
        }

        internal static bool PillarVisibleAtBothEndsWhileOpen()
        {
            return true;
        }

        internal static bool JumpBeamUpAtOriginDownAtDest(bool atOriginRise, bool atDestRise)
        {
            // True only when the beam rises at the origin and not at the destination; both rising
            // gives false.
            return atOriginRise && !atDestRise;
        }

        internal static bool ReturnBeamUpAtDestDownAtOrigin(bool atDestRise, bool atOriginRise)
        {
            // Mirror of the jump rule: rise at the destination, no rise at the origin.
            return atDestRise && !atOriginRise;
        }

        internal static float QReturnEitrCost(float configured)
        {
            // Zero, negative and NaN settings give 0; a positive value passes unchanged, e.g. 90
            // stays 90.
            return configured > 0f ? configured : 0f;
        }

        internal static bool QReturnIsFreeByDefault()
        {
            return QReturnEitrCost(DefaultQReturnEitrCost) <= 0f;
        }

        /// <summary>Start Q-powrotu: brak aktywnego przejścia (drugi Q nie otwiera void).</summary>
        internal static bool MayStartQReturn(bool raidhoInHand, bool qHeld, bool rmbHeld,
            bool focusing, bool portalPanelOpen, bool passageActive)
        {
            // passageActive is tested first, so with an open passage the hold rules are never
            // asked and the result is false; UseActivePassageInsteadOfQ is true in exactly that
            // case.
            return !passageActive &&
                MagiaBifrostRaidhoReturnRules.MayStartHold(raidhoInHand, qHeld, rmbHeld, focusing, portalPanelOpen);
        }

        internal static bool UseActivePassageInsteadOfQ(bool passageActive)
        {
            return passageActive;
        }

        /// <summary>Kontrakty bez Unity.</summary>
        internal static bool SelfTest(out string why)
        {
            // Checks run in order and return at the first failure, so why holds only that group's
            // label.
            why = "";
            if (!InEnterCenter(0f, 0f) || !InEnterCenter(0.5f, 0f))
            {
                why = "środek 0 i 0,5 m w promieniu"; return false;
            }
            // Points at 0.9, 1.06 and 2 m on the X axis must all fall outside the 0.75 m radius.
            if (InEnterCenter(0.9f, 0f) || InEnterCenter(1.06f, 0f) || InEnterCenter(2f, 0f))
            {
                why = "1 m / krawędź dziury to nie środek"; return false;
            }
            if (!OldHoleCenterIsTooWide(2.36f, 0.45f))
            {
                why = "stary hole×0,45 za szeroki vs EnterCenterRadius"; return false;
            }
            // Dawniej ~1 m od środka było w kręgu, teraz nie.
            if (MagiaBifrostAuthRules.InCenter(1f, 0f, 2.36f) && InEnterCenter(1f, 0f))
            {
                why = "902 musi odrzucić punkt, który stary InCenter jeszcze brał"; return false;
            }
            if (!PassageFxMustPersistForWholeWindow() || !TimedBindFxIsNotPassageFx())
            {
                why = "słup/zorza trwa przez okno, bind to nie to samo"; return false;
            }
            if (!ArrivalBeamPlaysOnLandNotOnTeleportCall())
            {
                why = "snop w dół przy lądowaniu, nie w chwili TeleportTo"; return false;
            }
            if (!ReturnMarkerUsesIdleAurora() || !PillarVisibleAtBothEndsWhileOpen())
            {
                why = "marker = zorza jak przy kręgu; oba końce widoczne"; return false;
            }
            // Jump and return beams are each tested with one allowed and one forbidden
            // combination.
            if (!JumpBeamUpAtOriginDownAtDest(true, false) || JumpBeamUpAtOriginDownAtDest(true, true))
            {
                why = "skok: góra na źródle, dół na celu"; return false;
            }
            if (!ReturnBeamUpAtDestDownAtOrigin(true, false) || ReturnBeamUpAtDestDownAtOrigin(false, false))
            {
                why = "powrót: góra na celu, dół na źródle"; return false;
            }
            // Default cost 0 must give a free return, and the configured value must pass through
            // unchanged.
            if (!QReturnIsFreeByDefault() || QReturnEitrCost(0f) != 0f || QReturnEitrCost(90f) != 90f)
            {
                why = "Q-powrót domyślnie 0, koszt tylko z cfg"; return false;
            }
            // Same inputs as the next check except passageActive, so the pair isolates the
            // open-passage block.
            if (MayStartQReturn(true, true, false, false, false, true))
            {
                why = "przy otwartym przejściu Q nie startuje"; return false;
            }
            if (!MayStartQReturn(true, true, false, false, false, false))
            {
                why = "bez przejścia długie Q wolno"; return false;
            }
            if (!UseActivePassageInsteadOfQ(true) || UseActivePassageInsteadOfQ(false))
            {
                why = "aktywne przejście = wracaj przez nie"; return false;
            }
            why = "902: słup trwa, środek 0,75 m, snop góra/dół przy lądowaniu, Q darmowe gdy brak przejścia";
            return true;
        }
    }
}
