/*
 * Drives the local player's Uruz rune from per-frame input. Holding E or the alternative key
 * charges a frenzy that casts on release. Holding the block input for 1.5 s ends the player's own
 * Uruz. The attack button charges a forward push, or after 0.8 s on a suitable object grabs it
 * with telekinesis. Tick tries the handlers in a fixed order and returns at the first that
 * consumes input: dispel, then push or telekinesis, charging, link aiming, and finally starting a
 * charge. Costs come from flow (Y) while MagiaEnergyUruzCost.On, otherwise from the eitr pool.
 * Every mode shares one RadialChargeUI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfUruz
{
    /// <summary>
    /// Włącza Szał po zwolnieniu E; LPM – pchnięcie albo telekineza.
    /// </summary>
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Last seen MagiaBookCastGate.Epoch. When the gate's value differs at the start of Tick,
        /// it is copied here and StopCharging runs, so any change of that epoch aborts a charge,
        /// push or held object in progress.
        /// </summary>
        private int _bookCancelEpoch;

        // Ładowanie
        private bool  _charging;
        /// <summary>
        /// Previous-frame state of the combined E/alt "pour" input. Charging starts only on the
        /// frame this goes from false to true, so keeping E held after a cast does not start a new
        /// charge.
        /// </summary>
        private bool  _prevHeld;
        /// <summary>
        /// Previous-frame attack input, used to find the press edge that starts a push or
        /// telekinesis gesture. It is updated only on frames where Tick gets past its early
        /// returns.
        /// </summary>
        private bool  _prevLmb;
        /// <summary>
        /// True when the frenzy bar cannot advance for lack of flow or eitr. It is passed as the
        /// last SetLabel argument so the bar is drawn as limited.
        /// </summary>
        private bool  _capped;
        /// <summary>
        /// Frenzy bar progress from 0 to 1. In flow mode it is the paid fraction of the cast cost;
        /// otherwise it is hold time divided by ChargeTime.
        /// </summary>
        private float _charge;
        /// <summary>0–1 nasycenie ładowania (z czasu przytrzymania E albo z przepływu).</summary>
        private float _sat;
        /// <summary>Nadmiar przepływu (Y) ponad koszt rzutu, wliczany do nasycenia.</summary>
        private float _satY;
        /// <summary>
        /// Seconds E has been held in time mode. SatTime turns it into _sat.
        /// </summary>
        private float _holdT;
        /// <summary>
        /// Saturation captured at release in flow mode. It is taken before CastRelease and before
        /// _flowGot is reset, because it is needed afterwards for StartFrenzy and the load text.
        /// </summary>
        private float _satAtRelease;
        /// <summary>
        /// Flow (Y) gathered toward the cast cost. It is reset to 0 on every cancel, cast or
        /// too-short release, right after CastRelease.
        /// </summary>
        private float _flowGot;
        /// <summary>
        /// Rune level clamped when the charge began. TryCast uses it for ApplyOrRefresh and
        /// CooldownFor, so a quality change mid-charge does not alter the cast.
        /// </summary>
        private int   _chargeLevel;

        /// <summary>
        /// Time.time before which CheckCanCast refuses to start a new frenzy charge. TryCast sets
        /// it from CooldownFor(_chargeLevel).
        /// </summary>
        private float _cooldownUntil;
        private float _linkHold;        // przytrzymanie E na celu – sonda Wspólnego ciężaru
        private float _dispelHold;       // 1,5 s wciśniętego PPM → zdjęcie Uruz
        /// <summary>
        /// Set when a dispel completes. While set, TickDispelHold ignores the still-held button; it
        /// is cleared only when the block input is released.
        /// </summary>
        private bool  _dispelLatch;

        // Wlewanie eitru w odporność: przytrzymaj E i wlewaj eitr.
        private bool  _pouring;
        /// <summary>
        /// Amount poured during the current hold. EndPour plays the cast animation only if it
        /// exceeds 0.01, otherwise it cancels the UI.
        /// </summary>
        private float _pouredThisHold;
        /// <summary>
        /// Seconds E has been held before pouring starts. It is compared with PourHoldDelayValue
        /// and reset whenever the hold breaks.
        /// </summary>
        private float _pourHoldTime;
        private bool  _pourWindup;    // zbieranie sił przed wlewaniem (postęp pokazuje zegar klawisza E)
        /// <summary>
        /// Cached hint text built by KeysHint. It is rebuilt only when the delay changes.
        /// </summary>
        private string _keysHint;

        /// <summary>
        /// Looping charge sound, created on first use by UpdateHum on this GameObject.
        /// </summary>
        private AudioSource _hum;

        // Pchnięcie – LPM, siła rośnie z czasem przytrzymania albo z przepływem.
        private bool  _pushing;
        /// <summary>
        /// Seconds the attack button has been held in the current push gesture. It sets push
        /// strength in time mode and the 0.8 s telekinesis grab countdown.
        /// </summary>
        private float _pushT;
        /// <summary>
        /// Flow granted to the current push. While aiming at a telekinesis candidate it holds an
        /// advance of up to 4 Y, which TryStartTk moves into _tkBank.
        /// </summary>
        private float _pushY;
        /// <summary>
        /// Time.time before which a push cannot fire. It is set only after CastPush actually runs,
        /// never after a telekinesis grab.
        /// </summary>
        private float _pushCdUntil;
        /// <summary>
        /// Whether the push was on cooldown when the gesture started. While true, no push flow is
        /// drawn and release ends without a push, so only telekinesis can result.
        /// </summary>
        private bool  _pushCdHold;
        // Liczniki pchnięć do diagnostyki.
        internal static int PushCasts, PushHits, PushObjects;

        /// <summary>
        /// Telekinesis candidate under the aim. AimGrab re-picks it every frame and passes the
        /// current one as `prefer` so it stays selected.
        /// </summary>
        private GameObject _tkCand;
        /// <summary>
        /// Component on the grabbed object. A non-null value is what TkActive reports and what
        /// makes TickTk steer the object.
        /// </summary>
        private UruzTkHeld _tk;

        /// <summary>
        /// Handles the block-hold dispel. It returns true, so Tick stops, whenever the block input
        /// is down, the player has an own active Uruz and the latch is not set. At 60 fps each
        /// frame adds about 0.0167 s, so after about 90 frames _dispelHold reaches 1.5 and
        /// RequestEndLocal is called once.
        /// </summary>
        private bool TickDispelHold(Player p, bool ownActive)
        {
            bool blockInput;
            // If ZInput throws, the error is logged and the raw right mouse button is used alone.
            try { blockInput = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock") || Input.GetMouseButton(1); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L300", ex); blockInput = Input.GetMouseButton(1); }

            // On release the UI is cancelled only if a hold was in progress, and the latch is
            // cleared so the next press can start a new hold.
            if (!blockInput)
            {
                if (_dispelHold > 0f) _ui.Cancel();
                _dispelHold = 0f;
                _dispelLatch = false;
                return false;
            }

            // Without an own active Uruz, or after a finished dispel on this same press, the
            // counter is zeroed and false is returned so push and charge handling can still run.
            if (!ownActive || _dispelLatch) { _dispelHold = 0f; return false; }

            // The dispel hold takes over from pouring, so any pour or windup is ended before
            // progress is shown.
            StopPourOrWindup();

            const float HOLD = 1.5f;
            // The UI is begun only on the first frame and only if it is not already visible, so an
            // open bar is not restarted.
            if (_dispelHold <= 0f && !_ui.IsVisible) _ui.Begin();
            _dispelHold += Time.deltaTime;

            // Seconds left, never negative. For example, _dispelHold 0.9 gives a fill of 0.6 and
            // the text "0.6 s".
            float left = Mathf.Max(0f, HOLD - _dispelHold);
            _ui.SetLabel(_dispelHold / HOLD,
                $"Zdejmowanie Uruz  •  {left:0.0} s",
                $"Przytrzymaj prawy przycisk myszy, aby zdjąć Uruz – puść, aby zostawić",
                false);

            // Clears the dispel hint entry and advances the hint HUD every frame of the hold.
            MagiaRuniczna.MagiaHintHud.Clear("Uruz.dispel"); MagiaRuniczna.MagiaHintHud.Tick();

            // On completion the counter is reset and the latch set before RequestEndLocal. Holding
            // longer then does nothing until the button is released.
            if (_dispelHold >= HOLD)
            {
                _dispelHold = 0f;
                _dispelLatch = true;
                _ui.Cast();
                UruzEffects.RequestEndLocal(p);
            }

            return true;
        }

        /// <summary>
        /// Advances the frenzy charge by one frame. In flow mode, cost is requested from flow each
        /// frame and _charge is the paid fraction; once it is paid in full, extra flow goes into
        /// _satY to raise saturation. In time mode, _charge grows with time, saturation comes from
        /// hold time, and the bar is flagged when the eitr pool is short.
        /// </summary>
        private void AdvanceCharge(Player p)
        {
            // ChargeTime is clamped to at least 0.1 s to keep the division finite, with 1.2 s when
            // no config is present. With 1.2 s, charge 0.5 and a 0.02 s frame, t = 0.5 + 0.0167 =
            // 0.5167.
            float chargeTime = Mathf.Max(0.1f, RuneOfUruzPlugin.ChargeTime?.Value ?? 1.2f);
            float t = Mathf.Min(1f, _charge + Time.deltaTime / chargeTime);

            if (MagiaRuniczna.MagiaEnergyUruzCost.On)
            {
                // Tryb Y: koszt płynie z przepływu; po opłaceniu nadmiar zwiększa nasycenie.
                float need   = RuneOfUruzPlugin.CastEitrCost();
                // Want gives how much flow is still requested for the cost, CastGrant returns what
                // flow supplies this frame, and Add folds that grant into _flowGot according to
                // UruzCostRules.
                float grant  = MagiaRuniczna.MagiaEnergyUruzCost.CastGrant(MagiaRuniczna.UruzCostRules.Want(_flowGot, need));
                _flowGot     = MagiaRuniczna.UruzCostRules.Add(_flowGot, grant, need);
                _charge      = MagiaRuniczna.UruzCostRules.Progress(_flowGot, need);
                if (MagiaRuniczna.UruzCostRules.Complete(_flowGot, need))
                {
                    // After full payment, SatRoomY reports how much more flow saturation can
                    // absorb. That surplus is requested separately and kept in _satY, not
                    // _flowGot, so payment progress stays complete while saturation rises. Min
                    // keeps _satY from growing by more than was asked.
                    float slip = MagiaRuniczna.UruzStaminaRules.SatRoomY(_flowGot + _satY, need);
                    if (slip > 0f)
                    {
                        float slipGrant = MagiaRuniczna.MagiaEnergyUruzCost.CastGrant(slip);
                        _satY += Mathf.Min(slipGrant, slip);
                        // The surplus grant is added to `grant` so a frame that only fed
                        // saturation does not count as starved.
                        grant += slipGrant;
                    }
                }
                _sat    = MagiaRuniczna.UruzStaminaRules.SatFlow(_flowGot + _satY, need);
                // Capped only when almost nothing arrived this frame and the cost is not yet paid.
                // Once payment is complete the bar is never flagged, even if the surplus stops.
                _capped = grant <= 0.0001f && !MagiaRuniczna.UruzCostRules.Complete(_flowGot, need);
            }
            else
            {
                // Ładowanie z czasu; za mało eitru → pasek oznaczony jako ograniczony.
                float eitrRate = EitrRate;
                // In time mode the needed eitr is the cost times EitrRate. The 0.05 tolerance
                // avoids flagging a pool that is only marginally short, and t > 0.05 keeps the bar
                // from flagging on its first moments.
                float need     = RuneOfUruzPlugin.CastEitrCost() * eitrRate;
                float have     = MagiaRuniczna.MagiaEnergy.Peek(p);
                _capped = have < need - 0.05f && t > 0.05f;
                _charge = t;
                _holdT += Time.deltaTime;
                _sat    = MagiaRuniczna.UruzStaminaRules.SatTime(_holdT, chargeTime);
            }
        }

        /// <summary>
        /// Gate at the start of a charge: the frenzy cooldown, and in time mode enough eitr in the
        /// pool. Flow mode is not checked here because its cost is gathered while charging. Each
        /// failure shows its own message and returns false.
        /// </summary>
        private bool CheckCanCast(Player p, int level)
        {
            if (Time.time < _cooldownUntil)
            {
                Msg($"Odnowienie {(_cooldownUntil - Time.time):0.0} s");
                return false;
            }

            float need = RuneOfUruzPlugin.CastEitrCost() * EitrRate;
            if (!MagiaRuniczna.MagiaEnergyUruzCost.On && MagiaRuniczna.MagiaEnergy.Peek(p) < need - 0.05f)
            {
                Msg("Za mało Eitru");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs when E is released. Steps in order: reject a too-short charge, hand the rune to
        /// MagiaObjSpell if it accepts it, verify payment, pay eitr, apply the effect and frenzy,
        /// set the cooldown, then play sound and report. The return value makes Tick play the UI
        /// cast or cancel.
        /// </summary>
        private bool TryCast(Player p, float charge)
        {
            // Below 0.15 charge nothing is paid and no cooldown starts. Flow already reserved is
            // released with CastRelease, and in flow mode a note records how much was gathered.
            if (charge < 0.15f)
            {
                Msg("Za krótkie ładowanie – przytrzymaj E dłużej");
                if (MagiaRuniczna.MagiaEnergyUruzCost.On) MagiaRuniczna.MagiaEnergyUruzCost.Note("Szał (E) anulowany: za krótkie ładowanie (" + _flowGot.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " Y)");
                MagiaRuniczna.MagiaEnergyUruzCost.CastRelease();
                _flowGot = 0f;
                return false;
            }

            // If TryLay accepts the rune, that counts as the cast. Flow is released in flow mode
            // and a cast statistic is added, but no frenzy, eitr payment or cooldown follow.
            if (MagiaRuniczna.MagiaObjSpell.TryLay(MagiaRuniczna.MagiaRuneId.Uruz))
            { if (MagiaRuniczna.MagiaEnergyUruzCost.On) { MagiaRuniczna.MagiaEnergyUruzCost.CastRelease(); _flowGot = 0f; } MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Uruz); return true; }

            float need = RuneOfUruzPlugin.CastEitrCost();
            float eitrRate = EitrRate;
            float eitrCap  = need * eitrRate;
            bool onY = MagiaRuniczna.MagiaEnergyUruzCost.On;
            if (onY)
            {
                // Saturation is snapshotted before CastRelease and the _flowGot reset, because
                // both inputs of SatFlow are gone afterwards.
                _satAtRelease = MagiaRuniczna.UruzStaminaRules.SatFlow(_flowGot + _satY, need);
                // CastRelease runs whether or not the payment is complete. Only a complete payment
                // lets the cast go on; otherwise it is cancelled with a message.
                bool payedOk = MagiaRuniczna.UruzCostRules.Complete(_flowGot, need);
                MagiaRuniczna.MagiaEnergyUruzCost.CastRelease();
                MagiaRuniczna.MagiaEnergyUruzCost.Note(payedOk ? "rzut Uruz opłacony z przepływu (" + need.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " Y)" : "rzut Uruz anulowany: pasek z przepływu niepełny (" + _flowGot.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " z " + need.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " Y)");
                _flowGot = 0f;
                if (!payedOk)
                {
                    Msg("Za mało przepływu – ładowanie niepełne");
                    return false;
                }
            }
            else if (MagiaRuniczna.MagiaEnergy.Peek(p) < eitrCap - 0.05f)
            {
                Msg("Za mało Eitru");
                return false;
            }

            // Flow mode pays nothing here because its cost was already drawn during charging. Only
            // time mode pays and records eitr.
            if (!onY) MagiaRuniczna.MagiaEnergy.Pay(p, need, MagiaRuniczna.EnergyUse.Cast);
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Uruz);
            if (!onY) MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Uruz, need);
            // The effect uses the level captured at charge start. StartFrenzy's result only
            // selects the headline with "odnowiony".
            UruzEffects.ApplyOrRefresh(p, _chargeLevel, 0f);

            float usedSat = onY ? _satAtRelease : _sat;
            bool fresh    = UruzEffects.StartFrenzy(p, usedSat);
            SE_Uruz se    = UruzEffects.Get(p);

            // The cooldown is set only after the effect is applied, so every failed path above
            // leaves it untouched.
            _cooldownUntil = Time.time + RuneOfUruzPlugin.CooldownFor(_chargeLevel);

            // A sound failure is logged and ignored so it cannot stop the cast.
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, p.transform.position, 0.7f, 25f, 1f); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.TryCast#1", ex); }

            string headline = fresh ? "Uruz: Szał odnowiony" : "Uruz: Szał";
            // The report reads damage and health values back from the effect after StartFrenzy.
            // The carry part appears only when SatCarry is positive, and the flow load part only
            // when MagiaEnergyUruzStamina is loaded.
            Msg(headline +
                " – +" + MagiaRuniczna.UruzFrenzyRules.Pct(UruzEffects.FrenzyDmg(se)) + "% obrażeń bronią (bez łuków, kusz i magii), " +
                "−" + MagiaRuniczna.UruzFrenzyRules.Pct(UruzEffects.FrenzyHp(se)) + "% maks. zdrowia co 2 s (nigdy poniżej 5), " + MagiaRuniczna.UruzStaminaRules.Clock(RuneOfUruzPlugin.FrenzySeconds()) +
                (UruzEffects.SatCarry(p) > 0f
                    ? "; pełne nasycenie: +" + UruzEffects.SatCarry(p).ToString("0") + " udźwigu"
                    : "") +
                (MagiaRuniczna.MagiaEnergyUruzStamina.Loaded
                    ? "; obciążenie przepływu " + MagiaRuniczna.UruzFrenzyRules.Load(MagiaRuniczna.UruzFrenzyRules.Frac(usedSat)).ToString("0.#") + " Y/s"
                    : "") + ".");
            return true;
        }

        /// <summary>
        /// General cancel used whenever input becomes unavailable. It drops a held object and
        /// aborts a push even when no frenzy charge is running; the frenzy part then releases
        /// reserved flow and cancels the UI.
        /// </summary>
        private void StopCharging()
        {
            if (_tk != null)            DropTk(Player.m_localPlayer, false);
            if (_pushing)               { StopPush(false); _tkCand = null; _ui.Cancel(); }
            if (!_charging) return;
            _charging = false;
            _flowGot = 0f;
            MagiaRuniczna.MagiaEnergyUruzCost.CastRelease();
            _ui.Cancel();
        }

        // ===== helpers =====
        public static bool IsRuneEquipped(Player p) { return GetEquippedRune(p) != null; }

        /// <summary>
        /// Whether the player may act now, as decided by MagiaCasterKit.
        /// </summary>
        private static bool PlayerTakesInput(Player p)
        {
            return MagiaRuniczna.MagiaCasterKit.TakesInput(p);
        }

        /// <summary>
        /// Returns the equipped item that RuneOfUruzPlugin.IsRune accepts, or null. IsRuneEquipped
        /// and Tick rely on that null.
        /// </summary>
        internal static ItemDrop.ItemData GetEquippedRune(Player p)
        {
            return MagiaRuniczna.MagiaCasterKit.Equipped(p, RuneOfUruzPlugin.IsRune);
        }

        /// <summary>
        /// Eitr multiplier, clamped to zero or more so a negative rate cannot make costs negative.
        /// </summary>
        private static float EitrRate => Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate());
        /// <summary>
        /// Time of the last message. Throttled messages within 0.7 s of it are dropped.
        /// </summary>
        private float _lastMsg = -999f;
        /// <summary>
        /// Delay that the cached _keysHint was built for.
        /// </summary>
        private float _keysHintDelay = -1f;
        /// <summary>
        /// Time of the last shortage message from TickPour, which limits it to one every 2 s.
        /// </summary>
        private float _noEitrMsgAt = -999f;

        /// <summary>
        /// With throttle on, a message at 10.3 s after one at 10.0 s is dropped. Unthrottled
        /// messages always show and also restart the throttle window.
        /// </summary>
        private void Msg(string t, bool throttle = false)
        {
            if (throttle && Time.time - _lastMsg < 0.7f) return;
            _lastMsg = Time.time;
            try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, t); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.Msg#1", ex); }
        }

        // ===== petla =====
        private readonly RadialChargeUI _ui = new RadialChargeUI();

        /// <summary>
        /// Each frame runs input logic, then the hum, the UI and the local player's effect tick. An
        /// exception skips the rest of that frame's steps and is logged once under a single key.
        /// </summary>
        private void Update()
        {
            try { Tick(); UpdateHum(); _ui.Tick(); var pl = Player.m_localPlayer; if (pl != null) UruzEffects.Tick(pl); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Once(RuneOfUruzPlugin.Log, "uruz.caster", "Błąd Uruz: " + ex, LogLevel.Error); }
        }

        /// <summary>
        /// While charging, the volume target is 0.28 × Volume × (0.55 + 0.45 × charge); at charge
        /// 0.5 and Volume 1 that is 0.217. Volume moves 2.5 units per second toward the target, and
        /// pitch goes from 0.85 to 1.40 with charge.
        /// </summary>
        private void UpdateHum()
        {
            float target = _charging ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * _charge) : 0f;
            // The source is created non-spatial, looping and silent, so the first play fades in
            // through MoveTowards.
            if (_hum == null) { _hum = gameObject.AddComponent<AudioSource>(); _hum.loop = true; _hum.playOnAwake = false; _hum.spatialBlend = 0f; _hum.volume = 0f; }
            try
            {
                if (_charging && _hum.clip == null) _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                if (_charging && !_hum.isPlaying && _hum.clip != null) _hum.Play();
                // Playback stops at once when charging ends, so the downward ramp only changes the
                // stored volume.
                if (!_charging && _hum.isPlaying) _hum.Stop();
                _hum.volume = Mathf.MoveTowards(_hum.volume, target, Time.deltaTime * 2.5f);
                _hum.pitch = 0.85f + 0.55f * Mathf.Clamp01(_charge);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateHum#1", ex); }
        }

        /// <summary>
        /// Per-frame state machine for the local player. Guards first: book epoch, network
        /// presence, equipped rune and input availability; each failed guard stops every mode. Then
        /// handlers run in priority order, and any one that returns true ends the frame's handling.
        /// </summary>
        private void Tick()
        {
            if (Player.m_localPlayer == null) return;

            // A new epoch from MagiaBookCastGate aborts any charge or gesture before anything else
            // runs.
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                StopCharging();
            }
            var pl = Player.m_localPlayer;
            // Without a network instance, telekinesis and charging end and the E edge is reset so
            // a held key is not read as a new press later.
            if (pl == null || ZNet.instance == null)
            {
                EndTelekinesis();
                StopCharging();
                _prevHeld = false;
                return;
            }

            ItemDrop.ItemData rune = GetEquippedRune(pl);
            bool linked   = UruzEffects.PlayerHasBuff(pl);

            // With no rune equipped, every mode is shut down and any dispel UI is cancelled.
            // TickLinkOnly still runs if the buff is present.
            if (rune == null)
            {
                EndTelekinesis();
                StopCharging();
                StopPourOrWindup();
                _prevHeld = false;
                if (_dispelHold > 0f) { _ui.Cancel(); _dispelHold = 0f; }
                if (linked) TickLinkOnly(pl);
                return;
            }

            // While equipped, the rune's durability is restored to its maximum every frame.
            float max = rune.GetMaxDurability();
            if (rune.m_durability < max) rune.m_durability = max;

            // `blocked` is true when the player can act: input is taken, not in placement mode,
            // alive and not in a radial menu. When it is false, all modes stop.
            bool blocked = PlayerTakesInput(pl) && !pl.InPlaceMode() && !pl.IsDead() && !Hud.InRadial();
            if (!blocked)
            {
                EndTelekinesis();
                StopCharging();
                StopPourOrWindup();
                _prevHeld = false;
                return;
            }

            // Optional key that works like E for charging and pouring. KeyCode.None turns it off.
            KeyCode altKey = RuneOfUruzPlugin.AltKey?.Value ?? KeyCode.None;
            bool altHeld = altKey != KeyCode.None && ZInput.GetKey(altKey, false);

            bool heLmb = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") || Input.GetMouseButton(0);
            // Press edge of the attack input. Pushes and telekinesis start only on this edge, not
            // while the button stays held.
            bool lmbPressed = heLmb && !_prevLmb;   // zbocze – LMB startuje pchnięcie/telekinezę
            _prevLmb = heLmb;

            // Cancel edge from the block buttons. It cancels charging and pushes, and TickTk
            // receives it as well.
            bool cancelDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            // PPM anuluje ładowanie i pchnięcie.

            var own     = UruzEffects.Get(pl);
            // Dispel is allowed only for an own cast that is not in soft landing.
            bool ownActive  = own != null && own.m_ownCast && !own.m_softLanding;

            // While idle, a right-button press during an active frenzy ends it at once. The same
            // press then also starts the dispel hold below.
            if (!_charging && !TkActive)
            {
                bool ppmDown = false;
                try { ppmDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock") || Input.GetMouseButtonDown(1); }
                catch (Exception pex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.ppmDown", pex); ppmDown = Input.GetMouseButtonDown(1); }
                if (ppmDown && own != null && own.FrenzyActive)
                    UruzEffects.EndFrenzyLocal(pl, "Uruz: Szał przerwany");
            }

            // Dispel is checked only when neither charging nor telekinesis is active, so it cannot
            // interrupt them.
            if (!_charging && !TkActive && TickDispelHold(pl, ownActive)) return;

            // Push and telekinesis run before frenzy handling; when they consume input, E is
            // ignored this frame.
            if (!_charging && TickPush(pl, heLmb, lmbPressed, cancelDown)) return;

            if (_charging)
            {
                // Cancelling a charge releases the reserved flow and sets no cooldown.
                if (cancelDown)
                {
                    _charging = false;
                    _flowGot = 0f;
                    MagiaRuniczna.MagiaEnergyUruzCost.CastRelease();
                    _ui.Cancel();
                    Msg("Anulowano");
                    return;
                }

                // Releasing both E and the alternative key casts with the charge as it stands.
                if (!(EHeld() || altHeld))
                {
                    float chargeNow = _charge;
                    _charging = false;
                    if (TryCast(pl, chargeNow)) _ui.Cast(); else _ui.Cancel();
                    return;
                }

                // While held, the charge keeps claiming the E target, advances and relabels. The
                // HUD cost is unscaled in flow mode and multiplied by EitrRate otherwise.
                MagiaRuniczna.MagiaUseTarget.Claim(pl, "Uruz");
                AdvanceCharge(pl);
                float needHud = RuneOfUruzPlugin.CastEitrCost() * (MagiaRuniczna.MagiaEnergyUruzCost.On ? 1f : EitrRate);
                _ui.SetLabel(_charge, FrenzyLabel(_chargeLevel, needHud), "puść E – Szał · PPM – anuluj", _capped);
                return;
            }

            // cel sprzymierzeńca (Wspólny ciężar) ma pierwszeństwo przed Szałem
            bool linkAimed = linked && TickLink(pl, rune);

            // Any pour or windup is ended on every idle frame that reaches this point.
            StopPourOrWindup();

            // && binds tighter than ||, so holding the alternative key always counts. E counts
            // only when not aiming a link, not hovering another use target, and MagiaUseTarget
            // allows it.
            bool pourHeld = altHeld || EHeld() && !linkAimed && !HoveringSomethingElse(pl) && MagiaRuniczna.MagiaUseTarget.SelfMayUseE(pl, "Uruz");
            bool pourDown = pourHeld && !_prevHeld;
            _prevHeld = pourHeld;

            // A new charge starts on the press edge with no dispel in progress, after
            // CheckCanCast. All charge state is zeroed and the rune level is captured for the
            // whole charge.
            if (pourDown && _dispelHold <= 0f)
            {
                int lvlNow = RuneOfUruzPlugin.ClampLevel(rune.m_quality);
                if (!CheckCanCast(pl, lvlNow)) return;
                MagiaRuniczna.MagiaUseTarget.Claim(pl, "Uruz");
                _charging     = true;
                _charge       = 0f;
                _flowGot      = 0f;
                _sat          = 0f;
                _satY         = 0f;
                _holdT        = 0f;
                _capped       = false;
                _chargeLevel  = lvlNow;
                // The bar is begun and labelled here only when ShowChargeBar is true.
                if (RuneOfUruzPlugin.ShowChargeBar?.Value == true)
                {
                    _ui.Begin();
                    _ui.SetLabel(0f,
                        FrenzyLabel(lvlNow, RuneOfUruzPlugin.CastEitrCost() * (MagiaRuniczna.MagiaEnergyUruzCost.On ? 1f : EitrRate)),
                        "puść E – Szał · PPM – anuluj", false);
                }
            }
        }

        /// <summary>
        /// Builds the charge label from the current saturation. Frac maps _sat to the fraction that
        /// DmgAdd and HpFrac place between the configured minimum and maximum. In flow mode it
        /// shows gathered flow against three times the cost: with cost 20, _flowGot 20 and _satY 10
        /// it reads "30/60 Y".
        /// </summary>
        private string FrenzyLabel(int level, float cost)
        {
            float f = MagiaRuniczna.UruzFrenzyRules.Frac(_sat);
            string eitr = MagiaRuniczna.MagiaEnergyUruzCost.On
                ? (_flowGot + _satY).ToString("0") + "/" + (cost * 3f).ToString("0") + " Y"
                : cost.ToString("0") + " eitru";
            return "Uruz: Szał +" + MagiaRuniczna.UruzFrenzyRules.Pct(MagiaRuniczna.UruzFrenzyRules.DmgAdd(f, RuneOfUruzPlugin.FrenzyMinDmg(), RuneOfUruzPlugin.FrenzyMaxDmg())) +
                   "% obrażeń  •  −" + MagiaRuniczna.UruzFrenzyRules.Pct(MagiaRuniczna.UruzFrenzyRules.HpFrac(f, RuneOfUruzPlugin.FrenzyMinHp(), RuneOfUruzPlugin.FrenzyMaxHp())) +
                   "% zdrowia co 2 s  •  " + MagiaRuniczna.UruzStaminaRules.Clock(RuneOfUruzPlugin.FrenzySeconds()) + "  •  " + eitr;
        }

        // ===== Wspólny ciężar =====
        private void TickLinkOnly(Player p)
        {
            var se = UruzEffects.Get(p);
            if (se == null) return;
        }

        /// <summary>Wspólny ciężar: cel patrzenia (sprzymierzeniec). true = wejście E zajęte przez cel.</summary>
        private bool TickLink(Player p, ItemDrop.ItemData rune)
        {
            // The link needs rune level 4 or more, an effect level of 4 or more and an own cast.
            // Otherwise false is returned and E falls through to the normal handling.
            int lvl = RuneOfUruzPlugin.ClampLevel(rune.m_quality);
            var se = UruzEffects.Get(p);
            if (se == null || lvl < 4 || se.m_runeLevel < 4 || !se.m_ownCast) return false;

            // With no allied player aimed within LinkRange, the hold is reset, the hint cleared
            // and E left free.
            Player target = UruzEffects.FindAimPlayer(p, RuneOfUruzPlugin.LinkRange());
            if (target == null)
            {
                _linkHold = 0f;
                try { MagiaRuniczna.MagiaHintHud.Clear("Uruz.link"); } catch (Exception cex) { MagiaRuniczna.MagiaLog.Site("RuneOfUruz/RuneCaster.TickLink#1", cex); }
                return false;
            }

            // A scan failure is logged and the target is treated as not linked.
            bool already = false;
            try
            {
                long tid = target.GetPlayerID();
                for (int i = 0; i < UruzEffects.LinkedPids.Count; i++)
                    if (UruzEffects.LinkedPids[i] == tid) { already = true; break; }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfUruz/RuneCaster.TickLink#2", ex); }

            // An already linked target still takes E, so a frenzy cannot start beside it.
            if (already)
            {
                MagiaRuniczna.MagiaHintHud.Set("Uruz.link", "<color=#E8C86A>Uruz: połączony z " + target.GetPlayerName() + "</color>", 45f);
                MagiaRuniczna.MagiaHintHud.Tick();
                _linkHold = 0f;
                return true; // wciąż masz cel – nie rzucaj Uruz obok
            }

            // At LinkMax the hint is shown and E is still taken, but no proposal can start.
            if (UruzEffects.LinkedPids.Count >= RuneOfUruzPlugin.LinkMax())
            {
                MagiaRuniczna.MagiaHintHud.Set("Uruz.link", "<color=#E8A84A>Uruz: limit Wspólnego ciężaru (2)</color>", 45f);
                MagiaRuniczna.MagiaHintHud.Tick();
                return true;
            }

            MagiaRuniczna.MagiaHintHud.Set("Uruz.link",
                "<color=#E8C86A>Uruz: przytrzymaj E — Wspólny ciężar → " + target.GetPlayerName() + "</color>", 45f);
            MagiaRuniczna.MagiaHintHud.Tick();

            // At 60 fps the hold reaches 0.6 s after 36 frames. It is then reset and ProposeLink
            // called once, so continued holding proposes again after another 0.6 s.
            bool held = EHeld();
            if (held) _linkHold += Time.deltaTime; else _linkHold = 0f;

            // Postęp przytrzymania E na celu.
            if (held && _linkHold < 0.6f) MagiaRuniczna.MagiaEHold.Show(_linkHold, "Wspólny ciężar", 0.6f);
            if (_linkHold >= 0.6f)
            {
                _linkHold = 0f;
                UruzSync.ProposeLink(p, target);
            }

            return true; // wskazujesz cel sprzymierzeńca → nie rzucaj Uruz obok
        }

        /// <summary>
        /// E counts as held through the Use buttons or the raw E key. If ZInput throws, only the
        /// raw key is read.
        /// </summary>
        private static bool EHeld()
        {
            try { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") || Input.GetKey(KeyCode.E); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L292", ex); return Input.GetKey(KeyCode.E); }
        }

        /// <summary>
        /// Pours eitr or flow into resistance. A hold must first last PourHoldDelayValue seconds,
        /// shown as an E-hold windup; after that each frame calls PourResistance. The fill is
        /// poured amount over the cap: 120 poured of a 300 cap shows 0.4.
        /// </summary>
        private void TickPour(Player p, SE_Uruz se, bool allowed)
        {
            float windupReq = RuneOfUruzPlugin.PourHoldDelayValue();
            bool held = allowed && !_charging && _dispelHold <= 0f && EHeld() && !HoveringSomethingElse(p) && MagiaRuniczna.MagiaUseTarget.SelfMayUseE(p, "Uruz");
            if (held) MagiaRuniczna.MagiaUseTarget.Claim(p, "Uruz");

            // A broken hold ends pouring with a cast or cancel animation, or simply cancels a
            // windup.
            if (!held)
            {
                _pourHoldTime = 0f;
                if (_pouring) EndPour();
                else if (_pourWindup) { _pourWindup = false; _ui.Cancel(); }
                return;
            }

            if (!_pouring)
            {
                _pourHoldTime += Time.deltaTime;
                if (_pourHoldTime < windupReq)
                {
                    _pourWindup = true;
                    MagiaRuniczna.MagiaEHold.Show(_pourHoldTime, "wlewanie eitru w odporność", windupReq);
                    return;
                }
                _pourWindup  = false;
                _pouring     = true;
                _pouredThisHold = 0f;
                if (!_ui.IsVisible) _ui.Begin();
            }

            // Returns the amount added this frame and flags for reaching the cap or running out of
            // eitr or flow.
            float got = UruzEffects.PourResistance(p, se, Time.deltaTime, out bool atCap, out bool noEitr);
            _pouredThisHold += got;

            // The fill divides by at least 1, so a zero cap cannot divide by zero.
            float effCap = se.PourCapEitr;
            float resistCap = RuneOfUruzPlugin.ResistCapFor(se.m_runeLevel);
            string hud = $"Odporność {se.PouredResistPct:0}%  •  {Mathf.Min(se.m_resPoured, effCap):0} / {effCap:0} eitru";
            // The cap message comes first, then the shortage message, then the rate text for the
            // active cost mode.
            string hint = atCap
                ? $"Odporność najwyższa ({resistCap:0}%) – nie da się wlać więcej"
                : noEitr
                    ? (MagiaRuniczna.MagiaEnergyUruzCost.On ? "Za mało przepływu" : "Za mało eitru")
                    : MagiaRuniczna.MagiaEnergyUruzCost.On
                        ? $"Wlewasz {RuneOfUruzPlugin.PourRateFor(se.m_runeLevel):0} Y na sekundę z przepływu – 30 Y = 1%"
                        : $"Wlewasz {RuneOfUruzPlugin.PourRateFor(se.m_runeLevel):0} eitru na sekundę – 30 eitru = 1%";

            _ui.SetLabel(Mathf.Clamp01(se.m_resPoured / Mathf.Max(1f, effCap)), hud, hint, noEitr);

            // The chat message for a shortage repeats at most every 2 s, while the bar flag shows
            // it continuously.
            if (noEitr && Time.time - _noEitrMsgAt > 2f)
            {
                _noEitrMsgAt = Time.time;
                Msg(MagiaRuniczna.MagiaEnergyUruzCost.On
                    ? "Uruz: za mało przepływu, aby wlać więcej w odporność"
                    : "Uruz: za mało eitru, aby wlać więcej w odporność");
            }
        }

        /// <summary>
        /// The text is rebuilt only when the delay changes, by Mathf.Approximately. It is formatted
        /// with Polish culture, so 1.5 becomes "1,5".
        /// </summary>
        private string KeysHint(float delay)
        {
            if (_keysHint == null || !Mathf.Approximately(delay, _keysHintDelay))
            {
                _keysHintDelay = delay;
                string d = delay.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));
                _keysHint = "<color=#C8B07A>Uruz: przytrzymaj E przez " + d + " s – wlej eitr w odporność · przytrzymaj prawy przycisk przez 1,5 sekundy – zdejmij Uruz</color>";
            }
            return _keysHint;
        }

        /// <summary>
        /// The hold time is always reset, but EndPour runs only if a pour or windup is active, so
        /// the UI is not cancelled needlessly.
        /// </summary>
        private void StopPourOrWindup()
        {
            _pourHoldTime = 0f;
            if (_pouring || _pourWindup) EndPour();
        }

        /// <summary>
        /// Clears all pour flags. Something poured gives the cast animation; nothing poured cancels
        /// the UI.
        /// </summary>
        private void EndPour()
        {
            _pouring     = false;
            _pourWindup  = false;
            _pourHoldTime = 0f;
            if (_pouredThisHold > 0.01f) _ui.Cast();
            else                         _ui.Cancel();
            _pouredThisHold = 0f;
        }

        /// <summary>
        /// True when another user of the same button should take E: a vanilla interactable, a pour
        /// circle target, the light rune or Ansuz flight. Each check has its own try, so a failing
        /// check falls through to the next.
        /// </summary>
        private static bool HoveringSomethingElse(Player p)
        {
            try { if (VanillaUseHasPriority(p.GetHoverObject())) return true; }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.HoveringSomethingElse#1", ex); }
            try { if (MagiaRuniczna.MagiaCirclePour.IsAimingPourTarget(p)) return true; }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.HoveringSomethingElse#2", ex); }
            // Gdy runa światła zabiera ten przycisk, nie zabieraj go.
            try { if (RuneOfLight.RuneCaster.WouldConsumeUse(p)) return true; }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.HoveringSomethingElse#3", ex); }
            // Podczas lotu ten sam przycisk jest już zajęty.
            try { if (RuneOfAnsuz.AnsuzFlight.LocalFlying) return true; }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.HoveringSomethingElse#4", ex); }
            return false;
        }

        /// <summary>Oswojone zwierzę albo obiekt z interakcją mają pierwszeństwo przed E.</summary>
        private static bool VanillaUseHasPriority(GameObject hover)
        {
            // Returns false on null hover.
            if (hover == null) return false;
            try
            {
                // A character counts only if tamed and carrying a Tameable. Any other object
                // counts if it has an Interactable.
                var chr = hover.GetComponentInParent<Character>();
                if (chr != null)
                    return chr.IsTamed() && hover.GetComponentInParent<Tameable>() != null;
                return hover.GetComponentInParent<Interactable>() != null;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L439", ex); return false; }
        }

        // ===== Pchnięcie (LPM) =====

        private static readonly string[] PushFx = { "fx_sledge_demolisher_hit", "vfx_sledge_hit", "fx_eikthyr_stomp", "vfx_HitSparks" };
        /// <summary>
        /// Effect and sound name lists, looked up through MagiaGameFx.
        /// </summary>
        private static readonly string[] PushSfx = { "sfx_sledge_hit", "sfx_sledge_demolisher_hit", "sfx_eikthyr_stomp" };
        /// <summary>
        /// Shared set of bodies already pushed, cleared at the start of each object pass. A body
        /// with several colliders is pushed once.
        /// </summary>
        private static readonly HashSet<Rigidbody> s_seen = new HashSet<Rigidbody>();
        /// <summary>
        /// Shared 96-slot overlap buffer; colliders beyond 96 are ignored. PushWorld refills it
        /// after the object pass in CastPush.
        /// </summary>
        private static readonly Collider[] s_cols = new Collider[96];

        /// <summary>
        /// Returns null without a scene. Otherwise true only if both an effect and a sound from the
        /// lists are found.
        /// </summary>
        internal static bool? PushFxPresent()
        {
            if (ZNetScene.instance == null) return null;
            return MagiaRuniczna.MagiaGameFx.Find(PushFx) != null && MagiaRuniczna.MagiaGameFx.Find(PushSfx) != null;
        }

        /// <summary>
        /// Push strength. Flow mode maps _pushY between the minimum and maximum cost, and time mode
        /// maps hold time. TickPush and PushLabel treat a negative result as below the minimum.
        /// </summary>
        private float PushFrac()
        {
            if (MagiaRuniczna.MagiaEnergyUruzCost.On) return MagiaRuniczna.UruzPushRules.FracFromFlow(_pushY, RuneOfUruzPlugin.PushCostMin(), RuneOfUruzPlugin.PushCostMax());
            return MagiaRuniczna.UruzPushRules.FracFromHold(_pushT);
        }

        /// <summary>Obsluga LPM. true = pochlania wejscie (trzymasz LPM / czekasz na odnowienie).</summary>
        private bool TickPush(Player p, bool lmb, bool lmbPressed, bool cancel)
        {
            // Telekinesis comes first; while an object is held, nothing below runs.
            if (TickTk(p, lmb, cancel)) return true;               // telekineza ma priorytet

            if (!_pushing)
            {
                // A gesture starts only on the press edge.
                if (!lmbPressed) return false;
                if (!RuneOfUruzPlugin.PushOn())
                { Msg("Uruz – LPM wyłączone w ustawieniach. Szał: przytrzymaj E i puść", true); return false; }
                // With a telekinesis candidate under the aim, the cooldown and eitr checks are
                // skipped, since the gesture may end in a grab instead of a push.
                _tkCand = AimGrab(p, out _, null);                  // co celujesz teraz? (bez celu → pchnięcie)
                _pushCdHold = Time.time < _pushCdUntil;
                if (_pushCdHold && _tkCand == null)
                { Msg("Pchnięcie: odnowienie " + (_pushCdUntil - Time.time).ToString("0.0") + " s", true); return false; }
                // Only time mode checks eitr at the start; flow is gathered later.
                float lo0 = RuneOfUruzPlugin.PushCostMin() * EitrRate;
                if (!MagiaRuniczna.MagiaEnergyUruzCost.On && _tkCand == null && MagiaRuniczna.MagiaEnergy.Peek(p) < lo0 - 0.05f)
                { Msg("Za mało eitru na pchnięcie", true); return false; }
                _pushing = true; _pushT = 0f; _pushY = 0f;
                // Set then Clear marks the scroll wheel as taken by Uruz and discards earlier
                // scroll input.
                MagiaRuniczna.MagiaScrollLatch.Set("Uruz", true); MagiaRuniczna.MagiaScrollLatch.Clear();     // świeży gest – stare szarpnięcia nie liczą się
                _ui.Begin();
            }

            // Cancel stops the push at any moment and releases its flow through StopPush.
            if (cancel)
            { StopPush(); _tkCand = null; _ui.Cancel(); Msg("Anulowano"); return true; }

            float lo = RuneOfUruzPlugin.PushCostMin();
            float hi = RuneOfUruzPlugin.PushCostMax();

            if (lmb)   // trzymasz LPM: nasycenie narasta, koszt rośnie; telekineza: chwyt po 0,8 s na celu
            {
                float dt = Time.deltaTime;
                _pushT += dt;
                _tkCand = AimGrab(p, out _, _tkCand);
                MagiaRuniczna.MagiaScrollLatch.Take();
                // Once the hold reaches the grab threshold on a candidate, the gesture becomes
                // telekinesis and the push cooldown is not consumed.
                if (TryStartTk(p)) return true;                          // chwyt po 0,8 s – odnowienia NIE zużywaj
                bool capped = false;
                float top = Mathf.Max(lo, hi);
                // Flow is requested at top × dt / 1.2 per frame, so the full cost takes 1.2 s.
                // With top 30 and 0.02 s frames that is up to 0.5 Y per frame. Capped means flow
                // was wanted but none was granted.
                if (MagiaRuniczna.MagiaEnergyUruzCost.On && !_pushCdHold && _tkCand == null)
                {
                    float want = Mathf.Max(0f, top - _pushY);
                    float grant = want > 0f ? MagiaRuniczna.MagiaEnergyUruzCost.PushGrant(Mathf.Min(want, top * dt / 1.2f)) : 0f;
                    _pushY += grant;
                    capped = want > 0f && grant <= 0.0001f;
                }
                else if (MagiaRuniczna.MagiaEnergyUruzCost.On && !_pushCdHold && _tkCand != null)
                {
                    // telekineza: zaliczka z przepływu już podczas trzymania LPM (do 4 Y)
                    float w = Mathf.Max(0f, 4f - _pushY);
                    // Telekinesis advance from flow: at most 2 Y per second up to 4 Y, reached
                    // after 2 s.
                    if (w > 0f) _pushY += MagiaRuniczna.MagiaEnergyUruzCost.PushGrant(Mathf.Min(w, 2f * dt));
                }
                float frac = PushFrac();
                // Three labels: cooldown, grab countdown, or push preview. For the grab, _pushT
                // 0.5 gives a fill of 0.625 and "0.3 s" left.
                if (_pushCdHold)
                    _ui.SetLabel(0f, "Pchnięcie: odnowienie " + Mathf.Max(0f, (_pushCdUntil - Time.time)).ToString("0.0") + " s", "poczekaj albo celuj w przedmiot (telekineza)", false);
                else if (_tkCand != null)
                    _ui.SetLabel(Mathf.Clamp01(_pushT / 0.8f), "Uruz: telekineza – " + NameOf(_tkCand) + " (trzymaj LPM)", "chwyt za " + Mathf.Max(0f, 0.8f - _pushT).ToString("0.0") + " s · kółko po chwycie = dalej / bliżej", false);
                else
                    _ui.SetLabel(MagiaRuniczna.MagiaEnergyUruzCost.On ? Mathf.Clamp01(_pushY / Mathf.Max(0.01f, top)) : Mathf.Max(0f, frac), PushLabel(frac, lo, hi),
                        "puść LPM – pchnięcie · celuj w przedmiot – telekineza · kółko zarezerwowane (po chwycie = odległość) · PPM – anuluj", capped);
                return true;
            }

            // puściłeś LPM: chwyt telekinezy albo pchnięcie
            _tkCand = AimGrab(p, out _, _tkCand);
            if (_tkCand != null && MagiaRuniczna.UruzPushRules.StartsTk(true, _pushT) && TryStartTk(p)) return true;
            bool wasTk = _tkCand != null;
            _tkCand = null;
            // A gesture that began on cooldown ends without a push and shows the time left.
            if (_pushCdHold) { StopPush(); _ui.Cancel(); Msg("Pchnięcie: odnowienie " + Mathf.Max(0f, (_pushCdUntil - Time.time)).ToString("0.0") + " s"); return true; }
            // Releasing on a target before 0.8 s does nothing and keeps the cooldown unused.
            if (wasTk && _pushT < 0.8f)   // za krótko na chwyt – odnowienia nie zużywaj
            { StopPush(); _ui.Cancel(); Msg("Telekineza: za krótko – trzymaj LPM 0,8 s na celu"); return true; }
            float f = PushFrac();
            bool onY = MagiaRuniczna.MagiaEnergyUruzCost.On;
            // Flow mode pays what was gathered. Time mode derives cost from strength between the
            // minimum and maximum.
            float cost = onY ? _pushY : MagiaRuniczna.UruzPushRules.Cost(f, lo, hi);
            StopPush();
            // StopPush has already released the flow; a negative strength means the minimum was
            // not reached, so nothing fires.
            if (f < 0f) { _ui.Cancel(); Msg("Za mało przepływu na pchnięcie (" + cost.ToString("0") + "/" + lo.ToString("0") + " Y) – przytrzymaj LPM dłużej"); return true; }
            if (!onY)
            {
                // If the pool cannot pay for the full strength, a minimum push at f = 0 is tried
                // before giving up.
                float eitr = cost * EitrRate;
                if (MagiaRuniczna.MagiaEnergy.Peek(p) < eitr - 0.05f)
                {
                    // za mało na pełną siłę – spróbuj minimalnego pchnięcia
                    f = 0f; cost = lo; eitr = lo * EitrRate;
                    if (MagiaRuniczna.MagiaEnergy.Peek(p) < eitr - 0.05f) { _ui.Cancel(); Msg("Za mało eitru na pchnięcie"); return true; }
                }
                MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
                MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Uruz, cost);
            }
            else MagiaRuniczna.MagiaEnergyUruzCost.Note("pchnięcie Uruz opłacone z przepływu (" + cost.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " Y)");
            _ui.Cast();
            // The cooldown starts only after a push actually fires.
            CastPush(p, f);
            _pushCdUntil = Time.time + Mathf.Max(0f, RuneOfUruzPlugin.PushCooldown());
            return true;
        }

        private static string PushLabel(float f, float lo, float hi)
        {
            // SatFrac maps strength to the saturation shown. In flow mode a negative strength
            // shows the minimum still being gathered.
            float sn = MagiaRuniczna.UruzPushRules.SatFrac(f);
            string cost = MagiaRuniczna.MagiaEnergyUruzCost.On
                ? (f < 0f ? "zbieranie " + lo.ToString("0") + " Y" : MagiaRuniczna.UruzPushRules.Cost(sn, lo, hi).ToString("0") + " Y")
                : (MagiaRuniczna.UruzPushRules.Cost(sn, lo, hi) * EitrRate).ToString("0") + " eitru";
            return "Uruz: pchnięcie " + MagiaRuniczna.UruzPushRules.Range(sn, RuneOfUruzPlugin.PushRangeMin(), RuneOfUruzPlugin.PushRangeMax()).ToString("0") +
                   " m  •  " + MagiaRuniczna.UruzPushRules.Dmg(sn, RuneOfUruzPlugin.PushDmgMin(), RuneOfUruzPlugin.PushDmgMax()).ToString("0") + " obrażeń  •  " +
                   cost + "  •  nasycenie " + Mathf.RoundToInt(sn * 100f) + "%";
        }

        /// <summary>
        /// Does nothing if no push is active. It releases push flow, and keepScroll keeps the wheel
        /// latched when handing over to telekinesis.
        /// </summary>
        private void StopPush(bool keepScroll = false)
        {
            if (!_pushing) return;
            _pushing = false;
            _pushT = 0f;
            _pushY = 0f;
            MagiaRuniczna.MagiaEnergyUruzCost.PushRelease();
            if (!keepScroll) MagiaRuniczna.MagiaScrollLatch.Set("Uruz", false);
        }

        /// <summary>
        /// Fires the push in three passes: enemy characters, loose rigidbodies, then young trees
        /// and bushes. Direction is the horizontal look direction. For each target, dot is the
        /// cosine of its horizontal angle, and DirMul turns it into a strength multiplier m and a
        /// reach factor cone. Targets closer than 0.1 m count as straight ahead.
        /// </summary>
        private static void CastPush(Player p, float f)
        {
            float range = MagiaRuniczna.UruzPushRules.Range(f, RuneOfUruzPlugin.PushRangeMin(), RuneOfUruzPlugin.PushRangeMax());
            float baseDmg = MagiaRuniczna.UruzPushRules.Dmg(f, RuneOfUruzPlugin.PushDmgMin(), RuneOfUruzPlugin.PushDmgMax());
            Vector3 origin = p.transform.position;
            // Looking straight up or down leaves no horizontal part, so the body's forward is used
            // instead.
            Vector3 fwd = p.GetLookDir(); fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = p.transform.forward;
            fwd.Normalize();

            int hits = 0, objHits = 0;

            // --- postacie (oprócz gracza i sojuszników) ---
            try
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == p || c.IsDead()) continue;
                    // Only characters that BaseAI.IsEnemy reports as enemies of the player are
                    // hit.
                    if (!BaseAI.IsEnemy(p, c)) continue;
                    Vector3 v = c.transform.position - origin;
                    float wd = new Vector3(v.x, 0f, v.z).magnitude;
                    float ck = Mathf.Sqrt(fwd.x * fwd.x + fwd.z * fwd.z);
                    float dot = (wd < 0.1f || ck < 0.0001f) ? 1f : (v.x * fwd.x + v.z * fwd.z) / (wd * ck);
                    MagiaRuniczna.UruzPushRules.DirMul(dot, range, out float m, out float cone);
                    if (m <= 0f) continue;
                    // Reach in that direction is range × cone, and the vertical band is half that
                    // plus 2 m. With range 8 and cone 0.5, a target must be within 4 m across and
                    // 4 m up or down.
                    float need = range * cone;
                    if (Mathf.Abs(v.y) > need * 0.5f + 2f || wd > need + 1e-3f) continue;
                    bool boss = c.IsBoss();
                    // The hit is aimed slightly upward. Push force and stagger differ for bosses
                    // through UruzPushRules.
                    Vector3 dir = (fwd + Vector3.up * 0.25f).normalized;
                    var hit = new HitData();
                    hit.m_damage.m_blunt  = baseDmg * m;
                    hit.m_pushForce       = MagiaRuniczna.UruzPushRules.Push(f, boss) * m;
                    hit.m_staggerMultiplier = MagiaRuniczna.UruzPushRules.StaggerFor(boss);
                    hit.m_dir             = dir;
                    hit.m_point           = c.GetCenterPoint();
                    hit.m_hitType         = HitData.HitType.PlayerHit;
                    hit.m_skill           = Skills.SkillType.None;
                    hit.SetAttacker(p);
                    c.Damage(hit);
                    hits++;
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.CastPush#postacie", ex); }

            // --- przedmioty w świecie (rzucanie beczek…) ---
            try
            {
                s_seen.Clear();
                int n = Physics.OverlapSphereNonAlloc(origin + Vector3.up, range, s_cols);
                // At most 24 bodies are pushed. Kinematic bodies, characters, carts, ships and
                // objects without a valid ZNetView are skipped, and there is no vertical band
                // here.
                for (int i = 0; i < n && objHits < 24; i++)
                {
                    Collider col = s_cols[i]; if (col == null) continue;
                    Rigidbody body = col.attachedRigidbody; if (body == null || body.isKinematic) continue;
                    if (!s_seen.Add(body)) continue;
                    if (body.GetComponentInParent<Character>() != null) continue;          // postacie są powyżej, tu zostają przedmioty
                    if (body.GetComponentInParent<Vagon>() != null) continue;
                    if (body.GetComponentInParent<Ship>() != null) continue;
                    var nv = body.GetComponentInParent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    Vector3 v = body.worldCenterOfMass - origin;
                    float wd = new Vector3(v.x, 0f, v.z).magnitude;
                    float ck = Mathf.Sqrt(fwd.x * fwd.x + fwd.z * fwd.z);
                    float dot = (wd < 0.1f || ck < 0.0001f) ? 1f : (v.x * fwd.x + v.z * fwd.z) / (wd * ck);
                    MagiaRuniczna.UruzPushRules.DirMul(dot, range, out float m, out float cone);
                    if (m <= 0f) continue;
                    float need = range * cone;
                    if (wd > need + 1e-3f) continue;
                    if (!nv.IsOwner()) nv.ClaimOwnership();         // przejmij własność, by impuls zadziałał
                    Vector3 impDir = (fwd + Vector3.up * 0.35f).normalized;
                    // VelocityChange ignores mass, so light and heavy objects get the same change
                    // of speed.
                    body.AddForce(impDir * (MagiaRuniczna.UruzPushRules.Impulse(f) * m), ForceMode.VelocityChange);
                    objHits++;
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.CastPush#przedmioty", ex); }

            // --- młode drzewa i krzaki w zasięgu ---
            try { PushWorld(p, origin, fwd, range, baseDmg, f); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.CastPush#swiat", ex); }

            // The effect is centred min(3.5, 0.55 × range) ahead: 3.5 m for range 8, 2.2 m for
            // range 4.
            Vector3 center = origin + fwd * Mathf.Min(3.5f, range * 0.55f) + Vector3.up * 0.2f;
            MagiaRuniczna.MagiaGameFx.Once("uruz.pchniecie", 0.2f, PushFx, center, 2.2f, 0.75f + 0.35f * f);
            MagiaRuniczna.MagiaGameFx.Once("uruz.pchniecie.dzwiek", 0.2f, PushSfx, center, 2.2f, 1.0f);

            // Static diagnostic counters; PushWorld's hits are added to PushObjects separately.
            PushCasts++;
            PushHits += hits;
            PushObjects += objHits;
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Uruz);
            try { p.Message(MessageHud.MessageType.TopLeft, "Uruz: pchnięcie " + range.ToString("0") + " m – trafione: " + hits + (objHits > 0 ? ", przedmioty: " + objHits : "")); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.CastPush#msg", ex); }
            MagiaRuniczna.MagiaLog.Throttled("uruz.pchniecie",
                "Uruz (0.40.603): pchnięcie siła " + f.ToString("0.00", CultureInfo.InvariantCulture) +
                ", " + range.ToString("0.#", CultureInfo.InvariantCulture) + " m, " + baseDmg.ToString("0", CultureInfo.InvariantCulture) +
                " obrażeń, trafione " + hits + ", przedmioty " + objHits, 2f, BepInEx.Logging.LogLevel.Info);
        }

        /// <summary>
        /// Hits up to 16 young trees or bushes in the push cone. Logs are skipped, grown trees are
        /// skipped, and anything not named as a young tree or bush is skipped. Each target is
        /// damaged once through IDestructible.
        /// </summary>
        private static void PushWorld(Player p, Vector3 origin, Vector3 fwd, float range, float dmg, float f)
        {
            int n = Physics.OverlapSphereNonAlloc(origin + Vector3.up, range, s_cols);
            var seenIds = new HashSet<int>();
            int hits = 0;
            for (int i = 0; i < n && hits < 16; i++)
            {
                Collider col = s_cols[i]; if (col == null) continue;
                string prefab = Utils.GetPrefabName(col.gameObject);
                var log = col.GetComponentInParent<TreeLog>();
                var tree = col.GetComponentInParent<TreeBase>();
                var destr = col.GetComponentInParent<Destructible>();
                if (log != null) continue;                                   // kłody zostają w spokoju
                bool young = MagiaRuniczna.UruzPushRules.IsYoungTreeName(prefab);
                bool bush = MagiaRuniczna.UruzPushRules.IsBushName(prefab);
                if (tree != null && !young) continue;                        // dorosłych drzew nie ścinamy
                if (!young && !bush) continue;
                // A young tree is hit through TreeBase, otherwise the Destructible is used.
                // Objects that are not IDestructible are skipped.
                Component target = young && tree != null ? (Component)tree : destr;
                if (!(target is IDestructible destructible)) continue;
                if (!seenIds.Add(target.GetInstanceID())) continue;
                // Direction is measured to the point of the collider's bounds nearest the player's
                // chest.
                Vector3 point = col.bounds.ClosestPoint(origin + Vector3.up);
                Vector3 v = point - origin;
                float wd = new Vector3(v.x, 0f, v.z).magnitude;
                float ck = Mathf.Sqrt(fwd.x * fwd.x + fwd.z * fwd.z);
                float dot = (wd < 0.1f || ck < 0.0001f) ? 1f : (v.x * fwd.x + v.z * fwd.z) / (wd * ck);
                MagiaRuniczna.UruzPushRules.DirMul(dot, range, out float m, out float cone);
                if (m <= 0f || wd > range * cone + 1e-3f) continue;
                // Chop is at least 10 and blunt is 35% of it, at tool tier 0. With dmg 20 and m
                // 0.5, chop is 10 and blunt 3.5.
                float chop = Mathf.Max(10f, dmg * m);
                var hit = new HitData();
                hit.m_damage.m_chop  = chop;
                hit.m_damage.m_blunt = chop * 0.35f;
                hit.m_toolTier       = 0;
                hit.m_point          = point;
                hit.m_dir            = (fwd + Vector3.up * 0.2f).normalized;
                hit.m_hitType        = HitData.HitType.PlayerHit;
                hit.SetAttacker(p);
                destructible.Damage(hit);
                hits++;
            }
            if (hits > 0) PushObjects += hits;
        }

        // ===== Telekineza (LPM na obiekcie) =====

        internal bool TkActive => _tk != null;

        /// <summary>
        /// Releases the scroll latch when the component is disabled.
        /// </summary>
        private void OnDisable()
        {
            MagiaRuniczna.MagiaScrollLatch.Set("Uruz", false);
        }

        /// <summary>
        /// If an object is held, DropTk does the whole cleanup. Otherwise throw charging, the
        /// latch, telekinesis flow and the advance are cleared here.
        /// </summary>
        private void EndTelekinesis()
        {
            if (_tk != null) { DropTk(Player.m_localPlayer, false); return; }   // DropTk sprząta resztę
            _tkCand = null;
            _tkThrowCharging = false;
            _tkThrowHold = 0f;
            MagiaRuniczna.MagiaScrollLatch.Set("Uruz", false);
            MagiaRuniczna.MagiaEnergyUruzCost.TkRelease();
            _tkBank = 0f;
            try { _ui.Cancel(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EndTelekinesis.ui", ex); }
        }
        /// <summary>
        /// Static diagnostic counters for telekinesis.
        /// </summary>
        internal static int TkGrabs, TkThrows, TkDrops, TkImpacts;
        /// <summary>
        /// Seconds the object has been held; TickTk drops it at 30 s.
        /// </summary>
        private float _tkT;
        private float _tkBank;        // zaliczka przepływu (Y) z trzymania LPM przed chwytem
        private float _tkShort;       // jak długo brakuje przepływu (s)
        private float _tkEitrAcc;     // naliczony eitr, płatny porcjami od 0,5
        /// <summary>
        /// True while the right button charges a throw, with the hold in seconds in _tkThrowHold.
        /// </summary>
        private bool _tkThrowCharging;
        private float _tkThrowHold;
        /// <summary>Odległość trzymania (m), zmieniana kółkiem myszy.</summary>
        private float _tkDist = 2f;

        /// <summary>
        /// Picks the telekinesis target. It gathers candidates from a camera sphere cast, a 1.2 m
        /// sphere up to 3 m ahead and a 10 m sphere around the player, passing each to Consider.
        /// The lowest score wins, and `prefer` gets a 20-point bonus while AimKeep holds. With
        /// nothing valid it returns null with kind None.
        /// </summary>
        internal static UnityEngine.GameObject AimGrab(Player p, out MagiaRuniczna.UruzPushRules.TkKind kind, GameObject prefer = null)
        {
            kind = MagiaRuniczna.UruzPushRules.TkKind.None;
            var cam = Utils.GetMainCamera();
            if (p == null || cam == null) return null;
            Vector3 eye = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            // The cast reaches 10 m beyond the camera-to-player distance, so a camera behind the
            // player still covers 10 m past them.
            float maxR = 10f + Vector3.Distance(eye, p.transform.position);
            int n = Physics.SphereCastNonAlloc(eye, 0.35f, fwd, s_rays, maxR, ~0, QueryTriggerInteraction.Ignore);
            GameObject bestGo = null;
            var bestKind = MagiaRuniczna.UruzPushRules.TkKind.None;
            float bestScore = float.PositiveInfinity;
            void Consider(Collider c)
            {
                if (c == null) return;
                // The caster's own colliders never count.
                if (c.GetComponentInParent<Player>() == p) return;
                var chr = c.GetComponentInParent<Character>();
                var idr = c.GetComponentInParent<ItemDrop>();
                var tlr = c.GetComponentInParent<TreeLog>();
                var body = chr != null ? chr.GetComponent<Rigidbody>() : (c.attachedRigidbody != null ? c.attachedRigidbody : null);
                if (body == null && idr != null)
                    body = idr.GetComponent<Rigidbody>() ?? idr.GetComponentInChildren<Rigidbody>();
                if (body == null && tlr != null)
                    body = tlr.GetComponent<Rigidbody>() ?? tlr.GetComponentInChildren<Rigidbody>();
                // The candidate is the character, item drop, log or body, in that order of
                // preference.
                GameObject go = chr != null ? chr.gameObject : (idr != null ? idr.gameObject : (tlr != null ? tlr.gameObject : (body != null ? body.gameObject : null)));
                if (go == null) return;
                var nv = go.GetComponentInParent<ZNetView>();
                Vector3 pos = chr != null ? chr.GetCenterPoint() : (body != null ? body.worldCenterOfMass : go.transform.position);
                float dist = Vector3.Distance(p.transform.position, pos);
                // Anything farther than 10 m from the player is rejected.
                if (dist > 10f) return;

                bool hitType = idr != null || tlr != null || MagiaRuniczna.UruzPushRules.PrefabLooksLikeLog(go.name);
                Vector3 objDir = pos - eye;
                float objDist = objDir.magnitude;
                // Occlusion ray from the eye, stopping 0.05 m short of the object. Parts of the
                // same object and the player never block. For item drops and logs only characters
                // or building pieces block. For other targets, a collider without a rigidbody that
                // is not a character or loose item blocks.
                if (objDist > 0.05f)
                {
                    int m = Physics.RaycastNonAlloc(eye, objDir / objDist, s_occlude, objDist - 0.05f, ~0, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < m; i++)
                    {
                        var oc = s_occlude[i].collider;
                        if (oc == null) continue;
                        if (oc.GetComponentInParent<Player>() == p) continue;
                        if (oc.transform.IsChildOf(go.transform) || go.transform.IsChildOf(oc.transform)) continue;     // ta sama bryła na ścieżce
                        if (idr != null && oc.GetComponentInParent<ItemDrop>() == idr) continue;
                        if (tlr != null && oc.GetComponentInParent<TreeLog>() == tlr) continue;
                        if (chr != null && oc.GetComponentInParent<Character>() == chr) continue;
                        bool occIsCharacter = oc.GetComponentInParent<Character>() != null;
                        bool occIsPiece     = oc.GetComponentInParent<Piece>() != null || oc.GetComponentInParent<WearNTear>() != null;
                        if (hitType)
                        {
                            // przedmiot lub kłoda: zasłania tylko postać albo budowla
                            if (!occIsCharacter && !occIsPiece) continue;
                            if (occIsCharacter || occIsPiece) return;
                        }
                        bool occIsLoose = oc.GetComponentInParent<ItemDrop>() != null || oc.GetComponentInParent<TreeLog>() != null;
                        if (!hitType && oc.attachedRigidbody == null && !occIsCharacter && !occIsLoose) return; // zasłonięte przez teren lub budowlę
                    }
                }

                float size = 0f;
                // Character size is the largest extent of its collider and is passed to Kind for
                // classification.
                if (chr != null) { var colr = chr.GetComponent<Collider>(); if (colr != null) { var ext = colr.bounds.size; size = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)); } }
                bool isLog = tlr != null || MagiaRuniczna.UruzPushRules.PrefabLooksLikeLog(go.name);
                var thisKind = MagiaRuniczna.UruzPushRules.Kind(chr != null, chr is Player, chr != null && chr.IsBoss(),
                    go.GetComponentInParent<Piece>() != null, go.GetComponentInParent<Vagon>() != null, go.GetComponentInParent<Ship>() != null,
                    body != null, body != null && body.isKinematic, nv != null && nv.IsValid(), size,
                    idr != null, isLog);
                // Kind rejects unsuitable objects by returning None.
                if (thisKind == MagiaRuniczna.UruzPushRules.TkKind.None) return;

                // środek widoku i odległość decydują; obecny cel dostaje premię
                float off = Vector3.Angle(fwd, pos - eye);
                float score   = MagiaRuniczna.UruzPushRules.AimScore(off, dist, 10f, 0.35f);
                if (prefer != null && go == prefer && MagiaRuniczna.UruzPushRules.AimKeep(off, dist, 10f))
                    score -= 20f;

                if (score < bestScore)
                {
                    bestScore = score;
                    bestGo = go;
                    bestKind = thisKind;
                }
            }
            // The two sphere queries reuse s_colsTk, each processed before the next fills it.
            for (int i = 0; i < n; i++) Consider(s_rays[i].collider);                              // promień prosto
            int cg = Physics.OverlapSphereNonAlloc(eye + fwd * Mathf.Min(3f, maxR), 1.2f, s_colsTk);   // kula przed kamerą
            for (int i = 0; i < cg; i++) Consider(s_colsTk[i]);
            int co = Physics.OverlapSphereNonAlloc(p.transform.position + Vector3.up, 10f, s_colsTk); // otoczenie gracza
            for (int i = 0; i < co; i++) Consider(s_colsTk[i]);
            kind = bestKind;
            return bestGo;
        }

        /// <summary>
        /// Name shown in labels: localized character name, localized item name, hover name, else
        /// the object name without "(Clone)".
        /// </summary>
        private static string NameOf(GameObject go)
        {
            if (go == null) return "?";
            try
            {
                var c = go.GetComponent<Character>(); if (c != null)  return Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
                var id = go.GetComponent<ItemDrop>(); if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null) return Localization.instance != null ? Localization.instance.Localize(id.m_itemData.m_shared.m_name) : id.m_itemData.m_shared.m_name;
                var h = go.GetComponent<Hoverable>(); if (h != null) { string hn = h.GetHoverName(); if (!string.IsNullOrEmpty(hn)) return hn; }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.NameOf", ex); }
            return go.name.Replace("(Clone)", "");
        }

        /// <summary>
        /// Grabs the candidate once StartsTk accepts the hold time. Flow gathered in flow mode is
        /// moved into the bank, and the push ends with the scroll latch kept. If Grab fails, the
        /// component is destroyed and the latch released.
        /// </summary>
        private bool TryStartTk(Player p)
        {
            MagiaRuniczna.UruzPushRules.TkKind k;
            _tkCand = AimGrab(p, out k, _tkCand);
            if (!MagiaRuniczna.UruzPushRules.StartsTk(_tkCand != null, _pushT)) return false;

            GameObject target = _tkCand;
            float bankLeft = MagiaRuniczna.MagiaEnergyUruzCost.On ? _pushY : 0f;
            _pushY = 0f;
            StopPush(keepScroll: true);
            var tk = target.GetComponent<UruzTkHeld>() ?? target.AddComponent<UruzTkHeld>();
            if (!tk.Grab(p, k == MagiaRuniczna.UruzPushRules.TkKind.Creature))
            {
                UnityEngine.Object.Destroy(tk);
                MagiaRuniczna.MagiaScrollLatch.Set("Uruz", false);
                return false;
            }
            _tk = tk;
            _tkT = 0f;
            _tkBank = bankLeft;       // zaliczka z trzymania LPM
            _tkShort = 0f;
            _tkEitrAcc = 0f;
            _tkCand = null;
            TkGrabs++;
            MagiaRuniczna.MagiaGameFx.Once("uruz.tk.chwyt", 0.3f, TkGrabSfx, tk.Center, 3f, 1f);
            // The starting hold distance comes from the chest point, 1.3 m up, to the object
            // centre through TkStartDist.
            _tkDist = MagiaRuniczna.UruzPushRules.TkStartDist(Vector3.Distance(p.transform.position + Vector3.up * 1.3f, tk.Center));
            MagiaRuniczna.MagiaScrollLatch.Set("Uruz", true);
            MagiaRuniczna.MagiaLog.Throttled("uruz.tk",
                "Uruz (0.40.614): telekineza – chwyt " + NameOf(tk.gameObject) + ", masa " +
                tk.Mass.ToString("0", CultureInfo.InvariantCulture) + ", pobór " + MagiaRuniczna.UruzPushRules.TkRateNow(tk.Mass).ToString("0.#", CultureInfo.InvariantCulture) + " Y/s",
                2f, BepInEx.Logging.LogLevel.Info);
            return true;
        }

        /// <summary>
        /// Steers a held object each frame and returns true while it consumes input. Order: scroll
        /// distance, target point, drop on attack release, throw charging and throwing with the
        /// right button, 30 s limit, upkeep payment, then labels.
        /// </summary>
        private bool TickTk(Player p, bool lmb, bool throwPressedIgnored)
        {
            // A vanished object ends telekinesis without a message. This frame is consumed only if
            // some telekinesis state was left to clear.
            if (_tk == null || !_tk.Alive)
            {
                // obiekt zniknął – kończymy bez kary
                bool had = _tk != null || _tkThrowCharging || _tkBank > 0f;
                if (had) EndTelekinesis();
                return had;
            }
            var cam = Utils.GetMainCamera();
            if (cam == null) { EndTelekinesis(); return true; }

            _tkT += Time.deltaTime;
            // kółko myszy: dalej / bliżej
            _tkDist = MagiaRuniczna.UruzPushRules.TkDistAfter(_tkDist, MagiaRuniczna.MagiaScrollLatch.Take());
            _tkDist = MagiaRuniczna.UruzPushRules.HoldDistClamp(_tkDist, 2f, 10f);
            Vector3 anchor = p.transform.position + Vector3.up * 1.3f;
            Vector3 fwd = cam.transform.forward;
            if (fwd.sqrMagnitude < 0.0001f) fwd = p.transform.forward;
            fwd.Normalize();
            // The target is camera forward × distance from a chest anchor, pulled back to 10 m
            // from the feet. At 10 m looking straight up it would be 11.3 m high and is clamped to
            // 10.
            Vector3 want = anchor + fwd * _tkDist;
            // nie dalej niż 10 m od gracza
            if (Vector3.Distance(p.transform.position, want) > 10f)
                want = p.transform.position + (want - p.transform.position).normalized * 10f;
            _tk.Target = want;

            bool rmb = false;
            try { rmb = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock") || Input.GetMouseButton(1); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("TickTk.ppm", ex); rmb = Input.GetMouseButton(1); }

            // Releasing the attack button drops the object without a throw.
            if (!lmb)
            {
                DropTk(p, false);
                return true;
            }
            // The first right-button frame starts the throw hold at 0. Releasing it throws along
            // camera forward with the hold length.
            if (rmb)
            {
                if (!_tkThrowCharging) { _tkThrowCharging = true; _tkThrowHold = 0f; }
                else _tkThrowHold += Time.deltaTime;
            }
            else if (_tkThrowCharging)
            {
                float holdSec = _tkThrowHold;
                _tkThrowCharging = false;
                _tkThrowHold = 0f;
                DropTk(p, hurl: true, cam.transform.forward, holdSec);
                return true;
            }
            if (_tkT >= 30f)
            {
                DropTk(p, false);
                Msg("Telekineza: koniec sił (30 s)");
                return true;
            }

            // Upkeep per second depends on mass; frac is this frame's share.
            float want2 = MagiaRuniczna.UruzPushRules.TkRateNow(_tk.Mass);
            float frac = want2 * Time.deltaTime;
            if (MagiaRuniczna.MagiaEnergyUruzCost.On)
            {
                // Flow mode spends the bank first, then asks for the rest. If less than half
                // arrives for over 0.6 s, the object is dropped.
                float fromBank = Mathf.Min(_tkBank, frac);
                _tkBank -= fromBank;
                float got = (frac - fromBank) > 0f ? MagiaRuniczna.MagiaEnergyUruzCost.TkGrant(frac - fromBank) : 0f;
                // poniżej połowy potrzebnego przepływu przez ponad 0,6 s → upuść
                _tkShort = fromBank + got < frac * 0.5f ? _tkShort + Time.deltaTime : 0f;
                if (_tkShort > 0.6f)
                {
                    DropTk(p, false);
                    Msg("Telekineza: brak przepływu – upuszczone");
                    return true;
                }
            }
            else
            {
                // Eitr accumulates and is paid in chunks of at least 0.5. At 5 per second and 60
                // fps, about 0.083 per frame, a payment of about 0.5 happens every 6 frames.
                _tkEitrAcc += frac;
                if (_tkEitrAcc >= 0.5f)
                {
                    float accFrac = _tkEitrAcc;
                    _tkEitrAcc = 0f;
                    if (MagiaRuniczna.MagiaEnergy.Peek(p) < accFrac * EitrRate)
                    {
                        DropTk(p, false);
                        Msg("Telekineza: brak eitru – upuszczone");
                        return true;
                    }
                    MagiaRuniczna.MagiaEnergy.Pay(p, accFrac, MagiaRuniczna.EnergyUse.Cast);
                    MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Uruz, accFrac);
                }
            }
            if (_tkThrowCharging)
            {
                // Landing marker: elevation from camera forward, with speed and landing time from
                // the rules using a 1.30 m launch height and gravity. Horizontal distance is spd ×
                // cos(el) × tLand: 10 m/s level for 0.5 s lands 5 m ahead.
                float throwSat = MagiaRuniczna.UruzPushRules.TkThrowSatFromHold(_tkThrowHold);
                _ui.SetLabel(throwSat, "Telekineza: " + MagiaRuniczna.UruzPushRules.TkThrowHud(_tkThrowHold),
                    "puść PPM – rzuć · puść LPM – upuść · kółko – dalej / bliżej", false);
                // znacznik miejsca lądowania rzutu
                try
                {
                    Vector3 ld = cam.transform.forward;
                    float el = Mathf.Asin(Mathf.Clamp(ld.y, -1f, 1f));
                    float gg = Mathf.Abs(Physics.gravity.y);
                    float spd = MagiaRuniczna.UruzPushRules.TkThrowSpeedFromHold(_tkThrowHold, el, 1.30f, gg);
                    float tLand = MagiaRuniczna.UruzPushRules.TkThrowLandTime(spd, el, 1.30f, gg);
                    if (tLand > 0.05f)
                    {
                        Vector3 hf = ld;
                        hf.y = 0f;
                        if (hf.sqrMagnitude < 1e-4f) hf = p.transform.forward;
                        hf.Normalize();
                        Vector3 end = p.transform.position + Vector3.up * 0.05f + hf * (spd * Mathf.Cos(el) * tLand);
                        MagiaRuniczna.MagiaGameFx.Once("uruz.tk.cel", 0.15f, TkThrowFxTiny, end, 0.4f, 0.25f);
                    }
                }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("TickTk.landMark", ex); }
            }
            else
            {
                // The fill drains over 30 s, and the seconds left are rounded up.
                _ui.SetLabel(1f - _tkT / 30f, "Telekineza: " + NameOf(_tk.gameObject) + "  •  " + _tkDist.ToString("0") + " m  •  " + want2.ToString("0.#") + (MagiaRuniczna.MagiaEnergyUruzCost.On ? " Y/s" : " eitru/s") + "  •  " + Mathf.CeilToInt(30f - _tkT) + " s",
                    "kółko myszy – dalej / bliżej · puść LPM – upuść · przytrzymaj PPM – nasycenie rzutu", false);
            }
            return true;
        }

        /// <summary>
        /// Clears every telekinesis field first, so TkActive is false before the object is handled.
        /// Reserved flow is released and any unused advance is lost. Then the object is thrown or
        /// simply dropped.
        /// </summary>
        private void DropTk(Player p, bool hurl, Vector3? dir = null, float throwHoldSec = 0f)
        {
            var h = _tk;
            _tk = null;
            _tkCand = null;
            _tkThrowCharging = false;
            _tkThrowHold = 0f;
            MagiaRuniczna.MagiaScrollLatch.Set("Uruz", false);
            MagiaRuniczna.MagiaEnergyUruzCost.TkRelease();
            _tkBank = 0f;                 // niewykorzystana zaliczka przepada
            if (h == null) return;
            if (hurl && dir.HasValue)
            {
                // Range and saturation only feed the report. The launch velocity is direction ×
                // speed from the hold, and impact damage comes from mass.
                float rangeM = MagiaRuniczna.UruzPushRules.TkThrowRangeFromHold(throwHoldSec);
                float sat = MagiaRuniczna.UruzPushRules.TkThrowSatFromHold(throwHoldSec);
                Vector3 d = dir.Value.sqrMagnitude > 0.0001f ? dir.Value.normalized : Vector3.forward;
                float el = Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f));
                float launch = 1.3f;
                float g = Mathf.Abs(Physics.gravity.y);
                float spd = MagiaRuniczna.UruzPushRules.TkThrowSpeedFromHold(throwHoldSec, el, launch, g);
                Vector3 launchDir = d;
                h.Throw(p, launchDir * spd, MagiaRuniczna.UruzPushRules.TkImpact(h.Mass));
                TkThrows++;
                UruzEffects.BeginTkThrowEffort();
                MagiaRuniczna.MagiaGameFx.Once("uruz.tk.swist", 0.2f, TkWhoosh608, h.Center, 2.0f, 1f);
                MagiaRuniczna.MagiaGameFx.Once("uruz.tk.rzut", 0.2f, TkThrowFxTiny, h.Center, 0.6f, 0.35f);
                _ui.Cast();
                Msg("Telekineza: rzut " + rangeM.ToString("0") + " m (" +
                    MagiaRuniczna.UruzPushRules.TkImpact(h.Mass).ToString("0") + " obrażeń; nasycenie " + Mathf.RoundToInt(sat * 100f) + "%)");
            }
            else
            {
                h.Drop();
                TkDrops++;
                _ui.Cancel();
            }
        }

        /// <summary>
        /// Sound name lists for throw and grab, and the small effect list for the landing marker
        /// and throw.
        /// </summary>
        private static readonly string[] TkWhoosh608 = { "sfx_spear_throw", "sfx_battleaxe_swing_wosh", "sfx_sledge_swing" };
        private static readonly string[] TkGrabSfx = { "sfx_dverger_heal_start", "sfx_gui_craftitem_itemrepair" };
        private static readonly string[] TkThrowFxTiny = { "vfx_HitSparks", "fx_hit_camshake_small" };
        /// <summary>
        /// Buffer for up to 32 sphere-cast hits in AimGrab.
        /// </summary>
        private static readonly RaycastHit[] s_rays = new RaycastHit[32];
        /// <summary>
        /// Buffer for up to 16 occluders on each visibility ray.
        /// </summary>
        private static readonly RaycastHit[] s_occlude = new RaycastHit[16];
        /// <summary>
        /// Buffer for up to 64 colliders, shared by both overlap queries in AimGrab.
        /// </summary>
        private static readonly Collider[] s_colsTk = new Collider[64];
    }
}
