/*
 * Drives the local player's Raidho rune actions once per frame. Update calls Tick, which checks
 * for a local player, an equipped rune and available input, then in a fixed order handles the
 * anchor-reset key, pins and hints, the server portal list, flow-charged travel between anchors,
 * the Q-hold Bifrost return, and E input. On E input, a tap opens the portal list, a long hold
 * places a portal, and a focus that is already running continues its recall. Each long action
 * keeps its progress in instance fields and lasts across frames until it completes or an abort
 * method clears that state. Costs that charge over time use MagiaFlowCharge objects, which are
 * begun, ticked each frame, and then either fired when full or aborted. Static flags expose this
 * frame's claims on the E, block and attack inputs.
 */
using UnityEngine;

namespace RuneOfRaidho
{
    /// <summary>
    /// Holds per-instance state for every Raidho action of the local player; static members carry
    /// the input-suppression flags and travel guard so they can be read without an instance.
    /// </summary>
    internal class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Set once the current Q hold reached HoldComplete, so the preflight and ring query run at
        /// most once per press; cleared on a new press or by ResetBifrostQ.
        /// </summary>
        private bool _bfQFired;
        /// <summary>
        /// True while the Bifrost flow charge is filling after an accepted ring reply;
        /// TickBifrostReturn then ticks _bfFlow instead of showing hold progress.
        /// </summary>
        private bool _bfFlowCharging;
        /// <summary>
        /// True from a successful QueryOwnRing until OnOwnRing runs, a timeout is noticed, or
        /// ResetBifrostQ cancels; OnOwnRing drops any reply that arrives while this is false.
        /// </summary>
        private bool _bfRingWait;
        /// <summary>
        /// Set by OnOwnRing when ring and essence checks pass; FinalBlock937 returns no block
        /// without it and FinishBifrostReturn clears it first, so one accepted reply opens at most
        /// one passage.
        /// </summary>
        private bool _bfRingOk;
        private Vector3 _bfRingPos;
        /// <summary>
        /// Time after which FinalBlock937 is run again during charging; 0 makes the first charging
        /// frame check at once.
        /// </summary>
        private float _bfCheckAt937;
        /// <summary>
        /// Refusal text from the last FinalBlock937 run, reused between checks; null means nothing
        /// blocks the charge.
        /// </summary>
        private string _bfBlock937;
        /// <summary>
        /// Time the current Q hold began; -1 marks that no hold is in progress.
        /// </summary>
        private float _bfQPressAt = -1f;
        /// <summary>
        /// Flow charge for the Bifrost return, begun in OnOwnRing and aborted by ResetBifrostQ when
        /// Q is released.
        /// </summary>
        private readonly MagiaRuniczna.MagiaFlowCharge _bfFlow =
            new MagiaRuniczna.MagiaFlowCharge("Powrót Bifrost");
        /// <summary>
        /// Label from the ring reply, kept only for the diagnostic log in FinishBifrostReturn.
        /// </summary>
        private string _bfRingTag = "";

