/*
 * Runs the converter's charge cycle: a progress value from 0 to 1000 kept on the piece's ZDO,
 * filled while the player holds to charge, then committed into two output counts. The client-side
 * Request* methods claim ZDO ownership and send command codes through MagiaConverterProcess. The
 * On* handlers return unless this client owns the ZDO, and they rewrite the cycle keys: state,
 * progress, id, owner and pay sequence. ClientFlowFrame banks granted flow into a static
 * accumulator each frame, and ClientBatchTick turns whole units into pays roughly every 0.1 s;
 * OnPay applies those pays and TryCommit finishes the cycle. All state here is static per process,
 * so the flow bank belongs to one piece and one cycle at a time.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>MIEJSCA-TEST: prog 0–1000, wejście, hold-to-charge, sukces.</summary>
    internal static class MagiaConverterCycle
    {
        /// <summary>
        /// Unscaled time before which ClientBatchTick skips another batch for the same piece; each
        /// batch that passes sets it 0.1 s ahead.
        /// </summary>
        static float s_nextBatch;
        /// <summary>
        /// Piece the last batch ran for; a call for a different piece skips the s_nextBatch wait at
        /// once.
        /// </summary>
        static MagiaConverterPiece s_tickPiece;
        /// <summary>
        /// Unscaled time of the last hold-start log line. It starts at 0, so the first hold always
        /// logs; later holds log at most once per 1.5 s.
        /// </summary>
        static float s_holdLogAt;
        /// <summary>
        /// Local pay sequence that NextClientPaySeq advances. EnsureZdoOwner raises it to the ZDO's
        /// stored value, and OnStart sets it back to 0 for a new cycle.
        /// </summary>
        static long s_paySeq;
        /// <summary>Akumulator ceny Y=rate·sek·R (782: banks ułamków, nie utrata reszty 1 Hz).</summary>
        static float s_flowAcc;
        /// <summary>
        /// Cycle id the accumulator is bound to; OnStart sets it to the new id and OnPanelClosed
        /// clears it to 0.
        /// </summary>
        static long s_flowCycleId;
        /// <summary>
        /// Unscaled time of the last charge log in ClientBatchTick, limiting that line to one per
        /// 10 s.
        /// </summary>
        static float s_flowLogAt;

        /// <summary>
        /// PieceKey of the piece the accumulator is bound to; it is compared together with
        /// s_flowCycleId in SyncBank.
        /// </summary>
        static long s_flowPieceKey;
        /// <summary>
        /// Unscaled time of the next diagnostic line from ClientFlowFrame. It starts at 0, so the
        /// first charging frame logs, and after that one line is written every 30 s.
        /// </summary>
        static float s_diagAt;
        /// <summary>
        /// Throttle clock that OnPay passes by ref to MagiaConverterToggleRules812.LogPay.
        /// </summary>
        static float s_payLogAt;

        /// <summary>
        /// Returns the local player's id, or 0 when there is no local player or the lookup throws.
        /// ApplyCycleOwnerGate and OnStart fall back to this value when a peer cannot be resolved.
        /// </summary>
        internal static long LocalPlayerId()
        {
            try
            {
                var lp = Player.m_localPlayer;
                return lp != null ? lp.GetPlayerID() : 0;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.LocalPlayerId", ex); return 0; }
        }

        /// <summary>788: tylko właściciel ZDO wykonuje przejście (ClaimOwnership na spawn — NIE CreateSyncList).</summary>
        internal static void EnsureZdoOwner(MagiaConverterPiece piece)
        {
            try
            {
                var nv = piece != null ? piece.Nview : null;
                if (nv == null || !nv.IsValid())
                    return;
                // The On* handlers do nothing unless this client owns the ZDO, so every Request*
                // path claims ownership before it sends its command.
                if (!nv.IsOwner())
                    nv.ClaimOwnership();
                var zdo = nv.GetZDO();
                if (zdo != null)
                {
                    // This never lowers s_paySeq: local 3 with stored 7 gives 7, and local 9 with
                    // stored 7 keeps 9. The counter that NextClientPaySeq continues from is
                    // therefore never behind the stored sequence.
                    var seq = zdo.GetLong(MagiaConverterCyclePayRules.KeyCyPaySeq, 0);
                    if (s_paySeq < seq) s_paySeq = seq;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.EnsureZdoOwner", ex); }
        }

        /// <summary>
        /// Permission step shared by pause, resume and pay. It resolves the sender to a player id,
        /// using the local player when the peer is unknown, and passes the recorded cycle owner and
        /// this client's ZDO ownership to MagiaConverterShared818.MayControl_NEW. A false result
        /// makes the caller stop; the resolved id comes back through pid.
        /// </summary>
        static bool ApplyCycleOwnerGate(ZNetView nv, ZDO zdo, long sender, string site, out long pid)
        {
            pid = PlayerIdForPeer(sender);
            if (pid == 0)
                pid = LocalPlayerId();
            var owner = zdo.GetLong("mr_prz_cyow", 0);
            bool iOwn = nv != null && nv.IsValid() && nv.IsOwner();
            if (!MagiaConverterShared818.MayControl_NEW(owner, pid, iOwn))
                return false;
            // When a pause or resume is allowed for a different player, mr_prz_cyow is rewritten
            // and the cycle passes to that player. A pay never changes the owner, and a pid of 0
            // is never written.
            if (pid != 0 && owner != pid && site != "pay")
            {
                zdo.Set("mr_prz_cyow", pid);
                MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] wspólny: steruje " + pid + " (poprzednio " + owner + ") @" + site);
            }
            return true;
        }

        /// <summary>Peer (GetSenderZDOID) → playerId; inaczej 0.</summary>
        internal static long PlayerIdForPeer(long peer)
        {
            try
            {
                if (peer == ZNet.GetUID())
                    return LocalPlayerId();
                foreach (var pl in Player.GetAllPlayers())
                {
                    if (pl == null) continue;
                    var nv = pl.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && nv.GetZDO() != null && nv.GetZDO().GetOwner() == peer)
                        return pl.GetPlayerID();
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.PlayerIdForPeer", ex); }
            return 0;
        }

        /// <summary>781: prog 0→1000 gdy VALHEIM FREE (E/LMB), bez Paliwa. F58: łyk wejścia.</summary>
        internal static void RequestHoldStart(MagiaConverterPiece piece)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid()) return;
                EnsureZdoOwner(piece);
                MagiaPanelInput.ConverterHolding = true;
                var zdo0 = piece.Nview.GetZDO();
                int st0, prog0;
                long cy0;
                Read(zdo0, out st0, out prog0, out cy0);
                int w0 = zdo0 != null ? zdo0.GetInt("mr_prz_wy0", 0) : 0;
                int w1 = zdo0 != null ? zdo0.GetInt("mr_prz_wy1", 0) : 0;
                // The stack size is kept at 1 or more, so a zero or negative MagiaEssence.Stack
                // never reaches Deposit.
                var stack = Math.Max(1, MagiaEssence.Stack);
                int _w0;
                int _w1;
                // Trial deposit of one unit into the two output counts. The resulting counts are
                // discarded, and only the check that Deposit returns 0 is kept as outRoom.
                bool outRoom = MagiaConverterProcessRules.Deposit(w0, w1, 1, stack, out _w0, out _w1) == 0;
                var act = MagiaConverterHoldChargeRules.ResolveHoldStart(st0, prog0, 1000, outRoom);
                float now = Time.unscaledTime;
                // Logs at most once per 1.5 s of unscaled time, because hold starts can repeat
                // quickly.
                if (s_holdLogAt <= 0f || now - s_holdLogAt >= 1.5f)
                {
                    s_holdLogAt = now;
                    MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] hold start act=" + act
                        + " prog=" + prog0 + " state=" + st0);
                }
                // A begin requested while the cycle is in state 1 and recorded for another player
                // becomes a resume. That keeps the existing id and progress, and the owner gate in
                // OnResume decides whether this player may take over.
                if (act == MagiaConverterHoldChargeRules.HoldStartAction.BeginNew
                    && st0 == 1 && zdo0 != null
                    && zdo0.GetLong("mr_prz_cyow", 0) != LocalPlayerId())
                    act = MagiaConverterHoldChargeRules.HoldStartAction.ResumeExisting;
                if (act == MagiaConverterHoldChargeRules.HoldStartAction.BeginNew)
                    RequestStart(piece);
                else if (act == MagiaConverterHoldChargeRules.HoldStartAction.ResumeExisting)
                    RequestResume(piece);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.RequestHoldStart", ex); }
        }

        internal static void RequestHoldStop(MagiaConverterPiece piece)
        {
            try
            {
                // Runs only while a hold is active, so repeated release events produce one flow
                // End and one pause request.
                if (!MagiaPanelInput.ConverterHolding) return;
                MagiaPanelInput.ConverterHolding = false;
                MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] hold stop");
                MagiaConverterFlow.End();
                if (piece != null)
                    RequestPause(piece);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.RequestHoldStop", ex); }
        }

        internal static void RequestStart(MagiaConverterPiece piece)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid()) return;
                EnsureZdoOwner(piece);
                // Without a local player nothing is sent, although the ownership claim above has
                // already been made.
                if (Player.m_localPlayer == null) return;
                MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] start request flowFree="
                    + MagiaConverterFlow.Free.ToString("0.#"));
                // Command codes sent through RequestCyCmd: 1 for start, 2 in RequestPause, 3 in
                // RequestResume.
                MagiaConverterProcess.RequestCyCmd(piece, 1);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.RequestStart", ex); }
        }

        internal static void RequestPause(MagiaConverterPiece piece)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid()) return;
                EnsureZdoOwner(piece);
                MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] pause request");
                MagiaConverterProcess.RequestCyCmd(piece, 2);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.RequestPause", ex); }
        }

        internal static void RequestResume(MagiaConverterPiece piece)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid()) return;
                EnsureZdoOwner(piece);
                MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] resume request");
                MagiaConverterProcess.RequestCyCmd(piece, 3);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.RequestResume", ex); }
        }

        /// <summary>
        /// Owner-side handler that begins a new cycle. A Blocked state first tries a commit. When
        /// ShouldContinueInsteadOfBegin says the progress should be kept, the call becomes a
        /// resume; starts the rules forbid are refused. Otherwise it writes a fresh id, owner,
        /// progress and state. It does not pass through ApplyCycleOwnerGate; the new owner comes
        /// from BeginCycle, given the sender's player id.
        /// </summary>
        internal static void OnStart(MagiaConverterPiece piece, long sender)
        {
            try
            {
                var nv = piece?.Nview;
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var zdo = nv.GetZDO();
                int st0 = zdo.GetInt("mr_prz_cyst", 0);
                int w0 = zdo.GetInt("mr_prz_wy0", 0);
                int w1 = zdo.GetInt("mr_prz_wy1", 0);
                var stack = Math.Max(1, MagiaEssence.Stack);
                int _w0;
                int _w1;
                bool outRoom = MagiaConverterProcessRules.Deposit(w0, w1, 1, stack,
                    out _w0, out _w1) == 0;
                int prog = zdo.GetInt("mr_prz_cypr", 0);
                // A blocked cycle retries the commit first. State, outputs and progress are read
                // again afterward, and the start continues only if the state has left Blocked and
                // the outputs have room.
                if (st0 == MagiaConverterCycleRules.StBlocked)
                {
                    TryCommit(piece, zdo);
                    st0 = zdo.GetInt("mr_prz_cyst", 0);
                    int w0b = zdo.GetInt("mr_prz_wy0", 0);
                    int w1b = zdo.GetInt("mr_prz_wy1", 0);
                    outRoom = MagiaConverterProcessRules.Deposit(w0b, w1b, 1, stack,
                        out _w1, out _w0) == 0;
                    prog = zdo.GetInt("mr_prz_cypr", 0);
                    if (st0 == MagiaConverterCycleRules.StBlocked || !outRoom)
                    {
                        MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] start: Blocked — commit nie przeszedł / pełne wyjście");
                        return;
                    }
                }
                // When the rule says the progress should be kept, the start is handled as a
                // resume, which keeps the cycle id and passes through the owner gate.
                if (MagiaConverterHoldChargeRules.ShouldContinueInsteadOfBegin(st0, prog, 1000))
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] start→resume keep prog="
                        + prog + " state=" + st0);
                    OnResume(piece, sender);
                    return;
                }
                // A state that MaySupersedePaused accepts, with progress 0 or less, is only
                // logged. It skips the rejection checks below and goes on to begin a new cycle.
                if (MagiaConverterFlowChargeRules.MaySupersedePaused(st0) && prog <= 0)
                    MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] start supersede empty state=" + st0);
                else if (MagiaConverterCycleRules.IsActiveDrain(st0) || st0 == 4
                    || !MagiaConverterCycleRules.MayStart(st0, outRoom, false))
                {
                    if (!outRoom)
                    {
                        zdo.Set("mr_prz_cyst", MagiaConverterCycleRules.StBlocked);
                        MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] start blocked — pełne wyjście");
                    }
                    else
                        MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] start rejected state=" + st0);
                    return;
                }
                // The new id is the stored id plus 1: 0 becomes 1 and 41 becomes 42. A stored
                // negative value, or a wrap past long.MaxValue, gives a non-positive result that
                // is reset to 1.
                long id = zdo.GetLong("mr_prz_cyid", 0) + 1;
                if (id <= 0) id = 1;
                // The player behind the sender becomes BeginCycle's actor; an unresolved peer
                // falls back to the local player.
                long actor = PlayerIdForPeer(sender);
                if (actor == 0) actor = LocalPlayerId();
                int newState;
                int newProg;
                int newChain;
                long newId;
                long newOwner;
                MagiaConverterCycleRules.BeginCycle(id, actor, out newState, out newProg, out newChain,
                    out newId, out newOwner);
                // All five cycle keys are written from BeginCycle's outputs; the chain output is
                // stored under mr_prz_cyms.
                zdo.Set("mr_prz_cyst", newState);
                zdo.Set("mr_prz_cypr", newProg);
                zdo.Set("mr_prz_cyms", newChain);
                zdo.Set("mr_prz_cyid", newId);
                zdo.Set("mr_prz_cyow", newOwner);
                // The stored pay sequence is reset to 0 on the ZDO and in s_paySeq. With lastSeq
                // at 0, any positive seq passes AcceptPay_NEW's order check in the new cycle.
                zdo.Set(MagiaConverterCyclePayRules.KeyCyPaySeq, 0L);
                s_paySeq = 0;
                // The flow bank is emptied and bound to this piece and the new cycle id, so
                // fractions banked during the old cycle are not paid into the new one.
                s_flowAcc = 0f;
                s_flowCycleId = newId;
                s_flowPieceKey = PieceKey(zdo);
                // mr_prz_cyver goes up by one on every successful start.
                zdo.Set("mr_prz_cyver", zdo.GetInt("mr_prz_cyver", 0) + 1);
                MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] start ok cycleId=" + newId + " owner=" + newOwner);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.OnStart", ex); }
        }

        /// <summary>
        /// Owner-side pause. After the owner gate, the state is mapped through PauseFrom. When the
        /// result equals the current state, nothing is written or logged.
        /// </summary>
        internal static void OnPause(MagiaConverterPiece piece, long sender)
        {
            try
            {
                var nv = piece?.Nview;
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var zdo = nv.GetZDO();
                long pid;
                if (!ApplyCycleOwnerGate(nv, zdo, sender, "pause", out pid))
                    return;
                int st0 = zdo.GetInt("mr_prz_cyst", 0);
                int st = MagiaConverterCycleRules.PauseFrom(st0);
                if (st == st0) return;
                zdo.Set("mr_prz_cyst", st);
                MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] paused cycleId=" + zdo.GetLong("mr_prz_cyid", 0)
                    + " prog=" + zdo.GetInt("mr_prz_cypr", 0));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.OnPause", ex); }
        }

        /// <summary>
        /// Owner-side resume. After the owner gate, it always writes ResumeFrom's result with
        /// argument 1, even when the state does not change. Progress and cycle id are left as they
        /// are.
        /// </summary>
        internal static void OnResume(MagiaConverterPiece piece, long sender)
        {
            try
            {
                var nv = piece?.Nview;
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var zdo = nv.GetZDO();
                long pid;
                if (!ApplyCycleOwnerGate(nv, zdo, sender, "resume", out pid))
                    return;
                int st = MagiaConverterCycleRules.ResumeFrom(zdo.GetInt("mr_prz_cyst", 0), 1);
                zdo.Set("mr_prz_cyst", st);
                MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] resume cycleId=" + zdo.GetLong("mr_prz_cyid", 0)
                    + " → " + MagiaConverterCycleRules.StateLabel(st));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.OnResume", ex); }
        }

        /// <summary>
        /// Owner-side handler for one pay batch. It checks the cycle id, the owner gate, the pay's
        /// shape and the state. The amount is then capped by AcceptPay_NEW and by the room left
        /// below 1000, added to progress, and committed once the cycle completes. ClientBatchTick
        /// calls it directly on the owner and reads back how much progress it applied.
        /// </summary>
        internal static void OnPay(MagiaConverterPiece piece, long sender, long cycleId, long paid, long seq = 0)
        {
            try
            {
                var nv = piece == null ? null : piece.Nview;
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var zdo = nv.GetZDO();
                long curId = zdo.GetLong("mr_prz_cyid", 0);
                // A pay for a stale cycle id is dropped before the owner gate, so late pays from a
                // previous cycle never reach the new one.
                if (cycleId != curId)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("[PrzetwornikCykl] pay cycle-id mismatch got=" + cycleId + " have=" + curId);
                    return;
                }
                long pid;
                if (!ApplyCycleOwnerGate(nv, zdo, sender, "pay", out pid))
                    return;
                // The shape check is told whether the pay came from this same process, that is,
                // whether the sender equals the local uid.
                if (!MagiaConverterShared818.RemotePayShapeOk(sender == ZNet.GetUID(), paid, seq))
                { MagiaLog.Throttled("przetwornik.pay.shape", "[PrzetwornikCykl] pay odrzucone: zła kwota/seq paid=" + paid + " seq=" + seq, 10f, LogLevel.Warning); return; }
                int st = zdo.GetInt("mr_prz_cyst", 0);
                // Only state 1, StWaitingForEnergy and state 4 take pays; pays in any other state
                // are logged and dropped.
                if (st != 1
                    && st != MagiaConverterCycleRules.StWaitingForEnergy
                    && st != 4)
                { MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] pay ignored state=" + st); return; }
                int prog = zdo.GetInt("mr_prz_cypr", 0);
                long lastSeq = zdo.GetLong(MagiaConverterCyclePayRules.KeyCyPaySeq, 0);
                // The amount is narrowed to int by saturation: anything above int.MaxValue becomes
                // int.MaxValue, and negative amounts become 0.
                int good = paid > int.MaxValue ? int.MaxValue : (int)paid;
                if (good < 0) good = 0;
                // A zero pay, which ClientBatchTick sends when nothing is banked, switches the
                // state to StWaitingForEnergy. It leaves progress and the stored sequence
                // untouched.
                if (good == 0)
                {
                    zdo.Set("mr_prz_cyst", MagiaConverterCycleRules.StWaitingForEnergy);
                    MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] waiting for energy prog=" + prog + " cycleId=" + cycleId);
                    return;
                }
                int clamped;
                // Example: cycle 7 against 7, seq 5 above lastSeq 4, raw 250 → accepted with
                // clamped 100. Seq 4 against lastSeq 4 is refused.
                if (!MagiaConverterCyclePayRules.AcceptPay_NEW(cycleId, curId, good, seq, lastSeq, out clamped))
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] pay rejected seq=" + seq + " last=" + lastSeq + " raw=" + good);
                    return;
                }
                // Caps the amount at the room left: prog 950 with 100 accepted gives 50, so a pay
                // never lifts progress past 1000.
                int rem = 1000 - prog;
                if (clamped > rem) clamped = rem;
                // At prog 1000 the room is 0, so nothing is added and the state goes to
                // StWaitingForEnergy.
                if (clamped == 0)
                {
                    zdo.Set("mr_prz_cyst", MagiaConverterCycleRules.StWaitingForEnergy);
                    return;
                }
                // The sequence is stored only after the pay is accepted and has an effect, and
                // only when it is positive. A seq of 0 leaves lastSeq unchanged.
                if (seq > 0)
                    zdo.Set(MagiaConverterCyclePayRules.KeyCyPaySeq, seq);
                int newProg;
                int newChain;
                MagiaConverterCycleRules.AfterPaid(prog, clamped, 1,
                    out newProg, out newChain);
                zdo.Set("mr_prz_cypr", newProg);
                zdo.Set("mr_prz_cyst", newChain);
                // LogPay receives whether the state changed, together with the throttle clock.
                if (MagiaConverterToggleRules812.LogPay(Time.unscaledTime, ref s_payLogAt, newChain != st))
                    MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] pay +" + clamped + " → prog=" + newProg + " state="
                        + MagiaConverterCycleRules.StateLabel(newChain) + " cycleId=" + cycleId);
                // Commits when AfterPaid returns state 4 or progress reaches 1000; TryCommit then
                // decides whether the outputs can take the result.
                if (newChain == 4
                    || newProg >= 1000)
                    TryCommit(piece, zdo);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.OnPay", ex); }
        }

        /// <summary>
        /// Moves a finished cycle into the outputs through CommitResult. It always writes both
        /// output counts and the resulting state, even when the commit fails. Only on success does
        /// it store the new mr_prz_cycm value and increase mr_prz_suma and mr_prz_fin by one each.
        /// </summary>
        static void TryCommit(MagiaConverterPiece piece, ZDO zdo)
        {
            long cid = zdo.GetLong("mr_prz_cyid", 0);
            long cm = zdo.GetLong("mr_prz_cycm", 0);
            int ra = zdo.GetInt("mr_prz_wy0", 0);
            int rb = zdo.GetInt("mr_prz_wy1", 0);
            var stack = Math.Max(1, MagiaEssence.Stack);
            long newCyMs;
            int newA;
            int newB;
            int newState;
            bool ok;
            MagiaConverterCycleRules.CommitResult(cid, cm, ra, rb, stack,
                out newCyMs, out newA, out newB, out newState, out ok);
            zdo.Set("mr_prz_wy0", newA);
            zdo.Set("mr_prz_wy1", newB);
            zdo.Set("mr_prz_cyst", newState);
            if (ok)
            {
                zdo.Set("mr_prz_cycm", newCyMs);
                zdo.Set("mr_prz_suma", zdo.GetLong("mr_prz_suma", 0) + 1);
                int fin = zdo.GetInt("mr_prz_fin", 0) + 1;
                zdo.Set("mr_prz_fin", fin);
                MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] finish cycleId=" + cid + " output=" + newA + "+" + newB
                    + " finale=" + fin);
            }
            else
                MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] commit blocked cycleId=" + cid
                    + " out=" + ra + "+" + rb);
        }

        /// <summary>
        /// Folds the ZDO uid into one long: UserID 2 with ID 5 gives 2·1000003 + 5 = 2000011. A
        /// null ZDO gives 0.
        /// </summary>
        static long PieceKey(ZDO zdo)
        {
            if (zdo == null) return 0;
            var id = zdo.m_uid;
            return id.UserID * 1000003 + id.ID;
        }

        /// <summary>782: nowy piece / cykl → wyzeruj akumulator złamków Y.</summary>
        static void SyncBank(ZDO zdo, long cycleId)
        {
            // The accumulator is cleared and rebound only when BankReset_NEW returns true for the
            // stored and current key and cycle. Otherwise banked fractions carry over between
            // frames and batches.
            var key = PieceKey(zdo);
            if (MagiaConverterShared818.BankReset_NEW(s_flowPieceKey, s_flowCycleId, key, cycleId))
            { s_flowPieceKey = key; s_flowCycleId = cycleId; s_flowAcc = 0f; }
        }

        /// <summary>783: monotoniczny seq z ZDO (jak upstream _seq) — bez gołych 1,2,3 po reset.</summary>
        internal static long NextClientPaySeq(ZDO zdo)
        {
            // The base is the sequence the owner last stored, under the same key as KeyCyPaySeq.
            // It stays 0 when the ZDO is null or the read throws.
            long baseSeq = 0;
            try { if (zdo != null) baseSeq = zdo.GetLong("mr_prz_cypayseq", 0); }
            catch (Exception e) { MagiaLog.Site("MagiaConverterCycle.NextClientPaySeq", e); }
            // NextPaySeq advances s_paySeq by ref, so every pay from this process, including zero
            // pays, draws from one counter.
            return MagiaConverterPaySeqRules.NextPaySeq(ref s_paySeq, baseSeq);
        }

        /// <summary>
        /// Per-frame half of charging. It runs only while the cycle drains, the hold is on and this
        /// player may charge. It asks MagiaConverterFlowRules.Ask for an amount based on free flow,
        /// frame time and remaining progress, then adds whatever MagiaConverterFlow.Grant gives to
        /// s_flowAcc. Nothing is sent from here; ClientBatchTick turns the bank into pays.
        /// </summary>
        internal static void ClientFlowFrame(MagiaConverterPiece piece)
        {
            try
            {
                if (piece?.Nview == null || !piece.Nview.IsValid()) return;
                var zdo0 = piece.Nview.GetZDO();
                if (zdo0 == null) return;
                int st0 = zdo0.GetInt("mr_prz_cyst", 0);
                if (!MagiaConverterCycleRules.IsActiveDrain(st0))
                    return;
                if (!MagiaConverterHoldChargeRules.MayChargeThisTick(MagiaPanelInput.ConverterHolding, st0)) return;
                if (!MagiaConverterShared818.MayChargeFrame_NEW(zdo0.GetLong("mr_prz_cyow", 0), LocalPlayerId())) return;
                long cycleId0 = zdo0.GetLong("mr_prz_cyid", 0);
                // The bank is rebound or cleared before anything is added, so a grant for this
                // piece and cycle never joins another cycle's leftovers.
                SyncBank(zdo0, cycleId0);
                int prog = zdo0.GetInt("mr_prz_cypr", 0);
                float free = 0f;
                // If reading Free throws, the frame counts free flow as 0 instead of stopping.
                try { free = MagiaConverterFlow.Free; }
                catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.FlowFreeFrame", ex); }
                // Ask uses scaled frame time; the diagnostic clock uses unscaled time.
                float dt = Time.deltaTime;
                float now = Time.unscaledTime;
                float ask = MagiaConverterFlowRules.Ask(free, dt, prog, 1000);
                // Grant is called only for a positive ask; otherwise the frame banks 0.
                float grant = ask > 0f ? MagiaConverterFlow.Grant(ask) : 0f;
                MagiaConverterToggleRules812.AddFlow(ref s_flowAcc, grant);
                if (now >= s_diagAt)
                {
                    s_diagAt = now + 30f;
                    MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] diag814 free=" + free.ToString("0.#")
                        + " ask=" + ask.ToString("0.###") + " granted=" + grant.ToString("0.###")
                        + " acc=" + s_flowAcc.ToString("0.##") + " prog=" + prog + " st=" + st0);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.ClientFlowFrame", ex); }
        }

        /// <summary>
        /// Batch half of charging. When its throttle allows, it draws whole units from s_flowAcc
        /// with BankUnits and pays them. On the ZDO owner the pay is applied at once through OnPay;
        /// on other clients it is sent through MagiaConverterProcess.RequestCyPay.
        /// </summary>
        internal static void ClientBatchTick(MagiaConverterPiece piece)
        {
            try
            {
                if (piece == null || piece.Nview == null || !piece.Nview.IsValid()) return;
                float now = Time.unscaledTime;
                // Throttle: the same piece is handled at most once per 0.1 s of unscaled time, but
                // switching to another piece runs at once.
                if (now < s_nextBatch && s_tickPiece == piece) return;
                s_nextBatch = now + 0.1f;
                s_tickPiece = piece;
                var zdo = piece.Nview.GetZDO();
                if (zdo == null) return;
                int st = zdo.GetInt("mr_prz_cyst", 0);
                if (!MagiaConverterCycleRules.IsActiveDrain(st)) return;
                if (!MagiaConverterHoldChargeRules.MayChargeThisTick(MagiaPanelInput.ConverterHolding, st)) return;
                if (!MagiaConverterShared818.MayChargeFrame_NEW(zdo.GetLong("mr_prz_cyow", 0), LocalPlayerId())) return;
                long cycleId = zdo.GetLong("mr_prz_cyid", 0);
                SyncBank(zdo, cycleId);
                int prog = zdo.GetInt("mr_prz_cypr", 0);
                if (Player.m_localPlayer == null) return;
                float free = 0f;
                try { free = MagiaConverterFlow.Free; }
                catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.FlowFree", ex); }
                // BankUnits returns the units to pay and updates the accumulator through the ref.
                int power = MagiaConverterFlowRules.BankUnits(ref s_flowAcc, 0f);
                // With no unit available, StayChargingWhenNoUnit may leave everything as it is.
                // Otherwise the owner writes StWaitingForEnergy directly, and a non-owner sends a
                // zero pay that OnPay turns into the same state.
                if (power <= 0)
                {
                    if (MagiaConverterFlowRules.StayChargingWhenNoUnit(free, power)) return;
                    if (piece.Nview.IsOwner())
                        zdo.Set("mr_prz_cyst", MagiaConverterCycleRules.StWaitingForEnergy);
                    else
                        MagiaConverterProcess.RequestCyPay(piece, cycleId, 0, NextClientPaySeq(zdo));
                    return;
                }
                if (now - s_flowLogAt >= 10f)
                {
                    s_flowLogAt = now;
                    MagiaRunicznaPlugin.Log?.LogInfo("[PrzetwornikCykl] charge +" + power
                        + " free=" + free.ToString("0.#") + " Y/s prog=" + prog + "/" + 1000
                        + " acc=" + s_flowAcc.ToString("0.##") + " cycleId=" + cycleId);
                }
                // The local uid is passed as the sender, so OnPay's shape check and owner gate
                // treat this as a pay from this process.
                long sender = ZNet.GetUID();
                // The sequence is drawn before the branch, so owner and remote pays share one
                // counter.
                long seq = NextClientPaySeq(zdo);
                if (piece.Nview.IsOwner())
                {
                    // The progress actually added is measured from the ZDO, and anything not
                    // applied goes back to the bank. For example, power 100 at prog 950 adds 50
                    // and refunds 50; a rejected pay adds 0 and refunds all 100.
                    int progB = prog;
                    OnPay(piece, sender, cycleId, power, seq);
                    int applied = zdo.GetInt("mr_prz_cypr", 0) - progB;
                    if (applied < 0) applied = 0;
                    if (applied < power)
                        MagiaConverterFlowTickRules.RefundRejected(ref s_flowAcc, power - applied);
                }
                else
                    MagiaConverterProcess.RequestCyPay(piece, cycleId, power, seq);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.ClientBatchTick", ex); }
        }

        /// <summary>
        /// Reads state, progress and cycle id; all three are 0 when the ZDO is null.
        /// </summary>
        internal static void Read(ZDO zdo, out int st, out int prog, out long cycleId)
        {
            st = 0;
            prog = 0;
            cycleId = 0;
            if (zdo == null) return;
            st = zdo.GetInt("mr_prz_cyst", 0);
            prog = zdo.GetInt("mr_prz_cypr", 0);
            cycleId = zdo.GetLong("mr_prz_cyid", 0);
        }

        /// <summary>
        /// Closing the panel ends the hold and the flow, drops any banked fraction along with its
        /// piece and cycle binding, and then asks for a pause. The reset happens even when the
        /// piece is null; only the pause needs a piece.
        /// </summary>
        internal static void OnPanelClosed(MagiaConverterPiece piece)
        {
            try
            {
                MagiaPanelInput.ConverterHolding = false;
                MagiaConverterFlow.End();
                s_flowAcc = 0f;
                s_flowCycleId = 0;
                s_flowPieceKey = 0;
                if (piece == null) return;
                RequestPause(piece);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterCycle.OnPanelClosed", ex); }
        }
    }
}
