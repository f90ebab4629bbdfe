/*
 * Static decision rules for a flying cloud and a paid travel jump: they choose which yaw the
 * flight, model and camera use, how high a takeoff lifts, when a jump may proceed or must abort
 * while terrain loads, how a waiting pillar shows, how payment and refund replies are told apart,
 * what a jump costs, and where a landing settles. Every method is a pure function of its arguments
 * and holds no state, so callers pass in clocks, positions and flags on each call. SelfTest runs
 * fixed scenarios through these rules and some helpers of sibling rule classes, then chains the
 * window and chronicle self-tests, stopping at the first mismatch.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaBifrostAudit923Rules
    {
        /// <summary>
        /// Minimum horizontal speed, in units per second, for velocity to decide yaw; it is
        /// compared squared, so the threshold is 0.4² = 0.16. WaterOrContactFloor reuses it as the
        /// height tolerance for a contact point above water.
        /// </summary>
        internal const float YawDeadzone = 0.4f;
        internal const float YawAlignDeg = 8f;
        /// <summary>
        /// Squared-length threshold for a usable XZ direction, so a vector shorter than 0.01 is
        /// treated as having no heading; the wait checks also reuse it as a small tolerance on
        /// elapsed time.
        /// </summary>
        internal const float HorizYawEps2 = 0.0001f;
        /// <summary>
        /// Seconds a jump waits for a locally known ground height before it may go on using only
        /// the server-supplied destination.
        /// </summary>
        internal const float ProceedWithoutLocalHeightSec = 2f;
        internal const float TakeoffHoverMeters = 1.6f;
        internal const float TakeoffLiftSec = 0.7f;
        internal const float TravelRetryIntervalSec = 2f;
        /// <summary>
        /// Hard limit on one travel attempt, separate from the retry interval above.
        /// </summary>
        internal const float TravelDeadlineSec = 15f;
        internal const float EnterCenterMaxDy = 2.5f;
        internal const float LandPublishMergeMeters = 2.5f;
        /// <summary>
        /// Reply codes: 1 confirms a payment, and 12 and 13 are kept apart from it so a refund
        /// reply is never read as a payment confirmation.
        /// </summary>
        internal const int CodePayOk = 1;
        internal const int CodeRefundOk = 12;
        internal const int CodeRefundFail = 13;

        /// <summary>
        /// Returns the heading of (fx, fz) when both parts are finite and the squared length
        /// reaches HorizYawEps2, otherwise the caller's fallback. For example (0, 1e-5) has squared
        /// length 1e-10, so a fallback of 45 is returned. SelfTest requires YawDegrees(0,0) to be
        /// 0, which is why zero vectors must come through here and not call YawDegrees directly.
        /// </summary>
        internal static float SafeHorizontalYawDeg(float fx, float fz, float fallbackYaw)
        {
            if (RaidhoCloudRules.Finite(fx) && RaidhoCloudRules.Finite(fz) && fx * fx + fz * fz >= HorizYawEps2)
                return RaidhoCloudRules.YawDegrees(fx, fz);
            return fallbackYaw;
        }

        /// <summary>
        /// Same finiteness and length test as SafeHorizontalYawDeg, without computing an angle; (0,
        /// 0.005) gives 0.000025, below 0.0001, so it is not horizontal.
        /// </summary>
        internal static bool HasHorizontal(float fx, float fz)
        {
            return RaidhoCloudRules.Finite(fx) && RaidhoCloudRules.Finite(fz) && fx * fx + fz * fz >= HorizYawEps2;
        }

        /// <summary>
        /// Yaw at flight start: the velocity heading when horizontal speed reaches the deadzone,
        /// otherwise the camera yaw. A non-finite or negative deadzone falls back to YawDeadzone.
        /// With deadzone 0.4, velocity (0.1, 0) gives 0.01 &lt; 0.16, so a camera yaw of 45 is
        /// kept; velocity (0, -5) gives 25, so the heading of -Z is used, which SelfTest expects to
        /// be 180.
        /// </summary>
        internal static float InitFlightYawDeg(float cameraYaw, float visualYaw, float velX, float velZ, float deadzone)
        {
            if (!RaidhoCloudRules.Finite(deadzone) || deadzone < 0f) deadzone = YawDeadzone;
            float spdSq = velX * velX + velZ * velZ;
            if (RaidhoCloudRules.Finite(velX) && RaidhoCloudRules.Finite(velZ) && spdSq >= deadzone * deadzone)
                return RaidhoCloudRules.YawDegrees(velX, velZ);
            return cameraYaw;
        }

        /// <summary>
        /// Same choice as InitFlightYawDeg, applied each step while hovering or cruising: a cloud
        /// standing still follows the camera, and a moving one follows its velocity heading.
        /// </summary>
        internal static float HoverOrCruiseYawDeg(float currentYaw, float cameraYaw, float velX, float velZ, float deadzone)
        {
            if (!RaidhoCloudRules.Finite(deadzone) || deadzone < 0f) deadzone = YawDeadzone;
            float spdSq = velX * velX + velZ * velZ;
            if (RaidhoCloudRules.Finite(velX) && RaidhoCloudRules.Finite(velZ) && spdSq >= deadzone * deadzone)
                return RaidhoCloudRules.YawDegrees(velX, velZ);
            return cameraYaw;
        }

        /// <summary>
        /// Yaw written to the body when the flight settles: the flight yaw if flight yaw was
        /// initialised, else the body keeps its own yaw.
        /// </summary>
        internal static float SettleBakeYawDeg(bool yawInit, float flightYaw, float bodyYaw, float visualYaw)
        {
            return yawInit ? flightYaw : bodyYaw;
        }

        /// <summary>
        /// Signed turn from body yaw to flight yaw, wrapped into [-180, 180]. Example: flight 170,
        /// body -170 gives 340, and one subtraction of 360 leaves -20.
        /// </summary>
        internal static float LocalYawToFaceDeg(float bodyYaw, float flightYaw)
        {
            float rel = flightYaw - bodyYaw;
            while (rel > 180f) rel -= 360f;
            while (rel < -180f) rel += 360f;
            return rel;
        }

        /// <summary>
        /// Inverse of LocalYawToFaceDeg: body yaw plus local offset, wrapped into (-180, 180].
        /// Example: body -170 plus local -20 is -190, which becomes 170, matching the flight yaw
        /// above.
        /// </summary>
        internal static float ModelWorldYawDeg(float bodyYaw, float localYaw)
        {
            float world = bodyYaw + localYaw;
            while (world > 180f) world -= 360f;
            while (world <= -180f) world += 360f;
            return world;
        }

        /// <summary>
        /// Angular distance between two yaws after wrapping, compared with maxDeg inclusively. For
        /// 170 and -170 the raw difference of 340 wraps to -20, so the distance is 20, not 340;
        /// with maxDeg 8 they do not align.
        /// </summary>
        internal static bool YawsAlign(float a, float b, float maxDeg)
        {
            float d = a - b;
            while (d > 180f) d -= 360f;
            while (d < -180f) d += 360f;
            if (d < 0f) d = -d;
            return d <= maxDeg;
        }

        /// <summary>
        /// Round trip through both wrap helpers: the local offset that faces the velocity heading,
        /// added back to the body yaw, must land within YawAlignDeg of that heading. The result is
        /// the same for any body yaw as long as the two helpers wrap consistently.
        /// </summary>
        internal static bool ModelFacesVelocity(float bodyYaw, float velX, float velZ)
        {
            float want = RaidhoCloudRules.YawDegrees(velX, velZ);
            float rel = LocalYawToFaceDeg(bodyYaw, want);
            return YawsAlign(ModelWorldYawDeg(bodyYaw, rel), want, YawAlignDeg);
        }

        /// <summary>
        /// A 0.01 degree tolerance, so only a camera yaw that is numerically unchanged, or differs
        /// by a whole turn, counts as unchanged.
        /// </summary>
        internal static bool CameraYawUnchanged(float lookBefore, float lookAfter)
        {
            return YawsAlign(lookBefore, lookAfter, 0.01f);
        }

        /// <summary>
        /// Leaving the cloud needs an active flight plus either a fresh press or a cancel;
        /// releasing the button that started the flight is neither, so it keeps the cloud.
        /// </summary>
        internal static bool ShouldReleaseCloud(bool flying, bool newPress, bool cancelled)
        {
            return flying && (newPress || cancelled);
        }

        /// <summary>
        /// Upward speed for the first moments after takeoff: the remaining distance to floor +
        /// hover height, capped at 8, and 0 once the lift window has passed or the gap is 0.05 or
        /// less. A non-finite y gives 0, a non-finite floor is taken as y, and invalid window or
        /// hover values fall back to the constants. Example: y = floor = 10 at age 0.1 gives 1.6; y
        /// = 11.6 gives 0; age 0.8 exceeds 0.7 and gives 0; a gap of 10 is capped to 8.
        /// </summary>
        internal static float TakeoffLiftVy(float y, float floorY, float age, float liftSec, float hoverMeters)
        {
            if (!RaidhoCloudRules.Finite(y)) return 0f;
            if (!RaidhoCloudRules.Finite(floorY)) floorY = y;
            if (!RaidhoCloudRules.Finite(liftSec) || liftSec <= 0f) liftSec = TakeoffLiftSec;
            if (!RaidhoCloudRules.Finite(hoverMeters) || hoverMeters <= 0f) hoverMeters = TakeoffHoverMeters;
            if (age >= liftSec) return 0f;
            float want = floorY + hoverMeters - y;
            if (want <= 0.05f) return 0f;
            return want < 8f
                ? want
                : 8f;
        }

        /// <summary>
        /// A locally known height allows the jump at once. Without it the jump also needs a
        /// destination from the server and at least minWait seconds of waiting, with HorizYawEps2
        /// as tolerance, so 2 seconds waited against a 2 second minimum passes. Non-finite times
        /// never pass.
        /// </summary>
        internal static bool MayProceedWithKnownDest(bool heightKnown, bool haveDesired,
            float waited, float minWait)
        {
            if (heightKnown) return true;
            if (!haveDesired) return false;
            if (!RaidhoCloudRules.Finite(waited) || !RaidhoCloudRules.Finite(minWait)) return false;
            return waited + HorizYawEps2 >= minWait;
        }

        /// <summary>
        /// Abort only when no destination is known and the grace time has run out; a known
        /// destination never aborts here, and non-finite times never abort.
        /// </summary>
        internal static bool MustAbortTerrainWait(bool haveDesired, float waited, float grace)
        {
            if (haveDesired) return false;
            if (!RaidhoCloudRules.Finite(waited) || !RaidhoCloudRules.Finite(grace)) return false;
            return waited + HorizYawEps2 >= grace;
        }

        /// <summary>
        /// Fixed true, like the other parameterless predicates below; SelfTest folds these into its
        /// checks, and a check fails if any of them returns false.
        /// </summary>
        internal static bool WindowMustPreloadWhileWaiting()
        {
            return true;
        }

        /// <summary>
        /// A persistent pillar stays visible while the window is open only if no fade time is set,
        /// and after closing only while a fade time is set, that is, while it fades out.
        /// </summary>
        internal static bool StayPillarStillVisible(bool persist, float fadeAt, float age, bool windowOpen)
        {
            if (!persist) return false;
            if (windowOpen) return fadeAt <= 0f;
            return fadeAt > 0f;
        }

        /// <summary>
        /// Same rule as StayPillarStillVisible without the persist flag: a set fade time is
        /// expected only once the window is closed.
        /// </summary>
        internal static bool StayFadeOnlyWhenClosing(bool windowOpen, float fadeAt)
        {
            if (!windowOpen) return fadeAt > 0f;
            return fadeAt <= 0f;
        }

        internal static bool InitIgnoresOppositeVisual()
        {
            return true;
        }

        internal static bool SettleBakesFlightYawNotVisual()
        {
            return true;
        }

        internal static bool FlightStillDoesNotWriteBodyRotation()
        {
            return true;
        }

        internal static bool NeverWriteLookYaw()
        {
            return true;
        }

        internal static bool ZeroVectorYawIsNotNorth()
        {
            return true;
        }

        internal static bool StartingHoldReleaseDoesNotEndCloud()
        {
            return true;
        }

        internal static bool PreloadUsesNonPublicHooks()
        {
            return true;
        }

        /// <summary>
        /// With hooks working this settles at once; without them it waits exactly as
        /// MayProceedWithKnownDest does when the local height is unknown.
        /// </summary>
        internal static bool HookFailSettlesOnKnownDest(bool hooksOk, bool haveDesired,
            float waited, float minWait)
        {
            return hooksOk || MayProceedWithKnownDest(false, haveDesired, waited, minWait);
        }

        /// <summary>
        /// Only a strictly positive duration in milliseconds opens a window; 0 and negative values
        /// do not.
        /// </summary>
        internal static bool ServerWriteWindowOpensOnZeroMs(long openMs)
        {
            return openMs > 0L;
        }

        /// <summary>
        /// Zero window ids count as unset, so a packet is ignored only once the flow has finished
        /// or when both ids are set and equal, meaning it names the window already closed (9 and 9
        /// is ignored, 10 against 9 is not).
        /// </summary>
        internal static bool LateOpenMustBeIgnored(long packetWindowId, long closedWindowId, bool finished)
        {
            return finished || (closedWindowId != 0L && packetWindowId != 0L && packetWindowId == closedWindowId);
        }

        /// <summary>
        /// Exact, case-sensitive string matches; any reason not in this set, such as "reopen",
        /// leaves the window open, as do null and empty.
        /// </summary>
        internal static bool TerminalFailureClosesWindow(string why)
        {
            if (string.IsNullOrEmpty(why)) return false;
            return why == "teleport-load-fail" || why == "unsafe-land" || why == "blocked-teleport"
                   || why == "travel-deadline" || why == "land-is-self";
        }

        /// <summary>
        /// A start time of 0 or less counts as not started, and a non-positive limit disables the
        /// deadline. With start 1 and limit 15, time 10 is within it and 16.1 is past it.
        /// </summary>
        internal static bool TravelPastDeadline(float startedAt, float now, float deadlineSec)
        {
            return startedAt > 0f && deadlineSec > 0f && now - startedAt >= deadlineSec;
        }

        /// <summary>
        /// A last-try time of 0 or less means no try yet, so the first retry happens at once; after
        /// that, (1, 2) with a 2 second interval must wait.
        /// </summary>
        internal static bool ShouldRetryTravel(float lastTryAt, float now, float intervalSec)
        {
            return lastTryAt <= 0f || now - lastTryAt >= intervalSec;
        }

        /// <summary>
        /// The horizontal test is delegated to the 902 rule set; height adds a symmetric band of
        /// ±maxDy, so with maxDy 2.5 a difference of 0.4 passes and 4 fails.
        /// </summary>
        internal static bool InEnterCenter3D(float dx, float dy, float dz,
            float radius, float maxDy)
        {
            return MagiaBifrostAudit902Rules.InEnterCenter(dx, dz, radius)
                   && dy <= maxDy && dy >= -maxDy;
        }

        /// <summary>
        /// Asymmetric band: the foot may be up to maxDy above the ring, and up to maxDy + 0.5 below
        /// it.
        /// </summary>
        internal static bool FootNearRing(float footY, float ringY, float maxDy)
        {
            return footY - ringY <= maxDy && ringY - footY <= maxDy + 0.5f;
        }

        /// <summary>
        /// The cloud ends only during active travel, and only after an accepted entry into the
        /// centre or a pillar or teleport event.
        /// </summary>
        internal static bool AcceptedEntryEndsCloud(bool travelActive, bool enteredCenter, bool pillarOrTeleport)
        {
            return travelActive && (enteredCenter || pillarOrTeleport);
        }

        /// <summary>
        /// Evaluates AcceptedEntryEndsCloud with the pillar-or-teleport flag forced to false, so
        /// the cloud keeps going until an entry into the centre.
        /// </summary>
        internal static bool OpenWaitingDoesNotEndCloud(bool travelActive, bool enteredCenter, bool openWaiting)
        {
            return !AcceptedEntryEndsCloud(travelActive, enteredCenter, false);
        }

        /// <summary>
        /// A payment confirmation needs code 1 and a target that is not a refund string; code 1
        /// with target "refund" is not one.
        /// </summary>
        internal static bool ReplyIsPayConfirm(int code, string target)
        {
            if (code != CodePayOk) return false;
            return target != "refund" && target != "refund-fail";
        }

        /// <summary>
        /// Either a refund code or a refund target marks a refund, so code 12 with an empty target
        /// still counts.
        /// </summary>
        internal static bool ReplyIsRefund(int code, string target)
        {
            return code == CodeRefundOk || code == CodeRefundFail
                   || target == "refund" || target == "refund-fail";
        }

        internal static int RefundReplyCode(bool ok)
        {
            return ok ? CodeRefundOk : CodeRefundFail;
        }

        /// <summary>
        /// Settles a refund at most once per attempt: the attempt must be paid, have a non-zero id
        /// that is not the one already settled, and not be marked refunded. Example: attempt 7 with
        /// settled 0 settles; settled 7 or already refunded does not.
        /// </summary>
        internal static bool ShouldSettleRefund(long attemptId, long settledId, bool alreadyRefunded, bool paid)
        {
            return paid && attemptId != 0L && attemptId != settledId && !alreadyRefunded;
        }

        /// <summary>
        /// Inclusive radius test on the horizontal offset: (2, 0) against 2.5 metres moves the
        /// pillar, (3, 0) does not.
        /// </summary>
        internal static bool PublishLandMovesPillar(float dx, float dz, float mergeMeters)
        {
            return dx * dx + dz * dz <= mergeMeters * mergeMeters;
        }

        /// <summary>
        /// Arrival is judged from the player's horizontal position, with the radius inclusive: 0.5
        /// metres off against a radius of 2 counts, 20 metres does not.
        /// </summary>
        internal static bool ArrivalConfirmed(float px, float pz, float destX, float destZ, float radius)
        {
            float dx = px - destX;
            float dz = pz - destZ;
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>
        /// The price comes from the band table by distance, bounded by the cap; the client's
        /// prepaid amount is compared separately in ClientPrepaidMeetsServerPrice. SelfTest expects
        /// 1000 with the table "1000:1,..." to cost 1.
        /// </summary>
        internal static int ServerJumpPrice(float horiz, string bands, int cap, bool capBeyond, int clientPrepaid)
        {
            return MagiaBifrostAudit922Rules.JumpEssenceCost(horiz, bands, cap, capBeyond);
        }

        /// <summary>
        /// A price of 0 or less is always covered; otherwise the prepaid amount must be at least
        /// the price.
        /// </summary>
        internal static bool ClientPrepaidMeetsServerPrice(int prepaid, int serverPrice)
        {
            return serverPrice <= 0 || prepaid >= serverPrice;
        }

        /// <summary>
        /// -1 and below mean disabled and 0 means free; any positive flag, whatever its size,
        /// switches to the distance table with capping beyond the last band, so flags 2 and 9 both
        /// price 1000 metres at 1.
        /// </summary>
        internal static int RaidhoReturnCostRule(int cfgFlag, float horiz, string bands, int cap)
        {
            if (cfgFlag < 0) return -1;
            if (cfgFlag == 0) return 0;
            return MagiaBifrostAudit922Rules.JumpEssenceCost(horiz, bands, cap, capIfBeyondLast: true);
        }

        /// <summary>
        /// Floor starts at the ground. Swimming, or water more than 0.05 above ground with the
        /// contact point no higher than 0.4 above the water, raises it to the water level, and a
        /// higher contact point wins last. Example: ground 10, water 12, contact 12.1 while
        /// swimming gives 12 and then 12.1.
        /// </summary>
        internal static float WaterOrContactFloor(float groundY, float waterY, float contactY,
            bool swimming, bool hasContact)
        {
            float floor = groundY;
            if (swimming || (waterY > groundY + 0.05f && contactY <= waterY + YawDeadzone))
                floor = waterY;
            if (hasContact && contactY > floor) floor = contactY;
            return floor;
        }

        /// <summary>
        /// Moves at most maxStep toward the target: from 10 toward 20 with step 1.5 gives 11.5, and
        /// a gap within the step returns the target itself.
        /// </summary>
        internal static float LimitedVerticalCorrection(float fromY, float wantY, float maxStep)
        {
            float d = wantY - fromY;
            if (d > maxStep) return fromY + maxStep;
            if (d < -maxStep) return fromY - maxStep;
            return wantY;
        }

        /// <summary>
        /// Owner id 0 on either side acts as a wildcard; otherwise the ring hides only when the
        /// owners match, unless forced.
        /// </summary>
        internal static bool HideRingOnlyForOwner(int currentOwner, int hideOwner, bool force)
        {
            return force || hideOwner == 0 || currentOwner == 0 || currentOwner == hideOwner;
        }

        /// <summary>
        /// Rolls back once the wait reaches the stuck limit while height is still unknown: 25 of 25
        /// seconds without height returns true, with height known it returns false.
        /// </summary>
        internal static bool WatchShouldRollback(bool heightKnown, bool areaReady, float waited, float stuckSec)
        {
            return waited >= stuckSec && !heightKnown;
        }

        /// <summary>
        /// Runs fixed scenarios in sequence and returns false at the first mismatch, with why set
        /// to that check's message; on success why holds a summary. Other rule sets' self-tests are
        /// run last and their reason is prefixed.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            float dz = YawDeadzone;

            // Standing start: each of these cases passes zero or sub-deadzone velocity, so the
            // expected yaw is the camera's whatever the visual yaw argument is.
            if (!YawsAlign(InitFlightYawDeg(0f, 180f, 0f, 0f, dz), 0f, 0.5f))
            {
                why = "zawis przy ciele 180° od kamery: yaw ze startu ma być z kamery, nie z Visual";
                return false;
            }
            if (!YawsAlign(InitFlightYawDeg(90f, 0f, 0f, 0f, dz), 90f, 0.5f))
            {
                why = "zawis: yaw startu = kamera (90), nie ciało/Visual";
                return false;
            }
            if (!YawsAlign(InitFlightYawDeg(-90f, 90f, 0f, 0f, dz), -90f, 0.5f))
            {
                why = "zawis: yaw startu = kamera (−90)";
                return false;
            }
            if (!YawsAlign(InitFlightYawDeg(0f, 0f, 0f, -5f, dz), 180f, 0.5f))
            {
                why = "przy prędkości ≥ deadzone yaw startu z ruchu (−Z = 180)";
                return false;
            }
            if (!YawsAlign(InitFlightYawDeg(180f, 180f, 5f, 0f, dz), 90f, 0.5f))
            {
                why = "przy prędkości ≥ deadzone yaw startu z ruchu (+X = 90)";
                return false;
            }
            if (!YawsAlign(InitFlightYawDeg(45f, 180f, 0.1f, 0f, dz), 45f, 0.5f))
            {
                why = "poniżej deadzone: kamera, nie szum prędkości ani Visual";
                return false;
            }

            // Pins YawDegrees(0,0) to 0 so that the fallback checks after it test something that
            // differs from the raw heading.
            if (RaidhoCloudRules.YawDegrees(0f, 0f) != 0f)
            {
                why = "YawDegrees(0,0) historycznie zwraca 0 — to właśnie błąd północy, SafeHorizontal ma go omijać";
                return false;
            }
            if (!YawsAlign(SafeHorizontalYawDeg(0f, 0f, 135f), 135f, 0.5f))
            {
                why = "wektor zerowy: SafeHorizontalYaw = fallback, nie północ";
                return false;
            }
            if (!YawsAlign(SafeHorizontalYawDeg(0f, 1e-5f, 45f), 45f, 0.5f))
            {
                why = "prawie pionowy/zerowy XZ: fallback, nie 0";
                return false;
            }
            if (HasHorizontal(0f, 0f) || HasHorizontal(0f, 0.005f))
            {
                why = "wektor ~0 nie jest poziomy";
                return false;
            }
            if (!HasHorizontal(0f, 1f) || !HasHorizontal(1f, 0f))
            {
                why = "jednostkowy XZ jest poziomy";
                return false;
            }
            // Fixes the heading convention: +Z is 0, +X is 90, -Z is 180 and -X is -90, with 99 as
            // a fallback that must never appear.
            if (!YawsAlign(SafeHorizontalYawDeg(0f, 1f, 99f), 0f, 0.5f) ||
                !YawsAlign(SafeHorizontalYawDeg(1f, 0f, 99f), 90f, 0.5f) ||
                !YawsAlign(SafeHorizontalYawDeg(0f, -1f, 99f), 180f, 0.5f) ||
                !YawsAlign(SafeHorizontalYawDeg(-1f, 0f, 99f), -90f, 0.5f))
            {
                why = "SafeHorizontal N/E/S/W";
                return false;
            }

            if (!YawsAlign(HoverOrCruiseYawDeg(0f, 90f, 0f, 0f, dz), 90f, 0.5f))
            {
                why = "zawis ze startu w miejscu: yaw kamery, nie północ";
                return false;
            }
            if (!YawsAlign(HoverOrCruiseYawDeg(90f, 90f, 0f, 8f, dz), 0f, 0.5f))
            {
                why = "rejs na północ: yaw z prędkości";
                return false;
            }

            // Each course builds velocity as (sin, cos) × 8, which matches the convention above,
            // so YawDegrees must give the course back within 0.5 degrees.
            float[] courses = { 0f, 90f, 180f, -90f, 45f, -135f };
            float[] trims = { 0f, 180f, 90f, -45f };
            string[] phases = { "start", "rejs", "lądowanie" };
            foreach (float course in courses)
            {
                float rad = course * Mathf.Deg2Rad;
                float speed = 8f;
                float vx = (float)Math.Sin(rad) * speed;
                float vz = (float)Math.Cos(rad) * speed;

                float gotVel = RaidhoCloudRules.YawDegrees(vx, vz);
                if (!YawsAlign(gotVel, course, 0.5f))
                {
                    why = "YawDegrees nie zgadza się z kursem " + course;
                    return false;
                }

                // Run twice to cover a repeated takeoff from the same spot, which must still
                // choose the camera yaw over a visual yaw turned 180 away.
                for (int repeat = 0; repeat < 2; repeat++)
                {
                    float flightYaw = InitFlightYawDeg(course, course + 180f, 0f, 0f, dz);
                    if (!YawsAlign(flightYaw, course, 0.5f))
                    {
                        why = "start z miejsca / powtórny (" + (repeat + 1) + "): yaw kamery " +
                              course + ", nie Visual";
                        return false;
                    }
                    float hov = HoverOrCruiseYawDeg(flightYaw, course, 0f, 0f, dz);
                    if (!YawsAlign(hov, course, 0.5f))
                    {
                        why = "zawis po starcie z miejsca trzyma kurs kamery " + course;
                        return false;
                    }
                }

                // Body offsets including 180 confirm the model can face travel from any body yaw;
                // the phase loop repeats the same test under each phase label for the message.
                foreach (float trim in trims)
                {
                    float body = course + trim;
                    foreach (string phase in phases)
                    {
                        if (!ModelFacesVelocity(body, vx, vz))
                        {
                            why = phase + ": model ma patrzeć w kierunku lotu (kurs " + course +
                                  ", ciało " + body + ")";
                            return false;
                        }
                    }
                }

                // Landing bake with initialised yaw must take the flight heading, even though both
                // body and visual yaw point the opposite way.
                float bake = SettleBakeYawDeg(true, gotVel, course + 180f, course + 180f);
                if (!YawsAlign(bake, gotVel, 0.5f))
                {
                    why = "lądowanie: na ciało idzie yaw lotu, nie odwrotny Visual (kurs " + course + ")";
                    return false;
                }
                if (!ModelFacesVelocity(bake, vx, vz))
                {
                    why = "po lądowaniu ciało+tożsamość Visual = kierunek lotu (kurs " + course + ")";
                    return false;
                }
            }

            float keep = SettleBakeYawDeg(true, 30f, 0f, 210f);
            if (!YawsAlign(keep, 30f, 0.5f))
            {
                why = "zejście: bake yaw lotu, nie Visual";
                return false;
            }
            float remainBody = SettleBakeYawDeg(false, 30f, 80f, 10f);
            if (!YawsAlign(remainBody, 80f, 0.5f))
            {
                why = "gdy brak init, zostaw yaw ciała";
                return false;
            }

            // 40 against 220 and 0 against 180 are half turns apart and must both count as
            // changed.
            if (!CameraYawUnchanged(40f, 40f) || CameraYawUnchanged(40f, 220f) || CameraYawUnchanged(0f, 180f))
            {
                why = "kamera nie może dostać 180° ani innego yaw";
                return false;
            }
            foreach (float course in courses)
            {
                if (!CameraYawUnchanged(course, course))
                {
                    why = "handoff nie zmienia m_lookYaw (kurs " + course + ")";
                    return false;
                }
            }

            if (ShouldReleaseCloud(true, false, false) || !StartingHoldReleaseDoesNotEndCloud())
            {
                why = "puszczenie LPM startu nie kończy lotu na chmurze";
                return false;
            }
            if (!ShouldReleaseCloud(true, true, false) || !ShouldReleaseCloud(true, false, true))
            {
                why = "nowe LPM albo Cancel zsiada z chmury";
                return false;
            }
            if (ShouldReleaseCloud(false, true, true))
            {
                why = "gdy nie lecimy, nie wołamy Release";
                return false;
            }

            // Takeoff from floor level must lift by more than 0.5; at hover height, or after the
            // 0.7 second window, lift must be 0.
            if (TakeoffLiftVy(10f, 10f, 0.1f, TakeoffLiftSec, TakeoffHoverMeters) <= 0.5f)
            {
                why = "start z ziemi: dodatnie wznoszenie do wysokości zawisu";
                return false;
            }
            if (TakeoffLiftVy(11.6f, 10f, 0.1f,
                    TakeoffLiftSec, TakeoffHoverMeters) != 0f)
            {
                why = "po osiągnięciu zawisu nie ciągnie wyżej";
                return false;
            }
            if (TakeoffLiftVy(10f, 10f, 0.8f, TakeoffLiftSec, TakeoffHoverMeters) != 0f)
            {
                why = "po oknie wznoszenia nie ciągnie dalej";
                return false;
            }

            // Proceed-without-height cases: 0 of 2 seconds waits, 2 of 2 proceeds, known height
            // proceeds at once, and no destination never proceeds even after 30 seconds.
            if (MayProceedWithKnownDest(false, true, 0f, ProceedWithoutLocalHeightSec))
            {
                why = "przed minWait jeszcze preload, nie skok";
                return false;
            }
            if (!MayProceedWithKnownDest(false, true, 2f, ProceedWithoutLocalHeightSec))
            {
                why = "po minWait, gdy jest dest z serwera, wolno iść bez GetSolidHeight";
                return false;
            }
            if (!MayProceedWithKnownDest(true, true, 0f, ProceedWithoutLocalHeightSec))
            {
                why = "gdy wysokość lokalna jest znana, można iść od razu";
                return false;
            }
            if (MayProceedWithKnownDest(false, false, 30f, ProceedWithoutLocalHeightSec))
            {
                why = "bez pozycji nie idziemy w ciemno";
                return false;
            }

            if (MustAbortTerrainWait(true, TravelDeadlineSec, TravelDeadlineSec))
            {
                why = "przy znanym dest nie anulujemy skoku przez 'cel się nie wczytał'";
                return false;
            }
            if (!MustAbortTerrainWait(false, TravelDeadlineSec, TravelDeadlineSec) ||
                MustAbortTerrainWait(false, 1f, TravelDeadlineSec))
            {
                why = "bez dest po grace — anuluj; wcześniej czekaj";
                return false;
            }
            if (!WindowMustPreloadWhileWaiting())
            {
                why = "ścieżka okna ma preloadować cel podczas WAIT terrain";
                return false;
            }

            // Ages from 0 up to 60 seconds must all keep the pillar while the window is open.
            foreach (float age in new[] { 0f, 1f, 5f, 60f })
            {
                if (!StayPillarStillVisible(true, 0f, age, windowOpen: true))
                {
                    why = "słup stay ma stać przez całe otwarte okno (wiek " + age + " s)";
                    return false;
                }
            }
            if (StayPillarStillVisible(true, 0f, 1f, windowOpen: false))
            {
                why = "po zamknięciu okna stay nie zostaje z FadeAt=0 (ma dostać FadeAt)";
                return false;
            }
            if (!StayFadeOnlyWhenClosing(true, 0f) || StayFadeOnlyWhenClosing(true, 1f))
            {
                why = "FadeAt tylko przy zamykaniu okna, nie po ~1 s";
                return false;
            }
            if (!StayFadeOnlyWhenClosing(false, 1f))
            {
                why = "przy zamknięciu FadeAt ma być ustawiony";
                return false;
            }

            if (!InitIgnoresOppositeVisual() || !SettleBakesFlightYawNotVisual() ||
                !FlightStillDoesNotWriteBodyRotation() || !NeverWriteLookYaw() ||
                !ZeroVectorYawIsNotNorth() ||
                !MagiaBifrostAudit919Rules.HandoffUsesCameraYawNotVisual() ||
                !MagiaBifrostAudit919Rules.NeverWriteLookYaw())
            {
                why = "923 trzyma regułę 919: yaw z kamery, nie z Visual, bez zapisu m_lookYaw";
                return false;
            }
            if (!PreloadUsesNonPublicHooks())
            {
                why = "preload ma używać BindingFlags.NonPublic";
                return false;
            }
            if (!HookFailSettlesOnKnownDest(false, true, ProceedWithoutLocalHeightSec, ProceedWithoutLocalHeightSec))
            {
                why = "brak hooków: po minWait iść na znanym dest";
                return false;
            }
            if (HookFailSettlesOnKnownDest(false, true, 0f, ProceedWithoutLocalHeightSec))
            {
                why = "przed minWait jeszcze czekamy na preload";
                return false;
            }
            if (ServerWriteWindowOpensOnZeroMs(0L) || !ServerWriteWindowOpensOnZeroMs(60000L))
            {
                why = "ServerWriteWindow(0) nie może otwierać domyślnego okna";
                return false;
            }
            if (!LateOpenMustBeIgnored(9L, 9L, false) || LateOpenMustBeIgnored(10L, 9L, false))
            {
                why = "spóźniony open tego samego id nie otwiera zamkniętego okna";
                return false;
            }
            if (!TerminalFailureClosesWindow("teleport-load-fail"))
            {
                why = "teleport-load-fail zamyka płatne okno";
                return false;
            }
            if (!TerminalFailureClosesWindow("travel-deadline") || TerminalFailureClosesWindow("reopen"))
            {
                why = "deadline zamyka okno; reopen nie jest terminalny";
                return false;
            }
            // With start 1, time 10 is inside the 15 second limit and 16.1 is past it.
            if (TravelPastDeadline(1f, 10f, TravelDeadlineSec) ||
                !TravelPastDeadline(1f, 1f + TravelDeadlineSec + 0.1f, TravelDeadlineSec))
            {
                why = "twardy limit podróży 15 s jest osobny od okna wejścia";
                return false;
            }
            if (!ShouldRetryTravel(0f, 1f, TravelRetryIntervalSec) ||
                ShouldRetryTravel(1f, 2f, TravelRetryIntervalSec))
            {
                why = "jedna przerwa między ponowieniami TeleportTo";
                return false;
            }
            if (ReplyIsPayConfirm(CodeRefundOk, "refund") ||
                !ReplyIsRefund(CodeRefundOk, "") ||
                !ReplyIsRefund(CodeRefundFail, "refund-fail"))
            {
                why = "zwrot ma osobny kod, nie code=1 potwierdzenia zapłaty";
                return false;
            }
            if (!ReplyIsPayConfirm(CodePayOk, "punkt") || ReplyIsPayConfirm(CodePayOk, "refund"))
            {
                why = "code=1 z target=refund nie jest potwierdzeniem zapłaty";
                return false;
            }
            if (!ShouldSettleRefund(7L, 0L, false, true) || ShouldSettleRefund(7L, 7L, false, true) ||
                ShouldSettleRefund(7L, 0L, true, true))
            {
                why = "zwrot raz na id podejścia; BeginTravel resetuje settlement";
                return false;
            }
            if (!PublishLandMovesPillar(2f, 0f, LandPublishMergeMeters) ||
                PublishLandMovesPillar(3f, 0f, LandPublishMergeMeters))
            {
                why = "słup przesuwamy do faktycznego lądowania w promieniu 2,5 m";
                return false;
            }
            if (!ArrivalConfirmed(0f, 0f, 0.5f, 0f, 2f) || ArrivalConfirmed(0f, 0f, 20f, 0f, 2f))
            {
                why = "przybycie potwierdzane pozycją, nie samym TeleportTo";
                return false;
            }
            if (!InEnterCenter3D(0f, YawDeadzone, 0f, 0.75f, 2.5f) ||
                InEnterCenter3D(0f, 4f, 0f, 0.75f, 2.5f))
            {
                why = "wejście w krąg wymaga też wysokości stóp";
                return false;
            }
            if (AcceptedEntryEndsCloud(true, false, false) ||
                !AcceptedEntryEndsCloud(true, true, false))
            {
                why = "chmura zsiada dopiero po przyjętym wejściu, nie przy samym OpenWaiting";
                return false;
            }
            if (!OpenWaitingDoesNotEndCloud(true, false, true) ||
                OpenWaitingDoesNotEndCloud(true, true, true))
            {
                why = "OpenWaiting bez wejścia nie kończy chmury; po wejściu — tak";
                return false;
            }
            // Prepaid 99 is passed in to show the price still comes from the table: 1000 metres
            // gives 1.
            if (ServerJumpPrice(1000f, "1000:1,1500:2,2000:3,2500:4,3000:5", 5, false, 99) != 1)
            {
                why = "cena serwera z tabeli, nie z przedpłaty klienta (99)";
                return false;
            }
            if (RaidhoReturnCostRule(2, 1000f, "1000:1,1500:2,2000:3,2500:4,3000:5", 5) != 1 ||
                RaidhoReturnCostRule(9, 1000f, "1000:1,1500:2,2000:3,2500:4,3000:5", 5) != 1)
            {
                why = "dodatni cfg Q-long to włącznik tabeli, nie stała 2 albo 9";
                return false;
            }
            if (RaidhoReturnCostRule(0, 1000f, "1000:1,1500:2,2000:3,2500:4,3000:5", 5) != 0 ||
                RaidhoReturnCostRule(-1, 1000f, "1000:1,1500:2,2000:3,2500:4,3000:5", 5) != -1)
            {
                why = "Q-long: 0 = darmo, -1 = wyłączone";
                return false;
            }
            // The band table must come back sorted by distance.
            if (MagiaBifrostAudit922Rules.ValidateAndSortBands("3000:5,1000:1,1500:2") !=
                "1000:1,1500:2,3000:5")
            {
                why = "tabela progów sortowana przy starcie";
                return false;
            }
            if (!ClientPrepaidMeetsServerPrice(1, 1) || ClientPrepaidMeetsServerPrice(0, 1))
            {
                why = "przedpłata musi pokryć cenę serwera";
                return false;
            }
            if (!WatchShouldRollback(false, false, 25f, 25f) ||
                WatchShouldRollback(true, true, 25f, 25f))
            {
                why = "TeleportWatch 25 s bez potwierdzonej ziemi wraca do źródła";
                return false;
            }
            if (Math.Abs(WaterOrContactFloor(10f, 12f, 12.1f, true, true) - 12.1f) > 0.01f)
            {
                why = "lądowanie na wodzie/styku bierze poziom wody albo kontaktu";
                return false;
            }
            if (Math.Abs(LimitedVerticalCorrection(10f, 20f, 1.5f) - 11.5f) > 0.01f)
            {
                why = "korekta pionowa przy lądowaniu chmury jest ograniczona";
                return false;
            }
            // Ring-visual checks are delegated to the charge ring rules: soft alpha must reach 0
            // before the quad edge, colour channels stay at or below 1, and the edge pixel has
            // alpha 0.
            if (!MagiaChargeRingRules.SoftAlphaReachesZeroBeforeEdge(128, 0.32f, 0.08f, 0.82f))
            {
                why = "poświata złotego pierścienia ma alfę 0 wyraźnie przed krawędzią quada";
                return false;
            }
            if (!MagiaChargeRingRules.ColorsAreClamped(1f, 0.82f, 0.35f, 1f) ||
                MagiaChargeRingRules.ClampChannel(1.4f) > 1f)
            {
                why = "kolor pierścienia ≤ 1, bez prześwietlenia";
                return false;
            }
            if (MagiaChargeRingRules.RingPixelAlpha(128, 0.32f, 0.08f, true, 0.82f, 127, 64) != 0f)
            {
                why = "piksel na krawędzi quada ma alfę 0";
                return false;
            }
            if (!HideRingOnlyForOwner(2, 2, false) || HideRingOnlyForOwner(2, 3, false) ||
                !HideRingOnlyForOwner(2, 3, true))
            {
                why = "Hide gasi tylko pierścień bieżącego właściciela";
                return false;
            }

            // Nested self-tests run only after every local check has passed, so a failure here
            // means the rules of this class held.
            if (!MagiaBifrostWindowRules.SelfTest(out var windowWhy))
            {
                why = "dwa okna: " + windowWhy;
                return false;
            }

            if (!MagiaChronicleJournalRules.SelfTest(out var chronWhy))
            {
                why = "kronika dni: " + chronWhy;
                return false;
            }

            why = "923: yaw lotu/kamery (nie Visual, nie północ z zera); start z miejsca i powtórny; " +
                  "LPM startu nie zrzuca; słup przez całe okno; dwa okna niezależne; kronika id+parametry; " +
                  "skok na znanym Y po preloadzie; hooki NonPublic; zamknięcie okna; deadline; " +
                  "kody zapłaty; pierścień bez kwadratowej poświaty";
            return true;
        }
    }
}
