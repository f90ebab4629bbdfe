/*
 * Drives the local player's Fehu rune once per frame. Update ticks the tempo overdrive, then Tick
 * reads attack or alt-key, Use and Block input and picks one path: charge a session, place a
 * circle on release, pour Eitr into an aimed circle while Use is held, or dispel an own circle by
 * holding Block. Instance fields such as _charging, _placeCircle, _charge, _area and _castE carry
 * the session. Tick starts it, the Advance and Apply methods grow it, StopCharging or
 * EndChargeSession clear it, and TryCast uses it on release. Static flags s_hintShown and
 * s_swallowRmb report through SuppressBlock when Block input belongs to the dispel hint, and any
 * exception in the tick resets session and hint state.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RuneOfFehu
{
    /// <summary>
    /// Unity component; all of its work happens in Update, so it acts only while enabled on an
    /// active GameObject.
    /// </summary>
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Starts far in the past, so on the first cast CooldownRemaining computes -9999 + 0 -
        /// Time.time, which clamps to 0 and never blocks.
        /// </summary>
        private float _lastCastTime = -9999f;
        /// <summary>
        /// Same trick for message throttling: the first throttled Msg is always more than 0.75 s
        /// after this value, so it is shown.
        /// </summary>
        private float _lastMsgTime = -9999f;
        /// <summary>
        /// Charge and pour bar; hidden, begun, cancelled or flashed by the paths below and advanced
        /// by _ui.Tick in Update.
        /// </summary>
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        /// <summary>
        /// Aim marker drawn at the raycast hit while placing a circle.
        /// </summary>
        private readonly AimMarker _marker = new AimMarker();
        /// <summary>
        /// Hint text shown for hovered, pourable or dispellable circles; several paths write it, so
        /// their guards decide which text wins.
        /// </summary>
        private readonly MagiaRuniczna.DispelHintUI _hint = new MagiaRuniczna.DispelHintUI("RuneOfFehu");
        /// <summary>
        /// Boundary ring drawn around an own circle while the player looks at it idle.
        /// </summary>
        private readonly SurfaceRing _hoverRing = new SurfaceRing("HoverBoundary");

        /// <summary>
        /// Runs before any spawn. Cooldown is checked first, so a rune on cooldown reports that and
        /// not missing Eitr. The needed amount is RealCost at charge 0, the base cost scaled by
        /// EitrRate. Two different messages separate "maximum Eitr is below the cost" from "current
        /// Eitr is below the cost".
        /// </summary>
        private bool CheckCanCast(Player p, int level)
        {
            // Seconds left from the last successful cast's stored cooldown; e.g. 1.34 is shown as
            // "1.3".
            float cooldown = CooldownRemaining();
            if (cooldown > 0f)
            {
                Msg($"Fehu – odnowienie {cooldown:0.0} s", true);
                return false;
            }

            // Koszt zaliczany Eitrem na wejściu.
            float needed = RealCost(level, 0f);
            // In flow mode Eitr comes from the cast-flow pool gathered while charging, so the
            // player's own Eitr is not checked here.
            if (MagiaRuniczna.MagiaCastFlow.FehuOn) needed = 0f;
            if (needed > 0f && !MagiaRuniczna.MagiaEnergy.Have(p, needed))
            {
                if (MagiaRuniczna.MagiaEnergy.Cap(p) < needed) Msg($"Za mało Eitru (potrzeba {needed:0}, najwyżej {MagiaRuniczna.MagiaEnergy.Cap(p):0})", true);
                else Msg($"Za mało Eitru (potrzeba {needed:0}, masz {MagiaRuniczna.MagiaEnergy.Peek(p):0})", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Final cast on release. It re-reads the equipped rune and level, gates on CheckCanCast,
        /// clamps the requested charge to what can be paid, spawns the circle and only then pays
        /// and starts the cooldown. A false return means nothing was paid and the cooldown was not
        /// started.
        /// </summary>
        private bool TryCast(Player p, float charge)
        {
            ItemDrop.ItemData rune = GetEquippedRune(p);
            // The rune may have been unequipped between release and cast; return quietly with no
            // message.
            if (rune == null) return false;
            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(rune);
            // Level comes from item quality, clamped by the plugin, so cost, radius, range and
            // cooldown all use the same level.
            int level = RuneOfFehuPlugin.ClampLevel(rune.m_quality);
            if (!CheckCanCast(p, level)) return false;

            // Fraction of full charge the player can afford; a negative value means not even the
            // base cost.
            float canPay = AffordableCharge(p, level);
            if (canPay < 0f) return false;
            // E.g. requested 1.3 with canPay 0.6: Clamp01 gives 1.0, then Min gives 0.6.
            charge = Mathf.Min(Mathf.Clamp01(charge), canPay);

            // Pula narasta z przepływu; krąg powstaje tylko, gdy wystarczy jej na koszt.
            if (MagiaRuniczna.MagiaCastFlow.FehuOn)
            {
                // The collected pool _castE is turned into the largest charge whose cost it
                // covers; the cost function is evaluated for each candidate charge cc at this
                // level.
                charge = MagiaRuniczna.CastFlowRules.PartialCharge(_castE, charge,
                    cc => RuneOfFehuPlugin.EitrCostFor(level, cc));
                // Negative means the pool does not reach the smallest circle cost.
                if (charge < 0f) { Msg("Za mało przepływu na krąg", true); return false; }
            }

            // Cost at the final charge; the same number feeds the start pool, the payment and the
            // stats.
            float cost = RuneOfFehuPlugin.EitrCostFor(level, charge);
            // Second guard in flow mode: the pool must still cover the cost at the charge
            // PartialCharge picked.
            if (MagiaRuniczna.MagiaCastFlow.FehuOn && !MagiaRuniczna.CastFlowRules.Enough(_castE, cost))
            {
                MagiaRuniczna.MagiaDiag.Info("rzut.Fehu", $"Fehu: krąg nie powstał, zebrano {_castE:0.##} z {cost:0.##} Y");
                return false;
            }
            // Radius and position are computed before spawning. GetCastPoint falls back to the
            // player's feet when the aim ray misses or lands out of range.
            float radius = RadiusFor(level, charge);
            Vector3 at = GetCastPoint(p, level);
            try
            {
                string castErr;
                // Short-circuit order: if TryLay returns true, WorkZone.TrySpawn is not called and
                // the cast counts as successful. Only when both fail is castErr shown.
                if (!MagiaRuniczna.MagiaObjSpell.TryLay(MagiaRuniczna.MagiaRuneId.Fehu)
                    && !WorkZone.TrySpawn(
                        at,
                        radius,
                        MagiaRuniczna.MagiaStartPool.Start(
                            MagiaRuniczna.MagiaDesignConstants.InitialPoolFromCastCost(cost),
                            _castE,
                            MagiaRuniczna.MagiaCastFlow.FehuOn),
                        level,
                        out castErr))
                {
                    // TrySpawn may leave castErr null, so a generic failure text is used then.
                    Msg(castErr ?? "Fehu zawiódł", true);
                    return false;
                }
            }
            catch (Exception e)
            {
                // Logged once per key, so a spawn that keeps throwing does not flood the log,
                // while the player still sees the short message each time.
                MagiaRuniczna.MagiaLog.Once(RuneOfFehuPlugin.Log, "fehu.caster",
                    "Błąd przy rzucaniu: " + e, LogLevel.Error);
                Msg("Fehu zawiódł", false);
                return false;
            }
            // Eitr is paid only after the spawn succeeded, and never in flow mode, where the pool
            // already supplied it.
            if (cost > 0f && !MagiaRuniczna.MagiaCastFlow.FehuOn)
                MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
            // The rune is looked up again rather than reused; the hardening call accepts whatever
            // is equipped now.
            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(GetEquippedRune(p));
            _lastCastTime = Time.time;
            // The cooldown is stored per cast, so a later quality change does not alter a cooldown
            // already running; negative config values count as none.
            _lastCooldown = Mathf.Max(0f, RuneOfFehuPlugin.CooldownFor(level));
            // Recomputes the start pool with the same arguments as the spawn, so the shown number
            // matches what was handed to the zone.
            Msg($"Fehu · {radius:0.#} m · pula {MagiaRuniczna.MagiaStartPool.Start(MagiaRuniczna.MagiaDesignConstants.InitialPoolFromCastCost(cost), _castE, MagiaRuniczna.MagiaCastFlow.FehuOn):0} eitr");
            // Stats are recorded only on the success path, after payment.
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Fehu);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Fehu, cost);
            return true;
        }

        internal static string FormatDuration(float seconds) =>
            MagiaRuniczna.MagiaCasterKit.Duration(seconds);

        // --- celownik ---
        private static bool TryAim(Player p, int level, out RaycastHit hit,
                                   out bool inRange, out float camDist)
        {
            // TryAim casts a ray from the game camera along its forward axis. It returns true on
            // any hit and reports separately whether the hit lies within reach of the player's
            // body. All out values are reset first, so callers can read them after a false return.
            hit = default;
            inRange = false;
            camDist = 0f;
            // The layer mask is built lazily on first use; 0 means not built yet.
            if (s_rayMask == 0)
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "terrain", "vehicle");
            GameCamera gc = GameCamera.instance;
            float reach = Mathf.Max(0f, RuneOfFehuPlugin.RangeFor(level));
            // No camera, or a level whose range is zero or less, gives no aim at all.
            if (gc == null || reach <= 0f) return false;
            Transform cam = gc.transform;
            Vector3 body = p.transform.position;
            // The ray starts at the camera, so it gets the camera-to-body distance plus slack.
            // E.g. camera 4 m behind, reach 10: 4 + 15 + 2 = 21 m.
            float maxDist = Vector3.Distance(cam.position, body) + reach * 1.5f + 2f;
            if (!Physics.Raycast(cam.position, cam.forward, out hit, maxDist, s_rayMask,
                                 QueryTriggerInteraction.Ignore)) return false;
            camDist = hit.distance;
            // Range is measured from the body to the hit point, with 0.5 m tolerance; a 10 m reach
            // accepts hits up to 10.5 m away.
            inRange = Vector3.Distance(hit.point, body) <= reach + 0.5f;
            return true;
        }

        /// <summary>
        /// Shows the marker at the aim hit, coloured by inRange, or hides it when aiming is
        /// disabled in config or the ray misses.
        /// </summary>
        private void UpdateMarker(Player p, int level, float radius)
        {
            if (!RuneOfFehuPlugin.ShowAimMarker.Value) { _marker.Hide(); return; }
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out float camDist))
                _marker.Show(hit.point, hit.normal, radius, inRange, camDist);
            else _marker.Hide();
        }

        private static Vector3 GetCastPoint(Player p, int level)
        {
            // An out-of-range hit is ignored and the circle is placed at the player's own
            // position.
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out _) && inRange) return hit.point;
            return p.transform.position;
        }

        /// <summary>
        /// Flow mode only. Each frame the pool is topped up toward the cost of the circle size
        /// currently set by the wheel. The grant is limited by the room FehuJeranRoom leaves for
        /// the collected amount. The bar then shows collected against needed. _charge is
        /// overwritten here after AdvanceCharge, and _capped is cleared, so no affordability
        /// ceiling is shown in this mode.
        /// </summary>
        private void AdvanceCastFlow(Player p)
        {
            if (!MagiaRuniczna.MagiaCastFlow.FehuOn) return;
            float baseCost = RuneOfFehuPlugin.EitrCostFor(_chargeLevel, _area);
            float jRoom = MagiaRuniczna.MagiaLimits.FehuJeranRoom(_castE);
            float got = MagiaRuniczna.MagiaCastFlow.GrantPool("Fehu", _castE, baseCost, jRoom);
            if (got > 0f) _castE = MagiaRuniczna.CastFlowRules.Add(_castE, got);
            _charge = MagiaRuniczna.CastFlowRules.Progress(_castE, baseCost);
            _poolText = MagiaRuniczna.MagiaCastFlow.PoolText(_castE, baseCost,
                MagiaRuniczna.MagiaLimits.FehuJeranRoom(_castE));
            _capped = false;
        }

        /// <summary>
        /// Cost the player actually needs: plugin cost times the global rate, which is 0 when the
        /// rate is zero or negative.
        /// </summary>
        private static float RealCost(int level, float charge) =>
            RuneOfFehuPlugin.EitrCostFor(level, charge) * EitrRate;

        // Runa trzymana ponad stan Eitru zaklina się do stanu Eitru (nie blokuje).
        private static float AffordableCharge(Player p, int level)
        {
            // Flow mode and a zero rate both make any charge affordable, so 1 (full) is returned.
            if (MagiaRuniczna.MagiaCastFlow.FehuOn) return 1f;
            if (EitrRate <= 0f) return 1f;
            return MagiaRuniczna.MagiaEnergy.Afford(p,
                RuneOfFehuPlugin.EitrBaseFor(level), RuneOfFehuPlugin.EitrChargeFor(level));
        }

        /// <summary>
        /// Grows _charge by frame time over the configured charge time; the 0.1 s floor avoids
        /// division by zero. E.g. chargeTime 2 s at 60 fps adds about 0.0083 per frame and reaches
        /// full after about 2 s.
        /// </summary>
        private void AdvanceCharge(Player p)
        {
            float chargeTime = Mathf.Max(0.1f, RuneOfFehuPlugin.ChargeTime.Value);
            // nalicza PRĘDKOŚĆ (nie wall-clock) -> szybkość nie zależy od FPS
            float want = Mathf.Min(1f, _charge + Time.deltaTime / chargeTime);
            float canPay = AffordableCharge(p, _chargeLevel);
            // A negative afford value means even the base cost is out of reach; it is treated as 0
            // so the charge stays at 0.
            if (canPay < 0f) canPay = 0f; // cap wyczerpany
            // The small epsilon keeps float noise from flagging capped when want and canPay are
            // equal.
            _capped = want > canPay + 0.0001f;          // jest sufit i upływ go uderzył
            _charge = Mathf.Min(want, canPay);
        }

        /// <summary>
        /// Resizes the circle with mouse-wheel notches while placing. E.g. _area 0.3, notch +1,
        /// step 0.10 gives 0.4. If canPay is 0.35 the result clamps to 0.35 and _capped turns on,
        /// because the affordable limit is below full.
        /// </summary>
        private void ApplyWheelSize(Player p)
        {
            // The feature is off when the config entry is missing or disabled.
            if (RuneOfFehuPlugin.WheelSizesCircle == null || !RuneOfFehuPlugin.WheelSizesCircle.Value) return;
            int notch = FehuWheelBlock.ReadNotch();
            if (notch == 0) return;
            // Falls back to a 0.10 step when the config entry is absent.
            float step = RuneOfFehuPlugin.WheelSizeStep != null ? RuneOfFehuPlugin.WheelSizeStep.Value : 0.10f;
            float canPay = AffordableCharge(p, _chargeLevel);
            if (canPay < 0f) canPay = 0f;
            float next = Mathf.Clamp(_area + notch * step, 0f, canPay);
            // Capped only when the size sits at the affordable limit and that limit is below full;
            // at a full 1.0 the UI shows no ceiling.
            _capped = next >= canPay - 0.0001f && canPay < 0.999f;
            _area = next;
        }

        /// <summary>
        /// The plugin maps charge to a raw radius, then the shared hand limits clamp it for this
        /// rune and level.
        /// </summary>
        private static float RadiusFor(int level, float charge) =>
            MagiaRuniczna.MagiaHandLimits.Radius(MagiaRuniczna.MagiaRuneId.Fehu, level,
                RuneOfFehuPlugin.RadiusForCharge(level, charge));

        /// <summary>
        /// Ends the session without resetting _castE or hiding the bar and marker; callers that use
        /// it decide how the UI exits (cancel animation, cast flash or hide). MagiaCastBusy.End
        /// runs only if a session was open, keeping Begin and End paired.
        /// </summary>
        private void EndChargeSession()
        {
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            // Pula umiera razem z sesją, jeśli krąg nie powstał.
            MagiaRuniczna.MagiaCastFlow.Release("Fehu");
            FehuTempo.Hide();
            MagiaRuniczna.MagiaHintHud.Clear("Fehu.motyka");
            MagiaRuniczna.MagiaPlaceRing.Hide("Fehu");
        }

        /// <summary>
        /// Draws the shared placement ring at the aim hit; unlike GetCastPoint it ignores inRange
        /// and only hides when the ray misses.
        /// </summary>
        private void ShowPlaceRing(Player p, int level, float radius, string key, Color color)
        {
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out _)) MagiaRuniczna.MagiaPlaceRing.Show(key, hit.point, radius, color);
            else MagiaRuniczna.MagiaPlaceRing.Hide(key);
        }

        /// <summary>
        /// Loops a charge hum whose volume and pitch follow progress: _charge while charging, or
        /// poured Eitr over max(80, twice the full-charge cost) while pouring. E.g. progress 0.5
        /// gives a target of 0.28 × Volume × 0.775 and a pitch of 1.025.
        /// </summary>
        private void UpdateChargeHum()
        {
            float target = _charging || _wasSaturating
                ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * (_charging
                    ? _charge
                    : _saturating != null
                        ? Mathf.Clamp01(_saturating.PouredEitr / Mathf.Max(1f, Mathf.Max(80f, RuneOfFehuPlugin.EitrCostFor(_saturating.Level, 1f) * 2f)))
                        : 0f))
                : 0f;
            // The source is created lazily, and only once something should be heard and ZNetScene
            // exists.
            if (_hum == null)
            {
                // nie twórz źródła zbyt wcześnie (AudioSource czeka na gotową scenę)
                if (target <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, false, 1f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }
            // Volume slides toward the target at 1/0.25 per second while active and 1/0.15 per
            // second while fading out, so silence arrives faster than full volume.
            _hum.volume = Mathf.MoveTowards(_hum.volume, target, Time.deltaTime / (_charging || _wasSaturating ? 0.25f : 0.15f));
            _hum.pitch = 0.8f + 0.45f * Mathf.Clamp01(_charging
                ? _charge
                : _saturating != null
                    ? Mathf.Clamp01(_saturating.PouredEitr / Mathf.Max(1f, Mathf.Max(80f, RuneOfFehuPlugin.EitrCostFor(_saturating.Level, 1f) * 2f)))
                    : 0f);
            // Below the threshold the source is stopped rather than played silently; Play waits
            // for a loaded clip.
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
        /// True while the dispel hint is up or a dispel press is being held, so Block handling
        /// elsewhere can stand down.
        /// </summary>
        internal static bool SuppressBlock => s_hintShown || s_swallowRmb;

        /// <summary>Would the Use path pour into a Fehu circle this frame?</summary>
        internal static bool WouldConsumeUse(Player p)
        {
            // Only the local player can pour, and only when aiming at a pourable Fehu circle with
            // Use held.
            if (p == null || p != Player.m_localPlayer) return false;
            return FindSaturateTarget(p) != null && UseHeld();
        }

        /// <summary>
        /// Keyboard and gamepad Use are treated the same.
        /// </summary>
        private static bool UseHeld() => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");

        private static bool PlayerTakesInput(Player p) =>
            MagiaRuniczna.MagiaCasterKit.TakesInput(p);

        /// <summary>
        /// Harmony field accessor for the player's m_hovering, created on first use in HoverObject.
        /// </summary>
        private static AccessTools.FieldRef<Player, GameObject> s_hovering;

        /// <summary>
        /// Cached physics mask for TryAim; stays 0 until first built.
        /// </summary>
        private static int s_rayMask;

        /// <summary>
        /// Resolves the equipped item through the shared kit using the plugin's rune test; null
        /// when no Fehu rune is equipped.
        /// </summary>
        internal static ItemDrop.ItemData GetEquippedRune(Player p) =>
            MagiaRuniczna.MagiaCasterKit.Equipped(p, RuneOfFehuPlugin.IsRune);

        internal static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;

        /// <summary>
        /// E.g. cast at t = 100 with a 5 s cooldown and now t = 103 gives 2; after t = 105 it stays
        /// 0.
        /// </summary>
        private float CooldownRemaining() =>
            Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);

        /// <summary>
        /// Throttled messages are dropped within 0.75 s of the previous message; unthrottled ones
        /// always show and restart that window. Every shown message is also logged to diagnostics
        /// under a key built from its text.
        /// </summary>
        private void Msg(string text, bool throttle = false)
        {
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
            MagiaRuniczna.MagiaDiag.Info("msg." + text, "RuneOfFehu: " + text);
        }

        /// <summary>
        /// A negative rate from the energy system is treated as 0, which makes costs free.
        /// </summary>
        private static float EitrRate =>
            Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate());

        // --- charge state ---
        private bool _charging;
        /// <summary>
        /// True when Use was pressed during the charge, so release casts a circle instead of only
        /// ending tempo mode.
        /// </summary>
        private bool _placeCircle;
        /// <summary>
        /// Kept alongside _hoverZone as hover-related state.
        /// </summary>
        private MagiaRuniczna.RuneCircleCore.CircleKind _hoverKind = default(MagiaRuniczna.RuneCircleCore.CircleKind);
        /// <summary>
        /// Zone whose boundary ring is currently shown; cleared when hover ends or on errors.
        /// </summary>
        private WorkZone _hoverZone;
        /// <summary>
        /// Full reset used on cancel paths and errors. It also zeroes the collected pool, releases
        /// the flow reservation and hides the bar, marker and placement ring immediately.
        /// </summary>
        private void StopCharging()
        {
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            _castE = 0f;
            MagiaRuniczna.MagiaCastFlow.Release("Fehu");
            FehuTempo.Hide();
            _ui.HideImmediate();
            _marker.Hide();
            MagiaRuniczna.MagiaPlaceRing.Hide("Fehu");
        }

        /// <summary>
        /// Charge progress from 0 to 1 shown on the bar; in flow mode it is collected over needed.
        /// </summary>
        private float _charge;
        /// <summary>
        /// Set when growth or wheel resizing hit the affordable ceiling; passed to the bar.
        /// </summary>
        private bool _capped;
        /// <summary>
        /// Level frozen when the session starts, so cost and radius stay stable even if quality
        /// changes mid-charge.
        /// </summary>
        private int _chargeLevel;
        /// <summary>
        /// Circle size fraction chosen with the wheel; it, not _charge, sets radius, cost and the
        /// cast charge.
        /// </summary>
        private float _area;
        /// <summary>
        /// Previous frame's trigger state for edge detection; reset to false whenever the session
        /// is abandoned.
        /// </summary>
        private bool _prevHeld;
        /// <summary>
        /// Flow pool text from AdvanceCastFlow, shown on the bar only in flow mode.
        /// </summary>
        private string _poolText;
        /// <summary>
        /// Cooldown of the last cast, stored so CooldownRemaining needs no level.
        /// </summary>
        private float _lastCooldown;
        /// <summary>
        /// Eitr collected from the flow during this session; zeroed when a session starts or is
        /// stopped.
        /// </summary>
        private float _castE;
        /// <summary>
        /// Circle being poured into this frame; null otherwise.
        /// </summary>
        private WorkZone _saturating;
        /// <summary>
        /// True only on frames where Use is held over a valid target; other paths defer to pouring
        /// while it is set.
        /// </summary>
        private bool _wasSaturating;
        /// <summary>
        /// Last seen book-gate epoch; a change cancels the session.
        /// </summary>
        private int _bookCancelEpoch;
        private AudioSource _hum;
        /// <summary>
        /// Public so SuppressBlock can read them without an instance.
        /// </summary>
        internal static bool s_hintShown;
        internal static bool s_swallowRmb;

        /// <summary>
        /// The overdrive tick has its own try, so a failure there cannot skip the main tick; on
        /// failure it also tries to stop overdrive. After both, the wheel-notch consumption flag is
        /// published every frame: on while placing a circle or aiming at an own Fehu circle with
        /// wheel sizing enabled.
        /// </summary>
        private void Update()
        {
            try
            {
                bool busy = _charging || _wasSaturating;
                FehuTempo.TickOverdrive(busy);
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfFehu.OverdriveQ", e);
                try { FehuTempo.StopOverdrive(null); } catch (Exception e2) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu.OverdriveQ#stop", e2); }
            }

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
                // On any tick failure the session, hint, hover ring and pour state are all
                // cleared, so nothing stays open over the next frames.
                try { StopCharging(); } catch (Exception e3) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu.RuneCaster.Update#stop", e3); }
                s_hintShown = false;
                s_swallowRmb = false;
                _hint.HideImmediate();
                _hoverZone = null;
                _hoverRing.HideImmediate();
                _saturating = null;
                _wasSaturating = false;
                // Logged once per key, so a failure repeating every frame writes only one entry.
                MagiaRuniczna.MagiaLog.Once(RuneOfFehuPlugin.Log, "kenaz.caster",
                    "Błąd w obsłudze runy: " + e, LogLevel.Error);
            }

            // Publish the Fehu wheel-notch consumption flag every frame.
            FehuWheelBlock.Consume =
                ((_charging && _placeCircle) || AimedOwn(MagiaRuniczna.RuneCircleCore.CircleKind.Fehu)) &&
                RuneOfFehuPlugin.WheelSizesCircle != null && RuneOfFehuPlugin.WheelSizesCircle.Value;
        }

        /// <summary>
        /// Per-frame input logic. Order matters: book cancel, then world checks, then hint, hover
        /// and pouring, which run before charging so _wasSaturating is fresh when the charge code
        /// checks it. Next come rune, durability and input gates, then either the active session or
        /// starting a new one.
        /// </summary>
        private void Tick()
        {
            if (Player.m_localPlayer == null) return;
            // Another system bumps the epoch to cancel casting; the current session is dropped,
            // falling back to the lighter EndChargeSession if StopCharging throws.
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                try { StopCharging(); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L231", e); try { EndChargeSession(); } catch (Exception e2) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu/RuneCaster.Tick#1", e2); } }
            }

            Player player = Player.m_localPlayer;
            // Without a world connection every state is reset, so nothing carries into the next
            // session.
            if (player == null || ZNet.instance == null)
            {
                StopCharging();
                _prevHeld = false;
                ResetDispel();
                _hoverZone = null;
                _hoverRing.HideImmediate();
                _saturating = null;
                _wasSaturating = false;
                return;
            }
            // Input is accepted only when the game gives the player input, outside build mode,
            // alive and with no radial menu open.
            bool canAct = PlayerTakesInput(player) && !player.InPlaceMode() && !player.IsDead() && !Hud.InRadial();
            // While charging, Block cancels the charge, so the dispel hint is forced off.
            if (_charging)
            {
                s_hintShown = false;
                _hint.Set(false);
            }
            else
            {
                // Dispel and hover hints also require the book to be in hand for input.
                UpdateDispel(player, canAct && MagiaRuniczna.MagiaBookAccess.InHandForInput(player));
            }

            // Hover ring on idle look at an own Fehu circle.
            UpdateHoverBoundary(canAct && !_charging && MagiaRuniczna.MagiaBookAccess.InHandForInput(player));
            // HOLD Use to saturate.
            UpdateSaturate(player, canAct && !_charging);

            // Runs after pouring, so a player can pour into circles even without the rune
            // equipped.
            ItemDrop.ItemData rune = GetEquippedRune(player);
            if (rune == null) // runa zmieniona / zdjęta w trakcie — porzuć sesję
            {
                StopCharging();
                _prevHeld = false;
                return;
            }
            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(rune);

            // runy nie da się zniszczyć — utrzymujemy wytrzymałość na maksimum
            float maxDur = rune.GetMaxDurability();
            // Durability is raised back to its maximum every frame the rune is equipped.
            if (rune.m_durability < maxDur) rune.m_durability = maxDur;

            // Losing input mid-charge cancels the session instead of pausing it.
            if (!canAct) // element czaru na widoku — nie trzymaj sesji
            {
                StopCharging();
                _prevHeld = false;
                return;
            }

            // Do NOT charge while saturating.
            if (_wasSaturating)
            {
                // Pouring takes priority. Because _prevHeld is cleared, an attack button held
                // through the pour counts as a fresh press once pouring stops.
                _prevHeld = false;
                return;
            }

            // trigger: lewy przycisk myszy lub klawisz „alt”
            KeyCode altKey = RuneOfFehuPlugin.AltKey.Value;
            // The alt key is optional; KeyCode.None disables it.
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") ||
                        (altKey != KeyCode.None && ZInput.GetKey(altKey, false));
            // Only the first frame of a hold starts a session.
            bool pressed = held && !_prevHeld;
            _prevHeld = held;
            // Block cancels a charge in progress.
            bool escPressed = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            // Active-session branch; every path in it returns, so a new session cannot start on
            // the same frame.
            if (_charging)
            {
                // Use switches the charge into circle-placing mode.
                if (MagiaRuniczna.MagiaBeam.UseDown()) _placeCircle = true;
                // Block cancels: any collected flow Eitr is handed back through Cancel before the
                // session ends.
                if (escPressed)
                {
                    // Only a non-zero pool is cancelled.
                    if (_castE > 0f) MagiaRuniczna.MagiaCastFlow.Cancel(_castE);
                    EndChargeSession(); _ui.Cancel(); _marker.Hide();
                    Msg("Anulowano");
                    return;
                }
                // Release ends the session and casts only when Use switched it into placing mode.
                if (!held)
                {
                    // Both values are captured first, because EndChargeSession clears
                    // _placeCircle.
                    float releaseArea = _area;
                    bool crater = _placeCircle;
                    MagiaRuniczna.MagiaDiag.Info("rel.RuneOfFehu", "RuneOfFehu: puszczenie, krąg=" + crater);
                    EndChargeSession();
                    // The released size _area becomes TryCast's charge; the bar flashes or cancels
                    // to match the result.
                    if (crater)
                    {
                        // Placing mode: cast the circle on release.
                        if (TryCast(player, releaseArea)) { _ui.Cast(); _marker.Flash(); }
                        else { _ui.Cancel(); _marker.Hide(); }
                    }
                    else
                    {
                        // A release in tempo mode places nothing; the UI just closes.
                        _ui.HideImmediate();
                        _marker.Hide();
                    }
                    return;
                }
                // Placing mode. AdvanceCharge, the wheel and then the flow run in that order, so
                // in flow mode _charge ends up as pool progress.
                if (_placeCircle)
                {
                    FehuTempo.Hide();
                    if (!_ui.IsVisible) _ui.Begin();
                    AdvanceCharge(player);
                    ApplyWheelSize(player);
                    AdvanceCastFlow(player);
                    // Radius follows the wheel-set _area, not the charge progress.
                    float castRadius = RadiusFor(_chargeLevel, _area);
                    _ui.PoolText = MagiaRuniczna.MagiaCastFlow.FehuOn ? _poolText : null;
                    // The shown cost is RealCost for the current size, scaled by the global rate.
                    _ui.SetCharge(_charge, castRadius, RealCost(_chargeLevel, _area), _capped);
                    UpdateMarker(player, _chargeLevel, castRadius);
                    ShowPlaceRing(player, _chargeLevel, castRadius, "Fehu", RuneVisual.RingColor);
                }
                else
                {
                    // Tempo mode: no bar or marker, and FehuTempo runs each frame at the session's
                    // level.
                    _ui.HideImmediate();
                    _marker.Hide();
                    FehuTempo.Tick(player, _chargeLevel);
                }
                return;
            }

            // When idle, wheel notches resize the own Fehu circle being aimed at.
            NudgeStanding(MagiaRuniczna.RuneCircleCore.CircleKind.Fehu);

            // A new session cannot start while overdrive is active.
            if (pressed && !FehuTempo.OverdriveActive)
            {
                int level = RuneOfFehuPlugin.ClampLevel(rune.m_quality);
                // Cost of a quarter second of tempo, e.g. 20 per second at rate 1 gives 5. The
                // check is skipped when the Fehu saturation stream supplies energy.
                float extendCost = RuneOfFehuPlugin.TempoEitrPerSec() * 0.25f * EitrRate;
                if (extendCost > 0.01f && !MagiaRuniczna.MagiaEnergy.SatStreamFehuOn
                    && !MagiaRuniczna.MagiaEnergy.HaveRaw(player, extendCost)) { Msg("Za mało eitru.", true); return; }
                // Every session field is reset here, so nothing from an earlier session leaks in.
                _charging = true;
                _placeCircle = false;
                MagiaRuniczna.MagiaCastBusy.Begin();
                _charge = 0f;
                _castE = 0f;
                _capped = false;
                _chargeLevel = level;
                _area = 0f;

                // The bar is optional; with it off the session still charges.
                if (RuneOfFehuPlugin.ShowChargeBar.Value)
                {
                    _ui.Begin();
                    _ui.SetCharge(0f, RadiusFor(level, _area), RealCost(level, _area), false);
                }
            }
        }

        /// <summary>
        /// Idle pour hint for a circle plus its cached machine count; empty text for null.
        /// </summary>
        private static string FormatFehuHint(WorkZone z)
        {
            if (z == null) return "";
            return MagiaRuniczna.RuneCircleCore.FormatIdlePour("Fehu", "#E08048", z.PouredEitr, z.Radius)
                + " · maszyny: " + z.CachedMachines.ToString();
        }

        /// <summary>
        /// True when the book is in hand and the aimed circle has the given kind; errors count as
        /// false.
        /// </summary>
        private static bool AimedOwn(MagiaRuniczna.RuneCircleCore.CircleKind kind)
        {
            try
            {
                if (!MagiaRuniczna.MagiaBookAccess.InHandForInput(Player.m_localPlayer)) return false;
                return MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out MagiaRuniczna.RuneCircleCore.CircleKind aimed, out _, out _)
                    && aimed == kind;
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneCaster.L192", e);
                return false;
            }
        }

        /// <summary>
        /// Resizes only the first live zone whose instance ID matches the aimed circle, by the
        /// wheel notch.
        /// </summary>
        private static void NudgeStanding(MagiaRuniczna.RuneCircleCore.CircleKind kind)
        {
            if (!MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out MagiaRuniczna.RuneCircleCore.CircleKind aimed, out int id, out _)) return;
            if (aimed != kind) return;
            int notch = FehuWheelBlock.ReadNotch();
            if (notch == 0) return;
            for (int i = 0; i < WorkZone.s_all.Count; i++)
            {
                WorkZone z = WorkZone.s_all[i];
                if (z != null && z.GetInstanceID() == id)
                {
                    z.TryNudgeRadius(notch);
                    return;
                }
            }
        }

        // Show the own Fehu boundary ring with its pour label while aimed at it idle.
        private void UpdateHoverBoundary(bool canShow)
        {
            // The ring is shown only when allowed by the caller and by config; otherwise
            // _hoverZone becomes null.
            WorkZone hover = canShow && RuneOfFehuPlugin.ShowBoundaryOnHover.Value
                ? FindHoveredZone(_hoverZone)
                : null;
            _hoverZone = hover;
            if (hover != null)
            {
                _hoverRing.Show(hover.Center, hover.Radius,
                    MagiaRuniczna.RuneCircleCore.BoundaryAlpha(RuneOfFehuPlugin.BoundaryAlpha.Value), MagiaRuniczna.RuneCircleCore.BoundaryWidth(RuneOfFehuPlugin.BoundaryWidth.Value), RuneVisual.RingColor);
                // While pouring, UpdateSaturate owns the hint text, so the hover label is not
                // written.
                if (!_wasSaturating)
                {
                    string label = MagiaRuniczna.RuneCircleCore.FormatIdlePour("Fehu", "#E08048", hover.PouredEitr, hover.Radius);
                    // When the dispel hint is also active, both are joined in one line.
                    if (s_hintShown) _hint.SetText(label + "  ·  " + MagiaRuniczna.RuneCircleCore.DispelHintNamed("Fehu"));
                    else _hint.SetText(label);
                    // Priority is the player's distance to the circle centre.
                    try { _hint.SetPriority(Vector3.Distance(Player.m_localPlayer.transform.position, hover.Center)); }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateHoverBoundary#1", e); }
                    _hint.Set(true);
                }
            }
            else
            {
                // The ring fades out instead of vanishing.
                _hoverRing.Hide();
                // Don't stomp hint while the dispel path is driving it.
                if (!_wasSaturating && !s_hintShown) _hint.Set(false);
            }
        }

        /// <summary>
        /// Finds the aimed circle through the hover system and matches it by instance ID, skipping
        /// null, inactive and dispelling zones.
        /// </summary>
        private static WorkZone FindHoveredZone(WorkZone current)
        {
            // Checking the list first avoids the aim lookup when no circles exist.
            if (WorkZone.s_all.Count == 0) return null;
            if (!MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out MagiaRuniczna.RuneCircleCore.CircleKind kind, out int id, out _)) return null;
            if (kind != MagiaRuniczna.RuneCircleCore.CircleKind.Fehu) return null;
            foreach (WorkZone z in WorkZone.s_all)
            {
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (z.GetInstanceID() == id) return z;
            }
            return null;
        }

        /// <summary>
        /// Reads the private m_hovering field through the cached accessor; any failure is logged
        /// and gives null.
        /// </summary>
        private static GameObject HoverObject(Player p)
        {
            try
            {
                if (s_hovering == null)
                    s_hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                return s_hovering(p);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L388", e); return null; }
        }

        // Target resolution: the pourable circle the player aims at.
        private static WorkZone FindSaturateTarget(Player p)
        {
            // Pour targets come from the pour system's aim test, not the hover system, and are
            // matched by instance ID, skipping inactive and dispelling zones.
            if (p == null || WorkZone.s_all.Count == 0) return null;
            if (!MagiaRuniczna.MagiaCirclePour.TryGetPourable(p, out var kind, out int id)) return null;
            if (kind != MagiaRuniczna.RuneCircleCore.CircleKind.Fehu) return null;
            foreach (WorkZone z in WorkZone.s_all)
            {
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (z.GetInstanceID() == id) return z;
            }
            return null;
        }

        /// <summary>
        /// Pours Eitr into the targeted circle while Use is held. Pour state is reset each frame
        /// and set again only on the hold path. Every exit that stops pouring releases the hover
        /// lock, so the lock lasts only while pouring.
        /// </summary>
        private void UpdateSaturate(Player p, bool canAct)
        {
            // Zwolnij blokadę hover, gdy USE nie jest już trzymany.
            try
            {
                // Unlocking on release runs first, even when input is blocked.
                if (!(ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")))
                    MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Fehu);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#1", e); }

            // Remembers whether the previous frame was pouring, so the bar is hidden only if
            // pouring had shown it.
            bool wasWas = _wasSaturating;
            _wasSaturating = false;
            _saturating = null;
            if (!canAct)
            {
                if (wasWas) _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Fehu); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#2", e); }
                return;
            }

            WorkZone target = FindSaturateTarget(p);
            if (target == null)
            {
                if (wasWas) _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Fehu); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#3", e); }
                return;
            }

            // Pour only while Use is held; otherwise show the idle hint.
            if (!UseHeld())
            {
                if (wasWas) _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Fehu); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#4", e); }
                _hint.SetText(FormatFehuHint(target));
                _hint.Set(true);
                return;
            }

            _saturating = target;
            _wasSaturating = true;  // tylko w gałęzi hold (Use trzymany + target w polu)
            try { MagiaRuniczna.CircleAimHover.LockHover(MagiaRuniczna.RuneCircleCore.CircleKind.Fehu, target.GetInstanceID()); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#5", e); }

            // Negative config rates are treated as 0.
            float ratePerSec = Mathf.Max(0f, RuneOfFehuPlugin.SaturateEitrPerSec.Value);
            // Player cost this frame: e.g. 10 per second at rate 1 over 0.02 s gives 0.2.
            float cost = ratePerSec * EitrRate * Time.deltaTime;
            // With the energy flow on, the flow grant is the source and nothing is paid.
            float streamAmt = 0f;
            bool useStream = MagiaRuniczna.MagiaEnergy.FlowOn;
            if (useStream)
            {
                // In flow mode the grant is asked for the raw amount, capped by the room left in
                // the circle, and the player pays nothing.
                streamAmt = MagiaRuniczna.MagiaEnergy.FlowGrant("wlew:Fehu", Mathf.Min(ratePerSec * Time.deltaTime, MagiaRuniczna.MagiaLimits.FehuJeranRoom(target.PouredEitr)));
                cost = 0f;
            }

            // Running out stops the pour for this frame, hides the hint and bar, and unlocks
            // hover.
            if (cost > 1e-4f && !MagiaRuniczna.MagiaEnergy.Have(p, cost))
            {
                Msg("Za mało Eitru", true);
                _hint.Set(false);
                _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHover(target.GetInstanceID()); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#6", e); }
                return;
            }

            // Outside flow mode the poured amount is the raw rate times frame time, capped by
            // room: e.g. 0.2 wanted with 0.1 room gives 0.1.
            float nextE = useStream
                ? streamAmt
                : Mathf.Min(ratePerSec * Time.deltaTime, MagiaRuniczna.MagiaLimits.FehuJeranRoom(target.PouredEitr));
            // Pays the poured amount nextE, and only when a player cost applied and something was
            // actually poured.
            if (cost > 1e-4f && nextE > 0f)
            {
                MagiaRuniczna.MagiaEnergy.Pay(p, nextE, MagiaRuniczna.EnergyUse.Pour);
                MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Fehu, nextE);
            }
            // The local pour effect runs even for a zero amount.
            MagiaRuniczna.MagiaPourFx.Local(target.transform, nextE, 0);
            float nextTotal = target.PouredEitr + nextE;
            // Writes only when the total grows by more than 1e-4; the paid part is 0 in flow mode.
            if (nextTotal > target.PouredEitr + 1e-4f) target.SetPouredPaid(nextTotal, cost > 1e-4f && nextE > 0f ? nextE : 0f);

            float r = target.Radius;
            // Progress scale shared with the hum: at least 80, or twice the full-charge cost if
            // larger.
            float maxE = Mathf.Max(80f, RuneOfFehuPlugin.EitrCostFor(target.Level, 1f) * 2f);
            // The live rate shown is the free flow in flow mode, otherwise the scaled per-second
            // cost.
            float liveFree = useStream ? MagiaRuniczna.MagiaEnergy.FlowFree : (ratePerSec * EitrRate);
            _hint.SetText(MagiaRuniczna.RuneCircleCore.FormatPourLive("Fehu", "#E08048", nextTotal, 0f, liveFree));
            _hint.Set(true);

            if (RuneOfFehuPlugin.ShowChargeBar.Value)
            {
                if (!_ui.IsVisible) _ui.Begin();
                // E.g. 60 poured with maxE 80 gives 0.75 on the bar.
                float satProg = Mathf.Clamp01(nextTotal / Mathf.Max(1f, maxE));
                _ui.SetPour(satProg, nextTotal, r, r, liveFree);
            }
            else _ui.HideImmediate();
        }

        /// <summary>
        /// Clears both dispel flags and hides the hint at once.
        /// </summary>
        private void ResetDispel()
        {
            s_hintShown = false;
            s_swallowRmb = false;
            _hint.HideImmediate();
        }

        // Dispel: hint + hold Block to remove your own circle.
        private void UpdateDispel(Player p, bool canAct)
        {
            // While pouring, Use owns the hint and the dispel path stays out.
            if (_wasSaturating) return;

            bool block = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            bool blockJustPressed = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            // Swallowing ends once Block is released.
            if (s_swallowRmb && !block) s_swallowRmb = false;
            WorkZone inside = canAct ? FindNearbyZone(p) : null;
            long localId = p.GetPlayerID();
            // The hint turns on when a dispellable own circle is targeted. If Block was already
            // held before the target appeared, the hint stays off until Block is pressed again.
            if (!(inside != null && inside.CanBeDispelledBy(localId))) s_hintShown = false;
            else if (!s_hintShown && block && !blockJustPressed) s_hintShown = false;
            else s_hintShown = true;

            // 0 stands for no zone when passed to the hold tracker.
            int zid = inside != null ? inside.GetInstanceID() : 0;
            // The shared hold tracker decides when a Block hold on this zone has lasted long
            // enough.
            if (MagiaRuniczna.MagiaDispelHold.Ready("Fehu", zid, s_hintShown, block, null))
            {
                inside.RequestDispel(localId);
                // After a dispel, Block stays swallowed until released, so the same hold does
                // nothing else.
                s_swallowRmb = true;
                s_hintShown = false;
                _hint.HideImmediate();
                // If the direct message fails, the throttling Msg path is used instead.
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, MagiaRuniczna.RuneCircleCore.DispelMessage); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L508", e); Msg(MagiaRuniczna.RuneCircleCore.DispelMessage); }
            }
            else if (s_hintShown && block) s_swallowRmb = true;

            // The text prefers the hovered circle's pour label plus the dispel prompt, and falls
            // back to the prompt alone.
            if (s_hintShown && !_wasSaturating)
            {
                WorkZone hz = FindHoveredZone(null);
                if (hz != null)
                {
                    string prompt = MagiaRuniczna.RuneCircleCore.FormatIdlePour("Fehu", "#E8C96A", hz.PouredEitr, hz.Radius);
                    _hint.SetText(prompt + "  ·  " + MagiaRuniczna.RuneCircleCore.DispelHintNamed("Fehu"));
                    try { _hint.SetPriority(Vector3.Distance(p.transform.position, hz.Center)); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateDispel#1", e); }
                    _hint.Set(true);
                }
                else
                {
                    _hint.SetText(MagiaRuniczna.RuneCircleCore.DispelHintNamed("Fehu"));
                    _hint.Set(true);
                }
            }
        }

        /// <summary>
        /// Same pourable lookup as FindSaturateTarget: the aimed pourable Fehu circle that is
        /// active and not dispelling, matched by instance ID.
        /// </summary>
        private static WorkZone FindNearbyZone(Player p)
        {
            if (p == null || WorkZone.s_all.Count == 0) return null;
            if (!MagiaRuniczna.MagiaCirclePour.TryGetPourable(p, out var kind, out int id)) return null;
            if (kind != MagiaRuniczna.RuneCircleCore.CircleKind.Fehu) return null;
            foreach (WorkZone z in WorkZone.s_all)
            {
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (z.GetInstanceID() == id) return z;
            }
            return null;
        }
    }
}
