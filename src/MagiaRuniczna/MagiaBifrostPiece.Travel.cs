/*
 * Runs the local player's trip through a Bifrost piece as a timed phase sequence and keeps the
 * shared passage windows in step with it. BeginTravel arms per-piece state in Binding,
 * TickTravelSequence moves it each frame to OpenWaiting, where the player must step into the ring,
 * then to PillarRise, and DoTeleportNow resolves a landing spot and teleports. Window state is
 * held three ways: on the piece's ZDO (written directly when this peer may write, otherwise sent
 * as a request), in static fields, and in the MagiaBifrostWindows registry shared by all pieces.
 * TickWindowStatic expires registry entries and starts a return or repeat trip when the player
 * stands in either ring of a live window. TickMarkerFromZdo rebuilds that entry for peers that see
 * only the ZDO.
 */
using System;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;

namespace MagiaRuniczna;

public partial class MagiaBifrostPiece : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Arms a trip to at and starts the Binding phase. It does nothing without a local player or
    /// while a trip is already active, and it refuses while either re-entry lock runs. For a return
    /// trip the charge and essence flags are forced false, so later checks of _travelPaidEssence in
    /// this file see nothing to refund.
    /// </summary>
    void BeginTravel(Vector3 at, bool consumeCharge, bool usedReply,
        bool paidEssence = true, int paidAmount = 0, bool isReturn = false)
    {
        Player lp = Player.m_localPlayer;
        if (lp == null) return;
        if (_travelActive) return;
        // Both locks are checked because DoTeleportNow copies the per-piece lock into the static
        // one. Arriving at a different piece therefore still blocks an immediate bounce back.
        if (MagiaBifrostTravelRules.ReEntryLocked(Time.time, _reEntryLockUntil)
            || MagiaBifrostTravelRules.ReEntryLocked(Time.time, s_reEntryLockUntil))
        {
            Outcome(lp, "Poczekaj chwilę przed kolejnym wejściem (anty-odbicie).");
            return;
        }
        _pendAt = at;
        _pendJump = false;
        _travelConsume = consumeCharge && !isReturn;
        _travelUsedReply = usedReply;
        _travelBindDone = false;
        _travelPillarDone = false;
        _travelTeleportCalled = false;
        _travelEnteredCenter = false;
        _travelPaidEssence = paidEssence && !isReturn;
        _travelPaidAmount = paidAmount;
        _travelIsReturn = isReturn;
        _deathRefunded = false;
        _settleNonce = 0L;
        // _travelFrom is where the player stood at the start, later compared with the landing spot
        // to reject a jump onto itself. _windowOrigin is this piece's position, used as the origin
        // end of the window.
        _travelFrom = lp.transform.position;
        _windowOrigin = transform.position;
        _windowDest = at;
        _travelActive = true;
        _travelPhase = MagiaBifrostTravelRules.Phase.Binding;
        _travelPhaseAt = Time.time;
        BlockEnter = false;
        // Starting with _waitLeave true means a player already standing in the ring must step out
        // once before entering counts.
        _waitLeave = true;
        SetFxZdo(MagiaBifrostTravelRules.Phase.Binding);
        MagiaBifrostTravelFx.PlaySource(transform.position, MagiaBifrostTravelRules.Phase.Binding);
        MagiaRunicznaPlugin.Log?.LogInfo(
            "Bifrost.Diag Travel BEGIN binding → open-wait → " + at.x.ToString("0.##") + "," + at.y.ToString("0.##") + "," + at.z.ToString("0.##")
            + " reply=" + usedReply + " consume=" + _travelConsume + " return=" + isReturn);
        if (!isReturn)
            Outcome(lp, "Zawiązuję Bifrost… Wejdź w krąg, gdy połączenie będzie otwarte.");
        else
            Outcome(lp, "Powrót Bifrostem… Wejdź w marker / krąg.");
    }

    /// <summary>
    /// Stops the local trip and resets the published phase to Idle; whether the window closes
    /// depends on why. A reason containing "timeout" during Binding or OpenWaiting, or a reason the
    /// terminal-failure rule accepts, refunds the ring by the ZDO id and clears the window ZDO. Any
    /// other reason leaves the window open, and the passage stay effect stops only when no window
    /// is live. A null why skips the timeout checks.
    /// </summary>
    void CancelTravel(string why)
    {
        if (!_travelActive) return;
        MagiaRunicznaPlugin.Log?.LogWarning(
            "Bifrost.Diag Travel CANCEL " + why + " phase=" + MagiaBifrostTravelRules.PhaseName(_travelPhase));
        // hadOpen has to be read here, before _travelPhase is reset to Idle below.
        bool hadOpen = _travelPhase == MagiaBifrostTravelRules.Phase.OpenWaiting
            || _travelPhase == MagiaBifrostTravelRules.Phase.Binding;
        _travelActive = false;
        _travelPhase = MagiaBifrostTravelRules.Phase.Idle;
        _pendJump = false;
        _windowOpenLocal = false;
        SetFxZdo(MagiaBifrostTravelRules.Phase.Idle);
        // && binds tighter than ||, so the terminal-failure test refunds whatever the phase was.
        if (hadOpen && why != null && why.IndexOf("timeout", StringComparison.Ordinal) >= 0
            || MagiaBifrostAudit923Rules.TerminalFailureClosesWindow(why))
        {
            var vx = Zdo();
            if (vx != null) MagiaPassageEssence936.RefundRing936(vx.m_uid, why);
        }
        if (hadOpen && why != null && why.IndexOf("timeout", StringComparison.Ordinal) >= 0)
        {
            ClearWindowZdo();
            return;
        }
        if (MagiaBifrostAudit923Rules.TerminalFailureClosesWindow(why))
        {
            ClearWindowZdo();
            return;
        }
        if (hadOpen && !MagiaBifrostWindows.AnyLive(Time.time) && !s_windowLive)
        {
            // Prefers the static window id and falls back to this piece's nonce, the same choice
            // used when the stay effect was started in TickTravelSequence.
            long wid = s_windowId != 0L ? s_windowId : _nonce;
            if (wid != 0L) MagiaBifrostTravelFx.StopPassageStay(wid);
        }
    }

    /// <summary>
    /// Publishes the phase as an int on the ZDO so other peers can show its effects. Without write
    /// rights it sends a request with code 35 instead, using the piece nonce or a fresh one when
    /// none is set yet.
    /// </summary>
    void SetFxZdo(MagiaBifrostTravelRules.Phase phase)
    {
        var z = Zdo();
        if (z == null) return;
        if (CanWrite(z))
        {
            WriteFxFields(z, (int)phase);
            return;
        }
        long nn = _nonce != 0L ? _nonce : FreshNonce();
        AskAbout(z.m_uid, 35, nn, (int)phase, 0L);
    }

    void TickTravelSequence()
    {
        // The frame-count guard makes several calls in one frame advance the sequence only once.
        if (_travelTickFrame937 == UnityEngine.Time.frameCount) return;
        _travelTickFrame937 = UnityEngine.Time.frameCount;
        if (!_travelActive) return;
        Player pp = Player.m_localPlayer;
        if (pp == null)
        {
            // If the player is gone, the refund decision is taken from the paid and
            // already-refunded flags. _deathRefunded is set only when RefundSettled reports the
            // refund settled.
            bool refundPlayerGone = MagiaBifrostAudit901Rules.ShouldRefundOnCancel(_travelPaidEssence, _deathRefunded);
            CancelTravel("no-player");
            if (refundPlayerGone && RefundSettled(_nonce)) _deathRefunded = true;
            return;
        }
        // ph is the number of seconds spent in the current phase; every phase change resets
        // _travelPhaseAt.
        float ph = Time.time - _travelPhaseAt;
        int ox = Extra205();
        // winTotal is the open-window length taken from the boot setting and adjusted by
        // Extra205's value.
        float winTotal = MagiaBifrost4205Rules.OpenSec(MagiaBifrostBoot.OpenSeconds(), ox);
        if (_travelPhase == MagiaBifrostTravelRules.Phase.OpenWaiting)
        {
            // _waitLeave clears as soon as the player is outside the enter zone, and only after
            // that does entering the ring count.
            if (_waitLeave)
            {
                var pos = pp.transform.position;
                if (!MagiaBifrostAudit923Rules.InEnterCenter3D(pos.x - transform.position.x, pos.y - transform.position.y, pos.z - transform.position.z, 0.75f, 2.5f))
                    _waitLeave = false;
            }
            // v0.42.936: termin okna z ZDO ma pierwszeństwo przed lokalnym licznikiem.
            float phWait = ph;
            float zRemain = ZdoOpenRemain936();
            // Example: winTotal 60 and ph 50 leave 10 s locally. If the ZDO reports 30 s remaining
            // (more than 10.5), phWait becomes 60 − 30 = 30, so the timeout follows the later ZDO
            // deadline. A gap of 0.5 s or less is ignored.
            if (zRemain > winTotal - ph + 0.5f)
                phWait = winTotal - zRemain; // doliczaj od ZDO: nigdy nie kasuj okna lokalnie za wczesnie
            if (MagiaBifrostTravelRules.IsOpenTimedOut(_travelPhase, phWait, winTotal))
            {
                // The refund is decided before CancelTravel runs; the window ZDO is cleared and
                // the enter block released whether or not essence comes back.
                bool refund = MagiaBifrostTravelRules.TimeoutShouldRefund(_travelPhase, _travelPaidEssence, true);
                CancelTravel("open-wait-timeout");
                if (refund) RefundNonce(_nonce);
                ClearWindowZdo();
                Outcome(pp, refund
                    ? "Połączenie wygasło — esencja wróciła. Wejdź w krąg wcześniej następnym razem."
                    : "Połączenie wygasło.");
                BlockEnter = false;
                _waitLeave = false;
                return;
            }
            var me = pp.transform.position;
            bool inEnterCenter = MagiaBifrostAudit923Rules.InEnterCenter3D(me.x - transform.position.x, me.y - transform.position.y, me.z - transform.position.z, 0.75f, 2.5f);
            // nearRail is true only once the player has left the ring at least once since the
            // phase began.
            bool nearRail = !_waitLeave;
            // Entry also needs both re-entry locks clear. It moves straight to PillarRise with a
            // fresh phase timer, and _travelEnteredCenter records that entry for the final path
            // report.
            if (MagiaBifrostTravelRules.MayEnterToStartPillar(_travelPhase, inEnterCenter, nearRail)
                && !MagiaBifrostTravelRules.ReEntryLocked(Time.time, _reEntryLockUntil)
                && !MagiaBifrostTravelRules.ReEntryLocked(Time.time, s_reEntryLockUntil))
            {
                _travelEnteredCenter = true;
                _travelPhase = MagiaBifrostTravelRules.Phase.PillarRise;
                _travelPhaseAt = Time.time;
                SetFxZdo(MagiaBifrostTravelRules.Phase.PillarRise);
                MagiaBifrostTravelFx.PlaySource(transform.position, MagiaBifrostTravelRules.Phase.PillarRise);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Travel ENTER→PILLAR-UP");
            }
            // OpenWaiting always returns here, so Advance never moves it on. The phase ends only
            // by entry into the ring or by timeout.
            return;
        }
        if (_travelPhase == MagiaBifrostTravelRules.Phase.Binding)
        {
            // _travelBindDone only feeds the diagnostic path reports; it becomes true after 2.5 s
            // in Binding.
            if (ph >= 2.5f) _travelBindDone = true;
        }
        // Once MayCallTeleport allows it, the teleport is attempted each tick until
        // _travelTeleportCalled is set. While a retry is pending (_pendJump), DoTeleportNow
        // returns at once.
        if (_travelPhase == MagiaBifrostTravelRules.Phase.PillarRise
            && MagiaBifrostTravelRules.MayCallTeleport(_travelPhase, ph) && !_travelTeleportCalled)
        {
            _travelPillarDone = true;
            DoTeleportNow();
            return;
        }
        // Advance moves the phase by elapsed time; the branches below run each phase's entry
        // actions once, on the tick of the change.
        var next = MagiaBifrostTravelRules.Advance(_travelPhase, ph, winTotal);
        if (next != _travelPhase)
        {
            _travelPhase = next;
            _travelPhaseAt = Time.time;
            if (_travelPhase == MagiaBifrostTravelRules.Phase.OpenWaiting)
            {
                _openWaitStartedAt = Time.time;
                _windowOpenLocal = true;
                // Opening the window publishes its deadline and both ends on the ZDO and in the
                // registry. The stay effect below is keyed by the same id rule as in CancelTravel.
                WriteWindowZdo(winTotal);
                SetFxZdo(MagiaBifrostTravelRules.Phase.OpenWaiting);
                MagiaBifrostWindows.Stay(s_windowId != 0L ? s_windowId : _nonce, transform.position, _windowDest);
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Bifrost.Diag Travel OPEN-WAITING " + winTotal.ToString("0") + "s — czekam na środek kręgu; stay-fx origin+dest");
                Outcome(pp, MagiaBifrostTravelRules.OpenWaitingHoverMessage());
            }
            else if (_travelPhase == MagiaBifrostTravelRules.Phase.PillarRise)
            {
                SetFxZdo(MagiaBifrostTravelRules.Phase.PillarRise);
                MagiaBifrostTravelFx.PlaySource(transform.position, MagiaBifrostTravelRules.Phase.PillarRise);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Travel PILLAR-UP");
            }
            else if (_travelPhase == MagiaBifrostTravelRules.Phase.Arrival)
            {
                SetFxZdo(MagiaBifrostTravelRules.Phase.Arrival);
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Bifrost.Diag Travel ARRIVAL scheduled-on-land at=" + _pendAt.x.ToString("0.##") + "," + _pendAt.z.ToString("0.##"));
            }
            else if (_travelPhase == MagiaBifrostTravelRules.Phase.Idle)
            {
                // Reaching Idle ends the trip without CancelTravel, so no refund is made and the
                // window is not cleared here.
                _travelActive = false;
                SetFxZdo(MagiaBifrostTravelRules.Phase.Idle);
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Bifrost.Diag Travel DONE teleportCalled=" + _travelTeleportCalled + " entered=" + _travelEnteredCenter
                    + " path=" + MagiaBifrostTravelRules.JumpPathEndsInTeleport(_travelUsedReply, _travelBindDone, _travelEnteredCenter, _travelPillarDone, _travelTeleportCalled));
            }
        }
    }

    /// <summary>
    /// Resolves a landing spot and teleports the player. The target is the window marker unless
    /// that lies within 1 unit of the world origin, in which case _pendAt is used. The exit point
    /// is placed in front of the marker, snapped to the ground, and checked against teleport
    /// restrictions and land resolution. Terrain still loading, or a landing too far from the
    /// marker, sets up a pending retry; an unsafe landing or a block cancels the trip and refunds
    /// paid essence.
    /// </summary>
    void DoTeleportNow()
    {
        Player lp = Player.m_localPlayer;
        if (lp == null) { CancelTravel("no-player-tp"); return; }
        if (_pendJump) return;
        // v0.42.899: cel to marker okna (_windowDest), a gdy go brak — _pendAt.
        Vector3 tp = _windowDest.sqrMagnitude > 1f ? _windowDest : _pendAt;
        if (MagiaBifrostTravelRules.LandLooksLikeSelf(_travelFrom.x, _travelFrom.z, tp.x, tp.z))
        {
            CancelTravel("land-is-self");
            Outcome(lp, "Cel skoku nieważny.");
            return;
        }
        float outX, outY, outZ;
        MagiaBifrostTravelRules.ExitInFrontOfMarker(
            tp.x, tp.y, tp.z,
            _travelFrom.x, _travelFrom.z,
            lp.transform.forward.x, lp.transform.forward.z,
            out outX, out outY, out outZ);
        try
        {
            float h;
            // Probes solid height from 50 units above the exit point. If the probe fails or
            // throws, the exception is logged and the computed height is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(new Vector3(outX, outY + 50f, outZ), out h, 1)) outY = h;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("Bifrost.LandHeight", ex);
        }
        bool noPortals = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals);
        // Both ore-style restrictions (IsTeleportable(false)) and the world's NoPortals key block
        // the jump, and the message says which one applied.
        if (!MagiaBifrostTravelRules.MayPlayerTeleport(lp.IsTeleportable(false), noPortals))
        {
            CancelTravel("blocked-teleport");
            Outcome(lp, noPortals
                ? MagiaBifrostTravelRules.BlockedByNoPortalsMessage()
                : MagiaBifrostTravelRules.BlockedByOreMessage());
            if (_travelPaidEssence) RefundNonce(_nonce);
            return;
        }
        Vector3 landPos = new Vector3(outX, outY, outZ);
        var lr = MagiaBifrostLand.Resolve(landPos, out landPos, out string land919);
        // Unloaded terrain and a landing more than 16 units horizontally from the marker both take
        // the retry path. The first retry is due in 0.3 s and keeps the marker tp as the target,
        // not the resolved spot.
        if (lr == MagiaBifrostLand.Result.WaitingTerrain
            || MagiaBifrostAudit919Rules.LandTooFar(tp.x, tp.z, landPos.x, landPos.z, 16f))
        {
            _pendAttempts = 1;
            _pendFirstTry = Time.time;
            _pendAtTime = Time.time + 0.3f;
            _pendAt = tp;
            _pendJump = true;
            Outcome(lp, MagiaBifrostAudit901Rules.LoadingTargetMessage());
            MagiaRunicznaPlugin.Log?.LogWarning(
                "Bifrost.Diag land WAIT terrain why=" + land919 + " keepDest=" + tp.x.ToString("0.##") + "," + tp.z.ToString("0.##"));
            return;
        }
        if (lr == MagiaBifrostLand.Result.None)
        {
            CancelTravel("unsafe-land");
            Outcome(lp, MagiaBifrostAudit905Rules.UnsafeLandMessage());
            if (_travelPaidEssence) RefundNonce(_nonce);
            return;
        }
        MagiaRunicznaPlugin.Log?.LogInfo(
            "Bifrost.Diag TeleportTo TRY at=" + landPos.x.ToString("0.##") + "," + landPos.y.ToString("0.##") + "," + landPos.z.ToString("0.##")
            + " marker=" + _pendAt.x.ToString("0.##") + "," + _pendAt.z.ToString("0.##")
            + " bind=" + _travelBindDone + " entered=" + _travelEnteredCenter + " pillar=" + _travelPillarDone
            + " reply=" + _travelUsedReply + " land=" + lr);
        // If TeleportTo returns false, the retry keeps the already resolved landPos as its target.
        if (!lp.TeleportTo(landPos, lp.transform.rotation, true))
        {
            _pendAttempts = 1;
            _pendFirstTry = Time.time;
            _pendAtTime = Time.time + 0.3f;
            _pendAt = landPos;
            _pendJump = true;
            Outcome(lp, MagiaBifrostAudit901Rules.LoadingTargetMessage());
            MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag TeleportTo FALSE — retry loading");
            return;
        }
        // On success, arrival handling gets the charge and essence flags. The flags are then
        // cleared, so later checks in this file see nothing left to charge or refund.
        _pendAttempts = 0;
        _travelTeleportCalled = true;
        _pendJump = false;
        var zTp = Zdo();
        BeginArrival939(zTp != null ? zTp.m_uid : ZDOID.None, _nonce != 0L ? _nonce : FreshNonce(), _travelConsume, _travelPaidEssence, landPos, "krąg");
        _travelConsume = false;
        _travelPaidEssence = false;
        _waitLeave = true;
        // s_travel stops TickWindowStatic from scanning for ring entry while this jump is in
        // flight.
        s_travel = true;
        s_snap = false;
        s_land = landPos;
        s_blockAt = Time.time;
        BlockEnter = true;
        // The same lock deadline goes to the piece and to the static copy; BeginTravel and the
        // window scan read the static one.
        _reEntryLockUntil = MagiaBifrostTravelRules.ReEntryLockUntil(Time.time);
        s_reEntryLockUntil = _reEntryLockUntil;
        // Powrót „na miejsce”: stały ring origin→dest od startu skoku.
        _windowDest = landPos;
        _pendAt = landPos;
        // The return marker gets at least 3 s of life, because EnsureReturnMarker floors remainSec
        // there.
        EnsureReturnMarker(s_windowId != 0L ? s_windowId : _nonce, landPos, _windowOrigin, OpenRemain936());
        // Both the static and the registry WaitLeave are set, so the player standing on the
        // arrival ring does not immediately trigger a trip back.
        s_winWaitLeave = true;
        if (MagiaBifrostWindows.TryGet(s_windowId != 0L ? s_windowId : _nonce, out var wr))
            wr.WaitLeave = true;
        // Teleport is set as the phase here so that Advance drives the rest of the sequence from
        // this point.
        _travelPhase = MagiaBifrostTravelRules.Phase.Teleport;
        _travelPhaseAt = Time.time;
        MagiaRunicznaPlugin.Log?.LogInfo(
            "Bifrost.Diag TeleportTo OK pathEnds=" + MagiaBifrostTravelRules.JumpPathEndsInTeleport(_travelUsedReply, _travelBindDone, _travelEnteredCenter, _travelPillarDone, true));
    }

    /// <summary>
    /// Opens the window under an id taken from the nonce, or a fresh one if the nonce is zero. The
    /// id goes into the static and owned-id fields and into a registry entry with a local-time
    /// deadline, and both ends are preloaded. The ZDO then receives the deadline and ends directly,
    /// or through a request with code 36 when this peer cannot write.
    /// </summary>
    void WriteWindowZdo(float openSec)
    {
        var z = Zdo();
        if (z == null) return;
        // The ZDO deadline uses ZNet time so that peers share one clock, while the static and
        // registry deadlines use local Time.time.
        float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;

        long winId = _nonce != 0L ? _nonce : FreshNonce();
        s_windowId = winId;
        _ownWinId = winId;
        s_windowFinished = false;
        s_returnMarker = _windowDest;
        s_returnOrigin = _windowOrigin;
        s_windowUntil = Time.time + openSec;
        s_windowLive = true;
        MagiaBifrostWindows.Upsert(winId, _windowOrigin, _windowDest, s_windowUntil);
        MagiaBifrostLand.Preload(_windowDest);
        MagiaBifrostLand.Preload(_windowOrigin);

        if (CanWrite(z))
        {
            z.Set(KOpenUntil, now + openSec);
            z.Set(KWinOx, _windowOrigin.x);
            z.Set(KWinOy, _windowOrigin.y);
            z.Set(KWinOz, _windowOrigin.z);
            z.Set(KWinDx, _windowDest.x);
            z.Set(KWinDy, _windowDest.y);
            z.Set(KWinDz, _windowDest.z);
            z.Set(KWinPaid, 1);
            z.Set(KWinId, winId);
            return;
        }
        long nn = winId;
        // The open time travels as milliseconds: 60 s is sent as 60000.
        AskAboutExt(z.m_uid, 36, nn, (long)(openSec * 1000f), 0L, true,
            _windowOrigin.x, _windowOrigin.y, _windowOrigin.z,
            _windowDest.x, _windowDest.y, _windowDest.z);
    }

    /// <summary>
    /// Closes the window this piece opened. The id is _ownWinId, or else the ZDO's window id when
    /// the registry knows it, and CloseId resolves it against the static id and nonce. The ZDO
    /// deadline and paid flag are zeroed only when the ZDO still carries that id; a newer window is
    /// left open.
    /// </summary>
    void ClearWindowZdo()
    {
        _windowOpenLocal = false;
        long closeId = _ownWinId;
        try
        {
            var z = Zdo();
            long openId = z != null ? z.GetLong(KWinId, 0) : 0;
            if (closeId == 0 && openId != 0 && MagiaBifrostWindows.TryGet(openId, out _))
                closeId = openId;
        }
        catch (Exception ex) { MagiaLog.Site("Bifrost.ClearWindow.Own", ex); }
        closeId = MagiaBifrostAudit926Rules.CloseId(closeId, s_windowId, _nonce);
        _ownWinId = 0L;
        if (closeId != 0L) s_windowClosedId = closeId;
        if (s_winTravel && s_travelWinId == closeId) s_winTravel = false;
        var www = Zdo();
        if (www != null)
        {
            if (CanWrite(www) && !MagiaBifrostAudit926Rules.CloseApplies(www.GetLong(KWinId, 0), closeId))
            {
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Bifrost.Diag ClearWindowZdo stale id=" + closeId + " current=" + www.GetLong(KWinId, 0) + " — nowsze okno zostaje");
            }
            else if (CanWrite(www))
            {
                www.Set(KOpenUntil, 0f);
                www.Set(KWinPaid, 0);
                if (closeId != 0L) www.Set(KWinClosed, closeId);
            }
            else
            {
                long nn = _nonce != 0L ? _nonce : FreshNonce();
                AskAbout(www.m_uid, 38, nn, closeId, 0L);
            }
        }
        MagiaBifrostWindows.Close(closeId);
        // The static window is marked finished only when no window at all remains live.
        s_windowLive = MagiaBifrostWindows.AnyLive(Time.time);
        if (!s_windowLive)
        {
            s_windowUntil = 0f;
            s_windowFinished = true;
        }
    }

    /// <summary>
    /// Uses the current static window id.
    /// </summary>
    static void EnsureReturnMarker(Vector3 dest, Vector3 origin, float remainSec)
    {
        EnsureReturnMarker(s_windowId, dest, origin, remainSec);
    }

    /// <summary>
    /// Sets the return ring. remainSec is floored at 3 s and a zero id means the current static
    /// one. Static deadline fields change only when the id is the current window or no window is
    /// current. For an existing entry, MoveDest runs after Upsert.
    /// </summary>
    static void EnsureReturnMarker(long winId, Vector3 dest, Vector3 origin, float remainSec)
    {
        if (remainSec < 3f) remainSec = 3f;
        if (winId == 0L) winId = s_windowId;
        s_returnMarker = dest;
        s_returnOrigin = origin;
        if (winId == s_windowId || s_windowId == 0L)
        {
            s_windowUntil = Time.time + remainSec;
            s_windowLive = true;
            s_windowId = winId;
        }
        bool existed = MagiaBifrostWindows.TryGet(winId, out _);
        MagiaBifrostWindows.Upsert(winId, origin, dest, Time.time + remainSec);
        if (existed) MagiaBifrostWindows.MoveDest(winId, dest);
        MagiaRunicznaPlugin.Log?.LogInfo(
            "Bifrost.Diag ReturnMarker id=" + winId + " at=" + dest.x.ToString("0.##") + "," + dest.z.ToString("0.##")
            + " remain=" + remainSec.ToString("0") + "s net=ZDO");
    }

    /// Daleki gracz: ustal dest+deadline z ZDO — jedyne zrodlo dla sieci.
    void TickMarkerFromZdo()
    {
        try
        {
            // The ZDO path runs only when the sync rule allows it and the late-joiner rule accepts
            // the paid flag and ZNet deadline.
            if (!MagiaBifrostAudit901Rules.MarkerShouldSyncViaZdo()) return;
            var z = Zdo();
            if (z == null) return;
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
            float until = z.GetFloat(KOpenUntil, 0f);
            if (!MagiaBifrostAudit901Rules.LateJoinerSpawnsMarker(z.GetInt(KWinPaid, 0) != 0, now, until)) return;
            long winId = z.GetLong(KWinId, 0L);
            long closedId = z.GetLong(KWinClosed, 0L);
            // Windows this peer has already closed, or whose id matches the ZDO's closed id, are
            // not reopened.
            if (winId != 0L && (MagiaBifrostWindows.IsClosed(winId)
                || MagiaBifrostAudit923Rules.LateOpenMustBeIgnored(winId, closedId, closedId != 0L && winId == closedId)))
                return;
            // A ZDO without a window id falls back to its uid's ID, or to 1 when that is zero.
            if (winId == 0L) winId = z.m_uid.ID != 0 ? (long)z.m_uid.ID : 1L;
            float dx = z.GetFloat(KWinDx, 0f), dy = z.GetFloat(KWinDy, 0f), dz = z.GetFloat(KWinDz, 0f);
            float ox = z.GetFloat(KWinOx, 0f), oy = z.GetFloat(KWinOy, 0f), oz = z.GetFloat(KWinOz, 0f);
            Vector3 dest = new Vector3(dx, dy, dz);
            Vector3 origin = new Vector3(ox, oy, oz);
            // Converts the ZNet deadline to local time: until 1000 and now 990 give a local
            // deadline of Time.time + 10.
            float remain = until - now;
            MagiaBifrostWindows.Upsert(winId, origin, dest, Time.time + remain);
            s_windowLive = MagiaBifrostWindows.AnyLive(Time.time);
            // Static fields adopt this window only when none is current or it is the same one.
            if (s_windowId == 0L || s_windowId == winId)
            {
                s_windowId = winId;
                s_returnMarker = dest;
                s_returnOrigin = origin;
                s_windowUntil = Time.time + remain;
                s_windowFinished = false;
            }
        }
        catch (Exception ex) { MagiaLog.Site("Bifrost.MarkerZdo", ex); }
    }

    void TickCode6Watch()
    {
        // A negative _code6WatchAt means the watchdog is disarmed. After 8 s it disarms itself and
        // shows a failure message once, and the trip itself is left untouched.
        if (_code6WatchAt < 0f) return;
        if (!MagiaBifrostAudit901Rules.Code6WatchExpired(_code6WatchAt, Time.time, 8f)) return;
        _code6WatchAt = -1f;
        Player p = Player.m_localPlayer;
        if (p != null) Outcome(p, MagiaBifrostAudit901Rules.OwnerSilentFailMessage());
        MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag code6 watchdog expired → fail msg (no silent cancel)");
    }

    void TickOpenWindow()
    {
        TickWindowStatic();
    }

    /// <summary>
    /// Reports any passage in progress. That means a live registry window, the static window before
    /// its deadline and not finished, a window trip younger than 15 s, a live temporary passage, or
    /// any piece in Binding, OpenWaiting or PillarRise. Exceptions are logged and count as false.
    /// </summary>
    internal static bool HasActivePassage()
    {
        try
        {
            if (MagiaBifrostWindows.AnyLive(Time.time)) return true;
            if (s_windowLive && Time.time < s_windowUntil && !s_windowFinished) return true;
            if (s_winTravel && !MagiaBifrostAudit923Rules.TravelPastDeadline(s_winTravelStartedAt, Time.time, 15f)) return true;
            if (MagiaBifrostTempPassage.IsLive) return true;
            for (int i = 0; i < Live.Count; i++)
            {
                var p = Live[i];
                if (p != null && p._travelActive
                    && (p._travelPhase == MagiaBifrostTravelRules.Phase.OpenWaiting
                        || p._travelPhase == MagiaBifrostTravelRules.Phase.Binding
                        || p._travelPhase == MagiaBifrostTravelRules.Phase.PillarRise))
                    return true;
            }
        }
        catch (Exception ex) { MagiaLog.Site("Bifrost.HasActivePassage", ex); }
        return false;
    }

    /// <summary>
    /// Runs once per frame across all pieces. The first pass closes expired entries and syncs
    /// pillars on the rest. It then either ticks an active window trip or scans for the player
    /// entering a ring.
    /// </summary>
    internal static void TickWindowStatic()
    {
        if (s_winTickFrame == Time.frameCount) return;
        s_winTickFrame = Time.frameCount;
        try
        {
            float now = Time.time;
            var ids = MagiaBifrostWindows.SnapshotIds();
            for (int wi = 0; wi < ids.Count; wi++)
            {
                long wid = ids[wi];
                if (!MagiaBifrostWindows.TryGet(wid, out var rr)) continue;
                // The window being travelled through is kept past its deadline so the trip can
                // finish.
                if (now >= rr.Until && (!s_winTravel || s_travelWinId != wid))
                {
                    if (wid != 0L) s_windowClosedId = wid;
                    CloseWindowRecord(wid);
                    continue;
                }
                MagiaBifrostWindows.SyncPillars(rr);
            }
            s_windowLive = MagiaBifrostWindows.AnyLive(now);
            if (!s_windowLive && !s_winTravel)
                s_windowFinished = s_windowId == 0L || MagiaBifrostWindows.IsClosed(s_windowId);
            if (s_winTravel)
            {
                TickWindowTravel();
                return;
            }
            if (!s_windowLive || Player.m_localPlayer == null) return;
            // No entry scan runs while a piece teleport is in flight, while any piece trip is
            // active, or while the static re-entry lock runs.
            if (s_travel) return;
            for (int i = 0; i < Live.Count; i++)
            {
                var p = Live[i];
                if (p != null && p._travelActive) return;
            }
            var me = Player.m_localPlayer.transform.position;
            if (MagiaBifrostTravelRules.ReEntryLocked(Time.time, s_reEntryLockUntil))
                return;
            // The id snapshot is taken again because the first pass may have closed entries.
            ids = MagiaBifrostWindows.SnapshotIds();
            for (int ii = 0; ii < ids.Count; ii++)
            {
                long wid = ids[ii];
                if (!MagiaBifrostWindows.TryGet(wid, out var ww)) continue;
                // While WaitLeave is set, the window is skipped as long as the player is in either
                // ring; the flag clears once the player is outside both.
                if (ww.WaitLeave)
                {
                    if (InWindowEnter(me, ww.Dest) || InWindowEnter(me, ww.Origin))
                        continue;
                    ww.WaitLeave = false;
                }
                // The destination ring is checked first, so standing there starts a trip back to
                // the origin, and the origin ring sends the player to the destination again.
                if (InWindowEnter(me, ww.Dest))
                {
                    BeginWindowTravel(ww.Dest, ww.Origin, "return-to-origin", wid);
                    return;
                }
                if (InWindowEnter(me, ww.Origin))
                {
                    BeginWindowTravel(ww.Origin, ww.Dest, "again-to-dest", wid);
                    return;
                }
            }
        }
        catch (Exception ex) { MagiaLog.Site("Bifrost.TickWindowStatic", ex); }
    }

    /// <summary>
    /// Closes a registry entry, ends a window trip that used it, and marks the static window
    /// finished if it matches. Every live piece whose ZDO carries this id gets its deadline and
    /// paid flag zeroed, directly or through a request with code 38 whose nonce falls back to 1 for
    /// a zero id.
    /// </summary>
    static void CloseWindowRecord(long id)
    {
        MagiaBifrostWindows.Close(id);
        if (s_winTravel && s_travelWinId == id) s_winTravel = false;
        if (s_windowId == id)
        {
            s_windowUntil = 0f;
            s_windowFinished = true;
        }
        s_windowLive = MagiaBifrostWindows.AnyLive(Time.time);
        for (int i = 0; i < Live.Count; i++)
        {
            var p = Live[i];
            var z = p != null ? p.Zdo() : null;
            if (z == null) continue;
            if (z.GetLong(KWinId, 0) != id) continue;
            if (CanWrite(z))
            {
                z.Set(KOpenUntil, 0f);
                z.Set(KWinPaid, 0);
                if (id != 0L) z.Set(KWinClosed, id);
            }
            else
            {
                long nn = id != 0L ? id : 1L;
                AskAbout(z.m_uid, 38, nn, id, 0L);
            }
        }
    }

    /// <summary>
    /// Uses the same 0.75 and 2.5 bounds as the piece's own ring test, so both entry checks agree.
    /// </summary>
    static bool InWindowEnter(Vector3 me, Vector3 ring) =>
        MagiaBifrostAudit923Rules.InEnterCenter3D(me.x - ring.x, me.y - ring.y, me.z - ring.z, 0.75f, 2.5f);

    static void BeginWindowTravel(Vector3 from, Vector3 to, string why)
    {
        BeginWindowTravel(from, to, why, s_windowId);
    }

    /// <summary>
    /// Starts a static window trip straight in PillarRise, with no Binding or open wait. It records
    /// the window id and both ends and resets the retry timer and the waiting-message flag.
    /// </summary>
    static void BeginWindowTravel(Vector3 from, Vector3 to, string why, long winId)
    {
        s_travelWinId = winId;
        s_winTravel = true;
        s_winTravelStartedAt = Time.time;
        s_winLastTryAt = 0f;
        s_winWaitSaid = false;
        s_winFrom = from;
        s_winTo = to;
        s_winPhase = MagiaBifrostTravelRules.Phase.PillarRise;
        s_winPhaseAt = Time.time;
        s_winTeleported = false;
        MagiaBifrostTravelFx.PlaySource(from, MagiaBifrostTravelRules.Phase.PillarRise);
        MagiaRunicznaPlugin.Log?.LogInfo(
            "Bifrost.Diag Travel WINDOW-PILLAR-UP " + why + " from=" + from.x.ToString("0.##") + "," + from.z.ToString("0.##")
            + " to=" + to.x.ToString("0.##") + "," + to.z.ToString("0.##"));
    }

    /// <summary>
    /// Ends a window trip and closes its window, which is the travel id or else the static one. A
    /// message is shown only when msg is non-empty.
    /// </summary>
    static void AbortWindowTravel(string why, string msg)
    {
        s_winTravel = false;
        s_winTeleported = false;
        long wid = s_travelWinId != 0L ? s_travelWinId : s_windowId;
        if (wid != 0L) s_windowClosedId = wid;
        CloseWindowRecord(wid);
        if (!string.IsNullOrEmpty(msg)) OutcomeStatic(msg);
        MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag window ABORT " + why + " id=" + wid);
    }
}
