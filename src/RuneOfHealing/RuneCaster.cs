/*
 * Runs every frame for the local player and turns the equipped Berkano rune into a healing circle.
 * Holding attack opens a charge session, and a beam use press switches that session to circle
 * placement, where the mouse wheel sets the size. Releasing the button calls TryCast, which spawns
 * a HealZone and only then pays Eitr. Tick handles dispel, hover boundary and pouring into an
 * existing circle before charging, so the pour flag from this frame can block charging. Session
 * state lives in instance fields cleared by StopCharging or EndChargeSession, while the two static
 * flags feed SuppressBlock.
 */
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using System;
using System.Linq;
using UnityEngine;

namespace RuneOfHealing
{
    // Obsługuje rzucanie założonej runy Berkano: ładowanie i stawianie kręgu,
    // zmianę jego rozmiaru, wlewanie Eitru w istniejący krąg i rozpraszanie.
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Eitr gathered from the cast flow in the current session. It must survive
        /// EndChargeSession because TryCast reads it after the session ends. It is handed to
        /// MagiaCastFlow.Cancel when the player cancels.
        /// </summary>
        private float _castE;
        /// <summary>
        /// Pool text from MagiaCastFlow.PoolText. The charge UI shows it only while BerkanoOn.
        /// </summary>
        private string _poolText;
        /// <summary>
        /// Last MagiaBookCastGate.Epoch seen. When the gate's value changes, Tick stops any running
        /// session once.
        /// </summary>
        private int _bookCancelEpoch;
        /// <summary>
        /// Set from the press until release or cancel, and used to keep MagiaCastBusy.Begin and End
        /// paired.
        /// </summary>
        private bool _charging;
        /// <summary>
        /// Becomes true when MagiaBeam.UseDown fires during charging and stays true for the rest of
        /// the session. It picks circle placement over the stream branch.
        /// </summary>
        private bool _placeCircle;
        /// <summary>
        /// Charge progress in 0..1. AdvanceCharge sets it from elapsed time, and AdvanceCastFlow
        /// then overwrites it with flow progress when BerkanoOn.
        /// </summary>
        private float _charge;
        private bool _capped;
        /// <summary>
        /// Clamped rune quality captured at the press. It is used for every cost and radius in the
        /// session.
        /// </summary>
        private int _chargeLevel;
        /// <summary>
        /// Circle size fraction, changed only by wheel notches and clamped to what can be paid.
        /// This value, not _charge, goes into TryCast on release.
        /// </summary>
        private float _area;
        /// <summary>
        /// Attack state from the previous frame, kept so a press counts only on the rising edge.
        /// </summary>
        private bool _prevHeld;
        private float _lastCooldown;
        /// <summary>
        /// Layer mask built on the first TryAim call; zero means it is not built yet.
        /// </summary>
        private static int s_rayMask;
        private HealZone _hoverZone;
        /// <summary>
        /// Circle receiving Eitr this frame. UpdateSaturate clears it at the start of each call and
        /// sets it only while pouring.
        /// </summary>
        private HealZone _saturating;
        private bool _wasSaturating;
        /// <summary>
        /// Accessor for Player.m_hovering, created on the first HoverObject call and reused
        /// afterward.
        /// </summary>
        private static AccessTools.FieldRef<Player, GameObject> s_hovering;
        /// <summary>
        /// Starting at -9999 makes the cooldown already elapsed: max(0, -9999 + 0 - time) is 0 for
        /// any game time.
        /// </summary>
        private float _lastCastTime = -9999f;
        private float _lastMsgTime = -9999f;
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        private readonly AimMarker _marker = new AimMarker();
        private readonly DispelHintUI _hint = new DispelHintUI("RuneOfHealing");
        private readonly SurfaceRing _hoverRing = new SurfaceRing("HoverBoundary");

        /// <summary>
        /// Full reset of a session. Unlike EndChargeSession it also zeroes _castE and hides the
        /// charge UI and marker at once. MagiaCastBusy.End runs only if a session was open, so
        /// Begin and End stay paired.
        /// </summary>
        private void StopCharging()
        {
            if (_charging) MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            _castE = 0f;
            MagiaCastFlow.Release("Berkano");
            BerkanoStream.Hide();
            _ui.HideImmediate();
            _marker.Hide();
            MagiaPlaceRing.Hide("Berkano");
        }

