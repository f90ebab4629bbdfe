/*
 * Turns the local player into a flying creature form, runs that flight every frame, and mirrors
 * the form on other clients through two ZDO keys. The local path starts with FlowPreflight or
 * TryBegin, which run the entry gates and take payment. EnterFlightVisual then hides the player's
 * renderers, attaches a stripped creature model and starts a launch. From there Update calls
 * TickLocalFlight each frame, building a target velocity that ApplyVelocityOnly, or the public
 * ApplyFixedMotion, writes into the Rigidbody. Running out of eitr or exceeding the burden leads
 * to TickSoftDescent, and every exit path goes through ExitFlight. Remote copies only react to the
 * ZDO flag in LateUpdate, and a ZNetView RPC relays mark packages between clients.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>Ansuz – player transform as Valkyrie/Raven.</summary>
    public class AnsuzFlight : MonoBehaviour
    {
        /// <summary>
        /// ZDO key for the flying flag; SetZdo writes it and remote copies poll it in LateUpdate to
        /// decide whether to show the bird.
        /// </summary>
        public const int ZdoHash = -184720331;
        /// <summary>
        /// ZDO key for the flight level; remote copies read it with a default of 1 when they start
        /// showing the bird.
        /// </summary>
        public const int ZdoLevelHash = -184720330;

        private Player _player;
        private ZNetView _nview;
        /// <summary>
        /// Instantiated bird visual parented under the player; it is null outside flight and after
        /// DestroyBird.
        /// </summary>
        private GameObject _bird;
        /// <summary>
        /// True from EnterFlightVisual until ExitFlight, on both local and remote copies; most
        /// entry points check it first.
        /// </summary>
        private bool _flying;
        /// <summary>
        /// Vertical speed seed; StartLaunch sets it to the launch rise speed and BeginSoftDescent
        /// sets it to -2.
        /// </summary>
        private float _vertVel;
        /// <summary>
        /// Time.time until which falling is treated as harmless; it is always copied into the
        /// static LocalNoFallUntil.
        /// </summary>
        private float _noFallUntil;
        /// <summary>
        /// Blend from 0 (cruise) to 1 (sprint); it drives both flight speed and the drain
        /// multiplier in TickLocalFlight.
        /// </summary>
        private float _speedBlend;
        /// <summary>
        /// Key passed to the MagiaEnergy burden calls, so this form's load can be released by name
        /// on exit or overflow.
        /// </summary>
        private const string BurdenId = "forma:Kruk";
        /// <summary>
        /// Per-second drain from the latest tick, shown by SetFlyHint when the load tag is off.
        /// </summary>
        private float _lastDrainPerSec;
        /// <summary>
        /// True during soft descent; drain is skipped and TickLocalFlight hands the frame to
        /// TickSoftDescent.
        /// </summary>
        private bool _descending;
        /// <summary>
        /// World velocity the flight logic wants; each tick moves it toward a target and then
        /// writes it into the Rigidbody.
        /// </summary>
        private Vector3 _desiredVel;
        /// <summary>
        /// Launch phase flag and its elapsed seconds; while _launching is set, normal steering and
        /// flapping are skipped.
        /// </summary>
        private bool _launching;
        private float _launchT;
        /// <summary>
        /// Smoothed bird roll and pitch in degrees, eased by ApplyBirdBank and reapplied by
        /// ApplyVelocityOnly.
        /// </summary>
        private float _bankRoll;
        private float _bankPitch;
        /// <summary>
        /// Smoothed yaw of the bird on remote copies; while the init flag is false the next frame
        /// snaps instead of easing.
        /// </summary>
        private Quaternion _remoteBirdRot = Quaternion.identity;
        private bool _remoteBirdRotInit;
        private string _birdModelName;
        /// <summary>
        /// Camera boost state; _savedCamDist holds the pre-flight distance, with -1 meaning nothing
        /// is saved.
        /// </summary>
        private bool _camBoosted;
        private float _savedCamDist = -1f;
        /// <summary>
        /// 1 when jump was released on the previous frame and 0 while held, so a press is detected
        /// only on its first frame.
        /// </summary>
        private float _spaceWasUp = 1f;
        /// <summary>
        /// Time.time at takeoff; -999 means no local flight, which makes the flown duration 0 and
        /// routes ExitFlight into the refund branch.
        /// </summary>
        private float _flightStartedAt = -999f;
        /// <summary>
        /// Nominal entry cost and the real amount paid, both kept for a possible refund when the
        /// flight ends early.
        /// </summary>
        private float _enterCostPaid;
        private float _enterRealPaid;
        /// <summary>
        /// Latched at takeoff when the Eihwaz synergy is active, and cleared on exit; it lowers the
        /// drain and flap cost for the whole flight.
        /// </summary>
        private bool _eihwazTravelBond;

        private static readonly int s_animJump = Animator.StringToHash("jump");

        /// <summary>
        /// True only while the local player's flight is active; TryBegin sets it and ExitFlight
        /// clears it.
        /// </summary>
        public static bool LocalFlying { get; private set; }
        /// <summary>
        /// Deadline of the no-fall window after landing or during soft descent, exposed for other
        /// code.
        /// </summary>
        public static float LocalNoFallUntil { get; private set; }
        /// <summary>
        /// Component on the local player, set in Awake and cleared in OnDestroy; Awake only sets it
        /// when the player is already local.
        /// </summary>
        public static AnsuzFlight Local { get; private set; }

        public bool IsFlying => _flying;
        public bool IsDescending => _descending;
        public int Level => _level;

        /// <summary>
        /// Caches the Player and ZNetView from the same object. Registration may fail here when
        /// there is no ZNetView yet; Update retries it every frame.
        /// </summary>
        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
            if (_player != null && _player == Player.m_localPlayer)
            {
                Local = this;
            }
            TryRegisterMarkRpc();
        }

        /// <summary>
        /// Clears the static Local only if it still points at this instance, so a newer component
        /// is never unset.
        /// </summary>
        private void OnDestroy()
        {
            if (Local == this)
            {
                Local = null;
            }
            // Cleanup runs first so the bird is removed and the meshes are restored before the
            // extra form is ended.
            ForceCleanup();
            // Gdy znika gracz formy Ansuza — zakończ dodatkową formę od razu.
            if (_player == Player.m_localPlayer || AnsuzExtraForm.Owns(_player)) AnsuzExtraForm.End("cleanup");
        }

        /// <summary>
        /// Does nothing until a Player component is present.
        /// </summary>
        private void Update()
        {
            if (_player == null) return;

            // The local player drives all Ansuz subsystems from here, most of them wrapped so that
            // one failing subsystem does not stop the others. The flight tick runs last and only
            // while flying.
            if (_player == Player.m_localPlayer)
            {
                TryRegisterMarkRpc();
                AnsuzEnvironment.Tick();
                try { AnsuzNotice.Tick(); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.Update#540", ex); }
                AnsuzExtraForm.Tick(_player);
                try { AnsuzMark.TickVisuals(); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.Update#1", ex); }
                try { AnsuzWolf.Tick(_player); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.Update#2", ex); }
                try { AnsuzSerpent.Tick(_player); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.Update#3", ex); }
                try { AnsuzDrake.Tick(_player); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.Update#4", ex); }
                try { AnsuzFormUpkeep.Tick(_player); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.Update#502", ex); }
                // Returning here skips nothing else, since the remote branch is separate; remote
                // copies only keep retrying RPC registration.
                if (_flying)
                {
                    TickLocalFlight();
                    return;
                }
            }
            else
            {
                TryRegisterMarkRpc();
            }
        }

        /// <summary>
        /// Local copy: the eye is re-synced after this frame's motion so the camera follows the
        /// look direction. Remote copy: the bird is shown or removed by watching the ZDO flag for
        /// changes.
        /// </summary>
        private void LateUpdate()
        {
            if (_player == null) return;

            if (_player == Player.m_localPlayer)
            {
                if (_flying)
                {
                    RestoreEyeFromLook();
                }
                return;
            }

            try
            {
                // A missing or invalid view reads as not flying, so a remote copy whose view goes
                // away drops its bird.
                ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
                bool remoteFlying = zdo != null && zdo.GetBool(ZdoHash, false);
                // Flag newly on: the level is read and the visual is built with local=false, which
                // skips cost, status, camera and launch.
                if (remoteFlying && !_flying)
                {
                    _level = zdo.GetInt(ZdoLevelHash, 1);
                    EnterFlightVisual(false);
                }
                else if (!remoteFlying && _flying)
                {
                    // Flag newly off: the remote copy exits without snapping to the ground,
                    // because the owner's client sets the position.
                    ExitFlight(false, "remote-off");
                }
                else if (_flying && _bird != null)
                {
                    // Scale and lift are reapplied every frame, with scale clamped to 0.2–1.2, and
                    // the bird is re-parented if something detached it.
                    float lift = RuneOfAnsuzPlugin.BirdVisualLift != null ? RuneOfAnsuzPlugin.BirdVisualLift.Value : 0.35f;
                    float scale = RuneOfAnsuzPlugin.BirdVisualScale != null ? RuneOfAnsuzPlugin.BirdVisualScale.Value : 0.5f;
                    if (_bird.transform.parent != _player.transform)
                    {
                        _bird.transform.SetParent(_player.transform, false);
                    }
                    _bird.transform.localScale = Vector3.one * Mathf.Clamp(scale, 0.2f, 1.2f);
                    _bird.transform.localPosition = Vector3.up * lift;
                    // Only horizontal facing is used, falling back to world forward when the
                    // player's forward is almost vertical.
                    Vector3 look = _player.transform.forward;
                    look.y = 0f;
                    if (look.sqrMagnitude < 0.0001f) look = Vector3.forward;
                    look.Normalize();
                    Quaternion wanted = Quaternion.LookRotation(look, Vector3.up);
                    if (!_remoteBirdRotInit)
                    {
                        _remoteBirdRot = wanted;
                        _remoteBirdRotInit = true;
                    }
                    else
                    {
                        // Frame-rate independent easing, k = 1 - e^(-9·dt). At dt 0.016 k is about
                        // 0.13 per frame; the 0.05 cap limits a hitch to about 0.36.
                        float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);
                        float k = 1f - Mathf.Exp(-9f * dt);
                        _remoteBirdRot = Quaternion.Slerp(_remoteBirdRot, wanted, k);
                    }
                    _bird.transform.rotation = _remoteBirdRot;
                }
                else if (!_flying)
                {
                    _remoteBirdRotInit = false;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.LateUpdate#1", ex);
            }
        }

        /// <summary>
        /// Idempotent: it adds the component only if the player lacks one and returns null for a
        /// null player. It also retries RPC registration.
        /// </summary>
        public static AnsuzFlight Ensure(Player p)
        {
            if (p == null) return null;
            var f = p.GetComponent<AnsuzFlight>();
            if (f == null) f = p.gameObject.AddComponent<AnsuzFlight>();
            f.TryRegisterMarkRpc();
            return f;
        }

        /// <summary>Wstępne bramki Ansuza: stan lotu, portale, ruda w ekwipunku, odnowienie.</summary>
        internal bool FlowPreflight()
        {
            // Runs the entry gates without paying, in this order: player present, not flying,
            // no-portals world key (only when the config asks for it), no ore, and cooldown. Each
            // failure is reported through FailTransform and returns false; an exception in the
            // portal check is logged and that gate passes.
            if (_player == null) { FailTransform("brak gracza"); return false; }
            if (_flying) { FailTransform("już w locie"); return false; }

            try
            {
                if (RuneOfAnsuzPlugin.RespectNoPortals != null && RuneOfAnsuzPlugin.RespectNoPortals.Value
                    && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
                { FailTransform("portale wyłączone"); return false; }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.FlowPreflight#1", ex); }

            // The same rule as portals: IsTeleportable is false while the inventory holds items
            // that cannot be teleported.
            if (!_player.IsTeleportable())
            {
                FailTransform("ruda w ekwipunku");
                try { MagiaHintHud.Set("Ansuz.ore", "<color=#E8A84A>Kruk nie uniesie rudy</color> (tak jak portal: najpierw odłóż rudę)", 4f); MagiaHintHud.Tick(); }
                catch (Exception ex) { MagiaLog.Site("AnsuzFlight.FlowPreflight#2", ex); }
                return false;
            }

            if (AnsuzCooldown.IsOnCooldown(_player))
            {
                FailTransform("odnowienie (" + AnsuzCooldown.FormatLeft(_player) + ")");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gates, pays and starts a flight. The level is clamped and the entry cost is looked up; a
        /// prepaid flow entry makes the cost 0. The affordability check uses cost × rate, with the
        /// rate floored at 0.01. For example, cost 20 at rate 1.5 needs 30 eitr. An exception
        /// inside the check is logged and skips that gate.
        /// </summary>
        public bool TryBegin(int level)
        {
            if (_player == null) { FailTransform("brak gracza"); return false; }
            if (_flying) { FailTransform("już w locie"); return false; }
            level = RuneOfAnsuzPlugin.ClampLevel(level);
            float cost = RuneOfAnsuzPlugin.EnterCost(level);

            // Opłacone z góry → wejście bez kosztu.
            bool preflightPaid = AnsuzFlowPay.TakePrepaid();
            // The prepaid query runs before the remaining gates, so the gates below still decide
            // whether the flight starts.
            if (preflightPaid) cost = 0f;

            float rate = 1f;
            try { rate = Mathf.Max(0.01f, MagiaEnergy.Rate()); } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.TryBegin#1", ex); }
            float actualCost = cost * rate;

            try
            {
                if (!MagiaEnergy.Have(_player, actualCost))
                { FailTransform(string.Format("za mało eitru (~{0:0})", actualCost)); return false; }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.TryBegin#2", ex); }

            try
            {
                if (RuneOfAnsuzPlugin.RespectNoPortals != null && RuneOfAnsuzPlugin.RespectNoPortals.Value
                    && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
                { FailTransform("portale wyłączone"); return false; }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.TryBegin#3", ex); }

            if (!_player.IsTeleportable())
            {
                FailTransform("ruda w ekwipunku");
                try { MagiaHintHud.Set("Ansuz.ore", "<color=#E8A84A>Kruk nie uniesie rudy</color> (tak jak portal: najpierw odłóż rudę)", 4f); MagiaHintHud.Tick(); }
                catch (Exception ex) { MagiaLog.Site("AnsuzFlight.TryBegin#4", ex); }
                return false;
            }

            if (AnsuzCooldown.IsOnCooldown(_player))
            {
                string left = AnsuzCooldown.FormatLeft(_player);
                FailTransform("odnowienie (" + left + ")");
                return false;
            }

            // A cost at or below 0.01 counts as free and nothing is paid, which is the prepaid
            // case.
            if (cost > 0.01f)
            {
                MagiaEnergy.Pay(_player, cost, EnergyUse.Cast);
            }

            _enterCostPaid = cost;
            // The real amount paid is recorded so that ExitFlight can refund it exactly when the
            // flight ends before the cooldown threshold.
            _enterRealPaid = MagiaRavenRefundRules.RealPaid(cost > 0.01f, cost, Mathf.Max(0f, MagiaEnergy.Rate()));
            try { MagiaRuneStats.AddEitr(MagiaRuneId.Ansuz, cost); MagiaRuneStats.AddCast(MagiaRuneId.Ansuz); } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.TryBegin#5", ex); }
            if (preflightPaid) { try { MagiaRuneStats.AddCast(MagiaRuneId.Ansuz); } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.TryBegin#6", ex); } }

            // The synergy is evaluated once per flight; any failure leaves it off.
            _eihwazTravelBond = false;
            try
            {
                if (MagiaSynergy.EihwazAnsuzEnabled() && MagiaSynergy.PlayerHasActiveEihwaz(_player))
                {
                    _eihwazTravelBond = true;
                    MagiaLog.Once(RuneOfAnsuzPlugin.Log,
                        "ansuz.bond.eihwaz",
                        "Ansuz: Więź Eihwaz+Ansuz latched (tańszy lot ×" + MagiaSynergy.EihwazAnsuzTravelMul(true).ToString("0.##") + ")",
                        BepInEx.Logging.LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("AnsuzFlight.L134", ex);
                _eihwazTravelBond = false;
            }

            // Level and start time are set before EnterFlightVisual, so its remaining-time
            // estimate uses the new level. The ZDO is then written so remote copies see the flag
            // on their next LateUpdate.
            _level = level;
            _flightStartedAt = Time.time;
            EnterFlightVisual(true);
            SetZdo(true, level);
            LocalFlying = true;

            AnsuzSfx.Play(_player, "kruk.odmiana");
            MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.fly.begin", "Ansuz: start lotu L" + level, BepInEx.Logging.LogLevel.Info);
            return true;
        }

        /// <summary>
        /// Handles a landing request in three ways. A second request during soft descent reverts at
        /// once. A soft request caused by eitr above 1 m starts a soft descent. Anything else exits
        /// immediately, snapping to the ground only within 1.2 m. For example, a plain revert at 5
        /// m exits without a snap, and the post-landing no-fall window then covers the drop.
        /// </summary>
        public void RequestLand(bool soft, string reason = "odmiana")
        {
            if (!_flying) return;

            if (_descending)
            {
                try { RuneOfAnsuzPlugin.Log.LogInfo("Ansuz: revert reason=eHoldDuringSoftDescent"); }
                catch (Exception ex) { MagiaLog.Site("AnsuzFlight.RequestLand#1", ex); }
                // V5: re-E during soft descent = revert to Valkyrie (no 2nd energy failure)
                bool revertSafe = AltitudeAboveGround() < 1.2f;
                ExitFlight(revertSafe, "eHoldDuringSoftDescent");
                return;
            }

            // Only the "eitr" reason qualifies for soft descent; other soft requests land
            // directly.
            if (soft && reason == "eitr" && AltitudeAboveGround() > 1f)
            {
                BeginSoftDescent(reason);
                return;
            }

            bool safe = AltitudeAboveGround() < 1.2f;
            ExitFlight(safe, reason);
        }

        /// <summary>
        /// Height above terrain from ZoneSystem's ground height, not counting water. It returns 0
        /// when ZoneSystem is missing or the lookup fails, which callers treat as near the ground.
        /// </summary>
        private float AltitudeAboveGround()
        {
            try
            {
                if (_player == null || ZoneSystem.instance == null) return 0f;
                Vector3 p = _player.transform.position;
                float ground = ZoneSystem.instance.GetGroundHeight(p);
                return p.y - ground;
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L175", ex); }
            return 0f;
        }

        /// <summary>
        /// Idempotent; the reason is stored so TickSoftDescent can pass it to ExitFlight when
        /// touching down. An eitr reason shows the shared out-of-eitr text, and any other reason
        /// shows a generic one.
        /// </summary>
        private void BeginSoftDescent(string reason)
        {
            if (_descending) return;
            _descending = true;
            _descendReason = reason ?? "eitr";
            _vertVel = -2f;
            try { RuneOfAnsuzPlugin.Log.LogInfo("Ansuz: soft-descent reason=" + reason); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.BeginSoftDescent#1", ex); }
            try
            {
                _player?.Message(MessageHud.MessageType.Center,
                    reason == "eitr" ? AnsuzOutText.Descent(AnsuzOutText.Y) : "Ansuz: opadanie…",
                    0, null);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.BeginSoftDescent#2", ex); }
        }

        /// <summary>
        /// Shared by local and remote copies. It resets the per-flight motion state, swaps the
        /// player's renderers for the bird and disables gravity. Position and rotation are captured
        /// first and written back after the Rigidbody changes, so the player stays in place.
        /// </summary>
        private void EnterFlightVisual(bool local)
        {
            Vector3 pos = _player != null ? _player.transform.position : Vector3.zero;
            Quaternion rot = _player != null ? _player.transform.rotation : Quaternion.identity;
            _flying = true;
            _descending = false;
            _vertVel = 0f;
            _speedBlend = 0f;
            _lastDrainPerSec = 0f;
            _bankRoll = 0f;
            _bankPitch = 0f;

            HidePlayerMeshes(true);
            SpawnBird();
            ApplySe(true);

            try
            {
                var ch = _player;
                if (ch != null) ch.m_flying = true;
                var rb = _player.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.useGravity = false;
                    // Both velocity properties are zeroed, each in its own try, so whichever one
                    // the running Unity version supports takes effect.
                    try { rb.velocity = Vector3.zero; } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.EnterFlightVisual#1", ex); }
                    try { rb.linearVelocity = Vector3.zero; } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.EnterFlightVisual#2", ex); }
                }
                _player.transform.SetPositionAndRotation(pos, rot);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.EnterFlightVisual#3", ex); }

            if (local)
            {
                try
                {
                    float rate = 1f;
                    try { rate = Mathf.Max(0.01f, MagiaEnergy.Rate()); } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.EnterFlightVisual#4", ex); }
                    // Estimated flight time = current eitr / (drain × rate), clamped to 5–600 s,
                    // or 30 s when the drain is negligible. For example, 100 eitr at drain 2 and
                    // rate 1 gives 50 s.
                    float drainPerSec = RuneOfAnsuzPlugin.Drain(_level);
                    float sec = drainPerSec > 0.01f
                        ? MagiaEnergy.Peek(_player) / (drainPerSec * rate)
                        : 30f;
                    AnsuzStatus.ApplyFlight(_player, Mathf.Clamp(sec, 5f, 600f));
                }
                catch (Exception ex) { MagiaLog.Site("AnsuzFlight.EnterFlightVisual#5", ex); }
                try
                {
                    _player.transform.SetPositionAndRotation(pos, rot);
                    RuneOfAnsuzPlugin.Log.LogInfo("Ansuz: wizualizacja lotu OK model=" + (_birdModelName ?? (_bird != null ? _bird.name : "?")) + " pos=" + pos.ToString("F1"));
                }
                catch (Exception ex) { MagiaLog.Site("AnsuzFlight.EnterFlightVisual#6", ex); }
                // Only the local player gets the camera pull-back and the launch hop.
                BoostCamera(true);
                StartLaunch("transform");
            }
        }

        /// <summary>
        /// Ends a flight for local or remote copies. Local-only steps: cancel abilities, release
        /// the burden, clear marks and stealth, set the no-fall window, then start the cooldown or
        /// refund. Shared steps: clear the ZDO flag, remove the bird, restore the meshes and
        /// gravity, and optionally snap to the ground. The guard on _flying makes repeated calls
        /// harmless.
        /// </summary>
        private void ExitFlight(bool placeOnGround, string reason = "unknown")
        {
            if (!_flying) return;
            // Zdolności formy wyłączane, zanim gracz wróci do lądowania.
            if (_player == Player.m_localPlayer) AnsuzFormAbilities.Cancel();
            // The flag is cleared early so that calls made during teardown see the flight as
            // already over.
            _flying = false;
            if (_player == Player.m_localPlayer)
            {
                MagiaEnergy.BurdenRelease(BurdenId);
            }
            _eihwazTravelBond = false;
            try { if (_player == Player.m_localPlayer) AnsuzMark.ClearAll(); } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#1", ex); }
            try { if (_player == Player.m_localPlayer) AnsuzStealth.ForceEnd(); } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#2", ex); }
            _descending = false;
            try { RuneOfAnsuzPlugin.Log.LogInfo("Ansuz: revert reason=" + reason); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#3", ex); }
            // The water exit gets no toast because TickLocalFlight already showed its own notice.
            try { if (reason != "woda") _player?.Message(MessageHud.MessageType.Center, "Ansuz: " + ReasonToast(reason), 0, null); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#4", ex); }
            try
            {
                var ch = _player;
                // Land is called only while the character is still marked as flying.
                if (ch != null && ch.m_flying) ch.Land();
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#5", ex); }

            // The cleanup reason, used from OnDestroy and when the player vanishes, plays no
            // sounds.
            if (_player == Player.m_localPlayer && reason != "cleanup")
            {
                AnsuzSfx.Play(_player, "kruk.odmiana");
                if (placeOnGround)
                {
                    AnsuzSfx.Play(_player, "kruk.ladowanie");
                }
            }

            if (_player == Player.m_localPlayer)
            {
                BoostCamera(false);
                _launching = false;
                LocalFlying = false;
                // The no-fall window defaults to 3 s when the config entry is missing.
                float noFallSec = RuneOfAnsuzPlugin.PostLandingNoFallSec != null ? RuneOfAnsuzPlugin.PostLandingNoFallSec.Value : 3f;
                _noFallUntil = Time.time + noFallSec;
                LocalNoFallUntil = _noFallUntil;
                try { AnsuzStatus.ClearFlight(_player); } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#6", ex); }

                // Flights of at least MinFlightForCooldownSec start a cooldown. Shorter ones clear
                // any cooldown and refund the entry cost. For example, takeoff at t=10 and revert
                // at t=11.5 gives 1.5 s, so the flight is refunded.
                float flown = _flightStartedAt > 0f ? (Time.time - _flightStartedAt) : 0f;
                if (flown >= MinFlightForCooldownSec)
                {
                    // BookItem cap jako FinishCast — dłuższy lot ≠ dłuższe CD.
                    float effCd = MagiaBookItem.CapCooldown(RuneOfAnsuzPlugin.Cooldown(_level));
                    AnsuzCooldown.Start(_player, _level, effCd);
                    try { AnsuzStatus.ApplyCooldown(_player, effCd); } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#7", ex); }
                    try { MagiaRuneStats.AddSpec(MagiaRuneId.Ansuz, 1f); } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#8", ex); }
                    try { RuneOfAnsuzPlugin.Log.LogInfo(string.Format("Ansuz: CD {0:0.#}s after flight {1:0.#}s reason={2}", effCd, flown, reason)); }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#9", ex); }
                }
                else
                {
                    AnsuzCooldown.Clear(_player);
                    try { AnsuzStatus.ClearCooldown(_player); } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#10", ex); }
                    // The refund only happens when a real entry cost was paid, so prepaid or free
                    // entries get nothing back. The config switch picks between exact and nominal
                    // refund rules, and a missing config means exact.
                    float refund = MagiaRavenRefundRules.RefundAmount(
                        RuneOfAnsuzPlugin.ExactRefundV1 == null || RuneOfAnsuzPlugin.ExactRefundV1.Value,
                        _enterCostPaid,
                        _enterRealPaid);
                    if (_enterCostPaid > 0.01f && refund > 0f)
                    {
                        try { MagiaEnergy.RefundFor(_player, refund, RefundKind.Cancel); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#11", ex); }
                        try { RuneOfAnsuzPlugin.Log.LogInfo(string.Format("Ansuz: abort refund eitr={0:0.#} flown={1:0.#}s reason={2}", refund, flown, reason)); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#12", ex); }
                    }
                    try { _player?.Message(MessageHud.MessageType.Center, "Ansuz: przemiana przerwana – " + ReasonToast(reason), 0, null); }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#13", ex); }
                }

                // Reset so that a later exit, or a remote-off exit, cannot reuse this flight's
                // payment or start time.
                _enterCostPaid = 0f;
                _enterRealPaid = 0f;
                _flightStartedAt = -999f;
            }

            SetZdo(false, _level);
            DestroyBird();
            HidePlayerMeshes(false);
            ApplySe(false);
            try { if (_player == Player.m_localPlayer) AnsuzStatus.ClearFlight(_player); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#14", ex); }

            try
            {
                var rb = _player.GetComponent<Rigidbody>();
                if (rb != null) rb.useGravity = true;
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#15", ex); }

            try
            {
                // Snaps only when more than 0.5 m above the terrain, to 0.15 m above it. For
                // example, y=12 over ground 10 becomes y=10.15, while y=10.4 is left alone.
                if (placeOnGround && _player != null)
                {
                    Vector3 p = _player.transform.position;
                    if (ZoneSystem.instance != null)
                    {
                        float ground = ZoneSystem.instance.GetGroundHeight(p);
                        if (p.y > ground + 0.5f)
                        {
                            _player.transform.position = new Vector3(p.x, ground + 0.15f, p.z);
                        }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ExitFlight#16", ex); }
        }

        /// <summary>
        /// Maps internal reason codes to toast text; an unknown code is shown as is.
        /// </summary>
        private static string ReasonToast(string reason)
        {
            switch (reason)
            {
                case "eitr": return AnsuzOutText.Short(AnsuzOutText.Y);
                case "odmiana": return "odmiana";
                case "death": return "śmierć";
                case "teleport": return "teleport";
                case "spawn": return "spawn";
                case "cleanup": return "cleanup";
                case "woda": return "za głęboko pod wodą";
                default: return reason;
            }
        }

        /// <summary>
        /// A flying player goes through the full ExitFlight with the cleanup reason, so cooldown
        /// and refund are still decided. Otherwise any leftover bird children are removed and the
        /// meshes are unhidden.
        /// </summary>
        private void ForceCleanup()
        {
            try
            {
                if (_flying)
                {
                    ExitFlight(false, "cleanup");
                }
                else
                {
                    DestroyBird();
                    HidePlayerMeshes(false);
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ForceCleanup#1", ex); }
        }

        /// <summary>
        /// Writes the flag and level only when the view is valid; other clients read them in
        /// LateUpdate.
        /// </summary>
        private void SetZdo(bool flying, int level)
        {
            try
            {
                var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
                if (zdo == null) return;
                zdo.Set(ZdoHash, flying);
                zdo.Set(ZdoLevelHash, level, false);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SetZdo#1", ex); }
        }

        /// <summary>
        /// Starts the takeoff hop. Config values are clamped to height 0.5–3 m, duration 0.35–1.5 s
        /// and forward speed 0–2 m/s. Rise speed is height / duration, so 2 m over 0.5 s gives 4
        /// m/s. The launch branch of TickLocalFlight then shapes the rest of the hop.
        /// </summary>
        private void StartLaunch(string reason)
        {
            _launching = true;
            _launchT = 0f;
            _descending = false;
            float height = Mathf.Clamp(RuneOfAnsuzPlugin.LaunchHeight.Value, 0.5f, 3f);
            float dur = Mathf.Clamp(RuneOfAnsuzPlugin.LaunchDuration.Value, 0.35f, 1.5f);
            float speed = Mathf.Clamp(RuneOfAnsuzPlugin.LaunchForwardSpeed.Value, 0f, 2f);
            Vector3 fwd = GetFlatLook();
            float upVel = height / dur;
            _desiredVel = fwd * speed + Vector3.up * upVel;
            _vertVel = upVel;
            try { RuneOfAnsuzPlugin.Log.LogInfo("Ansuz: launch (" + reason + ") h=" + height.ToString("0.#") + " fwd=" + speed.ToString("0.#")); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.StartLaunch#1", ex); }
        }

        private void ApplySe(bool on)
        {
            try
            {
                if (_player?.GetSEMan() == null) return;
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ApplySe#1", ex); }
        }

        /// <summary>
        /// Logs the reason and shows it as a center message; callers return false right after.
        /// </summary>
        private void FailTransform(string reason)
        {
            try { RuneOfAnsuzPlugin.Log.LogInfo("Ansuz: przemiana przerwana – " + reason); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.FailTransform#1", ex); }
            try { _player?.Message(MessageHud.MessageType.Center, "Ansuz: przemiana przerwana – " + reason, 0, null); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.FailTransform#2", ex); }
        }

        /// <summary>
        /// Eases roll and pitch toward their targets with k = 1 - e^(-10·dt), then applies them to
        /// the bird and suppresses any effects the new pose wakes up, using the cached component
        /// lists.
        /// </summary>
        private void ApplyBirdBank(float wantRoll, float wantPitch, float dt)
        {
            float k = 1f - Mathf.Exp(-10f * Mathf.Max(dt, 0.001f));
            _bankRoll = Mathf.Lerp(_bankRoll, wantRoll, k);
            _bankPitch = Mathf.Lerp(_bankPitch, wantPitch, k);
            if (_bird != null)
            {
                _bird.transform.localRotation = Quaternion.Euler(_bankPitch, 0f, _bankRoll);
                SuppressBirdBankArtifacts(false);
            }
        }

        /// <summary>
        /// Writes _desiredVel into the Rigidbody, trying linearVelocity first and falling back to
        /// velocity, and keeps the character marked as flying. The body yaw turns toward the flat
        /// look with a slerp factor of 8·dt, about 0.13 per frame at 60 fps. After the turn the eye
        /// is re-synced and the bird's configured scale, lift and bank are reapplied.
        /// </summary>
        private void ApplyVelocityOnly(Vector3 flatLook)
        {
            try
            {
                var rb = _player.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.useGravity = false;
                    try { rb.linearVelocity = _desiredVel; }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L953", ex); try { rb.velocity = _desiredVel; } catch (Exception ex2) { MagiaLog.Site("AnsuzFlight.ApplyVelocityOnly#1", ex2); } }
                }
                var ch = _player;
                if (ch != null) { try { ch.m_flying = true; } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ApplyVelocityOnly#2", ex); } }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ApplyVelocityOnly#3", ex); }

            Vector3 look = flatLook;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f)
            {
                _player.transform.rotation = Quaternion.Slerp(
                    _player.transform.rotation,
                    Quaternion.LookRotation(look),
                    Time.deltaTime * 8f);
            }
            RestoreEyeFromLook();

            if (_bird != null)
            {
                float lift = RuneOfAnsuzPlugin.BirdVisualLift != null ? RuneOfAnsuzPlugin.BirdVisualLift.Value : 0.45f;
                float scale = RuneOfAnsuzPlugin.BirdVisualScale != null ? RuneOfAnsuzPlugin.BirdVisualScale.Value : 0.30f;
                // Scale is clamped to 0.15–1 here, the same range SpawnBird uses.
                _bird.transform.localScale = Vector3.one * Mathf.Clamp(scale, 0.15f, 1f);
                _bird.transform.localPosition = Vector3.up * lift;
                _bird.transform.localRotation = Quaternion.Euler(_bankPitch, 0f, _bankRoll);
            }
        }

        /// <summary>
        /// Converts a target position into a velocity: (next - pos) / dt, capped at max(speed ×
        /// 2.5, 24) m/s. For example, speed 10 gives a cap of 25 and speed 6 gives 24. A
        /// near-vertical look falls back to GetFlatLook for facing.
        /// </summary>
        private void ApplyFlightMotion(Vector3 next, Vector3 look, float speed)
        {
            Vector3 pos = _player.transform.position;
            Vector3 velWorld = (next - pos) / Mathf.Max(Time.deltaTime, 0.0001f);
            _desiredVel = Vector3.ClampMagnitude(velWorld, Mathf.Max(speed * 2.5f, 24f));

            Vector3 flat = look;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.01f)
            {
                flat = GetFlatLook();
            }
            else
            {
                flat.Normalize();
            }

            ApplyVelocityOnly(flat);
        }

        /// <summary>
        /// Writes the target velocity again and zeroes spin, doing nothing unless flying. Through
        /// reflection on each call it sets the character's max air altitude to the current height
        /// and zeroes its fall timer and last-ground-touch field; a field that is not found is
        /// skipped.
        /// </summary>
        public void ApplyFixedMotion(float dt)
        {
            if (_player == null || !_flying)
            {
                return;
            }

            try
            {
                var rb = _player.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.useGravity = false;
                    try { rb.linearVelocity = _desiredVel; }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1004", ex); try { rb.velocity = _desiredVel; } catch (Exception ex2) { MagiaLog.Site("AnsuzFlight.ApplyFixedMotion#1", ex2); } }
                    try { rb.angularVelocity = Vector3.zero; } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ApplyFixedMotion#2", ex); }
                }

                var ch = _player;
                if (ch != null)
                {
                    try { ch.m_flying = true; } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ApplyFixedMotion#3", ex); }
                    try
                    {
                        var altField = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
                        if (altField != null) altField.SetValue(ch, _player.transform.position.y);

                        var fallTimer = AccessTools.Field(typeof(Character), "m_fallTimer");
                        if (fallTimer != null) fallTimer.SetValue(ch, 0f);

                        var lastGround = AccessTools.Field(typeof(Character), "m_lastGroundTouch");
                        if (lastGround != null) lastGround.SetValue(ch, 0f);
                    }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ApplyFixedMotion#4", ex); }
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.ApplyFixedMotion#5", ex); }
        }

        /// <summary>
        /// One frame of soft descent. The no-fall window is pushed 0.5 s ahead every tick. Altitude
        /// is measured from the higher of the terrain and the sea level, so descending over water
        /// stops at the surface.
        /// </summary>
        private void TickSoftDescent(float dt)
        {
            if (_player == null) { ExitFlight(false, "cleanup"); return; }
            MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.stage.softdesc", "Ansuz stage: soft-descent reason=" + _descendReason, BepInEx.Logging.LogLevel.Info);
            Vector3 p = _player.transform.position;
            // Without ZoneSystem the ground defaults to the player's own height, which gives
            // altitude 0 and ends the descent at once.
            float ground = p.y;
            try
            {
                if (ZoneSystem.instance != null)
                {
                    ground = ZoneSystem.instance.GetGroundHeight(p);
                }
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickSoftDescent#1", ex); }

            LocalNoFallUntil = Time.time + 0.5f;
            _noFallUntil = LocalNoFallUntil;

            float waterLevel = ground;
            try
            {
                if (ZoneSystem.instance != null)
                    waterLevel = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel);
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickSoftDescent#2", ex); }
            // Counts as over water when the sea level is more than 0.5 m above the terrain.
            bool overWater = waterLevel > (ground + 0.5f);
            float altitude = p.y - waterLevel;
            // Descent speed steps with altitude: above 8 m it is 14 m/s, above 3 m it is 9,
            // otherwise 5. A gentle 2 m/s forward drift is added, and the velocity moves toward
            // this target at 25 m/s².
            float descendSpeed = altitude > 8f ? 14f : altitude > 3f ? 9f : 5f;
            Vector3 targetVel = GetFlatLook() * 2f + Vector3.down * descendSpeed;
            _desiredVel = Vector3.MoveTowards(_desiredVel, targetVel, 25f * dt);
            ApplyVelocityOnly(GetFlatLook());

            // Touching the water surface exits without a ground snap, leaving the player in the
            // water.
            if (altitude <= 0.55f && overWater)
            {
                ExitFlight(false, _descendReason);
                return;
            }

            // Over land the player is placed 0.15 m above the terrain and stopped before
            // ExitFlight runs with the ground snap.
            if (altitude <= 0.55f)
            {
                try
                {
                    Vector3 pos = p;
                    pos.y = ground + 0.15f;
                    _player.transform.position = pos;
                    var rb = _player.GetComponent<Rigidbody>();
                    if (rb != null) { try { rb.linearVelocity = Vector3.zero; } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1069", ex); try { rb.velocity = Vector3.zero; } catch (Exception ex2) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickSoftDescent#3", ex2); } } }
                }
                catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickSoftDescent#4", ex); }
                ExitFlight(true, _descendReason);
                return;
            }

            try
            {
                MagiaHintHud.Set("Ansuz.fly", "<color=#C8B8FF>Ansuz</color> — miękkie lądowanie…", 1f);
                MagiaHintHud.Tick();
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickSoftDescent#5", ex); }
        }

        /// <summary>
        /// Horizontal unit look direction. When the look is nearly vertical it falls back to the
        /// body's forward, and with no player it uses world forward.
        /// </summary>
        private Vector3 GetFlatLook()
        {
            Vector3 look = _player != null ? _player.GetLookDir() : Vector3.forward;
            look.y = 0f;
            if (look.sqrMagnitude < 0.01f)
            {
                look = _player != null ? _player.transform.forward : Vector3.forward;
            }
            look.y = 0f;
            return look.normalized;
        }

        /// <summary>
        /// Steering direction that follows the camera pitch at a reduced rate: the flat direction
        /// is lerped 45% toward the full look. For example, looking 60° up gives about a 27° climb.
        /// </summary>
        private Vector3 GetSteerLook()
        {
            Vector3 cam = _player != null ? _player.GetLookDir() : Vector3.forward;
            if (cam.sqrMagnitude < 0.01f)
            {
                cam = Vector3.forward;
            }
            cam.Normalize();

            Vector3 flat = cam;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.01f)
            {
                flat = Vector3.forward;
            }
            flat.Normalize();

            return Vector3.Lerp(flat, cam, 0.45f).normalized;
        }

        /// <summary>
        /// One local flight frame: the death and water checks run first, then drain or burden is
        /// paid and the status is updated. Soft descent takes over if active. Otherwise input is
        /// read, a launch hop is run if one is active, and the target velocity is built from
        /// steering, dive, flap, sink, ceiling and ground clearance. The frame ends by banking the
        /// bird and writing the velocity.
        /// </summary>
        private void TickLocalFlight()
        {
            if (_player == null || _player.IsDead())
            {
                // Death exits with a ground snap.
                ExitFlight(true, "death");
                return;
            }

            // Kilka metrów pod wodą: wracaj do normalnej postaci.
            {
                // The liquid level defaults far below the world when the lookup fails, so a failed
                // lookup never counts as too deep.
                float liq540 = -10000f;
                try { liq540 = Floating.GetLiquidLevel(_player.transform.position, 1f, LiquidType.All); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#540", ex); }
                // The timer accumulates only after 2 s of flight and only while too deep; any
                // shallower frame resets it. The form ends after 0.4 s in a row.
                _deep540 = (Time.time - _flightStartedAt > 2f
                            && AnsuzFormRules.RavenTooDeep(_player.transform.position.y, liq540))
                    ? _deep540 + Time.deltaTime : 0f;
                if (_deep540 >= 0.4f)
                {
                    _deep540 = 0f;
                    AnsuzNotice.Show("Kruk: za głęboko pod wodą – wracasz do swojej postaci.");
                    ExitFlight(false, "woda");
                    return;
                }
            }
            // Clamping dt keeps a frame hitch from producing one huge drain, acceleration or
            // launch step.
            float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);
            int lvl = _level;
            float cruise = RuneOfAnsuzPlugin.CruiseSpeed(lvl);
            float sprint = RuneOfAnsuzPlugin.SprintSpeed(lvl);
            float ceil = RuneOfAnsuzPlugin.MaxHeight(lvl);
            float drain = RuneOfAnsuzPlugin.Drain(lvl);
            // Acceleration is floored at 4 m/s² and ground clearance at 0.35 m, whatever the
            // config says.
            float accel = Mathf.Max(4f, RuneOfAnsuzPlugin.AccelPerSec.Value);
            float clear = Mathf.Max(0.35f, RuneOfAnsuzPlugin.GroundClearance.Value);

            // Called every frame so the camera distance keeps easing out.
            BoostCamera(true);
            // With forms config on, form abilities run and marks and stealth do not; with it off,
            // the older marks and stealth ticks run.
            try { if (AnsuzFormsConfig.On) AnsuzFormAbilities.Tick(_player, 0); else AnsuzMark.TickWhileFlying(_player, lvl); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#1", ex); }
            try { if (!AnsuzFormsConfig.On) AnsuzStealth.TickWhileFlying(_player, lvl); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#2", ex); }

            bool sprinting = false;
            // If ZInput throws, only the raw Shift keys count.
            try { sprinting = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun") || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }
            catch { sprinting = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }

            // The blend moves at dt / seconds, using the ease time while sprint is held and the
            // decay time after release. For example, an ease of 0.5 s takes the blend from 0 to 1
            // in 0.5 s.
            float ease = Mathf.Max(0.2f, RuneOfAnsuzPlugin.SpeedEaseSeconds.Value);
            float decay = Mathf.Max(0.5f, RuneOfAnsuzPlugin.SprintDecaySeconds());
            float blendTarget = sprinting ? ease : decay;
            _speedBlend = Mathf.MoveTowards(_speedBlend, sprinting ? 1f : 0f, dt / blendTarget);

            // For example, cruise 8, sprint 16 and blend 0.5 give 12 m/s; with a sprint drain
            // multiplier of 2 the drain factor is 1.5.
            float baseSpeed = Mathf.Lerp(cruise, sprint, _speedBlend);
            float drainMul = Mathf.Max(1f, RuneOfAnsuzPlugin.SprintDrainMul.Value);
            float drainBlend = Mathf.Lerp(1f, drainMul, _speedBlend);

            bool overWater = AnsuzGates.OverWater(_player);
            bool harshWeather = AnsuzGates.HarshWeather(_player);
            // Environment slowdown of speed applies only with forms config on; the harsh drain
            // multiplier applies either way.
            if (AnsuzFormsConfig.On) baseSpeed *= AnsuzFormRules.RavenSpeed(overWater, harshWeather);

            float envMul = AnsuzFormRules.RavenEnvHarsh(overWater, harshWeather)
                ? RuneOfAnsuzPlugin.EnvHarshMul()
                : 1f;
            float travelMul = MagiaSynergy.EihwazAnsuzTravelMul(_eihwazTravelBond);
            // For example, drain 2 × sprint factor 1.5 × environment 1.25 × synergy 0.8 = 3
            // eitr/s.
            float flightDrain = drain * drainBlend * envMul * travelMul;
            _lastDrainPerSec = flightDrain;

            float rate = 1f;
            try { rate = Mathf.Max(0.01f, MagiaEnergy.Rate()); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#3", ex); }

            // dtDrain is this frame's nominal amount that gets paid; drainCost adds the rate and
            // is used only for the affordability check.
            float dtDrain = flightDrain * dt;
            float drainCost = dtDrain * rate;
            MagiaGrowLoad.Raven(false);
            bool burden = MagiaEnergy.BurdenOn;
            // Burden mode: while flying normally the drain is held as load under BurdenId. When
            // Hold returns true the load is released and the flight ends as if eitr ran out: soft
            // descent above 1.5 m, otherwise a direct landing. Any frame that does not keep the
            // hold releases it.
            if (burden)
            {
                bool keepBurden = false;
                if (dtDrain > 0.0001f || MagiaEnergyLabels.FormTimeOnly)
                {
                    if (!_descending)
                    {
                        try { MagiaRuneStats.AddSpec2(MagiaRuneId.Ansuz, dt); } catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#7", ex); }
                        if (AnsuzOutText.Hold(BurdenId, flightDrain, AnsuzFlowFormRules.BaseLoad(0) * travelMul))
                        {
                            MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.stage.burden", "Ansuz stage: obciążenie przekracza przepływ alt=" + AltitudeAboveGround().ToString("0.#"), BepInEx.Logging.LogLevel.Info);
                            MagiaEnergy.BurdenRelease(BurdenId);
                            if (AltitudeAboveGround() > 1.5f) { BeginSoftDescent("eitr"); return; }
                            ExitFlight(true, "eitr");
                            return;
                        }
                        keepBurden = true;
                    }
                }
                if (!keepBurden) MagiaEnergy.BurdenRelease(BurdenId);
            }

            // Plain mode pays per frame. The 0.001 tolerance avoids failing on rounding when eitr
            // is nearly exactly enough. For example, 3 eitr/s at dt 0.02 pays 0.06.
            if (!burden && drainCost > 0.0001f && !_descending)
            {
                if (!MagiaEnergy.HaveRaw(_player, drainCost - 0.001f))
                {
                    MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.stage.eitr", "Ansuz stage: eitr empty alt=" + AltitudeAboveGround().ToString("0.#"), BepInEx.Logging.LogLevel.Info);
                    // The threshold here is 1.5 m, stricter than the 1 m used by RequestLand.
                    if (AltitudeAboveGround() > 1.5f)
                    {
                        BeginSoftDescent("eitr");
                        return;
                    }
                    ExitFlight(true, "eitr");
                    return;
                }
                MagiaEnergy.Pay(_player, dtDrain, EnergyUse.Channel);
                try
                {
                    MagiaRuneStats.AddEitr(MagiaRuneId.Ansuz, dtDrain);
                    MagiaRuneStats.AddSpec2(MagiaRuneId.Ansuz, dt);
                }
                catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#4", ex); }
            }

            // Refreshes the status timer with the current remaining time, clamped to 3–600 s.
            try
            {
                float rateStatus = MagiaEnergy.Peek(_player);
                float sec = flightDrain > 0.01f ? rateStatus / (flightDrain * rate) : 30f;
                AnsuzStatus.ApplyFlight(_player, Mathf.Clamp(sec, 3f, 600f));
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#5", ex); }

            // Soft descent runs after drain and status, which both skip payment while descending,
            // so the timer keeps updating without paying.
            if (_descending)
            {
                TickSoftDescent(dt);
                return;
            }

            Vector3 steerLook = GetSteerLook();
            Vector3 flatLook = GetFlatLook();
            // Cross(up, forward) gives the right-hand horizontal vector; for forward (0,0,1) it is
            // (1,0,0).
            Vector3 flatRight = Vector3.Cross(Vector3.up, flatLook).normalized;

            float moveForward = 0f;
            float moveStrafe = 0f;
            try
            {
                // Stick and keys add together and are clamped to -1..1 below, so holding both does
                // not double the input.
                moveForward = ZInput.GetJoyLeftStickY();
                moveStrafe = ZInput.GetJoyLeftStickX();
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#6", ex); }

            try
            {
                if (ZInput.GetButton("Forward") || Input.GetKey(KeyCode.W)) moveForward += 1f;
                if (ZInput.GetButton("Backward") || Input.GetKey(KeyCode.S)) moveForward -= 1f;
                if (ZInput.GetButton("Left") || Input.GetKey(KeyCode.A)) moveStrafe -= 1f;
                if (ZInput.GetButton("Right") || Input.GetKey(KeyCode.D)) moveStrafe += 1f;
            }
            catch
            {
                if (Input.GetKey(KeyCode.W)) moveForward += 1f;
                if (Input.GetKey(KeyCode.S)) moveForward -= 1f;
                if (Input.GetKey(KeyCode.A)) moveStrafe -= 1f;
                if (Input.GetKey(KeyCode.D)) moveStrafe += 1f;
            }

            moveForward = Mathf.Clamp(moveForward, -1f, 1f);
            moveStrafe = Mathf.Clamp(moveStrafe, -1f, 1f);

            bool crouch = false;
            try
            {
                crouch = ZInput.GetButton("Crouch") || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L661", ex); crouch = Input.GetKey(KeyCode.LeftControl); }
            bool jump = false;
            try
            {
                jump = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") || Input.GetKey(KeyCode.Space);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L668", ex); jump = Input.GetKey(KeyCode.Space); }

            // True only on the first frame jump is pressed.
            bool jumpEdge = jump && _spaceWasUp > 0.5f;
            _spaceWasUp = jump ? 0f : 1f;

            Vector3 p = _player.transform.position;
            // Without ZoneSystem the altitude reads 0.
            float groundY = p.y;
            try
            {
                if (ZoneSystem.instance != null)
                    groundY = ZoneSystem.instance.GetGroundHeight(p);
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#7", ex); }
            float altitude = p.y - groundY;

            // A fresh jump press close to the ground (below clearance + 0.6 m) starts a new
            // takeoff hop.
            if (!_launching && jumpEdge && altitude < clear + 0.6f)
            {
                StartLaunch("relaunch");
                MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.stage.relaunch", "Ansuz stage: ground relaunch", BepInEx.Logging.LogLevel.Info);
            }

            // Launch phase: rise speed fades from 1.05× to 0.60× of height / duration, so 2 m over
            // 0.5 s goes from 4.2 to 2.4 m/s. Velocity approaches it at 1.4× the normal
            // acceleration, and the nose pitch eases from 8° to 0°. The phase ends when the time
            // runs out or the altitude reaches 95% of the launch height.
            if (_launching)
            {
                float dur = Mathf.Clamp(RuneOfAnsuzPlugin.LaunchDuration.Value, 0.35f, 1.5f);
                float height = Mathf.Clamp(RuneOfAnsuzPlugin.LaunchHeight.Value, 0.5f, 3f);
                _launchT += dt;
                float u = Mathf.Clamp01(_launchT / dur);
                float fwd = Mathf.Clamp(RuneOfAnsuzPlugin.LaunchForwardSpeed.Value, 0f, 2f);
                float up = (height / dur) * (1.05f - 0.45f * u);
                Vector3 launchVel = flatLook * fwd + Vector3.up * up;
                _desiredVel = Vector3.MoveTowards(_desiredVel, launchVel, accel * 1.4f * dt);
                ApplyVelocityOnly(flatLook);
                ApplyBirdBank(0f, Mathf.Lerp(8f, 0f, u), dt);
                if (u >= 1f || altitude >= (height * 0.95f))
                {
                    _launching = false;
                    try { RuneOfAnsuzPlugin.Log.LogInfo("Ansuz: glide after launch alt=" + altitude.ToString("0.#")); }
                    catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#8", ex); }
                }

                SetFlyHint(overWater, harshWeather, envMul, baseSpeed);
                // Returning here skips steering, flapping and sink for the whole launch.
                return;
            }

            // Any stick or key movement, jump or crouch counts as active input; this affects
            // cruise speed and sink below.
            bool anyMove = (Mathf.Abs(moveForward) > 0.05f || Mathf.Abs(moveStrafe) > 0.05f) || jump || crouch;

            Vector3 steerDir = Vector3.zero;
            float steerSpeed = 0f;
            // Forward input follows the camera pitch at full speed. Backward drifts slowly forward
            // at 22% speed. No forward input glides at 55% with other input, or 25% with none.
            if (moveForward > 0.05f)
            {
                steerDir += steerLook * moveForward;
                steerSpeed = baseSpeed;
            }
            else if (moveForward < -0.05f)
            {
                steerDir += flatLook * 0.15f;
                steerSpeed = baseSpeed * 0.22f;
            }
            else
            {
                steerDir += flatLook * 0.35f;
                steerSpeed = anyMove ? baseSpeed * 0.55f : baseSpeed * 0.25f;
            }

            if (Mathf.Abs(moveStrafe) > 0.05f)
            {
                steerDir += flatRight * moveStrafe;
            }

            // A zero direction, such as backward plus opposite strafe, falls back to flat forward.
            if (steerDir.sqrMagnitude > 0.001f)
            {
                steerDir.Normalize();
            }
            else
            {
                steerDir = flatLook;
            }

            // Dive scales speed and tilts the direction down. For example, flat forward (0,0,1)
            // plus (0,-0.85,0) points about 40° down.
            if (crouch)
            {
                steerSpeed *= RuneOfAnsuzPlugin.DiveMul.Value;
                steerDir = (steerDir + (Vector3.down * 0.85f)).normalized;
                MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.stage.dive", "Ansuz stage: dive", BepInEx.Logging.LogLevel.Info);
            }

            Vector3 desiredVel = steerDir * steerSpeed;

            // Flapping only works above clearance + 0.4 m. Its cost is per second × dt × synergy.
            // In flow mode FlapStep returns a strength factor; otherwise the full cost must be
            // affordable and is paid. The flap only raises vertical speed to at least impulse ×
            // strength and never lowers it.
            if (jump && altitude >= (clear + 0.4f))
            {
                float eiTrav = MagiaSynergy.EihwazAnsuzTravelMul(_eihwazTravelBond);
                float flapCost = RuneOfAnsuzPlugin.FlapCost(lvl) * dt * eiTrav;
                bool flowFlap = flapCost > 0.0001f && AnsuzFlowPay.FlapOn;
                float flap = flowFlap ? AnsuzFlowPay.FlapStep(flapCost) : 1f;
                if (flowFlap ? flap > 0f : (flapCost <= 0.0001f || MagiaEnergy.HaveRaw(_player, flapCost - 0.001f)))
                {
                    if (flapCost > 0.0001f && !flowFlap) MagiaEnergy.Pay(_player, flapCost, EnergyUse.Channel);
                    float impulse = RuneOfAnsuzPlugin.FlapImpulse.Value;
                    desiredVel.y = Mathf.Max(desiredVel.y, impulse * flap);
                }
            }

            if (_player == Player.m_localPlayer) AnsuzSfx.Flap(_player, "kruk.skrzydla", jump && altitude >= clear + 0.4f);
            // Flow flap state is released on every frame without a valid flap.
            if (!jump || !(altitude >= clear + 0.4f)) AnsuzFlowPay.FlapRelease();

            // With no input, vertical speed is capped at -0.65 × sink; with steering but no jump
            // or crouch, 0.25 × sink is subtracted. For example, sink 2 caps an idle glide at -1.3
            // m/s.
            if (!anyMove)
            {
                float sink = RuneOfAnsuzPlugin.GlideSinkPerSec.Value;
                desiredVel.y = Mathf.Min(desiredVel.y, -sink * 0.65f);
            }
            else if (!jump && !crouch)
            {
                desiredVel.y -= RuneOfAnsuzPlugin.GlideSinkPerSec.Value * 0.25f;
            }

            float maxAlt = ceil;
            // Soft ceiling: in the last 3 m below the ceiling, vertical speed is blended toward
            // -1.5 m/s, and Min only ever lowers it. For example, ceiling 50, altitude 48.5 and vy
            // 4 give t 0.5 and vy 1.25.
            if (altitude > (maxAlt - 3f))
            {
                float t = Mathf.InverseLerp(maxAlt - 3f, maxAlt, altitude);
                desiredVel.y = Mathf.Min(desiredVel.y, Mathf.Lerp(desiredVel.y, -1.5f, t));
                if (altitude >= (maxAlt - 0.15f))
                {
                    MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.stage.cap", "Ansuz stage: soft ceiling alt=" + altitude.ToString("0.#") + "/" + maxAlt.ToString("0.#"), BepInEx.Logging.LogLevel.Info);
                }
            }

            // Below the clearance height a lift of (clearance - altitude) × 6 is enforced. For
            // example, clearance 1 at altitude 0.4 gives at least 3.6 m/s up.
            if (altitude < clear)
            {
                float lift = (clear - altitude) * 6f;
                desiredVel.y = Mathf.Max(desiredVel.y, lift);
                MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.stage.ground", "Ansuz stage: skim/ground walk alt=" + altitude.ToString("0.#"), BepInEx.Logging.LogLevel.Info);
            }

            _desiredVel = Vector3.MoveTowards(_desiredVel, desiredVel, accel * dt);

            // Overall speed cap is max(sprint, cruise) × dive multiplier × 1.35; for example, 16 ×
            // 1.5 × 1.35 = 32.4 m/s.
            float maxSpeed = Mathf.Max(sprint, cruise) * RuneOfAnsuzPlugin.DiveMul.Value * 1.35f;
            if (_desiredVel.magnitude > maxSpeed)
            {
                _desiredVel = _desiredVel.normalized * maxSpeed;
            }

            // Ansuz: bird pitch follows camera — up-aim nose-up, down-aim dive.
            float lookPitch = 0f;
            try { lookPitch = Mathf.Asin(Mathf.Clamp(_player.GetLookDir().y, -1f, 1f)) * Mathf.Rad2Deg; }
            catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzFlight.TickLocalFlight#9", ex); }
            // Roll is -22° per unit of strafe, clamped to ±25°. Pitch is -18° for jump, +20° for
            // crouch, plus 35% of the look pitch, clamped to ±25°. For example, jump while looking
            // 30° up gives -7.5°.
            float targRoll = Mathf.Clamp(-moveStrafe * 22f, -25f, 25f);
            float targPitch = Mathf.Clamp((jump ? -18f : 0f) + (crouch ? 20f : 0f) + lookPitch * 0.35f, -25f, 25f);
            ApplyBirdBank(targRoll, targPitch, dt);

            ApplyVelocityOnly(flatLook);
            SetFlyHint(overWater, harshWeather, envMul, baseSpeed);
        }

        /// <summary>
        /// Builds the flight HUD line. The environment part appears only above ×1.01, the synergy
        /// part only when latched, and the start part only during launch. The speed shown is the
        /// base speed passed in, not the measured velocity.
        /// </summary>
        private void SetFlyHint(bool overWater, bool harshWeather, float envMul, float speed)
        {
            try
            {
                string start = _launching ? " · <color=#B8A8E8>start…</color>" : "";
                string env = envMul > 1.01f ? string.Format(" · <color=#E8A0A0>środowisko ×{0:0.#}</color>", envMul) : "";
                string ei = _eihwazTravelBond ? " · <color=#C8E86A>Więź Eihwaz+Ansuz: tańszy lot</color>" : "";
                MagiaHintHud.Set(
                    "Ansuz.fly",
                    "<color=#C8B8FF>[Spacja]</color> wznieś · <color=#C8B8FF>[Kucanie]</color> nurkuj · <color=#C8B8FF>[Shift]</color> szybciej · <color=#C8B8FF>[E przytrzymaj]</color> odmień" + (AnsuzOutText.LoadOn ? AnsuzOutText.LoadTag("kruk") : "  ·  <color=#B8A8E8>" + AnsuzFlowPayRules.DrainLabel(false, _lastDrainPerSec, 0f) + "</color>") + string.Format(" · {0:0.0} m/s", speed) + env + ei + start,
                    1f);
                MagiaHintHud.Tick();
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SetFlyHint#1", ex); }
        }

        // ---------------- Mark RPC ----------------

        private void TryRegisterMarkRpc()
        {
            // Registers once per component; the ready flag is set only after Register succeeds, so
            // a missing view or a failure is retried on the next call.
            if (_markRpcReady) return;
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null) return;
            try
            {
                _nview.Register<ZPackage>(RpcMark, RPC_Mark);
                _markRpcReady = true;
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.TryRegisterMarkRpc#1", ex); }
        }

        /// <summary>
        /// Ignores packages this client sent itself and those from a peer that does not own this
        /// view, then hands the package to AnsuzMark.
        /// </summary>
        private void RPC_Mark(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance != null && sender == ZNet.GetUID()) return;
                if (!MagiaPeerIdentity.OwnsView(sender, _nview)) return;
                AnsuzMark.ApplyRemotePackage(pkg);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.RPC_Mark#1", ex); }
        }

        /// <summary>
        /// Only the owner of a valid view sends. The package position is rewound to 0 before it is
        /// broadcast to everybody.
        /// </summary>
        internal void SendMarksEverybody(ZPackage pkg)
        {
            TryRegisterMarkRpc();
            if (pkg == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            try { pkg.SetPos(0); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SendMarksEverybody#1", ex); }
            try { _nview.InvokeRPC(ZNetView.Everybody, RpcMark, pkg); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SendMarksEverybody#2", ex); }
        }

        /// <summary>
        /// Renderers this component disabled; only these are re-enabled later, so renderers that
        /// were already off stay off.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private int _level = 1;
        private string _descendReason = "eitr";
        // Revert poniżej minimum → NIE ustawiaj CD; zwróć eitr.
        private const float MinFlightForCooldownSec = 2f;

        /// <summary>
        /// RPC name registered on every player's view; sender and receivers must use the same
        /// string.
        /// </summary>
        public const string RpcMark = "RoA_Mark";
        private bool _markRpcReady;

        /// <summary>
        /// Accessor for the camera distance field, created once on first use and shared by all
        /// instances.
        /// </summary>
        private static AccessTools.FieldRef<GameCamera, float> s_camDist;
        /// <summary>
        /// Cached component lists for the current bird, rebuilt when the bird instance changes;
        /// _artifactRendererOff marks the renderers to keep disabled.
        /// </summary>
        private GameObject _artifactCacheFor;
        private Renderer[] _artifactRenderers;
        private bool[] _artifactRendererOff;
        private ParticleSystem[] _artifactParticles;
        private TrailRenderer[] _artifactTrails;
        internal const float BirdVolume = 0.35f;
        /// <summary>
        /// Seconds spent continuously too deep under water while flying.
        /// </summary>
        private float _deep540;

        /// <summary>
        /// Multiplies every AudioSource volume and ZSFX min and max volume in the model, inactive
        /// children included, by BirdVolume. The scaling compounds, so calling it twice on one
        /// object gives about 0.12. The changes are logged once.
        /// </summary>
        internal static void BirdQuieter(GameObject g)
        {
            if (g == null) return;
            try
            {
                string what = "";
                foreach (AudioSource src in g.GetComponentsInChildren<AudioSource>(true))
                {
                    if (src == null) continue;
                    what += " " + src.name + " " + src.volume.ToString("0.00") + "->" + (src.volume * BirdVolume).ToString("0.00");
                    src.volume *= BirdVolume;
                }
                foreach (ZSFX z in g.GetComponentsInChildren<ZSFX>(true))
                {
                    if (z == null) continue;
                    what += " " + z.name + " ZSFX " + z.m_minVol.ToString("0.00") + "-" + z.m_maxVol.ToString("0.00") + "->" + (z.m_minVol * BirdVolume).ToString("0.00") + "-" + (z.m_maxVol * BirdVolume).ToString("0.00");
                    z.m_minVol *= BirdVolume;
                    z.m_maxVol *= BirdVolume;
                }
                MagiaLog.Once("ansuz.bird.vol", "Ansuz: dźwięk kruka x" + BirdVolume.ToString() + ":" + (what.Length > 0 ? what : " brak źródeł w modelu"), BepInEx.Logging.LogLevel.Warning);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.BirdQuieter", ex); }
        }

        // Valkyrie wakes artifacts in her legs when body banks; refresh can find particles behind the body.
        private void SuppressBirdBankArtifacts(bool refresh = false)
        {
            // The cache is rebuilt on request, for a new bird, or when empty; renderer types whose
            // name contains Particle or Trail are marked for disabling. Every call turns off
            // shadows on all cached renderers, disables the marked ones, stops and deactivates
            // particle objects, and disables and clears trails.
            if (_bird == null) return;
            try
            {
                if (refresh || _artifactCacheFor != _bird || _artifactRenderers == null)
                {
                    _artifactRenderers = _bird.GetComponentsInChildren<Renderer>(true);
                    _artifactRendererOff = new bool[_artifactRenderers.Length];
                    for (int i = 0; i < _artifactRenderers.Length; i++)
                    {
                        Renderer r = _artifactRenderers[i];
                        if (r == null) continue;
                        string t = r.GetType().Name;
                        _artifactRendererOff[i] = t.Contains("Particle") || t.Contains("Trail");
                    }
                    _artifactParticles = _bird.GetComponentsInChildren<ParticleSystem>(true);
                    _artifactTrails = _bird.GetComponentsInChildren<TrailRenderer>(true);
                    _artifactCacheFor = _bird;
                }

                for (int i = 0; i < _artifactRenderers.Length; i++)
                {
                    Renderer r = _artifactRenderers[i];
                    if (r == null) continue;
                    try { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SuppressBirdBankArtifacts#1", ex); }
                    try { r.receiveShadows = false; }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SuppressBirdBankArtifacts#2", ex); }
                    if (_artifactRendererOff[i])
                    {
                        try { r.enabled = false; }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SuppressBirdBankArtifacts#3", ex); }
                    }
                }

                for (int i = 0; i < _artifactParticles.Length; i++)
                {
                    ParticleSystem ps = _artifactParticles[i];
                    if (ps == null) continue;
                    try { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SuppressBirdBankArtifacts#4", ex); }
                    try { ps.gameObject.SetActive(false); }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SuppressBirdBankArtifacts#5", ex); }
                }

                for (int i = 0; i < _artifactTrails.Length; i++)
                {
                    TrailRenderer tr = _artifactTrails[i];
                    if (tr == null) continue;
                    try { tr.enabled = false; }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SuppressBirdBankArtifacts#6", ex); }
                    try { tr.Clear(); }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SuppressBirdBankArtifacts#7", ex); }
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SuppressBirdBankArtifacts#8", ex); }
        }

        /// <summary>
        /// Builds the flight visual. Old birds are removed, then the first existing prefab in the
        /// candidate list is used. That instance is stripped of networking, AI, physics and
        /// effects, quieted, parented to the player and scaled. If nothing is found or
        /// instantiation fails, a dark sphere is used instead. The player transform is restored at
        /// the end.
        /// </summary>
        private void SpawnBird()
        {
            DestroyBird();

            try
            {
                if (_player != null)
                {
                    // Removes leftover children named AnsuzBird*, from this or an earlier
                    // component.
                    foreach (Transform c in _player.transform)
                    {
                        if (c != null && c.name.StartsWith("AnsuzBird"))
                        {
                            UnityEngine.Object.Destroy(c.gameObject);
                        }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#1", ex); }

            Vector3 keepPos = _player != null ? _player.transform.position : Vector3.zero;
            Quaternion keepRot = _player != null ? _player.transform.rotation : Quaternion.identity;

            GameObject prefab = null;
            string usedName = null;
            try
            {
                string primaryName = RuneOfAnsuzPlugin.BirdPrefabPrimary?.Value ?? "Valkyrie";
                string fallbackName = RuneOfAnsuzPlugin.BirdPrefabFallback?.Value ?? "Raven";
                if (ZNetScene.instance != null)
                {
                    // Order matters: Valkyrie is tried before the configured primary, so the
                    // primary is used only when no Valkyrie prefab exists. Empty names and
                    // case-insensitive duplicates are skipped.
                    string[] candidates = new[] { "Valkyrie", primaryName, fallbackName, "Raven", "Crow", "RandomFlyingBird", "Seagal", "Seagull" };
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string c in candidates)
                    {
                        if (string.IsNullOrEmpty(c)) continue;
                        if (!seen.Add(c)) continue;
                        prefab = ZNetScene.instance.GetPrefab(c);
                        if (prefab != null)
                        {
                            usedName = prefab.name;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#2", ex); }

            if (prefab != null)
            {
                try
                {
                    bool valkyrieVisual = usedName != null
                        && usedName.IndexOf("Valkyrie", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Instantiating under an inactive holder keeps the copy inactive, so its
                    // scripts do not wake up before they are stripped.
                    GameObject holder = new GameObject("AnsuzBirdHolder_tmp");
                    holder.SetActive(false);
                    _bird = UnityEngine.Object.Instantiate(prefab, holder.transform);
                    _bird.name = "AnsuzBirdVisual";
                    _birdModelName = usedName;

                    // Network components are removed so the copy never registers as a networked
                    // object.
                    foreach (ZNetView nv in _bird.GetComponentsInChildren<ZNetView>(true))
                    {
                        try { UnityEngine.Object.DestroyImmediate(nv); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1143", ex); try { UnityEngine.Object.Destroy(nv); } catch (Exception ex2) { MagiaLog.Site("AnsuzFlight.SpawnBird#3", ex2); } }
                    }
                    foreach (ZSyncTransform sync in _bird.GetComponentsInChildren<ZSyncTransform>(true))
                    {
                        try { UnityEngine.Object.DestroyImmediate(sync); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1145", ex); try { UnityEngine.Object.Destroy(sync); } catch (Exception ex2) { MagiaLog.Site("AnsuzFlight.SpawnBird#4", ex2); } }
                    }
                    foreach (MonoBehaviour mb in AnsuzStrip.Ordered(_bird))
                    {
                        if (mb == null) continue;
                        // Valkyrie owns her Animator + modern Animation rig. Only strip
                        // renderers and outer-logic components; keep whole-body presentation.
                        string mbType = mb.GetType().Name;
                        // Animation-related types are always kept. The others are destroyed only
                        // if AnsuzStrip marks them dependent or their type name matches one of the
                        // listed fragments. Removal tries DestroyImmediate, then Destroy, then
                        // just disabling.
                        if (mbType == "Animator" || mbType == "Animation" || mbType.Contains("Anim")) continue;
                        if (!AnsuzStrip.Dependent(mbType)
                            && mbType != "Valkyrie"
                            && !mbType.Contains("AI")
                            && !mbType.Contains("Character")
                            && !mbType.Contains("ZNet")
                            && !mbType.Contains("Destructible")
                            && !mbType.Contains("RandomFlying")
                            && !mbType.Contains("Raven")
                            && !mbType.Contains("Monster")
                            && !mbType.Contains("Humanoid")
                            && !mbType.Contains("Interactable")
                            && !mbType.Contains("Hoverable")
                            && !mbType.Contains("VisEquipment")
                            && !mbType.Contains("FootStep")
                            && !mbType.Contains("Valkyrie"))
                        {
                            continue;
                        }
                        try { UnityEngine.Object.DestroyImmediate(mb); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1160", ex); try { UnityEngine.Object.Destroy(mb); } catch (Exception exL1160) { MagiaLog.Site("AnsuzFlight.L1160", exL1160); try { mb.enabled = false; } catch (Exception ex3) { MagiaLog.Site("AnsuzFlight.SpawnBird#5", ex3); } } }
                    }
                    // Colliders are disabled and rigidbodies removed, so the visual cannot collide
                    // with or push the player.
                    foreach (Collider c in _bird.GetComponentsInChildren<Collider>(true))
                    {
                        try { c.enabled = false; } catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#6", ex); }
                    }
                    foreach (Rigidbody rb in _bird.GetComponentsInChildren<Rigidbody>(true))
                    {
                        try { UnityEngine.Object.DestroyImmediate(rb); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1166", ex); try { UnityEngine.Object.Destroy(rb); } catch (Exception ex2) { MagiaLog.Site("AnsuzFlight.SpawnBird#7", ex2); } }
                    }
                    foreach (ParticleSystem ps in _bird.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        try { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#8", ex); }
                        try { UnityEngine.Object.DestroyImmediate(ps); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1171", ex); try { UnityEngine.Object.Destroy(ps); } catch (Exception ex2) { MagiaLog.Site("AnsuzFlight.SpawnBird#9", ex2); } }
                    }
                    foreach (TrailRenderer tr in _bird.GetComponentsInChildren<TrailRenderer>(true))
                    {
                        try { UnityEngine.Object.DestroyImmediate(tr); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1174", ex); try { UnityEngine.Object.Destroy(tr); } catch (Exception ex2) { MagiaLog.Site("AnsuzFlight.SpawnBird#10", ex2); } }
                    }
                    foreach (LineRenderer lr in _bird.GetComponentsInChildren<LineRenderer>(true))
                    {
                        try { UnityEngine.Object.DestroyImmediate(lr); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1178", ex); try { UnityEngine.Object.Destroy(lr); } catch (Exception ex2) { MagiaLog.Site("AnsuzFlight.SpawnBird#11", ex2); } }
                    }

                    BirdQuieter(_bird);
                    SuppressBirdBankArtifacts(true);

                    // SetParent with false keeps the local transform; the empty holder is then
                    // discarded.
                    _bird.transform.SetParent(_player.transform, false);
                    UnityEngine.Object.Destroy(holder);

                    float scale = RuneOfAnsuzPlugin.BirdVisualScale != null ? RuneOfAnsuzPlugin.BirdVisualScale.Value : 0.30f;
                    scale = Mathf.Clamp(scale, 0.15f, 1.0f);
                    float lift = RuneOfAnsuzPlugin.BirdVisualLift != null ? RuneOfAnsuzPlugin.BirdVisualLift.Value : 0.45f;
                    _bird.transform.localScale = Vector3.one * scale;
                    _bird.transform.localPosition = Vector3.up * lift;
                    _bird.transform.localRotation = Quaternion.identity;

                    // Fit model height to intended visual scale (small birds were ~0.5 m “bug” ghosts).
                    try
                    {
                        // Scale fit: the combined world bounds are measured at the configured
                        // scale, and the scale is multiplied so the height lands between 0.9 and
                        // 1.0 m. For example, scale 0.3 gives target ≈0.918, and a measured height
                        // of 3 gives fit ≈0.306 and a final scale ≈0.092. Models shorter than 0.15
                        // m are left as is.
                        Renderer[] rvs = _bird.GetComponentsInChildren<Renderer>(true);
                        if (rvs != null && rvs.Length > 0)
                        {
                            Bounds combined = rvs[0].bounds;
                            for (int i = 1; i < rvs.Length; i++)
                            {
                                if (rvs[i] != null && rvs[i].enabled) combined.Encapsulate(rvs[i].bounds);
                            }
                            float h = combined.size.y;
                            if (h > 0.15f)
                            {
                                float target = Mathf.Lerp(0.9f, 1f, Mathf.InverseLerp(0.15f, 1.0f, scale));
                                float fit = Mathf.Clamp(target / h, 0.05f, 2.5f);
                                _bird.transform.localScale = Vector3.one * (scale * fit);
                                try { RuneOfAnsuzPlugin.Log.LogInfo($"Ansuz: scale fit model={usedName} h={h:0.00}→{target:0.00} sc={scale:0.00} fit={fit:0.00}"); }
                                catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#12", ex); }
                            }
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#13", ex); }

                    // The Valkyrie model keeps all renderers and its animators, which are set to
                    // always animate and restarted. Suppression runs again because the re-enabled
                    // renderers include effect ones.
                    if (valkyrieVisual)
                    {
                        int kept = 0;
                        foreach (Renderer r in _bird.GetComponentsInChildren<Renderer>(true))
                        {
                            if (r == null) continue;
                            r.enabled = true;
                            kept++;
                        }
                        foreach (Animator anim in _bird.GetComponentsInChildren<Animator>(true))
                        {
                            if (anim == null) continue;
                            anim.enabled = true;
                            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                            try { anim.Play(0, 0, 0f); }
                            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#14", ex); }
                        }
                        try { RuneOfAnsuzPlugin.Log.LogInfo($"Ansuz: Valkyrie visual OK renderers={kept}"); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#15", ex); }
                        SuppressBirdBankArtifacts(true);
                    }
                    else
                    {
                        // Usuń LODGroup: prefabowe ptaki potrafią zapaść się do najmniejszego LOD.
                        foreach (LODGroup lod in _bird.GetComponentsInChildren<LODGroup>(true))
                        {
                            try { UnityEngine.Object.Destroy(lod); }
                            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#16", ex); }
                        }
                        Renderer keep = null;
                        float bestArea = -1f;
                        Renderer[] all = _bird.GetComponentsInChildren<Renderer>(true);
                        foreach (Renderer r in all)
                        {
                            if (r == null) continue;
                            Bounds b = r.bounds;
                            float area = Mathf.Max(0.0001f, b.size.x * b.size.y * b.size.z);
                            if (area > bestArea)
                            {
                                bestArea = area;
                                keep = r;
                            }
                        }
                        int kept = 0;
                        foreach (Renderer r in all)
                        {
                            if (r == null) continue;
                            bool on = ReferenceEquals(r, keep);
                            r.enabled = on;
                            if (on) kept++;
                        }
                        if (kept == 0 && all.Length > 0 && all[0] != null)
                        {
                            all[0].enabled = true;
                            kept = 1;
                        }
                        try { RuneOfAnsuzPlugin.Log.LogInfo($"Ansuz: bird={usedName} renderers_kept={kept}"); }
                        catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#17", ex); }
                    }

                    try { _player.transform.SetPositionAndRotation(keepPos, keepRot); }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#18", ex); }

                    MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.bird." + usedName, "Ansuz: użyto modelu " + usedName,
                        BepInEx.Logging.LogLevel.Info);
                    return;
                }
                catch (Exception ex)
                {
                    // On failure the partial bird is destroyed and execution falls through to the
                    // sphere.
                    MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.bird.fail", "Ansuz bird inst: " + ex.Message,
                        BepInEx.Logging.LogLevel.Warning);
                    if (_bird != null)
                    {
                        UnityEngine.Object.Destroy(_bird);
                        _bird = null;
                    }
                }
            }

            // Sphere fallback with its collider removed, a dark color and a fixed flattened scale.
            _bird = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _bird.name = "AnsuzBirdFallback";
            _birdModelName = "fallback";
            _bird.transform.SetParent(_player.transform, false);
            _bird.transform.localPosition = Vector3.up * 0.35f;
            _bird.transform.localScale = new Vector3(0.35f, 0.2f, 0.45f);
            UnityEngine.Object.Destroy(_bird.GetComponent<Collider>());
            var fallbackRenderer = _bird.GetComponent<Renderer>();
            if (fallbackRenderer != null)
            {
                fallbackRenderer.material.color = new Color(0.12f, 0.10f, 0.14f, 1f);
            }
            try { _player.transform.SetPositionAndRotation(keepPos, keepRot); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.SpawnBird#19", ex); }
            MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.bird.fallback", "Ansuz: brak Valkyrie/Raven — fallback kula",
                BepInEx.Logging.LogLevel.Warning);
        }

        /// <summary>
        /// Destroys the tracked bird and any child named AnsuzBird*. Destroy is deferred to the end
        /// of the frame, so such children may still exist during this frame.
        /// </summary>
        private void DestroyBird()
        {
            try
            {
                if (_bird != null)
                {
                    UnityEngine.Object.Destroy(_bird);
                    _bird = null;
                }
                if (_player != null)
                {
                    foreach (Transform c in _player.transform)
                    {
                        if (c != null && c.name != null && c.name.StartsWith("AnsuzBird"))
                        {
                            UnityEngine.Object.Destroy(c.gameObject);
                        }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1301", ex); _bird = null; }
        }

        /// <summary>
        /// Hiding records only renderers that were enabled and are not part of the bird; restoring
        /// re-enables exactly that list and clears it.
        /// </summary>
        private void HidePlayerMeshes(bool hide)
        {
            try
            {
                if (hide)
                {
                    _hidden.Clear();
                    foreach (var r in _player.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null || !r.enabled) continue;
                        if (_bird != null && r.transform.IsChildOf(_bird.transform)) continue;
                        r.enabled = false;
                        _hidden.Add(r);
                    }
                }
                else
                {
                    for (int i = 0; i < _hidden.Count; i++)
                    {
                        if (_hidden[i] != null) _hidden[i].enabled = true;
                    }
                    _hidden.Clear();
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.HidePlayerMeshes#1", ex); }
        }

        /// <summary>
        /// Prefers the player's own eye update, found by reflection on each call. If that method is
        /// missing, the eye is rebuilt from the look yaw and the private look pitch field, with
        /// pitch 0 when that field is missing too.
        /// </summary>
        private void RestoreEyeFromLook()
        {
            try
            {
                if (_player == null || _player.m_eye == null) return;
                var updateEye = AccessTools.Method(typeof(Player), "UpdateEyeRotation");
                if (updateEye != null)
                {
                    updateEye.Invoke(_player, null);
                    return;
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.RestoreEyeFromLook#1", ex); }

            try
            {
                float pitch = 0f;
                var pitchField = AccessTools.Field(typeof(Player), "m_lookPitch");
                if (pitchField != null) pitch = (float)pitchField.GetValue(_player);
                _player.m_eye.rotation = _player.GetLookYaw() * Quaternion.Euler(pitch, 0f, 0f);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.RestoreEyeFromLook#2", ex); }
        }

        /// <summary>
        /// On: the pre-flight distance is saved once, then the distance moves toward max(current,
        /// configured) at 20 m per unscaled second, so it is never pulled in. For example, going
        /// from 6 to 12 takes 0.3 s. Off: the saved distance is restored if it is above 0.5, and
        /// the boost state is cleared.
        /// </summary>
        private void BoostCamera(bool on)
        {
            try
            {
                var cam = GameCamera.instance;
                if (cam == null) return;
                if (s_camDist == null)
                {
                    try { s_camDist = AccessTools.FieldRefAccess<GameCamera, float>("m_distance"); }
                    catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L519", ex); return; }
                }
                if (on)
                {
                    float cur = s_camDist(cam);
                    if (!_camBoosted)
                    {
                        _savedCamDist = cur;
                        _camBoosted = true;
                    }
                    float want = Mathf.Max(cur, RuneOfAnsuzPlugin.FlyCameraDistance.Value);
                    s_camDist(cam) = Mathf.MoveTowards(cur, want, 20f * Time.unscaledDeltaTime);
                }
                else if (_camBoosted)
                {
                    if (_savedCamDist > 0.5f)
                    {
                        s_camDist(cam) = _savedCamDist;
                    }
                    _camBoosted = false;
                    _savedCamDist = -1f;
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.BoostCamera#1", ex); }
        }
    }
}