        /// <summary>
        /// Runs one frame of the Q-hold Bifrost return as a small state machine: hold Q until
        /// HoldComplete, wait for the server's ring reply, optionally charge flow, then open the
        /// passage. Any condition that disqualifies the hold calls ResetBifrostQ, so releasing Q at
        /// any stage aborts a running charge and cancels a pending ring query.
        /// </summary>
        private void TickBifrostReturn(Player p, int level)
        {
            try
            {
                // Only the local player may drive this; any other player resets the hold.
                if (p == null ||
                    p != Player.m_localPlayer)
                {
                    ResetBifrostQ();
                    return;
                }
                // Focus, the portal panel and an active blink each own the input, so the Q hold is
                // dropped rather than run alongside them.
                if (_focusing ||
                    MagiaRuniczna.MagiaPortalPanel.IsOpen ||
                    _blink.Busy ||
                    _blink.InFlight)
                {
                    ResetBifrostQ();
                    return;
                }
                // While a passage from an earlier return is still open, a fresh Q press only shows
                // a reminder; the reset on every such frame keeps a new hold from accumulating.
                if (MagiaRuniczna.MagiaBifrostPiece.HasActivePassage())
                {
                    // GetKeyDown is true on one frame per press, so the reminder appears once per
                    // press and not on every held frame.
                    if (!MagiaRuniczna.MagiaHotkeyGate.Typing &&
                        Input.GetKeyDown(KeyCode.Q))
                    {
                        Msg("Okno Bifrostu jest jeszcze otwarte — wejdź " +
                            "w słup albo poczekaj, aż zgaśnie.", true);
                    }
                    ResetBifrostQ();
                    return;
                }
                // Q is ignored while the hotkey gate reports text input; the block-button state
                // goes to MayStartHold, which decides whether a hold may start or continue.
                bool q = !MagiaRuniczna.MagiaHotkeyGate.Typing &&
                         Input.GetKey(KeyCode.Q);
                bool mayStart = MagiaRuniczna.MagiaBifrostRaidhoReturnRules
                    .MayStartHold(true, q,
                        Input.GetMouseButton(1) ||
                            ZInput.GetButton("Block") ||
                            ZInput.GetButton("JoyBlock"),
                        _focusing,
                        MagiaRuniczna.MagiaPortalPanel.IsOpen,
                        false);
                if (!mayStart)
                {
                    ResetBifrostQ();
                    return;
                }
                // The first frame of a hold records its start and clears the per-press flags;
                // later frames keep the start so heldS grows.
                if (_bfQPressAt < 0f)
                {
                    _bfQPressAt = Time.time;
                    _bfQFired = false;
                    _bfFlowCharging = false;
                }
                float hold = MagiaRuniczna.MagiaBifrostBoot
                    .RaidhoReturnHoldSeconds();
                float heldS = Time.time - _bfQPressAt;
                // Progress is held time over configured hold, clamped to 0..1; for example 0.75 s
                // held of a 1.5 s hold gives 0.5. The 0.05 floor means a hold configured as 0 or
                // negative fills within 0.05 s rather than dividing by zero.
                float prog = Mathf.Clamp01(heldS /
                    Mathf.Max(0.05f, hold));
                // While waiting for the ring reply, the ring shows a full searching bar and the
                // rest of the tick is skipped.
                if (_bfRingWait)
                {
                    MagiaRuniczna.MagiaHoldRing.Report(
                        MagiaRuniczna.MagiaRaidhoRing924Rules
                            .SearchingMessage(), 1f, true);
                    // If the query is no longer busy but no callback cleared _bfRingWait, the
                    // reply is treated as lost: the query is cancelled and the timeout message
                    // shown.
                    if (!MagiaRuniczna.MagiaBifrostTempPassage
                            .RingQueryBusy)
                    {
                        _bfRingWait = false;
                        MagiaRuniczna.MagiaBifrostTempPassage
                            .CancelRingQuery();
                        Msg(MagiaRuniczna.MagiaRaidhoRing924Rules
                            .TimeoutMessage(), true);
                    }
                    return;
                }
                if (_bfFlowCharging)
                {
                    // FinalBlock937 runs at most every 0.5 s and the cached result is used in
                    // between; a check at t = 10 means frames before t = 10.5 reuse that answer.
                    string block = Time.time >= _bfCheckAt937
                        ? FinalBlock937(p, level)
                        : _bfBlock937;
                    if (Time.time >= _bfCheckAt937)
                    {
                        _bfBlock937 = block;
                        _bfCheckAt937 = Time.time + 0.5f;
                    }
                    // A blocking reason pauses the charge and becomes the ring label; the charge
                    // resumes from the same progress once a later check returns null.
                    if (block != null)
                    {
                        _bfFlow.Pause();
                        MagiaRuniczna.MagiaHoldRing.Report(
                            block, _bfFlow.Progress, true);
                        return;
                    }
                    _bfFlow.Tick();
                    MagiaRuniczna.MagiaHoldRing.Report(
                        "Powrót Bifrostem – zbieram przepływ",
                        _bfFlow.Progress, true);
                    // On filling, the check runs again without the cache, so a condition that
                    // appeared inside the 0.5 s window still stops the passage.
                    if (_bfFlow.Full)
                    {
                        string fin = FinalBlock937(p, level);
                        if (fin != null)
                        {
                            // The refusal is cached and the charge paused, so the full bar stays
                            // visible with its reason while Q is held.
                            _bfBlock937 = fin;
                            _bfCheckAt937 = Time.time + 0.5f;
                            _bfFlow.Pause();
                            // Drugi komunikat: pasek trzyma stan,
                            // etykieta z powodem odmowy.
                            Msg(fin, true);
                            return;
                        }
                        // The charge is fired and the flag cleared before FinishBifrostReturn,
                        // which repeats the preflight, cost and essence checks itself.
                        _bfFlow.Fire();
                        _bfFlowCharging = false;
                        FinishBifrostReturn(p, level, true);
                    }
                    return;
                }
                // Hold phase: the ring shows the hint with the 0..1 hold progress.
                MagiaRuniczna.MagiaHoldRing.Report(
                    MagiaRuniczna.MagiaBifrostRaidhoReturnRules
                        .HoldHint(), prog, true);
                // _bfQFired keeps the completion step from repeating while Q stays down after the
                // hold finished.
                if (!_bfQFired &&
                    MagiaRuniczna.MagiaBifrostRaidhoReturnRules
                        .HoldComplete(heldS, hold))
                {
                    _bfQFired = true;
                    // A failed preflight leaves _bfQFired set, so nothing more happens until Q is
                    // released and pressed again.
                    if (!PreflightBifrostReturn(p, level))
                    {
                        return;
                    }
                    // Cleared before querying so an earlier reply's ring cannot be used for this
                    // press.
                    _bfRingOk = false;
                    // The query starts at the point ahead of the player; the callback captures p
                    // and level for OnOwnRing. A false return means no query was sent, _bfRingWait
                    // stays false, and the press ends with the connection message.
                    _bfRingWait = MagiaRuniczna.MagiaBifrostTempPassage
                        .QueryOwnRing(AheadOrigin(p),
                            (ok, pos, cost, tag) =>
                                OnOwnRing(p, level, ok, pos, cost, tag));
                    if (!_bfRingWait)
                    {
                        Msg("Brak połączenia z serwerem.", true);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Errors are logged under this site tag; Bifrost state is not reset here, so the
                // next frame continues from the stored fields.
                MagiaRuniczna.MagiaLog.Site(
                    "Raidho.BifrostReturn.Tick", e);
            }
        }

        /// <summary>
        /// Callback for the ring query. It accepts a reply only while _bfRingWait is set, checks
        /// the essence cost from the reply against the inventory, then either starts the flow
        /// charge or finishes the return at once.
        /// </summary>
        private void OnOwnRing(Player p, int level, bool ok,
            Vector3 pos, int cost, string tag)
        {
            try
            {
                // A reply after ResetBifrostQ or after the timeout path has cleared the flag is
                // dropped here.
                if (!_bfRingWait)
                {
                    return;
                }
                _bfRingWait = false;
                if (p == null ||
                    p != Player.m_localPlayer)
                {
                    return;
                }
                // The reply's tag doubles as the refusal text when present; otherwise the default
                // no-ring message is used.
                if (!ok)
                {
                    Msg(string.IsNullOrEmpty(tag)
                        ? MagiaRuniczna.MagiaRaidhoRing924Rules
                            .NoRingMessage()
                        : tag, true);
                    return;
                }
                // Essence is counted from the player's inventory now, not when the hold began.
                int esNow = MagiaRuniczna.MagiaBifrostPedestalPiece
                    .CountEssenceIn(p.GetInventory());
                // On refusal _bfRingOk stays false and _bfQFired stays set, so the player must
                // release and press Q again to retry.
                if (!MagiaRuniczna.MagiaBifrostAudit903Rules
                        .MayPayEssence(esNow, cost))
                {
                    Msg(MagiaRuniczna.MagiaBifrostAudit903Rules
                        .EssenceRefuseMessage(cost, esNow), true);
                    MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo(
                        "Bifrost.Diag RaidhoReturn Q-long REFUSE essence " +
                        "need=" + cost + " have=" + esNow + " ring=" + tag);
                    return;
                }
                // The ring is stored for FinalBlock937 and FinishBifrostReturn, which recompute
                // distance and cost from it.
                _bfRingOk = true;
                _bfRingPos = pos;
                _bfRingTag = tag ?? "";
                float flow = MagiaRuniczna.MagiaBifrostBoot
                    .RaidhoReturnFlowCost();
                // A positive flow cost starts a charge; the Abort first discards any charge left
                // from an earlier return so progress does not carry over. A cost of 0 or less
                // skips charging and opens immediately.
                if (flow > 0f)
                {
                    _bfFlow.Abort("nowy powrót");
                    _bfFlow.Begin(flow);
                    _bfFlowCharging = true;
                    MagiaRuniczna.MagiaHoldRing.Report(
                        "Powrót Bifrostem – zbieram przepływ",
                        _bfFlow.Progress, true);
                    return;
                }
                FinishBifrostReturn(p, level, true);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site(
                    "Raidho.BifrostReturn.Ring", e);
            }
        }

        /// <summary>
        /// Returns the reason the charged return may not proceed, or null when nothing blocks it.
        /// Checks, in order: accepted ring, world no-portals key when the config respects it, the
        /// player's IsTeleportable check, then the essence cost for the horizontal distance from
        /// the current ahead point to the ring.
        /// </summary>
        private string FinalBlock937(Player p, int level)
        {
            try
            {
                // No player or no accepted ring yields null, so callers treat it as unblocked.
                if (p == null || !_bfRingOk)
                {
                    return null;
                }
                if (RuneOfRaidhoPlugin.RespectNoPortals != null &&
                    RuneOfRaidhoPlugin.RespectNoPortals.Value &&
                    ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
                {
                    return "Portale zablokowane na tym świecie";
                }
                if (!p.IsTeleportable(false))
                {
                    return "Raidho nie uniesie rudy";
                }
                // quiet avoids the diagnostic log, since this runs every 0.5 s while charging.
                Vector3 from = AheadOrigin(p, true);
                int cost = MagiaRuniczna.MagiaBifrostBoot
                    .RaidhoReturnEssenceCost(
                        MagiaRuniczna.MagiaBifrostAudit922Rules
                            .HorizMeters(from.x, from.z,
                                _bfRingPos.x, _bfRingPos.z));
                // A negative cost from RaidhoReturnEssenceCost means the return is switched off.
                if (cost < 0)
                {
                    return "Powrót Bifrostem jest wyłączony.";
                }
                int have = MagiaRuniczna.MagiaBifrostPedestalPiece
                    .CountEssenceIn(p.GetInventory());
                // A cost of 0 never blocks on essence; otherwise having fewer than cost refuses,
                // e.g. cost 3 with 2 in the inventory.
                if (cost > 0 && have < cost)
                {
                    return MagiaRuniczna.MagiaBifrostAudit903Rules
                        .EssenceRefuseMessage(cost, have);
                }
            }
            catch (System.Exception e)
            {
                // An exception is logged and the method falls through to null, so a failing check
                // does not stop the charge.
                MagiaRuniczna.MagiaLog.Site(
                    "Raidho.BifrostReturn.Check937", e);
            }
            return null;
        }

        /// <summary>
        /// Returns every Bifrost Q field to idle. It runs on every frame Q is not validly held, so
        /// it only aborts the flow or cancels the ring query when one is actually running.
        /// </summary>
        private void ResetBifrostQ()
        {
            _bfBlock937 = null;
            _bfCheckAt937 = 0f;
            if (_bfFlowCharging || (_bfFlow != null && _bfFlow.Active))
            {
                _bfFlow.Abort("puszczone Q");
            }
            _bfQPressAt = -1f;
            _bfQFired = false;
            _bfFlowCharging = false;
            if (_bfRingWait)
            {
                MagiaRuniczna.MagiaBifrostTempPassage.CancelRingQuery();
            }
            _bfRingWait = false;
            _bfRingOk = false;
        }

        /// <summary>
        /// Quick gate run when the hold completes and again just before opening: world no-portals
        /// key when respected, then the player's IsTeleportable check. Each refusal is shown as a
        /// message and returns false.
        /// </summary>
        private bool PreflightBifrostReturn(Player p, int level)
        {
            if (RuneOfRaidhoPlugin.RespectNoPortals != null &&
                RuneOfRaidhoPlugin.RespectNoPortals.Value &&
                ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                Msg("Portale zablokowane na tym świecie", true);
                return false;
            }
            if (!p.IsTeleportable(false))
            {
                Msg("Raidho nie uniesie rudy", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Computes where the passage starts: a point on the player's horizontal facing at the
        /// configured distance, shortened by a wall in front and set onto ground found below it. It
        /// falls back to the player's own position when the distance is 0 or less, the facing is
        /// nearly vertical, or an exception occurs.
        /// </summary>
        private static Vector3 AheadOrigin(Player p, bool quiet = false)
        {
            Vector3 here = p.transform.position;
            try
            {
                float want = MagiaRuniczna.MagiaBifrostBoot
                    .RaidhoReturnAheadMeters();
                Vector3 dir = p.transform.forward;
                // Flattening removes pitch so looking up or down does not shorten the step; a
                // squared length under 1e-6 means the facing was straight up or down, which cannot
                // be normalized into a direction.
                dir.y = 0f;
                if (want <= 0f || dir.sqrMagnitude < 0.000001f)
                {
                    return here;
                }
                dir.Normalize();

                int mask = MagiaRuniczna.MagiaBifrostPiece.SolidMask();
                bool wall = false;
                float wallDist = 0f;
                RaycastHit hit;
                // The wall ray starts 1.2 m above the feet and reaches 0.6 m past the wanted
                // distance, hitting trigger colliders too; a mask of 0 skips every raycast.
                if (mask != 0 && Physics.Raycast(
                    here + Vector3.up * 1.2f, dir, out hit,
                    want + 0.6f, mask, QueryTriggerInteraction.Collide))
                {
                    wall = true;
                    wallDist = hit.distance;
                }

                // AheadDistance picks the final distance from the wanted length and any wall hit;
                // AheadPoint turns it into x/z.
                float dist = MagiaRuniczna.MagiaRaidho924Rules
                    .AheadDistance(want, wall, wallDist);
                float ax;
                float az;
                MagiaRuniczna.MagiaRaidho924Rules.AheadPoint(
                    here.x, here.z, dir.x, dir.z, dist,
                    out ax, out az);

                bool hasGround = false;
                float groundY = here.y;
                RaycastHit ground;
                // The ground ray starts 2.5 m above the player's height at the ahead point and
                // reaches 6 m down, finding ground from 2.5 m above to 3.5 m below the player's y.
                if (mask != 0 && Physics.Raycast(
                    new Vector3(ax, here.y + 2.5f, az), Vector3.down,
                    out ground, 6f, mask, QueryTriggerInteraction.Collide))
                {
                    hasGround = true;
                    groundY = ground.point.y;
                }
                else
                {
                    // Without a physics hit, the zone system's ground height is tried; if both
                    // fail, hasGround stays false and AheadY decides the height.
                    float gy;
                    if (ZoneSystem.instance != null &&
                        ZoneSystem.instance.GetGroundHeight(
                            new Vector3(ax, here.y, az), out gy))
                    {
                        hasGround = true;
                        groundY = gy;
                    }
                }

                float ay = MagiaRuniczna.MagiaRaidho924Rules.AheadY(
                    here.y, hasGround, groundY);
                Vector3 origin = new Vector3(ax, ay, az);
                if (!quiet)
                {
                    MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo(
                        "Bifrost.Diag RaidhoReturn Q-long ahead=" +
                        dist.ToString("0.##") + "m wall=" + wall +
                        " ground=" + hasGround +
                        " origin=" + origin.x.ToString("0.##") + "," +
                        origin.y.ToString("0.##") + "," +
                        origin.z.ToString("0.##"));
                }
                return origin;
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("Raidho.BifrostAhead", e);
                return here;
            }
        }

        /// <summary>
        /// Opens the Bifrost passage for the accepted ring. It consumes _bfRingOk first, so a
        /// failure at any later step still needs a new Q press. It then recomputes the start point,
        /// distance and essence cost, and sends RequestOpen with the configured open time and
        /// either the cost or 0 when consumeEssence is false.
        /// </summary>
        private void FinishBifrostReturn(Player p, int level, bool consumeEssence)
        {
            if (!_bfRingOk)
            {
                return;
            }
            _bfRingOk = false;
            if (!PreflightBifrostReturn(p, level))
            {
                return;
            }
            Vector3 here = AheadOrigin(p);
            Vector3 ring = _bfRingPos;
            float dist = MagiaRuniczna.MagiaBifrostAudit922Rules
                .HorizMeters(here.x, here.z, ring.x, ring.z);
            // Cost is recomputed here because the player may have moved since the ring reply or
            // the last charging check.
            int cost = MagiaRuniczna.MagiaBifrostBoot
                .RaidhoReturnEssenceCost(dist);
            if (cost < 0)
            {
                Msg("Powrót Bifrostem jest wyłączony.", true);
                return;
            }
            // Essence is rechecked only when it will be charged and the cost is positive.
            if (consumeEssence && cost > 0)
            {
                int esNow = MagiaRuniczna.MagiaBifrostPedestalPiece
                    .CountEssenceIn(p.GetInventory());
                if (esNow < cost)
                {
                    Msg(MagiaRuniczna.MagiaBifrostAudit903Rules
                        .EssenceRefuseMessage(cost, esNow), true);
                    return;
                }
            }
            float open = MagiaRuniczna.MagiaBifrostBoot
                .RaidhoReturnOpenSeconds();
            MagiaRuniczna.MagiaBifrostTempPassage.RequestOpen(
                here, ring, open,
                consumeEssence ? cost : 0);
            // The logged flow figure is read from the current config, alongside the essence cost
            // just computed.
            string paid = "przepływ " + MagiaRuniczna.MagiaBifrostBoot
                .RaidhoReturnFlowCost().ToString("0") + " Y + " + cost +
                " esencji";
            MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo(
                "Bifrost.Diag RaidhoReturn Q-long → własny krąg " +
                _bfRingTag +
                " ring=" + MagiaRuniczna.MagiaBifrostLand.V3(ring) +
                " from=" + MagiaRuniczna.MagiaBifrostLand.V3(here) +
                " dist=" + dist.ToString("0") + "m cost=" + paid +
                " open=" + open.ToString("0") + "s");
        }

        /// <summary>
        /// Opens the return with essence charged, through the same checks as the charged path.
        /// </summary>
        private void TryOpenBifrostReturn(Player p, int level)
        {
            FinishBifrostReturn(p, level, true);
        }

        /// <summary>
        /// True while this caster claims the E key this frame: during focus, while E is held for
        /// portal actions, and while the portal panel is open.
        /// </summary>
        public static bool SuppressUse { get; private set; }
        /// <summary>
        /// True while the dispel hint is shown, while a right-button press is being swallowed after
        /// a dispel, or while the blink swallows it.
        /// </summary>
        internal static bool SuppressBlock =>
            s_hintShown || s_swallowRmb || RaidhoBlink.SwallowRmb;

        /// <summary>
        /// Flow charge paid before travelling between anchors; begun in TravelTo and filled by
        /// TickTravel.
        /// </summary>
        private readonly MagiaRuniczna.MagiaFlowCharge _flowTravel =
            new MagiaRuniczna.MagiaFlowCharge("Portal Raidho");

        /// <summary>
        /// Own anchors, refilled by CollectMine in TickPins and TickCycle.
        /// </summary>
        private readonly System.Collections.Generic.List<RaidhoAnchor> _mine =
            new System.Collections.Generic.List<RaidhoAnchor>(4);
        /// <summary>
        /// Scratch list shared by several methods and refilled by CollectForRecall; its contents
        /// are only meaningful right after a fill.
        /// </summary>
        private readonly System.Collections.Generic.List<RaidhoAnchorDest> _mineDest =
            new System.Collections.Generic.List<RaidhoAnchorDest>(8);
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        private readonly AnchorHud _anchorHud = new AnchorHud();
        private readonly MagiaRuniczna.DispelHintUI _hint =
            new MagiaRuniczna.DispelHintUI("RuneOfRaidho");

        public static bool IsRuneEquipped(Player p)
        {
            return GetEquippedRune(p) != null;
        }

        /// <summary>
        /// Stops any blink when the component is destroyed, so no flight continues without its
        /// driver.
        /// </summary>
        private void OnDestroy()
        {
            _blink.Cancel();
        }

        /// <summary>
        /// The wheel-block flag is cleared first so it only stays set if something later in this
        /// frame sets it again. An exception in any step is logged once under one key and skips the
        /// remaining steps of that frame.
        /// </summary>
        private void Update()
        {
            RaidhoWheelBlock.Consume = false;
            try
            {
                Tick();
                UpdateHum();
                UpdateFocusFx();
                _ui.Tick();
                _anchorHud.Tick();
                _hint.Tick();
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.caster",
                    "Błąd Raidho: " + e, BepInEx.Logging.LogLevel.Error);
            }
        }

        private static bool PlayerTakesInput(Player p)
        {
            return MagiaRuniczna.MagiaCasterKit.TakesInput(p);
        }

        /// <summary>
        /// Level captured when focus begins; FinishFocusSuccess uses it for the cooldown.
        /// </summary>
        private int _focusLevel = 1;
        /// <summary>
        /// Index into _farDest of the destination chosen for recall.
        /// </summary>
        private int _selectedIdx;
        /// <summary>
        /// When true, EnsureFarSelection moves the selection to the farthest destination.
        /// </summary>
        private bool _preferFarthest = true;
        /// <summary>
        /// Fingerprint of the last _farDest seen; int.MinValue forces the next comparison to
        /// differ.
        /// </summary>
        private int _farListSig = int.MinValue;
        private readonly System.Collections.Generic.List<RaidhoAnchorDest> _farDest =
            new System.Collections.Generic.List<RaidhoAnchorDest>(8);
        private readonly RaidhoBlink _blink = new RaidhoBlink();

        /// <summary>
        /// Last seen book-cast epoch; a different value means a cancel was requested since the
        /// previous frame.
        /// </summary>
        private int _bookCancelEpoch;
        private bool _prevHeld;
        /// <summary>
        /// E state from the previous frame, used to find press and release edges.
        /// </summary>
        private bool _prevUseHeld;
        /// <summary>
        /// True while the current E press can still become a list open or a portal placement;
        /// cleared once either happens or the press is taken over.
        /// </summary>
        private bool _usePressValid;
        private float _usePressStart;

        internal static ItemDrop.ItemData GetEquippedRune(Player p)
        {
            return MagiaRuniczna.MagiaCasterKit.Equipped(
                p, RuneOfRaidhoPlugin.IsRune);
        }

        /// <summary>
        /// Multiplier from eitr cost to flow-charge amount; a negative rate is treated as 0.
        /// </summary>
        private static float EitrRate =>
            Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate());

        /// <summary>
        /// Per-frame dispatcher. Each early return leaves the input-edge fields in a known state so
        /// the next frame's edge detection stays correct.
        /// </summary>
        private void Tick()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            // A changed epoch cancels blink and focus once, with refund, then stores the new
            // epoch.
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                _blink.Cancel();
                try
                {
                    AbortFocus(refund: true);
                }
                catch (System.Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RuneCaster.Tick#1", e);
                }
            }

            Player p = Player.m_localPlayer;
            // Without a player or network instance everything is stopped without refund and all
            // input flags cleared.
            if (p == null || ZNet.instance == null)
            {
                AbortFocus(refund: false);
                _prevHeld = false;
                _prevUseHeld = false;
                _usePressValid = false;
                SuppressUse = false;
                _hint.HideImmediate();
                return;
            }

            // Input counts only when the player takes input, is not in build mode, is alive and no
            // radial menu is open.
            bool canInput = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() &&
                                        !Hud.InRadial();
            // Hover and dispel run with the book in hand even when the rune is not equipped, but
            // not during focus.
            if (!_focusing)
            {
                UpdateHover(p, canInput && MagiaRuniczna.MagiaBookAccess.InHandForInput(p));
                UpdateDispel(p, canInput && MagiaRuniczna.MagiaBookAccess.InHandForInput(p));
            }

            ItemDrop.ItemData rune = GetEquippedRune(p);
            // Without the rune all rune actions stop (focus refunded, travel aborted) and hints
            // are cleared, but pending map pins still tick.
            if (rune == null)
            {
                _blink.Cancel();
                MagiaRuniczna.MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.diag.notEquipped",
                    "Raidho diag: Update OK, IsRune=false (hover/dispel still active). " +
                    "GetCurrentWeapon=" + (p.GetCurrentWeapon()?.m_shared?.m_name ?? "null") +
                    " Right=" + (p.RightItem?.m_shared?.m_name ?? "null"));
                AbortFocus(refund: true);
                AbortTravel("runa zdjęta");
                _prevHeld = false;
                _prevUseHeld = false;
                _usePressValid = false;
                SuppressUse = false;
                _anchorHud.Hide();
                try
                {
                    MagiaRuniczna.MagiaHintHud.Clear("Raidho.usage");
                }
                catch (System.Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site(
                        "RuneOfRaidho/RuneCaster.Tick#2", e);
                }
                try
                {
                    MagiaRuniczna.MagiaHintHud.Clear("Raidho.focus");
                }
                catch (System.Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site(
                        "RuneOfRaidho/RuneCaster.Tick#3", e);
                }
                RaidhoFocusGate.Focusing = false;
                try
                {
                    RaidhoMapPins.TickPending(p);
                }
                catch (System.Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site(
                        "RuneOfRaidho/RuneCaster.Tick#4", e);
                }
                return;
            }

            MagiaRuniczna.MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.diag.equipped",
                "Raidho diag: equipped OK. Focus = long-hold E; LMB hold = kotwica; " +
                "Delete = Reset all anchors.");

            // The rune is never consumed by casting: repair its durability.
            float rMax = rune.GetMaxDurability();
            if (rune.m_durability < rMax)
            {
                rune.m_durability = rMax;
            }

            // Level comes from the rune's quality, clamped by the plugin.
            int level = RuneOfRaidhoPlugin.ClampLevel(rune.m_quality);

            // A handled reset key uses up the frame: pins and hint refresh, but travel, the
            // Bifrost return and E input are skipped.
            if (canInput && TryResetAllAnchors(p))
            {
                _prevHeld = false;
                _prevUseHeld = false;
                _usePressValid = false;
                if (_ui.IsVisible)
                {
                    _ui.Cancel();
                }
                TickPins(p);
                UpdateUsageHint(p, level);
                return;
            }

            TickPins(p);

            UpdateUsageHint(p, level);

            try
            {
                RaidhoServerList.RequestIfDue();
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RuneCaster.Tick#list", e);
            }

            // Order matters: a pending list opens before travel ticks, and travel and the Bifrost
            // return tick before focus or E input can return early.
            TickPendingList(p, level);

            TickTravel(p);

            try
            {
                TickBifrostReturn(p, level);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site(
                    "RuneOfRaidho/RuneCaster.Tick#bifrostQ", e);
            }

            // During focus E must stay held; releasing it or pressing block aborts with refund.
            if (_focusing)
            {
                _anchorHud.Hide();
                SuppressUse = true;

                bool eHeld = false;
                // If ZInput throws, the raw E key is used alone.
                try { eHeld = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") || Input.GetKey(KeyCode.E); }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L207", e); eHeld = Input.GetKey(KeyCode.E); }
                bool cancel = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
                if (!eHeld || cancel)
                {
                    AbortFocus(refund: true);
                    SuppressUse = false;
                    _prevUseHeld = false;
                    _usePressValid = false;
                    Msg(cancel ? "Skupienie anulowane" : "Skupienie przerwane", true);
                    return;
                }

                TickFocus(p);

                _prevHeld = AttackHeld();
                // Marking E as held keeps the same held key from counting as a new press after the
                // focus ends.
                _prevUseHeld = true;
                return;
            }

