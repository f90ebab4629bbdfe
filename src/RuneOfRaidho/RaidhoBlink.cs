/*
 * Runs the Raidho rune's left-button cast, driven once per frame by Tick, with a cancel path
 * through Cancel. A press starts a hold. In normal mode a short release leaves only a ghost, while
 * a charged release teleports to ground found by TryTarget. In flight mode, a release or a long
 * hold leads to a quick jump (QuickJump), a RaidhoFlight along AirTarget's path, or a cloud
 * flight. During the hold, _flow gathers the cost, and FlowChargeRules or RaidhoFlightRules turn
 * the hold time and gathered amount into the release outcome. Ghosts travel as a routed RPC; each
 * receiver checks the packet, builds a fading translucent clone from baked skinned meshes, and
 * turns nearby locally owned enemy AI toward the ghost. EnsureRpc must run before sending so that
 * the handler exists on the current RPC instance.
 */
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfRaidho
{
    // edycja 959 - Mignięcie runy Raidho: przytrzymanie lewego przycisku laduje
    // skok na bezpieczny cel; krotkie klikniecie zostawia tylko widmo; z wlaczonym
    // lotem zebrany przeplyw wydluza przelot albo uruchamia chmure.
    internal class RaidhoBlink
    {
        /// <summary>
        /// One name serves both the Register call in EnsureRpc and the InvokeRoutedRPC call in
        /// SendGhost, so sender and receivers agree on it.
        /// </summary>
        internal const string RpcGhost = "MR_RaidhoCien";
        /// <summary>
        /// Set when the right button cancels a charge. Once the left button is up, it stays true
        /// only while Block or JoyBlock is still held.
        /// </summary>
        internal static bool SwallowRmb;
        /// <summary>
        /// The RPC instance the ghost handler was registered on. A different instance triggers a
        /// new registration.
        /// </summary>
        private static ZRoutedRpc s_reg;
        /// <summary>
        /// Cached layer mask for every ray and shape test here; 0 means it has not been built yet.
        /// </summary>
        private static int s_mask;

        /// <summary>
        /// _pressing lasts from the press edge until release or cancel. _cancelled ignores the
        /// still-held button until it is released.
        /// </summary>
        bool _pressing, _cancelled;
        /// <summary>
        /// Start of the hold, in scaled game time. The hint and target throttles below use unscaled
        /// time instead.
        /// </summary>
        float _start;
        bool _prevHeld;
        /// <summary>
        /// Earliest Time.time for the next short-press ghost, giving a 1 s cooldown.
        /// </summary>
        float _ghostReadyAt;
        /// <summary>
        /// Throttle deadlines: hints refresh every 0.2 s and the target marker every 0.05 s.
        /// </summary>
        float _hintAt, _targetAt;
        /// <summary>
        /// _flightMode is captured from FlightOn at the press, so a settings change mid-hold does
        /// not switch modes; _flowMode is set true on every press.
        /// </summary>
        bool _flowMode, _flightMode;
        /// <summary>
        /// Starts at QuickMeters for flight and grows with the collected flow via
        /// RaidhoFlightRules.ChargedRange.
        /// </summary>
        float _flightRange;
        RaidhoFlight _flight;
        /// <summary>
        /// Route built by AirTarget when routing is on; it is handed to RaidhoFlight.Begin and is
        /// null otherwise.
        /// </summary>
        Vector3[] _previewPath;
        readonly MagiaFlowCharge _flow = new MagiaFlowCharge("Mignięcie");
        readonly SurfaceRing _marker = new SurfaceRing("RaidhoMigniecieCel");
        internal static bool FlightOn
        {
            get
            {
                // All three must hold: the Blink flow key is on, the config entry exists, and its
                // value is true.
                return MagiaFlowCharge.On(MagiaFlowKeys.Blink)
                    && RuneOfRaidhoPlugin.FlightEnabled != null
                    && RuneOfRaidhoPlugin.FlightEnabled.Value;
            }
        }
        float MaxFlightCost()
        {
            // Flight budget scaled by the energy rate, with a negative rate counted as 0. For
            // example, budget 40 at rate 0.5 gives 20.
            return RuneOfRaidhoPlugin.FlightBudget * Mathf.Max(0f, MagiaEnergy.Rate());
        }

        internal static int Mask()
        {
            if (s_mask == 0)
                s_mask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "blocker");
            return s_mask;
        }

        // edycja 402 - podniesiony punkt startu sondy nie moze przebic sciany nad
        // graczem i wyniesc celu poza strefe.
        internal static Vector3 ProbeFrom(Vector3 pt, float up)
        {
            RaycastHit roof;
            // Raises the point by up metres, stopping 0.05 m below any ceiling inside that span.
            // Example: up 1.2 with a roof 0.5 m above gives a 0.45 m lift; a roof closer than 0.05
            // m gives no lift.
            if (Physics.Raycast(pt, Vector3.up, out roof, up, Mask(), QueryTriggerInteraction.Ignore))
                up = Mathf.Max(0f, roof.distance - 0.05f);
            return pt + Vector3.up * up;
        }

        internal static void EnsureRpc()
        {
            // Returns when there is no RPC system or when this instance already has the handler; a
            // new instance gets registered again.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcGhost, OnGhost);
            s_reg = ZRoutedRpc.instance;
        }

        /// <summary>
        /// True while a charge is held, a RaidhoFlight is running, or a cloud flight is busy, which
        /// lets callers hold off other input.
        /// </summary>
        internal bool Busy { get { return _pressing || _flight != null || RaidhoCloudFlight.Busy; } }
        internal bool InFlight { get { return _flight != null || RaidhoCloudFlight.Busy; } }

        static float FlowCost()
        {
            // Same value as ShownCost but never negative, so a negative BlinkEitr cannot turn into
            // a refund.
            return Mathf.Max(0f, ShownCost());
        }

        static float ShownCost()
        {
            return RuneOfRaidhoPlugin.BlinkEitr.Value
                * Mathf.Max(0f, MagiaEnergy.Rate());
        }

        /// <summary>
        /// Aborts everything in progress: the flow charge, a running flight and a flying cloud,
        /// plus the marker and hint. Clearing _prevHeld together with setting _cancelled means the
        /// next held frame is swallowed by the _cancelled check rather than read as a fresh press.
        /// </summary>
        internal void Cancel()
        {
            _flow.Abort("przerwano");
            _pressing = false;
            _cancelled = true;
            _prevHeld = false;
            if (_flight != null) { _flight.Stop(); _flight = null; }
            if (RaidhoCloudFlight.Flying && RaidhoCloudFlight.Local != null) RaidhoCloudFlight.Local.Release("cancel");
            _marker.Hide();
            try { MagiaHintHud.Clear("Raidho.blink"); }
            catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.Cancel#1", ex); }
        }

        internal void HoldInput()
        {
            // Marks the button as already down, so the next held frame is not taken as a press
            // edge.
            _prevHeld = true;
        }

        /// <summary>
        /// Called each frame with the left-button state (held) and the right-button press
        /// (rmbDown). Handling runs in this order: an active flight, then cloud flight, then the
        /// press and release edges, then the hold, then the release.
        /// </summary>
        internal void Tick(Player p, bool held, bool rmbDown, RadialChargeUI ui)
        {
            EnsureRpc();
            // During a RaidhoFlight only the button state is tracked, so a press made in flight is
            // not seen as a new press edge when it ends.
            if (_flight != null) { _prevHeld = held; return; }
            if (RaidhoCloudFlight.Busy)
            {
                // A fresh left press while the cloud is busy. ShouldReleaseCloud decides from that
                // press and whether the cloud is flying.
                bool cloudPressed = held && !_prevHeld;
                if (MagiaBifrostAudit923Rules.ShouldReleaseCloud(
                        RaidhoCloudFlight.Flying, cloudPressed, false)
                    && RaidhoCloudFlight.Local != null)
                {
                    RaidhoCloudFlight.Local.Release("lmb");
                }
                _prevHeld = held;
                _marker.Hide();
                if (RaidhoCloudFlight.Flying && Time.unscaledTime >= _hintAt)
                {
                    _hintAt = Time.unscaledTime + 0.2f;
                    try
                    {
                        // edycja 0566 - Ctrl w dol juz wprost: stapnij / w ziemie.
                        MagiaHintHud.Set("Raidho.blink",
                            "Raidho · chmura  ·  <color=#E8A84A>[lewy przycisk]</color> wyląduj  ·  <color=#C8B8A0>[Ctrl]</color> w dół, przy ziemi ląduje  ·  <color=#C8B8A0>[Spacja]</color> w górę"
                            + RaidhoCloudFlight.LoadHint,
                            0.3f);
                    }
                    catch (System.Exception ex) { MagiaLog.Site("RuneOfRaidho/RaidhoBlink.Tick#cloudHint", ex); }
                }
                return;
            }
            // Clears SwallowRmb once block is no longer held, but only on frames with the left
            // button up.
            if (!held) SwallowRmb = SwallowRmb && (ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock"));
            // After a cancel, a held button does nothing until it is released once.
            if (_cancelled && held) { _prevHeld = true; return; }
            if (!held) _cancelled = false;

            // Edges come from the previous frame's state; _prevHeld is updated right after, so
            // each edge fires once.
            bool press = held && !_prevHeld;
            bool release = !held && _prevHeld;
            _prevHeld = held;

            if (press)
            {
                _pressing = true;
                _cancelled = false;
                _start = Time.time;
                _flowMode = true;
                _flightMode = FlightOn;
                // Flight starts from the short quick-jump distance and lengthens with collected
                // flow; a normal blink uses the configured BlinkRange.
                _flightRange = _flightMode ? RuneOfRaidhoPlugin.QuickMeters : RuneOfRaidhoPlugin.BlinkRange.Value;
            }

            // Hold time needed for a full charge. A normal blink clamps BlinkChargeSec to 0.2–3 s,
            // so 5 becomes 3.
            float needed = _flightMode
                ? RuneOfRaidhoPlugin.FlightHoldSeconds
                : Mathf.Clamp(RuneOfRaidhoPlugin.BlinkChargeSec.Value, 0.2f, 3f);

            if (_pressing && held)
            {
                // The right button during the hold cancels the charge, and SwallowRmb keeps that
                // click from also counting as block.
                if (rmbDown)
                {
                    _pressing = false;
                    _cancelled = true;
                    SwallowRmb = true;
                    _flow.Abort("prawy przycisk");
                    if (ui.IsVisible) ui.Cancel();
                    _marker.Hide();
                    Msg("Mignięcie anulowane");
                    try { MagiaHintHud.Clear("Raidho.blink"); }
                    catch (System.Exception ex) { MagiaLog.Site("RuneOfRaidho/RaidhoBlink.Tick#1", ex); }
                    return;
                }

                // With the cloud enabled, holding in flight mode only counts toward the cloud;
                // releasing earlier falls through to QuickJump in the release branch.
                if (_flightMode && RuneOfRaidhoPlugin.CloudOn)
                {
                    float cloudNeeded = RuneOfRaidhoPlugin.CloudHoldSeconds;
                    if (Time.time - _start >= cloudNeeded)
                    {
                        _marker.Hide();
                        try { MagiaHintHud.Clear("Raidho.blink"); }
                        catch (System.Exception ex) { MagiaLog.Site("RuneOfRaidho/RaidhoBlink.Tick#chmura", ex); }
                        // _pressing is cleared whether or not the cloud starts, so the later
                        // release does not also jump.
                        if (!RaidhoCloudFlight.TryBegin(p))
                            Msg("Lot na chmurze: za malo wolnego przeplywu");
                        _pressing = false;
                    }
                    else if (Time.unscaledTime >= _hintAt)
                    {
                        _hintAt = Time.unscaledTime + 0.2f;
                        try
                        {
                            MagiaHintHud.Set("Raidho.blink",
                                "Raidho · chmura  ·  <color=#E8A84A>[przytrzymaj lewy przycisk]</color> lot  ·  <color=#C8B8A0>[prawy przycisk myszy]</color> anuluj", 0.3f);
                        }
                        catch (System.Exception ex)
                        {
                            MagiaLog.Site("RuneOfRaidho/RaidhoBlink.Tick#chmuraHint", ex);
                        }
                    }
                    _marker.Tick();
                    // Returning here skips the release handling; that runs on the first frame the
                    // button is up.
                    return;
                }

                // Fraction of the needed hold. In normal mode, charging shows after 25% (0.25 s of
                // a 1 s charge); flight waits for the full hold.
                float held01 = (Time.time - _start) / needed;
                if (held01 > (_flightMode ? 1f : 0.25f))
                {
                    if (!_flightMode && !ui.IsVisible) ui.Begin();
                    float flowFill = 1f;
                    float shownNeeded = needed;
                    if (_flowMode)
                    {
                        // Flight pays up to the whole flight budget; a blink pays FlowCost. A cost
                        // of 0 skips the flow charge entirely.
                        float cost = _flightMode ? MaxFlightCost() : FlowCost();
                        if (cost > 0f)
                        {
                            if (!_flow.Active)
                            {
                                // Flight skips the charge check. A blink only starts collecting
                                // when a RaidhoMigniecie charge can be spent; otherwise flowFill
                                // stays 1 and shownNeeded stays needed.
                                string note; bool charged = _flightMode
                                    || MagiaCharges.CanSpend("RaidhoMigniecie", out note);
                                if (charged)
                                    _flow.Begin(_flightMode ? MaxFlightCost() : cost);
                            }
                            if (_flow.Active)
                            {
                                _flow.Tick();
                                flowFill = _flow.Progress;
                                // The shown duration is never shorter than the hold time and
                                // stretches to the flow's estimated time to collect the cost.
                                shownNeeded = Mathf.Max(needed,
                                    MagiaFlowCharge.EtaSeconds(_flightMode ? MaxFlightCost() : cost));
                                // More collected flow gives a longer flight, bounded between
                                // QuickMeters and FlightMax by the rules call.
                                if (_flightMode)
                                    _flightRange = RaidhoFlightRules.ChargedRange(_flow.Collected, cost, RuneOfRaidhoPlugin.QuickMeters, RuneOfRaidhoPlugin.FlightMax);
                            }
                        }
                    }
                    // The radial UI is only driven for a normal blink; flight shows its progress
                    // in the hint text.
                    if (!_flightMode)
                        ui.SetChargeTimed(FlowChargeRules.HoldShown(held01, flowFill),
                            shownNeeded, ShownCost(), false);
                    if (Time.unscaledTime >= _targetAt)
                    {
                        _targetAt = Time.unscaledTime + 0.05f;
                        Vector3 air;
                        // When no target is found, the marker is hidden rather than left at an old
                        // spot.
                        if (CastTarget(p, out air)) ShowTarget(air);
                        else _marker.Hide();
                    }
                    if (Time.unscaledTime >= _hintAt)
                    {
                        _hintAt = Time.unscaledTime + 0.2f;
                        try
                        {
                            MagiaHintHud.Set("Raidho.blink",
                                (_flightMode
                                    ? "Raidho · przelot " + _flightRange.ToString("0.#") + " m · zebrano " + _flow.Collected.ToString("0.#") + " Y  ·  "
                                    : "")
                                + "<color=#E8A84A>[puść lewy przycisk myszy]</color> Przemieszczenie  ·  <color=#C8B8A0>[prawy przycisk myszy]</color> anuluj", 0.3f);
                        }
                        catch (System.Exception ex) { MagiaLog.Site("RuneOfRaidho/RaidhoBlink.Tick#2", ex); }
                    }
                }
            }

            _marker.Tick();

            if (release && _pressing)
            {
                _pressing = false;
                _marker.Hide();
                try { MagiaHintHud.Clear("Raidho.blink"); }
                catch (System.Exception ex) { MagiaLog.Site("RuneOfRaidho/RaidhoBlink.Tick#3", ex); }
                // Total hold time in scaled seconds, which the release rules compare with needed.
                float heldForBlink = Time.time - _start;
                float cost = FlowCost();
                if (_flightMode)
                {
                    // With the cloud enabled, any release before the cloud started is a quick
                    // jump.
                    if (RuneOfRaidhoPlugin.CloudOn)
                    {
                        _flow.Abort("krotki sus z ladunku");
                        if (ui.IsVisible) ui.Cancel();
                        QuickJump(p);
                        return;
                    }
                    // The flight rules return 0 for a quick jump, 2 for too little flow, and
                    // anything else to start the flight.
                    int flightPlan = RaidhoFlightRules.Release(heldForBlink, needed, _flow.Collected, MaxFlightCost());
                    if (flightPlan == 0)
                    {
                        _flow.Abort("krótki sus z ładunku");
                        if (ui.IsVisible) ui.Cancel();
                        QuickJump(p);
                        return;
                    }
                    if (flightPlan == 2)
                    {
                        _flow.Abort("za mało przepływu na przelot");
                        ui.Cancel();
                        Msg("Za mało przepływu na przelot Raidho");
                        return;
                    }
                    // The collected flow is spent only when the flight actually starts; otherwise
                    // it is aborted.
                    if (DoBlink(p, true)) { _flow.Fire(); ui.Cast(); }
                    else
                    {
                        _flow.Abort("brak drogi przelotu");
                        ui.Cancel();
                    }
                }
                else
                {
                    // The hold rules return 0 for a ghost-only tap, 2 for a release before the
                    // flow was full, and anything else to blink. The last argument reports whether
                    // the flow charge is complete.
                    int action = FlowChargeRules.HoldRelease(_flowMode, cost, heldForBlink,
                        needed, _flightMode ? _flow.Collected + 0.0001f >= cost : _flow.Full);
                    if (action == 0)
                    {
                        _flow.Abort("krótkie przytrzymanie: cień");
                        if (ui.IsVisible) ui.Cancel();
                        ShortGhost(p);
                    }
                    else if (action == 2)
                    {
                        string reason;
                        // The charge system's reason is shown when it refuses; otherwise the
                        // shortfall is put down to flow.
                        if (!MagiaCharges.CanSpend("RaidhoMigniecie", out reason) && reason != null)
                            Msg(reason);
                        else
                            Msg("Za mało przepływu na Mignięcie");
                        _flow.Abort("puszczono przed 100%");
                        ui.Cancel();
                    }
                    else
                    {
                        // With a zero cost, the blink goes ahead without firing the flow charge.
                        bool fire = _flowMode && cost > 0f;
                        if (DoBlink(p, fire)) { if (fire) _flow.Fire(); ui.Cast(); }
                        else { _flow.Abort("brak celu mignięcia"); ui.Cancel(); }
                    }
                }
            }

            // A cancel ends once the button is seen up.
            if (!held && _cancelled) _cancelled = false;
        }

        void ShowTarget(Vector3 target)
        {
            // The ring sits 0.05 m above the target. Flight uses the facing variant, and a blink
            // uses the ground ring.
            if (_flightMode) _marker.ShowFacing(target + Vector3.up * 0.05f, 0.6f, 0.6f, 0.05f, RuneVisual.RingColor);
            else _marker.Show(target + Vector3.up * 0.05f, 0.6f, 0.6f, 0.05f, RuneVisual.RingColor, true);
        }

        bool CastTarget(Player p, out Vector3 target)
        {
            // A blink needs standing ground (TryTarget). Flight aims into the air with the current
            // charged range and builds the preview route.
            if (!_flightMode) return TryTarget(p, out target);
            return AirTarget(p, _flightRange, out target, true);
        }

        /// <summary>
        /// Aims along the camera's forward direction from the camera position, falling back to the
        /// player's look direction and eye point. It measures reach from the rigidbody, clips it at
        /// the first hit, and then asks the route builder or RaidhoFlight for an endpoint. On
        /// failure the target stays at the player's position.
        /// </summary>
        bool AirTarget(Player p, float range, out Vector3 target, bool flightPath = false)
        {
            target = p.transform.position;
            if (p.GetComponent<Rigidbody>() == null) return false;
            Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 dir = (camera != null ? camera.forward : p.GetLookDir()).normalized;
            Vector3 origin = p.GetComponent<Rigidbody>().position;
            Vector3 eye = camera != null ? camera.position : p.GetEyePoint();
            Vector3 local = eye - origin;
            float forward = Vector3.Dot(local, dir);
            // The ray length comes from the eye's offset from the body and that offset's
            // projection on the aim; zero or less means nothing can be aimed at.
            float ray = RaidhoAimRules.RayLength(local.sqrMagnitude, forward, range);
            if (ray <= 0f) { _previewPath = null; return false; }
            Vector3 peak = eye + dir * ray;
            RaycastHit hit;
            if (Physics.Raycast(eye, dir, out hit, ray, Mask(), QueryTriggerInteraction.Ignore))
                peak = hit.point + (hit.normal.y >= 0.5f ? Vector3.up * 0.12f : Vector3.zero);
            Vector3 delta = peak - origin;
            // The range shrinks to the body-to-aimed-point distance, and the direction is re-aimed
            // from the body, not the eye.
            range = Mathf.Min(range, delta.magnitude);
            dir = delta.normalized;
            // Cleared before each build so that a failed or non-route aim never leaves an old
            // route for DoBlink.
            _previewPath = null;
            if (flightPath && RuneOfRaidhoPlugin.RouteOn)
            {
                if (!RaidhoRoute.TryBuild(p, dir, range, out _previewPath, true)) return false;
                // The route's last point is the landing target.
                target = _previewPath[_previewPath.Length - 1];
                return true;
            }
            return RaidhoFlight.TryDestination(p, dir, range, out target, true);
        }

        /// <summary>
        /// Teleports at once by QuickMeters without a flight. The charge is checked first, then the
        /// target and RaidhoFlight.CanStart, and only then spent.
        /// </summary>
        void QuickJump(Player p)
        {
            string reason;
            if (!MagiaCharges.CanSpend("RaidhoMigniecie", out reason))
            {
                if (reason != null) Msg(reason);
                return;
            }
            Vector3 target; bool ok = AirTarget(p, RuneOfRaidhoPlugin.QuickMeters, out target, false);
            if (!ok || !RaidhoFlight.CanStart(p, target))
            {
                Msg("Brak miejsca na sus Raidho");
                return;
            }
            // edycja 0444 - spend dopiero tutaj, po sprawdzonym celu i odstepie:
            // nieudany margines nie zjada ladunku.
            if (!MagiaCharges.TrySpend("RaidhoMigniecie", out reason)) return;
            Rigidbody body = p.GetComponent<Rigidbody>();
            // Both the rigidbody and the transform are moved, and velocity is zeroed, so the
            // player neither snaps back nor keeps old momentum.
            body.position = target; p.transform.position = target;
            body.linearVelocity = Vector3.zero;
            RuneSounds.PlayAt(RuneSounds.Kind.Cast, target, 0.45f, 22f, 1.25f);
            MagiaRuneStats.AddCast(MagiaRuneId.Raidho);
        }

        // Krotki strzal lewego przycisku – samo widmo, bez ruchu.
        void ShortGhost(Player p)
        {
            // The cooldown is armed before the target check, so a failed tap also waits 1 s.
            if (Time.time < _ghostReadyAt) return;
            _ghostReadyAt = Time.time + 1.0f;
            Vector3 land;
            if (!TryTarget(p, out land)) { Msg("Brak miejsca na cień"); return; }
            Quaternion rot = p.transform.rotation;
            // The ghost appears where a blink would land, facing the player's current rotation,
            // without moving the player.
            SendGhost(p, land, rot);
        }

        /// <summary>
        /// Performs the charged move. A blink needs a spendable charge, paid flow when BlinkEitr is
        /// positive, a target at least 1 m away, and a successful spend; a ghost is then left at
        /// the start point and the player is moved. In flight mode no charge is spent, and
        /// RaidhoFlight is started along _previewPath. Returns false whenever nothing happened.
        /// </summary>
        bool DoBlink(Player p, bool flowPaid)
        {
            string reason;
            if (!_flightMode && !MagiaCharges.CanSpend("RaidhoMigniecie", out reason))
            {
                if (reason != null) Msg(reason);
                return false;
            }
            float eitr = Mathf.Max(0f, RuneOfRaidhoPlugin.BlinkEitr.Value);
            if (!flowPaid && eitr > 0f)
            {
                Msg("Mignięcie wymaga zebranego przepływu");
                return false;
            }
            Vector3 target;
            if (!CastTarget(p, out target)) { Msg("Nie ma tu bezpiecznego miejsca"); return false; }
            Vector3 origin = p.transform.position;
            Vector3 delta = target - origin;
            // Comparing the squared length with 1 rejects targets under 1 m away.
            if (delta.sqrMagnitude < 1f) { Msg("Za blisko"); return false; }
            if (_flightMode && !RaidhoFlight.CanStart(p, target))
            {
                Msg("Raidho: przelot jest teraz niedostępny.");
                return false;
            }
            if (!flowPaid && eitr > 0f)
            {
                Msg("Mignięcie wymaga zebranego przepływu");
                return false;
            }
            // Sprawdzenie i pobranie ladunku przed widmem.
            string budgetReason;
            // The charge is spent before the ghost and the move, and after every check that can
            // refuse.
            if (!_flightMode && !MagiaCharges.TrySpend("RaidhoMigniecie", out budgetReason))
                return false;

            // Synced ghost to clients.
            if (!_flightMode) SendGhost(p, origin, p.transform.rotation);

            try
            {
                if (_flightMode)
                {
                    // A null flight means RaidhoFlight refused the start; false then makes the
                    // caller abort the flow.
                    _flight = RaidhoFlight.Begin(p, target, RuneOfRaidhoPlugin.FlightMetersPerSecond, _previewPath);
                    if (_flight == null) return false;
                }
                else
                {
                    Rigidbody body = p.GetComponent<Rigidbody>();
                    p.transform.position = target;
                    if (body != null) { body.position = target; body.linearVelocity = Vector3.zero; }
                }
            }
            catch (System.Exception ex)
            {
                // Movement errors are logged as a warning and reported as a failed blink.
                RuneOfRaidhoPlugin.Log?.LogWarning("Mignięcie: " + ex.Message);
                return false;
            }

            try
            {
                RuneSounds.PlayAt(RuneSounds.Kind.Cast, target, 0.45f, 22f, 1.25f);
            }
            catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.DoBlink#1", ex); }

            try
            {
                MagiaRuneStats.AddCast(MagiaRuneId.Raidho);
                if (!flowPaid) MagiaRuneStats.AddEitr(MagiaRuneId.Raidho, eitr);
            }
            catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.DoBlink#2", ex); }
            return true;
        }

        // Find a safe-ish landing up to blinkRange along look direction.
        internal static bool TryTarget(Player p, out Vector3 ground)
        {
            // The configured range is clamped to 3–40 m before searching.
            return TryTarget(p, Mathf.Clamp(RuneOfRaidhoPlugin.BlinkRange.Value, 3f, 40f), out ground);
        }

        static bool TryTarget(Player p, float range, out Vector3 ground)
        {
            ground = p.transform.position;
            // The range passes through RaidhoFlightRules.Setting with an upper bound of 100;
            // anything under 0.5 m fails.
            range = RaidhoFlightRules.Setting(range, 0f, 0f, 100f);
            if (range < 0.5f) return false;

            // Aim from the camera/eye; the travel itself is swept with a sphere
            // about as wide as the player, so thin gaps and railings do not let
            // the landing slip through.
            Transform cat = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 eye = cat != null ? cat.position : p.GetEyePoint();
            Vector3 look = cat != null ? cat.forward : p.GetLookDir();
            // The sweep starts 1.1 m above the player's position, not at the camera.
            Vector3 feet = p.transform.position + Vector3.up * 1.1f;

            // The true aimed point: whatever the crosshair rests on, else far ahead.
            // Measured from the camera, capped at the configured range.
            float reach = Vector3.Distance(eye, feet) + range;
            RaycastHit sight;
            Vector3 far = Physics.Raycast(
                eye, look, out sight, reach, Mask(), QueryTriggerInteraction.Ignore)
                ? sight.point : eye + look * reach;
            Vector3 delta = far - feet;
            float maxD = Mathf.Min(delta.magnitude, range);
            if (maxD < 0.5f) return false;
            Vector3 dir = delta.normalized;

            // Cut the length on the first surface that blocks the sphere swept
            // from the feet towards the aimed point.
            RaycastHit block;
            // A 0.35 m sphere stops at the first obstacle, and the search backs off 0.3 m from it
            // so the landing is not inside the surface.
            if (Physics.SphereCast(feet, 0.35f, dir, out block, maxD,
                                   Mask(), QueryTriggerInteraction.Ignore))
                maxD = Mathf.Max(0f, block.distance - 0.3f);

            // Walk back from the arrival point to the first upward-facing ground
            // with room to stand on it.
            for (float dist = maxD; dist >= 0.8f; dist -= 0.5f)
            {
                // Each sample probes down up to 30 m from a point raised at most 1.2 m and kept
                // under any ceiling.
                Vector3 start = ProbeFrom(feet + dir * dist, 1.2f);
                if (!Physics.Raycast(start, Vector3.down, out RaycastHit hit, 30f,
                                     Mask(), QueryTriggerInteraction.Ignore))
                    continue;
                // A ground normal with y under 0.5 (steeper than about 60°) is not standable.
                if (hit.normal.y < 0.5f) continue;
                Vector3 land = hit.point + Vector3.up * 0.05f;
                // Landings more than 12 m above or below the player are skipped.
                if (Mathf.Abs(land.y - p.transform.position.y) > 12f) continue;
                // A capsule of radius 0.33 from 0.45 to 1.7 m above the landing must be free of
                // the masked layers.
                if (Physics.CheckCapsule(land + Vector3.up * 0.45f,
                                         land + Vector3.up * 1.7f, 0.33f,
                                         Mask(), QueryTriggerInteraction.Ignore)) continue;
                ground = land;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clamps the duration to 0.3–5 s. The write order (id, position, rotation, seconds, player
        /// id) must match the read order in OnGhost. Without an RPC system, the ghost is shown
        /// locally.
        /// </summary>
        static void SendGhost(Player p, Vector3 pos, Quaternion rot)
        {
            EnsureRpc();
            float secs = Mathf.Clamp(RuneOfRaidhoPlugin.GhostSeconds.Value, 0.3f, 5f);
            ZPackage z = new ZPackage();
            ZDOID id = ZDOID.None;
            // If the network id cannot be read it stays None, and receivers then skip the clone
            // but still lure.
            try { id = p.GetZDOID(); }
            catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.SendGhost#1", ex); }
            z.Write(id); z.Write(pos); z.Write(rot); z.Write(secs);
            z.Write(p.GetPlayerID());
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcGhost, z);
            else
                ShowGhost(p, pos, rot, secs);
        }

        /// <summary>
        /// Reads the packet in send order and drops durations that are not finite, not positive, or
        /// over 5 s. The sender must also pass MagiaPeerIdentity.Matches for the claimed player id
        /// and position with a 105 m figure.
        /// </summary>
        static void OnGhost(long sender, ZPackage pkg)
        {
            try
            {
                ZDOID id = pkg.ReadZDOID();
                Vector3 pos = pkg.ReadVector3();
                Quaternion rot = pkg.ReadQuaternion();
                float secs = pkg.ReadSingle();
                long pid = pkg.ReadLong();
                if (!MagiaBiomeRules.Finite(secs) || secs <= 0f || secs > 5f
                    || !MagiaPeerIdentity.Matches(sender, pid, pos, 105f)) return;
                Character c = null;
                if (ZNetScene.instance != null && !id.IsNone())
                {
                    GameObject go = ZNetScene.instance.FindInstance(id);
                    if (go != null) c = go.GetComponent<Character>();
                }
                if (c != null)
                    ShowGhost(c, pos, rot, secs);
                // Luring runs even when the sender's character is not found locally.
                Lure(pos, secs, pid);
            }
            catch (System.Exception ex)
            {
                // Packet errors are logged through MagiaLog.Once under a single key instead of
                // every time.
                MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.ghost",
                    "Cień Raidho: " + ex.Message, LogLevel.Warning);
            }
        }

        // edycja 324 - ludzie z tej samej Grupy nie sa mamieni; wrogowie nadal sa.
        internal static int LuredLast;
        /// <summary>
        /// Reflection handles for AI members, looked up once on first use; any that are not found
        /// stay null and their step is skipped through ?. .
        /// </summary>
        static System.Reflection.MethodInfo s_setAlerted, s_lookAt;
        static System.Reflection.FieldInfo s_lastKnown, s_beenAt;
        /// <summary>
        /// Alerts each living non-player character within LureRadius that MagiaHostileFilter
        /// accepts for the ghost's owner, and makes it look toward the ghost. Monster AI also gets
        /// the ghost as its last known target position.
        /// </summary>
        static void Lure(Vector3 pos, float secs, long pid)
        {
            LuredLast = 0;
            float r = Mathf.Max(0f, RuneOfRaidhoPlugin.LureRadius.Value);
            // r = 0 swiadomie wylacza mamienie (przelot bez przyciagania wrogow).
            if (r <= 0f) return;
            if (s_setAlerted == null)
            {
                s_setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
                s_lookAt = AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) });
                s_lastKnown = AccessTools.Field(typeof(MonsterAI), "m_lastKnownTargetPos");
                s_beenAt = AccessTools.Field(typeof(MonsterAI), "m_beenAtLastPos");
            }
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer()) continue;
                // Squared distances avoid a root. Example: r 10 compares against 100.
                if ((c.transform.position - pos).sqrMagnitude > r * r) continue;
                if (!MagiaHostileFilter.IsValidEnemy(c, pid)) continue;
                ZNetView zn = c.GetComponent<ZNetView>();
                // Only the local owner of a character's network object changes its AI.
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) continue;
                BaseAI ai = c.GetComponent<BaseAI>();
                if (ai == null) continue;
                try { s_setAlerted?.Invoke(ai, new object[] { true }); }
                catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.Lure#1", ex); }
                try { s_lookAt?.Invoke(ai, new object[] { pos }); }
                catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.Lure#2", ex); }
                if (ai is MonsterAI mai)
                {
                    try { s_lastKnown?.SetValue(mai, pos); }
                    catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.Lure#3", ex); }
                    try { s_beenAt?.SetValue(mai, false); }      // goni dalej zamiast udawac ze jest w miejscu
                    catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.Lure#4", ex); }
                }
                LuredLast++;
            }
        }

        // Czesci wylaczone, z tkanina (Cloth) i z materialami efektow (czasteczki,
        // przezroczyste, zanikajace) nie wchodza do widma.
        internal static bool GhostPart(SkinnedMeshRenderer smr)
        {
            // An exception while inspecting leaves the part included.
            try
            {
                if (smr.forceRenderingOff || !smr.gameObject.activeInHierarchy) return false;
                foreach (Component comp in smr.GetComponents<Component>())
                    if (comp != null && comp.GetType().Name == "Cloth") return false;
                foreach (Material mat in smr.sharedMaterials)
                {
                    if (mat == null || mat.shader == null) continue;
                    string shader = mat.shader.name.ToLowerInvariant();
                    if (shader.Contains("particle") || shader.Contains("additive")
                        || shader.Contains("transparent") || shader.Contains("fade"))
                        return false;
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.GhostPart#1", ex); }
            return true;
        }
        internal static bool GhostShape(Mesh mesh)
        {
            // Rejects empty meshes, parts wider than 1.4 m horizontally, and large flat sheets.
            // Example: 1.0 × 1.2 × 0.01 m has big 1.2 > 0.6 and thin 0.01 < 0.02, so it is
            // rejected.
            if (mesh == null || mesh.vertexCount < 3) return false;
            Vector3 b = mesh.bounds.size;
            float span = Mathf.Max(b.x, b.z);
            float thin = Mathf.Min(b.x, Mathf.Min(b.y, b.z));
            float big = Mathf.Max(b.x, Mathf.Max(b.y, b.z));
            if (span > 1.4f) return false;
            if (big > 0.6f && thin < 0.02f) return false;
            return true;
        }
        internal static int GhostTrisCut;
        /// <summary>
        /// Moves each vertex into the character root's space with rel and keeps only triangles
        /// whose three vertices all pass NearBodyRule, counting the rest in GhostTrisCut. The mesh
        /// is changed in place. Returns false when nothing is kept or on error.
        /// </summary>
        internal static bool GhostTrim(Mesh mesh, Matrix4x4 rel)
        {
            try
            {
                Vector3[] verts = mesh.vertices;
                bool[] keep = new bool[verts.Length];
                for (int i = 0; i < verts.Length; i++) keep[i] = NearBodyRule(rel.MultiplyPoint3x4(verts[i]));
                int kept = 0;
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                {
                    int[] t = mesh.GetTriangles(sm);
                    System.Collections.Generic.List<int> nt = new System.Collections.Generic.List<int>(t.Length);
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        if (keep[t[i]] && keep[t[i + 1]] && keep[t[i + 2]])
                        { nt.Add(t[i]); nt.Add(t[i + 1]); nt.Add(t[i + 2]); }
                        else GhostTrisCut++;
                    }
                    mesh.SetTriangles(nt, sm);
                    kept += nt.Count;
                }
                mesh.RecalculateBounds();
                return kept > 0;
            }
            catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.L311", ex); return false; }
        }
        internal static bool NearBodyRule(Vector3 local)
        {
            // Cylinder around the root: horizontal radius 0.75 m (0.5625 is 0.75²) and height from
            // -0.3 to 2.3 m. Example: (0.6, 1, 0.5) gives 0.36 + 0.25 = 0.61, which is outside.
            return local.x * local.x + local.z * local.z <= 0.5625f
                && local.y > -0.3f && local.y < 2.3f;
        }
        internal static Matrix4x4 GhostMatrix(Matrix4x4 inv, Transform smr)
        {
            // Pose of the part relative to the character root with unit scale, since BakeMesh with
            // scale already puts the scale into the vertices.
            return inv * Matrix4x4.TRS(smr.position, smr.rotation, Vector3.one);
        }
        static void Destroy0(Object o) { try { Object.Destroy(o); } catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.GhostTrim#1", ex); } }

        // Klon postaci z aktualnej pozy, niebieski polprzezroczysty,
        // samoniszczy sie po zadanym czasie.
        static Material s_ghostMat;
        internal static int GhostSkipped;
        internal static GameObject ShowGhost(Character c, Vector3 pos, Quaternion rot, float secs)
        {
            if (c == null) return null;
            if (s_ghostMat == null)
            {
                // Falls back to Unlit/Color if Sprites/Default is not found.
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                s_ghostMat = new Material(sh)
                {
                    color = new Color(0.62f, 0.85f, 1f, 0.38f),
                    renderQueue = 3050
                };
            }
            GameObject ghost = new GameObject("RaidhoCien");
            ghost.transform.SetPositionAndRotation(pos, rot);

            var mats = new System.Collections.Generic.List<Material>();
            Matrix4x4 worldToRoot = c.transform.worldToLocalMatrix;
            // Only active children are taken; skipped parts are counted in GhostSkipped.
            foreach (var smr in c.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (smr == null || !smr.enabled || smr.sharedMesh == null) continue;
                if (!GhostPart(smr)) { GhostSkipped++; continue; }
                Mesh baked = new Mesh();
                // Bakes the current animated pose into a new mesh; a failed bake skips the part.
                try { smr.BakeMesh(baked, true); }
                catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.Bake", ex); continue; }
                if (!GhostShape(baked)) { GhostSkipped++; Destroy0(baked); continue; }
                Matrix4x4 inv = GhostMatrix(worldToRoot, smr.transform);
                if (!GhostTrim(baked, inv)) { GhostSkipped++; Destroy0(baked); continue; }
                GameObject go = new GameObject("czesc");
                go.transform.SetParent(ghost.transform, false);
                // Places the part under the ghost root with the same offset and rotation it had
                // under the character root.
                go.transform.localPosition = inv.GetColumn(3);
                go.transform.localRotation = inv.rotation;
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = baked;
                var mr = go.AddComponent<MeshRenderer>();
                Material m = new Material(s_ghostMat);
                mats.Add(m);
                // One material slot per submesh, at least one.
                var shm = new Material[Mathf.Max(1, baked.subMeshCount)];
                for (int i = 0; i < shm.Length; i++) shm[i] = m;
                mr.sharedMaterials = shm;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            var fade = ghost.AddComponent<GhostFade>();
            // GhostFade receives the per-part material copies so it can fade and destroy them.
            fade.Init(secs, mats);
            return ghost;
        }

        class GhostFade : MonoBehaviour
        {
            float _until, _len;
            System.Collections.Generic.List<Material> _mats;
            internal void Init(float secs, System.Collections.Generic.List<Material> mats)
            {
                // Lifetime is at least 0.2 s, counted in scaled time.
                _len = Mathf.Max(0.2f, secs);
                _until = Time.time + _len;
                _mats = mats;
            }
            void Update()
            {
                float left = _until - Time.time;
                if (left <= 0f)
                {
                    // meshe z bake'a nie znikaja razem z obiektem - niszczymy
                    // je jawnie, tak samo jak wlasne materialy.
                    foreach (MeshFilter f in GetComponentsInChildren<MeshFilter>())
                        if (f.sharedMesh != null) Destroy(f.sharedMesh);
                    // The material copies belong to this ghost alone, so they are destroyed here
                    // with it.
                    foreach (Material m in _mats) Destroy(m);
                    Destroy(gameObject);
                    return;
                }
                // alfa opada dopiero pod koniec
                float a = 0.38f * Mathf.Clamp01(left / (_len * 0.4f));
                foreach (Material m in _mats)
                {
                    Color c = m.color; c.a = a; m.color = c;
                }
            }
        }

        static void Msg(string t)
        {
            // Messages go to the local player's top-left HUD; a missing player just shows nothing.
            try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, t); }
            catch (System.Exception ex) { MagiaLog.Site("RaidhoBlink.Update#1", ex); }
        }
    }
}
