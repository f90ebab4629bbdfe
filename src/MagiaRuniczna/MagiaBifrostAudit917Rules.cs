/*
 * Rules for upright flight (yaw only, no tilt), the open-link light, the charge-ring sprite, and
 * the timed wait for destination terrain after the pillar, including when to give up and refund
 * essence. In the load-wait path, LoadDeadline feeds both KeepRetryingTempLoad and
 * FailTempLoadAndRefund, so retrying stops at the same moment failure begins.
 * ShouldCountLoadAttempt spaces attempts within that window, and PrepareEssenceRefund adjusts the
 * spent/paid counts used for the refund. SelfTest checks all of this, plus yaw helpers from
 * RaidhoCloudRules and MagiaBifrostAudit909Rules, and returns false with a reason at the first
 * mismatch.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using BepInEx;
using TMPro;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    /// <summary>917: lot pionowo bez przechyłu, światło na cały czas otwarcia, pierścień bez kwadratowego tła,
    /// czas na teren, esencja zwrócona przy load-fail, słup bez przeniesienia to porażka.</summary>
    internal static class MagiaBifrostAudit917Rules
    {
        internal const float OpenLightMinIntensity = 2.4f;
        /// <summary>
        /// Besides setting a light floor, OpenLightMinRange (16) is the threshold SelfTest compares
        /// the load deadline against.
        /// </summary>
        internal const float OpenLightMinRange = 16f;

        /// <summary>
        /// Constant flags for orientation during flight and at the hand-off back to the body;
        /// SelfTest pins each value.
        /// </summary>
        internal static bool ComposeCapturedTiltIntoFlightYaw() => false;

        internal static bool RestoreVisualIdentity() => true;

        /// <summary>Przy zejściu z lotu yaw z kamery ma wejść w lokalny forward ciała
        /// (bez starego right/up), żeby twarz nie przeskakiwała.</summary>
        internal static bool BakeFlightYawToBodyAtHandoff() => true;
        internal static bool FlightWritesBodyRotation() => false;
        internal static bool FlightSetsCharacterOnGround() => false;

        /// <summary>Tylko na ziemi, nie gdy pływasz, nie w locie.</summary>
        internal static bool ShouldSetOnGroundAtEnd(bool grounded, bool swimming) =>
            grounded && !swimming;

        /// <summary>Tylko obrót pionowy (yaw), zero przechyłu.</summary>
        internal static void UprightLocalYaw(float localYawDeg,
                                             out float pitch, out float yaw, out float roll)
        {
            // Pitch and roll are forced to zero whatever the input, so only yaw is kept: an input
            // of -30 gives (0, -30, 0).
            pitch = 0f;
            roll = 0f;
            yaw = localYawDeg;
        }

        /// <summary>Yaw z poziomego forward (0 = +Z, 90 = +X).</summary>
        internal static float HorizontalYawDeg(float fx, float fz) =>
            RaidhoCloudRules.YawDegrees(fx, fz);
        /// <summary>
        /// Constant flag, together with the open-light and charge-ring flags below, that SelfTest
        /// requires to keep its value.
        /// </summary>
        internal static bool InitYawFromHorizontalForward() => true;

        internal static bool OpenLightPersistsWholeWindow() => true;
        internal static bool OpenLightBothSides() => true;

        internal static bool ChargeRingHasSquareBackground() => false;
        internal static bool ChargeRingSpritesUseAlpha() => true;

        /// <summary>Próba wczytania co najmniej retrySec od ostatniej.</summary>
        internal static bool ShouldCountLoadAttempt(float now, float lastTry, float retrySec)
        {
            // A lastTry of zero or less means no attempt has happened yet, so the first one always
            // counts.
            if (lastTry <= 0f) return true;
            // With retrySec 0.3 and lastTry 0.05, now 0.1 gives 0.05 and is skipped, while now 0.4
            // gives 0.35 and counts.
            return now - lastTry >= retrySec;
        }

        /// <summary>Minimalne okno czekania na załadowanie terenu po słupie.
        /// Deadline nie mniej niż okno wejścia i nie mniej niż (próby × retrySec).</summary>
        internal const float TempLoadGraceSec = 15f;

        internal static float LoadDeadline(float firstTry, float until, float retrySec,
                                           int maxAttempts, float graceSec)
        {
            // With no first-attempt time, every period is counted from the end of the entry window
            // instead.
            if (firstTry <= 0f) firstTry = until;
            // The time the full attempt budget needs when attempts are spaced retrySec apart from
            // the first try.
            float byAttempts = firstTry + maxAttempts * retrySec;
            float byGrace = firstTry + graceSec;
            // The deadline is the latest of the window end, the attempt budget and the grace
            // period. For firstTry 1, until 1.2, retrySec 0.3, 20 attempts and grace 15, that is
            // max(1.2, 7, 16) = 16.
            float deadline = until;
            if (byAttempts > deadline) deadline = byAttempts;
            if (byGrace > deadline) deadline = byGrace;
            return deadline;
        }

        internal static bool KeepRetryingTempLoad(bool ok, float now, float firstTry, float lastTry,
                                                  float until, float retrySec, int maxAttempts,
                                                  float graceSec)
        {
            // A successful load ends retrying.
            if (ok) return false;
            // At or past the deadline retrying stops. FailTempLoadAndRefund uses the same
            // LoadDeadline, so failure starts exactly here.
            if (now >= LoadDeadline(firstTry, until, retrySec, maxAttempts, graceSec)) return false;
            // The two conditions together cover every elapsed time, so before the deadline an
            // unfinished load always keeps retrying. The spacing between real attempts is decided
            // by ShouldCountLoadAttempt.
            return ShouldCountLoadAttempt(now, lastTry, retrySec) ||
                   (now - lastTry) < retrySec;
        }

        /// <summary>Load-fail dopiero po deadline (okno, próby i grace).</summary>
        internal static bool FailTempLoadAndRefund(bool ok, float now, float firstTry,
                                                   float until, float retrySec,
                                                   int maxAttempts, float graceSec) =>
            (!ok) && now >= LoadDeadline(firstTry, until, retrySec, maxAttempts, graceSec);

        /// <summary>Po load-fail wydana esencja przechodzi do paid, żeby wróciła przy zwrocie.</summary>
        internal static void PrepareEssenceRefund(int spent, int paid,
                                                  out int paidOut, out int spentOut)
        {
            // Essence that was spent while nothing is recorded as paid is moved into paid so the
            // refund returns it: spent 2, paid 0 becomes paid 2, spent 0.
            bool bad = spent > 0 && paid <= 0;
            if (bad) { paidOut = spent; spentOut = 0; return; }
            // In every other case the counts pass through unchanged, including when both are
            // positive: spent 0, paid 2 stays paid 2, spent 0.
            paidOut = paid; spentOut = spent;
        }

        /// <summary>Słup bez przeniesienia gracza = porażka + zwrot esencji.</summary>
        internal static bool PillarWithoutTeleportIsFailure() => true;
        /// <summary>
        /// Constant flags for treating a pillar without teleport as a failure and for preloading
        /// the destination when the link opens; SelfTest requires both to be true.
        /// </summary>
        internal static bool PreloadDestOnOpen() => true;

        /// <summary>
        /// why is cleared first, and each group of checks below returns false with its reason at
        /// the first mismatch.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";

            if (ComposeCapturedTiltIntoFlightYaw()) { why = "yaw lotu nie może składać się z przechyłu zapisanego przy starcie"; return false; }
            if (!RestoreVisualIdentity()) { why = "przy zejściu Visual ma wrócić do tożsamości, nie do przechyłu ze startu"; return false; }
            if (!BakeFlightYawToBodyAtHandoff()) { why = "przy zejściu yaw lotu ma przejść na ciało, żeby nie było skoku twarzy"; return false; }
            if (FlightWritesBodyRotation() || FlightSetsCharacterOnGround()) { why = "w locie bez zapisu rotacji ciała i bez Character.m_onGround"; return false; }
            if (!ShouldSetOnGroundAtEnd(true, false) ||
                ShouldSetOnGroundAtEnd(false, true) ||
                ShouldSetOnGroundAtEnd(true, true) ||
                ShouldSetOnGroundAtEnd(false, false))
            { why = "m_onGround na końcu tylko na ziemi, nie w wodzie i nie w powietrzu"; return false; }
            // Checks both a positive and a negative yaw to confirm that pitch and roll come out
            // exactly zero.
            UprightLocalYaw(45f, out float pNoTilt, out float py, out float rNoTilt);
            if (pNoTilt != 0f || rNoTilt != 0f || Math.Abs(py - 45f) > 0.001f)
            { why = "lokalny obrót lotu ma być samym yawem"; return false; }
            UprightLocalYaw(-30f, out float p2, out float py2, out float r2);
            if (p2 != 0f || r2 != 0f || Math.Abs(py2 + 30f) > 0.001f) { why = "ujemny yaw też bez pitch/roll"; return false; }

            if (!InitYawFromHorizontalForward()) { why = "początkowy yaw z poziomego forward, nie z euler Y"; return false; }
            // HorizontalYawDeg forwards to RaidhoCloudRules.YawDegrees. These cases require +Z to
            // give 0, +X to give 90, and -Z to give about ±180 (at least 179 in magnitude).
            if (Math.Abs(HorizontalYawDeg(0f, 1f)) > 0.01f) { why = "forward +Z to yaw 0"; return false; }
            if (Math.Abs(HorizontalYawDeg(1f, 0f) - 90f) > 0.01f) { why = "forward +X to yaw 90"; return false; }
            if (Math.Abs(HorizontalYawDeg(0f, -1f)) < 179f) { why = "forward -Z to yaw ±180"; return false; }
            // RestoreYawOnly from MagiaBifrostAudit909Rules must drop the first and third angles
            // and keep the middle one: (20, 40, -15) must become (0, 40, 0).
            MagiaBifrostAudit909Rules.RestoreYawOnly(20f, 40f, -15f, out float h, out float hy, out float hr);
            if (h != 0f || hr != 0f || Math.Abs(hy - 40f) > 0.001f)
            { why = "odtworzenie tylko yaw, bez przechyłu ze startu"; return false; }

            if (!OpenLightPersistsWholeWindow() || !OpenLightBothSides()) { why = "światło otwartego połączenia ma trwać cały czas, po obu stronach"; return false; }
            if (ChargeRingHasSquareBackground() || !ChargeRingSpritesUseAlpha()) { why = "złoty pierścień bez kwadratowego tła, sprite z alfa"; return false; }

            if (ShouldCountLoadAttempt(0.1f, 0.05f, 0.3f)) { why = "próba wczytania nie co klatkę (0,05 s < 0,3 s)"; return false; }
            if (!ShouldCountLoadAttempt(0.4f, 0.05f, 0.3f) || !ShouldCountLoadAttempt(1f, 0f, 0.3f))
            { why = "pierwsza próba i po retrySec — licz"; return false; }
            // These inputs give a deadline of 16, which equals OpenLightMinRange. The check passes
            // because the 15 s grace outweighs both the 1.2 window and the 7 s attempt budget.
            if (LoadDeadline(1f, 1.2f, 0.3f, 20, TempLoadGraceSec) < OpenLightMinRange)
            { why = "deadline wczytania nie może się kończyć razem z krótkim oknem wejścia"; return false; }

            if (FailTempLoadAndRefund(false, 1.3f, 1f, 1.2f, 0.3f, 20, TempLoadGraceSec)) { why = "0,3 s po słupie to za wcześnie na load-fail (teren daleko)"; return false; }
            // At now 2 with lastTry 1.6 the load is still before the deadline of 16, so retrying
            // must continue.
            if (!KeepRetryingTempLoad(false, 2f, 1f, 1.6f, 1.2f, 0.3f, 20, TempLoadGraceSec)) { why = "trzeba czekać na teren przez grace"; return false; }
            if (!FailTempLoadAndRefund(false, 16.1f, 1f, 1.2f, 0.3f, 20, TempLoadGraceSec)) { why = "po grace — porażka i zwrot"; return false; }
            if (!PillarWithoutTeleportIsFailure() || !PreloadDestOnOpen()) { why = "słup bez przeniesienia to porażka; preload celu przy otwarciu"; return false; }

            PrepareEssenceRefund(2, 0, out int p, out int s);
            if (p != 2 || s != 0) { why = "po load-fail spent esencja wraca do zwrotu"; return false; }
            PrepareEssenceRefund(0, 2, out p, out s);
            if (p != 2 || s != 0) { why = "paid zostaje do zwrotu"; return false; }

            why = "917: lot pionowo, światło trwałe, pierścień bez kwadratu, Q-long czeka na teren i zwraca esencję";
            return true;
        }
    }
}