        /// <summary>
        /// Any exception from a tick step falls into the handler, which stops charging and clears
        /// the dispel, hover and pour state. Without this, a throw midway would leave a half-open
        /// session.
        /// </summary>
        private void Update()
        {
            try
            {
                Tick();
                UpdateChargeHum();
                _ui.Tick();
                _marker.Tick();
                _hint.Tick();
                _hoverRing.Tick();
            }
            catch (Exception e)
            {
                // Przerwanie w środku zostawiało stan ładowania.
                try { StopCharging(); } catch (Exception ex) { MagiaLog.Site("RuneOfHealing.RuneCaster.Update#stop", ex); }
                s_hintShown = false;
                s_swallowRmb = false;
                _hint.HideImmediate();
                _hoverZone = null;
                _hoverRing.HideImmediate();
                _saturating = null;
                _wasSaturating = false;
                MagiaLog.Once(RuneOfHealingPlugin.Log, "berkano.caster", "Błąd w obsłudze runy: " + e,
                    BepInEx.Logging.LogLevel.Error);
            }
            // The wheel is taken from the game only while placing a circle or aiming at a Berkano
            // circle with the book in hand, and only when WheelSizesCircle exists and is on. The
            // && binds tighter, so the expression is (charging and placing) or aimed. This runs
            // outside the try, so it is updated even after an error.
            BerkanoWheelBlock.Consume = (_charging && _placeCircle || AimedOwn(RuneCircleCore.CircleKind.Berkano))
                && RuneOfHealingPlugin.WheelSizesCircle != null && RuneOfHealingPlugin.WheelSizesCircle.Value;
        }

        private void Tick()
        {
            if (Player.m_localPlayer == null) return;
            // When the book gate's epoch changes, the session is cancelled. If StopCharging
            // throws, the lighter EndChargeSession is tried so the busy flag and flow still get
            // released.
            if (_bookCancelEpoch != MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaBookCastGate.Epoch;
                try { StopCharging(); } catch (Exception ex) { MagiaLog.Site("RuneCaster.L230", ex); try { EndChargeSession(); } catch (Exception e2) { MagiaLog.Site("RuneOfHealing/RuneCaster.Tick#1", e2); } }
            }
            Player p = Player.m_localPlayer;
            // With no network instance every mode resets, including dispel, hover and pour state,
            // and the frame ends.
            if (p == null || ZNet.instance == null) { StopCharging(); _prevHeld = false; ResetDispel(); _hoverZone = null; _hoverRing.HideImmediate(); _saturating = null; _wasSaturating = false; return; }

            // canAct is false for dead players, in build mode, in the radial menu, or when input
            // goes elsewhere. Every later branch depends on it.
            bool canAct = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial();

            // During a session the dispel hint is forced off. Otherwise dispel is checked only
            // with the book in hand.
            if (_charging) { s_hintShown = false; _hint.Set(false); }
            else UpdateDispel(p, canAct && MagiaBookAccess.InHandForInput(p));
            UpdateHoverBoundary(canAct && !_charging && MagiaBookAccess.InHandForInput(p));
            UpdateSaturate(p, canAct && !_charging);

            var rune = GetEquippedRune(p);
            if (rune == null) { StopCharging(); _prevHeld = false; return; }
            // The equipped rune is hardened and its durability refilled to maximum on every frame
            // that reaches here.
            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(rune);
            float maxDur = rune.GetMaxDurability();
            if (rune.m_durability < maxDur) rune.m_durability = maxDur;

            if (!canAct) { StopCharging(); _prevHeld = false; return; }

            // While pouring, attack is ignored and _prevHeld is cleared. If attack is still held
            // when pouring ends, the next frame counts as a fresh press.
            if (_wasSaturating) { _prevHeld = false; return; }

            // With AltKey set to None, only the Attack and JoyAttack buttons count as held.
            KeyCode altKey = RuneOfHealingPlugin.AltKey.Value; // 0 = brak alt-klawisza
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                        || (altKey != KeyCode.None && ZInput.GetKey(altKey, false));
            bool press = held && !_prevHeld;
            _prevHeld = held;
            bool cancel = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            if (_charging)
            {
                // A beam use press at any moment during the session switches to placement. Nothing
                // in this branch switches it back.
                if (MagiaBeam.UseDown()) _placeCircle = true;

                if (cancel)
                {
                    // Gathered flow Eitr is passed to Cancel only when some was gathered.
                    if (_castE > 0f) MagiaCastFlow.Cancel(_castE);
                    EndChargeSession(); _ui.Cancel(); _marker.Hide(); Msg("Anulowano");
                    return;
                }
                // On release, _area and _placeCircle are copied first because EndChargeSession
                // clears the flag. Without placement the release only plays the cast animation and
                // hides the marker.
                if (!held)
                {
                    float area = _area;
                    bool placeNow = _placeCircle;
                    MagiaDiag.Info("rel.RuneOfHealing", "RuneOfHealing: puszczenie, krąg=" + placeNow);
                    EndChargeSession();
                    if (placeNow)
                    {
                        if (TryCast(p, area)) { _ui.Cast(); _marker.Flash(); }
                        else { _ui.Cancel(); _marker.Hide(); }
                    }
                    else { _ui.Cast(); _marker.Hide(); }
                }
                else if (_placeCircle)
                {
                    // The order matters. AdvanceCharge and ApplyWheelSize set _charge, _area and
                    // _capped, then AdvanceCastFlow overwrites _charge and _capped from the flow
                    // when BerkanoOn. The radius and cost shown come from _area.
                    if (!_ui.IsVisible) _ui.Begin();
                    BerkanoStream.Hide();
                    AdvanceCharge(p);
                    ApplyWheelSize(p);
                    AdvanceCastFlow(p);
                    float radius = RadiusFor(_chargeLevel, _area);
                    _ui.PoolText = MagiaCastFlow.BerkanoOn ? _poolText : null;
                    _ui.SetCharge(_charge, radius, RealCost(_chargeLevel, _area), _capped);
                    UpdateMarker(p, _chargeLevel, radius);
                    ShowPlaceRing(p, _chargeLevel, radius, "Berkano", RuneVisual.RingColor);
                }
                else
                {
                    // In stream mode the placement UI is hidden and BerkanoStream draws with the
                    // session level.
                    _ui.HideImmediate();
                    _marker.Hide();
                    MagiaPlaceRing.Hide("Berkano");
                    BerkanoStream.Tick(p, _chargeLevel);
                }
                return;
            }

            // Outside a session, wheel notches while aiming at a standing Berkano circle resize
            // that circle instead.
            NudgeStanding(RuneCircleCore.CircleKind.Berkano);

            if (press)
            {
                // A press opens a session only if CheckCanCast passes. In stream-start mode,
                // MagiaStreamStartRules decides whether Eitr is needed at all.
                int level = RuneOfHealingPlugin.ClampLevel(rune.m_quality);
                if (!CheckCanCast(p, level, MagiaEnergy.SatStreamBerkanoOn)) return;

                _charging = true;
                _placeCircle = false;
                MagiaCastBusy.Begin();
                _charge = 0f;
                _castE = 0f;
                _capped = false;
                _chargeLevel = level;
                _area = 0f;
                // The bar starts at zero charge with the radius and cost for size 0.
                if (RuneOfHealingPlugin.ShowChargeBar.Value) { _ui.Begin(); _ui.SetCharge(0f, RadiusFor(level, _area), RealCost(level, _area), false); }
            }
        }