            // Without input, CancelOnLostInput decides from the flight state whether the blink is
            // cancelled or only held.
            if (!canInput)
            {
                if (MagiaRuniczna.RaidhoUiFlightRules.CancelOnLostInput(_blink.InFlight))
                {
                    _blink.Cancel();
                }
                else
                {
                    _blink.HoldInput();
                }
                _prevHeld = false;
                _prevUseHeld = false;
                _usePressValid = false;
                SuppressUse = false;
                return;
            }

            // While the portal panel is open, the blink is handled the same way and E stays
            // claimed so the panel keeps it.
            if (MagiaRuniczna.MagiaPortalPanel.IsOpen)
            {
                _prevHeld = false;
                _prevUseHeld = false;
                _usePressValid = false;
                if (MagiaRuniczna.RaidhoUiFlightRules.CancelOnLostInput(_blink.InFlight))
                {
                    _blink.Cancel();
                }
                else
                {
                    _blink.HoldInput();
                }
                SuppressUse = true;
                return;
            }

            // The blink gets attack-held and a block click this frame; its busy state is published
            // in BlinkBusyNow.
            _blink.Tick(p, AttackHeld(),
                ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock"), _ui);
            BlinkBusyNow = _blink.Busy;
            _prevHeld = AttackHeld();
            // During a blink flight E is released and any press invalidated.
            if (_blink.InFlight)
            {
                SuppressUse = false;
                _usePressValid = false;
                return;
            }

            bool building = false;
            // If E is held but SelfMayUseE says another target takes it, the press is abandoned
            // and the focus hint cleared; _prevUseHeld is still updated so the release is not seen
            // as a new edge.
            bool useHeld = UseHeldForFocus(p);
            try
            {
                building = useHeld && !MagiaRuniczna.MagiaUseTarget
                    .SelfMayUseE(p, "Raidho");
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RuneCaster.Tick#5", e);
            }
            if (building)
            {
                _usePressValid = false;
                SuppressUse = false;
                try
                {
                    MagiaRuniczna.MagiaHintHud.Clear("Raidho.focus");
                }
                catch (System.Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RuneCaster.Tick#6", e);
                }
                _prevUseHeld = useHeld;
                return;
            }

            // Edges from this frame and the last: down on the first held frame, up on the first
            // released frame.
            bool useDown = useHeld && !_prevUseHeld;
            bool useUp = !useHeld && _prevUseHeld;
            _prevUseHeld = useHeld;

            if (useDown)
            {
                _usePressValid = true;
                _usePressStart = Time.time;
                // The press claims E for Raidho so the shared E-target logic knows who owns it.
                MagiaRuniczna.MagiaUseTarget.Claim(p, "Raidho");
            }

            if (useHeld)
            {
                SuppressUse = true;
            }

            // Hold time to place a portal, clamped to 0.3..3 s with 0.6 s when unconfigured; a
            // configured 5 becomes 3.
            float holdNeed = RuneOfRaidhoPlugin.PortalHoldE != null
                ? Mathf.Clamp(RuneOfRaidhoPlugin.PortalHoldE.Value, 0.3f, 3f) : 0.6f;
            // Holding to the threshold places a portal and invalidates the press, so the later
            // release does not also open the list. With 0.6 s, release at 0.4 s opens the list and
            // holding to 0.6 s places.
            if (_usePressValid && useHeld)
            {
                float held = Time.time - _usePressStart;
                if (!_blink.Busy && held < holdNeed)
                {
                    MagiaRuniczna.MagiaEHold.Show(held,
                        "nowy portal (puść wcześniej = lista celów)", holdNeed);
                }
                if (held >= holdNeed)
                {
                    _usePressValid = false;
                    if (_ui.IsVisible)
                    {
                        _ui.Cancel();
                    }
                    try
                    {
                        MagiaRuniczna.MagiaHintHud.Clear("Raidho.focus");
                    }
                    catch (System.Exception e)
                    {
                        MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RuneCaster.Tick#8", e);
                    }
                    TryCreatePortal(p, level);
                }
            }

            // A release before the threshold, with the press still valid, opens the portal list.
            if (useUp && _usePressValid)
            {
                _usePressValid = false;
                if (_ui.IsVisible && !_blink.Busy)
                {
                    _ui.Cancel();
                }
                try
                {
                    MagiaRuniczna.MagiaHintHud.Clear("Raidho.focus");
                }
                catch (System.Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RuneCaster.Tick#9", e);
                }
                OpenPortalList(p, level);
            }

            if (!useHeld)
            {
                SuppressUse = false;
            }
        }

