/*
 * Runs the local player's Mannaz rune casting every frame while the rune is equipped. A
 * left-button hold longer than 0.3 s starts a timed charge, and releasing it or reaching full
 * charge fires a scan through MannazFlow or MannazMark. A shorter tap goes to MagiaLmbExtras.Brand
 * instead. A 1.5 s right-button hold calls MannazMark.ClearOwn. BeginCharge and AbortCharge
 * bracket each charge and must stay paired, because together they balance MagiaCastBusy.Begin/End,
 * the hint, the flow hold and the radial UI. The mouse wheel cycles the marker type shown in
 * MannazHud whenever no charge or flow is pending.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RuneOfMannaz
{
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Quality-derived level of the charge in progress; it feeds the Eitr cost, MannazFlow and
        /// MannazMark when the charge fires.
        /// </summary>
        private int _chargeLevel = 1;
        /// <summary>
        /// Last seen MagiaBookCastGate.Epoch; any change between frames aborts the current charge
        /// once.
        /// </summary>
        private int _bookCancelEpoch;
        private bool _charging;
        private float _chargeStart;
        private float _chargeNeed;
        /// <summary>
        /// Previous frame's held state, so a press is only the rising edge. It is reset to false
        /// when there is no player or rune, so a button already down counts as a fresh press later.
        /// </summary>
        private bool _prevHeld;
        /// <summary>
        /// Time.time before which new charges are refused; it is set through NotifyCooldown.
        /// </summary>
        private float _cooldownUntil;
        /// <summary>
        /// Starts far in the past so the first throttled message is never suppressed.
        /// </summary>
        private float _lastMsgTime = -9999f;
        /// <summary>
        /// Seconds the right button has been held toward the 1.5 s clear. The latch is set once
        /// clearing fires and blocks a repeat until the button is released.
        /// </summary>
        private float _dispelHold;
        private bool _dispelLatch;
        private AudioSource _hum;
        /// <summary>
        /// Highest Step value already reached during this charge; it is reset to 0 when a charge
        /// starts.
        /// </summary>
        private int _stepHeard;
        /// <summary>
        /// Set on a left press and resolved within 0.3 s: either a tap (Brand) or a hold (charge
        /// start, backdated to _lmbPendAt).
        /// </summary>
        private bool _lmbPending;
        private float _lmbPendAt;

        private readonly RadialChargeUI _ui = new RadialChargeUI();

        private readonly MannazHud _hud = new MannazHud();

        private void UpdateHum()
        {
            // With Volume 1 and charge 0.5, the target is 0.28 × (0.55 + 0.225) ≈ 0.217. When not
            // charging the target is 0, which fades the hum out.
            float target = _charging ? (0.28f * RuneSounds.Volume * (0.55f + 0.45f * Charge01())) : 0f;
            if (_hum == null)
            {
                // The source is created lazily, and only once there is something to play and the
                // scene is loaded.
                if (target <= 0f || ZNetScene.instance == null) return;
                // Non-spatial, so the hum plays as 2D on the caster's own object.
                _hum = RuneSounds.CreateSource(gameObject, false, 1f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }
            // Volume ramps a full unit in 0.25 s while charging and falls in 0.15 s after; the
            // pitch then rises from 0.8 to 1.25 with charge.
            _hum.volume = Mathf.MoveTowards(_hum.volume, target, Time.deltaTime / (_charging ? 0.25f : 0.15f));
            _hum.pitch = 0.8f + 0.45f * Charge01();
            // The clip is stopped once it is effectively silent, so an idle loop does not keep
            // running at zero volume.
            if (_hum.volume > 0.0005f)
            {
                if (!_hum.isPlaying && _hum.clip != null) _hum.Play();
            }
            else if (_hum.isPlaying)
            {
                _hum.Stop();
            }
        }

        private void UpdateTypeSelect(bool canAct)
        {
            if (!MannazPlaces.On || !canAct)
            {
                _hud.HideImmediate();
                return;
            }
            // The clamped selection is written back, so a stale out-of-range value is corrected
            // every frame.
            int n = MagiaRuniczna.MannazPlaceRules.Clamp(MannazPlaces.Selected);
            MannazPlaces.Selected = n;
            // During a charge or a pending flow scan the HUD is hidden and the wheel is ignored,
            // so the type cannot change mid-cast.
            bool flowGate = _charging || MannazFlow.Pending;
            if (flowGate) _hud.Hide();
            else _hud.Show(n);
            // When the book claims the wheel, scrolling is left to it and the selection stays
            // unchanged.
            if (MagiaRuniczna.MagiaBookExtras.ShouldStealWheel()) return;
            float dy = Input.mouseScrollDelta.y;
            if (Mathf.Abs(dy) < 0.01f) return;
            if (flowGate) return;
            // Scrolling up steps the selection backward (-1) and scrolling down steps it forward.
            int d = dy > 0f ? -1 : 1;
            MannazPlaces.Selected = MagiaRuniczna.MannazPlaceRules.Next(n, d);
            Msg("Oznaczenie: " + MagiaRuniczna.MannazPlaceRules.Name(MannazPlaces.Selected), true);
        }

        private float Charge01()
        {
            if (!_charging) return 0f;
            // With a 2 s need and 1 s elapsed this gives 0.5; the 0.01 floor keeps a zero need
            // from dividing by zero.
            return Mathf.Clamp01((Time.time - _chargeStart) / Mathf.Max(0.01f, _chargeNeed));
        }

        private void BeginCharge(int level)
        {
            _charging = true;
            _chargeLevel = level;
            _chargeStart = Time.time;
            // The 0.5 s floor applies to the configured time (default 2 s) before the belt
            // multiplier, so the multiplied result can still drop below 0.5 s.
            _chargeNeed = Mathf.Max(0.5f,
                RuneOfMannazPlugin.ChargeTime != null ? RuneOfMannazPlugin.ChargeTime.Value : 2f);
            // If the multiplier throws, the unmultiplied time is kept and the error is logged.
            try { _chargeNeed *= MagiaRuniczna.MagiaBeltPas684.MannazChargeMul(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Mannaz.ChargePas", ex); }
            // Balanced by MagiaCastBusy.End in AbortCharge, which only runs End while _charging is
            // true.
            MagiaRuniczna.MagiaCastBusy.Begin();
            if (MagiaRuniczna.MagiaCastFlow.MannazOn) MannazFlow.Hold(level);
            if (RuneOfMannazPlugin.ShowChargeBar.Value)
            {
                _ui.Begin();
                // The bar opens at zero charge with the minimum radius and this level's base Eitr
                // cost.
                _ui.SetCharge(0f, RuneOfMannazPlugin.MinRadiusMeters(), RuneOfMannazPlugin.EitrCostFor(level), false);
            }
            try
            {
                MagiaRuniczna.MagiaHintHud.Set(
                "Mannaz.charge",
                "<color=#9EC8FF>[przytrzymaj i puść lewy przycisk myszy]</color> Mannaz — radar " + RuneOfMannazPlugin.MinRadiusMeters().ToString("0") + "–" + RuneOfMannazPlugin.RadiusMeters().ToString("0") + " m",
                0.4f);
            } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.BeginCharge#1", ex); }
        }

        private void AbortCharge(bool castFlash)
        {
            // End is called only if a charge was active, so repeated aborts never unbalance the
            // busy counter.
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = false;
            try { MagiaRuniczna.MagiaHintHud.Clear("Mannaz.charge"); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.AbortCharge#1", ex); }
            // A successful cast keeps the flow hold, because MannazFlow.Begin continues from it
            // right after.
            if (!castFlash) MannazFlow.AbortHold();
            if (castFlash) _ui.Cast();
            else if (_ui.IsVisible) _ui.Cancel();
        }

        private static bool PlayerTakesInput(Player p) { return MagiaRuniczna.MagiaCasterKit.TakesInput(p); }

        internal static ItemDrop.ItemData GetEquippedRune(Player p)
        {
            return MagiaRuniczna.MagiaCasterKit.Equipped(p, RuneOfMannazPlugin.IsRune);
        }

        internal static bool IsRuneEquipped(Player p) { return GetEquippedRune(p) != null; }

        private static float EitrRate { get { return Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate()); } }

        private void Msg(string text, bool throttle = false)
        {
            // Unthrottled messages still update the timestamp, so they also suppress throttled
            // ones for the next 0.75 s.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text, 0, null);
            MagiaRuniczna.MagiaDiag.Info("msg." + text, "RuneOfMannaz: " + text);
        }

        private void Update()
        {
            // Tick runs first, so the hum and UI see this frame's charge state. Any exception
            // aborts the charge, which releases the busy flag and the hold.
            try { Tick(); UpdateHum(); _ui.Tick(); MannazMark.TickVisuals(); MannazFlow.Tick(); }
            catch (Exception ex)
            {
                AbortCharge(false);
                MagiaRuniczna.MagiaLog.Once(RuneOfMannazPlugin.Log, "mannaz.caster", "Błąd Mannaz: " + ex,
                    BepInEx.Logging.LogLevel.Error);
            }
        }

        private void Tick()
        {
            if (Player.m_localPlayer == null) return;
            // A new book cast epoch cancels any Mannaz charge, even before the player checks.
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                AbortCharge(false);
            }
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                AbortCharge(false);
                _prevHeld = false;
                return;
            }

            var rune = GetEquippedRune(player);
            if (rune == null)
            {
                // Unequipping the rune resets the dispel hold, the charge and the HUD, so nothing
                // carries over to a later equip.
                if (_dispelHold > 0f) _ui.Cancel();
                _dispelHold = 0f;
                _dispelLatch = false;
                AbortCharge(false);
                _prevHeld = false;
                _hud.HideImmediate();
                return;
            }

            float cap = rune.GetMaxDurability();
            // Durability is refilled to its maximum every frame while equipped.
            if (rune.m_durability < cap) rune.m_durability = cap;

            bool canAct = PlayerTakesInput(player) && !player.InPlaceMode() && !player.IsDead() && !Hud.InRadial();

            KeyCode altKey = RuneOfMannazPlugin.AltKey != null ? RuneOfMannazPlugin.AltKey.Value : KeyCode.None;
            // The Attack buttons, raw mouse button 0 and the optional alternate key all count as
            // holding.
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                        || Input.GetMouseButton(0)
                        || (altKey != KeyCode.None && ZInput.GetKey(altKey, false));
            bool press = held && !_prevHeld;
            _prevHeld = held;
            // The ButtonDown check means only the frame the block button goes down cancels a
            // charge.
            bool cancelRMB = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            UpdateTypeSelect(canAct);

            if (_charging)
            {
                // Losing input (menus, place mode, death, radial) cancels a charge in the same way
                // as the block button.
                if (cancelRMB || !canAct)
                {
                    AbortCharge(false);
                    if (cancelRMB) Msg("Anulowano", false);
                    return;
                }

                bool release = !held;
                float charge01 = Charge01();
                float eitrCost = RuneOfMannazPlugin.EitrCostFor(_chargeLevel);
                float costNow = eitrCost * EitrRate;
                // Short means the scaled cost exceeds 0.01 but the player lacks that Eitr; the bar
                // shows this before release.
                bool short_ = costNow > 0.01f && !MagiaRuniczna.MagiaEnergy.Have(player, costNow);
                // In flow mode the cost is not checked here, and no Eitr warning or abort happens
                // on release.
                if (MagiaRuniczna.MagiaCastFlow.MannazOn) short_ = false;
                float previewR = RuneOfMannazPlugin.RadiusForCharge(charge01);
                if (RuneOfMannazPlugin.ShowChargeBar.Value)
                    _ui.SetCharge(Mathf.Clamp01(charge01), previewR, eitrCost, short_);
                if (MagiaRuniczna.MagiaCastFlow.MannazOn) MannazFlow.HoldTick();
                int step = MagiaRuniczna.MannazPlaceRules.Step(charge01);
                if (step > _stepHeard)
                {
                    // The first step reached is silent. Later steps chime louder and higher: step
                    // 2 plays at 0.55 volume and 1.14 pitch.
                    if (_stepHeard > 0)
                    {
                        try { RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, player.transform.position, 0.35f + 0.1f * step, 25f, 0.9f + 0.12f * step); }
                        catch (Exception soundEx) { MagiaRuniczna.MagiaLog.Site("RuneCaster.StepSound", soundEx); }
                    }
                    _stepHeard = step;
                }
                // Full charge fires even if the button is still held; an early release fires at
                // the partial charge.
                if (charge01 >= 1f || release)
                {
                    // A shortfall aborts without the cast flash and without starting flow or mark.
                    if (short_) { AbortCharge(false); Msg("Za mało Eitru"); return; }
                    AbortCharge(true);
                    if (MagiaRuniczna.MagiaCastFlow.MannazOn)
                        MannazFlow.Begin(player, _chargeLevel, charge01);
                    else MannazMark.TryActivate(player, _chargeLevel, charge01);
                }
                return;
            }

            if (!canAct) return;

            // A consumed right-button hold blocks left-button handling for that frame.
            if (TickDismissHold(player, MannazMark.OwnActive)) return;

            if (_lmbPending)
            {
                // Released within 0.3 s: this counts as a tap, goes to Brand, and no charge
                // starts.
                if (!held) { _lmbPending = false; MagiaRuniczna.MagiaLmbExtras.Brand(player); return; }
                // Still held but under 0.3 s: the code keeps waiting.
                if (Time.time - _lmbPendAt < 0.3f) return;
                _lmbPending = false;
            }
            else
            {
                if (!press) return;
                // While a previous flow scan is pending, new presses are counted and refused
                // rather than queued.
                if (MannazFlow.Pending)
                {
                    MannazFlow.BlockedClicks++;
                    Msg("Mannaz: kończę poprzedni skan – koszt pobierany raz", true);
                    return;
                }
                _lmbPending = true;
                _lmbPendAt = Time.time;
                return;
            }

            // The rune's quality sets the level, after clamping.
            int level = RuneOfMannazPlugin.ClampLevel(rune.m_quality);
            if (Time.time < _cooldownUntil)
            {
                Msg(string.Format("Odnowienie {0:0.0} s", _cooldownUntil - Time.time), true);
                return;
            }
            float eitr = RuneOfMannazPlugin.EitrCostFor(level) * EitrRate;
            // Flow mode skips the upfront Eitr check.
            if (MagiaRuniczna.MagiaCastFlow.MannazOn) eitr = 0f;
            if (eitr > 0.01f && !MagiaRuniczna.MagiaEnergy.Have(player, eitr))
            {
                Msg("Za mało Eitru");
                return;
            }
            _stepHeard = 0;
            BeginCharge(level);
            // The charge start is backdated to the press, so the 0.3 s wait counts: with a 2 s
            // need, charge already reads 0.15.
            _chargeStart = _lmbPendAt;
        }

        internal void NotifyCooldown(float cd)
        {
            // The cooldown is never shorter than 0.5 s from now.
            _cooldownUntil = Time.time + Mathf.Max(0.5f, cd);
        }

        /// <summary>
        /// Returns true while it is consuming a right-button hold; it never acts during a charge.
        /// </summary>
        private bool TickDismissHold(Player p, bool allowed)
        {
            if (_charging) return false;
            bool hold = false;
            try { hold = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock")
                         || Input.GetMouseButton(1); }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L234", ex); hold = Input.GetMouseButton(1); }
            if (!hold)
            {
                if (_dispelHold > 0f) _ui.Cancel();
                _dispelHold = 0f;
                _dispelLatch = false;
                return false;
            }
            // When clearing is not allowed, or already fired during this hold, any open bar is
            // cancelled and the hold is not consumed.
            if (!allowed || _dispelLatch)
            {
                if (_dispelHold > 0f) _ui.Cancel();
                _dispelHold = 0f;
                return false;
            }
            // A hold that starts over an aimed object is left to that object.
            if (_dispelHold <= 0f && MagiaRuniczna.CircleAimHover.RmbBelongsToAimedObject())
                return false;
            float need = 1.5f;
            if (_dispelHold <= 0f && !_ui.IsVisible) _ui.Begin();
            _dispelHold += Time.deltaTime;
            float left = Mathf.Max(0f, need - _dispelHold);
            // After 0.6 s held, the bar shows 0.4 and the label shows 0.9 s left.
            _ui.SetLabel(_dispelHold / need,
                string.Format("Zdejmowanie oznaczeń  •  {0:0.0} s", left),
                "Przytrzymaj prawy przycisk, puść aby zostawić", false);
            MagiaRuniczna.MagiaHintHud.Clear("Mannaz.dispel");
            MagiaRuniczna.MagiaHintHud.Tick();
            // Progress is reset and latched, so the player must release before another clear.
            if (_dispelHold >= need) { _dispelHold = 0f; _dispelLatch = true; _ui.Cast(); MannazMark.ClearOwn(); }
            return true;
        }
}
}