        /// <summary>
        /// Checks the cooldown first, then the zero-size cost scaled by EitrRate. That cost is zero
        /// under the cast flow, since Eitr comes from the flow instead. The message says whether
        /// the cost exceeds the player's cap or only their current Eitr. Both messages are
        /// throttled.
        /// </summary>
        private bool CheckCanCast(Player p, int level, bool streamStart = false)
        {
            float cd = CooldownRemaining();
            if (cd > 0f) { Msg($"Berkano – odnowienie {cd:0.0} s", true); return false; }

            float cost = RealCost(level, 0f);
            if (MagiaCastFlow.BerkanoOn) cost = 0f;
            if (MagiaStreamStartRules.NeedsEitr(streamStart, cost) && !MagiaEnergy.Have(p, cost))
            {
                if (MagiaEnergy.Cap(p) < cost) Msg($"Za mało Eitru (potrzeba {cost:0}, najwyżej {MagiaEnergy.Cap(p):0})", true);
                else Msg($"Za mało Eitru (potrzeba {cost:0}, masz {MagiaEnergy.Peek(p):0})", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The charge parameter carries the session's _area. The cast point, the cost and the
        /// radius are recomputed from the rune as equipped at release.
        /// </summary>
        private bool TryCast(Player p, float charge)
        {
            var it = GetEquippedRune(p);
            if (it == null) return false;
            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(it);
            int level = RuneOfHealingPlugin.ClampLevel(it.m_quality);

            if (!CheckCanCast(p, level)) return false;

            // A negative affordable value aborts the cast. Otherwise the size is clamped, for
            // example a size of 0.9 with 0.6 affordable casts at 0.6.
            float affordable = AffordableCharge(p, level);
            if (affordable < 0f) return false;
            charge = Mathf.Min(Mathf.Clamp01(charge), affordable);
            if (MagiaCastFlow.BerkanoOn)
            {
                // Under the flow, PartialCharge can shrink the size to what _castE covers. A
                // negative result means even the smallest circle is not covered.
                charge = CastFlowRules.PartialCharge(_castE, charge,
                    cc => RuneOfHealingPlugin.EitrCostFor(level, cc), 1f);
                if (charge < 0f)
                {
                    Msg("Za mało przepływu na krąg", true);
                    return false;
                }
            }
            // This cost is the unscaled EitrCostFor value. It sets both the payment and the
            // starting pool.
            float cost = RuneOfHealingPlugin.EitrCostFor(level, charge);
            if (MagiaCastFlow.BerkanoOn && !CastFlowRules.Enough(_castE, cost))
            {
                MagiaDiag.Info("rzut.Berkano", "Berkano: krąg nie powstał, zebrano "
                    + _castE.ToString("0.##") + " z " + cost.ToString("0.##") + " Y");
                return false;
            }

            float radius = RadiusFor(level, charge);
            Vector3 point = GetCastPoint(p, level);
            try
            {
                // When TryLay returns true, no HealZone is spawned here, but the cast still goes
                // on to payment, cooldown and stats.
                if (MagiaObjSpell.TryLay(MagiaRuniczna.MagiaRuneId.Berkano)) { }
                else if (!HealZone.Spawn(point, radius,
                    MagiaStartPool.Start(MagiaDesignConstants.InitialPoolFromCastCost(cost),
                        _castE, MagiaCastFlow.BerkanoOn), level)) return false;
            }
            catch (Exception e)
            {
                MagiaLog.Once(RuneOfHealingPlugin.Log, "berkano.caster", "Błąd przy rzucaniu: " + e,
                    BepInEx.Logging.LogLevel.Error);
                Msg("Berkano zawiódł");
                return false;
            }

            // Payment happens only after the circle exists, so a failed spawn costs nothing. Under
            // the flow, the Eitr was already gathered into _castE.
            if (cost > 0f && !MagiaCastFlow.BerkanoOn)
                MagiaEnergy.Pay(p, cost, EnergyUse.Cast); // dopiero po powstaniu Kręgu
            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(GetEquippedRune(p));
            _lastCastTime = Time.time;
            // The cooldown for this cast is stored with its start time. A negative setting counts
            // as zero.
            _lastCooldown = Mathf.Max(0f, RuneOfHealingPlugin.CooldownFor(level));
            Msg($"Berkano · krąg {radius:0.#} m · pula {MagiaStartPool.Start(MagiaDesignConstants.InitialPoolFromCastCost(cost), _castE, MagiaCastFlow.BerkanoOn):0} eitr");
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Berkano);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Berkano, cost);
            return true;
        }

        // Podpowiedź czasu — ta sama dla wszystkich runek.
        internal static string FormatDuration(float seconds) { return MagiaRuniczna.MagiaCasterKit.Duration(seconds); }

        // --- celowanie ---

        private static bool TryAim(Player p, int level, out RaycastHit hit, out bool inRange, out float camDist)
        {
            // The out values are set first so every early return leaves them defined.
            hit = default;
            inRange = false;
            camDist = 0f;
            if (s_rayMask == 0)
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            GameCamera cam = GameCamera.instance;
            float maxRange = Mathf.Max(0f, RuneOfHealingPlugin.RangeFor(level));
            if (cam == null || maxRange <= 0f) return false;

            Transform t = cam.transform;
            Vector3 playerPos = p.transform.position;
            // Ray length covers the camera-to-player offset plus 1.5 times the range and 2 m. For
            // example, with the camera 4 m away and range 20, the ray is 4 + 30 + 2 = 36 m.
            float reach = Vector3.Distance(t.position, playerPos) + maxRange * 1.5f + 2f;
            if (!Physics.Raycast(t.position, t.forward, out hit, reach, s_rayMask, QueryTriggerInteraction.Ignore))
                return false;

            camDist = hit.distance;
            // A hit counts as in range within range + 0.5 m of the player. Hits out of range still
            // return true so the marker can show them as out of range.
            inRange = Vector3.Distance(hit.point, playerPos) <= maxRange + 0.5f;
            return true;
        }

        private void UpdateMarker(Player p, int level, float radius)
        {
            if (!RuneOfHealingPlugin.ShowAimMarker.Value) { _marker.Hide(); return; }
            if (TryAim(p, level, out var hit, out bool inRange, out float camDist))
                _marker.Show(hit.point, hit.normal, radius, inRange, camDist);
            else _marker.Hide();
        }

        /// <summary>
        /// Falls back to the player's feet when the ray misses or lands out of range.
        /// </summary>
        private static Vector3 GetCastPoint(Player p, int level)
        {
            Vector3 fallback = p.transform.position;
            return TryAim(p, level, out var hit, out bool inRange, out _) && inRange ? hit.point : fallback;
        }

        /// <summary>
        /// need is the unscaled cost for the current size. GrantPool adds flow Eitr toward it, and
        /// _charge becomes the ratio gathered.
        /// </summary>
        private void AdvanceCastFlow(Player p)
        {
            if (!MagiaCastFlow.BerkanoOn) return;
            float need = RuneOfHealingPlugin.EitrCostFor(_chargeLevel, _area);
            float cap = float.MaxValue;
            float got = MagiaCastFlow.GrantPool("Berkano", _castE, need, cap);
            if (got > 0f) _castE = CastFlowRules.Add(_castE, got);
            _charge = CastFlowRules.Progress(_castE, need);
            _poolText = MagiaCastFlow.PoolText(_castE, need, cap);
            _capped = false;
        }

        // --- energia ---

        private static float EitrRate { get { return Mathf.Max(0f, MagiaEnergy.Rate()); } }
        /// <summary>
        /// The base cost is multiplied by the energy rate. For example, a cost of 40 at rate 0.5
        /// gives 20, and rate 0 makes casting free.
        /// </summary>
        private static float RealCost(int level, float charge) { return RuneOfHealingPlugin.EitrCostFor(level, charge) * EitrRate; }

        /// <summary>
        /// The largest size the player can pay for. It is 1 under the flow or at zero rate;
        /// otherwise MagiaEnergy.Afford works it out from the base and per-charge costs and may
        /// return a negative value.
        /// </summary>
        private static float AffordableCharge(Player p, int level)
        {
            if (MagiaCastFlow.BerkanoOn) return 1f; // Rzucenie Eitr w sesji
            if (EitrRate <= 0f) return 1f;
            return MagiaEnergy.Afford(p, RuneOfHealingPlugin.EitrBaseFor(level), RuneOfHealingPlugin.EitrChargeFor(level));
        }

        /// <summary>
        /// The minimum of 0.1 s avoids division by zero. For example, with ChargeTime 2 s and a
        /// 0.02 s frame, the charge rises by 0.01 per frame until it reaches 1 or the affordable
        /// limit.
        /// </summary>
        private void AdvanceCharge(Player p)
        {
            float require = Mathf.Max(0.1f, RuneOfHealingPlugin.ChargeTime.Value);
            float want = Mathf.Min(1f, _charge + Time.deltaTime / require);
            float affordable = AffordableCharge(p, _chargeLevel);
            if (affordable < 0f) affordable = 0f;
            _capped = want > affordable + 0.0001f;
            _charge = Mathf.Min(want, affordable);
        }

        /// <summary>
        /// Each notch moves the size by step. For example, 0.3 plus one notch of 0.1 gives 0.4,
        /// clamped to [0, affordable]. _capped is set only when the clamp hits a limit below full
        /// size.
        /// </summary>
        private void ApplyWheelSize(Player p)
        {
            if (RuneOfHealingPlugin.WheelSizesCircle == null || !RuneOfHealingPlugin.WheelSizesCircle.Value) return;
            int notch = BerkanoWheelBlock.ReadNotch();
            if (notch == 0) return;
            float step = RuneOfHealingPlugin.WheelSizeStep != null ? RuneOfHealingPlugin.WheelSizeStep.Value : 0.1f;
            float maxCharge = AffordableCharge(p, _chargeLevel);
            if (maxCharge < 0f) maxCharge = 0f;

            float before = _area;
            float after = Mathf.Clamp(before + notch * step, 0f, maxCharge);
            _capped = after >= maxCharge - 0.0001f && maxCharge < 0.999f;
            _area = after;
        }

        // Promień przez MagiaHandLimits.
        private static float RadiusFor(int level, float charge)
        {
            return MagiaRuniczna.MagiaHandLimits.Radius(MagiaRuniczna.MagiaRuneId.Berkano, level,
                RuneOfHealingPlugin.RadiusForCharge(level, charge));
        }

        /// <summary>
        /// A lighter end than StopCharging. It keeps the charge UI and marker so the caller can
        /// play the Cast or Cancel animation, and it keeps _castE for TryCast.
        /// </summary>
        private void EndChargeSession()
        {
            if (_charging) MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            MagiaCastFlow.Release("Berkano");
            BerkanoStream.Hide();
            MagiaPlaceRing.Hide("Berkano");
        }

        /// <summary>
        /// The ring is drawn at any ray hit, even out of range, sized to the radius.
        /// </summary>
        private void ShowPlaceRing(Player p, int level, float radius, string key, Color color)
        {
            if (TryAim(p, level, out var hit, out _, out _))
                MagiaPlaceRing.Show(key, hit.point, radius, color);
            else
                MagiaPlaceRing.Hide(key);
        }

        private AudioSource _hum;

        // Jeden ciągły dźwięk, żeby ładowanie nie było zalewem cykających kliknięć.
        private void UpdateChargeHum()
        {
            // Volume scales with progress. For example, a charge of 0.5 gives 0.28 * Volume *
            // (0.55 + 0.225). While pouring, progress is the poured Eitr over the full-radius
            // pool, with the divisor at least 1.
            float target = (_charging || _wasSaturating)
                ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * (_charging ? _charge
                    : _saturating != null ? Mathf.Clamp01(_saturating.PouredEitr / Mathf.Max(1f, RuneOfHealingPlugin.PoolForFullRadius(_saturating.Level))) : 0f))
                : 0f;

            if (_hum == null)
            {
                // The audio source is created only once it is needed and a scene exists.
                if (target <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, false, 1f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }

            // Volume moves by at most deltaTime / 0.25 per frame while active and deltaTime / 0.15
            // while fading.
            _hum.volume = Mathf.MoveTowards(_hum.volume, target, Time.deltaTime / ((_charging || _wasSaturating) ? 0.25f : 0.15f));
            // Pitch runs from 0.8 at no progress to 1.25 at full progress.
            _hum.pitch = 0.8f + 0.45f * Mathf.Clamp01(_charging ? _charge
                : _saturating != null ? Mathf.Clamp01(_saturating.PouredEitr / Mathf.Max(1f, RuneOfHealingPlugin.PoolForFullRadius(_saturating.Level))) : 0f);

            // Playback starts above a small volume threshold and stops once faded below it.
            if (_hum.volume > 0.0005f)
            {
                if (!_hum.isPlaying && _hum.clip != null) _hum.Play();
            }
            else if (_hum.isPlaying)
                _hum.Stop();
        }

        /// <summary>
        /// Set while the dispel hint is up for a circle the player may dispel.
        /// </summary>
        internal static bool s_hintShown;
        /// <summary>
        /// Set after a dispel, or while block is held with the hint up. It stays on until block is
        /// released, so that press does not also count as a block.
        /// </summary>
        internal static bool s_swallowRmb;
        internal static bool SuppressBlock => s_hintShown || s_swallowRmb;


        /// <summary>
        /// True only for the local player, when aiming at a pourable Berkano circle while Use is
        /// held.
        /// </summary>
        internal static bool WouldConsumeUse(Player p)
        {
            if (p == null) return false;
            if (p != Player.m_localPlayer) return false;
            return FindSaturateTarget(p) != null && UseHeld();
        }

        // --- kręgi w zasięgu wzroku ---

        private static bool AimedOwn(RuneCircleCore.CircleKind kind)
        {
            try
            {
                if (!MagiaBookAccess.InHandForInput(Player.m_localPlayer)) return false;
                return CircleAimHover.TryGetAimedCircle(out var aimedKind, out int _, out Vector3 _) && aimedKind == kind;
            }
            catch (Exception e)
            {
                MagiaLog.Site("RuneCaster.L191", e);
                return false;
            }
        }

        /// <summary>
        /// Finds the aimed circle by instance id with a linear scan of HealZone.s_all. It nudges
        /// the first match by the wheel notch.
        /// </summary>
        private static void NudgeStanding(RuneCircleCore.CircleKind kind)
        {
            if (!CircleAimHover.TryGetAimedCircle(out var aimedKind, out int id, out Vector3 _)) return;
            if (aimedKind != kind) return;
            int notch = BerkanoWheelBlock.ReadNotch();
            if (notch == 0) return;
            for (int i = 0; i < HealZone.s_all.Count; i++)
            {
                HealZone zone = HealZone.s_all[i];
                if (zone != null && zone.GetInstanceID() == id)
                {
                    zone.TryNudgeRadius(notch);
                    return;
                }
            }
        }

        /// <summary>
        /// Draws the boundary ring of the hovered circle. While pouring it leaves the hint text to
        /// UpdateSaturate. The dispel hint is appended when it is up, and the hint's priority is
        /// the player's distance to the circle center.
        /// </summary>
        private void UpdateHoverBoundary(bool canShow)
        {
            HealZone zone = canShow && RuneOfHealingPlugin.ShowBoundaryOnHover.Value ? FindHoveredZone(_hoverZone) : null;
            _hoverZone = zone;
            if (zone != null)
            {
                _hoverRing.Show(zone.Center, zone.Radius,
                    RuneCircleCore.BoundaryAlpha(RuneOfHealingPlugin.BoundaryAlpha.Value, 1f, 1f),
                    RuneCircleCore.BoundaryWidth(RuneOfHealingPlugin.BoundaryWidth.Value),
                    RuneVisual.RingColor, false);
                if (_wasSaturating) return;
                string text = RuneCircleCore.FormatIdlePour("Berkano", "#70C890", zone.PouredEitr, zone.Radius);
                if (s_hintShown) _hint.SetText(text + "  ·  " + RuneCircleCore.DispelHintNamed("Berkano"));
                else _hint.SetText(text);
                try { _hint.SetPriority(Vector3.Distance(Player.m_localPlayer.transform.position, zone.Center)); }
                catch (Exception e) { MagiaLog.Site("RuneCaster.UpdateHoverBoundary#1", e); }
                _hint.Set(true);
            }
            else
            {
                _hoverRing.Hide();
                // The hint is hidden only when neither pouring nor the dispel hint still needs it.
                if (!_wasSaturating && !s_hintShown) _hint.Set(false);
            }
        }

        /// <summary>
        /// Only active circles that are not dispelling match the aimed instance id.
        /// </summary>
        private static HealZone FindHoveredZone(HealZone current)
        {
            if (HealZone.s_all.Count == 0) return null;
            if (!CircleAimHover.TryGetAimedCircle(out var kind, out int id, out Vector3 _)) return null;
            if (kind != RuneCircleCore.CircleKind.Berkano) return null;
            foreach (HealZone zone in HealZone.s_all)
            {
                if (zone != null && zone.IsActive && !zone.IsDispelling && zone.GetInstanceID() == id)
                    return zone;
            }
            return null;
        }

        private static GameObject HoverObject(Player p)
        {
            try
            {
                // Player.m_hovering is read through a Harmony field accessor built once. Errors
                // return null.
                if (s_hovering == null)
                    s_hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                return s_hovering.Invoke(p);
            }
            catch (Exception e)
            {
                MagiaLog.Site("RuneCaster.L383", e);
                return null;
            }
        }

        /// <summary>
        /// Unlike FindHoveredZone, this does not require IsActive, only that the circle is not
        /// dispelling.
        /// </summary>
        private static HealZone FindSaturateTarget(Player p)
        {
            if (p == null || HealZone.s_all.Count == 0) return null;
            if (!MagiaCirclePour.TryGetPourable(p, out var kind, out int id)) return null;
            if (kind != RuneCircleCore.CircleKind.Berkano) return null;
            foreach (HealZone zone in HealZone.s_all)
            {
                if (zone != null && !zone.IsDispelling && zone.GetInstanceID() == id)
                    return zone;
            }
            return null;
        }

        // --- wlewanie Eitru w istniejący krąg ---

        private void UpdateSaturate(Player p, bool canAct)
        {
            try
            {
                // Releasing Use frees a hover lock left from an earlier pour.
                if (!UseHeld()) CircleAimHover.UnlockHoverIfKind(RuneCircleCore.CircleKind.Berkano);
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.UpdateSaturate#1", e); }

            // The previous frame's flag is kept so the pour UI is hidden once when pouring stops.
            bool wasSaturating = _wasSaturating;
            _wasSaturating = false;
            _saturating = null;

            if (!canAct)
            {
                if (wasSaturating) _ui.HideImmediate();
                try { CircleAimHover.UnlockHoverIfKind(RuneCircleCore.CircleKind.Berkano); }
                catch (Exception e) { MagiaLog.Site("RuneCaster.UpdateSaturate#2", e); }
                return;
            }

            HealZone zone = FindSaturateTarget(p);
            if (zone == null)
            {
                if (wasSaturating) _ui.HideImmediate();
                try { CircleAimHover.UnlockHoverIfKind(RuneCircleCore.CircleKind.Berkano); }
                catch (Exception e) { MagiaLog.Site("RuneCaster.UpdateSaturate#3", e); }
                return;
            }

            if (!UseHeld())
            {
                if (wasSaturating) _ui.HideImmediate();
                try { CircleAimHover.UnlockHoverIfKind(RuneCircleCore.CircleKind.Berkano); }
                catch (Exception e) { MagiaLog.Site("RuneCaster.UpdateSaturate#4", e); }
                // Aiming without Use shows the circle's idle pour text.
                _hint.SetText(RuneCircleCore.FormatIdlePour("Berkano", "#70C890", zone.PouredEitr, zone.Radius));
                _hint.Set(true);
                return;
            }

            _saturating = zone;
            _wasSaturating = true;
            try { CircleAimHover.LockHover(RuneCircleCore.CircleKind.Berkano, zone.GetInstanceID()); }
            catch (Exception e) { MagiaLog.Site("RuneCaster.UpdateSaturate#5", e); }

            // For example, perSec 10 at rate 0.5 with a 0.02 s frame bills 0.1. Under the flow,
            // the grant replaces billing and the bill becomes 0.
            float perSec = Mathf.Max(0f, RuneOfHealingPlugin.SaturateEitrPerSec.Value);
            float bill = perSec * EitrRate * Time.deltaTime;
            float granted = 0f;
            bool flowOn = MagiaEnergy.FlowOn;
            if (flowOn)
            {
                granted = MagiaEnergy.FlowGrant("wlew:Berkano", perSec * Time.deltaTime);
                bill = 0f;
            }

            // If the player cannot pay, the pour stops, the UI is hidden and the hover lock is
            // released.
            if (bill > 0.0001f && !MagiaEnergy.Have(p, bill))
            {
                Msg("Za mało Eitru", true);
                _hint.Set(false);
                _ui.HideImmediate();
                try { CircleAimHover.UnlockHover(zone.GetInstanceID()); }
                catch (Exception e) { MagiaLog.Site("RuneCaster.UpdateSaturate#6", e); }
                return;
            }

            // The amount added to the circle is the flow grant, or perSec * deltaTime when billed.
            // Pay and the stats receive that poured amount.
            float poured = flowOn ? granted : perSec * Time.deltaTime;
            if (bill > 0.0001f)
            {
                MagiaEnergy.Pay(p, poured, EnergyUse.Pour);
                MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Berkano, poured);
            }
            MagiaPourFx.Local(zone.transform, poured, 3);

            float total = zone.PouredEitr + poured;
            // The circle is updated only for a real increase. The paid part is the poured amount
            // when billed and 0 when it came from the flow.
            if (total > zone.PouredEitr + 0.0001f)
                zone.SetPouredPaid(total, bill > 0.0001f ? poured : 0f);

            float radius = zone.Radius;
            float fullPool = RuneOfHealingPlugin.PoolForFullRadius(zone.Level);
            // The displayed rate is the free flow when the flow is on, else the billed rate per
            // second.
            float rate = flowOn ? MagiaEnergy.FlowFree : perSec * EitrRate;
            _hint.SetText(RuneCircleCore.FormatPourLive("Berkano", "#70C890", total, 0f, rate));
            _hint.Set(true);

            if (RuneOfHealingPlugin.ShowChargeBar.Value)
            {
                if (!_ui.IsVisible) _ui.Begin();
                // Bar fill is the total over the full-radius pool. For example, 150 poured of 300
                // shows 0.5.
                _ui.SetPour(Mathf.Clamp01(total / Mathf.Max(1f, fullPool)), total, radius, radius, rate);
                return;
            }
            _ui.HideImmediate();
        }

        // --- rozpraszanie własnego kręgu ---

        private void ResetDispel()
        {
            s_hintShown = false;
            s_swallowRmb = false;
            _hint.HideImmediate();
        }

        /// <summary>
        /// Dispel is skipped while pouring. If block was already held before the hint could appear,
        /// the hint stays off, so an old press does not start a dispel. MagiaDispelHold.Ready
        /// decides when the hold completes for this circle id.
        /// </summary>
        private void UpdateDispel(Player p, bool canAct)
        {
            if (_wasSaturating) return;

            bool blockHeld = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            bool blockDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            if (s_swallowRmb && !blockHeld) s_swallowRmb = false;

            HealZone zone = canAct ? FindNearbyZone(p) : null;
            long playerId = p.GetPlayerID();
            if (zone == null || !zone.CanBeDispelledBy(playerId)) s_hintShown = false;
            else if (!s_hintShown && blockHeld && !blockDown) s_hintShown = false;
            else s_hintShown = true;

            int zoneId = zone != null ? zone.GetInstanceID() : 0;
            if (MagiaDispelHold.Ready("Berkano", zoneId, s_hintShown, blockHeld, null))
            {
                zone.RequestDispel(playerId);
                // After the dispel request, block input stays swallowed until the button is
                // released.
                s_swallowRmb = true;
                s_hintShown = false;
                _hint.HideImmediate();
                try
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, RuneCircleCore.DispelMessage);
                }
                catch (Exception e)
                {
                    MagiaLog.Site("RuneCaster.L503", e);
                    Msg(RuneCircleCore.DispelMessage);
                }
                return;
            }