        /// <summary>
        /// Travel in progress: level, the source anchor the player must stay inside, and the chosen
        /// destination.
        /// </summary>
        private bool _travelPending;
        private int _travelLevel;
        private RaidhoAnchor _travelHere;
        private RaidhoAnchorDest _travelDest;

        /// <summary>
        /// Clears pending travel and its charge; does nothing when neither is active, so it can be
        /// called freely.
        /// </summary>
        private void AbortTravel(string why)
        {
            if (!_travelPending && !_flowTravel.Active)
            {
                return;
            }
            _flowTravel.Abort(why);
            _travelPending = false;
            _travelHere = null;
            _travelDest = default(RaidhoAnchorDest);
            try
            {
                MagiaRuniczna.MagiaHintHud.Clear("Raidho.portal");
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.AbortTravel#1", e);
            }
        }

        /// <summary>
        /// Fills the travel charge while the player stays alive inside the source anchor; leaving
        /// it, the anchor going inactive, death or a block press aborts it. When full, the state is
        /// cleared and TravelTo runs with flowPaid so it teleports instead of starting another
        /// charge.
        /// </summary>
        private void TickTravel(Player p)
        {
            if (!_travelPending)
            {
                return;
            }
            if (p == null || p.IsDead() || _travelHere == null || !_travelHere.IsActive ||
                !_travelHere.Contains(p.transform.position))
            {
                AbortTravel("wyjście z kręgu albo śmierć");
                if (p != null && !p.IsDead())
                {
                    Msg("Wyszedłeś z kręgu portalu", true);
                }
                return;
            }
            if (ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock"))
            {
                AbortTravel("prawy przycisk");
                Msg("Przejście anulowane", true);
                return;
            }

            _flowTravel.Tick();
            // A destination without a name is shown with the default label.
            string what = string.IsNullOrEmpty(_travelDest.Name) ? "Kotwica" : _travelDest.Name;
            try
            {
                MagiaRuniczna.MagiaHintHud.Set("Raidho.portal",
                    "<color=#E8A84A>Raidho: portal „" + what + "” · " + _flowTravel.Bar + "</color>",
                    0.3f);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TickTravel#1", e);
            }
            if (!_flowTravel.Full)
            {
                return;
            }

            _flowTravel.Fire();
            // Values are copied to locals before the fields are cleared, because TravelTo may
            // start new travel state.
            RaidhoAnchor here = _travelHere;
            RaidhoAnchorDest dest = _travelDest;
            int lvl = _travelLevel;
            _travelPending = false;
            _travelHere = null;
            _travelDest = default(RaidhoAnchorDest);
            try
            {
                MagiaRuniczna.MagiaHintHud.Clear("Raidho.portal");
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TickTravel#2", e);
            }
            TravelTo(p, lvl, here, dest, flowPaid: true);
        }

        /// <summary>
        /// Two-phase travel. With flowPaid false and a positive eitr cost it only starts the flow
        /// charge and returns; TickTravel calls again with flowPaid true to teleport. With no
        /// positive cost it teleports on the first call.
        /// </summary>
        private void TravelTo(Player p, int level, RaidhoAnchor here, RaidhoAnchorDest dest,
            bool flowPaid = false)
        {
            if (p == null || p.IsDead())
            {
                return;
            }

            bool teleporting = false;
            try { teleporting = p.IsTeleporting(); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.TravelTo#1", e); }
            // Travel needs no running teleport and at least TravelGuardSec since the last success;
            // last at t = 100 blocks calls until t = 105.
            if (!TravelAllowed(teleporting, Time.time, s_lastTravel))
            {
                MagiaRuniczna.MagiaDiag.Info("raidho.tp.block",
                    "Raidho: drugi teleport zablokowany (w toku=" + teleporting + ")");
                return;
            }

            // The player must still stand inside the source anchor, checked in both phases.
            if (here == null || !here.Contains(p.transform.position))
            {
                Msg("Wyszedłeś z kręgu portalu", true);
                return;
            }

            if (RuneOfRaidhoPlugin.RespectNoPortals.Value && ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                Msg("Portale zablokowane na tym świecie", true);
                return;
            }

            float eitr = RuneOfRaidhoPlugin.EitrFor(level);
            if (!flowPaid && eitr > 0f)
            {
                // Any earlier pending travel is replaced before the new one is stored.
                AbortTravel("nowy wybór celu");
                _travelPending = true;
                _travelLevel = level;
                _travelHere = here;
                _travelDest = dest;
                float chrgMulT = 1f;
                try { chrgMulT = MagiaRuniczna.MagiaBeltPas684.RaidhoChargeMul(); }
                catch (System.Exception e)
                { MagiaRuniczna.MagiaLog.Site("RuneCaster.TravelTo#charge", e); }
                // Charge size is eitr cost times EitrRate times the belt multiplier, which falls
                // back to 1 if it throws.
                _flowTravel.Begin(eitr * EitrRate * chrgMulT);
                return;
            }

            // A non-zero key is looked up again so the teleport uses the destination's current
            // position and facing.
            RaidhoAnchorDest live;
            if (dest.Key != 0L && RaidhoAnchorDest.TryResolveByKey(dest.Key, out live))
            {
                dest = live;
            }

            Vector3 fromPos = p.transform.position;
            float d = Vector3.Distance(fromPos, dest.Ground);
            // The target is 0.15 m above the stored ground point.
            Vector3 tpTarget = dest.Ground + Vector3.up * 0.15f;
            bool ok = false;
            try
            {
                ok = p.TeleportTo(tpTarget, dest.Rot, true);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.tp", "Teleport: " + e,
                    BepInEx.Logging.LogLevel.Error);
                Msg("Teleport nieudany", true);
                return;
            }

            // TeleportTo can refuse without throwing; the message covers the game's own cooldown
            // or another jump.
            if (!ok)
            {
                MagiaRuniczna.MagiaDiag.Info("raidho.tp.vanilla",
                    "Raidho: gra odmówiła teleportu (TeleportTo=false, odnowienie gry < 2 s albo trwa inny)");
                Msg("Teleport nieudany — odnowienie albo inny skok w toku.", true);
                return;
            }

            // The guard time is only updated after a successful teleport.
            s_lastTravel = Time.time;
            RuneOfRaidhoPlugin.Log?.LogInfo("Raidho: teleport z „" + here.PortalName + "” do „" +
                                            (dest.Name ?? "?") + "” (" + d.ToString("0") + " m)");
            RaidhoTeleportWatch.Started(tpTarget, dest.Name ?? "?", fromPos);
            try
            {
                MagiaRuniczna.MagiaRaidhoPortalLoad.OnTravel();
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TravelTo#load", e);
            }

            try
            {
                MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Raidho);
                // Eitr is added to stats only on the direct path, since a flow-paid trip was not
                // paid in eitr.
                if (!flowPaid)
                {
                    MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Raidho, eitr);
                }
                MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Raidho, 1f);
                MagiaRuniczna.MagiaRuneStats.AddSpec2(MagiaRuniczna.MagiaRuneId.Raidho, d);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TravelTo#2", e);
            }

            try
            {
                RuneSounds.PlayAt(RuneSounds.Kind.Cast, p.transform.position, 0.55f, 28f, 1.1f);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TravelTo#3", e);
            }

            Msg("Raidho · portal „" + (string.IsNullOrEmpty(dest.Name) ? "Kotwica" : dest.Name) +
                "” · " + FormatMeters(d), false);
        }

        /// <summary>
        /// Next time the focus progress is sent to peers; sends are spaced 0.2 s apart.
        /// </summary>
        private float _nextPeerSend;
        private readonly RaidhoPillars _focusPillars = new RaidhoPillars();
        /// <summary>
        /// Last focus position, so the pillars can fade out there after focus ends.
        /// </summary>
        private Vector3 _focusPillarsAt;

        // ---------- skupienie ----------

        private bool _focusing;
        private float _focusStart;
        /// <summary>
        /// Focus duration in seconds; a paid flow charge may make the visible bar take longer.
        /// </summary>
        private float _focusNeed;
        /// <summary>
        /// Eitr taken directly at focus start; the refund base in AbortFocus, 0 when flow pays.
        /// </summary>
        private float _paidEitr;
        private Vector3 _focusPos;
        /// <summary>
        /// Lowest health seen since focus began; a drop of more than 0.5 below it interrupts.
        /// </summary>
        private float _focusHp;
        private RaidhoAnchorDest _focusDest;
        /// <summary>
        /// False when no valid destination is held; TickFocus aborts on it.
        /// </summary>
        private bool _focusDestOk;
        private readonly MagiaRuniczna.MagiaFlowCharge _flowFocus =
            new MagiaRuniczna.MagiaFlowCharge("Skupienie Raidho");

        /// <summary>
        /// Starts a recall focus after checks in order: cooldown, no-portals key, IsTeleportable,
        /// combat, a selected destination, then cost. A positive eitr cost is collected as a flow
        /// charge of cost times EitrRate while E is held; otherwise the energy-pool check and
        /// direct payment branch applies.
        /// </summary>
        private bool TryBeginFocus(Player p, int level)
        {
            if (RaidhoCooldown.IsOnCooldown(p))
            {
                float left = RaidhoCooldown.Remaining(p);
                Msg("Raidho odnawia się (" + FormatDuration(left) + ")", true);
                return false;
            }

            if (RuneOfRaidhoPlugin.RespectNoPortals.Value && ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                Msg("Portale zablokowane na tym świecie", true);
                return false;
            }

            if (!p.IsTeleportable(false))
            {
                Msg("Raidho nie uniesie rudy", true);
                try
                {
                    MagiaRuniczna.MagiaHintHud.Set("RaidhoOre",
                        "<color=#E8A84A>Raidho nie uniesie rudy</color>", 5f);
                    MagiaRuniczna.MagiaHintHud.Tick();
                }
                catch (System.Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneCaster.TryBeginFocus#1", e);
                }
                return false;
            }

            if (IsInCombat(p))
            {
                Msg("Raidho nie działa w walce", true);
                return false;
            }

            RaidhoAnchorDest dest;
            // The message depends on the full recall list: none means no anchor, one or more means
            // the player is within the near-exclusion range of every anchor, since the selection
            // skips near anchors.
            if (!TryGetSelectedDest(p, level, out dest))
            {
                bool inc = IncludeOthersForLevel(level);
                RaidhoAnchorDest.CollectForRecall(p.GetPlayerID(), inc, _mineDest);
                if (_mineDest.Count <= 0)
                {
                    if (inc)
                    {
                        Msg("Brak kotwicy Raidho — postaw własną (lewy przycisk myszy) " +
                            "lub znajdź cudzą", true);
                    }
                    else
                    {
                        Msg("Brak kotwicy Raidho – przytrzymaj lewy przycisk myszy w ziemię",
                            true);
                    }
                }
                else if (_mineDest.Count == 1)
                {
                    Msg("Jesteś już przy tej kotwicy — wybierz inną", true);
                }
                else
                {
                    Msg("Jesteś już przy kotwicach — brak dalszego celu powrotu", true);
                }
                return false;
            }

            float need = RuneOfRaidhoPlugin.EitrFor(level);
            float needY = need * EitrRate;
            bool flowPays = need > 0f;
            if (!flowPays)
            {
                float have = MagiaRuniczna.MagiaEnergy.Peek(p);
                float cap = MagiaRuniczna.MagiaEnergy.Cap(p);
                // The 0.05 tolerance stops rounding from refusing a pool that matches the cost;
                // the message shows the cap when even a full pool would not do.
                if (have < needY - 0.05f)
                {
                    if (cap < needY - 0.05f)
                    {
                        Msg(string.Format(
                                "Za mało Eitru (potrzeba {0:0}, najwyżej {1:0})", needY, cap),
                            true);
                    }
                    else
                    {
                        Msg(string.Format(
                                "Za mało Eitru (potrzeba {0:0}, masz {1:0})", needY, have),
                            true);
                    }
                    return false;
                }
            }

            float focus = RuneOfRaidhoPlugin.FocusFor(level);
            // The shelter bonus shortens focus but not below 2 s: 8 s with a 3 s bonus gives 5 s,
            // 4 s with 3 s gives 2 s.
            if (RuneOfRaidhoPlugin.ShelterFocusBonusOn.Value &&
                RaidhoAnchor.IsInsideShelter(dest.Ground))
            {
                focus = Mathf.Max(2f, focus - RuneOfRaidhoPlugin.ShelterFocusBonus.Value);
            }

            if (!flowPays)
            {
                if (need > 0f)
                    MagiaRuniczna.MagiaEnergy.Pay(p, need, MagiaRuniczna.EnergyUse.Cast);
                try
                {
                    MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Raidho, need);
                }
                catch (System.Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneCaster.TryBeginFocus#2", e);
                }
            }
            else
            {
                _flowFocus.Abort("nowe skupienie");
                _flowFocus.Begin(needY);
            }

            MagiaRuniczna.MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.diag.focusStart",
                "Raidho diag: focus/recall started L" + level + " need=" +
                focus.ToString("0.#") + "s (hold E) dest=" + dest.Ground.ToString("F0"));
            _focusing = true;
            _focusStart = Time.time;
            _focusNeed = focus;
            _paidEitr = flowPays ? 0f : need;
            _focusLevel = level;
            // Start position and health are stored for the interrupt checks in TickFocus.
            _focusPos = p.transform.position;
            _focusHp = p.GetHealth();
            _focusDest = dest;
            _focusDestOk = true;
            RaidhoFocusGate.Focusing = true;
            if (RuneOfRaidhoPlugin.ShowChargeBar.Value)
            {
                _ui.Begin();
            }

            try
            {
                RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, p.transform.position, 0.35f, 18f, 0.9f);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TryBeginFocus#3", e);
            }

            Msg(string.Format("Raidho — trzymaj E… {0:0} s", focus), false);
            return true;
        }

        /// <summary>
        /// Advances the focus each frame. Moving more than 0.45 m, losing more than 0.5 health
        /// below the lowest seen, leaving the ground, entering combat, losing the anchor or
        /// becoming non-teleportable all abort with refund.
        /// </summary>
        private void TickFocus(Player p)
        {
            if (p == null || p.IsDead())
            {
                AbortFocus(refund: true);
                return;
            }

            float moved = Vector3.Distance(p.transform.position, _focusPos);
            float h = p.GetHealth();
            bool hpHit = h < _focusHp - 0.5f;
            bool airborne = false;
            try
            {
                airborne = !p.IsOnGround();
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RuneCaster.TickFocus#1", e);
            }
            if (moved > 0.45f || hpHit || airborne || IsInCombat(p))
            {
                AbortFocus(refund: true);
                Msg("Skupienie przerwane", true);
                return;
            }
            // Tracking the minimum means healing does not raise the baseline: 100 falling to 99.8
            // does not abort, and 99.8 becomes the new baseline.
            _focusHp = Mathf.Min(_focusHp, h);

            if (!_focusDestOk)
            {
                AbortFocus(refund: true);
                Msg("Kotwica zniknęła", true);
                return;
            }

            // A destination without a live object has nothing more to check here.
            if (_focusDest.Live != null)
            {
                if (_focusDest.Live.IsDispelling || !_focusDest.Live.IsActive)
                {
                    AbortFocus(refund: true);
                    Msg("Kotwica zniknęła", true);
                    return;
                }
            }

            if (!p.IsTeleportable(false))
            {
                AbortFocus(refund: true);
                Msg("Raidho nie uniesie rudy", true);
                return;
            }

            // Time progress uses a 0.1 s floor on the duration. With a flow charge running,
            // HoldShown merges time and charge progress and the bar duration becomes the longer of
            // focus time and the charge's ETA.
            float done = (Time.time - _focusStart) / Mathf.Max(0.1f, _focusNeed);
            float shown = done;
            float needBarE = _focusNeed;
            float paidBarE = _paidEitr * EitrRate;
            if (_flowFocus.Active)
            {
                _flowFocus.Tick();
                shown = MagiaRuniczna.FlowChargeRules.HoldShown(done, _flowFocus.Progress);
                needBarE = Mathf.Max(_focusNeed,
                    MagiaRuniczna.MagiaFlowCharge.EtaSeconds(_flowFocus.Cost));
                paidBarE = _flowFocus.Cost;
            }
            if (RuneOfRaidhoPlugin.ShowChargeBar.Value)
            {
                _ui.SetChargeTimed(Mathf.Clamp01(shown), needBarE, paidBarE, false);
            }

            // The teleport happens once the shown progress reaches 1.
            if (shown < 1f)
            {
                return;
            }

            Vector3 dest = _focusDest.Ground + Vector3.up * 0.15f;
            Quaternion facing = _focusDest.Rot;
            float dist = Vector3.Distance(p.transform.position, dest);
            FinishFocusSuccess(p, dest, facing, dist);
        }

        /// <summary>
        /// Ends a completed focus: state and effects are cleared first, so every exit below leaves
        /// no focus running. Then it teleports, applies the capped cooldown, records stats and
        /// plays the cast sound at the destination.
        /// </summary>
        private void FinishFocusSuccess(Player p, Vector3 dest, Quaternion rot, float dist)
        {
            _flowFocus.Fire();
            _focusing = false;
            _focusDestOk = false;
            _focusDest = default(RaidhoAnchorDest);
            RaidhoFocusGate.Focusing = false;
            SuppressUse = false;
            try { MagiaRuniczna.MagiaHintHud.Clear("Raidho.focus"); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.FinishFocusSuccess#1", e); }
            _ui.Cast();
            ClearFocusFx();

            // Within the near-exclusion distance of the destination nothing teleports and no
            // cooldown applies.
            if (Vector3.Distance(p.transform.position, dest) <= NearExcludeMeters())
            {
                Msg("Jesteś już przy tej kotwicy — wybierz inną", true);
                _paidEitr = 0f;
                return;
            }

            RaidhoAnchorDest live;
            if (_focusDest.Key != 0L &&
                RaidhoAnchorDest.TryResolveByKey(_focusDest.Key, out live))
            {
                dest = live.Ground + Vector3.up * 0.15f;
                rot = live.Rot;
                dist = Vector3.Distance(p.transform.position, dest);
            }

            Vector3 fromPos = p.transform.position;
            bool ok = false;
            try
            {
                ok = p.TeleportTo(dest, rot, true);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.tp", "Teleport: " + e,
                    BepInEx.Logging.LogLevel.Error);
                Msg("Teleport nieudany", true);
                return;
            }

            if (!ok)
            {
                Msg("Teleport nieudany — odnowienie albo inny skok w toku.", true);
                return;
            }

            RaidhoTeleportWatch.Started(dest, _focusDest.Name ?? "?", fromPos);
            // The level's cooldown is passed through CapCooldown before it is applied.
            float cd = MagiaRuniczna.MagiaBookItem.CapCooldown(
                RuneOfRaidhoPlugin.CooldownFor(_focusLevel));
            RaidhoCooldown.Apply(p, cd);

            try
            {
                MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Raidho);
                MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Raidho, 1f);
                MagiaRuniczna.MagiaRuneStats.AddSpec2(MagiaRuniczna.MagiaRuneId.Raidho, dist);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.FinishFocusSuccess#2", e);
            }

            try
            {
                RuneSounds.PlayAt(RuneSounds.Kind.Cast, dest, 0.55f, 28f, 1.1f);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.FinishFocusSuccess#3", e);
            }
            Msg(string.Format("Raidho · powrót {0:0} m · Odnowienie {1}",
                dist, FormatDuration(cd)), false);
            _paidEitr = 0f;
        }

        /// <summary>
        /// Stops focus and, when asked, refunds part of the eitr paid directly. The clamped refund
        /// fraction times the paid amount is returned: 20 paid with 0.5 gives 10. Amounts of 0.01
        /// or less are skipped, and flow-paid focus has nothing to refund.
        /// </summary>
        private void AbortFocus(bool refund)
        {
            // Runs when either the local flag or the shared gate flag says focus is on, so a gate
            // left set elsewhere is also cleared.
            if (!_focusing && !RaidhoFocusGate.Focusing)
            {
                return;
            }
            _focusing = false;
            RaidhoFocusGate.Focusing = false;
            SuppressUse = false;
            try { MagiaRuniczna.MagiaHintHud.Clear("Raidho.focus"); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.AbortFocus#1", e); }
            _ui.Cancel();
            ClearFocusFx();
            _flowFocus.Abort("przerwane skupienie");
            if (refund && _paidEitr > 0.01f)
            {
                Player r = Player.m_localPlayer;
                if (r != null)
                {
                    float back = _paidEitr *
                                 Mathf.Clamp01(RuneOfRaidhoPlugin.InterruptRefundFrac.Value);
                    if (back > 0.01f)
                    {
                        try
                        {
                            MagiaRuniczna.MagiaEnergy.RefundFor(r, back,
                                MagiaRuniczna.RefundKind.Raidho);
                        }
                        catch (System.Exception e)
                        {
                            MagiaRuniczna.MagiaLog.Site("RuneCaster.AbortFocus#2", e);
                        }
                    }
                }
            }

            _paidEitr = 0f;
            _focusDestOk = false;
            _focusDest = default(RaidhoAnchorDest);
        }

        // ---------- dźwięk i efekt skupienia ----------

        private AudioSource _hum;

        /// <summary>
        /// Drives a looping 2D hum during focus. It is added on first use and its clip loaded
        /// lazily. The target volume is 0.32 × RuneSounds.Volume × (0.5 + 0.5·progress), so it
        /// rises from half to full, and the volume moves toward the target at 2.2 per second. Pitch
        /// goes from 0.8 to 1.5 with progress.
        /// </summary>
        private void UpdateHum()
        {
            float done = 0f;
            if (_focusing)
            {
                done = Mathf.Clamp01((Time.time - _focusStart) / Mathf.Max(0.1f, _focusNeed));
            }

            float want = _focusing ? 0.32f * RuneSounds.Volume * (0.5f + 0.5f * done) : 0f;

            if (_hum == null)
            {
                _hum = gameObject.AddComponent<AudioSource>();
                _hum.loop = true;
                _hum.playOnAwake = false;
                _hum.spatialBlend = 0f;
                _hum.volume = 0f;
            }

            try
            {
                if (_focusing && _hum.clip == null)
                {
                    _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                }

                if (_focusing && !_hum.isPlaying && _hum.clip != null)
                {
                    _hum.Play();
                }

                // Outside focus playback stops; the volume target is 0.
                if (!_focusing && _hum.isPlaying)
                {
                    _hum.Stop();
                }

                _hum.volume = Mathf.MoveTowards(_hum.volume, want, Time.deltaTime * 2.2f);
                _hum.pitch = 0.8f + 0.7f * done;
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateHum#1", e);
            }
        }

        private GameObject _focusFx;

        /// <summary>
        /// Keeps the focus orbit and pillars in step with progress; outside focus the orbit is
        /// destroyed and the pillars ticked with 0 intensity at the last focus position.
        /// </summary>
        private void UpdateFocusFx()
        {
            Player p = Player.m_localPlayer;
            if (!_focusing || p == null)
            {
                ClearFocusFx();
                _focusPillars.Tick(_focusPillarsAt, 0f, 0.9f, 0f, false);
                return;
            }

            if (_focusFx == null)
            {
                _focusFx = RaidhoFocusOrbit.Build();
            }

            float done = Mathf.Clamp01(
                (Time.time - _focusStart) / Mathf.Max(0.1f, _focusNeed));
            RaidhoFocusOrbit.Layout(_focusFx, p.transform.position, done);

            _focusPillarsAt = p.transform.position;
            // Pillar intensity runs from 0.5 at start to 1 at completion.
            _focusPillars.Tick(_focusPillarsAt, 0.5f + 0.5f * done, 0.9f, 0f, false);

            if (Time.time >= _nextPeerSend)
            {
                _nextPeerSend = Time.time + 0.2f;
                RaidhoFocusOrbit.SendFocus(p, done);
            }
        }

        private void ClearFocusFx()
        {
            if (_focusFx != null)
            {
                Destroy(_focusFx);
                _focusFx = null;
            }
        }

        // ---------- cele ----------

        private static int s_rayMask;

        /// <summary>
        /// Finds ground under the camera's aim within 40 m on a fixed layer set, built once into
        /// s_rayMask. Faces with normal.y under 0.35 (steeper than about 69.5°), points over 18 m
        /// from the player, and points more than 2.5 m above the player while the camera looks
        /// upward are rejected. On failure ground stays at the player's position.
        /// </summary>
        private static bool TryAimGround(Player p, out Vector3 ground)
        {
            ground = p.transform.position;
            if (s_rayMask == 0)
            {
                s_rayMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "vehicle");
            }

            GameCamera cam = GameCamera.instance;
            if (cam == null)
            {
                return false;
            }

            Transform t = cam.transform;
            float limit = 40f;
            RaycastHit h;
            if (!Physics.Raycast(t.position, t.forward, out h, limit, s_rayMask,
                QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            if (h.normal.y < 0.35f)
            {
                return false;
            }

            if (Vector3.Distance(h.point, p.transform.position) > 18f)
            {
                return false;
            }

            if (Vector3.Dot(t.forward, Vector3.down) < -0.05f && h.point.y > p.transform.position.y + 2.5f)
            {
                return false;
            }

            ground = h.point;
            return true;
        }

        /// <summary>
        /// Combat check range is the configured value, but at least 5 m.
        /// </summary>
        private static bool IsInCombat(Player p)
        {
            return MagiaRuniczna.MagiaCasterKit.InCombat(
                p, Mathf.Max(5f, RuneOfRaidhoPlugin.CombatBlockRange.Value));
        }

        /// <summary>
        /// Sets the bottom hint. During focus only the focus hint shows. Inside a usable portal
        /// that is also the hovered one, the list hint leads; inside one with a different or no
        /// hover, only the left-button and reset parts show; outside any portal, the place-portal
        /// hint shows. The reset part is left out while the anchor HUD is shown.
        /// </summary>
        private void UpdateUsageHint(Player p, int level)
        {
            if (_focusing)
            {
                try
                {
                    MagiaRuniczna.MagiaHintHud.Clear("Raidho.usage");
                }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateUsageHint#1", e); }
                try
                {
                    MagiaRuniczna.MagiaHintHud.Set("Raidho.focus",
                        "<color=#E8A84A>[przytrzymaj E]</color> Powrót do kotwicy  ·  " +
                        "<color=#C8B8A0>[prawy przycisk myszy]</color> anuluj",
                        0.4f);
                }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateUsageHint#2", e); }
                return;
            }

            string reset = ResetKeyLabel();
            RaidhoAnchor inside = PortalHere(p, level);
            string del = _anchorHud.Shown ? "" : "  ·  <color=#E8A84A>[" + reset + "]</color> Reset";
            string lmb = RaidhoBlink.FlightOn
                ? RuneOfRaidhoPlugin.CloudOn
                    ? "<color=#E8A84A>[lewy przycisk myszy]</color> sus / przytrzymaj: chmura (WSAD)"
                    : "<color=#E8A84A>[lewy przycisk myszy]</color> sus / przytrzymaj: przelot"
                : "<color=#E8A84A>[lewy przycisk myszy]</color> cień / przytrzymaj: przemieszczenie";
            string usage = inside != null && !ReferenceEquals(_hover, inside)
                ? lmb + del
                : inside != null
                    ? "<color=#E8A84A>[E]</color> Lista portali  ·  " + lmb + del
                    : "<color=#E8A84A>[przytrzymaj E]</color> Postaw portal  ·  " + lmb + del;
            try
            {
                MagiaRuniczna.MagiaHintHud.Set("Raidho.usage", usage, 0.5f);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateUsageHint#3", e); }
        }

        private RaidhoAnchor _hover;

        /// <summary>
        /// Shows a prompt for the anchor under the aim; own anchors get the remove hint, and the
        /// reset-all key only when no usage hint is present. With nothing hovered the hint is
        /// hidden, except during focus.
        /// </summary>
        private void UpdateHover(Player p, bool canAct)
        {
            RaidhoAnchor found = canAct ? FindHovered(_hover) : null;
            _hover = found;
            if (found != null)
            {
                bool mine = found.OwnerPid == p.GetPlayerID();
                string prompt = "Portal Raidho „" + found.PortalName + "” • " + found.OwnerName;
                if (mine)
                {
                    prompt += "  <color=#E8C070>[przytrzymaj prawy przycisk myszy] zdejmij" +
                              (MagiaRuniczna.MagiaHintHud.Has("Raidho.usage")
                                  ? ""
                                  : "  ·  [" + ResetKeyLabel() + "] zdejmij wszystkie") +
                              "</color>";
                }
                else
                {
                    prompt += "  <color=#A89880>(cudzy – nie zdejmiesz ani nie zmienisz nazwy)</color>";
                }

                _hint.SetText(prompt);
                _hint.Set(true);
                return;
            }

            if (!_focusing)
            {
                _hint.Set(false);
            }
        }

        /// <summary>
        /// Picks the active, non-dispelling anchor with the lowest finite score from
        /// CircleAimHover, using a 0.55 radius and a look distance of at least 2 m; an infinite
        /// score means not aimed at.
        /// </summary>
        private static RaidhoAnchor FindHovered(RaidhoAnchor current)
        {
            if (RaidhoAnchor.s_all.Count == 0)
            {
                return null;
            }

            float look = Mathf.Max(2f, RuneOfRaidhoPlugin.DispelLookDistance.Value);
            RaidhoAnchor best = null;
            float bestScore = float.PositiveInfinity;
            for (int i = 0; i < RaidhoAnchor.s_all.Count; i++)
            {
                RaidhoAnchor a = RaidhoAnchor.s_all[i];
                if (a == null || !a.IsActive || a.IsDispelling)
                {
                    continue;
                }

                float score = MagiaRuniczna.CircleAimHover.ScoreAndClaimObject(
                    a.Center, 0.55f, look);
                if (!float.IsInfinity(score) && score < bestScore)
                {
                    best = a;
                    bestScore = score;
                }
            }

            return best;
        }

        /// <summary>
        /// Handles holding block to remove the hovered anchor. Clicking block on an anchor the
        /// player may not dispel reports a foreign edit. Dispel is offered within the dispel radius
        /// plus 0.5 m (radius at least 1) or within the look distance. MagiaDispelHold decides when
        /// the hold is complete.
        /// </summary>
        private void UpdateDispel(Player p, bool canAct)
        {
            bool blockHeld = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            bool blockClick = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            // The swallow flag lasts until block is released, so the press that removed an anchor
            // does not also act as block.
            if (s_swallowRmb && !blockHeld)
            {
                s_swallowRmb = false;
            }

            bool canDispel = false;
            if (canAct && blockClick && _hover != null && !_hover.CanBeDispelledBy(p.GetPlayerID()))
            {
                MagiaRuniczna.MagiaEditLock.Foreign();
            }

            if (canAct && _hover != null && _hover.CanBeDispelledBy(p.GetPlayerID()))
            {
                float d = Vector3.Distance(p.transform.position, _hover.Center);
                float radius = Mathf.Max(RuneOfRaidhoPlugin.DispelDistance.Value, 1f);
                if (d <= radius + 0.5f ||
                    d <= RuneOfRaidhoPlugin.DispelLookDistance.Value)
                {
                    canDispel = true;
                }
            }

            if (!canDispel)
            {
                s_hintShown = false;
            }
            else
            {
                s_hintShown = true;
            }

            int hoverId = _hover != null ? _hover.GetInstanceID() : 0;
            if (MagiaRuniczna.MagiaDispelHold.Ready("Raidho", hoverId, s_hintShown, blockHeld,
                null))
            {
                s_swallowRmb = true;
                s_hintShown = false;
                _hover.RequestDispel(p.GetPlayerID());
                Msg("Kotwica Raidho zdjęta", false);
            }
            else if (s_hintShown && blockHeld)
            {
                s_swallowRmb = true;
            }
        }

        /// <summary>
        /// Label for the reset key; "Delete" when unconfigured or reading fails.
        /// </summary>
        internal static string ResetKeyLabel()
        {
            try
            {
                if (RuneOfRaidhoPlugin.ResetAnchorsKey != null)
                    return RuneOfRaidhoPlugin.ResetAnchorsKey.Value.ToString();
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.ResetKeyLabel#1", e);
            }
            return "Delete";
        }

        /// <summary>
        /// Returns true when the reset key was handled this frame. With no own anchors known
        /// locally it still asks the server to delete all; otherwise it aborts focus with refund,
        /// dispels all own anchors and resets the selection so the next pick starts from the
        /// farthest.
        /// </summary>
        private bool TryResetAllAnchors(Player p)
        {
            if (p == null)
            {
                return false;
            }

            KeyCode k = KeyCode.Delete;
            try
            {
                if (RuneOfRaidhoPlugin.ResetAnchorsKey != null)
                    k = RuneOfRaidhoPlugin.ResetAnchorsKey.Value;
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TryResetAllAnchors#1", e);
            }

            // KeyCode.None disables the reset key.
            if (k == KeyCode.None)
            {
                return false;
            }

            bool pressed = false;
            try { pressed = Input.GetKeyDown(k); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L1079", e); return false; }
            if (!pressed)
            {
                return false;
            }

            // The key is ignored while text is being typed.
            if (MagiaRuniczna.MagiaHotkeyGate.Typing)
                return false;

            long owner = p.GetPlayerID();
            if (RaidhoAnchor.CountMine(owner) <= 0)
            {
                RaidhoServerList.RequestDeleteAll(owner);
                Msg("Raidho: brak portali do zdjęcia", true);
                return true;
            }

            if (_focusing)
            {
                AbortFocus(refund: true);
            }

            int n = RaidhoAnchor.DispelAllMine(owner);
            _selectedIdx = 0;
            _preferFarthest = true;
            _farListSig = int.MinValue;
            _hover = null;
            _anchorHud.Hide();
            try
            {
                MagiaRuniczna.MagiaHintHud.Clear("Raidho.focus");
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TryResetAllAnchors#2", e);
            }
            try
            {
                MagiaRuniczna.MagiaHintHud.Clear("Raidho.place");
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TryResetAllAnchors#3", e);
            }

            Msg(n <= 0
                ? "Raidho: brak kotwic"
                : n == 1
                    ? "Raidho Reset — zdjęto 1 kotwicę"
                    : string.Format("Raidho Reset — zdjęto {0} kotwice", n), false);

            try
            {
                MagiaRuniczna.MagiaHintHud.Set("Raidho.reset", n <= 0
                        ? "<color=#E8A84A>Raidho</color> brak kotwic"
                        : string.Format("<color=#E8A84A>Raidho Reset</color> · zdjęto <color=#B8FF7A>{0}</color>", n),
                    2.5f);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.Msg#1", e);
            }
            return true;
        }

        private static HarmonyLib.AccessTools.FieldRef<Player, GameObject> s_hoveringRef;
        private static bool s_swallowRmb;
        private static bool s_hintShown;
        internal static bool BlinkBusyNow;
        /// <summary>
        /// Starts far in the past so the first travel is never blocked: any now of -95 or later
        /// passes the 5 s guard.
        /// </summary>
        private static float s_lastTravel = -100f;

        /// <summary>
        /// Server portal lists older than ListMaxAge seconds are refetched; ListWait is the longest
        /// the list waits for a reply.
        /// </summary>
        internal const float ListMaxAge = 30f;
        internal const float ListWait = 3f;

        /// <summary>
        /// Reads the player's m_hovering field through a field accessor created on first use; null
        /// if the access fails.
        /// </summary>
        private static GameObject HoverObject(Player p)
        {
            try
            {
                if (s_hoveringRef == null)
                {
                    s_hoveringRef = HarmonyLib.AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                }

                return s_hoveringRef(p);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.L105", e);
                return null;
            }
        }

        /// <summary>
        /// E counts as held through the Use or JoyUse buttons or the raw E key.
        /// </summary>
        private static bool UseHeldForFocus(Player p)
        {
            if (p == null)
            {
                return false;
            }

            try
            {
                if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"))
                {
                    return true;
                }
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.UseHeldForFocus#1", e);
            }

            return Input.GetKey(KeyCode.E);
        }

        private static bool AttackHeld()
        {
            return ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") ||
                   Input.GetMouseButton(0);
        }

        /// <summary>
        /// Returns the anchor whose area contains the player and whose ground center is nearest, by
        /// squared distance. Others' anchors count only when the level allows shared recall.
        /// </summary>
        internal static RaidhoAnchor PortalHere(Player p, int level)
        {
            if (p == null)
            {
                return null;
            }

            long pid = p.GetPlayerID();
            bool includeOthers = IncludeOthersForLevel(level);
            RaidhoAnchor best = null;
            float bestD = float.MaxValue;
            foreach (RaidhoAnchor a in RaidhoAnchor.s_all)
            {
                if (a == null || !a.IsActive || a.IsDispelling)
                {
                    continue;
                }

                if (a.OwnerPid != pid && !includeOthers)
                {
                    continue;
                }

                if (!a.Contains(p.transform.position))
                {
                    continue;
                }

                float d = (a.GroundCenter - p.transform.position).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = a;
                }
            }

            return best;
        }

        /// <summary>
        /// Places a portal at the player's feet unless the player already stands in any active
        /// anchor of any owner. Ground comes from a 4 m ray down from 1 m above the player, or the
        /// player's position. The name counts own anchors, so two existing gives "Kotwica 3"; the
        /// rename panel then renames it through the owner's id.
        /// </summary>
        private void TryCreatePortal(Player p, int level)
        {
            foreach (RaidhoAnchor a in RaidhoAnchor.s_all)
            {
                if (a != null && a.IsActive && !a.IsDispelling && a.Contains(p.transform.position))
                {
                    Msg("Tu już stoi portal – odejdź kawałek", true);
                    return;
                }
            }

            Vector3 ground = p.transform.position;
            RaycastHit hit;
            if (Physics.Raycast(p.transform.position + Vector3.up * 1f, Vector3.down, out hit, 4f,
                RaidhoBlink.Mask(), QueryTriggerInteraction.Ignore))
            {
                ground = hit.point;
            }

            long pid = p.GetPlayerID();
            string name = "Kotwica " + (RaidhoAnchor.CountMine(pid) + 1);
            string err;
            RaidhoAnchor placed;
            if (!RaidhoAnchor.TryPlace(ground, level, name, out err, out placed))
            {
                Msg(err ?? "Nie można postawić portalu", true);
                return;
            }

            Msg("Portal Raidho „" + name + "”", false);
            try
            {
                MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Raidho);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TryCreatePortal#1", e);
            }

            MagiaRuniczna.MagiaPortalPanel.ShowName("Nowy portal Raidho", name,
                n =>
                {
                    if (placed != null) placed.RequestRename(pid, n);
                    RaidhoMapPins.RequestRefresh();
                },
                null);
        }

        internal const float TravelGuardSec = 5f;

        /// <summary>
        /// 5 s guard: last = 100 and now = 104.9 is refused, now = 105 allowed; a running teleport
        /// always refuses.
        /// </summary>
        internal static bool TravelAllowed(bool teleporting, float now, float last)
        {
            return !teleporting && (now - last >= TravelGuardSec);
        }

        /// <summary>
        /// At 1000 m or more shows kilometres with one decimal, e.g. 1500 gives 1.5 km; 999.6 is
        /// under the limit and rounds to "1000 m".
        /// </summary>
        private static string FormatMeters(float m)
        {
            if (m >= 1000f)
            {
                return string.Format("{0:0.0} km", m / 1000f);
            }

            return string.Format("{0:0} m", m);
        }

        internal static string FormatDuration(float seconds)
        {
            return MagiaRuniczna.MagiaCasterKit.Duration(seconds);
        }

        /// <summary>
        /// Shows a top-left message to the local player; warnings are also logged with a key built
        /// from the text, so each distinct refusal has its own entry.
        /// </summary>
        private static void Msg(string text, bool warn = false)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }

            p.Message(MessageHud.MessageType.TopLeft, text);
            if (warn)
            {
                MagiaRuniczna.MagiaDiag.Info("raidho.odmowa." + text, "Raidho odmowa: " + text);
            }
        }

        // ---------- kotwica ----------

        private void TryPlaceAnchor(Player p, int level)
        {
            // The anchor goes where the camera aims at ground, as checked by TryAimGround.
            Vector3 ground;
            if (!TryAimGround(p, out ground))
            {
                Msg("Patrz na ziemię, by postawić kotwicę", true);
                return;
            }

            string err;
            if (!RaidhoAnchor.TryPlace(ground, level, out err))
            {
                Msg(err ?? "Nie można postawić", true);
                return;
            }

            Msg("Kotwica Raidho", false);
            try
            {
                MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Raidho);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TryPlaceAnchor#1", e);
            }
            // A new anchor makes the selection jump to the farthest destination again.
            _preferFarthest = true;
            try
            {
                CollectFarDests(p, level, _farDest);
                EnsureFarSelection(p);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.TryPlaceAnchor#2", e);
            }
        }

        // ---------- przebieg wyboru portalu ----------

        private readonly System.Collections.Generic.List<RaidhoAnchorDest> _listDests =
            new System.Collections.Generic.List<RaidhoAnchorDest>(16);
        /// <summary>
        /// Time until which a requested list is awaited; -1 means no list is pending.
        /// </summary>
        private float _pendingUntil = -1f;

        /// <summary>
        /// Opens a pending list as soon as the server list is fresh or the wait expires, whichever
        /// is first; on expiry it logs and shows the anchors already known.
        /// </summary>
        private void TickPendingList(Player p, int level)
        {
            if (_pendingUntil < 0f)
            {
                return;
            }

            bool fresh = RaidhoServerList.Fresh(ListMaxAge);
            if (!fresh && Time.time < _pendingUntil)
            {
                return;
            }

            _pendingUntil = -1f;
            if (!fresh)
            {
                MagiaRuniczna.MagiaDiag.Info("raidho.list.timeout",
                    "Raidho: serwer nie odpowiedział z listą portali w " + ListWait +
                    " s – pokazuję znane");
            }

            OpenPortalListNow(p, level);
        }

        /// <summary>
        /// Uses the list at once if it is fresh; otherwise it forces a request and lets
        /// TickPendingList open it within ListWait seconds.
        /// </summary>
        private void OpenPortalList(Player p, int level)
        {
            if (!RaidhoServerList.Fresh(ListMaxAge))
            {
                RaidhoServerList.ForceRequest();
                _pendingUntil = Time.time + ListWait;
                Msg("Wczytuję listę portali…", false);
                MagiaRuniczna.MagiaDiag.Info("raidho.list.wait",
                    "Raidho: lista portali nieświeża (ostatnia odpowiedź " +
                    RaidhoServerList.LastCount + ") – czekam na serwer");
                return;
            }

            OpenPortalListNow(p, level);
        }

        /// <summary>
        /// Builds the travel list for the portal the player stands in. Destinations exclude this
        /// portal by key and any within 3 m of its center (squared distance 9), sorted nearest
        /// first. The callback indexes a copy, so later refills of _listDests do not shift choices.
        /// Renaming is offered only to the portal's owner.
        /// </summary>
        private void OpenPortalListNow(Player p, int level)
        {
            RaidhoAnchor here = PortalHere(p, level);
            if (here == null)
            {
                // Standing only in another player's portal, when the level does not allow shared
                // travel, gets its own message.
                foreach (RaidhoAnchor a in RaidhoAnchor.s_all)
                {
                    if (a != null && a.IsActive && !a.IsDispelling &&
                        a.Contains(p.transform.position) && a.OwnerPid != p.GetPlayerID())
                    {
                        Msg("Cudzy portal – podróż przez portale innych graczy nie jest tu dostępna",
                            true);
                        return;
                    }
                }

                Msg("Stań w kręgu portalu Raidho, by podróżować (przytrzymaj E, by postawić nowy)", true);
                return;
            }

            long pid = p.GetPlayerID();
            RaidhoAnchorDest.CollectForRecall(pid, IncludeOthersForLevel(level), _mineDest);
            long hereKey = here.ZdoKey;
            Vector3 pos = p.transform.position;
            _listDests.Clear();
            foreach (RaidhoAnchorDest d in _mineDest)
            {
                if (d.Key != hereKey && (d.Ground - here.GroundCenter).sqrMagnitude >= 9f)
                {
                    _listDests.Add(d);
                }
            }

            _listDests.Sort((x, y) =>
            {
                Vector3 dx = x.Ground - pos;
                Vector3 dy = y.Ground - pos;
                float ax = dx.sqrMagnitude;
                float ay = dy.sqrMagnitude;
                return ax.CompareTo(ay);
            });

            var entries = new System.Collections.Generic.List<MagiaRuniczna.MagiaPortalPanel.Entry>(_listDests.Count);
            foreach (RaidhoAnchorDest d in _listDests)
            {
                string name = string.IsNullOrEmpty(d.Name) ? "Kotwica" : d.Name;
                string sub = FormatMeters(Vector3.Distance(pos, d.Ground));
                if (d.OwnerPid != pid)
                {
                    sub += " · " + (d.OwnerName ?? "?");
                }

                entries.Add(new MagiaRuniczna.MagiaPortalPanel.Entry {Name = name, Sub = sub});
            }

            var list = new System.Collections.Generic.List<RaidhoAnchorDest>(_listDests);
            float eitrNow = RuneOfRaidhoPlugin.EitrFor(level);
            float chrgMul = 1f;
            try { chrgMul = MagiaRuniczna.MagiaBeltPas684.RaidhoChargeMul(); }
            catch (System.Exception e)
            { MagiaRuniczna.MagiaLog.Site("RuneCaster.ShowPortal#charge", e); }
            // The shown cost uses the same eitr × rate × belt multiplier as the charge begun in
            // TravelTo.
            float needYNow = eitrNow * EitrRate * chrgMul;
            bool owned = here.OwnerPid == pid;
            MagiaRuniczna.MagiaPortalPanel.ShowList(
                "Portale Raidho", entries,
                i =>
                {
                    if (i >= 0 && i < list.Count)
                    {
                        TravelTo(p, level, here, list[i]);
                    }
                },
                () => here != null && here.IsActive && here.Contains(p.transform.position),
                "Ten portal: „" + here.PortalName + "”" +
                (owned ? "" : " (" + here.OwnerName + ")"),
                string.Format("Dokąd przejść · każde przejście kosztuje {0:0} Y", needYNow),
                "Przejdź",
                here.PortalName,
                owned
                    ? n =>
                    {
                        if (here != null) here.RequestRename(pid, n);
                        RaidhoMapPins.RequestRefresh();
                    }
                    : (System.Action<string>)null);
        }

        /// <summary>
        /// Near-exclusion distance from config, clamped to 10..100 m, 30 m when missing; 5 becomes
        /// 10.
        /// </summary>
        private static float NearExcludeMeters()
        {
            try
            {
                if (RuneOfRaidhoPlugin.NearDestExcludeMeters != null)
                    return Mathf.Clamp(RuneOfRaidhoPlugin.NearDestExcludeMeters.Value, 10f, 100f);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.NearExcludeMeters#1", e); }
            return 30f;
        }

        private static bool IsNearPlayer(Vector3 ground, Vector3 playerPos)
        {
            return Vector3.Distance(ground, playerPos) <= NearExcludeMeters();
        }

        /// <summary>
        /// Returns the index of the farthest destination by squared distance; ties keep the earlier
        /// index, and an empty list gives 0.
        /// </summary>
        private static int IndexOfFarthest(System.Collections.Generic.List<RaidhoAnchorDest> dests,
            Vector3 playerPos)
        {
            float bestD = -1f;
            int bestI = 0;
            for (int i = 0; i < dests.Count; i++)
            {
                float d = (dests[i].Ground - playerPos).sqrMagnitude;
                if (d > bestD)
                {
                    bestD = d;
                    bestI = i;
                }
            }

            return bestI;
        }

        /// <summary>
        /// Fingerprint built from count, rounded x/z and owner id with its high half folded in;
        /// order matters, and moves small enough to round the same give the same value.
        /// </summary>
        private static int FarListFingerprint(System.Collections.Generic.List<RaidhoAnchorDest> dests)
        {
            int h = dests.Count * 397;
            for (int i = 0; i < dests.Count; i++)
            {
                Vector3 g = dests[i].Ground;
                h = h * 31 + Mathf.RoundToInt(g.x);
                h = h * 31 + Mathf.RoundToInt(g.z);
                h = h * 31 + (int) (dests[i].OwnerPid ^ (dests[i].OwnerPid >> 32));
            }

            return h;
        }

        /// <summary>
        /// Shared recall is on when the config is missing or reading it fails.
        /// </summary>
        private static bool L4SharedEnabled()
        {
            try
            {
                return RuneOfRaidhoPlugin.L4SharedRecall == null ||
                       RuneOfRaidhoPlugin.L4SharedRecall.Value;
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.L510", e);
                return true;
            }
        }

        /// <summary>
        /// Others' anchors are included from level 4 after clamping, if shared recall is enabled.
        /// </summary>
        private static bool IncludeOthersForLevel(int level)
        {
            return RuneOfRaidhoPlugin.ClampLevel(level) >= 4 && L4SharedEnabled();
        }

        /// <summary>
        /// Fills `into` with recall destinations farther than the near-exclusion distance from the
        /// player.
        /// </summary>
        private void CollectFarDests(Player p, int level,
            System.Collections.Generic.List<RaidhoAnchorDest> into)
        {
            into.Clear();
            bool includeOthers = IncludeOthersForLevel(level);
            RaidhoAnchorDest.CollectForRecall(p.GetPlayerID(), includeOthers, _mineDest);
            Vector3 pos = p.transform.position;
            for (int i = 0; i < _mineDest.Count; i++)
            {
                if (!IsNearPlayer(_mineDest[i].Ground, pos))
                {
                    into.Add(_mineDest[i]);
                }
            }
        }

        /// <summary>
        /// Keeps _selectedIdx valid for _farDest. A changed fingerprint sets the prefer-farthest
        /// flag again, and the farthest is chosen when that flag is set or the index is out of
        /// range.
        /// </summary>
        private void EnsureFarSelection(Player p)
        {
            Vector3 pos = p.transform.position;
            int sig = FarListFingerprint(_farDest);
            if (_farDest.Count == 0)
            {
                _selectedIdx = 0;
                _farListSig = sig;
                return;
            }

            if (sig != _farListSig)
            {
                _farListSig = sig;
                // Lista się zmieniła (kotwica postawiona/zdjęta) — znów
                // startuj od najdalszej.
                _preferFarthest = true;
            }

            if (_preferFarthest || _selectedIdx < 0 || _selectedIdx >= _farDest.Count)
            {
                _selectedIdx = IndexOfFarthest(_farDest, pos);
                _preferFarthest = false;
            }
        }

        /// <summary>
        /// Refreshes own anchors and map pins, then clears the wheel block and hides the anchor
        /// HUD.
        /// </summary>
        private void TickPins(Player p)
        {
            RaidhoAnchor.CollectMine(p.GetPlayerID(), _mine);
            try
            {
                RaidhoMapPins.Tick(p);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RuneCaster.TickPins#1", e);
            }

            RaidhoWheelBlock.Consume = false;
            _anchorHud.Hide();
        }

        /// <summary>
        /// Lets the mouse wheel cycle far destinations when there are two or more, wrapping both
        /// ways: with 3 entries, index 2 plus 1 gives 0 and index 0 minus 1 gives 2. The wheel is
        /// read only when the book does not take it.
        /// </summary>
        private void TickCycle(Player p, int level, bool canShowHud)
        {
            CollectFarDests(p, level, _farDest);
            RaidhoAnchor.CollectMine(p.GetPlayerID(), _mine);
            try
            {
                RaidhoMapPins.Tick(p);
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RuneCaster.TickCycle#1", e);
            }

            if (_farDest.Count == 0)
            {
                _selectedIdx = 0;
                _farListSig = 0;
                _anchorHud.Hide();
                return;
            }

            EnsureFarSelection(p);
            float scroll = 0f;

            // The wheel is claimed only when there is something to cycle.
            RaidhoWheelBlock.Consume = _farDest.Count >= 2;
            if (_farDest.Count >= 2)
            {
                if (!MagiaRuniczna.MagiaBookExtras.ShouldStealWheel())
                {
                    try
                    {
                        scroll = Input.mouseScrollDelta.y;
                    }
                    catch
                    {
                        try
                        {
                            scroll = Input.GetAxis("Mouse ScrollWheel");
                        }
                        catch (System.Exception e)
                        {
                            MagiaRuniczna.MagiaLog.Site(
                                "RuneOfRaidho/RuneCaster.TickCycle#2", e);
                        }
                    }
                }

                if (Mathf.Abs(scroll) > 0.01f)
                {
                    int step = scroll > 0f ? 1 : -1;
                    _selectedIdx = (_selectedIdx + step + _farDest.Count) % _farDest.Count;
                    _preferFarthest = false;
                }
            }

            if (canShowHud && !_focusing)
            {
                _anchorHud.ShowDests(_farDest, _selectedIdx,
                    p.transform.position, _hover != null);
            }
            else
            {
                _anchorHud.Hide();
            }
        }

        /// <summary>
        /// Returns the selected far destination after refreshing the list and fixing the index;
        /// false when every destination is within the near-exclusion distance or none exists.
        /// </summary>
        private bool TryGetSelectedDest(Player p, int level, out RaidhoAnchorDest dest)
        {
            dest = default(RaidhoAnchorDest);
            CollectFarDests(p, level, _farDest);
            if (_farDest.Count == 0)
            {
                return false;
            }

            EnsureFarSelection(p);
            if (_selectedIdx < 0 || _selectedIdx >= _farDest.Count)
            {
                _selectedIdx = IndexOfFarthest(_farDest, p.transform.position);
            }

            dest = _farDest[_selectedIdx];
            return true;
        }
    }
}
