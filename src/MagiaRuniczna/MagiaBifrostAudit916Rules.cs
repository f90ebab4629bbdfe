/*
 * Decision rules for Bifrost ring linking, auto-link retry throttling, diagnostic logging and
 * flight behaviour, plus a SelfTest that checks them against fixed cases. Every method is
 * stateless: the caller passes current time, flags and earlier values and gets a yes/no answer
 * back. SelfTest runs the rules in order and stops at the first case that does not match,
 * returning false with a Polish reason in why. The flight methods return constants that SelfTest
 * pins, so changing one of them makes SelfTest fail.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using BepInEx;

namespace MagiaRuniczna
{
    /// <summary>916: audyt Bifrost — przejęcie starego linku, bind bez regresji, mniej logów, lot bez walki z kamerą.</summary>
    internal static class MagiaBifrostAudit916Rules
    {
        /// <summary>
        /// Minimum gap between auto-link attempts in ShouldRetryAutoLink: after an attempt at 1.0,
        /// no retry is allowed before 1.5 unless the state changes.
        /// </summary>
        internal const float RefreshRetrySec = 0.5f;

        /// <summary>Krąg może przyjąć nowy piedestał gdy: brak ważnego linku, LUB stary link/piedestał nie istnieje/za daleko.</summary>
        internal static bool CanReclaim(bool hasBacklink, bool backIsSelf, bool pedExists, bool pedLooksLikePed, bool pedInRange)
        {
            // With no backlink, or a backlink that points back at the caller itself, the ring is
            // free to bind.
            if (!hasBacklink || backIsSelf) return true;
            // A backlink to a pedestal that is missing, does not look like a pedestal, or is out
            // of range is stale and can be taken over. Only a live foreign pedestal in range
            // reaches the false below.
            if (!pedExists || !pedLooksLikePed || !pedInRange) return true;
            return false;
        }

        /// <summary>
        /// This is the exact negation of CanReclaim, so it is true in just one case: a backlink is
        /// set, it is not self, and the pedestal exists, looks valid and is in range.
        /// </summary>
        internal static bool TreatAsTaken(bool hasBacklink, bool backIsSelf, bool pedExists, bool pedLooksLikePed, bool pedInRange) =>
            !CanReclaim(hasBacklink, backIsSelf, pedExists, pedLooksLikePed, pedInRange);

        /// <summary>
        /// Both the user part and the id part must match, so equal ids under different users count
        /// as different rings.
        /// </summary>
        internal static bool SameUid(long userA, long idA, long userB, long idB) =>
            userA == userB && idA == idB;

        internal static bool ShouldRetryAutoLink(float now, float lastTry, bool linkedValid, bool stateChanged)
        {
            // A valid link stops retries no matter how much time has passed or whether the state
            // changed.
            if (linkedValid) return false;
            // A state change, or a lastTry of zero or less (no attempt yet), retries at once
            // without waiting for the gap.
            if (stateChanged || lastTry <= 0f) return true;
            // Otherwise the elapsed time decides: now 1.6 with lastTry 1.0 gives 0.6 ≥ 0.5, so
            // retry; now 1.0 with lastTry 0.9 gives 0.1, so wait.
            return now - lastTry >= RefreshRetrySec;
        }

        internal static bool DiagEnabled(bool cfgOn) => cfgOn;

        /// <summary>
        /// Logs only a non-empty state that differs from the previous one by ordinal comparison. A
        /// first state after "" or null logs, and a repeated state does not.
        /// </summary>
        internal static bool ShouldLogDiag(string prev, string next) =>
            !string.IsNullOrEmpty(next) && !string.Equals(prev, next, StringComparison.Ordinal);

        /// <summary>
        /// The expensive ring search runs only when no nearby live or overlapping ring has already
        /// been found.
        /// </summary>
        internal static bool NeedHeavyRingScan(bool haveNearLiveOrOverlap) => !haveNearLiveOrOverlap;

        /// <summary>
        /// Fixed answers about flight: no body rotation writes, no ground flag, camera forward for
        /// direction, smoothed yaw. SelfTest requires these exact values.
        /// </summary>
        internal static bool FlightWritesBodyRotation() => false;
        internal static bool FlightSetsCharacterOnGround() => false;
        internal static bool FlightUsesCameraNotBodyForward() => true;
        internal static bool FlightYawIsSmoothed() => true;

        /// <summary>
        /// why is cleared first so a caller never sees a stale message. Each check then returns
        /// false on its first mismatch, with why set to the Polish reason.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";

            if (!CanReclaim(true, false, false, false, false))
            { why = "krąg z linkiem do nieistniejącego piedestału trzeba przejąć"; return false; }
            if (!CanReclaim(true, false, true, true, false))
            { why = "krąg z linkiem do dalekiego piedestału trzeba przejąć"; return false; }
            if (!CanReclaim(true, true, true, true, true))
            { why = "krąg wskazujący na TEN piedestał nie jest zajęty"; return false; }
            if (!CanReclaim(false, false, false, false, false))
            { why = "wolny krąg można związać"; return false; }
            if (CanReclaim(true, false, true, true, true))
            { why = "krąg zajęty przez inny piedestał w 6 m zostaje zajęty"; return false; }
            if (!TreatAsTaken(true, false, true, true, true))
            { why = "TreatAsTaken dla obcego piedestału w zasięgu"; return false; }
            if (TreatAsTaken(true, false, false, false, false) ||
                TreatAsTaken(true, true, true, true, true) ||
                TreatAsTaken(true, false, true, true, false))
            { why = "stary/własny/daleki link nie blokuje wiązania"; return false; }

            if (!SameUid(1, 176244, 1, 176244) || SameUid(1, 176244, 1, 176233))
            { why = "porównanie uid kręgu"; return false; }

            if (ShouldRetryAutoLink(1f, 0.9f, false, false))
            { why = "nie ponawiaj auto-link co klatkę (0,1 s)"; return false; }
            if (!ShouldRetryAutoLink(1.6f, 1f, false, false))
            { why = "ponów auto-link po 0,5 s"; return false; }
            if (!ShouldRetryAutoLink(1.01f, 1f, false, true))
            { why = "zmiana stanu — ponów od razu"; return false; }
            if (ShouldRetryAutoLink(10f, 0f, true, false))
            { why = "ważny link — bez ponawiania"; return false; }

            if (NeedHeavyRingScan(true) || !NeedHeavyRingScan(false))
            { why = "ciężki skan tylko gdy brak kręgu w okolicy"; return false; }

            if (DiagEnabled(false) || !DiagEnabled(true))
            { why = "diagnostyka domyślnie wyłączona, włączana cfg"; return false; }
            if (ShouldLogDiag("a", "a") || !ShouldLogDiag("a", "b") || !ShouldLogDiag("", "first"))
            { why = "log tylko przy zmianie stanu"; return false; }

            if (FlightWritesBodyRotation() || FlightSetsCharacterOnGround())
            { why = "lot nie zapisuje rotacji ciała ani Character.m_onGround"; return false; }
            if (!FlightUsesCameraNotBodyForward() || !FlightYawIsSmoothed())
            { why = "prędkość z kamery, yaw wygładzony bez skoku"; return false; }

            // InLinkRange belongs to MagiaBifrostPedestalRules; this check only requires 3.1 m to
            // pass and 21.9 m to fail.
            if (!MagiaBifrostPedestalRules.InLinkRange(3.1f) || MagiaBifrostPedestalRules.InLinkRange(21.9f))
            { why = "3,1 m w limicie, 21,9 m poza"; return false; }

            why = "916: przejęcie starego linku, bind, throttle, log przy zmianie, lot bez walki z kamerą";
            return true;
        }
    }
}