            // Holding block with the hint up already swallows it, so the shield does not rise
            // during the hold.
            if (s_hintShown && blockHeld) s_swallowRmb = true;

            if (s_hintShown && !_wasSaturating)
            {
                // When the aimed circle is known, its pour text joins the dispel hint, ranked by
                // distance.
                HealZone hovered = FindHoveredZone(null);
                if (hovered != null)
                {
                    string text = RuneCircleCore.FormatIdlePour("Berkano", "#70C890", hovered.PouredEitr, hovered.Radius);
                    _hint.SetText(text + "  ·  " + RuneCircleCore.DispelHintNamed("Berkano"));
                    try { _hint.SetPriority(Vector3.Distance(p.transform.position, hovered.Center)); }
                    catch (Exception e) { MagiaLog.Site("RuneCaster.UpdateDispel#1", e); }
                    _hint.Set(true);
                    return;
                }
                _hint.SetText(RuneCircleCore.DispelHintNamed("Berkano"));
                _hint.Set(true);
            }
        }

        /// <summary>
        /// Uses the same lookup as FindSaturateTarget: the pourable circle's id, if it is a Berkano
        /// circle that is not dispelling.
        /// </summary>
        private static HealZone FindNearbyZone(Player p)
        {
            if (p == null || HealZone.s_all.Count == 0) return null;
            if (!MagiaCirclePour.TryGetPourable(p, out var kind, out int id)) return null;
            if (kind != RuneCircleCore.CircleKind.Berkano) return null;
            foreach (HealZone zone in HealZone.s_all)
            {
                if (zone != null && !zone.IsDispelling && zone.GetInstanceID() == id)
                    return zone;
            }
            return null;
        }

        // --- sprawdzanie danych wejściowych i tego, co mamy przy sobie ---

        private static bool UseHeld() { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"); }

        private static bool PlayerTakesInput(Player p)
        {
            // MagiaCasterKit decides whether the player currently takes input.
            return MagiaRuniczna.MagiaCasterKit.TakesInput(p);
        }

        internal static ItemDrop.ItemData GetEquippedRune(Player p)
        {
            // Returns the equipped item that RuneOfHealingPlugin.IsRune accepts, via
            // MagiaCasterKit.
            return MagiaRuniczna.MagiaCasterKit.Equipped(p, RuneOfHealingPlugin.IsRune);
        }

        // Używane przez wskazywanie runy, żeby wiedzieć, o czym jest runa w dłoni.
        internal static bool IsRuneEquipped(Player p)
        {
            return GetEquippedRune(p) != null;
        }

        /// <summary>
        /// For example, a cast at time 100 with a 5 s cooldown leaves 2 s at time 103 and 0 from
        /// time 105 onward.
        /// </summary>
        private float CooldownRemaining()
        {
            return Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);
        }

        /// <summary>
        /// Throttled calls are dropped within 0.75 s of any earlier message. Every shown message
        /// resets that timer and is also logged as a diagnostic keyed by its text.
        /// </summary>
        private void Msg(string text, bool throttle = false)
        {
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
            MagiaDiag.Info("msg." + text, "RuneOfHealing: " + text);
        }
    }
}
