/*
 * Runs the local player's light rune each frame: while the rune is equipped, a press of attack
 * starts a charge session, and releasing it fires a bolt, keeps a carried light, or, if Use was
 * pressed during the charge, places a circle at the aimed point. Update calls Tick, then ticks the
 * sound and UI helpers, and last publishes whether the scroll wheel is claimed through
 * ConsumesScrollWheel and MagiaScrollLatch. Before charging is considered, Tick gives the frame to
 * the Q+block reduction hold (Modifiers627) or to pouring energy into an aimed light
 * (UpdatePour628); otherwise it runs crosshair dispel and the hover ring. Session state
 * (_charging, _placeCircle, _charge, _area, _satE, _castE, the preview light) is cleared by
 * StopCharging on interruption and by EndChargeSession on a normal release or cancel. The static
 * flags s_hintShown and s_swallowRmb feed SuppressBlock, so outside code can see when block input
 * is being used for dispelling.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RuneOfLight
{
    /// <summary>
    /// Runa Sowilo (Światła): LPM ładuje pocisk światła, puszczenie wystrzeliwuje go
    /// albo daje niesione światło. E w trakcie ładowania zmienia je na krąg (8 min).
    /// </summary>
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Starts far in the past so CooldownRemaining is 0 before the first cast: -9999 + 0 -
        /// Time.time is negative, and Max clamps it to 0.
        /// </summary>
        private float _lastCastTime = -9999f;
        /// <summary>
        /// Starts far in the past so the first throttled message always passes the 0.75 s check in
        /// Msg.
        /// </summary>
        private float _lastMsgTime  = -9999f;

        /// <summary>
        /// Charge dial, aim marker, hint text and hover ring are owned here and ticked once per
        /// frame from Update; _hint also carries the reduction and pour texts, not only dispel.
        /// </summary>
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        private readonly AimMarker _marker = new AimMarker();
        private readonly global::MagiaRuniczna.DispelHintUI _hint = new global::MagiaRuniczna.DispelHintUI("RuneOfLight");
        private readonly SurfaceRing _hoverRing = new SurfaceRing("HoverBoundary");

        /// <summary>
        /// _charging is true from the attack press until release, cancel or interruption; _capped
        /// marks that the linear charge has run past what the player can afford and is shown in the
        /// dial.
        /// </summary>
        private bool _charging, _capped;
        /// <summary>
        /// False means shot mode; the first Use press during a charge sets it, and it stays set
        /// until the session ends.
        /// </summary>
        private bool _placeCircle;
        /// <summary>
        /// Circle charge in 0..1; in cast-flow mode AdvanceCastFlow overwrites it with the area the
        /// collected flow allows.
        /// </summary>
        private float _area;
        /// <summary>
        /// Shot charge in 0..1; in circle cast-flow mode it instead holds the progress of _castE
        /// toward the full circle cost, which feeds the pay-progress display.
        /// </summary>
        private float _charge;
        /// <summary>
        /// Level captured at the press, so the cost and radius used during one session do not
        /// change mid-charge.
        /// </summary>
        private int   _chargeLevel;
        /// <summary>
        /// Attack state of the previous frame; Tick compares against it to find the press edge that
        /// starts a charge.
        /// </summary>
        private bool  _prevHeld;
        /// <summary>
        /// Cooldown fixed at the moment of the last circle cast; CooldownRemaining measures against
        /// it.
        /// </summary>
        private float _lastCooldown;
        /// <summary>
        /// _satE is energy gathered during a saturation charge; _satHoldAt is the time it was last
        /// reset, giving AdvanceSat and Preview627 a 0.2 s grace period after each reset.
        /// </summary>
        private float _satE, _satHoldAt;

        /// <summary>
        /// Built lazily in TryAim; 0 means the mask has not been built yet.
        /// </summary>
        private static int s_rayMask;
        /// <summary>
        /// The light under the crosshair from the last UpdateHoverBoundary; it drives size nudging
        /// and whether the wheel is claimed when not charging.
        /// </summary>
        private RuneLight _hoverLight;
        /// <summary>
        /// Flow collected for the circle; StopCharging zeroes it but EndChargeSession keeps it, so
        /// TryCast can still read it after the session ends on release.
        /// </summary>
        private float _castE;
        /// <summary>
        /// Progress label built by AdvanceCastFlow and shown as the circle's pay text.
        /// </summary>
        private string _lifeText;

        /// <summary>
        /// Offset of a placed circle along the surface normal; the wheel moves it in 0.25 steps
        /// within 0.05..4, e.g. 0.6 plus three notches gives 1.35.
        /// </summary>
        private float _placeHeight = 0.6f;
        private const float PlaceHeightMin = 0.05f;
        private const float PlaceHeightMax = 4.00f;
        private const float PlaceHeightStep = 0.25f;

        /// <summary>
        /// True while a circle is being placed or a hovered light is being resized; the final value
        /// each frame is written at the end of Update.
        /// </summary>
        internal static bool ConsumesScrollWheel;

        /// <summary>
        /// s_hintShown is true while the dispel hint is up; s_swallowRmb stays true from a
        /// dispel-related block press until block is released; together they form SuppressBlock.
        /// </summary>
        internal static bool s_hintShown, s_swallowRmb;

        /// <summary>
        /// Looping charge sound, created on first need by UpdateChargeHum.
        /// </summary>
        private AudioSource _hum;

        /// <summary>
        /// _keep627 is updated by Sowilo627Rules.Resolve through ref and decides at release whether
        /// the light is kept as a carried light; _extended627 is set by Q during a charge;
        /// _reductionHeld627 marks an active reduction hold.
        /// </summary>
        private bool _keep627, _extended627, _reductionHeld627;
        /// <summary>
        /// Compared with MagiaBookCastGate.Epoch every Tick; any change cancels the current charge.
        /// </summary>
        private int _bookCancelEpoch;
        /// <summary>
        /// Preview light shown while charging a shot; on a keep release it is handed over and
        /// finalized instead of removed.
        /// </summary>
        private RuneLight _preview627;
        /// <summary>
        /// Earliest time Preview627 may refresh the preview again.
        /// </summary>
        private float _previewAt627;
        /// <summary>
        /// _reductionAt628 is the time of the next reduction pulse (-1 fires at once);
        /// _reductionStarted628 is when the current hold began and sets its strength.
        /// </summary>
        private float _reductionAt628, _reductionStarted628;

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, showing its message: hand
        /// light limit, spell charges (only for a shot past the start), cooldown (only for a
        /// circle), then Eitr for a charge of 0. At the press of a shot, start is true, so only the
        /// limit and the minimum cost are checked.
        /// </summary>
        private bool CheckCanCast(Player p, int level, bool shot = false, bool start = false)
        {
            if (!RuneLight.CanCreateHand628(p.GetPlayerID()))
            {
                Msg("Sowilo: limit kul (" + RuneLight.HandLimit628 + "). Zgaś jedną albo poczekaj, aż wygaśnie.", true);
                return false;
            }
            string ch;
            // Charges are not checked at the press or for a circle; the out text is shown only
            // when it is not null.
            if (shot && !start && !MagiaRuniczna.MagiaCharges.CanSpend("Sowilo", out ch))
            {
                if (ch != null) Msg(ch, true);
                return false;
            }
            // Shots ignore the cooldown, and only circle casts set it in TryCast.
            float r = shot ? 0f : CooldownRemaining();
            if (r > 0f)
            {
                Msg(string.Format("Runa Światła odnawia się: {0:0.0} s", r), true);
                return false;
            }
            // The cost is taken at charge 0, so this checks the minimum price; saturation shots
            // and cast-flow circles cost nothing from the pool here.
            float cost = shot
                ? (MagiaRuniczna.MagiaEnergy.SatSowiloOn ? 0f : ShotReal(level, 0f))
                : RealCost(level, 0f);
            if (!shot && MagiaRuniczna.MagiaCastFlow.SowiloOn) cost = 0f;
            if (cost > 0f && !MagiaRuniczna.MagiaEnergy.Have(p, cost))
            {
                // The message tells apart a pool whose cap is below the cost, so the player could
                // never afford it, from a pool that is only low at the moment.
                if (MagiaRuniczna.MagiaEnergy.Cap(p) < cost)
                    Msg(string.Format("Za mało Eitru – potrzeba {0:0} (najwyżej {1:0}). Zjedz potrawę dającą Eitr.",
                        cost, MagiaRuniczna.MagiaEnergy.Cap(p)), throttle: true);
                else
                    Msg(string.Format("Za mało Eitru – potrzeba {0:0} (masz {1:0}).",
                        cost, MagiaRuniczna.MagiaEnergy.Peek(p)), throttle: true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Places a circle with the given area charge: level from the equipped rune, CheckCanCast
        /// for a circle, clamping to what is affordable, cast-flow limits, spawning, and only then
        /// payment, stats and cooldown. Returns false without paying on any failure.
        /// </summary>
        private bool TryCast(Player p, float charge)
        {
            ItemDrop.ItemData item = GetEquippedRune(p);
            if (item == null) return false;
            int level = RuneOfLightPlugin.ClampLevel(item.m_quality);

            if (!CheckCanCast(p, level)) return false;
            // AffordableCharge returns -1 when even a charge of 0 is unaffordable.
            float max = AffordableCharge(p, level);
            if (max < 0f) return false;
            charge = Mathf.Min(Mathf.Clamp01(charge), max);

            // In cast-flow mode the collected _castE further limits the charge through CircleArea
            // against the full-circle cost, and a negative result means too little flow for any
            // circle.
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn)
            {
                float maxArea = MagiaRuniczna.CastFlowRules.CircleArea(_castE, RuneOfLightPlugin.EitrCostFor(level, 1f));
                if (maxArea < 0f) { Msg("Za mało przepływu na krąg", true); return false; }
                charge = Mathf.Min(charge, maxArea);
            }
            float cost = RuneOfLightPlugin.EitrCostFor(level, charge);
            // In cast-flow mode the cost is linear in charge, e.g. full cost 40 at charge 0.5
            // gives 20; Enough then tests _castE against it, and on success the cost is zeroed
            // because the circle is paid from the collected flow rather than the Eitr pool.
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn) cost = RuneOfLightPlugin.EitrCostFor(level, 1f) * charge;
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn && !MagiaRuniczna.CastFlowRules.Enough(_castE, cost))
            {
                MagiaRuniczna.MagiaDiag.Info("rzut.Sowilo", "Sowilo: krąg nie powstał, zebrano " + _castE.ToString("0.##") +
                    " z " + cost.ToString("0.##") + " Y");
                return false;
            }
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn) cost = 0f;

            float radius = RadiusFor(level, charge);
            // Base life of 480 s, scaled by the belt's TtlScale.
            float duration = 480f;  // 8 min
            duration *= MagiaRuniczna.MagiaBeltSowilo.TtlScale();

            // The aimed surface point raised by _placeHeight, or a point above the player when the
            // aim misses or is out of range.
            Vector3 point = GetCastPoint(p, level, _placeHeight);

            try
            {
                // TryLay is tried first; Spawn627 runs only when it returns false, and a null from
                // Spawn627 fails the cast.
                if (!MagiaRuniczna.MagiaObjSpell.TryLay(MagiaRuniczna.MagiaRuneId.Light)
                    && RuneLight.Spawn627(point, radius, duration, level, false, true, false) == null)
                    return false;
            }
            catch (Exception ex)
            {
                // Logging once keeps a repeating failure from flooding the log; payment has not
                // happened yet on this path.
                MagiaRuniczna.MagiaLog.Once(RuneOfLightPlugin.Log, "light.caster",
                    "Błąd przy rzucaniu: " + ex, BepInEx.Logging.LogLevel.Error);
                Msg("Runa Światła zawiodła (szczegóły w LogOutput.log).");
                return false;
            }

            // Eitr is charged only after a successful spawn, and never in cast-flow mode since
            // cost is 0 there.
            if (cost > 0f) MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);

            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Light);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Light, cost);
            MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Light, 1f);
            _lastCastTime = Time.time;
            // Cooldown is non-negative and passed through CapCooldown before CooldownRemaining
            // uses it.
            _lastCooldown = MagiaRuniczna.MagiaBookItem.CapCooldown(Mathf.Max(0f, RuneOfLightPlugin.CooldownFor(level)));
            // The message shows the collected flow in cast-flow mode, otherwise the pool cost
            // multiplied by EitrRate.
            string pay = MagiaRuniczna.MagiaCastFlow.SowiloOn ? _castE.ToString("0.#") + " Y" : (cost * EitrRate).ToString("0.#") + " eitru";
            Msg("Sowilo — krąg: " + radius.ToString("0.#") + " m, 8 min, " + pay);
            return true;
        }

        internal static string FormatDuration(float seconds) => MagiaRuniczna.MagiaCasterKit.Duration(seconds);

        // Celowanie po celowniku kamery; marker można wyłączyć.
        private static bool TryAim(Player p, int level,
                                   out RaycastHit hit, out bool inRange, out float camDist)
        {
            // Every out value is set first, so all return paths leave them defined.
            hit = default;
            inRange = false;
            camDist = 0f;

            // Layer masks are built once and cached in the static field.
            if (s_rayMask == 0)
            {
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            }

            GameCamera gameCamera = GameCamera.instance;
            float range = Mathf.Max(0f, RuneOfLightPlugin.RangeFor(level));
            // With no camera or a range of 0 there is no aim, and callers fall back (GetCastPoint)
            // or hide the marker.
            if (gameCamera == null || range <= 0f) return false;

            Transform cam = gameCamera.transform;
            Vector3 origin = p.transform.position;
            // The ray length adds the camera-to-player distance so a third-person camera does not
            // shorten reach, e.g. camera 4 m back and range 20 give 4 + 30 + 2 = 36 m.
            float maxDist = Vector3.Distance(cam.position, origin) + range * 1.5f + 2f;

            // promień z kamery przez celownik
            if (!Physics.Raycast(cam.position, cam.forward, out hit, maxDist, s_rayMask,
                                 QueryTriggerInteraction.Ignore))
                return false;

            camDist = hit.distance;
            // Range is measured from the player, not the camera, with 0.5 m slack; a hit beyond it
            // still returns true, with inRange false.
            inRange = Vector3.Distance(hit.point, origin) <= range + 0.5f;
            return true;
        }

        private void UpdateMarker(Player p, int level, float radius, float height)
        {
            // With the marker disabled in config it is hidden every frame and no aim ray is cast.
            if (!RuneOfLightPlugin.ShowAimMarker.Value) { _marker.Hide(); return; }

            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out float camDist))
            {
                // The marker receives inRange so it can show an out-of-range hit differently, plus
                // the circle radius and height.
                _marker.Show(hit.point, hit.normal, radius, inRange, camDist, height);
            }
            else
            {
                _marker.Hide();
            }
        }

        private static Vector3 GetCastPoint(Player p, int level, float height)
        {
            // The height is clamped again here, so a config value outside 0.05..4 cannot lift the
            // circle further.
            height = Mathf.Clamp(height, PlaceHeightMin, PlaceHeightMax);
            // The fallback sits at least 2.2 m above the player, e.g. height 0.6 gives 2.2 and
            // height 3 gives 3.
            Vector3 fallback = p.transform.position + Vector3.up * Mathf.Max(2.2f, height);
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out _) && inRange)
            {
                // The circle centre is offset along the hit normal, so on a wall it stands out
                // from the wall rather than rising above it.
                return hit.point + hit.normal * height;
            }
            return fallback;
        }

        private void AdvanceCastFlow(Player p)
        {
            // Only runs in cast-flow mode, and only while placing a circle, right after
            // AdvanceArea.
            if (!MagiaRuniczna.MagiaCastFlow.SowiloOn) return;
            float required = RuneOfLightPlugin.EitrCostFor(_chargeLevel, 1f);
            float life = Mathf.Max(1f, RuneOfLightPlugin.DurationFor(_chargeLevel));
            // Grant is asked for more flow given what is already collected and the full-circle
            // cost; any positive amount is added to _castE.
            float granted = MagiaRuniczna.MagiaCastFlow.Grant("Sowilo", _castE, required);
            if (granted > 0f) _castE = MagiaRuniczna.CastFlowRules.Add(_castE, granted);
            // _charge and _area are both derived from _castE here, overwriting what AdvanceArea
            // computed this frame.
            _charge = MagiaRuniczna.CastFlowRules.Progress(_castE, required);
            _area = Mathf.Max(0f, MagiaRuniczna.CastFlowRules.CircleArea(_castE, required));
            _lifeText = _castE.ToString("0.#") + " / " + required.ToString("0.#") + " Y • 8 min";
            // Flow, not Eitr affordability, limits the circle in this mode, so the capped flag is
            // cleared.
            _capped = false;
        }

        // Cost in eitr for a circle of the given charge.
        private static float RealCost(int level, float charge)
            => RuneOfLightPlugin.EitrCostFor(level, charge) * EitrRate;

        /// <summary>
        /// Shot cost in pool units; used for the CheckCanCast minimum and for the dial's cost
        /// display.
        /// </summary>
        private static float ShotReal(int level, float charge) => RuneOfLightPlugin.ShotCostFor(level, charge) * EitrRate;

        // Highest charge (0..1) the player can afford for the normal circle;
        // -1 when even an empty charge is unaffordable.
        private static float AffordableCharge(Player p, int level)
        {
            // The circle is paid from collected flow in cast-flow mode, so the pool never limits
            // its charge.
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn) return 1f;
            if (EitrRate <= 0f) return 1f;   // costs disabled
            // Afford gets the level's base and per-charge cost and returns the affordable charge,
            // or -1, as used by TryCast and AdvanceArea.
            return MagiaRuniczna.MagiaEnergy.Afford(p, RuneOfLightPlugin.EitrBaseFor(level),
                                                    RuneOfLightPlugin.EitrChargeFor(level));
        }

        // -1 when even an empty shot is unaffordable.
        private static float AffordableShot(Player p, int level)
        {
            // Unlike AffordableCharge there is no cast-flow shortcut here; only a zero rate lifts
            // the limit.
            if (EitrRate <= 0f) return 1f;
            return MagiaRuniczna.MagiaEnergy.Afford(p, RuneOfLightPlugin.ShotBaseFor(level),
                                                    RuneOfLightPlugin.ShotChargeFor(level));
        }

        /// <summary>
        /// Ramps the shot charge linearly and holds it at what the player can afford, e.g.
        /// ChargeTime 2 s at 60 fps adds about 0.0083 per frame and reaches 1 after 2 s.
        /// </summary>
        private void AdvanceCharge(Player p, bool shot)
        {
            // In saturation mode the charge comes from gathered energy instead of time.
            if (shot && MagiaRuniczna.MagiaEnergy.SatSowiloOn) { AdvanceSat(p); return; }
            // Clamping to 0.1 s keeps a zero or negative config value from dividing by zero.
            float chargeTime = Mathf.Max(0.1f, RuneOfLightPlugin.ChargeTime.Value);
            float linear = Mathf.Min(1f, _charge + Time.deltaTime / chargeTime);
            float max = shot ? AffordableShot(p, _chargeLevel) : AffordableCharge(p, _chargeLevel);
            // An unaffordable shot pins the charge at 0, and _capped turns true once the ramp
            // passes 0.0001.
            if (max < 0f) max = 0f;
            _capped = linear > max + 1e-4f;
            _charge = Mathf.Min(linear, max);
        }

        /// <summary>
        /// The plugin's radius for level and charge is passed through MagiaHandLimits.Radius before
        /// use in casting, previews and the dial.
        /// </summary>
        private static float RadiusFor(int level, float charge) { return MagiaRuniczna.MagiaHandLimits.Radius(MagiaRuniczna.MagiaRuneId.Light, level, RuneOfLightPlugin.RadiusFor(level, charge)); }

        /// <summary>
        /// Ends a session after a release or cancel; unlike StopCharging it keeps _castE and
        /// _extended627 for TryCast and TryDropBall627 and leaves the dial and marker to the
        /// caller's Cast or Cancel.
        /// </summary>
        private void EndChargeSession()
        {
            MagiaRuniczna.MagiaSowiloEnergy627.End();
            StopPreview627();
            _keep627 = false;
            // CastBusy.End runs only when a Begin was made at the press, keeping the pair
            // balanced.
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = _placeCircle = false;
            _satE = 0f; _satHoldAt = Time.time;
            MagiaRuniczna.MagiaCastFlow.Release("Sowilo");
            if (_ui != null) { _ui.PayY = false; _ui.PayProgress = -1f; }
            ConsumesScrollWheel = false;
            // Failures in the scroll latch are logged so the rest of the reset still completes.
            try { MagiaRuniczna.MagiaScrollLatch.Set("Sowilo", false); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.EndChargeSession#1", ex); }
        }

        // Dźwięk ładowania: wysokość i głośność rosną wraz z ładowaniem.
        private void UpdateChargeHum()
        {
            // Target volume is 0.32 × Volume × (0.55 + 0.45 × charge), e.g. Volume 1 at charge 0.5
            // gives 0.248; when not charging the target is 0 so the sound fades out.
            float target = _charging ? 0.32f * RuneSounds.Volume * (0.55f + 0.45f * _charge) : 0f;

            if (_hum == null)
            {
                // No source is created while silent or before a scene exists.
                if (target <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, false, 1f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }

            // Volume moves at 4 units per second while charging and about 6.7 per second
            // otherwise, so the fade-out is quicker than the fade-in.
            _hum.volume = Mathf.MoveTowards(_hum.volume, target, Time.deltaTime / (_charging ? 0.25f : 0.15f));
            // Pitch rises from 0.85 at no charge to 1.40 at full charge.
            _hum.pitch = 0.85f + 0.55f * Mathf.Clamp01(_charge);

            // Playback starts above a tiny threshold and stops once the fade falls below it.
            if (_hum.volume > 0.0005f)
            {
                if (!_hum.isPlaying && _hum.clip != null) _hum.Play();
            }
            else if (_hum.isPlaying)
            {
                _hum.Stop();
            }
        }

        /// <summary>
        /// Handles Q combined with block; returns true when the reduction hold used this frame, and
        /// Tick then returns before charging or dispel. While the hold lasts, a pulse fires every
        /// 0.2 s whose reach grows with hold time; Q alone marks a charge as extended or extends
        /// the carried light.
        /// </summary>
        private bool Modifiers627(Player p, bool canAct)
        {
            bool q = Input.GetKey(KeyCode.Q), block = Input.GetMouseButton(1) || ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            // Releasing block ends the hold and notifies MagiaRedukcja once.
            if (!block)
            {
                if (_reductionHeld627) { _hint.Set(false); global::MagiaRuniczna.MagiaRedukcja.NoteSowiloHoldEnd(); }
                _reductionHeld627 = false;
            }
            // Without the ability to act, the book in hand or the rune equipped, the hold is
            // dropped and nothing else runs.
            if (!canAct || !MagiaRuniczna.MagiaBookAccess.InHandForInput(p) || !IsRuneEquipped(p)) { _reductionHeld627 = false; _hint.Set(false); return false; }
            bool now = q && block;
            // Once started, the hold continues while block stays down even if Q is released, so
            // the mode is not lost between pulses.
            if (now || _reductionHeld627)
            {
                if (!_reductionHeld627)
                {
                    // Entering the hold cancels any charge, dispel state and energy pour; -1 makes
                    // the first pulse fire at once.
                    _reductionHeld627 = true; StopCharging(); ResetDispel(); MagiaRuniczna.MagiaSowiloEnergy627.EndPour(); _reductionAt628 = -1; _reductionStarted628 = Time.time; global::MagiaRuniczna.MagiaRedukcja.NoteSowiloHoldStart(_reductionStarted628); Msg("Redukcja");
                }
                // The ring fills over 6 s of holding.
                if (now) global::MagiaRuniczna.MagiaHoldRing.Report(MagiaRuniczna.MagiaLang.L("Redukcja – trzymaj Q + PPM", "Reduction – hold Q + RMB"), (Time.time - _reductionStarted628) / 6f);
                if (now && Time.time >= _reductionAt628)
                {
                    // The hold time in seconds sets the reach, which is also sent to
                    // MagiaRedukcja.HitOthers.
                    float charge = Time.time - _reductionStarted628; float reach = Sowilo628Rules.Reach(charge, 0f);
                    Vector3 direction = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.GetLookDir();
                    SowiloReduction627.Reduce(p, p.GetCenterPoint(), direction, reach);
                    global::MagiaRuniczna.MagiaRedukcja.HitOthers(p, p.GetCenterPoint(), direction, reach, charge);
                    _hint.SetText("Redukcja: " + reach.ToString("0.#") + " m"); _hint.Set(true); _reductionAt628 = Time.time + 0.2f;
                }
                // Releasing Q while block stays down restarts the hold time, so the reach builds
                // again from zero.
                if (!now) { _reductionStarted628 = Time.time; global::MagiaRuniczna.MagiaRedukcja.NoteSowiloHoldStart(_reductionStarted628); _hint.Set(false); }
                // _prevHeld follows attack here, so an attack held during the hold is not read as
                // a new press when the hold ends.
                _prevHeld = Input.GetMouseButton(0) || ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
                return true;
            }
            // Q during a charge marks the release as extended; the message shows only on the frame
            // Q goes down.
            if (q && _charging) { _extended627 = true; if (Input.GetKeyDown(KeyCode.Q)) Msg("Rozszerzenie Sowilo: odstraszanie"); }
            // Q while idle extends the carried light, if there is one.
            if (Input.GetKeyDown(KeyCode.Q) && !_charging && RuneLight.LocalCarried != null) { RuneLight.LocalCarried.Extend627(); Msg("Rozszerzenie Sowilo: odstraszanie"); }
            return false;
        }

        private void Preview627(Player p)
        {
            // Needs some charge (gathered energy in FlowMode, time charge otherwise), more than
            // 0.2 s since the last energy reset, and the refresh time reached.
            if (!(MagiaRuniczna.MagiaSowiloEnergy627.FlowMode ? _satE > 0 : _charge > 0) || Time.time - _satHoldAt <= 0.2f || Time.time < _previewAt627) return;
            // PlaceHeightStep doubles as the refresh interval, so the preview updates at most
            // every 0.25 s.
            _previewAt627 = Time.time + PlaceHeightStep;
            // The preview radius never goes below 3.5 m, matching the minimum used at release.
            float r = Mathf.Max(3.5f, RadiusFor(_chargeLevel, _charge));
            // Another carried light blocks the preview, matching the refusal in TryDropBall627.
            if (RuneLight.LocalCarried != null && RuneLight.LocalCarried != _preview627) return;
            // The preview is spawned at the head with 2 s of life and afterwards refreshed in
            // place.
            if (_preview627 == null) _preview627 = RuneLight.Spawn627(p.GetHeadPoint(), r, 2f, _chargeLevel, true, _extended627 && MagiaRuniczna.MagiaSowiloEnergy627.FlowMode, true);
            else _preview627.RefreshPreview627(r, _extended627 && MagiaRuniczna.MagiaSowiloEnergy627.FlowMode);
        }

        private void StopPreview627()
        {
            // Clearing the reference after removal lets the next Preview627 spawn a fresh one.
            if (_preview627 != null) _preview627.RemovePreview627();
            _preview627 = null;
        }

        /// <summary>
        /// Resolves a shot release: the light kind from MagiaLightThrow, checks, the charge clamped
        /// to affordability, then either a kept carried light or a launched bolt, followed by
        /// payment, a spent charge, stats and a message. Returns false without paying on any failed
        /// step.
        /// </summary>
        private bool TryDropBall627(Player p, float charge, bool sat, float energy, bool keep, bool extended, RuneLight preview)
        {
            ItemDrop.ItemData item = GetEquippedRune(p);
            if (item == null || p.IsDead()) return false;
            int level = RuneOfLightPlugin.ClampLevel(item.m_quality);
            var light = MagiaRuniczna.MagiaLightThrow.Kind(sat, sat && SatCanFire(energy, level), "Sowilo");
            // start is true when the kind needs no charge, and CheckCanCast then skips the
            // spell-charge check.
            if (!CheckCanCast(p, level, shot: true, start: !MagiaRuniczna.LightThrowRules.NeedsCharge(light))) return false;
            // A saturation release of the Old kind needs enough gathered energy to fire.
            if (sat && light == MagiaRuniczna.LightKind.Old && !SatCanFire(energy, level)) return false;
            // Saturation shots are not limited by the pool, so their charge cap is 1.
            float max = sat ? 1f : AffordableShot(p, level);
            if (max < 0f) return false;
            charge = Mathf.Min(Mathf.Clamp01(charge), max);
            // Saturation power comes from gathered energy and costs the pool nothing; otherwise
            // the bolt power equals the charge-based shot cost, which is also paid.
            float energyCost = sat ? SatShotPower(energy, level) : RuneOfLightPlugin.ShotCostFor(level, charge), cost = sat ? 0f : energyCost;
            // Life is Sowilo627Rules.Seconds scaled by the belt, and the radius is at least 3.5 m.
            float life = Sowilo627Rules.Seconds(level, charge) * MagiaRuniczna.MagiaBeltSowilo.TtlScale(), r = Mathf.Max(3.5f, RadiusFor(level, charge));
            if (keep)
            {
                // Only one carried light is allowed; the session's own preview does not count
                // against it.
                if (RuneLight.LocalCarried != null && RuneLight.LocalCarried != preview) { Msg("Masz już noszone światło"); return false; }
                // A preview is turned into the real light; without one, a new carried light is
                // spawned at the head.
                if (preview != null) { if (!preview.FinalizePreview627(r, life, extended)) return false; }
                else if (RuneLight.Spawn627(p.GetHeadPoint(), r, life, level, true, extended, false) == null) return false;
            }
            else
            {
                // Bolt range is at least 4 m.
                float range = Mathf.Max(4, RuneOfLightPlugin.RangeFor(level));
                MagiaRuniczna.MagiaBeam.Aim(p, range, out var from, out var to, true);
                // When the aimed start and end lie within 0.1 m, the player's forward direction is
                // used instead of a zero-length direction.
                Vector3 dir = to - from; dir = dir.sqrMagnitude > .01f ? dir.normalized : p.transform.forward;
                // The bolt starts 0.8 m ahead of the aim origin and travels at least 0.35 m.
                Vector3 start = from + dir * .8f; float dist = Mathf.Max(.35f, Vector3.Distance(start, to));
                GameObject b = SowiloBolt.Launch(start, dir, energyCost, dist, level);
                if (b == null) return false;
                // Life, radius, extension and owner id are handed to the bolt, which creates the
                // light where it lands.
                b.GetComponent<SowiloBolt>().Configure627(life, r, extended, p.GetPlayerID());
                // The bolt's look is shared with other players, with fixed warm colours.
                MagiaRuniczna.MagiaPeerLook.Bolt(p, start, start + dir * dist, new Color(1,.92f,.7f,1), new Color(1,.86f,.55f,.8f), 28, b, 0, 0f, 0f);
            }
            if (cost > 0) MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
            // Whether a spell charge is spent depends on the kind; its message is not shown.
            if (MagiaRuniczna.LightThrowRules.SpendsCharge(light))
            {
                string physChargeMsg;
                MagiaRuniczna.MagiaCharges.TrySpend("Sowilo", out physChargeMsg);
            }
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Light); MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Light, cost); MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Light, 1);
            // The message shows life, payment (gathered energy or pool cost) and the extension
            // flag.
            Msg((keep ? "Niesione światło" : "Pocisk światła") + " • " + life.ToString("0") + " s • " + (sat ? MagiaRuniczna.MagiaLightThrow.Payment(energy) : (cost * EitrRate).ToString("0") + " eitru") + (extended ? " • odstraszanie" : ""));
            return true;
        }

        // Wyłącza zwykłą obronę, gdy PPM służy do gaszenia światła.
        internal static bool SuppressBlock => s_hintShown || s_swallowRmb;

        /// <summary>
        /// Shared input gate, used both for canAct and for stopping a charge.
        /// </summary>
        private static bool PlayerTakesInput(Player p) { return MagiaRuniczna.MagiaCasterKit.TakesInput(p); }

        /// <summary>
        /// The equipped item that RuneOfLightPlugin.IsRune accepts, or null; most of Tick depends
        /// on it.
        /// </summary>
        internal static ItemDrop.ItemData GetEquippedRune(Player p)
        {
            return MagiaRuniczna.MagiaCasterKit.Equipped(p, RuneOfLightPlugin.IsRune);
        }

        internal static bool IsRuneEquipped(Player p) { return GetEquippedRune(p) != null; }

        internal static bool WouldConsumeUse(Player p) { return false; }

        /// <summary>
        /// True only for a hovered Interactable that is none of the listed kinds (rune lights,
        /// pickables, dropped items, rocks, plants, characters, roots); null or an exception gives
        /// false.
        /// </summary>
        private static bool VanillaUseHasPriority(GameObject hover)
        {
            if (hover == null) return false;
            try
            {
                if (hover.GetComponentInParent<RuneLight>() != null) return false;
                if (hover.GetComponentInParent<Pickable>() != null) return false;
                if (hover.GetComponentInParent<PickableItem>() != null) return false;
                if (hover.GetComponentInParent<ItemDrop>() != null) return false;
                if (hover.GetComponentInParent<MineRock>() != null) return false;
                if (hover.GetComponentInParent<MineRock5>() != null) return false;
                if (hover.GetComponentInParent<Plant>() != null) return false;
                if (hover.GetComponentInParent<Character>() != null) return false;
                if (hover.GetComponentInParent<ResourceRoot>() != null) return false;
                return hover.GetComponentInParent<Interactable>() != null;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L120", ex); }
            return false;
        }

        /// <summary>
        /// A hovered object belonging to the given light, or a child of it, does not count as
        /// blocking.
        /// </summary>
        private static bool BlocksVanillaUse(Player p, RuneLight light)
        {
            GameObject hover = HoverObject(p);
            if (hover == null) return false;
            try
            {
                if (light != null && hover.GetComponentInParent<RuneLight>() == light) return false;
                if (light != null && hover.transform.IsChildOf(light.transform)) return false;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.BlocksVanillaUse#1", ex); }
            return VanillaUseHasPriority(hover);
        }

        /// <summary>
        /// Example: a cast at t=100 with a 5 s cooldown leaves 2 s at t=103 and 0 from t=105.
        /// </summary>
        private float CooldownRemaining()
            => Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);

        private void Msg(string text, bool throttle = false)
        {
            // A throttled message is dropped within 0.75 s of any earlier message; an unthrottled
            // one is always shown and restarts the window.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Never negative; 0 makes both Affordable methods return 1.
        /// </summary>
        private static float EitrRate => Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate());

        /// <summary>
        /// Full reset for interruptions: beyond EndChargeSession it clears _castE and _extended627
        /// and hides the dial and marker immediately instead of animating them.
        /// </summary>
        private void StopCharging()
        {
            MagiaRuniczna.MagiaSowiloEnergy627.End();
            StopPreview627();
            _keep627 = _extended627 = false;
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            _satE = 0f; _satHoldAt = Time.time;
            _castE = 0f;
            MagiaRuniczna.MagiaCastFlow.Release("Sowilo");
            if (_ui != null) { _ui.PayY = false; _ui.PayProgress = -1f; }
            ConsumesScrollWheel = false;
            try { MagiaRuniczna.MagiaScrollLatch.Set("Sowilo", false); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.StopCharging#1", ex); }
            _ui.HideImmediate();
            _marker.Hide();
        }

        /// <summary>
        /// Reads one wheel direction per frame, e.g. 3.9 plus one notch up clamps to 4.
        /// </summary>
        private void TickPlaceHeight()
        {
            int sign = 0;
            try { sign = MagiaRuniczna.MagiaScrollLatch.ReadSign(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.TickPlaceHeight#1", ex); }
            if (sign == 0) return;
            _placeHeight = Mathf.Clamp(_placeHeight + sign * PlaceHeightStep, PlaceHeightMin, PlaceHeightMax);
        }

        /// <summary>
        /// Same linear ramp as AdvanceCharge, applied to the circle area and the circle's
        /// affordability; in cast-flow mode the limit is 1 and AdvanceCastFlow then overrides
        /// _area.
        /// </summary>
        private void AdvanceArea(Player p)
        {
            float chargeTime = Mathf.Max(0.1f, RuneOfLightPlugin.ChargeTime.Value);
            float linear = Mathf.Min(1f, _area + Time.deltaTime / chargeTime);
            float max = AffordableCharge(p, _chargeLevel);
            if (max < 0f) max = 0f;
            _capped = linear > max + 1e-4f;
            _area = Mathf.Min(linear, max);
        }

        /// <summary>
        /// The session's starting height is the configured light height, or 0.6 when missing or
        /// failing, clamped to 0.05..4.
        /// </summary>
        private static float DefaultPlaceHeight()
        {
            try
            {
                return Mathf.Clamp(RuneOfLightPlugin.LightHeight != null ? RuneOfLightPlugin.LightHeight.Value : 0.6f,
                                   PlaceHeightMin, PlaceHeightMax);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L242", ex); return 0.6f; }
        }

        /// <summary>
        /// Tick runs first, then the sound and the UI helpers, so they show this frame's state; any
        /// exception stops the charge, clears the dispel and hover state and is logged once.
        /// </summary>
        private void Update()
        {
            try
            {
                LightConditions.Tick();
                Tick();
                UpdateChargeHum();
                _ui.Tick();
                _marker.Tick();
                _hint.Tick();
                _hoverRing.Tick();
            }
            catch (Exception ex)
            {
                try { StopCharging(); } catch (Exception se) { MagiaRuniczna.MagiaLog.Site("RuneOfLight.RuneCaster.Update#stop", se); }
                s_hintShown = false;
                s_swallowRmb = false;
                _hint.HideImmediate();
                _hoverLight = null;
                _hoverRing.HideImmediate();
                MagiaRuniczna.MagiaLog.Once(RuneOfLightPlugin.Log, "light.caster",
                    "Błąd w obsłudze runy: " + ex, BepInEx.Logging.LogLevel.Error);
            }

            // A hovered light that can be resized takes over the wheel while not charging.
            bool hoverNudging = false;
            // A hovered light takes the wheel only when not charging and it allows resizing.
            try { hoverNudging = !_charging && _hoverLight != null && _hoverLight.CanNudgeSize(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.Update#1", ex); }
            // Written after Tick, so this is the wheel claim other code sees for the frame,
            // overriding what Tick set.
            bool consume = (_charging && _placeCircle) || hoverNudging;
            ConsumesScrollWheel = consume;
            try { MagiaRuniczna.MagiaScrollLatch.Set("Sowilo", consume); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.Update#2", ex); }
        }

        /// <summary>
        /// Per-frame input logic. Order matters: cancel on book epoch change, player and network
        /// checks, reduction hold, pour, dispel and hover, rune and input checks, then either
        /// advancing or resolving the charge, or starting one on a press.
        /// </summary>
        private void Tick()
        {
            if (Player.m_localPlayer == null) return;

            // Any epoch change cancels the charge; if StopCharging throws, EndChargeSession is
            // tried so the session does not stay open.
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                try { StopCharging(); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L314", ex); try { EndChargeSession(); } catch (Exception e2) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.Tick#1", e2); } }
            }

            Player p = Player.m_localPlayer;
            // Without a player or a network instance every piece of session and hover state is
            // reset.
            if (p == null || ZNet.instance == null) { StopCharging(); _prevHeld = false; ResetDispel(); _hoverLight = null; _hoverRing.HideImmediate(); return; }

            ComfortBuff.Tick(p);

            // canAct gates reduction, pour, dispel and hover; the same conditions are checked
            // again further down to stop a charge.
            bool canAct = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial();

            // Reduction and pour each take the whole frame when active, so charging and dispel do
            // not run alongside them.
            if (Modifiers627(p, canAct)) return;
            if (UpdatePour628(p, canAct)) return;
            // while charging or holding Q the dispel hint stays hidden
            if (_charging || Input.GetKey(KeyCode.Q)) { s_hintShown = false; _hint.Set(false); }
            else UpdateDispel(p, canAct && global::MagiaRuniczna.MagiaBookAccess.InHandForInput(p));
            // The hover ring and size nudging are off while charging.
            UpdateHoverBoundary(canAct && !_charging && global::MagiaRuniczna.MagiaBookAccess.InHandForInput(p));

            ItemDrop.ItemData item = GetEquippedRune(p);
            // Unequipping the rune cancels any charge.
            if (item == null) { StopCharging(); _prevHeld = false; return; }

            // Keep the rune at full durability.
            float maxDur = item.GetMaxDurability();
            if (item.m_durability < maxDur) item.m_durability = maxDur;

            // An interruption stops the charge and clears _prevHeld, so a button still held when
            // input returns counts as a fresh press.
            if (!PlayerTakesInput(p) || p.InPlaceMode() || p.IsDead() || Hud.InRadial())
            {
                StopCharging();
                _prevHeld = false;
                return;
            }

            KeyCode altKey = RuneOfLightPlugin.AltKey.Value;
            // Attack counts from mouse, game button, joystick or the configured alt key.
            bool held = Input.GetMouseButton(0) || ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                     || (altKey != KeyCode.None && ZInput.GetKey(altKey));
            // The press edge is taken before _prevHeld is overwritten.
            bool pressedNow = held && !_prevHeld;
            _prevHeld = held;

            // Used below only to cancel circle placement and as input to Sowilo627Rules.Resolve.
            bool mouseUseDown = Input.GetMouseButtonDown(1) || ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock"); // RMB

            if (_charging)
            {
                // Use switches the charge to circle placement unless MagiaCirclePour would take
                // that press; the first switch resets the area and drops the shot preview and keep
                // choice.
                if (UseDown() && !MagiaRuniczna.MagiaCirclePour.WouldConsumeUse(p))
                {
                    if (!_placeCircle) 
					{
                        _area = 0f;
                        StopPreview627();
                        _keep627 = false;
                    }
                    _placeCircle = true;
                }

                // E w trakcie kręgu: Y z ręki wchodzi do jego mocy
                if (_placeCircle && _satE > 0f && MagiaRuniczna.MagiaCastFlow.SowiloOn)
                {
                    // Moving _satE into _castE and zeroing it means each amount is added once.
                    _castE = MagiaRuniczna.CastFlowRules.Add(_castE, _satE);
                    _satE = 0f; _satHoldAt = Time.time;
                }

                // While placing a circle the wheel sets its height.
                ConsumesScrollWheel = _placeCircle;
                try { MagiaRuniczna.MagiaScrollLatch.Set("Sowilo", _placeCircle); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.Tick#2", ex); }
                _ui.PlaceCircle = _placeCircle;
                // The dial shows the current mode flags.
                if (_ui != null) { _ui.Keep627 = _keep627; _ui.Extended627 = _extended627; }

                if (_ui != null) _ui.PayY = _placeCircle && MagiaRuniczna.MagiaCastFlow.SowiloOn;
                // Resolve may update _keep627 through ref; its result is used only when attack is
                // released.
                var action = Sowilo627Rules.Resolve(true, held, mouseUseDown, false, _satE > 0 || _charge > 0, _placeCircle, ref _keep627);
                // Right-click during placement cancels without casting: gathered energy triggers
                // FlowBoostStart, collected flow goes to MagiaCastFlow.Cancel, then the session
                // ends.
                if (mouseUseDown && _placeCircle)
                {
                    if (_satE > 0) MagiaRuniczna.MagiaEnergy.FlowBoostStart();
                    if (_castE > 0) MagiaRuniczna.MagiaCastFlow.Cancel(_castE);
                    EndChargeSession(); _ui.Cancel(); _marker.Hide(); Msg("Anulowano"); return;
                }

                // Values are copied before EndChargeSession resets them; a kept preview is taken
                // out of _preview627 first, so EndChargeSession's StopPreview627 does not remove
                // it.
                if (!held)
                {
                    float charge = _charge, area = _area, sat = _satE; bool immediateSat = MagiaRuniczna.MagiaEnergy.SatSowiloOn;
                    bool placeCircle = _placeCircle; MagiaRuniczna.MagiaDiag.Info("rel.RuneOfLight", "RuneOfLight: puszczenie, krąg=" + placeCircle);
                    bool keep = action == Sowilo627Rules.Release.Keep;
                    bool extended = _extended627;
                    RuneLight releasePreview = keep ? _preview627 : null;
                    if (keep) _preview627 = null;
                    EndChargeSession();
                    // The release goes to TryCast with the area in circle mode, otherwise to
                    // TryDropBall627 with the shot charge and gathered energy.
                    bool ok = placeCircle ? TryCast(p, area) : TryDropBall627(p, charge, immediateSat, sat, keep, extended, releasePreview);
                    // A kept preview that could not be finalized is removed here, since nothing
                    // else owns it any more.
                    if (!ok && releasePreview != null) releasePreview.RemovePreview627();
                    if (ok) { _ui.Cast(); if (placeCircle) _marker.Flash(); else _marker.Hide(); }
                    else { _ui.Cancel(); _marker.Hide(); }
                    return;
                }

                // The wheel changes height only while placing a circle.
                if (_placeCircle) TickPlaceHeight();

                if (_placeCircle) AdvanceArea(p);
                else { AdvanceCharge(p, shot: true); Preview627(p); }
                // AdvanceCastFlow must follow AdvanceArea, since in cast-flow mode it overwrites
                // _area and _charge.
                if (_placeCircle) AdvanceCastFlow(p);
                float charge2 = _placeCircle ? _area : _charge;
                float shownRadius = RadiusFor(_chargeLevel, charge2);
                if (_placeCircle)
                {
                    // In cast-flow mode the dial shows flow progress; -1 hides that bar.
                    _ui.PayProgress = MagiaRuniczna.MagiaCastFlow.SowiloOn
                        ? _charge : -1f;
                    // The flow label falls back to collected/full cost when AdvanceCastFlow has
                    // not set _lifeText.
                    _ui.PayCostText = MagiaRuniczna.MagiaCastFlow.SowiloOn ? (_lifeText ?? (_castE.ToString("0") + "/" + RuneOfLightPlugin.EitrCostFor(_chargeLevel, 1f).ToString("0") + " Y")) : null;
                    _ui.SetCharge(charge: charge2, radius: shownRadius,
                        eitrCost: RealCost(_chargeLevel, charge2),
                        capped: _capped, placeHeight: _placeHeight, shineSeconds: -1f);
                    UpdateMarker(p, _chargeLevel, shownRadius, _placeHeight);
                }
                else
                {
                    _marker.Hide();
                    // Shot cost shown is the saturation power in saturation mode, otherwise the
                    // pool cost for the current charge.
                    float shot = MagiaRuniczna.MagiaEnergy.SatSowiloOn ? SatShotPower(_satE, _chargeLevel) : ShotReal(_chargeLevel, charge2);
                    _ui.PayCostText = MagiaRuniczna.MagiaLightThrow.On ? MagiaRuniczna.MagiaLightThrow.Payment(_satE) : null;
                    _ui.SetCharge(charge: charge2, radius: shownRadius,
                        eitrCost: shot, capped: _capped, placeHeight: -1f,
                        shineSeconds: Sowilo627Rules.Seconds(_chargeLevel, charge2));
                }
            }
            else
            {
                // When not charging the wheel is released here, and NudgeHoveredSize may still
                // read it for resizing.
                ConsumesScrollWheel = false;
                try { MagiaRuniczna.MagiaScrollLatch.Set("Sowilo", false); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.Tick#3", ex); }
                NudgeHoveredSize();
                if (pressedNow)   // press starts charging
                {
                    int level = RuneOfLightPlugin.ClampLevel(item.m_quality);
                    // The start check covers the hand limit and the minimum shot cost; charges and
                    // cooldown are left to the release.
                    if (!CheckCanCast(p, level, shot: true, start: true)) return;
                    _keep627 = false;
                    // Holding Q at the press starts an extended charge.
                    _extended627 = Input.GetKey(KeyCode.Q);
                    _charging = true;
                    ConsumesScrollWheel = false;
                    MagiaRuniczna.MagiaCastBusy.Begin();
                    _charge = 0f; _satE = 0f; _satHoldAt = Time.time;
                    _castE = 0; _capped = false;
                    _chargeLevel = level;
                    _placeCircle = false;
                    // Each session starts from the configured height rather than the last one
                    // used.
                    _placeHeight = DefaultPlaceHeight();
                    if (RuneOfLightPlugin.ShowChargeBar.Value)
                    {
                        _ui.Begin();
                        // The dial opens at charge 0 with the level's base radius and shot cost,
                        // only when the charge bar is enabled.
                        _ui.SetCharge(0f, RadiusFor(level, 0f), ShotReal(level, 0f), false, -1f, Mathf.Max(1f, ShotReal(level, 0f) / 3f));
                    }
                }
            }
        }

        private static bool PickupKeyDown()
        {
            KeyCode pick = RuneOfLightPlugin.PickupKey.Value;
            // A configured key replaces the Use buttons entirely.
            if (pick != KeyCode.None) return ZInput.GetKeyDown(pick);
            return ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
        }

        private static string PickupKeyLabel()
        {
            KeyCode pick = RuneOfLightPlugin.PickupKey.Value;
            return pick == KeyCode.None ? "E" : pick.ToString();
        }

        private static RuneLight FindNearbyLight(Player p)
        {
            try
            {
                MagiaRuniczna.RuneCircleCore.CircleKind aimedKind;
                int pid; Vector3 pc;
                // When the aim helper reports a circle of another kind, no light is returned.
                if (MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out aimedKind, out pid, out pc)
                    && aimedKind != MagiaRuniczna.RuneCircleCore.CircleKind.Light)
                    return null;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.FindNearbyLight#1", ex); }
            // Candidates come from RuneLight.s_all; inactive, dispelling or null entries are
            // skipped.
            if (RuneLight.s_all.Count == 0) return null;
            Vector3 feet = p.GetCenterPoint();
            RuneLight best = null;
            float bestScore = float.PositiveInfinity;
            foreach (RuneLight c in RuneLight.s_all)
            {
                if (c == null || !c.IsActive || c.IsDispelling) continue;
                bool carried = c == RuneLight.LocalCarried;
                Vector3 center = c.Center;
                if (!carried)
                {
                    // A placed light counts only when the player stands inside it: horizontally
                    // within its radius (at least 0.75) plus 0.15, and vertically within radius +
                    // 3, e.g. radius 5 gives 5.15 m and 8 m.
                    float r2 = Mathf.Max(0.75f, c.Radius);
                    float dxf = feet.x - center.x, dzf = feet.z - center.z;
                    float r2f = r2 + 0.15f;
                    if (dxf * dxf + dzf * dzf > r2f * r2f) continue;
                    if (Mathf.Abs(feet.y - center.y) > r2 + 3f) continue;
                }
                else if (Vector3.Distance(feet, center) > 3.75f) continue;
                float range = carried ? 4f : Mathf.Max(10f, c.Radius + 3f);
                // Among candidates under the crosshair the lowest claim score wins; each candidate
                // under it is also passed to ScoreAndClaimObject.
                if (MagiaRuniczna.CircleAimHover.TryOrbUnderCrosshair(center, 0.22f, range, out float claimScore, out float claimDist))
                {
                    MagiaRuniczna.CircleAimHover.ScoreAndClaimObject(center, 0.22f, range);
                    if (claimScore < bestScore)
                    {
                        best = c;
                        bestScore = claimScore;
                    }
                }
            }
            return best;
        }

        // Use (domyślnie E) albo klawisz E.
        private static bool UseDown()
        {
            // The Use buttons are checked first; the raw E key still works if they fail or throw.
            try { if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")) return true; }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UseDown#1", ex); }
            return Input.GetKeyDown(KeyCode.E);
        }

        private void NudgeHoveredSize()
        {
            RuneLight hover = _hoverLight;
            // Without a resizable hovered light the size hint is cleared and the wheel is not
            // read.
            if (hover == null || !hover.CanNudgeSize())
            {
                global::MagiaRuniczna.MagiaHintHud.Clear("Sowilo.wielkosc");
                return;
            }
            MagiaRuniczna.MagiaHintHud.Set("Sowilo.wielkosc", "<color=#F0D090>Wielkość światła  •  " + hover.Radius.ToString("0.0") + " m  •  kółko zmienia wysokość</color>", 34f);
            int sign = 0;
            try { sign = MagiaRuniczna.MagiaScrollLatch.ReadSign(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.NudgeHoveredSize#1", ex); }
            if (sign == 0) return;
            // Each wheel notch asks the light to grow or shrink by one step in that direction.
            hover.TryNudgeRadius(sign);
        }

        private void UpdateHoverBoundary(bool canShow)
        {
            // The current hover is passed back so it gets a wider crosshair margin and does not
            // flicker.
            RuneLight hover = canShow && RuneOfLightPlugin.ShowBoundaryOnHover.Value
                ? FindHoveredLight(_hoverLight)
                : null;
            _hoverLight = hover;
            if (hover != null)
                _hoverRing.Show(hover.Center, hover.Radius,
                    RuneOfLightPlugin.BoundaryAlpha.Value, RuneOfLightPlugin.BoundaryWidth.Value, null, false);
            else
                _hoverRing.Hide();
        }

        /// <summary>
        /// Built lazily; unlike s_rayMask it leaves out piece_nonsolid.
        /// </summary>
        private static int s_occlusionMask;

        /// <summary>
        /// Picks the non-carried light whose centre is closest in angle to the crosshair. The
        /// camera must be within the light's radius plus BoundaryHoverExtra of its centre, the
        /// centre must be in front and close to the crosshair ray, and no geometry may lie between.
        /// </summary>
        private static RuneLight FindHoveredLight(RuneLight current)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null || RuneLight.s_all.Count == 0) return null;

            // geometry that can hide a light: terrain, solids and pieces
            if (s_occlusionMask == 0)
                s_occlusionMask = LayerMask.GetMask("Default", "static_solid",
                    "Default_small", "piece", "terrain", "vehicle");

            Vector3 origin = cam.transform.position;
            Vector3 dir = cam.transform.forward;
            float extra = Mathf.Max(0f, RuneOfLightPlugin.BoundaryHoverExtra.Value);

            RuneLight best = null;
            float bestDot = float.MaxValue;

            foreach (RuneLight c in RuneLight.s_all)
            {
                if (c == null || !c.IsActive || c.IsDispelling) continue;
                if (c.IsCarried) continue;   // carried lights are skipped

                Vector3 to = c.Center - origin;
                float dist = to.magnitude;
                if (dist < 0.01f) continue;
                if (dist > c.Radius + extra) continue;

                // only count it if it's in front of the camera
                float dotF = Vector3.Dot(to, dir);
                if (dotF <= 0f) continue;

                Vector3 perp = to - dir * dotF;
                float off = perp.magnitude;

                // crosshair must point close to the light's centre; the current
                // hover gets a wider margin so it doesn't flicker.
                float half = Mathf.Max(0.45f, dist * 0.0437f)
                    * ((c == current) ? 1.5f : 1.0f);
                if (off > half) continue;

                // bestDot holds the offset-to-distance ratio, so a smaller value means nearer the
                // crosshair.
                float angle = off / dist;
                if (angle >= bestDot) continue;

                // ignore lights hidden behind geometry
                if (dist > 0.6f && Physics.Raycast(origin, to / dist,
                        dist - 0.4f, s_occlusionMask, QueryTriggerInteraction.Ignore))
                    continue;

                best = c;
                bestDot = angle;
            }

            return best;
        }

        private void ResetDispel()
        {
            // Clearing both flags ends SuppressBlock at once.
            s_hintShown = false;
            s_swallowRmb = false;
            _hint.HideImmediate();
        }

        /// <summary>
        /// Harmony field accessor for Player.m_hovering, created on first use and cached.
        /// </summary>
        private static AccessTools.FieldRef<Player, GameObject> s_hovering;

        /// <summary>
        /// Returns null when the accessor cannot be built or read.
        /// </summary>
        private static GameObject HoverObject(Player p)
        {
            try
            {
                if (s_hovering == null)
                    s_hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                return s_hovering(p);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L483", ex); return null; }
        }

        /// Crosshair-based hint & dispel: holding RMB (Block) dispels the light
        /// under the crosshair; line of sight keeps it from reaching through terrain.
        private void UpdateDispel(Player p, bool canAct)
        {
            // Held and pressed are read separately, so the hint logic can tell a fresh block press
            // from one held since earlier.
            bool blockHeld = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            bool blockDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            // Releasing the button stops swallowing block.
            if (s_swallowRmb && !blockHeld) s_swallowRmb = false;

            // Captured before any dispel, for the radius note at the end.
            RuneLight carried = RuneLight.LocalCarried;
            RuneLight hover = canAct ? FindHoveredLight(_hoverLight) : null;
            long me = p.GetPlayerID();

            bool blocksUse = hover != null && BlocksVanillaUse(p, hover);

            // The hint needs a hovered light this player may dispel.
            bool showHint = hover != null && hover.CanBeDispelledBy(me);
            bool showPickup = false;
            if (!showHint)
            {
                s_hintShown = false;
            }
            else if (!s_hintShown && blockHeld && !blockDown)
            {
                s_hintShown = false;
            }
            else
            {
                s_hintShown = true;
            }

            // 0 stands for no hovered light in MagiaDispelHold's tracking.
            int hoverId = hover != null ? hover.GetInstanceID() : 0;
            // When the hold is complete the dispel is requested, block is swallowed until release,
            // and the hint closes.
            if (MagiaRuniczna.MagiaDispelHold.Ready("Sowilo", hoverId, s_hintShown, blockHeld, null))
            {
                hover.RequestDispel(me);
                s_swallowRmb = true;
                s_hintShown = false;
                Msg(MagiaRuniczna.RuneCircleCore.DispelMessage);
                _hint.Set(false);
                return;
            }
            // Holding block on a shown hint swallows it, keeping normal blocking off through
            // SuppressBlock.
            if (s_hintShown && blockHeld) s_swallowRmb = true;

            if (canAct && showPickup && PickupKeyDown() && hover.TryPickUp(p))
            {
                Msg("Niesiesz światło (promień ~" + RuneOfLightPlugin.CarriedRadiusFor(hover.Radius).ToString("0.#") + " m)");
                showPickup = false;
            }

            // Hint display
            string pickKey = PickupKeyLabel();
            var sb = new StringBuilder();
            if (showPickup)
                sb.Append("<color=#FFD36B>[" + pickKey + "]</color> Podnieś światło");
            if (s_hintShown)
            {
                if (sb.Length > 0) sb.Append("    ");
                sb.Append(MagiaRuniczna.RuneCircleCore.DispelHint);
            }
            // When the hovered light is the carried one, its radius is appended to a non-empty
            // hint.
            if (carried != null && hover == carried && sb.Length > 0)
                sb.Append("  <color=#C8C8C8>(promień ~" + carried.Radius.ToString("0.#") + " m)</color>");

            _hint.SetText(sb.ToString());
            // An empty text hides the hint.
            _hint.Set(sb.Length > 0);
        }

        private void AdvanceSat(Player p)
        {
            // In LightThrow mode gathering pauses for 0.2 s after each reset.
            if (MagiaRuniczna.MagiaLightThrow.On && Time.time - _satHoldAt <= .2f) return;
            // Room is the energy still needed for a full shot minus what is already gathered; at
            // or below zero the energy session ends and nothing more is requested.
            float room = MagiaRuniczna.MagiaSowiloEnergy627.EnergyFor(MagiaRuniczna.MagiaLightThrow.On ? RuneOfLightPlugin.ShotChargeFor(_chargeLevel) : RuneOfLightPlugin.ShotCostFor(_chargeLevel, 1)) - _satE;
            if (room <= 0) MagiaRuniczna.MagiaSowiloEnergy627.End();
            if (room < 0) room = 0;
            float granted = MagiaRuniczna.MagiaEnergy.FlowGrant("nasyc:Sowilo", room);
            if (granted > 0) _satE += granted;
            // The charge shown follows the gathered energy through SatCharge, clamped to 0..1; the
            // pool does not cap it.
            _charge = Mathf.Clamp01(SatCharge(_satE, _chargeLevel)); _capped = false;
        }
        /// <summary>
        /// Converts gathered energy into shot power and maps it onto the level's base and
        /// per-charge shot cost.
        /// </summary>
        private static float SatCharge(float e, int level) { return MagiaRuniczna.SaturationRules.ShotCharge(SatShotPower(e, level), RuneOfLightPlugin.ShotBaseFor(level), RuneOfLightPlugin.ShotChargeFor(level)); }
        /// <summary>
        /// Pours energy into the aimed light circle while Use is held. Any unmet condition (ability
        /// to act, pour gate, an aimed pourable Light circle, a matching light by instance id, Use
        /// held) ends the pour, unlocks the hover and returns false so Tick carries on; otherwise
        /// it returns true and takes the frame.
        /// </summary>
        private bool UpdatePour628(Player p, bool canAct)
        {
            MagiaRuniczna.RuneCircleCore.CircleKind kind; int id;
            if (!canAct || !MagiaRuniczna.MagiaPourGate.Allowed(p) ||
                !MagiaRuniczna.MagiaCirclePour.TryGetPourable(p, out kind, out id) || kind != MagiaRuniczna.RuneCircleCore.CircleKind.Light)
            { MagiaRuniczna.MagiaSowiloEnergy627.EndPour(); MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Light); return false; }
            RuneLight c = null; foreach (var x in RuneLight.s_all) if (x != null && x.GetInstanceID() == id) { c = x; break; }
            bool use = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
            if (c == null || !use) { MagiaRuniczna.MagiaSowiloEnergy627.EndPour(); MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Light); return false; }
            // A pour cancels any charge, and _prevHeld follows attack so the held button does not
            // start a new one afterwards.
            if (_charging) StopCharging();
            _prevHeld = Input.GetMouseButton(0) || ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
            // Locking the hover keeps the same light targeted for the rest of the pour.
            MagiaRuniczna.CircleAimHover.LockHover(MagiaRuniczna.RuneCircleCore.CircleKind.Light, id);
            // Pour is asked for at most the light's remaining room, and the granted amount is
            // added together with what was available.
            float available, granted = MagiaRuniczna.MagiaSowiloEnergy627.Pour(p, c.Room628, out available);
            if (granted > 0) c.AddEnergy628(granted, available);
            // Progress is shown as filled percent, e.g. capacity 100 with room 25 gives 75%; at
            // room 0.001 or less it shows full.
            _hint.SetText(c.Room628 <= .001f ? "Sowilo: pełne światło" : "Sowilo: wlewanie energii — " + (100 * (1 - c.Room628 / c.Capacity628)).ToString("0") + "%"); _hint.Set(true); return true;
        }
        private static float SatShotPower(float e, int level)
        {
            // Shot power from gathered energy, scaled against the level's base shot cost.
            return MagiaRuniczna.MagiaLightThrow.Power(RuneOfLightPlugin.ShotBaseFor(level), MagiaRuniczna.MagiaEnergy.SatPower(2, e));
        }
        private static int SatEffectLevel(int level, float power)
        {
            // Without the threshold setting the rune level is returned unchanged.
            if (!MagiaRuniczna.MagiaEnergy.SatSowiloThresholdOn) return level; return MagiaRuniczna.SaturationRules.ThresholdLevel(power, 30, level, 4);
        }
        private static bool SatCanFire(float e, int level)
        {
            // Whether gathered energy gives enough power for the level's base shot cost; used for
            // the Old saturation kind.
            return MagiaRuniczna.SaturationRules.CanFire(MagiaRuniczna.MagiaEnergy.SatPower(2, e), RuneOfLightPlugin.ShotBaseFor(level));
        }
    }
}
