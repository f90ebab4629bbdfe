/*
 * Drives the local player's side of Bifrost travel: the window path (TickWindowTravel), the ring
 * retry path (TryJump), and what happens after the teleport. Both paths resolve a landing point,
 * call Player.TeleportTo and, on success, open one shared static arrival record through
 * BeginArrival939. They then set the shared static flags s_travel, BlockEnter, s_blockAt and
 * s_land. TickTravel waits for the teleport to end, then judges and settles that record through
 * SettleArrival939, which consumes the ring charge or refunds essence. It then arms SnapOnce and
 * TickLandGuard for a short period. Also here are refund drops, ward and sender checks, RPC
 * replies and playback of effects flagged in the piece's ZDO.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna {
    public partial class MagiaBifrostPiece : MonoBehaviour, Hoverable, Interactable {
        /// <summary>
        /// Runs every tick while window travel is on. The deadline test comes before the retry
        /// throttle, so travel stuck between retries is still aborted 15 s after
        /// s_winTravelStartedAt.
        /// </summary>
        private static void TickWindowTravel() {
            Player localPlayer = Player.m_localPlayer;
            // With no local player, window travel just stops, with no abort message or log.
            if (localPlayer == null) { s_winTravel = false; return; }
            if (MagiaBifrostAudit923Rules.TravelPastDeadline(s_winTravelStartedAt, Time.time, 15f)) {
                AbortWindowTravel("travel-deadline", MagiaBifrostAudit901Rules.TeleportFinalFailMessage());
                return;
            }
            // The s_winLastTryAt > 0 term lets the first attempt through. After that, attempts are
            // spaced by the 2 s interval measured from the last TeleportTo call.
            if (!MagiaBifrostAudit923Rules.ShouldRetryTravel(s_winLastTryAt, Time.time, 2f) && s_winLastTryAt > 0f) {
                return;
            }
            float sinceTick = Time.time - s_winPhaseAt;
            // Teleport is attempted only in the PillarRise phase, once MayCallTeleport accepts the
            // time spent in that phase, and never twice after s_winTeleported is set.
            if (s_winPhase != MagiaBifrostTravelRules.Phase.PillarRise
                || !MagiaBifrostTravelRules.MayCallTeleport(s_winPhase, sinceTick)
                || s_winTeleported) {
                return;
            }
            Vector3 exitForward = localPlayer.transform.forward;
            float wx;
            float wy;
            float wz;
            // The exit point is derived from the marker s_winTo, the horizontal position of
            // s_winFrom, and the player's current horizontal facing. Only wx and wz are passed on
            // to the landing resolver.
            MagiaBifrostTravelRules.ExitInFrontOfMarker(s_winTo.x, s_winTo.y, s_winTo.z, s_winFrom.x, s_winFrom.z, exitForward.x, exitForward.z, out wx, out wy, out wz);
            // A missing ZoneSystem counts as the NoPortals key not being set.
            bool noPortals = ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals);
            if (!MagiaBifrostTravelRules.MayPlayerTeleport(localPlayer.IsTeleportable(), noPortals)) {
                AbortWindowTravel("blocked-teleport",
                    noPortals ? MagiaBifrostTravelRules.BlockedByNoPortalsMessage() : MagiaBifrostTravelRules.BlockedByOreMessage());
                return;
            }
            Vector3 landW;
            string wbasis;
            MagiaBifrostLand.Result wr = MagiaBifrostLand.ResolveAtKnown(s_winTo, wx, wz, out landW, out wbasis);
            // While terrain at the destination is not ready, the code may preload it. It then
            // either returns and retries or, once MayProceedWithKnownDest accepts the wait (2 s
            // limit), continues with the landW already returned. waitedW is measured from the
            // phase start, not from the first wait. The loading message is shown once per travel
            // through s_winWaitSaid.
            if (wr == MagiaBifrostLand.Result.WaitingTerrain) {
                if (MagiaBifrostAudit923Rules.WindowMustPreloadWhileWaiting()) {
                    MagiaBifrostLand.Preload(s_winTo);
                }
                float waitedW = Time.time - s_winPhaseAt;
                // A destination within 1 m of the world origin (sqrMagnitude ≤ 1) counts as
                // unknown.
                bool destKnown = s_winTo.sqrMagnitude > 1f;
                if (!MagiaBifrostAudit923Rules.MayProceedWithKnownDest(false, destKnown, waitedW, 2f)) {
                    if (!s_winWaitSaid) { s_winWaitSaid = true; OutcomeStatic(MagiaBifrostAudit901Rules.LoadingTargetMessage()); }
                    return;
                }
                wbasis = "known-dest";
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag window proceed known-dest waited="
                    + waitedW.ToString("0.##") + " at=" + landW.x.ToString("0.##") + "," + landW.y.ToString("0.##") + "," + landW.z.ToString("0.##"));
            }
            if (wr == MagiaBifrostLand.Result.None) {
                AbortWindowTravel("unsafe-land", MagiaBifrostAudit905Rules.UnsafeLandMessage());
                return;
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TeleportTo TRY window at=" + MagiaBifrostLand.V3(landW)
                + " known=" + MagiaBifrostLand.V3(s_winTo) + " from=" + MagiaBifrostLand.V3(s_winFrom) + " land=" + wbasis);
            // The try time is stamped before the call, so a false result is throttled by the check
            // above. The 15 s deadline still applies across retries.
            s_winLastTryAt = Time.time;
            if (!localPlayer.TeleportTo(landW, localPlayer.transform.rotation, true)) {
                if (!s_winWaitSaid) { s_winWaitSaid = true; OutcomeStatic(MagiaBifrostAudit901Rules.LoadingTargetMessage()); }
                MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag TeleportTo FALSE window — retry after interval");
                return;
            }
            // On success the arrival is recorded with no ring, nonce 0 and no consume or paid
            // essence. Settling it therefore never consumes, refunds or shows the ring failure
            // message; it only logs.
            s_winTeleported = true;
            BeginArrival939(ZDOID.None, 0L, false, false, landW, "okno");
            s_winTravel = false;
            // These flags hand control to TickTravel. s_travel marks a teleport in progress, and
            // BlockEnter with s_blockAt starts the 30 s entry block.
            s_winWaitLeave = true;
            s_travel = true;
            s_snap = false;
            s_land = landW;
            s_blockAt = Time.time;
            BlockEnter = true;
            s_reEntryLockUntil = MagiaBifrostTravelRules.ReEntryLockUntil(Time.time);
            // ddx and ddz give the horizontal offset of the resolved landing from the marker it
            // was aimed at.
            float ddx = landW.x - s_winTo.x;
            float ddz = landW.z - s_winTo.z;
            // s_travelWinId takes priority over s_windowId. A zero id makes TryGet below decide
            // whether toOrigin can become true.
            long brkId = s_travelWinId != 0L ? s_travelWinId : s_windowId;
            MagiaBifrostWindows.Rec brkRec;
            bool toOrigin = MagiaBifrostWindows.TryGet(brkId, out brkRec) && brkRec.Dest.sqrMagnitude > 1f
                && MagiaBifrostReview923Rules.LandMovesOrigin(s_winTo.x, s_winTo.z, brkRec.Origin.x, brkRec.Origin.z, brkRec.Dest.x, brkRec.Dest.z);
            if (MagiaBifrostLand924Rules.MayMovePillarEnd(toOrigin)) {
                // The pillar end moves to the real landing only if the rules allow it and the
                // offset is over 0.1 m (0.01 squared). For example, a landing 1.5 m east gives
                // 2.25 > 0.01, so s_winTo, the window record end and the return marker all become
                // landW.
                if (MagiaBifrostAudit923Rules.PublishLandMovesPillar(ddx, ddz, 2.5f)
                    && (ddx * ddx + ddz * ddz) > 0.01f) {
                    s_returnMarker = landW;
                    MagiaBifrostWindows.MoveEnd(brkId, s_winTo, landW);
                    s_winTo = landW;
                }
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TeleportTo OK window path land=" + MagiaBifrostLand.V3(landW) + " toOrigin=" + toOrigin);
        }

        /// <summary>
        /// Shows a centre-screen message to the local player and does nothing when there is none.
        /// </summary>
        private static void OutcomeStatic(string msg) {
            Player p = Player.m_localPlayer;
            if (p != null) { p.Message(MessageHud.MessageType.Center, msg); }
        }

        /// <summary>
        /// Runs per tick for a ring piece. Without a pending jump, it hands an active travel to
        /// TickTravelSequence. With one, it retries at most every 0.3 s, gated by _pendAtTime.
        /// </summary>
        private void TryJump() {
            if (_travelActive && !_pendJump) { TickTravelSequence(); return; }
            if (!_pendJump) { return; }
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            if (Time.time < _pendAtTime) { return; }
            _pendAtTime = Time.time + 0.3f;
            // _windowDest is preferred unless it is within 1 m of the origin; otherwise the
            // pending point is used.
            Vector3 dest = _windowDest.sqrMagnitude > 1f ? _windowDest : _pendAt;
            MagiaBifrostLand.Preload(dest);
            Vector3 land;
            string basis;
            MagiaBifrostLand.Result r = MagiaBifrostLand.Resolve(dest, out land, out basis);
            // A safe landing more than 16 m from the destination horizontally is treated as
            // terrain not yet ready. It is retried with basis "too-far" instead of being used.
            if (r == MagiaBifrostLand.Result.Safe && MagiaBifrostAudit919Rules.LandTooFar(dest.x, dest.z, land.x, land.z, 16f)) {
                r = MagiaBifrostLand.Result.WaitingTerrain;
                basis = "too-far";
            }
            // The refund decision is read before CancelTravel runs. _deathRefunded is set only
            // when RefundSettled succeeds, and later ShouldRefundOnCancel calls receive that flag.
            if (r == MagiaBifrostLand.Result.None) {
                _pendJump = false;
                bool refundU = MagiaBifrostAudit901Rules.ShouldRefundOnCancel(_travelPaidEssence, _deathRefunded);
                CancelTravel("unsafe-land");
                if (refundU && RefundSettled(_nonce)) { _deathRefunded = true; }
                Outcome(player, MagiaBifrostAudit905Rules.UnsafeLandMessage());
                return;
            }
            // _pendFirstTry is set on the first wait only, so waited grows across retries.
            // _pendAttempts shows up in the RETRY logs.
            if (r == MagiaBifrostLand.Result.WaitingTerrain) {
                _pendAttempts++;
                if (_pendFirstTry <= 0f) { _pendFirstTry = Time.time; }
                bool knownDest = dest.sqrMagnitude > 1f;
                float waited = Time.time - _pendFirstTry;
                if (MagiaBifrostAudit923Rules.MayProceedWithKnownDest(false, knownDest, waited, 2f)) {
                    // When proceeding without ready terrain, the landing keeps the destination's
                    // horizontal position, with its height taken from KnownDestY.
                    land = new Vector3(dest.x, MagiaBifrostLand.KnownDestY(dest), dest.z);
                    basis = "known-dest";
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TryJump proceed known-dest waited="
                        + waited.ToString("0.##") + " at=" + dest.x.ToString("0.##") + "," + dest.y.ToString("0.##") + "," + dest.z.ToString("0.##"));
                } else {
                    // Both tests must agree before the jump is cancelled and refunded. Otherwise
                    // the player sees the loading message and TryJump tries again after 0.3 s.
                    if (MagiaBifrostAudit923Rules.MustAbortTerrainWait(knownDest, waited, 15f)
                        && MagiaBifrostAudit917Rules.FailTempLoadAndRefund(false, Time.time, _pendFirstTry, Time.time, 0.3f, 20, 15f)) {
                        _pendJump = false;
                        bool refundW = MagiaBifrostAudit901Rules.ShouldRefundOnCancel(_travelPaidEssence, _deathRefunded);
                        CancelTravel("teleport-load-fail");
                        if (refundW && RefundSettled(_nonce)) { _deathRefunded = true; }
                        Outcome(player, MagiaBifrostAudit901Rules.TeleportFinalFailMessage());
                        return;
                    }
                    Outcome(player, MagiaBifrostAudit901Rules.LoadingTargetMessage());
                    return;
                }
            }
            // Storing the resolved landing in both fields makes later retries aim at this point
            // rather than the original destination.
            _pendAt = land;
            _windowDest = land;
            // Despite its name, night holds the NoPortals global key.
            bool night = ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals);
            if (!MagiaTravel939Rules.MayCallTeleport(player.IsTeleportable(), night)) {
                _pendJump = false;
                bool refundR = MagiaBifrostAudit901Rules.ShouldRefundOnCancel(_travelPaidEssence, _deathRefunded);
                CancelTravel("blocked-teleport");
                if (refundR && RefundSettled(_nonce)) { _deathRefunded = true; }
                Outcome(player, night
                    ? MagiaBifrostTravelRules.BlockedByNoPortalsMessage()
                    : MagiaBifrostTravelRules.BlockedByOreMessage());
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TryJump RETRY#" + _pendAttempts + " zablokowany (ekwipunek / NoPortals) — bez skoku, ładunek nietknięty, zwrot=" + refundR);
                return;
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TryJump RETRY#" + _pendAttempts + " TeleportTo at=" + _pendAt.x.ToString("0.##") + "," + _pendAt.z.ToString("0.##") + " land=" + basis);
            // A failed TeleportTo adds to the same attempt counter and uses the same give-up test
            // as the terrain wait. It retries until FailTempLoadAndRefund says to stop.
            if (!player.TeleportTo(_pendAt, player.transform.rotation, true)) {
                _pendAttempts++;
                if (_pendFirstTry <= 0f) { _pendFirstTry = Time.time; }
                if (MagiaBifrostAudit917Rules.FailTempLoadAndRefund(false, Time.time, _pendFirstTry, Time.time, 0.3f, 20, 15f)) {
                    _pendJump = false;
                    bool refundT = MagiaBifrostAudit901Rules.ShouldRefundOnCancel(_travelPaidEssence, _deathRefunded);
                    CancelTravel("teleport-load-fail");
                    if (refundT && RefundSettled(_nonce)) { _deathRefunded = true; }
                    Outcome(player, MagiaBifrostAudit901Rules.TeleportFinalFailMessage());
                    return;
                }
                Outcome(player, MagiaBifrostAudit901Rules.LoadingTargetMessage());
                return;
            }
            // On success the pending state is cleared and a return marker is ensured. The arrival
            // is opened with this ring's ZDO id and a nonce, using a fresh one if _nonce is 0.
            _pendJump = false;
            _pendAttempts = 0;
            _travelTeleportCalled = true;
            _windowDest = _pendAt;
            EnsureReturnMarker(s_windowId != 0L ? s_windowId : _nonce, _pendAt, _windowOrigin, OpenRemain936());
            ZDO zz = Zdo();
            BeginArrival939(zz != null ? zz.m_uid : ZDOID.None, _nonce != 0L ? _nonce : FreshNonce(),
                _travelConsume || _pendCharge, _travelPaidEssence, _pendAt, "krąg (ponowienie)");
            // These are cleared once they are copied into the arrival record. Consuming or
            // refunding is then left only to SettleArrival939.
            _travelConsume = false;
            _pendCharge = false;
            _travelPaidEssence = false;
            _waitLeave = true;
            s_travel = true;
            s_snap = false;
            s_land = _pendAt;
            s_blockAt = Time.time;
            BlockEnter = true;
            // The static flags match the window path, so TickTravel finishes both kinds of travel
            // the same way.
            s_winWaitLeave = true;
        }

        // Wspólne wejście 939 §V: skok przez krąg, okno i retarget to JEDNA ścieżka przybycia, nie dwie.
        private static void BeginArrival939(ZDOID ring, long nonce, bool consume, bool paidEss,
            Vector3 target, string path) {
            // An arrival still open is settled as failed before it is overwritten. Its charge is
            // then not consumed, and any paid essence is refunded.
            if (s_arr939.On) {
                SettleArrival939(Player.m_localPlayer, MagiaTravel939Rules.Arrival.Failed, "zastąpione nowym skokiem");
            }
            s_arr939 = new Arr939 { On = true, Ring = ring, Nonce = nonce,
                Consume = consume, PaidEss = paidEss, Target = target, At = Time.time, Path = path };
        }

        /// <summary>
        /// Settles at most once per record. On is cleared on the live field before logging, refund
        /// or reply, so a call made during those steps returns early.
        /// </summary>
        private static void SettleArrival939(Player player, MagiaTravel939Rules.Arrival res, string why) {
            if (!s_arr939.On) { return; }
            Arr939 a = s_arr939;
            s_arr939.On = false;
            // With no player the position is NaN, so the logged distance is NaN too.
            Vector3 at = player != null ? player.transform.position
                : new Vector3(float.NaN, float.NaN, float.NaN);
            float ddx = at.x - a.Target.x;
            float ddz = at.z - a.Target.z;
            float dist = Mathf.Sqrt((ddx * ddx) + (ddz * ddz));
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Travel "
                + (res == MagiaTravel939Rules.Arrival.Arrived ? "ARRIVED" : "FAILED")
                + " (" + a.Path + ", " + why + ") feet=" + MagiaBifrostLand.V3(at)
                + " cel=" + MagiaBifrostLand.V3(a.Target) + " odległość=" + dist.ToString("0.##")
                + " m po " + (Time.time - a.At).ToString("0.#") + " s" + (a.Consume
                    ? (res == MagiaTravel939Rules.Arrival.Arrived ? ", ładunek zużyty"
                        : ", ładunek NIE zużyty") : ""));
            if (res == MagiaTravel939Rules.Arrival.Arrived) {
                // 939 B9: ładunek kręgu zużyty PO ARRIVED, nie przy wyjściu (ARRIVEDCONSUME).
                if (a.Consume && a.Ring != ZDOID.None && a.Nonce != 0L) {
                    AskAbout(a.Ring, 21, a.Nonce, 0L, 0L);
                }
                return;
            }
            // On failure, essence is refunded only if it was paid under a real nonce. The failure
            // message appears only for ring arrivals.
            if (a.PaidEss && a.Nonce != 0L) {
                RefundSettled(a.Nonce);
            }
            if (player != null && a.Ring != ZDOID.None) {
                Outcome(player, "Skok Bifrostem się nie udał – ładunek nietknięty"
                    + (a.PaidEss ? ", esencja wraca." : "."));
            }
        }

        internal static void TickTravel() {
            // An arrival left open after teleport handling ended, for example when Judge returned
            // NotArrived, fails 31 s after it began.
            if (s_arr939.On && !s_travel && Time.time > s_arr939.At + 30f + 1f) {
                SettleArrival939(Player.m_localPlayer, MagiaTravel939Rules.Arrival.Failed, "termin bez przybycia");
            }
            // Thirty seconds after s_blockAt, the entry block and travel state are reset. A travel
            // still marked in progress is settled as failed, with the charge not consumed.
            if (BlockEnter && s_blockAt > 0f && Time.time > s_blockAt + 30f) {
                // termin bez teleportacji = FAILED (nie ARRIVED): ładunek NIE zużyty
                if (s_travel && s_arr939.On) {
                    SettleArrival939(Player.m_localPlayer, MagiaTravel939Rules.Arrival.Failed, "termin 30 s");
                }
                BlockEnter = false;
                s_graceOn = false;
                s_travel = false;
                s_snap = false;
                s_blockAt = 0f;
            }
            Player p = Player.m_localPlayer;
            if (p == null) {
                return;
            }
            if (s_travel) {
                // Waits while the game is still teleporting the player, but for no more than 30 s
                // after s_blockAt.
                if (p.IsTeleporting() && Time.time < s_blockAt + 30f) {
                    return;
                }
                if (s_arr939.On) {
                    Vector3 arrAt = p.transform.position;
                    // Judge gets the teleport state, the elapsed time and the horizontal offset
                    // from the target. NotArrived leaves the record open for the 31 s check above.
                    MagiaTravel939Rules.Arrival arr = MagiaTravel939Rules.Judge(
                        p.IsTeleporting(), Time.time - s_arr939.At,
                        arrAt.x - s_arr939.Target.x, arrAt.z - s_arr939.Target.z);
                    if (arr != MagiaTravel939Rules.Arrival.NotArrived) {
                        SettleArrival939(p, arr, arr == MagiaTravel939Rules.Arrival.Arrived
                            ? "przy celu" : (p.IsTeleporting() ? "termin w trakcie" : "daleko od celu (przerwane)"));
                    }
                }
                // After teleporting, the code arms up to 4 landing snaps and a 2 s landing guard.
                // BlockEnter stays on for a 2 s grace period, during which OnTriggerEnter ignores
                // entry.
                s_travel = false;
                s_snap = true;
                s_snapLeft = 4;
                s_guardUntil = Time.time + 2f;
                s_guardSaid = false;
                s_graceOn = true;
                s_grace = Time.time + 2f;
                BlockEnter = true;
                s_blockAt = Time.time;
                MagiaBifrostMapLive.RevealFeet(p.transform.position);
                MagiaBifrostTravelFx.PlayArrival(p.transform.position);
                // For a live window, it records the stay at the return marker and origin under the
                // same id choice as the window path.
                if (s_windowLive) {
                    long stayId = s_travelWinId != 0L ? s_travelWinId : s_windowId;
                    if (stayId != 0L) {
                        MagiaBifrostWindows.Stay(stayId, s_returnMarker, s_returnOrigin);
                    }
                    MagiaBifrostWindows.Rec stRec;
                    if (MagiaBifrostWindows.TryGet(stayId, out stRec)) {
                        stRec.WaitLeave = true;
                    }
                }
                s_winWaitLeave = true;
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Travel teleport-end feet=" + p.transform.position.x.ToString("0.##")
                    + "," + p.transform.position.z.ToString("0.##") + " arrival-beam+stay");
            }
            if (s_graceOn && Time.time >= s_grace) {
                BlockEnter = false;
                s_graceOn = false;
            }
            TickLandGuard(p);
            // One snap attempt runs per tick. Snapping stops when SnapOnce reports it is done or
            // the 4 attempts run out.
            if (!s_snap || s_snapLeft <= 0) {
                return;
            }
            s_snapLeft--;
            if (SnapOnce(p) || s_snapLeft <= 0) {
                s_snap = false;
            }
        }

        /// <summary>
        /// Arms the snap and the 2 s guard for an external landing. Unlike teleport-end, it leaves
        /// BlockEnter and the grace period alone.
        /// </summary>
        internal static void RequestLandingSnap(Vector3 land) {
            s_land = land;
            s_snap = true;
            s_snapLeft = 4;
            s_guardUntil = Time.time + 2f;
            s_guardSaid = false;
        }

        /// <summary>
        /// For 2 s after landing, whenever GuardTrips fires for the player's height and horizontal
        /// distance from s_land, it moves the player to a free spot near s_land. If there is none,
        /// it logs a warning once per guard.
        /// </summary>
        private static void TickLandGuard(Player player) {
            if (s_guardUntil <= 0f || player == null) {
                return;
            }
            float now = Time.time;
            if (now > s_guardUntil) {
                s_guardUntil = 0f;
                return;
            }
            try {
                Vector3 at = player.transform.position;
                float gdx = at.x - s_land.x;
                float gdz = at.z - s_land.z;
                if (!MagiaBifrost928Rules.GuardTrips(now, s_guardUntil, at.y, s_land.y, (gdx * gdx) + (gdz * gdz))) {
                    return;
                }
                Vector3 fix;
                int cand;
                if (MagiaBifrostLand.FindFreeNear(s_land, at.x, at.z, out fix, out cand)) {
                    player.transform.position = fix;
                    CalmFall(player, fix.y);
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Land GUARD above-land " + MagiaBifrostLand.V3(at)
                        + " → " + MagiaBifrostLand.V3(fix) + " land=" + MagiaBifrostLand.V3(s_land)
                        + " cand=" + cand);
                } else if (!s_guardSaid) {
                    s_guardSaid = true;
                    MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag Land GUARD above-land brak wolnego miejsca "
                        + MagiaBifrostLand.V3(at) + " land=" + MagiaBifrostLand.V3(s_land));
                }
            } catch (Exception e) {
                MagiaLog.Site("Bifrost.LandGuard", e);
            }
        }

        /// <summary>
        /// Returns true when snapping is finished and false to try again next tick. A player more
        /// than 2 m from the landing horizontally (4 is 2 squared) is left alone: 1.5 m gives 2.25
        /// &lt; 4 and continues, while 3 m gives 9 and stops.
        /// </summary>
        private static bool SnapOnce(Player player) {
            Vector3 pos = player.transform.position;
            float sdx = pos.x - s_land.x;
            float sdz = pos.z - s_land.z;
            if ((sdx * sdx) + (sdz * sdz) > 4f) {
                return true;
            }
            Vector3 evac;
            if (MagiaBifrostLand.RecoverIfInside(player, s_land, out evac)) {
                player.transform.position = evac;
                CalmFall(player, evac.y);
                return true;
            }
            float y = pos.y;
            bool found = false;
            int mask = MagiaBifrostLand.AllSolidMask();
            // The downward 6 m ray starts no more than 0.6 m above the feet, capped by
            // RecoverRayStartY, so it finds the floor under the player rather than a roof above.
            float start = Mathf.Min(pos.y + 0.6f, MagiaBifrost928Rules.RecoverRayStartY(s_land.y));
            Vector3 from = new Vector3(pos.x, start, pos.z);
            RaycastHit rh;
            if (mask != 0 && Physics.Raycast(from, Vector3.down, out rh, 6f,
                    mask, QueryTriggerInteraction.Ignore) && rh.point.y <= from.y) {
                y = rh.point.y;
                found = true;
            }
            if (!found && ZoneSystem.instance != null) {
                try {
                    // If the ray misses, the game's solid height is sampled from no higher than
                    // 0.5 m above the landing height.
                    found = ZoneSystem.instance.GetSolidHeight(
                        new Vector3(pos.x, Mathf.Min(pos.y, s_land.y + 0.5f), pos.z), out y, 1);
                } catch (Exception e) {
                    MagiaLog.Site("Bifrost.Podloga", e);
                    return false;
                }
            }
            if (!found || !MagiaBifrost928Rules.SnapHeightOk(s_land.y, y)) {
                return false;
            }
            // Ground below water level ends snapping without moving the player.
            if (ZoneSystem.instance != null && y < ZoneSystem.instance.m_waterLevel) {
                return true;
            }
            // Something solid within 2 m above the ground means no headroom, so the snap is
            // retried later.
            if (mask != 0 && Physics.Raycast(new Vector3(pos.x, y + 0.25f, pos.z),
                    Vector3.up, 2f, mask, QueryTriggerInteraction.Ignore)) {
                return false;
            }
            // The player is placed 0.5 m above the found ground, and only if the capsule fits
            // there.
            Vector3 np = new Vector3(pos.x, y + 0.5f, pos.z);
            if (MagiaBifrostLand.CapsuleBlocked(np)) {
                return false;
            }
            player.transform.position = np;
            CalmFall(player, np.y);
            return true;
        }

        /// <summary>
        /// Reads ZoneSystem's m_solidRayMask by reflection. It returns 0 when ZoneSystem is
        /// missing, the field is absent or not an int, or reading throws.
        /// </summary>
        internal static int SolidMask() {
            if (ZoneSystem.instance == null) {
                return 0;
            }
            try {
                FieldInfo f = AccessTools.Field(typeof(ZoneSystem), "m_solidRayMask");
                if (f == null) {
                    return 0;
                }
                object v = f.GetValue(ZoneSystem.instance);
                if (v is int) {
                    return (int)v;
                }
            } catch (Exception e) {
                MagiaLog.Site("Bifrost.Maska", e);
            }
            return 0;
        }

        /// <summary>
        /// Sets m_maxAirAltitude to the new height, so any fall measured from it starts where the
        /// player was placed. It looks the field up on Character first, then on Player, and does
        /// nothing if neither has it.
        /// </summary>
        private static void CalmFall(Player player, float y) {
            try {
                FieldInfo f = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
                if (f == null) {
                    f = AccessTools.Field(typeof(Player), "m_maxAirAltitude");
                }
                if (f != null) {
                    f.SetValue(player, y);
                }
            } catch (Exception e) {
                MagiaLog.Site("Bifrost.Upadek", e);
            }
        }

        /// <summary>
        /// Returns items to an inventory and drops whatever does not fit. It rejects null, a
        /// non-positive amount, an empty name, and names starting with '$'.
        /// </summary>
        internal static bool GiveBack(Inventory inv, string prefab, int amount) {
            if (inv == null || amount <= 0 || string.IsNullOrEmpty(prefab) || prefab[0] == '$') {
                return false;
            }
            int before = 0;
            string sname = null;
            try {
                GameObject sp = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop sd = sp != null ? sp.GetComponent<ItemDrop>() : null;
                sname = sd != null ? sd.m_itemData.m_shared.m_name : null;
                if (sname != null) {
                    before = inv.CountItems(sname);
                }
                if (inv.AddItem(prefab, amount, 1, 0, 0L, "", false, false) != null) {
                    return true;
                }
                // Leftover is measured by how many items of the shared name were actually added.
                // If the name is unknown, added stays 0 and the whole amount is dropped.
                int added = 0;
                if (sname != null) {
                    added = inv.CountItems(sname) - before;
                }
                int leftover = amount - added;
                if (leftover <= 0) {
                    return true;
                }
                Player dp = Player.m_localPlayer;
                if (dp == null || sd == null) {
                    return false;
                }
                ItemDrop.ItemData dd = sd.m_itemData.Clone();
                dd.m_dropPrefab = sp;
                int rem = leftover;
                // Drops in stacks no larger than the max stack size, and at least 1. For example,
                // 30 left with a max of 20 drops 20, then 10, 0.6 m ahead of the player and 1 m
                // up.
                while (rem > 0) {
                    ItemDrop.ItemData part = dd.Clone();
                    part.m_stack = Mathf.Min(rem, Mathf.Max(1, dd.m_shared.m_maxStackSize));
                    rem -= part.m_stack;
                    ItemDrop.DropItem(part, part.m_stack,
                        dp.transform.position + dp.transform.forward * 0.6f + Vector3.up,
                        Quaternion.identity);
                }
                return true;
            } catch (Exception e) {
                MagiaLog.Site("Bifrost.Zwrot", e);
                return false;
            }
        }

        /// <summary>
        /// Resolves the sender to a player id and position. It fails with a reason if the sender is
        /// unknown, too far horizontally (when mustNear is set) or blocked by a ward at this piece.
        /// why is null only on success.
        /// </summary>
        private bool SenderOk(long sender, bool mustNear, out long pid, out string why) {
            pid = 0L;
            why = "nieznany gracz";
            Vector3 at;
            if (!MagiaPillarPiece.SenderInfo(sender, out pid, out at) || pid == 0L) {
                return false;
            }
            float dx = at.x - transform.position.x;
            float dz = at.z - transform.position.z;
            float dist = Mathf.Sqrt((dx * dx) + (dz * dz));
            if (mustNear && !MagiaBifrostAuthRules.NearEnough(dist)) {
                why = "za daleko";
                return false;
            }
            if (WardBlocks(transform.position, pid)) {
                why = "cudzy teren";
                return false;
            }
            why = null;
            return true;
        }

        /// <summary>
        /// If the sender stands within the centre radius _hole, their id is written to the ZDO with
        /// a wait deadline 2 s ahead in network time. No deadline is written when ZNet is missing.
        /// </summary>
        private void NoteInside(ZDO z, long sender) {
            long pid;
            Vector3 at;
            if (!MagiaPillarPiece.SenderInfo(sender, out pid, out at) || pid == 0L) {
                return;
            }
            float ddx = at.x - transform.position.x;
            float ddz = at.z - transform.position.z;
            if (MagiaBifrostAuthRules.InCenter(ddx, ddz, _hole)) {
                z.Set(KWait, pid);
                if (ZNet.instance != null) {
                    z.Set(KWaitUntil, (float)ZNet.instance.GetTimeSeconds() + 2f);
                }
            }
        }

        /// <summary>
        /// A reply to this same peer is delivered by calling the handler directly rather than
        /// sending an RPC. With no valid view, nothing is sent.
        /// </summary>
        private void Reply(long sender, long nonce, int code, int price) {
            if (sender == ZNet.GetUID()) {
                RpcReply(sender, nonce, code, price);
                return;
            }
            if (_view != null && _view.IsValid()) {
                _view.InvokeRPC(sender, "MR_BifrostOdp", new object[] { nonce, code, price });
            }
        }

        private void ReplyGo(long sender, long nonce, string target) {
            if (sender == ZNet.GetUID()) {
                RpcGo(sender, nonce, target);
                return;
            }
            if (_view != null && _view.IsValid()) {
                _view.InvokeRPC(sender, "MR_BifrostJedz", new object[] { nonce, target });
            }
        }

        /// <summary>
        /// Returns the first other live piece whose ZDO holds this nonce as paid, or null.
        /// </summary>
        private MagiaBifrostPiece PeerPaid(long nonce) {
            for (int i = 0; i < Live.Count; i++) {
                MagiaBifrostPiece other = Live[i];
                if (other == null || other == this) {
                    continue;
                }
                ZDO z = other.Zdo();
                if (z != null && z.GetLong(KPaid, 0L) == nonce) {
                    return other;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true when any enabled ward covering the point horizontally is neither created by
        /// pid nor permits pid. Reflected methods are looked up once and cached. A missing
        /// IsEnabled counts as enabled, a missing IsPermitted counts as denied, and any exception
        /// counts as blocked.
        /// </summary>
        private static bool WardBlocks(Vector3 at, long pid) {
            try {
                List<PrivateArea> all = AccessTools.StaticFieldRefAccess<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
                if (all == null) {
                    return false;
                }
                if (!s_wardLooked) {
                    s_wardOn = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
                    s_wardPerm = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
                    s_wardLooked = true;
                }
                MethodInfo onM = s_wardOn;
                MethodInfo permM = s_wardPerm;
                foreach (PrivateArea pa in all) {
                    if (pa == null || Utils.DistanceXZ(pa.transform.position, at) >= pa.m_radius) {
                        continue;
                    }
                    if (onM != null && !(bool)onM.Invoke(pa, null)) {
                        continue;
                    }
                    Piece own = pa.GetComponent<Piece>();
                    if (own != null && own.GetCreator() == pid) {
                        continue;
                    }
                    if (permM != null && (bool)permM.Invoke(pa, new object[] { pid })) {
                        continue;
                    }
                    return true;
                }
            } catch (Exception e) {
                MagiaLog.Site("Bifrost.Teren", e);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reacts only to the local player. _inside is set before the gates, so presence is
        /// recorded even when travel cannot start. Passing every gate sends a request with a fresh
        /// nonce.
        /// </summary>
        private void OnTriggerEnter(Collider other) {
            try {
                Player p = other.GetComponent<Player>();
                if (p == null || p != Player.m_localPlayer) {
                    return;
                }
                _inside = true;
                if (BlockEnter || _waitLeave || s_travel || _travelActive || !OpenNow()) {
                    return;
                }
                if (!MagiaBifrostTravelRules.MayTeleportOnEnterTrigger()) {
                    return;
                }
                _nonce = FreshNonce();
                AskServer(4, _nonce);
            } catch (Exception e) {
                MagiaLog.Site("Bifrost.Wejscie", e);
            }
        }

        /// <summary>
        /// Plays effects when the ZDO effect value changes. _seenFx is updated even during the
        /// local player's own travel, so an effect is not replayed afterwards. Values 1, 2, 4 and 5
        /// are handled, and any other value is ignored.
        /// </summary>
        private void ObserveRemoteFx() {
            ZDO z = Zdo();
            if (z == null) {
                return;
            }
            int fx = z.GetInt(KFx, 0);
            if (fx == _seenFx) {
                return;
            }
            _seenFx = fx;
            if (_travelActive) {
                return;
            }
            if (fx == 1) {
                MagiaBifrostTravelFx.PlaySource(transform.position, MagiaBifrostTravelRules.Phase.Binding);
                return;
            }
            if (fx == 5) {
                long cid = z.GetLong(KWinId, 0L);
                // Without a stored window id, the ZDO's uid number is used, or 1 when that is 0.
                // An offset with both horizontal parts at zero is passed as Vector3.zero.
                if (cid == 0L) { cid = z.m_uid.ID != 0u ? (long)z.m_uid.ID : 1L; }
                float cdx = z.GetFloat(KWinDx);
                float cdy = z.GetFloat(KWinDy);
                float cdz = z.GetFloat(KWinDz);
                MagiaBifrostWindows.Stay(cid, transform.position,
                    cdx != 0f || cdz != 0f ? new Vector3(cdx, cdy, cdz) : Vector3.zero);
                return;
            }
            if (fx == 2) {
                MagiaBifrostTravelFx.PlaySource(transform.position, MagiaBifrostTravelRules.Phase.PillarRise);
                return;
            }
            if (fx == 4) {
                MagiaBifrostTravelFx.PlayArrival(transform.position);
            }
        }
    }
}
