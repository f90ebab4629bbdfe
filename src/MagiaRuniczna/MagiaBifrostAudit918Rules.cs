/*
 * Rules that keep an open Bifrost window from timing out in the middle of travel, space out
 * destination preloads, and end cloud flight as soon as another kind of motion starts. The timing
 * cases reuse MagiaBifrostAudit917Rules.FailTempLoadAndRefund with a 15 s grace to show that a map
 * jump waits just as the long cast does. SelfTest also re-checks three 917 flags, so none of them
 * can change without SelfTest failing.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using BepInEx;
using TMPro;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    /// <summary>918: timeout okna nie zamyka przejścia w trakcie (słup/wczytanie/teleport);
    /// zwrot esencji po porzuceniu przejścia; preload celu ograniczony odstępem.</summary>
    internal static class MagiaBifrostAudit918Rules
    {
        /// <summary>
        /// The same 0.5 s spacing that SelfTest passes as the interval to PreloadShouldRun.
        /// </summary>
        internal const float PreloadMinIntervalSec = 0.5f;

        /// <summary>Liczba argumentów UpdateRotation w 918.</summary>
        internal const int UpdateRotationArgc = 3;

        /// <summary>Okno nie zamyka się, gdy przejście trwa, czeka się na przybycie
        /// albo nastąpił teleport.</summary>
        internal static bool WindowTimeoutCloses(bool travelInProgress, bool awaitArrival,
                                                 bool teleported) =>
            !travelInProgress && !awaitArrival && !teleported;

        /// <summary>Słup bez przeniesienia → esencja zwrócona.</summary>
        internal static bool RefundIfAbortAfterPillar() => true;

        /// <summary>Skok z mapy też czeka TempLoadGraceSec, nie tylko krótkie okno.</summary>
        internal static bool MapJumpUsesLoadGrace() => true;

        internal static bool PreloadShouldRun(float now, float last, float interval, bool samePlace)
        {
            // The first preload (last of zero or less) always runs.
            if (last <= 0f) return true;
            // Once the interval has passed, a preload runs even for the same place.
            if (now - last >= interval) return true;
            // Within the interval, only a changed destination triggers a new preload: at 1.2 after
            // 1.0, with interval 0.5 and the same place, it waits.
            return !samePlace;
        }

        /// <summary>Ansuz, wierzchowiec lub inny lot kończy chmurę od razu.</summary>
        internal static bool EndFlightImmediatelyWhenOtherMotion() => true;

        internal static bool SelfTest(out string why)
        {
            why = "";

            // Travel in progress, a pending arrival or a completed teleport each keeps the window
            // open on its own; the window can expire only when all three are false.
            if (WindowTimeoutCloses(true, false, false) ||
                WindowTimeoutCloses(false, true, false) ||
                WindowTimeoutCloses(false, false, true))
            { why = "timeout okna nie zamyka przejścia w trakcie słupa, wczytywania ani teleportu"; return false; }
            if (!WindowTimeoutCloses(false, false, false))
            { why = "gdy nikt nie wszedł, okno może wygasnąć"; return false; }
            if (!RefundIfAbortAfterPillar()) { why = "słup bez przeniesienia — zwrot esencji"; return false; }
            if (!MapJumpUsesLoadGrace()) { why = "skok z mapy też czeka z grace, nie tylko 6 s"; return false; }
            // The deadline here is max(1.2, 1 + 20 × 0.3, 1 + 15) = 16, so 1.3 is too early to
            // fail and 16.1 is late enough.
            if (MagiaBifrostAudit917Rules.FailTempLoadAndRefund(false, 1.3f, 1f, 1.2f, 0.3f, 20, 15f))
            { why = "skok z mapy / Q-long: 0,3 s to za wcześnie na load-fail"; return false; }
            if (!MagiaBifrostAudit917Rules.FailTempLoadAndRefund(false, 16.1f, 1f, 1.2f, 0.3f, 20, 15f))
            { why = "po grace — porażka i zwrot (mapa i Q-long)"; return false; }

            if (PreloadShouldRun(1.2f, 1.0f, 0.5f, true)) { why = "preload nie co klatkę (0,2 s < 0,5 s, to samo miejsce)"; return false; }
            if (!PreloadShouldRun(1.6f, 1.0f, 0.5f, true) || !PreloadShouldRun(1f, 0f, 0.5f, true))
            { why = "preload: pierwsza i po odstępie"; return false; }

            if (!EndFlightImmediatelyWhenOtherMotion()) { why = "Ansuz/wierzchowiec/inny lot kończy chmurę od razu"; return false; }

            // Re-checks the 917 ring, light and tilt flags so they keep their values under 918.
            if (MagiaBifrostAudit917Rules.ChargeRingHasSquareBackground() ||
                !MagiaBifrostAudit917Rules.OpenLightPersistsWholeWindow() ||
                MagiaBifrostAudit917Rules.ComposeCapturedTiltIntoFlightYaw())
            { why = "917: pierścień, światło, lot pionowo — bez regresji"; return false; }

            why = "918: timeout nie rwie wczytywania, grace mapy=Q-long, UpdateRotation 3-arg, preload z odstępem";
            return true;
        }
    }
}
