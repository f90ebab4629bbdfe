/*
 * Encodes the Bifrost jump as stateless rules: a phase enum with a step function Advance, guard
 * predicates that a caller checks before each transition, and geometry helpers for where to land
 * and whether a player stands in the trigger or in the return marker. The caller owns the current
 * phase and the time spent in it. Advance moves Binding to OpenWaiting, and PillarRise to Teleport
 * to Arrival to Idle, on timers. It never leaves OpenWaiting, so the caller switches to PillarRise
 * itself once MayEnterToStartPillar holds, or refunds through IsOpenTimedOut and
 * TimeoutShouldRefund. SelfTest replays the whole chain against these functions and reports the
 * first broken rule in its out string.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Bifrost travel phases: bind → open-wait → enter center → pillar → teleport → arrival.
    /// </summary>
    internal static class MagiaBifrostTravelRules
    {
        /// <summary>Bug 897: bind / wind-up — NIGDY tp, NIGDY słup w tej fazie.</summary>
        internal const float BindSec = 2.5f;

        /// <summary>Bug 897: słup startuje DOPIERO po wejściu w środek (enter), nie z timera.</summary>
        internal const float PillarRiseSec = 0.7f;

        /// <summary>
        /// How long the Arrival phase lasts before Advance returns Idle, in the same units as
        /// elapsedInPhase.
        /// </summary>
        internal const float ArrivalSec = 1.4f;

        /// <summary>Bug 441: okno otwarte — bez tego okna nie ma PillarRise.</summary>
        internal const float DefaultOpenWaitSec = 60f;

        /// <summary>
        /// ResolveLand and LandLooksLikeSelf compare squared horizontal distance against a literal
        /// 4, which is this value squared. They do not read the constant, so changing it alone
        /// leaves them at 2 m.
        /// </summary>
        internal const float MinJumpMeters = 2f;

        /// <summary>
        /// No method in this class reads these radii; entry is decided by EnterCenterRadius alone,
        /// which lies inside the core band.
        /// </summary>
        internal const float SoftBandCoreRadius = 1.15f;
        internal const float SoftBandOuterRadius = 2.05f;

        /// <summary>Bug 897: PUBLICZNY trigger = sam środek (0,75 m wokół centrum kamienia).</summary>
        internal const float EnterCenterRadius = 0.75f;

        /// <summary>Po płatnym skoku: blokada ponownego wejścia (anti-ping-pong).</summary>
        internal const float AntiBounceLockSec = 10f;

        /// <summary>
        /// Horizontal distance at which ExitInFrontOfMarker places the landing point from the
        /// destination marker.
        /// </summary>
        internal const float ExitOffsetMeters = 2.2f;
        /// <summary>
        /// Radius that SelfTest passes to InReturnMarker; InReturnMarker takes the radius as a
        /// parameter, so callers must supply it themselves.
        /// </summary>
        internal const float ReturnMarkerRadius = 1.35f;

        /// <summary>Bug 897: jedyny trigger do gracza — 0,75 m, NIE zewnętrzny ring ani glow.</summary>
        internal static bool InEnterCenter(float dx, float dz)
        {
            // Delegates with EnterCenterRadius. SelfTest expects the exact center to pass and
            // horizontal offsets of 0.9 m and 1.06 m to fail.
            return MagiaBifrostAudit902Rules.InEnterCenter(dx, dz, EnterCenterRadius);
        }

        internal static bool InEnterCenter(float px, float pz, float cx, float cz)
        {
            // Turns world positions into an offset from the stone center; only X and Z are used,
            // so height above the stone never affects entry.
            return InEnterCenter(px - cx, pz - cz);
        }

        /// <summary>Bug 897: szerokie, miękkie pasma VFX.</summary>
        internal static bool SoftWideBandsRequired()
        {
            return true;
        }

        /// <summary>
        /// These fixed policy answers are asserted by SelfTest, which fails with the matching
        /// reason if any of them flips.
        /// </summary>
        internal static bool SoftBandsNotThinLines()
        {
            return true;
        }

        /// <summary>Wejście w faded obwódkę — nigdy sam teleport; wyłącznie środek + fazy.</summary>
        internal static bool MayTeleportOnEnterTrigger()
        {
            return false;
        }

        /// <summary>Bug 897: bez wejścia w środek nie ma słupa ani tp.</summary>
        internal static bool MayTeleportWithoutEnter()
        {
            return false;
        }

        internal static bool MustBindBeforeOpen()
        {
            return true;
        }

        /// <summary>Bug 897: po Bind najpierw OpenWaiting — słup dopiero po MayEnterToStartPillar (środek).</summary>
        internal static bool MustEnterBeforePillar()
        {
            return true;
        }

        internal static bool SourcePillarRisesFromRing()
        {
            return true;
        }

        internal static bool DestBeamDescendsFromSky()
        {
            return true;
        }

        /// <summary>
        /// Declaration order differs from travel order, since OpenWaiting is declared last. Every
        /// method here therefore compares phases by identity, never by numeric value.
        /// </summary>
        internal enum Phase
        {
            Idle,
            Binding,
            PillarRise,
            Teleport,
            Arrival,
            /// <summary>Przełącznik otwarty — gracz MUSI wejść w krąg (badge + timer 60s).</summary>
            OpenWaiting
        }

        /// <summary>Z RPC jump owner ma withPos + koordynaty; inaczej ZDO; inaczej fallback.</summary>
        internal static bool ResolveLand(
            bool withPos, float jx, float jy, float jz,
            float zdoX, float zdoY, float zdoZ,
            float fallbackX, float fallbackY, float fallbackZ,
            out float x, out float y, out float z, out string source)
        {
            // Coordinates carried by the jump reply win outright, even when they equal the
            // fallback.
            if (withPos)
            {
                x = jx;
                y = jy;
                z = jz;
                source = "reply";
                return true;
            }
            // The stored position counts only if it is at least 2 m horizontally from the fallback
            // (squared distance at least 4); height is ignored. Example: zdo (10, 0, 0) against
            // fallback (0, 0, 0) gives 100 ≥ 4, so zdo is used. Zdo (1, 50, 1) gives 2 < 4 and
            // falls through despite the large height gap.
            float zdx = zdoX - fallbackX;
            float zdz = zdoZ - fallbackZ;
            if (zdx * zdx + zdz * zdz >= 4f)
            {
                x = zdoX;
                y = zdoY;
                z = zdoZ;
                source = "zdo";
                return true;
            }
            x = fallbackX;
            y = fallbackY;
            z = fallbackZ;
            source = "fallback";
            // False tells the caller that neither real source was usable; the out values still
            // hold the fallback, so they are always assigned.
            return false;
        }

        internal static bool LandLooksLikeSelf(float fromX, float fromZ, float toX, float toZ)
        {
            float dx = toX - fromX;
            float dz = toZ - fromZ;
            // A squared horizontal distance under 4 (2 m) means the target is effectively the
            // starting point. Exactly 2 m is not treated as self.
            return dx * dx + dz * dz < 4f;
        }

        /// <summary>
        /// Canonical bug-897 jump: bind → open-wait → ENTER → słup UP → TeleportTo → beam DOWN.
        /// Advance(Binding,2.5)=OpenWaiting (not PillarRise, not Teleport).
        /// </summary>
        internal static Phase Advance(Phase phase, float elapsedInPhase, float openWaitSec)
        {
            // Timed phases move on once elapsedInPhase reaches their duration, inclusive, and the
            // caller must reset elapsed after a change. Example: Binding at 2.49 stays Binding,
            // and at 2.5 it becomes OpenWaiting.
            switch (phase)
            {
                case Phase.Binding:
                    if (elapsedInPhase >= BindSec)
                        return Phase.OpenWaiting;
                    return Phase.Binding;
                case Phase.OpenWaiting:
                    // Only entering the center leaves this phase; timeout is checked by IsOpenTimedOut.
                    return Phase.OpenWaiting;
                case Phase.PillarRise:
                    if (elapsedInPhase >= PillarRiseSec)
                        return Phase.Teleport;
                    return Phase.PillarRise;
                case Phase.Teleport:
                    // Teleport is a single-step phase: the first call that sees it yields Arrival,
                    // whatever the elapsed time.
                    return Phase.Arrival;
                case Phase.Arrival:
                    if (elapsedInPhase >= ArrivalSec)
                        return Phase.Idle;
                    return Phase.Arrival;
                default:
                    // Idle and any unlisted value both map to Idle, so Idle is a fixed point.
                    return Phase.Idle;
            }
        }

        internal static Phase Advance(Phase phase, float elapsedInPhase)
        {
            // Convenience overload that supplies the 60 s default open window.
            return Advance(phase, elapsedInPhase, DefaultOpenWaitSec);
        }

        internal static bool IsOpenTimedOut(Phase phase, float elapsedInOpenWaiting, float openWaitSec)
        {
            // Inclusive at the limit: 60 s elapsed against a 60 s window counts as timed out,
            // while 59 s does not. Any other phase never counts as timed out here.
            return phase == Phase.OpenWaiting && elapsedInOpenWaiting >= openWaitSec;
        }

        /// <summary>Wejście w środek kręgu w OpenWaiting — jedyny sposób na słup (nie sam timer).</summary>
        internal static bool MayEnterToStartPillar(Phase phase, bool physicallyInCenter, bool waitLeaveCleared)
        {
            // All three conditions must hold. As SelfTest's reason text states, waitLeaveCleared
            // marks that the player has stepped out of the center and back in, so standing in the
            // middle throughout Binding does not by itself start the pillar.
            return phase == Phase.OpenWaiting && physicallyInCenter && waitLeaveCleared;
        }

        /// <summary>Bug 897: TeleportTo wolno DOPIERO gdy słup zakończony (PillarRise elapsed).</summary>
        internal static bool MayCallTeleport(Phase phase, float elapsedInPhase)
        {
            // Only a finished pillar permits TeleportTo. Example: PillarRise at 0.69 s is refused
            // and at 0.7 s is allowed; every other phase is refused at any elapsed time.
            return phase == Phase.PillarRise && elapsedInPhase >= PillarRiseSec;
        }

        /// <summary>Teleport forbidden without entering the center, and in Idle/Binding/OpenWaiting.</summary>
        internal static bool TeleportForbiddenBeforeEnter(Phase phase, bool enteredCenter)
        {
            // Forbidden whenever the center was not entered, and also in the three pre-pillar
            // phases even if it was. Teleport is allowed only in PillarRise, Teleport or Arrival
            // with enteredCenter true.
            return !enteredCenter || phase == Phase.Binding || phase == Phase.OpenWaiting || phase == Phase.Idle;
        }

        /// <summary>Bug 897: ścieżka ważna tylko gdy: reply, bind, enter, słup i TeleportTo.</summary>
        internal static bool JumpPathEndsInTeleport(
            bool usedReplyCoords,
            bool bindComplete,
            bool enteredCenter,
            bool pillarComplete,
            bool teleportCalled)
        {
            // A path is valid only if every step happened; SelfTest confirms that clearing
            // enteredCenter alone invalidates an otherwise complete path.
            return usedReplyCoords && bindComplete && enteredCenter && pillarComplete && teleportCalled;
        }

        /// <summary>Bug 897: timeout NIE odpala teleportu — tylko zwrot esencji przy OpenWaiting.</summary>
        internal static bool TimeoutShouldRefund(Phase phase, bool paidEssence, bool timedOut)
        {
            // A refund applies only to a timeout that struck while still OpenWaiting and after
            // essence was taken. A timeout seen in any later phase refunds nothing.
            return timedOut && phase == Phase.OpenWaiting && paidEssence;
        }

        internal static string OpenWaitingHoverMessage()
        {
            return "Połączenie otwarte – wejdź w środek kręgu";
        }

        /// <summary>
        /// Idle and any out-of-range value both map to "idle".
        /// </summary>
        internal static string PhaseName(Phase p)
        {
            switch (p)
            {
                case Phase.Binding: return "binding";
                case Phase.OpenWaiting: return "open-waiting";
                case Phase.PillarRise: return "pillar-up";
                case Phase.Teleport: return "teleport";
                case Phase.Arrival: return "arrival-down";
                default: return "idle";
            }
        }

        /// <summary>Okno otwarte: bezpłatna podróż, gdy już zapłacono.</summary>
        internal static bool MayTravelFreeWithinWindow(bool windowOpen, bool alreadyPaid)
        {
            return windowOpen && alreadyPaid;
        }

        internal static bool MayReturnWithinWindow(bool windowOpen, bool physicallyInReturnMarker)
        {
            return windowOpen && physicallyInReturnMarker;
        }

        internal static bool WindowExpiredBlocksTravel(bool windowOpen)
        {
            return !windowOpen;
        }

        internal static string PointOpenCostPolicy()
        {
            return "pointCost opens OpenSeconds bidirectional; return free in window";
        }

        internal static string RemainingOpenHover(int secondsLeft)
        {
            // Negative counts clamp to zero, so a late tick shows " (0 s)" instead of a minus
            // value. For example, 42 renders the hover message followed by " (42 s)".
            if (secondsLeft < 0) secondsLeft = 0;
            return OpenWaitingHoverMessage() + " (" + secondsLeft + " s)";
        }

        internal static bool MayPlayerTeleport(bool isTeleportable, bool noPortalsWorld)
        {
            // Both conditions are needed: the player must be teleportable and the world must allow
            // portals.
            return isTeleportable && !noPortalsWorld;
        }

        internal static string BlockedByOreMessage()
        {
            return "Bifrost nie uniesie rudy";
        }

        internal static string BlockedByNoPortalsMessage()
        {
            return "Portale zablokowane na tym świecie";
        }

        /// <summary>
        /// Landing point ExitOffsetMeters from the destination marker, toward the origin;
        /// falls back to the given forward direction, then to +Z.
        /// </summary>
        internal static void ExitInFrontOfMarker(
            float destX, float destY, float destZ,
            float originX, float originZ,
            float fallbackForwardX, float fallbackForwardZ,
            out float landX, out float landY, out float landZ)
        {
            // The direction points from the destination marker toward the origin, so the player
            // lands on the side facing where they came from.
            float dx = originX - destX;
            float dz = originZ - destZ;
            float len = (float)Math.Sqrt((double)(dx * dx + dz * dz));
            // An origin within 0.2 m of the marker gives no usable direction, so the supplied
            // forward vector is used instead.
            if (len < 0.2f)
            {
                dx = fallbackForwardX;
                dz = fallbackForwardZ;
                len = (float)Math.Sqrt((double)(dx * dx + dz * dz));
            }
            // A near-zero forward vector falls back to +Z, which keeps the normalising division
            // below from dividing by almost nothing.
            if (len < 0.01f)
            {
                dx = 0f;
                dz = 1f;
                len = 1f;
            }
            dx /= len;
            dz /= len;
            // Worked example from SelfTest: destination (100, 30, 200) and origin (100, 210) give
            // direction (0, 10) with length 10, unit vector (0, 1), so the landing point is (100,
            // 30, 202.2). Y is copied from the destination and is not adjusted.
            landX = destX + dx * ExitOffsetMeters;
            landY = destY;
            landZ = destZ + dz * ExitOffsetMeters;
        }

        /// <summary>10 s after a paid jump: any fade re-entry cancels (no ping-pong).</summary>
        internal static bool ReEntryLocked(float now, float lockUntil)
        {
            // A lockUntil of zero or less means no lock was set; otherwise entry is locked
            // strictly before the deadline. Example: with lockUntil 12, now 5 is locked, while now
            // 12 and now 15 are free.
            return lockUntil > 0f && now < lockUntil;
        }

        internal static float ReEntryLockUntil(float now)
        {
            // The deadline is now plus 10 s, in whatever clock the caller passes for now.
            // ReEntryLocked must be given the same clock.
            return now + AntiBounceLockSec;
        }

        /// <summary>Czy gracz stoi w promieniu markera powrotu.</summary>
        internal static bool InReturnMarker(float px, float pz, float mx, float mz, float radius)
        {
            float dx = px - mx;
            float dz = pz - mz;
            // The squared comparison avoids a square root, and a point exactly on the boundary
            // counts as inside.
            return dx * dx + dz * dz <= radius * radius;
        }

        internal static bool SelfTest(out string why)
        {
            // Runs each rule check in turn and returns false at the first mismatch, with its
            // reason in why. On success, why holds a summary.
            why = "";

            if (MayTeleportOnEnterTrigger() || MayTeleportWithoutEnter())
            {
                why = "teleport bez wejścia w krąg zabroniony";
                return false;
            }
            if (!MustBindBeforeOpen() || !MustEnterBeforePillar())
            {
                why = "bind potem enter przed słupem";
                return false;
            }
            if (!SourcePillarRisesFromRing() || !DestBeamDescendsFromSky())
            {
                why = "źródło w górę, cel w dół";
                return false;
            }
            if (!SoftWideBandsRequired() || !SoftBandsNotThinLines())
            {
                why = "pasma muszą być grube/rozmyte";
                return false;
            }

            float lx, ly, lz;
            string lsrc;
            // With withPos true, the reply coordinates must win over both the zeroed stored
            // position and the fallback, and the source must read "reply".
            if (!ResolveLand(true, 810f, 36f, 4522f, 0f, 0f, 0f, 816f, 38f, 4227f, out lx, out ly, out lz, out lsrc) ||
                lsrc != "reply")
            {
                why = "withPos z RPC";
                return false;
            }

            // Bug 897 pre-enter chain (timers must NOT open pillar or teleport)
            if (Advance(Phase.Binding, BindSec - 0.01f) != Phase.Binding)
            {
                why = "binding trwa";
                return false;
            }
            if (Advance(Phase.Binding, BindSec) != Phase.OpenWaiting)
            {
                why = "po bind → open-waiting (nie pillar)";
                return false;
            }
            // Even a long elapsed time in Binding or OpenWaiting must not permit the teleport.
            if (MayCallTeleport(Phase.Binding, BindSec) || MayCallTeleport(Phase.OpenWaiting, 99f))
            {
                why = "TeleportTo zabroniony w bind/open-waiting";
                return false;
            }
            if (!TeleportForbiddenBeforeEnter(Phase.OpenWaiting, false))
            {
                why = "bez enter nie wolno tp";
                return false;
            }
            if (!MayEnterToStartPillar(Phase.OpenWaiting, true, true))
            {
                why = "enter w open-waiting startuje słup";
                return false;
            }
            if (MayEnterToStartPillar(Phase.OpenWaiting, false, true))
            {
                why = "poza środkiem nie startuje słupa";
                return false;
            }
            if (MayEnterToStartPillar(Phase.OpenWaiting, true, false))
            {
                why = "waitLeave: musi wyjść i wejść ponownie";
                return false;
            }
            if (MayEnterToStartPillar(Phase.Binding, true, true))
            {
                why = "w trakcie bind nie pillar";
                return false;
            }
            if (!MayCallTeleport(Phase.PillarRise, PillarRiseSec))
            {
                why = "po słupie wolno TeleportTo";
                return false;
            }
            if (Advance(Phase.PillarRise, PillarRiseSec) != Phase.Teleport)
            {
                why = "po słupie → Teleport";
                return false;
            }

            if (!IsOpenTimedOut(Phase.OpenWaiting, DefaultOpenWaitSec, DefaultOpenWaitSec))
            {
                why = "timeout po OpenWaitSec";
                return false;
            }
            if (IsOpenTimedOut(Phase.OpenWaiting, DefaultOpenWaitSec - 1f, DefaultOpenWaitSec))
            {
                why = "przed timeoutem nie wygasa";
                return false;
            }
            if (!TimeoutShouldRefund(Phase.OpenWaiting, true, true))
            {
                why = "timeout zwraca esencję";
                return false;
            }
            if (TimeoutShouldRefund(Phase.OpenWaiting, true, false))
            {
                why = "bez timeoutu nie refund";
                return false;
            }
            if (TimeoutShouldRefund(Phase.PillarRise, true, true))
            {
                why = "refund tylko w open-waiting";
                return false;
            }

            // Simulates one full jump: each iteration handles the current phase and moves it on.
            // Guard caps the loop at 30 steps, so a rule change that never reaches Idle cannot
            // spin forever. The expected walk is Binding, OpenWaiting, PillarRise, Teleport,
            // Arrival, then Idle after five iterations.
            bool usedReply = true;
            bool bind = false;
            bool pillar = false;
            bool tp = false;
            bool enteredCenter = false;
            Phase ph = Phase.Binding;
            float el = 0f;
            for (int guard = 0; guard < 30 && ph != Phase.Idle; guard++)
            {
                if (ph == Phase.Binding)
                {
                    el = BindSec;
                    bind = true;
                    ph = Advance(ph, el);
                    el = 0f;
                    if (MayCallTeleport(ph, 0f))
                    {
                        why = "tp zaraz po bind";
                        return false;
                    }
                }
                else if (ph == Phase.OpenWaiting)
                {
                    if (!TeleportForbiddenBeforeEnter(ph, false))
                    {
                        why = "open-waiting bez enter = no tp";
                        return false;
                    }
                    if (!MayEnterToStartPillar(ph, true, true))
                    {
                        why = "enter powinien przejść";
                        return false;
                    }
                    // Advance never leaves OpenWaiting, so the simulated enter sets PillarRise
                    // directly, as a real caller must.
                    enteredCenter = true;
                    ph = Phase.PillarRise;
                    el = 0f;
                }
                else if (ph == Phase.PillarRise)
                {
                    el = PillarRiseSec;
                    if (MayCallTeleport(ph, el))
                    {
                        pillar = true;
                        tp = true;
                    }
                    ph = Advance(ph, el);
                    el = 0f;
                }
                else if (ph == Phase.Teleport)
                {
                    tp = true;
                    ph = Advance(ph, 0f);
                }
                else if (ph == Phase.Arrival)
                {
                    ph = Advance(ph, ArrivalSec);
                }
                else
                {
                    break;
                }
            }

            if (!JumpPathEndsInTeleport(usedReply, bind, enteredCenter, pillar, tp))
            {
                why = "ścieżka musi: bind→enter→pillar→TeleportTo";
                return false;
            }
            // The same path with enteredCenter false must be rejected.
            if (JumpPathEndsInTeleport(usedReply, bind, false, pillar, tp))
            {
                why = "bez enter ścieżka nieważna (bug 897)";
                return false;
            }

            if (OpenWaitingHoverMessage().IndexOf("wejdź", StringComparison.OrdinalIgnoreCase) < 0)
            {
                why = "hover open-waiting";
                return false;
            }
            if (PhaseName(Phase.OpenWaiting).IndexOf("open", StringComparison.Ordinal) < 0)
            {
                why = "nazwa open-waiting";
                return false;
            }
            if (!MayTravelFreeWithinWindow(true, true) || MayTravelFreeWithinWindow(false, true))
            {
                why = "free travel tylko w otwartym oknie";
                return false;
            }
            if (!MayReturnWithinWindow(true, true) || MayReturnWithinWindow(false, true) || MayReturnWithinWindow(true, false))
            {
                why = "powrót: okno + marker";
                return false;
            }
            if (!WindowExpiredBlocksTravel(false) || WindowExpiredBlocksTravel(true))
            {
                why = "po wygaśnięciu blokada";
                return false;
            }
            if (RemainingOpenHover(42).IndexOf("42") < 0 ||
                RemainingOpenHover(42).IndexOf("wejdź", StringComparison.OrdinalIgnoreCase) < 0)
            {
                why = "hover z czasem";
                return false;
            }
            if (PointOpenCostPolicy().IndexOf("bidirectional", StringComparison.Ordinal) < 0)
            {
                why = "polityka kosztu punktu";
                return false;
            }

            float exX, exY, exZ;
            // The origin lies 10 m along +Z from the destination, so the expected landing point is
            // 2.2 m along +Z with Y unchanged.
            ExitInFrontOfMarker(100f, 30f, 200f, 100f, 210f, 0f, 1f,
                out exX, out exY, out exZ);
            if (Math.Abs(exX - 100f) > 0.01f ||
                Math.Abs(exZ - (200f + ExitOffsetMeters)) > 0.05f ||
                Math.Abs(exY - 30f) > 0.01f)
            {
                why = "exit przed markerem w kierunku origin";
                return false;
            }
            if (!ReEntryLocked(5f, 12f) || ReEntryLocked(15f, 12f))
            {
                why = "10s re-entry lock";
                return false;
            }
            if (Math.Abs(ReEntryLockUntil(1f) - (1f + AntiBounceLockSec)) > 0.01f)
            {
                why = "lock until = now+10";
                return false;
            }

            // The center passes and a point 5 m out fails against the 1.35 m radius.
            if (!InReturnMarker(0f, 0f, 0f, 0f, ReturnMarkerRadius) ||
                InReturnMarker(5f, 0f, 0f, 0f, ReturnMarkerRadius))
            {
                why = "promień markera powrotu";
                return false;
            }

            if (!MayPlayerTeleport(true, false) || MayPlayerTeleport(false, false) ||
                MayPlayerTeleport(true, true))
            {
                why = "teleportable + NoPortals";
                return false;
            }
            if (BlockedByOreMessage().IndexOf("rudy", StringComparison.Ordinal) < 0)
            {
                why = "msg rudy";
                return false;
            }

            if (!InEnterCenter(0f, 0f) ||
                InEnterCenter(0.9f, 0f) ||
                InEnterCenter(1.06f, 0f))
            {
                why = "enter tylko mały środek (0,75 m)";
                return false;
            }
            // A failure here returns with why set by that other self test, not by this method.
            if (!MagiaBifrostAudit902Rules.SelfTest(out why)) return false;
            if (!MagiaBifrostAudit902Rules.ArrivalBeamPlaysOnLandNotOnTeleportCall() ||
                !MagiaBifrostAudit902Rules.PassageFxMustPersistForWholeWindow())
            {
                why = "VFX 902";
                return false;
            }

            why = "bind→open-wait→środek→pillar→TeleportTo; słup trwa; snop przy lądowaniu; Q darmowe; anti-bounce 10s";
            return true;
        }
    }
}
