/*
 * Drives the local player's Jeran rune once per frame from Update, which calls Tick and then the
 * sound, bar, marker, hint and ring ticks. When no ritual is running, Tick first handles existing
 * GrowthZone circles: the hover outline and label, holding Block to dispel, and holding Use to
 * pour Eitr. A fresh attack press then starts a ritual if CheckCanCast passes. While attack stays
 * held, the ritual either ticks JeranStream or, once Use is pressed, enters manual placement,
 * where time, the mouse wheel and the flow pool update _charge, _area and _castE. Releasing attack
 * after placement calls TryCast, which spawns the zone, pays or takes from the pool, records stats
 * and starts the cooldown. The state fields carry the ritual across frames, and the three static
 * flags feed SuppressBlock.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfJeran
{
    /// <summary>
    /// Jeran: przytrzymaj atak — rytuał; „Użyj” ustawia koło ręcznie, kółko myszy zmienia jego rozmiar.
    /// Puszczenie ataku rzuca strefę wzrostu, jeśli koło ustawiono; blok przerywa rytuał.
    /// </summary>
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// The large negative start makes CooldownRemaining return 0 before the first cast, because
        /// _lastCooldown is 0 and the sum stays below Time.time.
        /// </summary>
        private float _lastCastTime = -9999f;
        /// <summary>
        /// The same sentinel lets the first throttled Msg through immediately.
        /// </summary>
        private float _lastMsgTime  = -9999f;

        private readonly RadialChargeUI _ui = new RadialChargeUI();
        private readonly AimMarker _marker = new AimMarker();
        private readonly MagiaRuniczna.DispelHintUI _hint = new MagiaRuniczna.DispelHintUI("RuneOfJeran");
        private readonly SurfaceRing _hoverRing = new SurfaceRing("HoverBoundary");

        private float _castE;
        private string _poolText;
        /// <summary>
        /// Last seen MagiaBookCastGate.Epoch; Tick stops any ritual whenever the gate's epoch
        /// differs from this value.
        /// </summary>
        private int _bookCancelEpoch;

        private bool _charging;
        private bool _placeCircle;       // „Użyj” podczas ładowania — ręczne ustawienie koła
        private float _charge;           // 0..1: postęp rytuału
        private bool _capped;            // rozmiar ograniczony tym, na co stać
        private int _chargeLevel;        // poziom runy w trakcie rytuału
        private float _area;             // rozmiar koła (0..1)
        private bool _prevHeld;
        private float _lastCooldown;

        /// <summary>
        /// Built lazily in TryAim; 0 means the mask has not been built yet.
        /// </summary>
        private static int s_rayMask;

        /// <summary>
        /// These three flags are OR-ed into SuppressBlock. Update clears the first two if Tick
        /// throws, so they cannot stay stuck on.
        /// </summary>
        internal static bool s_hintShown;
        internal static bool s_swallowRmb;
        internal static bool s_aimedForDispel;

        /// <summary>
        /// Runs each frame of manual placement, after AdvanceCharge and ApplyWheelSize. It does
        /// nothing outside flow mode, where the time-based _charge stands.
        /// </summary>
        private void AdvanceCastFlow(Player p)
        {
            if (!MagiaCastFlow.JeranOn) return;
            // The price depends on the chosen _area, so widening the circle with the wheel raises
            // need and lowers progress for the same _castE.
            float need = RuneOfJeranPlugin.EitrCostFor(_chargeLevel, _area);
            float room = MagiaLimits.FehuJeranRoom(_castE);
            float granted = MagiaCastFlow.GrantPool("Jeran", _castE, need, room);
            // Only a positive grant is added. A zero grant leaves the collected amount as it was,
            // and progress is still recomputed against the new need.
            if (granted > 0f) _castE = CastFlowRules.Add(_castE, granted);
            // Postęp = bajty / cena zależna od wybranego rozmiaru (rosnąca z rozmiarem).
            _charge = CastFlowRules.Progress(_castE, need);
            _poolText = MagiaCastFlow.PoolText(_castE, need, MagiaLimits.FehuJeranRoom(_castE));
            // In flow mode the size is never limited by the hand, because AffordableCharge returns
            // 1. This clears the cap flag that ApplyWheelSize may have set this frame.
            _capped = false;
        }

        // Sprawdzenia dostępne przed startem (Tick) — pozwalają „nie zaczynaj”.
        private bool CheckCanCast(Player p, int level, bool streamStart = false)
        {
            // The cooldown is checked first. Messages here are throttled, so a held button shows
            // at most one notice per 0.75 s.
            float left = CooldownRemaining();
            if (left > 0f) { Msg(string.Format("Jeran – odnowienie {0:0.0} s", left), throttle: true); return false; }
            // This is the minimum price, at charge 0, scaled by EitrRate. The actual size is not
            // known yet when a ritual starts.
            float cost = RealCost(level, 0f);
            if (MagiaCastFlow.JeranOn) cost = 0f;                    // rzut zje pulę z bajtów
            // MagiaStreamStartRules.NeedsEitr decides from streamStart and cost whether energy is
            // checked at all.
            if (MagiaStreamStartRules.NeedsEitr(streamStart, cost) && !MagiaEnergy.Have(p, cost))
            {
                // This branch tells "cannot ever afford" (the cap is below cost) apart from
                // "cannot afford right now" (current energy is below cost).
                if (MagiaEnergy.Cap(p) < cost) Msg(string.Format("Za mało Eitru (potrzeba {0:0}, najwyżej {1:0})", cost, MagiaEnergy.Cap(p)), throttle: true);
                else Msg(string.Format("Za mało Eitru (potrzeba {0:0}, masz {1:0})", cost, MagiaEnergy.Peek(p)), throttle: true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called only when attack is released after manual placement, with charge set to the
        /// wheel-chosen _area. It returns false without side effects whenever a check fails or the
        /// spawn throws.
        /// </summary>
        private bool TryCast(Player p, float charge)
        {
            var rune = GetEquippedRune(p);
            if (rune == null) return false;
            // The item is hardened before its quality is read for the level.
            SharedRuneItemSetup.HardenItemInstance(rune);

            int level = RuneOfJeranPlugin.ClampLevel(rune.m_quality);
            if (!CheckCanCast(p, level)) return false;

            // Wybrany rozmiar nie może przekroczyć tego, na co stać.
            if (AffordableCharge(p, level) < 0f) return false;
            // Example: a requested size of 0.8 with an affordable size of 0.5 casts at 0.5. A
            // negative affordable value was already rejected on the line above.
            charge = Mathf.Min(Mathf.Clamp01(charge), AffordableCharge(p, level));

            if (MagiaCastFlow.JeranOn)
            {
                // PartialCharge lowers the size to what the collected _castE pays for, using the
                // level's cost curve. A negative result means even the smallest circle is not
                // covered.
                charge = CastFlowRules.PartialCharge(_castE, charge,
                    cc => RuneOfJeranPlugin.EitrCostFor(level, cc), 1f);
                if (charge < 0f) { Msg("Za mało przepływu na krąg", throttle: true); return false; }
            }

            float cost = RuneOfJeranPlugin.EitrCostFor(level, charge);
            // This checks the collected flow against the cost of the final size. A failure is only
            // logged to diagnostics, and the player sees no message.
            if (MagiaCastFlow.JeranOn && !CastFlowRules.Enough(_castE, cost))
            {
                MagiaDiag.Info("rzut.Jeran", "Jeran: krąg nie powstał, zebrano " + _castE.ToString("0.##") + " z " + cost.ToString("0.##") + " Y");
                return false;
            }

            // The radius comes from the final, possibly reduced, charge. Cost and radius therefore
            // describe the same circle.
            float radius = RadiusFor(level, charge);
            float duration = RuneOfJeranPlugin.DurationFor(level);

            // This uses the aimed point when it is in reach and the player's feet otherwise.
            Vector3 castPoint = GetCastPoint(p, level);
            try
            {
                // The zone's starting pool comes from the cast cost and the collected flow. The
                // same Start call is repeated for the message below.
                GrowthZone.Spawn(castPoint, radius, duration, level,
                    MagiaRuniczna.MagiaStartPool.Start(MagiaDesignConstants.InitialPoolFromCastCost(cost), _castE, MagiaCastFlow.JeranOn));
            }
            catch (Exception ex)
            {
                MagiaLog.Once(RuneOfJeranPlugin.Log, "jeran.caster", "Błąd przy rzucaniu: " + ex, LogLevel.Error);
                Msg("Jeran zawiódł");
                return false;
            }

            // Hand energy is charged only outside flow mode. In flow mode the pool already came
            // from _castE.
            if (cost > 0f && !MagiaCastFlow.JeranOn)
                MagiaEnergy.Pay(p, cost, EnergyUse.Cast);
            // statystyki nie zależą od energii — odnotuj także przy rzucie z puli
            MagiaRuneStats.AddCast(MagiaRuneId.Jeran);
            MagiaRuneStats.AddEitr(MagiaRuneId.Jeran, cost);

            // The equipped rune is looked up again, rather than reused, before hardening it after
            // the cast.
            SharedRuneItemSetup.HardenItemInstance(GetEquippedRune(p));

            _lastCastTime = Time.time;
            // The cooldown is stored with the cast time and never goes negative. CooldownRemaining
            // reads both values.
            _lastCooldown = Mathf.Max(0f, RuneOfJeranPlugin.CooldownFor(level));
            // A duration of 0.5 s or less is shown as lasting until dispelled with the right mouse
            // button.
            string durText = duration <= 0.5f ? "aż do prawy przycisk myszy"
                : FormatDuration(duration);
            Msg(string.Format("Jeran poz. {0} – {1:0.#} m, {2}  ·  pula {3:0}  ·  wlewaj [E]",
                level, radius, durText, MagiaRuniczna.MagiaStartPool.Start(MagiaDesignConstants.InitialPoolFromCastCost(cost), _castE, MagiaCastFlow.JeranOn)));
            return true;
        }

        internal static string FormatDuration(float seconds)
            => MagiaCasterKit.Duration(seconds);

        /// <summary>
        /// Promień z kamery; inRange, gdy punkt trafienia leży w zasięgu runy od gracza.
        /// </summary>
        private static bool TryAim(Player p, int level, out RaycastHit hit, out bool inRange, out float camDist)
        {
            // The out values are reset first, so every early return leaves them at "no hit, out of
            // range".
            hit = default;
            inRange = false;
            camDist = 0f;
            if (s_rayMask == 0)
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            var gc = GameCamera.instance;
            float r = Mathf.Max(0f, RuneOfJeranPlugin.RangeFor(level));
            // A missing camera or a non-positive range means no aim at all.
            if (gc == null || r <= 0f) return false;
            var tr = gc.transform;
            Vector3 pPos = p.transform.position;
            // The ray is long enough to pass the player and reach well beyond the range. Example:
            // camera 4 m from the player, range 10 → 4 + 15 + 2 = 21 m.
            float rayMax = Vector3.Distance(tr.position, pPos) + r * 1.5f + 2f;
            if (!Physics.Raycast(tr.position, tr.forward, out hit, rayMax, s_rayMask, QueryTriggerInteraction.Ignore))
                return false;
            camDist = hit.distance;
            // The range check is measured from the player, not the camera, with 0.5 m slack.
            // Example: with range 10, a hit 10.4 m away still counts.
            inRange = Vector3.Distance(hit.point, pPos) <= r + 0.5f;
            return true;
        }

        private void UpdateMarker(Player p, int level, float radius)
        {
            // With the config off, the marker is hidden every frame rather than left where it was.
            if (!RuneOfJeranPlugin.ShowAimMarker.Value) { _marker.Hide(); return; }
            if (TryAim(p, level, out var hit, out bool inRange, out float camDist))
                _marker.Show(hit.point, hit.normal, radius, inRange, camDist);
            else
                _marker.Hide();
        }

        // punkt celownika w zasięgu; inaczej pozycja gracza
        private static Vector3 GetCastPoint(Player p, int level)
        {
            // Falling back to the player's position means a miss or an out-of-range aim still
            // casts, just at the player's feet.
            Vector3 fallback = p.transform.position;
            if (TryAim(p, level, out var hit, out bool inReach, out _) && inReach)
                return hit.point;
            return fallback;
        }

        /// <summary>
        /// EitrRate is clamped to 0 or more, so a zero rate makes every displayed and checked cost
        /// 0.
        /// </summary>
        private static float RealCost(int level, float charge)
            => RuneOfJeranPlugin.EitrCostFor(level, charge) * EitrRate;

        // jaki rozmiar koła da się opłacić; bez kosztu: 1
        private static float AffordableCharge(Player p, int level)
        {
            // A negative result from Afford means not even the base cost is payable. Callers treat
            // that as 0, or reject the cast.
            if (MagiaCastFlow.JeranOn) return 1f;           // koło rośnie z puli, bez limitu z ręki
            if (EitrRate <= 0f) return 1f;
            return MagiaEnergy.Afford(p, RuneOfJeranPlugin.EitrBaseFor(level), RuneOfJeranPlugin.EitrChargeFor(level));
        }

        private void AdvanceCharge(Player p)
        {
            // postęp czasowy (płynny pasek), ale nie ponad to, na co stać
            float ct = Mathf.Max(0.1f, RuneOfJeranPlugin.ChargeTime.Value);
            // ChargeTime is floored at 0.1 s. Example: 2 s at 60 fps adds about 0.0083 per frame,
            // reaching 1 after 2 s.
            float nominal = Mathf.Min(1f, _charge + Time.deltaTime / ct);
            float affordable = AffordableCharge(p, _chargeLevel);
            if (affordable < 0f) affordable = 0f;
            // The small tolerance keeps float noise from flagging a bar that only sits at the
            // affordable limit as capped.
            _capped = nominal > affordable + 0.0001f;
            _charge = Mathf.Min(nominal, affordable);
        }

        // Kółko myszy zmienia rozmiar koła o krok z ustawień, do granicy tego, na co stać.
        private void ApplyWheelSize(Player p)
        {
            // The wheel is ignored unless the config entry exists and is enabled.
            if (RuneOfJeranPlugin.WheelSizesCircle == null || !RuneOfJeranPlugin.WheelSizesCircle.Value) return;
            // ReadNotch returns a signed notch count, and 0 means no scroll this frame.
            int n = JeranWheelBlock.ReadNotch();
            if (n == 0) return;
            float step = RuneOfJeranPlugin.WheelSizeStep != null ? RuneOfJeranPlugin.WheelSizeStep.Value : 0.1f;
            float affordable = AffordableCharge(p, _chargeLevel);
            if (affordable < 0f) affordable = 0f;
            // Example: _area 0.3 with 2 notches of 0.1 gives 0.5. With only 0.4 affordable it
            // clamps to 0.4.
            float next = Mathf.Clamp(_area + n * step, 0f, affordable);
            // The cap flag is raised only when the size sits at an affordable limit below full. A
            // full-size circle at 1.0 is not reported as capped.
            _capped = next >= affordable - 0.0001f && affordable < 0.999f;
            _area = next;
        }

        // promień koła ograniczony limitem ręki dla runy Jeran
        private static float RadiusFor(int level, float charge)
            => MagiaHandLimits.Radius(MagiaRuniczna.MagiaRuneId.Jeran, level, RuneOfJeranPlugin.RadiusFor(level, charge));

        /// <summary>
        /// Ends the ritual but keeps _castE and the bar. The release path can then still pass the
        /// collected flow to TryCast, or to Cancel, after this call.
        /// </summary>
        private void EndChargeSession()
        {
            // End is called only while charging, matching the single Begin made when a ritual
            // starts.
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = false; _placeCircle = false;
            MagiaCastFlow.Release("Jeran");
            JeranStream.Hide();
            MagiaPlaceRing.Hide("Jeran");
        }

        private void ShowPlaceRing(Player p, int level, float radius, string key, Color color)
        {
            if (TryAim(p, level, out var hit, out _, out _))
                MagiaPlaceRing.Show(key, hit.point, radius, color);
            else
                MagiaPlaceRing.Hide(key);
        }

        // szum przy rytuale i przy wlewaniu do kręgu
        private AudioSource _hum;
        /// <summary>
        /// The hum follows ritual progress while charging and the target zone's saturation while
        /// pouring. Example: charging at _charge 0.5 with Volume 1 gives 0.28 × 0.775 ≈ 0.217.
        /// </summary>
        private void UpdateChargeHum()
        {
            float want = _charging || _wasSaturating
                ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * (_charging ? _charge : (_saturating != null ? _saturating.Saturation : 0f)))
                : 0f;
            // The audio source is created lazily, and only when sound is actually wanted and a
            // ZNetScene exists.
            if (_hum == null)
            {
                if (want <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, false, 1f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop); _hum.loop = true; _hum.volume = 0f;
            }
            // Volume moves at most 1 per 0.25 s while active and 1 per 0.15 s while fading out. It
            // therefore ramps rather than jumping.
            _hum.volume = Mathf.MoveTowards(_hum.volume, want, Time.deltaTime / (_charging || _wasSaturating ? 0.25f : 0.15f));
            _hum.pitch = 0.8f + 0.45f * Mathf.Clamp01(_charging ? _charge : (_saturating != null ? _saturating.Saturation : 0f));
            // Playback starts above a tiny threshold and stops once the fade reaches it, so a
            // silent loop is not left running.
            if (_hum.volume > 0.0005f) { if (!_hum.isPlaying && _hum.clip != null) _hum.Play(); }
            else if (_hum.isPlaying) _hum.Stop();
        }

        // ================= interakcja z kręgiem =================
        private GrowthZone _hoverZone;   // wskazana strefa (do etykiety)

        /// <summary>
        /// True while a dispel hint is shown, while the right-button press is being swallowed, or
        /// while a Jeran zone is aimed at.
        /// </summary>
        internal static bool SuppressBlock => s_hintShown || s_swallowRmb || s_aimedForDispel;

        // czy ta runa zużyje „Użyj” na wlew do kręgu?
        internal static bool WouldConsumeUse(Player p)
        {
            // Only the local player can consume Use here. Use counts only when a pourable Jeran
            // zone exists.
            if (p == null || p != Player.m_localPlayer) return false;
            if (FindSaturateTarget(p) == null) return false;
            return UseHeld();
        }
        private GrowthZone _saturating;
        private bool _wasSaturating;

        private static bool UseHeld()
            => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");

        private static bool PlayerTakesInput(Player p) => MagiaCasterKit.TakesInput(p);

        internal static ItemDrop.ItemData GetEquippedRune(Player p)
            => MagiaCasterKit.Equipped(p, RuneOfJeranPlugin.IsRune);

        internal static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;

        /// <summary>
        /// Example: a cast at t = 100 with a 5 s cooldown, checked at t = 103, gives 2 s. Past the
        /// end it is 0.
        /// </summary>
        private float CooldownRemaining()
            => Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);

        private void Msg(string text, bool throttle = false)
        {
            // Only throttled calls are skipped, but every shown message resets the timer. An
            // unthrottled message therefore also mutes throttled ones for 0.75 s.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        private static float EitrRate
        {
            // A negative rate from MagiaEnergy is treated as 0.
            get { float r = MagiaEnergy.Rate(); return Mathf.Max(0f, r); }
        }

        /// <summary>
        /// The full reset: unlike EndChargeSession, it also zeroes _castE and hides the bar and
        /// marker.
        /// </summary>
        private void StopCharging()
        {
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            _castE = 0f;
            MagiaCastFlow.Release("Jeran");
            JeranStream.Hide();
            _ui.HideImmediate();
            _marker.Hide();
            MagiaRuniczna.MagiaPlaceRing.Hide("Jeran");
        }

        /// <summary>
        /// Tick runs first so the visual ticks below draw the state it set this frame.
        /// </summary>
        void Update()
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
            catch (Exception ex)
            {
                // nigdy nie zostawiaj blokady Eitru ani „aimed” jako zakładnika
                try { StopCharging(); }
                catch (Exception e2) { MagiaLog.Site("RuneOfJeran.RuneCaster.Update#stop", e2); }
                s_hintShown = false;
                s_swallowRmb = false;
                _hint.HideImmediate();
                _hoverZone = null; _hoverRing.HideImmediate();
                _saturating = null; _wasSaturating = false;
                MagiaLog.Once(RuneOfJeranPlugin.Log, "jeran.caster", "Błąd w obsłudze runy: " + ex, LogLevel.Error);
            }

            // kółko myszy należy do Jeranu przy ręcznym ustawianiu koła lub celowaniu w krąg Jeranu
            JeranWheelBlock.Consume = (((_charging && _placeCircle) || AimedOwn())
                && RuneOfJeranPlugin.WheelSizesCircle != null
                && RuneOfJeranPlugin.WheelSizesCircle.Value);

        }

        private void Tick()
        {
            if (Player.m_localPlayer == null)
                return;

            // Any epoch change from the book gate cancels the current ritual once, and the new
            // epoch is remembered.
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                // If StopCharging throws, EndChargeSession is tried so the busy flag and flow
                // claim are still released.
                try { StopCharging(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L231", ex); try { EndChargeSession(); } catch (Exception e2) { MagiaLog.Site("RuneOfJeran/RuneCaster.Tick#1", e2); } }
            }

            var p = Player.m_localPlayer;
            // Without a player or network, all ritual, dispel, hover and pour state is dropped.
            if (p == null || ZNet.instance == null)
            {
                StopCharging();
                _prevHeld = false;
                ResetDispel(); _hoverZone = null; _hoverRing.HideImmediate();
                _saturating = null; _wasSaturating = false;
                return;
            }
            // Input counts only when the player takes input, is not placing, is not dead and has
            // no radial menu open.
            bool takesInput = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial();

            // obrys, zdejmowanie i wlew — tylko poza rytuałem
            if (_charging)
            {
                s_hintShown = false; s_aimedForDispel = false; _hint.Set(false);
            }
            else
            {
                bool jbHand = takesInput && MagiaBookAccess.InHandForInput(p);
                // This order matters. Hover and dispel read _wasSaturating before UpdateSaturate
                // recomputes it, so they see the previous frame's pour state.
                UpdateHoverBoundary(jbHand);
                s_aimedForDispel = FindHoveredZone() != null;
                UpdateDispel(p, jbHand);
                UpdateSaturate(p, takesInput);
            }

            var rune = GetEquippedRune(p);
            // Unequipping the rune stops any ritual and resets edge detection.
            if (rune == null)
            {
                StopCharging();
                _prevHeld = false;
                return;
            }
            SharedRuneItemSetup.HardenItemInstance(rune);
            // The rune's durability is restored to its maximum every frame.
            float maxDur = rune.GetMaxDurability();
            if (rune.m_durability < maxDur) rune.m_durability = maxDur;

            if (!takesInput || p.InPlaceMode() || p.IsDead() || Hud.InRadial())
            {
                StopCharging();
                _prevHeld = false;
                return;
            }
            // While pouring, attack is ignored. Clearing _prevHeld means an attack still held when
            // pouring ends counts as a fresh press.
            if (_wasSaturating) { _prevHeld = false; return; }

            KeyCode cKey = RuneOfJeranPlugin.AltKey.Value;
            // The optional AltKey works like the attack button when it is set to anything other
            // than None.
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                        || (cKey != KeyCode.None && ZInput.GetKey(cKey));
            // Edge detection: pressed is true only on the first frame of a hold.
            bool pressed = held && !_prevHeld;
            _prevHeld = held;

            // blok przerywa rytuał
            bool cancelCircle = ZInput.GetButtonDown("Block")
                                || ZInput.GetButtonDown("JoyBlock");

            // Block cancels, release ends the ritual, and holding continues either placement or
            // streaming.
            if (_charging)
            {
                // „Użyj” podczas rytuału — ręczne ustawienie koła
                if (MagiaBeam.UseDown())
                    _placeCircle = true;

                // The collected flow is handed to MagiaCastFlow.Cancel instead of being cast.
                // EndChargeSession leaves _castE, and the next press zeroes it.
                if (cancelCircle)
                {
                    if (_castE > 0f) MagiaCastFlow.Cancel(_castE);
                    EndChargeSession();
                    _ui.Cancel();
                    _marker.Hide();
                    Msg("Anulowano");
                    return;
                }

                // On release the size comes from _area, the wheel-chosen size, not from _charge,
                // which only drives the bar.
                if (!held)
                {
                    // puszczono atak → rzut tylko, gdy koło ustawiono ręcznie
                    float chargeNow = _area;
                    // _placeCircle is read before EndChargeSession clears it. Reading it
                    // afterwards would always give false.
                    bool played = _placeCircle;
                    MagiaDiag.Info("rel.RuneOfJeran", "RuneOfJeran: puszczenie, krąg=" + played);
                    EndChargeSession();
                    if (played)
                    {
                        bool ok = TryCast(p, chargeNow);
                        if (ok) { _ui.Cast(); _marker.Flash(); }
                        else { _ui.Cancel(); _marker.Hide(); }
                    }
                    else
                    {
                        // Releasing without placement casts nothing. Only the stream and bar are
                        // closed out.
                        _ui.Cast();
                        _marker.Hide();
                    }
                }
                else if (_placeCircle)
                {
                    // ręczne ustawienie koła — suwak, znacznik i obrys
                    if (!_ui.IsVisible) _ui.Begin();
                    JeranStream.Hide();
                    // The order here is required. Time progress comes first, then the wheel size,
                    // then flow, which can override _charge and _capped for the final values shown
                    // below.
                    AdvanceCharge(p);
                    ApplyWheelSize(p);
                    AdvanceCastFlow(p);
                    float r = RadiusFor(_chargeLevel, _area);
                    // Pool text is shown only in flow mode; null hides it.
                    _ui.PoolText = MagiaCastFlow.JeranOn ? _poolText : null;
                    // The bar shows flow or time progress, the radius and cost of the chosen size,
                    // and whether the size was capped.
                    _ui.SetCharge(_charge, r, RealCost(_chargeLevel, _area), _capped);
                    UpdateMarker(p, _chargeLevel, r);
                    ShowPlaceRing(p, _chargeLevel, r, "Jeran", RuneVisual.RingColor);
                }
                else
                {
                    // bez ręcznego ustawienia: tylko strumień
                    _ui.HideImmediate();
                    _marker.Hide();
                    MagiaPlaceRing.Hide("Jeran");
                    // Without placement, each held frame only feeds the stream at the ritual's
                    // level.
                    JeranStream.Tick(p, _chargeLevel);
                }
                // Returning here keeps NudgeStanding and new presses out of an active ritual.
                return;
            }

            // Wheel resizing of an existing circle happens only when no ritual is running.
            NudgeStanding();

            if (pressed)
            {
                int level = RuneOfJeranPlugin.ClampLevel(rune.m_quality);
                // The stream-start flag lets NeedsEitr skip the energy check when that mode is on.
                if (!CheckCanCast(p, level, MagiaEnergy.SatStreamJeranOn)) return;

                // A new ritual always starts unplaced, with zero progress, zero collected flow and
                // a zero size. The level is fixed for the whole ritual.
                _charging = true;
                _placeCircle = false;
                // Begin pairs with the End in EndChargeSession or StopCharging.
                MagiaRuniczna.MagiaCastBusy.Begin();
                _charge = 0f;
                _castE = 0f;
                _capped = false;
                _chargeLevel = level;
                _area = 0f;                 // rozmiar zaczyna od zera
                // pasek naładowania
                if (RuneOfJeranPlugin.ShowChargeBar.Value)
                {
                    // With the bar disabled, placement still calls Begin later on its own.
                    _ui.Begin();
                    _ui.SetCharge(0f, RadiusFor(level, _area), RealCost(level, _area), false);
                }
            }

        }

        // etykieta kręgu: nazwa, pula, pozostały czas i podpowiedzi
        internal static string FormatJeranHud(GrowthZone z, bool showPourHint, bool showDispel)
        {
            // With no zone, only the named dispel hint can be returned. Otherwise the result is
            // the empty string.
            if (z == null)
                return showDispel ? MagiaRuniczna.RuneCircleCore.DispelHintNamed("Jeran") : "";
            // A negative poured amount is shown as 0.
            float pool = Mathf.Max(0f, z.PouredEitr);
            string txt = "<color=#A8E86A>Jeran</color> — wzrost · <color=#E8E0C8>"
                       + pool.ToString("0") + " " + MagiaRuniczna.RuneCircleCore.PoolUnit + "</color>";
            if (!z.IsUntilDispel)
            {
                float rem = z.RemainingSeconds;
                // An infinite or very large remaining time is treated as no timer, so nothing is
                // appended.
                if (!float.IsInfinity(rem) && rem < 1e6f)
                    txt += " · " + FormatDuration(rem);
            }
            if (showPourHint)
                txt += " · " + MagiaRuniczna.RuneCircleCore.PourHint;
            if (showDispel)
                txt += " · przytrzymaj prawy przycisk 1,5 s";
            return txt;
        }

        // czy celujemy w krąg Jeranu z księgą w dłoni
        private static bool AimedOwn()
        {
            try
            {
                // Counts only while the book is in hand for input. Any exception is logged and
                // treated as not aimed.
                if (!MagiaBookAccess.InHandForInput(Player.m_localPlayer)) return false;
                MagiaRuniczna.RuneCircleCore.CircleKind kind; int id; Vector3 c;
                return MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out kind, out id, out c)
                       && kind == RuneCircleCore.CircleKind.Jeran;
            }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.L126", ex); return false; }
        }

        // kółko myszy na wskazanym kręgu Jeranu zmienia jego promień
        private static void NudgeStanding()
        {
            // Resizes an existing Jeran circle by the wheel notches, as long as one is aimed at.
            MagiaRuniczna.RuneCircleCore.CircleKind kind; int id; Vector3 c;
            if (!MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out kind, out id, out c)) return;
            if (kind != RuneCircleCore.CircleKind.Jeran) return;
            int notch = JeranWheelBlock.ReadNotch();
            if (notch == 0) return;
            for (int i = 0; i < GrowthZone.s_all.Count; i++)
            {
                var z = GrowthZone.s_all[i];
                // Zones are matched by Unity instance ID. Only the first match is nudged.
                if (z != null && z.GetInstanceID() == id) { z.TryNudgeRadius(notch); return; }
            }
        }

        private void UpdateHoverBoundary(bool canShow)
        {
            // The outline is shown only when allowed and configured. Otherwise _hoverZone becomes
            // null and the ring hides.
            var z = canShow && RuneOfJeranPlugin.ShowBoundaryOnHover.Value
                ? FindHoveredZone(_hoverZone) : null;
            _hoverZone = z;
            if (z != null)
            {
                _hoverRing.Show(z.Center, z.Radius, MagiaRuniczna.RuneCircleCore.BoundaryAlpha(RuneOfJeranPlugin.BoundaryAlpha.Value, 1f, 1f), MagiaRuniczna.RuneCircleCore.BoundaryWidth(RuneOfJeranPlugin.BoundaryWidth.Value), RuneVisual.RingColor, false);
                // _wasSaturating is still last frame's value here. The pour label is therefore not
                // overwritten by the hover label.
                if (!_wasSaturating)
                {
                    // The label offers either the pour hint or the dispel hint, depending on
                    // whether a dispel hint is active.
                    _hint.SetText(FormatJeranHud(z, showPourHint: !s_hintShown, showDispel: s_hintShown));
                    // Priority is the distance from player to circle centre, and a failure here
                    // only skips the priority update.
                    try { _hint.SetPriority(Vector3.Distance(Player.m_localPlayer.transform.position, z.Center)); }
                    catch (Exception e2) { MagiaLog.Site("RuneCaster.UpdateHoverBoundary#1", e2); }
                    _hint.Set(true);
                }
            }
            else
            {
                _hoverRing.Hide();
                // The hint is left showing if a dispel hint owns it.
                if (!_wasSaturating && !s_hintShown) _hint.Set(false);
            }
        }

        // aktywny krąg Jeranu, na który celuje gracz
        private static GrowthZone FindHoveredZone(GrowthZone current = null)
        {
            // Only active zones that are not being dispelled are returned, matched by the aimed
            // instance ID.
            if (GrowthZone.s_all.Count == 0) return null;
            MagiaRuniczna.RuneCircleCore.CircleKind kind; int id; Vector3 c;
            if (!MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out kind, out id, out c)) return null;
            if (kind != RuneCircleCore.CircleKind.Jeran) return null;
            for (int i = 0; i < GrowthZone.s_all.Count; i++)
            {
                var z = GrowthZone.s_all[i];
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (z.GetInstanceID() == id) return z;
            }
            return null;
        }


        private static AccessTools.FieldRef<Player, GameObject> s_hovering;
        private static GameObject HoverObject(Player p)
        {
            try
            {
                // A Harmony field accessor for Player's private m_hovering, built once. Failures
                // are logged and return null.
                if (s_hovering == null) s_hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                return s_hovering(p);
            }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.L387", ex); return null; }
        }

        // cel wlewu: aktywny krąg Jeranu, do którego można wlewać Eitr
        private static GrowthZone FindSaturateTarget(Player p)
        {
            // Unlike FindHoveredZone, this uses the pour lookup, MagiaCirclePour.TryGetPourable,
            // rather than the aimed circle.
            if (p == null || GrowthZone.s_all.Count == 0) return null;
            MagiaRuniczna.RuneCircleCore.CircleKind kind; int id;
            if (!MagiaRuniczna.MagiaCirclePour.TryGetPourable(p, out kind, out id)) return null;
            if (kind != RuneCircleCore.CircleKind.Jeran) return null;
            for (int i = 0; i < GrowthZone.s_all.Count; i++)
            {
                var z = GrowthZone.s_all[i];
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (z.GetInstanceID() == id) return z;
            }
            return null;
        }

        /// <summary>
        /// Runs every frame outside a ritual. _wasSaturating ends up true only when Use is held
        /// over a valid target this frame.
        /// </summary>
        private void UpdateSaturate(Player p, bool canAct)
        {
            // Letting go of Use releases any hover lock held on a Jeran circle.
            try { if (!ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse")) MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(RuneCircleCore.CircleKind.Jeran); }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateSaturate#1", ex); }
            // The previous state is kept only to decide whether the bar needs hiding. The fields
            // are then cleared before being set again.
            bool wasActive = _wasSaturating;
            _wasSaturating = false;
            _saturating = null;
            if (!canAct)
            {
                if (wasActive) _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(RuneCircleCore.CircleKind.Jeran); } catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateSaturate#2", ex); }
                return;
            }
            GrowthZone z = FindSaturateTarget(p);
            if (z == null) { if (wasActive) _ui.HideImmediate(); try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(RuneCircleCore.CircleKind.Jeran); } catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateSaturate#3", ex); } return; }

            // Not holding Use: the lock is released and the label offers the pour hint for the
            // target.
            if (!UseHeld())
            {
                if (wasActive) _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(RuneCircleCore.CircleKind.Jeran); } catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateSaturate#4", ex); }
                _hint.SetText(FormatJeranHud(z, showPourHint: true, showDispel: false));
                try { _hint.SetPriority(Vector3.Distance(p.transform.position, z.Center)); } catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateSaturate#5", ex); }
                _hint.Set(true);
                return;
            }

            _saturating = z;
            _wasSaturating = true;
            // The hover is locked to this zone, so aim drift does not switch targets mid-pour.
            try { MagiaRuniczna.CircleAimHover.LockHover(RuneCircleCore.CircleKind.Jeran, z.GetInstanceID()); } catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateSaturate#6", ex); }
            float rate = Mathf.Max(0f, RuneOfJeranPlugin.SaturateEitrPerSec.Value);
            // Example: 20 Eitr/s with EitrRate 1 at 0.02 s per frame costs 0.4 this frame.
            float costThisFrame = rate * EitrRate * Time.deltaTime;
            float grantFromPool = 0f;
            // In flow mode the pour comes from MagiaEnergy.FlowGrant, capped by the zone's
            // remaining room, and the player pays nothing.
            bool fromPool = MagiaEnergy.FlowOn;
            if (fromPool)
            {
                grantFromPool = MagiaEnergy.FlowGrant("wlew:Jeran", Mathf.Min(rate * Time.deltaTime, MagiaRuniczna.MagiaLimits.FehuJeranRoom(z.PouredEitr)));
                costThisFrame = 0f;
            }
            // Running out stops the pour for this frame and releases the lock. The fields set
            // above still mark pouring for this frame.
            if (costThisFrame > 0.0001f && !MagiaEnergy.Have(p, costThisFrame))
            {
                Msg("Za mało Eitru", throttle: true);
                _hint.Set(false);
                _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHover(z.GetInstanceID()); } catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateSaturate#7", ex); }
                return;
            }
            // Outside flow mode the amount is the per-frame rate, capped by the zone's room.
            // Example: 0.4 wanted with 0.1 room gives 0.1.
            float wlew = fromPool ? grantFromPool : Mathf.Min(rate * Time.deltaTime, MagiaRuniczna.MagiaLimits.FehuJeranRoom(z.PouredEitr));
            // Payment and stats happen only for a paid pour that actually moved Eitr.
            if (costThisFrame > 0.0001f && wlew > 0f)
            {
                MagiaEnergy.Pay(p, wlew, EnergyUse.Pour);
                MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Jeran, wlew);
                MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Jeran, wlew);
            }
            MagiaPourFx.Local(z.transform, wlew, 2);

            // The zone is written only when the total grows by more than 0.0001, so a full zone is
            // left untouched.
            float newTotal = z.PouredEitr + wlew;
            if (newTotal > z.PouredEitr + 0.0001f)
                z.SetPouredPaid(newTotal, costThisFrame > 0.0001f && wlew > 0f ? wlew : 0f);

            _hint.SetText(FormatJeranHud(z, false, showDispel: false));
            _hint.Set(true);
            _ui.HideImmediate();
        }

        /// <summary>
        /// Clears both dispel flags, the dispel HUD entry and the hint at once.
        /// </summary>
        private void ResetDispel()
        {
            s_hintShown = false;
            s_swallowRmb = false;
            MagiaHintHud.Clear("Jeran.zdejmij");
            _hint.HideImmediate();
        }

        private void UpdateDispel(Player p, bool canAct)
        {
            // While pouring, dispel is suspended and its HUD entry is cleared.
            if (_wasSaturating) { MagiaHintHud.Clear("Jeran.zdejmij"); return; }
            bool alt = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            // Swallowing the right button ends as soon as Block is released.
            if (s_swallowRmb && !alt) s_swallowRmb = false;

            GrowthZone z = null;
            if (canAct)
            {
                // The pourable zone near the player takes precedence over the aimed one.
                z = FindNearbyZone(p);
                if (z == null) z = FindHoveredZone();
            }

            long playerId = p.GetPlayerID();
            // Whether this player may dispel is decided by the zone itself.
            bool canDispel = z != null && z.CanBeDispelledBy(playerId);
            if (!canDispel)
            {
                s_hintShown = false;
                MagiaHintHud.Clear("Jeran.zdejmij");
            }
            else
            {
                s_hintShown = true;
            }

            // Holding Block over a dispellable zone sets the swallow flag, which SuppressBlock
            // reports.
            if (canDispel && alt)
                s_swallowRmb = true;

            // MagiaDispelHold.Ready tracks the hold per zone ID, and the ID is 0 when there is no
            // zone. When it returns true, z is the zone that was dispellable.
            if (MagiaDispelHold.Ready("Jeran", z != null ? z.GetInstanceID() : 0, canDispel, alt, null))
            {
                z.RequestDispel(playerId); s_hintShown = false; _hint.HideImmediate();
                // If the top-left message fails, the text is shown through Msg instead.
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, MagiaRuniczna.RuneCircleCore.DispelMessage); }
                catch (Exception ex) { MagiaLog.Site("RuneCaster.L511", ex); Msg(MagiaRuniczna.RuneCircleCore.DispelMessage); }
                return;
            }

            // podpowiedź zdejmowania nad wskazanym kręgiem
            if (s_hintShown && !_wasSaturating)
            {
                var hz = FindHoveredZone();
                if (hz != null)
                {
                    _hint.SetText(FormatJeranHud(hz, showPourHint: false, showDispel: true));
                    try { _hint.SetPriority(Vector3.Distance(p.transform.position, hz.Center)); }
                    catch (Exception e2) { MagiaLog.Site("RuneCaster.UpdateDispel#1", e2); }
                    _hint.Set(true);
                }
                else { _hint.SetText(MagiaRuniczna.RuneCircleCore.DispelHintNamed("Jeran")); _hint.Set(true); }
            }
        }

        /// <summary>
        /// Finds the zone through the same pourable lookup as FindSaturateTarget and returns the
        /// first active, non-dispelling match.
        /// </summary>
        private static GrowthZone FindNearbyZone(Player p)
        {
            if (p == null || GrowthZone.s_all.Count == 0) return null;
            MagiaRuniczna.RuneCircleCore.CircleKind kind;
            int id;
            if (!MagiaRuniczna.MagiaCirclePour.TryGetPourable(p, out kind, out id)) return null;
            if (kind != RuneCircleCore.CircleKind.Jeran) return null;
            for (int i = 0; i < GrowthZone.s_all.Count; i++)
            {
                var z = GrowthZone.s_all[i];
                if (z == null || !z.IsActive || z.IsDispelling) continue;
                if (z.GetInstanceID() != id) continue;
                return z;
            }
            return null;
        }
    }
}
