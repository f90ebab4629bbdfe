/*
 * Runs the held rune's client-side input loop each frame. Update calls Tick, which checks the
 * local player and whether input is allowed, then updates the dispel prompt, the hover boundary
 * and pouring into an aimed circle, and only then runs the charge state machine. A fresh attack
 * press starts a session that charges a shot; a Use press during the session switches it to sizing
 * a circle with the mouse wheel. Releasing either fires through KenazShot or lays a circle through
 * TryCast. Session fields are cleared by StopCharging or EndChargeSession, and the static
 * s_hintShown and s_swallowRmb flags are exposed through SuppressBlock.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfKenaz
{
    /// <summary>
    /// Client-side held-item behavior: while Kenaz is the equipped
    /// item, hold the <b>primary attack</b> (left click by default) to charge a fireball intensity.
    /// Releasing casts. The held item stays inert otherwise.
    /// </summary>
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Eitr collected toward the circle while cast flow is on. It grows in AdvanceCastFlow, and
        /// once from _satE, and is the pool handed to MagiaStartPool.Start when the circle spawns;
        /// it is zeroed at charge start and by StopCharging, but not by EndChargeSession.
        /// </summary>
        private float _castE;
        /// <summary>
        /// Pool text cached by AdvanceCastFlow; the charge bar shows it only while cast flow is on.
        /// </summary>
        private string _poolText;
        /// <summary>
        /// Last MagiaBookCastGate.Epoch seen by Tick; a different value makes Tick drop any charge
        /// in progress once and then record the new epoch.
        /// </summary>
        private int _bookCancelEpoch;
        private bool _charging;
        // Set when <b>E</b> is pressed during a charge: the release then lays a
        // circle instead of firing a shot.
        private bool _placeCircle;
        /// <summary>
        /// Charge progress. For a circle it stays within 0..1, and under cast flow it is
        /// overwritten by pool progress. For a shot NextCharge does not cap it at 1, so only
        /// AffordableShot bounds it.
        /// </summary>
        private float _charge;
        /// <summary>
        /// True when affordability held the charge or area below what the input asked for; passed
        /// to the UI in SetCharge.
        /// </summary>
        private bool _capped;
        /// <summary>
        /// Rune level read from the item when the charge starts; every cost, range and radius
        /// during the session uses this copy.
        /// </summary>
        private int _chargeLevel;
        /// <summary>
        /// Circle size charge. It starts at 0 each session, changes only through wheel notches in
        /// ApplyWheelSize, and is what TryCast receives on release.
        /// </summary>
        private float _area;
        /// <summary>
        /// Attack-held state from the previous frame, used for press-edge detection. Each early
        /// exit in Tick sets it false, so a button still held when input resumes reads as a new
        /// press on that frame.
        /// </summary>
        private bool _prevHeld;
        private float _lastCooldown;
        /// <summary>
        /// Starts far in the past so that CooldownRemaining is 0 before the first circle is cast.
        /// </summary>
        private float _lastCastTime = -9999f;
        /// <summary>
        /// Raycast layer mask, built on the first TryAim call; 0 means not yet built.
        /// </summary>
        private static int s_rayMask;
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        private readonly AimMarker _marker = new AimMarker();
        private readonly MagiaRuniczna.DispelHintUI _hint =
            new MagiaRuniczna.DispelHintUI("RuneOfKenaz");
        // Aimed Kenaz circle whose boundary is shown.
        private FireZone _hoverZone;
        private readonly SurfaceRing _hoverRing = new SurfaceRing("HoverBoundary");
        // RMB prompt is per-frame, set in Tick; the input patch consumes the
        // matching RMB-up while it shows. Reset on every gate branch.
        internal static bool s_hintShown;
        /// <summary>
        /// Set while Block is held over a dispel prompt or right after a dispel fires; UpdateDispel
        /// clears it once Block is no longer held.
        /// </summary>
        internal static bool s_swallowRmb;
        /// <summary>
        /// Circle being poured into this frame, or null; UpdateSaturate resets it at the start of
        /// every call.
        /// </summary>
        private FireZone _saturating;
        /// <summary>
        /// True only on frames where Use pours into a circle. While set, Tick skips attack
        /// handling, UpdateDispel returns early and the hum keeps playing.
        /// </summary>
        private bool _wasSaturating;
        /// <summary>
        /// Time of the last message shown, used by Msg to throttle repeats.
        /// </summary>
        private float _lastMsgTime = -9999f;
        // Throttled hum while charging / pouring: pitch rises with charge or pool.
        private AudioSource _hum;
        // Player.m_hovering accessor, bound on first use.
        private static AccessTools.FieldRef<Player, GameObject> s_hovering;

        /// <summary>
        /// Gatekeeper for both spell forms. Checks run in this order: shot charges (only for a shot
        /// that is not starting), cooldown (circles only), then eitr for the zero-charge cost. Each
        /// failure shows a throttled message and returns false.
        /// </summary>
        private bool CheckCanCast(Player p, int level, bool shot = false, bool start = false)
        {
            // At press time (start true) the shot skips the charge count, so charges are checked
            // only on release.
            if (shot && !start && !MagiaRuniczna.MagiaCharges.CanSpend(
                    "Kenaz", out string empty))
            {
                // A null reason means the check failed without a message to show.
                if (empty != null) Msg(empty, throttle: true);
                return false;
            }
            // Shots ignore the cooldown; only circles are gated by the time left since the last
            // successful TryCast.
            float cd = shot ? 0f : CooldownRemaining();
            if (cd > 0f)
            {
                Msg(string.Format("Kenaz – odnowienie {0:0.0} s", cd), throttle: true);
                return false;
            }
            // Only the base cost at charge 0 is required here. A shot is free up front under
            // saturation because it pays from the saturation pool instead.
            float cost = shot
                ? (MagiaRuniczna.MagiaEnergy.SatKenazOn ? 0f : ShotReal(level, 0f))
                : RealCost(level, 0f);
            // Under cast flow a circle is paid from the collected pool, so no eitr is required up
            // front.
            if (!shot && MagiaRuniczna.MagiaCastFlow.KenazOn) cost = 0f;
            if (cost > 0f && !MagiaRuniczna.MagiaEnergy.Have(p, cost))
            {
                // When even the cap is below the cost the message reports the cap, because waiting
                // for regeneration would never make the cast affordable.
                if (MagiaRuniczna.MagiaEnergy.Cap(p) < cost)
                    Msg(string.Format("Za mało Eitru (potrzeba {0:0}, najwyżej {1:0})",
                        cost, MagiaRuniczna.MagiaEnergy.Cap(p)), throttle: true);
                else Msg(string.Format("Za mało Eitru (potrzeba {0:0}, masz {1:0})",
                    cost, MagiaRuniczna.MagiaEnergy.Peek(p)), throttle: true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lays a circle at the aim point with a size given by charge. It returns true only after
        /// the zone exists, cost is paid and cooldown is set; any earlier failure returns false
        /// with nothing spent.
        /// </summary>
        private bool TryCast(Player p, float charge)
        {
            ItemDrop.ItemData rune = GetEquippedRune(p);
            if (rune == null) return false;
            // Hardening runs before the quality is read so the level comes from the live item.
            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(rune);
            int level = RuneOfKenazPlugin.ClampLevel(rune.m_quality);
            // Cooldown and base cost are checked with shot false, so this path enforces the circle
            // cooldown.
            if (!CheckCanCast(p, level)) return false;
            // A negative value means even the base cost is out of reach.
            float affordable = AffordableCharge(p, level);
            if (affordable < 0f) return false;
            // Never promise more circle than the cap allows; silently under-charge.
            charge = Mathf.Min(Mathf.Clamp01(charge), affordable);
            // Under cast flow the charge shrinks to what _castE covers; a negative result means
            // the pool does not cover even the smallest circle.
            if (MagiaRuniczna.MagiaCastFlow.KenazOn)
            {
                charge = MagiaRuniczna.CastFlowRules.PartialCharge(_castE, charge,
                    cc => RuneOfKenazPlugin.EitrCostFor(level, cc), 1f);
                if (charge < 0f) { Msg("Za mało przepływu na krąg", throttle: true); return false; }
            }
            // Cost of the final, possibly reduced charge, before EitrRate scaling.
            float eitr = RuneOfKenazPlugin.EitrCostFor(level, charge);
            // Second check on the already reduced charge: if _castE still falls short of eitr,
            // only a diagnostic line is written and no message is shown.
            if (MagiaRuniczna.MagiaCastFlow.KenazOn &&
                !MagiaRuniczna.CastFlowRules.Enough(_castE, eitr))
            {
                MagiaRuniczna.MagiaDiag.Info("rzut.Kenaz",
                    "Kenaz: krąg nie powstał, zebrano " + _castE.ToString("0.##") +
                    " z " + eitr.ToString("0.##") + " Y");
                return false;
            }
            // The pool has already paid, so no eitr is taken from the player below.
            if (MagiaRuniczna.MagiaCastFlow.KenazOn) eitr = 0f;
            float radius = RadiusFor(level, charge);
            // Falls back to the player's position when the aim misses or lands out of range.
            Vector3 pos = GetCastPoint(p, level);
            try
            {
                // TryLay gets the first chance; only when it returns false is a FireZone spawned
                // with the pool built from _castE.
                if (!MagiaRuniczna.MagiaObjSpell.TryLay(MagiaRuniczna.MagiaRuneId.Kenaz))
                    FireZone.Spawn(pos, radius, MagiaRuniczna.MagiaStartPool.Start(100f, _castE, MagiaRuniczna.MagiaCastFlow.KenazOn), level);
            }
            catch (Exception ex)
            {
                // MagiaLog.Once with a fixed key keeps a repeating failure from flooding the log;
                // the player still gets a message each time.
                MagiaRuniczna.MagiaLog.Once(RuneOfKenazPlugin.Log, "kenaz.caster",
                    "Błąd przy rzucaniu: " + (ex == null ? null : ex.ToString()),
                    BepInEx.Logging.LogLevel.Error);
                Msg("Kenaz zawiódł");
                return false;
            }
            // Payment follows a successful spawn, so a throwing spawn costs nothing.
            if (eitr > 0f) MagiaRuniczna.MagiaEnergy.Pay(p, eitr,
                MagiaRuniczna.EnergyUse.Cast);

            // Do NOT rebuild this instance (HandEitr save/ApplyRoll/Refresh):
            // it goes inert on the Tool table and the saved roll would swap tiers.
            // Hardening now touches only the slot's live copy, by sid.
            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(
                GetEquippedRune(p));
            // Starts the circle cooldown. For example, with CooldownFor at 8, CooldownRemaining
            // reads 8 right after the cast and 0 eight seconds later.
            _lastCastTime = Time.time;
            _lastCooldown = Mathf.Max(0f, RuneOfKenazPlugin.CooldownFor(level));
            // The pool figure is recomputed with the same arguments used for the spawn, so the
            // message matches the spawned circle.
            Msg(string.Format("Kenaz · {0:0.#} m · pula {1:0} eitr", radius,
                MagiaRuniczna.MagiaStartPool.Start(100f, _castE, MagiaRuniczna.MagiaCastFlow.KenazOn)));
            // Stats count the cast and the eitr actually paid, which is 0 under cast flow.
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Kenaz);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Kenaz, eitr);
            return true;
        }

        internal static string FormatDuration(float seconds)
            => MagiaRuniczna.MagiaCasterKit.Duration(seconds);

        /// <summary>Fresh camera ray along the view direction. inRange tells whether
        /// the hit lies within the rune's reach of the player.</summary>
        private static bool TryAim(Player p, int level, out RaycastHit hit,
            out bool inRange, out float camDist)
        {
            // Out values are set first so every false return leaves them at defaults.
            hit = default; inRange = false; camDist = 0f;
            if (s_rayMask == 0)
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "terrain", "vehicle");
            GameCamera cam = GameCamera.instance;
            // A range of 0 or below disables aiming entirely.
            float maxDist = Mathf.Max(0f, RuneOfKenazPlugin.RangeFor(level));
            if (cam == null || maxDist <= 0f) return false;
            Transform tf = cam.transform;
            Vector3 eye = p.transform.position;
            // The ray starts at the camera, so its length adds the camera-to-player distance plus
            // 1.5 times the range plus 2 m. For example, 4 m of camera distance and a range of 20
            // gives 4 + 30 + 2 = 36 m; hits past the range are still reported, with inRange false.
            float span = Vector3.Distance(tf.position, eye) + maxDist * 1.5f + 2f;
            if (!Physics.Raycast(tf.position, tf.forward, out hit, span, s_rayMask,
                    QueryTriggerInteraction.Ignore)) return false;
            camDist = hit.distance;
            // Range is measured from the player, not the camera, with 0.5 m of slack: at range 20
            // a hit 20.4 m away counts as in range.
            inRange = Vector3.Distance(hit.point, eye) <= maxDist + 0.5f;
            return true;
        }

        /// <summary>Aim mark + live -m size across the legal spell range.</summary>
        private void UpdateMarker(Player p, int level, float radius)
        {
            // With the marker disabled in config it is hidden every frame instead of updated.
            if (!RuneOfKenazPlugin.ShowAimMarker.Value)
            {
                _marker.Hide();
                return;
            }
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out float camDist))
                _marker.Show(hit.point, hit.normal, radius, inRange, camDist);
            else _marker.Hide();
        }

        /// <summary>Where the line of sight meets anything, else at the caster's feet.</summary>
        private static Vector3 GetCastPoint(Player p, int level)
        {
            Vector3 eye = p.transform.position;
            // An out-of-range hit returns the player's position rather than the hit point.
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out _) && inRange)
                return hit.point;
            return eye;
        }

        // Cast flow: feed the pool toward the circle's cost; the bar shows its progress.
        private void AdvanceCastFlow(Player p)
        {
            // Only under cast flow. Asks GrantPool for eitr toward the cost of the current _area,
            // adds what was granted to _castE, and sets _charge to the progress ratio. Because
            // this runs after AdvanceCharge, the bar shows pool progress.
            if (!MagiaRuniczna.MagiaCastFlow.KenazOn) return;
            float cost = RuneOfKenazPlugin.EitrCostFor(_chargeLevel, _area);
            float space = float.MaxValue;   // target big enough; radius per charge
            float granted = MagiaRuniczna.MagiaCastFlow.GrantPool("Kenaz", _castE, cost, space);
            if (granted > 0f) _castE = MagiaRuniczna.CastFlowRules.Add(_castE, granted);
            _charge = MagiaRuniczna.CastFlowRules.Progress(_castE, cost);
            _poolText = MagiaRuniczna.MagiaCastFlow.PoolText(_castE, cost, float.MaxValue);
            // The pool, not affordability, limits progress here, so the capped flag is cleared.
            _capped = false;
        }

        /// <summary>
        /// Circle cost scaled by the global eitr rate; RealCost(level, 0) is the minimum eitr a
        /// circle needs.
        /// </summary>
        private static float RealCost(int level, float charge)
            => RuneOfKenazPlugin.EitrCostFor(level, charge) * EitrRate;

        /// <summary>
        /// Shot cost scaled by the same rate, used for the up-front check and the shot charge bar.
        /// </summary>
        private static float ShotReal(int level, float charge)
            => RuneOfKenazPlugin.ShotCostFor(level, charge) * EitrRate;

        /// <summary>
        /// Largest circle charge the player can pay for. It is 1 under cast flow or when the rate
        /// is 0 or below; otherwise MagiaEnergy.Afford works it out from the level's base and
        /// per-charge cost.
        /// </summary>
        private static float AffordableCharge(Player p, int level)
        {
            if (MagiaRuniczna.MagiaCastFlow.KenazOn) return 1f;
            if (EitrRate <= 0f) return 1f;
            return MagiaRuniczna.MagiaEnergy.Afford(p,
                RuneOfKenazPlugin.EitrBaseFor(level), RuneOfKenazPlugin.EitrChargeFor(level));
        }

        /// <summary>
        /// Inverts the linear shot cost, base + k times charge, against current eitr. For example,
        /// Peek 50 with rate 2 gives a budget of 25.01; with base 5 and k 10 the cap is 2.001. A
        /// budget below base returns -1, and k of 0 or below means no cap.
        /// </summary>
        private static float AffordableShot(Player p, int level)
        {
            float rate = EitrRate;
            if (rate <= 0f) return 1f;
            // The added 0.01 keeps float rounding from denying a charge that exactly matches the
            // available eitr.
            float budget = MagiaRuniczna.MagiaEnergy.Peek(p) / rate + 0.01f;
            float b = RuneOfKenazPlugin.ShotBaseFor(level);
            float k = RuneOfKenazPlugin.ShotChargeFor(level);
            if (budget < b) return -1f;
            if (k <= 0f) return float.MaxValue;
            return Mathf.Max(0f, (budget - b) / k);
        }

        /// <summary>
        /// Shots may pass 1 while circles stop at 1. For example, 0.95 plus 0.1 gives 1.05 for a
        /// shot and 1 for a circle.
        /// </summary>
        internal static float NextCharge(float charge, float step, bool shot)
            => shot ? charge + step : Mathf.Min(1f, charge + step);

        /// <summary>
        /// Adds one frame's share of ChargeTime, then clamps to what the player can afford. At
        /// ChargeTime 2 and 60 fps each frame adds about 0.0083, reaching 1 after 2 s.
        /// </summary>
        private void AdvanceCharge(Player p, bool shot)
        {
            // Saturation: the shot charge grows from the saturation pool instead.
            if (shot && MagiaRuniczna.MagiaEnergy.SatKenazOn)
            {
                AdvanceSat(p);
                return;
            }
            // A shot charge holds the hand too, over the same time the crystal needs.
            float need = Mathf.Max(0.1f, RuneOfKenazPlugin.ChargeTime.Value);
            float raw = NextCharge(_charge, Time.deltaTime / need, shot);
            float cap = shot ? AffordableShot(p, _chargeLevel)
                             : AffordableCharge(p, _chargeLevel);
            // A negative cap means the base cost cannot be paid, so the charge is held at 0.
            if (cap < 0f) cap = 0f;
            _capped = raw > cap + 0.0001f;
            _charge = Mathf.Min(raw, cap);
        }

        /// <summary>
        /// Each wheel notch moves _area by WheelSizeStep, or 0.1 if that config entry is missing,
        /// clamped to 0..affordable. For example, _area 0.3 with two notches up gives 0.5; with a
        /// cap of 0.4 it stops at 0.4 and reports capped.
        /// </summary>
        private void ApplyWheelSize(Player p)
        {
            if (RuneOfKenazPlugin.WheelSizesCircle == null
                || !RuneOfKenazPlugin.WheelSizesCircle.Value) return;
            int notch = KenazWheelBlock.ReadNotch();
            if (notch == 0) return;
            float step = RuneOfKenazPlugin.WheelSizeStep != null
                ? RuneOfKenazPlugin.WheelSizeStep.Value : 0.1f;
            float cap = AffordableCharge(p, _chargeLevel);
            if (cap < 0f) cap = 0f;
            float next = Mathf.Clamp(_area + notch * step, 0f, cap);
            // Capped is reported only when affordability, not the full size of 1, is what stopped
            // the area.
            _capped = next >= cap - 0.0001f && cap < 0.999f;
            _area = next;
        }

        // Ends the charge session; the caller decides how the charge UI closes.
        private void EndChargeSession()
        {
            // Guarded by _charging so End is called only to match the MagiaCastBusy.Begin made at
            // charge start.
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            _satE = 0f;
            _satHoldAt = Time.time;
            MagiaRuniczna.MagiaCastFlow.Release("Kenaz");
            MagiaRuniczna.MagiaHintHud.Clear("Kenaz.pocisk");
            KenazShot.HideCharge();
            MagiaRuniczna.MagiaPlaceRing.Hide("Kenaz");
        }

        // Circle radius for a charge, clamped by the hand limits.
        private static float RadiusFor(int level, float charge)
        {
            // The plugin's radius for the charge is passed through MagiaHandLimits, which may
            // clamp it.
            return MagiaRuniczna.MagiaHandLimits.Radius(
                MagiaRuniczna.MagiaRuneId.Kenaz, level,
                RuneOfKenazPlugin.RadiusForCharge(level, charge));
        }

        /// <summary>
        /// Draws the placement ring at any aim hit, in or out of range; it is hidden when the ray
        /// misses.
        /// </summary>
        private void ShowPlaceRing(Player p, int level, float radius, string key, Color color)
        {
            if (TryAim(p, level, out RaycastHit hit, out _, out _))
                MagiaRuniczna.MagiaPlaceRing.Show(key, hit.point, radius, color);
            else MagiaRuniczna.MagiaPlaceRing.Hide(key);
        }

        /// <summary>
        /// Drives a looping hum. Volume targets 0.28 times RuneSounds.Volume times (0.55 + 0.45
        /// times progress), and pitch goes from 0.8 to 1.25. For example, charge 0.5 at Volume 1
        /// gives 0.28 × 0.775 ≈ 0.217. While pouring, progress is the poured eitr over the pool for
        /// full radius.
        /// </summary>
        private void UpdateChargeHum()
        {
            float t = (_charging || _wasSaturating) ? 0.28f * RuneSounds.Volume
                * (0.55f + 0.45f * (_charging ? Mathf.Clamp01(_charge)
                    : _saturating != null ? Mathf.Clamp01(
                        _saturating.PouredEitr / Mathf.Max(1f,
                            RuneOfKenazPlugin.PoolForFullRadius(_saturating.Level))) : 0f))
                : 0f;
            if (_hum == null)
            {
                // The source is created only once there is something to hear and ZNetScene exists.
                if (t <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, spatial: false, minDist: 1f, maxDist: 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }
            // Volume moves toward the target by deltaTime/0.25 per frame while active and
            // deltaTime/0.15 while fading, which is 4 and about 6.7 volume units per second.
            _hum.volume = Mathf.MoveTowards(_hum.volume, t, Time.deltaTime / ((_charging || _wasSaturating) ? 0.25f : 0.15f));
            _hum.pitch = 0.8f + 0.45f * Mathf.Clamp01(_charging ? Mathf.Clamp01(_charge)
                : _saturating != null ? Mathf.Clamp01(
                    _saturating.PouredEitr / Mathf.Max(1f,
                        RuneOfKenazPlugin.PoolForFullRadius(_saturating.Level))) : 0f);
            if (_hum.volume > 0.0005f)
            { if (!_hum.isPlaying && _hum.clip != null) _hum.Play(); }
            // Only stop once silent: a Stop mid-fade would truncate the falloff.
            else if (_hum.isPlaying) _hum.Stop();
        }

        /// <summary>
        /// True while the dispel prompt is shown or a Block release is still to be swallowed.
        /// </summary>
        internal static bool SuppressBlock => s_hintShown || s_swallowRmb;

        /// <summary>True when this frame's Use would pour into the aimed
        /// Kenaz circle — Use held.</summary>
        internal static bool WouldConsumeUse(Player p)
        {
            // Only the local player can pour, so any other player returns false.
            if (p == null || p != Player.m_localPlayer) return false;
            return FindSaturateTarget(p) != null && UseHeld();
        }

        private static bool UseHeld()
            => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");

        private static bool PlayerTakesInput(Player p)
            => MagiaRuniczna.MagiaCasterKit.TakesInput(p);

        /// <summary>
        /// Returns the first equipped item that RuneOfKenazPlugin.IsRune accepts, via
        /// MagiaCasterKit.Equipped.
        /// </summary>
        internal static ItemDrop.ItemData GetEquippedRune(Player p)
            => MagiaRuniczna.MagiaCasterKit.Equipped(p,
                RuneOfKenazPlugin.IsRune);

        internal static bool IsRuneEquipped(Player p)
        {
            return GetEquippedRune(p) != null;
        }

        /// <summary>
        /// Time left on the circle cooldown. A cast at 10 s with an 8 s cooldown gives 3 at 15 s
        /// and 0 from 18 s on.
        /// </summary>
        private float CooldownRemaining()
            => Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);

        /// <summary>
        /// With throttle set, the message is dropped if any message, throttled or not, was shown
        /// within the last 0.75 s; an unthrottled call always shows and restarts that window.
        /// </summary>
        private void Msg(string text, bool throttle = false)
        {
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
            // Each distinct text gets its own diagnostic key.
            MagiaRuniczna.MagiaDiag.Info("msg." + text,
                "RuneOfKenaz: " + text);
        }

        // Scale applied to the rune's eitr costs; never negative.
        internal static float EitrRate => Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate());

        /// <summary>
        /// Full reset: ends the session and also clears _castE, hides the bar immediately, hides
        /// the marker and removes the shot preview and placement ring. It is used wherever charging
        /// must stop without a cast.
        /// </summary>
        private void StopCharging()
        {
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            _satE = 0f;
            _satHoldAt = Time.time;
            _castE = 0f;
            MagiaRuniczna.MagiaCastFlow.Release("Kenaz");
            MagiaRuniczna.MagiaHintHud.Clear("Kenaz.pocisk");
            _ui.HideImmediate();
            _marker.Hide();
            KenazShot.HideCharge();
            MagiaRuniczna.MagiaPlaceRing.Hide("Kenaz");
        }

        /// <summary>
        /// Per-frame entry. The stream queue runs in its own try so its failure cannot block the
        /// rest; on failure the queue is stopped, and a failing stop is only logged.
        /// </summary>
        private void Update()
        {
            try { KenazStreamQ.Tick(_charging || _wasSaturating); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                "RuneOfKenaz.StreamQ", ex);
                try { KenazStreamQ.Stop(null); }
                catch (Exception ex2) { MagiaRuniczna.MagiaLog.Site(
                    "RuneOfKenaz.StreamQ#stop", ex2); } }
            try
            {
                // Tick runs first so the hum, bar, marker, hint and ring tick on this frame's
                // state.
                Tick();
                UpdateChargeHum();
                _ui.Tick();
                _marker.Tick();
                _hint.Tick();
                _hoverRing.Tick();
                KenazHeat.Tick(Player.m_localPlayer);
            }
            catch (Exception ex)
            {
                // Charging is transient client state; never leave the player
                // stuck charging or a HUD canvas stranded by a thrown Tick.
                try { StopCharging(); } catch (Exception ex2) {
                    MagiaRuniczna.MagiaLog.Site("RuneOfKenaz.RuneCaster.Update#stop", ex2); }
                // E lives outside Tick: a stale swallow would eat the next RMB.
                s_hintShown = false;
                s_swallowRmb = false;
                _hint.HideImmediate();
                _hoverZone = null;
                _hoverRing.HideImmediate();
                _saturating = null;
                _wasSaturating = false;
                MagiaRuniczna.MagiaLog.Once(RuneOfKenazPlugin.Log, "kenaz.caster",
                    "Błąd w obsłudze runy: " + (ex == null ? null : ex.ToString()),
                    BepInEx.Logging.LogLevel.Error);
            }
            // Mouse wheel sizes the circle while this spell charges — or while any Kenaz
            // circle is in hand (held or aimed). Veto only while ours: a foreign rune's
            // placement wheel passes through untouched.
            KenazWheelBlock.Consume = ((_charging && _placeCircle) || AimedOwn(
                MagiaRuniczna.RuneCircleCore.CircleKind.Kenaz))
                && RuneOfKenazPlugin.WheelSizesCircle != null
                && RuneOfKenazPlugin.WheelSizesCircle.Value;
        }

        /// <summary>
        /// Per-frame state machine. The order of steps matters: gates come first, then the dispel,
        /// hover and pour helpers, then rune checks, and then either the charging branch or idle
        /// press handling.
        /// </summary>
        private void Tick()
        {
            if (Player.m_localPlayer == null) return;
            // An epoch change from the book gate cancels the charge once. If StopCharging throws,
            // EndChargeSession is tried so that busy state and cast flow are still released.
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                try { StopCharging(); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                    "RuneCaster.L247", ex);
                    try { EndChargeSession(); }
                    catch (Exception ex2) { MagiaRuniczna.MagiaLog.Site(
                        "RuneOfKenaz/RuneCaster.Tick#1", ex2); } }
            }

            Player p = Player.m_localPlayer;
            // Without a player or network instance every session, prompt, hover ring and pour
            // state is cleared.
            if (p == null || ZNet.instance == null)
            {
                StopCharging(); _prevHeld = false; ResetDispel();
                _hoverZone = null; _hoverRing.HideImmediate();
                _saturating = null; _wasSaturating = false; return;
            }
            // canAct folds in menus and input focus, placement mode, death and the radial menu;
            // when it is false, every branch below stops or hides its part.
            bool canAct = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial();
            // While E-charging, E belongs to the feed — no stale dispel look-up behind it.
            if (_charging) { s_hintShown = false; _hint.Set(false); }
            else UpdateDispel(p, canAct && MagiaRuniczna.MagiaBookAccess.InHandForInput(p));
            // The hover ring is suppressed during a charge so the placement ring is the only ring
            // shown.
            UpdateHoverBoundary(canAct && !_charging && MagiaRuniczna.MagiaBookAccess.InHandForInput(p));
            // UpdateSaturate runs before the attack logic, so a pour this frame sets
            // _wasSaturating and blocks a charge from starting below.
            UpdateSaturate(p, canAct && !_charging);

            ItemDrop.ItemData rune = GetEquippedRune(p);
            if (rune == null)
            {
                StopCharging();
                _prevHeld = false;
                return;
            }

            // Hardened every frame the rune is held, not just at cast time.
            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(rune);

            // The rune is no weapon: pin its condition at max so combat and the
            // odd ItemDrop.Save cannot grind it down.
            float maxDur = rune.GetMaxDurability();
            if (rune.m_durability < maxDur) rune.m_durability = maxDur;

            // Any loss of input control cancels a charge without casting.
            if (!canAct) { StopCharging(); _prevHeld = false; return; }

            // While pouring into a circle, attack does not start a charge.
            if (_wasSaturating)
            {
                _prevHeld = false;
                return;
            }

            // One key works as well as the usual mouse button (configurable).
            KeyCode alt = RuneOfKenazPlugin.AltKey.Value;
            // Attack, the gamepad attack or the configured extra key all count; KeyCode.None turns
            // the extra key off.
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                     || (alt != KeyCode.None && ZInput.GetKey(alt));
            bool pressed = held && !_prevHeld;
            _prevHeld = held;
            // Block is read on the press frame only, so holding it does not re-cancel a later
            // session.
            bool blockDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            if (_charging)
            {
                // A Use press switches this session to circle placement; nothing in the session
                // sets it back.
                if (MagiaRuniczna.MagiaBeam.UseDown()) _placeCircle = true;

                // <b>E</b> after <b>LMB</b>: the pool already holds saturation — fold it
                // into the cast feed once, then stop adding this session.
                if (_placeCircle && _satE > 0f && MagiaRuniczna.MagiaCastFlow.KenazOn)
                {
                    // Saturation gathered before the switch is moved into the cast pool once, and
                    // zeroing _satE keeps it from being added again.
                    _castE = MagiaRuniczna.CastFlowRules.Add(_castE, _satE);
                    _satE = 0f;
                    _satHoldAt = Time.time;
                }

                // Block cancels: any saturation pool triggers FlowBoostStart, any collected cast
                // pool goes to MagiaCastFlow.Cancel, then the session ends with the cancel
                // animation.
                if (blockDown)
                {
                    if (_satE > 0f) MagiaRuniczna.MagiaEnergy.FlowBoostStart();
                    if (_castE > 0f) MagiaRuniczna.MagiaCastFlow.Cancel(_castE);
                    EndChargeSession(); _ui.Cancel(); _marker.Hide();
                    Msg("Anulowano"); return;
                }

                // Release. Fields are copied first because EndChargeSession clears _placeCircle
                // and _satE before the cast runs.
                if (!held)
                {
                    float cArea = _area;
                    float cCharge = _charge;
                    int cLevel = _chargeLevel;
                    float satE = _satE;
                    bool satOn = MagiaRuniczna.MagiaEnergy.SatKenazOn;
                    bool circle = _placeCircle;
                    MagiaRuniczna.MagiaDiag.Info("rel.RuneOfKenaz",
                        "RuneOfKenaz: puszczenie, krąg=" + circle);
                    // A circle release always uses LightKind.Old; a shot lets MagiaLightThrow pick
                    // the kind from the saturation state.
                    var kind = circle ? MagiaRuniczna.LightKind.Old
                        : MagiaRuniczna.MagiaLightThrow.Kind(satOn,
                            satOn && SatCanFire(satE, cLevel), "Kenaz");
                    // The session ends before casting, so a throwing cast cannot leave the player
                    // stuck in the busy state.
                    EndChargeSession();
                    if (circle)
                    {
                        // The circle is laid with the wheel-sized area, not the charge progress.
                        if (TryCast(p, cArea)) { _ui.Cast(); _marker.Flash(); }
                        else { _ui.Cancel(); _marker.Hide(); }
                    }
                    else if (CheckCanCast(p, cLevel, true)
                            && (!satOn || kind == MagiaRuniczna.LightKind.Light
                                || SatCanFire(satE, cLevel))
                            && KenazShot.Fire(p, cLevel,
                                MagiaRuniczna.MagiaLightThrow.Charge(kind, cCharge),
                                satOn, satOn
                                    ? MagiaRuniczna.MagiaEnergy.SatExcess(0, satE)
                                    : 0f, kind == MagiaRuniczna.LightKind.Light))
                    {
                        // A charge is spent only after Fire succeeds, and only for kinds that
                        // LightThrowRules marks as spending one.
                        if (MagiaRuniczna.LightThrowRules.SpendsCharge(kind))
                            MagiaRuniczna.MagiaCharges.TrySpend("Kenaz", out _);
                        _ui.Cast(); _marker.Hide();
                    }
                    else { _ui.Cancel(); _marker.Hide(); }
                }
                else if (_placeCircle)
                {
                    // Circle mode: the shot preview and shot hint are cleared each frame, then
                    // charge, wheel size and pool are advanced in that order.
                    KenazShot.HideCharge();
                    MagiaRuniczna.MagiaHintHud.Clear("Kenaz.pocisk");
                    AdvanceCharge(p, false);
                    ApplyWheelSize(p);
                    AdvanceCastFlow(p);
                    // The radius shown and cast comes from _area; _charge only fills the bar.
                    float r = RadiusFor(_chargeLevel, _area);
                    _ui.ShotPayment = !_placeCircle && MagiaRuniczna.MagiaLightThrow.On
                        && MagiaRuniczna.MagiaEnergy.SatKenazOn
                        ? MagiaRuniczna.MagiaLightThrow.Payment(_satE) : null;
                    _ui.PayY = MagiaRuniczna.MagiaCastFlow.KenazOn;
                    _ui.PoolText = MagiaRuniczna.MagiaCastFlow.KenazOn ? _poolText : null;
                    // The bar shows progress, the radius and the scaled eitr cost for the current
                    // area.
                    _ui.SetCharge(_charge, r, RealCost(_chargeLevel, _area), _capped);
                    UpdateMarker(p, _chargeLevel, r);
                    ShowPlaceRing(p, _chargeLevel, r, "Kenaz", RuneVisual.RingColor);
                }
                else
                {
                    // Shot mode: no aim marker or placement ring, and the bar shows the range
                    // rather than a radius.
                    AdvanceCharge(p, true);
                    _marker.Hide();
                    MagiaRuniczna.MagiaPlaceRing.Hide("Kenaz");
                    float range = RuneOfKenazPlugin.RangeFor(_chargeLevel);
                    // Under saturation the bar cost is the gathered pool; otherwise it is the
                    // scaled cost at the current charge.
                    float shotCost = MagiaRuniczna.MagiaEnergy.SatKenazOn
                        ? _satE : ShotReal(_chargeLevel, _charge);
                    float fire = RuneOfKenazPlugin.ShotFireSeconds();
                    _ui.ShotPayment = !_placeCircle && MagiaRuniczna.MagiaLightThrow.On
                        && MagiaRuniczna.MagiaEnergy.SatKenazOn
                        ? MagiaRuniczna.MagiaLightThrow.Payment(_satE) : null;
                    _ui.PayY = MagiaRuniczna.MagiaEnergy.SatKenazOn;
                    _ui.SetCharge(_charge, range, shotCost, _capped);
                    // With cast presentation on, the preview follows _charge; otherwise under
                    // saturation it follows SatVisualCharge, which tracks how much has been paid.
                    KenazShot.ShowCharge(p, _chargeLevel, MagiaRuniczna.MagiaCastPresentation.Enabled
                        ? _charge : (MagiaRuniczna.MagiaEnergy.SatKenazOn
                            ? SatVisualCharge(_satE, _chargeLevel) : _charge));
                    MagiaRuniczna.MagiaHintHud.Set("Kenaz.pocisk",
                        "<color=#FF9A4A>Kula ognia  •  " + range.ToString("0") + " m  •  ogień " +
                        fire.ToString("0.0") + " s  •  E stawia krąg</color>", 36f);
                }
                // A charging frame never falls through to the press handling below.
                return;
            }

            // Idle: the wheel resizes an aimed own circle; a fresh attack press
            // starts a charge.
            NudgeStanding(MagiaRuniczna.RuneCircleCore.CircleKind.Kenaz);
            // A new session starts only on a press edge and while no KenazStreamQ stream is
            // active.
            if (pressed && !KenazStreamQ.Active)
            {
                int level = RuneOfKenazPlugin.ClampLevel(rune.m_quality);
                // With start true, the check skips the charge count and cooldown and requires only
                // the base shot cost.
                if (!CheckCanCast(p, level, true, true)) return;
                _charging = true;
                _placeCircle = false;
                // Paired with MagiaCastBusy.End in EndChargeSession and StopCharging.
                MagiaRuniczna.MagiaCastBusy.Begin();
                _charge = 0f;
                _satE = 0f;
                _satHoldAt = Time.time;
                _castE = 0f;
                _capped = false;
                _chargeLevel = level;
                _area = 0f;
                // Every session starts in shot mode, so the bar opens with the range and base shot
                // cost at charge 0.
                if (RuneOfKenazPlugin.ShowChargeBar.Value)
                {
                    _ui.Begin();
                    _ui.ShotPayment = !_placeCircle && MagiaRuniczna.MagiaLightThrow.On
                        && MagiaRuniczna.MagiaEnergy.SatKenazOn
                        ? MagiaRuniczna.MagiaLightThrow.Payment(_satE) : null;
                    _ui.PayY = _placeCircle
                        ? MagiaRuniczna.MagiaCastFlow.KenazOn
                        : MagiaRuniczna.MagiaEnergy.SatKenazOn;
                    _ui.SetCharge(0f, RuneOfKenazPlugin.RangeFor(level),
                        ShotReal(level, 0f), false);
                }
            }
        }

        private static bool AimedOwn(
            MagiaRuniczna.RuneCircleCore.CircleKind kind)
        {
            // Any exception counts as not aimed, so Update's wheel veto stays off.
            try
            {
                if (!MagiaRuniczna.MagiaBookAccess.InHandForInput(Player.m_localPlayer))
                    return false;
                return MagiaRuniczna.CircleAimHover.TryGetAimedCircle(
                    out MagiaRuniczna.RuneCircleCore.CircleKind ak, out _, out _)
                    && ak == kind;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                "RuneCaster.L208", ex); return false; }
        }

        /// <summary>One wheel notch while aiming at our own circle resizes it
        /// through FireZone.TryNudgeRadius.</summary>
        private static void NudgeStanding(
            MagiaRuniczna.RuneCircleCore.CircleKind kind)
        {
            // Finds the aimed circle's id and resizes the first live FireZone with that instance
            // id by the wheel notch count.
            if (!MagiaRuniczna.CircleAimHover.TryGetAimedCircle(
                    out MagiaRuniczna.RuneCircleCore.CircleKind ak, out int id, out _))
                return;
            if (ak != kind) return;
            int notch = KenazWheelBlock.ReadNotch();
            if (notch == 0) return;
            for (int i = 0; i < FireZone.s_all.Count; i++)
            {
                FireZone fz = FireZone.s_all[i];
                if (fz != null && fz.GetInstanceID() == id)
                {
                    fz.TryNudgeRadius(notch);
                    return;
                }
            }
        }

        private void UpdateHoverBoundary(bool canShow)
        {
            // The target is recomputed every frame and is null when showing is not allowed or
            // boundaries are disabled in config.
            FireZone target = canShow && RuneOfKenazPlugin.ShowBoundaryOnHover.Value
                ? FindHoveredZone(_hoverZone) : null;
            _hoverZone = target;
            if (target != null)
            {
                _hoverRing.Show(target.Center, target.Radius,
                    MagiaRuniczna.RuneCircleCore.BoundaryAlpha(
                        RuneOfKenazPlugin.BoundaryAlpha.Value, 1f, 1f),
                    MagiaRuniczna.RuneCircleCore.BoundaryWidth(
                        RuneOfKenazPlugin.BoundaryWidth.Value),
                    new Color?(RuneVisual.RingColor), false);
                // While pouring, UpdateSaturate writes the hint, so this text is skipped.
                if (!_wasSaturating)
                {
                    string pour = MagiaRuniczna.RuneCircleCore.FormatIdlePour(
                        "Kenaz", "#E08048", target.PouredEitr, target.Radius);
                    // UpdateDispel ran earlier in Tick, so s_hintShown reflects this frame; the
                    // dispel hint is appended to the pour status.
                    if (s_hintShown)
                        _hint.SetText(pour + "  ·  " + MagiaRuniczna.RuneCircleCore.DispelHintNamed("Kenaz"));
                    else _hint.SetText(pour);
                    // Distance to the circle centre sets the hint's priority; a failure here is
                    // logged without dropping the hint.
                    try { _hint.SetPriority(Vector3.Distance(
                            Player.m_localPlayer.transform.position, target.Center)); }
                        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                            "RuneCaster.UpdateHoverBoundary#1", ex); }
                    _hint.Set(true);
                }
            }
            else
            {
                _hoverRing.Hide();
                // The hint is hidden only when neither pouring nor the dispel prompt uses it.
                if (!_wasSaturating && !s_hintShown) _hint.Set(false);
            }
        }

        private static FireZone FindHoveredZone(FireZone current)
        {
            // Matches the aimed circle id against live FireZones, skipping null, inactive and
            // dispelling ones.
            if (FireZone.s_all.Count == 0) return null;
            if (!MagiaRuniczna.CircleAimHover.TryGetAimedCircle(
                    out MagiaRuniczna.RuneCircleCore.CircleKind ak, out int id, out _))
                return null;
            if (ak != MagiaRuniczna.RuneCircleCore.CircleKind.Kenaz) return null;
            foreach (FireZone zone in FireZone.s_all)
            {
                if (zone == null) continue;
                if (!zone.IsActive || zone.IsDispelling) continue;
                if (zone.GetInstanceID() == id) return zone;
            }
            return null;
        }

        private static GameObject HoverObject(Player p)
        {
            try
            {
                // The field accessor is bound once and reused; any failure is logged and gives
                // null.
                if (s_hovering == null)
                    s_hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                return s_hovering.Invoke(p);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                "RuneCaster.L415", ex); return null; }
        }

        /// <summary>Kenaz circle the player can pour into right now.</summary>
        private static FireZone FindSaturateTarget(Player p)
        {
            // Same matching as FindHoveredZone, but the id comes from
            // MagiaCirclePour.TryGetPourable rather than the aim hover.
            if (p == null || FireZone.s_all.Count == 0) return null;
            if (!MagiaRuniczna.MagiaCirclePour.TryGetPourable(p,
                    out MagiaRuniczna.RuneCircleCore.CircleKind kind, out int id))
                return null;
            if (kind != MagiaRuniczna.RuneCircleCore.CircleKind.Kenaz) return null;
            foreach (FireZone zone in FireZone.s_all)
            {
                if (zone == null) continue;
                if (!zone.IsActive || zone.IsDispelling) continue;
                if (zone.GetInstanceID() == id) return zone;
            }
            return null;
        }

        private void UpdateSaturate(Player p, bool canAct)
        {
            // Whenever Use is up, a hover lock on a Kenaz circle is released, whatever state
            // follows.
            try { if (!ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse"))
                MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(
                    MagiaRuniczna.RuneCircleCore.CircleKind.Kenaz); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                "RuneCaster.UpdateSaturate#1", ex); }
            // Pour state is rebuilt every frame; it stays set only if Use still pours this frame.
            bool wasPouring = _wasSaturating;
            _wasSaturating = false;
            _saturating = null;
            if (!canAct) { if (wasPouring) _ui.HideImmediate(); try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Kenaz); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#2", ex); } return; }
            FireZone zone = FindSaturateTarget(p);
            if (zone == null)
            {
                if (wasPouring) _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(
                    MagiaRuniczna.RuneCircleCore.CircleKind.Kenaz); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                    "RuneCaster.UpdateSaturate#3", ex); }
                return;
            }
            // A pourable circle without Use held shows only the idle pour status.
            if (!UseHeld())
            {
                if (wasPouring) _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(
                    MagiaRuniczna.RuneCircleCore.CircleKind.Kenaz); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                    "RuneCaster.UpdateSaturate#4", ex); }
                _hint.SetText(MagiaRuniczna.RuneCircleCore.FormatIdlePour(
                    "Kenaz", "#E08048", zone.PouredEitr, zone.Radius));
                _hint.Set(true);
                return;
            }
            _saturating = zone;
            _wasSaturating = true;
            // Hover is locked on this zone so the pour keeps its target while Use is held.
            try { MagiaRuniczna.CircleAimHover.LockHover(
                MagiaRuniczna.RuneCircleCore.CircleKind.Kenaz,
                zone.GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                "RuneCaster.UpdateSaturate#5", ex); }
            // Per-second config rate turned into this frame's scaled cost. For example, rate 20
            // with EitrRate 1 at 60 fps costs about 0.333 per frame.
            float rate = Mathf.Max(0f, RuneOfKenazPlugin.SaturateEitrPerSec.Value);
            float cost = rate * EitrRate * Time.deltaTime;
            float grant = 0f;
            bool flow = MagiaRuniczna.MagiaEnergy.FlowOn;
            // In flow mode FlowGrant decides the amount, so the up-front cost check is skipped.
            if (flow)
            {
                grant = MagiaRuniczna.MagiaEnergy.FlowGrant("wlew:Kenaz",
                    rate * Time.deltaTime);
                cost = 0f;   // flow mode pays through FlowGrant
            }
            // Not enough eitr ends the pour for this frame and releases the lock on the zone.
            if (cost > 0.0001f && !MagiaRuniczna.MagiaEnergy.Have(p, cost))
            {
                Msg("Za mało Eitru", true);
                _hint.Set(false);
                _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHover(zone.GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#6", ex); }
                return;
            }
            // Amount added to the circle this frame: the flow grant, or the unscaled per-frame
            // rate.
            float grantUsed = flow ? grant : rate * Time.deltaTime;
            if (cost > 0.0001f)
            {
                MagiaRuniczna.MagiaEnergy.Pay(p, grantUsed, MagiaRuniczna.EnergyUse.Pour);
                MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Kenaz,
                    grantUsed);
            }
            MagiaRuniczna.MagiaPourFx.Local(zone.transform, grantUsed, 1);
            float newE = zone.PouredEitr + grantUsed;
            // The poured value is written only when it grows. The paid share is 0 in flow mode,
            // where FlowGrant already accounted for it.
            if (newE > zone.PouredEitr + 0.0001f)
                zone.SetPouredPaid(newE, cost > 0.0001f ? grantUsed : 0f);
            float newR = zone.Radius;
            float poolForFull = RuneOfKenazPlugin.PoolForFullRadius(zone.Level);
            float free = flow ? MagiaRuniczna.MagiaEnergy.FlowFree : rate * EitrRate;
            _hint.SetText(MagiaRuniczna.RuneCircleCore.FormatPourLive("Kenaz", "#E08048", newE, 0f, free));
            _hint.Set(true);
            if (RuneOfKenazPlugin.ShowChargeBar.Value)
            {
                if (!_ui.IsVisible) _ui.Begin();
                // Bar fill is the pour progress toward full radius. For example, 30 poured toward
                // 120 gives 0.25; the 1 floor avoids dividing by zero.
                float frac = Mathf.Clamp01(newE / Mathf.Max(1f, poolForFull));
                _ui.SetPour(frac, newE, newR, newR, free);
            }
            else _ui.HideImmediate();
        }

        /// <summary>
        /// Clears both static dispel flags and the hint at once.
        /// </summary>
        private void ResetDispel()
        {
            s_hintShown = false;
            s_swallowRmb = false;
            _hint.HideImmediate();
        }

        private void UpdateDispel(Player p, bool canAct)
        {
            if (_wasSaturating) return;   // UpdateSaturate owns RMB; don't steal it here
            bool blockHeld = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            bool blockDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            // The swallow stays armed only while Block remains held.
            if (s_swallowRmb && !blockHeld) s_swallowRmb = false;

            FireZone zone = canAct ? FindNearbyZone(p) : null;
            long playerId = p.GetPlayerID();
            // The prompt shows when a nearby circle can be dispelled by this player, except when
            // Block was already held before the prompt appeared. This way walking onto a circle
            // with Block held does not arm a dispel; a fresh press or a release is needed.
            if (!(zone != null && zone.CanBeDispelledBy(playerId))) s_hintShown = false;
            else if (!s_hintShown && blockHeld && !blockDown) s_hintShown = false;
            else s_hintShown = true;

            int zoneId = zone != null ? zone.GetInstanceID() : 0;
            // MagiaDispelHold.Ready is fed every frame with the zone id, the prompt state and
            // Block held, and returns true on the frame the dispel should fire.
            if (MagiaRuniczna.MagiaDispelHold.Ready("Kenaz", zoneId, s_hintShown, blockHeld, null))
            {
                zone.RequestDispel(playerId);
                // Arming the swallow keeps the Block release that follows from reaching other
                // handlers.
                s_swallowRmb = true;
                s_hintShown = false;
                _hint.HideImmediate();
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, MagiaRuniczna.RuneCircleCore.DispelMessage); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                    "RuneCaster.L534", ex); Msg(MagiaRuniczna.RuneCircleCore.DispelMessage); }
                return;
            }

            // Holding Block over a shown prompt arms the swallow before the dispel fires.
            if (s_hintShown && blockHeld) s_swallowRmb = true;

            // Idle hover on Kenaz circle: saturation HUD.
            if (s_hintShown && !_wasSaturating)
            {
                // With the prompt up, the hovered circle's pour status is shown before the dispel
                // hint; without a hovered circle only the dispel hint shows.
                FireZone target = FindHoveredZone(null);
                if (target != null)
                {
                    string pour = MagiaRuniczna.RuneCircleCore.FormatIdlePour(
                        "Kenaz", "#E08048", target.PouredEitr, target.Radius);
                    _hint.SetText(pour + "  ·  " + MagiaRuniczna.RuneCircleCore.DispelHintNamed("Kenaz"));
                    try { _hint.SetPriority(Vector3.Distance(
                            p.transform.position, target.Center)); }
                        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site(
                            "RuneCaster.UpdateDispel#1", ex); }
                    _hint.Set(true);
                }
                else
                {
                    _hint.SetText(MagiaRuniczna.RuneCircleCore.DispelHintNamed("Kenaz"));
                    _hint.Set(true);
                }
            }
        }

        private static FireZone FindNearbyZone(Player p)
        {
            // Same lookup as FindSaturateTarget: the pourable circle id is matched against live,
            // undispelled zones.
            if (p == null || FireZone.s_all.Count == 0) return null;
            if (!MagiaRuniczna.MagiaCirclePour.TryGetPourable(p,
                    out MagiaRuniczna.RuneCircleCore.CircleKind kind, out int id))
                return null;
            if (kind != MagiaRuniczna.RuneCircleCore.CircleKind.Kenaz) return null;
            foreach (FireZone zone in FireZone.s_all)
            {
                if (zone == null) continue;
                if (!zone.IsActive || zone.IsDispelling) continue;
                if (zone.GetInstanceID() == id) return zone;
            }
            return null;
        }

        // ---- Shot saturation ----
        //
        // While a shot charges with saturation on, eitr flows into pool E; the shot
        // fires from that pool on release. Lost when the charge session ends.

        private float _satE;       // pool E
        /// <summary>
        /// Time of the last saturation reset; with light throw on, AdvanceSat waits 0.2 s after it
        /// before drawing again.
        /// </summary>
        private float _satHoldAt;

        /// <summary>
        /// Draws flow eitr into _satE up to a ceiling of 100000 and turns the pool into shot charge
        /// through SatCharge. The cap flag stays false because the pool, not affordability, sets
        /// the size.
        /// </summary>
        private void AdvanceSat(Player p)
        {
            if (MagiaRuniczna.MagiaLightThrow.On
                && Time.time - _satHoldAt <= 0.2f) return;
            // Headroom left under the ceiling; it is clamped at 0 so a request is never negative.
            float shot = 100000f - _satE;
            if (shot < 0f) shot = 0f;
            float grant = MagiaRuniczna.MagiaEnergy.FlowGrant("nasyc:Kenaz", shot);
            if (grant > 0f)
            {
                _satE += grant;
            }
            _charge = SatCharge(_satE, _chargeLevel);
            _capped = false;
        }

        /// <summary>
        /// Maps pool power to a shot charge using the level's shot base and per-charge cost.
        /// </summary>
        private static float SatCharge(float e, int level)
            => MagiaRuniczna.SaturationRules.ShotCharge(
                MagiaRuniczna.MagiaLightThrow.Power(
                    RuneOfKenazPlugin.ShotBaseFor(level),
                    MagiaRuniczna.MagiaEnergy.SatPower(0, e)),
                RuneOfKenazPlugin.ShotBaseFor(level),
                RuneOfKenazPlugin.ShotChargeFor(level));

        // The orb that flies is full-pool size; visual only follows how much paid.
        private static float SatVisualCharge(float e, int level)
            => SatCharge(MagiaRuniczna.MagiaEnergy.SatVisual(0, e), level);

        /// <summary>
        /// A shot from the pool can fire only once pool power meets the level's base shot cost, as
        /// judged by SaturationRules.CanFire.
        /// </summary>
        private static bool SatCanFire(float e, int level)
            => MagiaRuniczna.SaturationRules.CanFire(
                MagiaRuniczna.MagiaEnergy.SatPower(0, e),
                RuneOfKenazPlugin.ShotBaseFor(level));
    }
}
