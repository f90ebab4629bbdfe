/*
 * Turns the local player's input, while the Uruz rune is equipped, into one of several exclusive
 * actions each frame. These are: charging and releasing the frenzy with E, dispelling one's own
 * Uruz by holding block, a push burst around the player on Q, a telekinetic grab and throw with
 * the attack button, and offering a shared-load link to an aimed player. Update calls Tick, and
 * Tick checks the actions in a fixed order; the first that handles the frame returns early, so
 * later ones see nothing. All actions share one RadialChargeUI ring and the flags _charging,
 * _pushing and _tk. They pay either eitr through MagiaEnergy, or, when MagiaEnergyUruzCost.On, Y
 * granted frame by frame that must be released when the action ends. After Tick, Update puts out a
 * ring left with no action and drives the hum, while TickGrabHint and OnGUI show a dot on the
 * object that would be grabbed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;
using MagiaRuniczna;
using RuneOfAnsuz;
using RuneOfLight;

namespace RuneOfUruz
{
    /// <summary>
    /// Trzymanie klawisza E z runą Uruz w dłoni ładuje Szał, puszczenie go rzuca.
    /// LPM/Q: pchnięcie i telekineza, przytrzymanie PPM zdejmuje Uruz. Stan: SE_Uruz.
    /// </summary>
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Last MagiaBookCastGate.Epoch seen; Tick compares it every frame and stops a charge once
        /// for each change of the gate's epoch.
        /// </summary>
        private int _bookCancelEpoch;
        /// <summary>
        /// Starts far in the past so the first throttled message is never dropped.
        /// </summary>
        private float _lastMsg = -999f;
        /// <summary>
        /// With throttle set, a message within 0.7 s of the previous shown one is dropped. Every
        /// message that is shown, throttled or not, restarts that clock. Example: a message at
        /// t=9.5 drops a throttled one at t=10.0, but a throttled one at t=10.3 is shown.
        /// </summary>
        private void Msg(string t, bool throttle = false)
        {
            if (throttle && Time.time - _lastMsg < 0.7f) return;
            _lastMsg = Time.time;
            // A failing HUD call is logged rather than thrown, so the input handling that called
            // Msg carries on.
            try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, t); } catch (Exception e) { MagiaLog.Site("RuneCaster.Msg#1", e); }
        }
        /// <summary>
        /// True from the E press that started a charge until release, cancel or StopCharging; while
        /// set, Tick skips dispel, push and link handling.
        /// </summary>
        private bool _charging;
        /// <summary>
        /// Charge bar progress from 0 to 1. In time mode it grows by deltaTime / chargeTime; in
        /// flow mode UruzCostRules.Progress derives it from _flowGot. TryCast reads it to reject
        /// charges below 0.15.
        /// </summary>
        private float _charge;
        private float _sat;                  // nasycenie szału przy rzucie (0..1)
        private float _holdT;                // czas przytrzymania E (bez przepływu)
        private float _satAtRelease;         // nasycenie z przepływu w chwili puszczenia
        private float _flowGot;              // Y z przepływu uzbierane w tym rzucie
        /// <summary>
        /// Rune quality clamped at the start of the charge; on release it picks the cooldown and
        /// the level passed to UruzEffects.ApplyOrRefresh.
        /// </summary>
        private int _chargeLevel;
        /// <summary>
        /// Time.time before which CheckCanCast refuses a new charge and reports the seconds left.
        /// </summary>
        private float _cooldownUntil;
        /// <summary>
        /// E state from the previous frame; a charge starts only on the frame E changes from
        /// released to held, so holding E after a cast does not start another.
        /// </summary>
        private bool _prevHeld;
        private bool _prevLmb;
        /// <summary>
        /// Passed to the ring as the capped flag so the bar shows it cannot be paid for.
        /// </summary>
        private bool _capped;
        /// <summary>
        /// Looping 2D AudioSource created on first use by UpdateHum and kept on this GameObject.
        /// </summary>
        private UnityEngine.AudioSource _hum;
        private float _satY;                   // Y nasycenia ponad koszt rzutu

        // Pierścień bez żadnej czynności jest gaszony po kilku klatkach.
        private int _orphanFrames864;
        /// <summary>
        /// Counts rings put out by Update for having no action behind them; static, so it totals
        /// across instances.
        /// </summary>
        internal static int Orphans864;

        // Wspólny ciężar (poziom 4): celuj w gracza i przytrzymaj E, aby zaproponować połączenie.
        private float _linkHold;

        /// <summary>
        /// Seconds the block button has been held towards the 1.5 s dispel. While above zero it
        /// also stops a new frenzy charge from starting in Tick.
        /// </summary>
        private float _dispelHold;
        /// <summary>
        /// Set once a dispel completes; holding block keeps it set, so one long press cannot dispel
        /// again until the button is released.
        /// </summary>
        private bool _dispelLatch;
        private bool _pouring;
        private float _pouredThisHold;
        private float _pourHoldTime;
        private bool _pourWindup;
        private string _keysHint;
        private float _keysHintDelay = -1f;
        private float _noEitrMsgAt = -999f;

        /// <summary>
        /// Multiplier applied to eitr costs before they are compared with MagiaEnergy.Peek; clamped
        /// so it is never below zero.
        /// </summary>
        private static float EitrRate => Mathf.Max(0f, MagiaEnergy.Rate());

        /// <summary>
        /// Tick runs first so the mode flags are current before the orphan test. Then the ring is
        /// checked, the hum and ring animate, and the grab hint and Uruz effects tick. Any
        /// exception is caught here so one bad frame does not stop later frames.
        /// </summary>
        private void Update()
        {
            try
            {
                Tick();
                // The ring counts as orphaned when it is visible while none of charging, pushing,
                // pouring, dispelling or telekinesis is active.
                if (UruzRingRules864.Orphan(_ui.IsVisible, _charging, _pushing, _pouring, _dispelHold > 0f, TkActive))
                {
                    // Pre-increment against 3 means three orphan frames in a row are tolerated and
                    // the ring is cancelled on the fourth. Any frame with an action resets the
                    // count.
                    if (++_orphanFrames864 > 3)
                    {
                        _ui.Cancel();
                        _orphanFrames864 = 0;
                        Orphans864++;
                        MagiaLog.Throttled("uruz.ring864", "Uruz (0.40.864): pierścień bez czynności – zgaszony", 30f, LogLevel.Info);
                    }
                }
                else
                {
                    _orphanFrames864 = 0;
                }
                UpdateHum();
                _ui.Tick();
                Player p = Player.m_localPlayer;
                TickGrabHint(p);
                // Uruz effects tick only when a local player exists; the hum, ring and hint above
                // still run without one.
                if (p != null) UruzEffects.Tick(p);
            }
            catch (Exception e)
            {
                // Logged under one fixed key through MagiaLog.Once, so an error repeating every
                // frame does not flood the log.
                MagiaLog.Once(RuneOfUruzPlugin.Log, "uruz.caster", "Błąd Uruz: " + e, LogLevel.Error);
            }
        }

        /// <summary>Przytrzymanie PPM przez 1,5 s zdejmuje własny Uruz.</summary>
        private bool TickDispelHold(Player p, bool ownActive)
        {
            // Returns true while the dispel owns the frame, which makes Tick return at once. Block
            // is read from the game bindings and also straight from the right mouse button; if the
            // bindings throw, only the mouse button is used.
            bool rmb = false;
            try { rmb = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock") || Input.GetMouseButton(1); }
            catch (Exception e)
            {
                MagiaLog.Site("RuneCaster.L300", e);
                rmb = Input.GetMouseButton(1);
            }
            // When block is released, hold and latch reset. The ring is cancelled only if this
            // method had been filling it, so a ring belonging to another action is left alone.
            if (!rmb)
            {
                if (_dispelHold > 0f) _ui.Cancel();
                _dispelHold = 0f;
                _dispelLatch = false;
                return false;
            }

            // Po zdjęciu trzeba najpierw puścić PPM.
            if (!ownActive || _dispelLatch)
            {
                // With no own-cast Uruz, or while latched after a dispel, the hold is cleared and
                // false returned, so block falls through to the other handlers.
                if (_dispelHold > 0f) _ui.Cancel();
                _dispelHold = 0f;
                return false;
            }

            // A dispel takes over the ring, so any pour or pour windup is ended first.
            StopPourOrWindup();
            const float dispelTotal = 1.5f;
            // The ring is begun only on the first frame of the hold, and only if it is not already
            // showing.
            if (_dispelHold <= 0f && !_ui.IsVisible) _ui.Begin();
            _dispelHold += Time.deltaTime;
            // Seconds left for the label. Example: after 0.9 s held, dleft is 0.6 and the ring
            // stands at 0.9 / 1.5 = 0.6.
            float dleft = Mathf.Max(0f, dispelTotal - _dispelHold);
            _ui.SetLabel(_dispelHold / dispelTotal,
                $"Zdejmowanie Uruz  •  {dleft:0.0} s",
                "Przytrzymaj prawy przycisk myszy, aby zdjąć Uruz – puść, aby zostawić", capped: false);
            MagiaHintHud.Clear("Uruz.dispel"); MagiaHintHud.Tick();
            // On completion the hold resets and the latch is set, the ring plays its cast
            // animation, and the end of the local Uruz is requested.
            if (_dispelHold >= dispelTotal)
            {
                _dispelHold = 0f;
                _dispelLatch = true;
                _ui.Cast();
                UruzEffects.RequestEndLocal(p);
            }
            return true;
        }

        /// <summary>
        /// Moves the frenzy charge forward one frame in one of two ways. In flow mode, Y is
        /// requested and granted each frame and progress comes from what was granted. In time mode,
        /// progress is elapsed hold time and eitr is only checked.
        /// </summary>
        private void AdvanceCharge(Player p)
        {
            // Charge time from config, 1.2 s when the entry is missing, never below 0.1 s so the
            // division below stays finite.
            float chargeTime = Mathf.Max(0.1f, RuneOfUruzPlugin.ChargeTime?.Value ?? 1.2f);
            // Time-mode progress for this frame, capped at 1. Example: 1.2 s at 60 fps adds about
            // 0.0139 per frame and fills after 1.2 s.
            float after = Mathf.Min(1f, _charge + Time.deltaTime / chargeTime);
            // Flow mode: Want gives how much of the cast cost is still to be collected, CastGrant
            // returns what the flow can give now, and Add and Progress turn the running total into
            // _flowGot and _charge. This branch returns early, so _holdT stays unused in flow
            // mode.
            if (MagiaEnergyUruzCost.On)
            {
                float cost = RuneOfUruzPlugin.CastEitrCost();
                float ask = UruzCostRules.Want(_flowGot, cost);
                float got = MagiaEnergyUruzCost.CastGrant(ask);
                _flowGot = UruzCostRules.Add(_flowGot, got, cost);
                _charge = UruzCostRules.Progress(_flowGot, cost);
                // Once the cost is fully collected, further Y goes into saturation (_satY),
                // limited to the room SatRoomY reports for the current total.
                if (UruzCostRules.Complete(_flowGot, cost))
                {
                    float want = UruzStaminaRules.SatRoomY(_flowGot + _satY, cost);
                    if (want > 0f)
                    {
                        float satGot = MagiaEnergyUruzCost.CastGrant(want);
                        // Min keeps _satY from growing by more than was asked, even if the grant
                        // returns more.
                        _satY += Mathf.Min(satGot, want);
                        got += satGot;
                    }
                }
                _sat = UruzStaminaRules.SatFlow(_flowGot + _satY, cost);
                // The bar shows as capped only when this frame granted nothing and the cost is
                // still incomplete; a full bar never shows as capped.
                _capped = got <= 0.0001f && !UruzCostRules.Complete(_flowGot, cost);
                return;
            }
            // Time mode: the bar is marked capped when available eitr is below the rate-scaled
            // cost (with 0.05 slack) and the charge is past 5%. Progress still advances, and
            // saturation follows hold time through SatTime.
            float rate = EitrRate;
            float cost2 = RuneOfUruzPlugin.CastEitrCost() * rate;
            float avail = MagiaEnergy.Peek(p);
            _capped = avail < cost2 - 0.05f && after > 0.05f;
            _charge = after;
            _holdT += Time.deltaTime;
            _sat = UruzStaminaRules.SatTime(_holdT, chargeTime);
        }

        /// <summary>
        /// Gate run once when a charge would start: cooldown first, then, in time mode only,
        /// whether the rate-scaled cast cost is available. Flow mode leaves payment to the grants
        /// during the charge and the completion check in TryCast.
        /// </summary>
        private bool CheckCanCast(Player p, int level)
        {
            if (Time.time < _cooldownUntil) { Msg($"Odnowienie {_cooldownUntil - Time.time:0.0} s"); return false; }
            float cost = RuneOfUruzPlugin.CastEitrCost() * EitrRate;
            if (!MagiaEnergyUruzCost.On && MagiaEnergy.Peek(p) < cost - 0.05f)
            {
                Msg("Za mało Eitru");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs once on E release. Charges below 0.15 are rejected with a message, and their flow
        /// reservation is released and zeroed. Otherwise the cast is either laid through
        /// MagiaObjSpell or paid for and the frenzy started. Returns true only when something was
        /// cast, which makes Tick play the ring's cast animation.
        /// </summary>
        private bool TryCast(Player p, float charge)
        {
            // Progi na podstawie `_charge` (0.0-1.0 pełnego czasu ładowania).
            if (charge < 0.15f) { Msg("Za krótkie ładowanie – przytrzymaj E dłużej"); if (MagiaEnergyUruzCost.On) MagiaEnergyUruzCost.Note("Szał (E) anulowany: za krótkie ładowanie (" + _flowGot.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " Y)"); MagiaEnergyUruzCost.CastRelease(); _flowGot = 0f; return false; }

            // When MagiaObjSpell.TryLay takes the Uruz cast, no frenzy starts and no cooldown is
            // set here. In flow mode the reservation is released, and the cast is counted in the
            // rune stats.
            if (MagiaObjSpell.TryLay(MagiaRuneId.Uruz)) { if (MagiaEnergyUruzCost.On) { MagiaEnergyUruzCost.CastRelease(); _flowGot = 0f; } MagiaRuneStats.AddCast(MagiaRuneId.Uruz); return true; }

            // The raw cost is what Pay charges and the stats record; stamCost is the rate-scaled
            // value used only in the affordability check.
            float cost = RuneOfUruzPlugin.CastEitrCost();
            float stamCost = cost * EitrRate;
            if (MagiaEnergyUruzCost.On)
            {
                // Saturation is captured before _flowGot is zeroed below, because the frenzy
                // strength later uses this snapshot. An incomplete bar ends the cast with a
                // message and no effect, after the reservation is released.
                _satAtRelease = UruzStaminaRules.SatFlow(_flowGot + _satY, cost);
                bool full = UruzCostRules.Complete(_flowGot, cost);
                MagiaEnergyUruzCost.CastRelease();
                MagiaEnergyUruzCost.Note(full
                    ? "rzut Uruz opłacony z przepływu (" + cost.ToString("0.##", CultureInfo.InvariantCulture) + " Y)"
                    : "rzut Uruz anulowany: pasek z przepływu niepełny (" + _flowGot.ToString("0.##", CultureInfo.InvariantCulture) + " z " + cost.ToString("0.##", CultureInfo.InvariantCulture) + " Y)");
                _flowGot = 0f;
                if (!full)
                {
                    Msg("Za mało przepływu – ładowanie niepełne");
                    return false;
                }
            }
            else if (MagiaEnergy.Peek(p) < stamCost - 0.05f)
            {
                Msg("Za mało Eitru");
                return false;
            }
            // Time mode pays the cast here; in flow mode the Y was already granted while charging,
            // so nothing more is charged.
            if (!MagiaEnergyUruzCost.On)
                MagiaEnergy.Pay(p, cost, EnergyUse.Cast);
            MagiaRuneStats.AddCast(MagiaRuneId.Uruz);        // raz per nałożenie, niezależnie od równoczesnych celów
            if (!MagiaEnergyUruzCost.On) MagiaRuneStats.AddEitr(MagiaRuneId.Uruz, cost);

            // The Uruz buff is applied or refreshed at the charge level first, and only then is
            // the frenzy started on it. The strength comes from the release snapshot in flow mode
            // and from hold-time saturation otherwise.
            UruzEffects.ApplyOrRefresh(p, _chargeLevel, 0f);
            float frac = MagiaEnergyUruzCost.On ? _satAtRelease : _sat;
            bool refreshed = UruzEffects.StartFrenzy(p, frac);
            var se = UruzEffects.Get(p);
            // Cooldown depends on the level locked in when the charge started, not on the rune
            // quality at release.
            _cooldownUntil = Time.time + RuneOfUruzPlugin.CooldownFor(_chargeLevel);
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, p.transform.position, 0.7f); } catch (Exception e) { MagiaLog.Site("RuneCaster.TryCast#1", e); }
            // The summary message reads its percentages from the live effect. The carry bonus part
            // is added only when SatCarry is positive, and the flow load part only when
            // MagiaEnergyUruzStamina.Loaded.
            Msg((refreshed ? "Uruz: Szał odnowiony" : "Uruz: Szał")
                + " – +" + UruzFrenzyRules.Pct(UruzEffects.FrenzyDmg(se))
                + "% obrażeń bronią (bez łuków, kusz i magii), −"
                + UruzFrenzyRules.Pct(UruzEffects.FrenzyHp(se)) + "% maks. zdrowia co 2 s (nigdy poniżej 5), "
                + UruzStaminaRules.Clock(RuneOfUruzPlugin.FrenzySeconds())
                + (UruzEffects.SatCarry(p) > 0f ? "; pełne nasycenie: +" + UruzEffects.SatCarry(p).ToString("0") + " udźwigu" : "")
                + (MagiaEnergyUruzStamina.Loaded ? "; obciążenie przepływu " + UruzFrenzyRules.Load(UruzFrenzyRules.Frac(frac)).ToString("0.#") + " Y/s" : "") + ".");
            return true;
        }

        /// <summary>
        /// Stops every action that holds resources, not only the charge. A held object is dropped
        /// and a push charge ends with its candidate cleared, even when no frenzy charge is
        /// running; the charge itself is undone only if one is active.
        /// </summary>
        private void StopCharging()
        {
            if (_tk != null) DropTk(Player.m_localPlayer, false, null);   // puść trzymany przedmiot
            if (_pushing)
            {
                StopPush();                       // ładowanie pchnięcia przerwane
                _tkCand = null;
                _ui.Cancel();
            }
            if (!_charging) return;
            _charging = false;
            // A cancelled charge gives back its collected Y: the counter is zeroed and the flow
            // reservation released.
            _flowGot = 0f;                        // anulowane ładowanie: pasek kosztu cofnięty
            MagiaEnergyUruzCost.CastRelease();
            _ui.Cancel();
        }

        // ---------- runa w dłoni ----------
        public static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;
        private static bool PlayerTakesInput(Player p) => MagiaCasterKit.TakesInput(p);

        /// <summary>
        /// The equipped rune is found by MagiaCasterKit, matched with RuneOfUruzPlugin.IsRune; null
        /// means no rune in hand, which Tick treats as "end everything".
        /// </summary>
        internal static ItemDrop.ItemData GetEquippedRune(Player p) =>
            MagiaCasterKit.Equipped(p, RuneOfUruzPlugin.IsRune);

        /// <summary>
        /// Volume target while charging grows with charge. Example: with RuneSounds.Volume 1 and
        /// _charge 0.5, 0.28 × (0.55 + 0.225) ≈ 0.217. Volume moves towards the target at 2.5 per
        /// second, and pitch rises from 0.85 to 1.4 as charge goes from 0 to 1.
        /// </summary>
        private void UpdateHum()
        {
            // Never play a missing clip.
            float target = _charging ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * _charge) : 0f;
            // Created once, looping, 2D (spatialBlend 0) and silent at first, so it plays the same
            // wherever the player stands.
            if (_hum == null)
            {
                _hum = gameObject.AddComponent<UnityEngine.AudioSource>();
                _hum.loop = true; _hum.playOnAwake = false; _hum.spatialBlend = 0f; _hum.volume = 0f;
            }
            try
            {
                // The clip is fetched only while charging and kept afterwards; a failure in any
                // audio call is logged and the rest of the frame goes on.
                if (_charging && _hum.clip == null) _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                if (_charging && !_hum.isPlaying && _hum.clip != null) _hum.Play();
                if (!_charging && _hum.isPlaying) _hum.Stop();
                _hum.volume = Mathf.MoveTowards(_hum.volume, target, Time.deltaTime * 2.5f);
                _hum.pitch = 0.85f + 0.55f * Mathf.Clamp01(_charge);
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.UpdateHum#1", e); }
        }

        /// <summary>
        /// Routes one frame of input. Order of precedence: book cast interrupt, loss of player or
        /// network, rune unequipped, input blocked, frenzy interrupt on block press, dispel, push
        /// or telekinesis, an ongoing charge, and finally link or a new charge. Each branch that
        /// handles the frame returns, so later ones see nothing.
        /// </summary>
        private void Tick()
        {
            if (Player.m_localPlayer == null) return;
            // rzut z księgi przerywa ładowanie Szału
            if (_bookCancelEpoch != MagiaBookCastGate.Epoch)
            {
                // The new epoch is stored before stopping, so each change of the gate stops a
                // charge only once.
                _bookCancelEpoch = MagiaBookCastGate.Epoch;
                StopCharging();
            }
            Player p = Player.m_localPlayer;
            // Without a player or network instance, every action that could hold a grant is ended
            // and E edge state is reset.
            if (p == null || ZNet.instance == null)
            {
                EndTelekinesis();
                StopCharging();
                _prevHeld = false;
                return;
            }

            // own records whether the player carries the Uruz buff at all; the dispel below uses
            // the stricter ownCast.
            var rune = GetEquippedRune(p);
            bool own = UruzEffects.PlayerHasBuff(p);
            if (rune == null)
            {        // runa odłożona w trakcie: wszystko gaszone
                // Logs, throttled to once per 10 s, when the rune is put away while the ring is
                // still showing, then ends telekinesis, push, charge and pour and drops any dispel
                // in progress.
                if (_ui.IsVisible)
                    MagiaLog.Throttled("uruz.off868",
                        "Uruz (0.40.868): runa odłożona przy widocznym pierścieniu – gaszę (pchnięcie=" + _pushing + ", tk=" + TkActive + ")",
                        10f, BepInEx.Logging.LogLevel.Info);
                EndTelekinesis();
                StopCharging();
                StopPourOrWindup();
                _prevHeld = false;
                if (_dispelHold > 0f) { _ui.Cancel(); _dispelHold = 0f; }   // runa odłożona: zdejmowanie zarzucone
                if (own) TickLinkOnly(p);
                return;
            }
            // Durability is topped back up to the maximum every frame while the rune is in hand.
            float maxDurability = rune.GetMaxDurability();   // runa nie zużywa się
            if (rune.m_durability < maxDurability) rune.m_durability = maxDurability;

            // When the player cannot take input, is placing a build piece, is dead or has the
            // radial menu open, all actions end and nothing new starts.
            if (!PlayerTakesInput(p) || p.InPlaceMode() || p.IsDead() || Hud.InRadial())
            {
                EndTelekinesis();
                StopCharging();
                StopPourOrWindup();
                _prevHeld = false;
                return;
            }

            // An optional extra key from config; when set and held, it counts as E for starting
            // and holding a charge and skips the hover and use-target checks that E goes through.
            KeyCode alt = RuneOfUruzPlugin.AltKey != null ? RuneOfUruzPlugin.AltKey.Value : KeyCode.None;
            bool altHeld = alt != KeyCode.None && ZInput.GetKey(alt, false);
            // Attack is read from the game bindings and also straight from the left mouse button.
            // lPressed marks only the frame the button goes down, using _prevLmb from the previous
            // frame that got this far.
            bool rHeld = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") ||
                         Input.GetMouseButton(0);
            bool lPressed = rHeld && !_prevLmb;

            _prevLmb = rHeld;
            // Block pressed this frame; it cancels a push or a charge further down.
            bool cancel = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            var se = UruzEffects.Get(p);
            // Only a buff cast by this player, and not in soft landing, counts for the dispel.
            bool ownCast = se != null && se.m_ownCast && !se.m_softLanding;

            // PPM przerywa Szał; przytrzymanie 1,5 s zdejmuje Uruz.
            if (!_charging && !TkActive)
            {
                // A block press while the frenzy is running ends the frenzy. This check runs only
                // when neither a charge nor telekinesis is active, since both give block their own
                // meaning.
                bool ppmDown;
                try { ppmDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock") || Input.GetMouseButtonDown(1); }
                catch (Exception e) { MagiaLog.Site("RuneCaster.ppmDown", e); ppmDown = Input.GetMouseButtonDown(1); }
                if (ppmDown && se != null && se.FrenzyActive) UruzEffects.EndFrenzyLocal(p, "Uruz: Szał przerwany");
            }

            if (!_charging && !TkActive)
            {
                // Dispel runs before push, so holding block over an own Uruz is never read as part
                // of a push.
                if (TickDispelHold(p, ownCast)) return;             // 1.5 s PPM zdejmuje Uruz (własny)
            }
            // Push and telekinesis handle LMB and Q; while either owns the frame, the charge and
            // link code below does not run.
            if (!_charging && TickPush(p, rHeld, lPressed, cancel)) return;   // pchnięcie Uruz – LPM/Q

            if (_charging)
            {
                // Block during a charge cancels it outright: the reservation is released, the ring
                // cancelled and the player told.
                if (cancel) { _charging = false; _flowGot = 0f; MagiaEnergyUruzCost.CastRelease(); _ui.Cancel(); Msg("Anulowano"); return; }
                bool held = EHeld() || altHeld;
                if (!held)
                {
                    // Charge is read before the flag clears; on a failed cast TryCast has already
                    // released any flow it held, and only the ring still needs cancelling.
                    float ch = _charge;
                    _charging = false;
                    if (TryCast(p, ch)) { _ui.Cast(); return; }
                    _ui.Cancel();
                }
                else
                {
                    MagiaUseTarget.Claim(p, "Uruz");
                    AdvanceCharge(p);
                    // The label shows the raw cost as Y in flow mode and the rate-scaled cost as
                    // eitr in time mode.
                    float c = RuneOfUruzPlugin.CastEitrCost() * (MagiaEnergyUruzCost.On ? 1f : EitrRate);
                    _ui.SetLabel(_charge, FrenzyLabel(_chargeLevel, c), "puść E – Szał · PPM – anuluj", capped: _capped);
                }
                return;
            }

            // Wspólny ciężar ma pierwszeństwo przed E.
            bool linked = own && TickLink(p, rune); StopPourOrWindup();
            // E counts only when no link is aimed at, nothing with vanilla or other-rune priority
            // is hovered, and MagiaUseTarget lets this player use E for Uruz.
            bool held2 = altHeld || (EHeld() && !linked && !HoveringSomethingElse(p) && MagiaUseTarget.SelfMayUseE(p, "Uruz"));
            bool started = held2 && !_prevHeld;
            _prevHeld = held2;
            // Podczas zdejmowania nie zaczyna się rzut.
            if (started && _dispelHold <= 0f)
            {
                // A new charge resets every counter, so nothing from a previous cast carries over,
                // and the clamped rune level is kept for release.
                int level = RuneOfUruzPlugin.ClampLevel(rune.m_quality);
                if (!CheckCanCast(p, level)) return;
                MagiaUseTarget.Claim(p, "Uruz");
                _charging = true;
                _charge = 0f;
                _flowGot = 0f;
                _sat = 0f;
                _satY = 0f;
                _holdT = 0f;
                _capped = false;
                _chargeLevel = level;
                // The ring is begun only when ShowChargeBar is set; charging itself goes ahead
                // either way.
                if (RuneOfUruzPlugin.ShowChargeBar?.Value == true)
                {
                    _ui.Begin();
                    _ui.SetLabel(0f, FrenzyLabel(level, RuneOfUruzPlugin.CastEitrCost() * (MagiaEnergyUruzCost.On ? 1f : EitrRate)),
                        "puść E – Szał · PPM – anuluj", capped: false);
                }
            }
        }

        // ---------- etykieta ----------
        private string FrenzyLabel(int level, float cost)
        {
            // Builds the charge label from the current saturation. Damage and HP costs come from
            // the frenzy min/max config through Frac. The right part shows collected over three
            // times the cost in flow mode (cost 20 and 25 collected give "25/60 Y"), and plain
            // eitr cost otherwise.
            float f = UruzFrenzyRules.Frac(_sat);
            string rightMain = MagiaEnergyUruzCost.On
                ? (_flowGot + _satY).ToString("0") + "/" + (cost * 3f).ToString("0") + " Y"
                : cost.ToString("0") + " eitru";
            return "Uruz: Szał +" + UruzFrenzyRules.Pct(UruzFrenzyRules.DmgAdd(f, RuneOfUruzPlugin.FrenzyMinDmg(), RuneOfUruzPlugin.FrenzyMaxDmg()))
                + "% obrażeń  •  −" + UruzFrenzyRules.Pct(UruzFrenzyRules.HpFrac(f, RuneOfUruzPlugin.FrenzyMinHp(), RuneOfUruzPlugin.FrenzyMaxHp()))
                + "% zdrowia co 2 s  •  " + UruzStaminaRules.Clock(RuneOfUruzPlugin.FrenzySeconds()) + "  •  " + rightMain;
        }

        // ---------- telekineza ----------
        // Anchor point of a grabbable: creatures/players → centre point (not the
        // root transform at their feet); physics objects → their Rigidbody
        // worldCenterOfMass; anything else → the middle of its collider.
        internal static Vector3 GrabCenter(GameObject go)
        {
            // A missing object gives the world origin; OnGUI then draws at that point's screen
            // position.
            if (go == null) return Vector3.zero;
            var ch = go.GetComponent<Character>();
            if (ch != null) return ch.GetCenterPoint();
            var rb = go.GetComponent<Rigidbody>() ?? go.GetComponentInChildren<Rigidbody>();
            if (rb != null) return rb.worldCenterOfMass;
            var col = go.GetComponentInChildren<Collider>();
            return col != null ? col.bounds.center : go.transform.position;
        }

        /// <summary>
        /// Object the idle hint dot marks, refreshed by TickGrabHint and drawn by OnGUI; null hides
        /// the dot.
        /// </summary>
        private GameObject _hintGo;
        /// <summary>
        /// Time.time of the next hint refresh; the aim search runs at most five times per second.
        /// </summary>
        private float _hintNext;
        /// <summary>
        /// Dot texture built once by MakeDot and shared by every instance.
        /// </summary>
        private static Texture2D s_hintTex;
        internal static int HintShown866;

        /// <summary>
        /// Keeps _hintGo on whatever the player would grab. HintIdle decides from rune, push
        /// setting and active actions whether a hint is wanted, and a push charge hides it as well.
        /// The previous target is passed as the preferred one, so the dot does not jump between
        /// close candidates.
        /// </summary>
        private void TickGrabHint(Player p)
        {
            if (Time.time < _hintNext) return;
            _hintNext = Time.time + 0.2f;
            try
            {
                if (!UruzTkAimRules866.HintIdle(p != null && GetEquippedRune(p) != null && RuneOfUruzPlugin.PushOn(), TkActive, _charging, _pouring) || _pushing)
                {
                    _hintGo = null;
                    return;
                }
                GameObject prev = _hintGo;
                _hintGo = AimGrab(p, out _, _hintGo);
                if (_hintGo != null && _hintGo != prev)
                    MagiaLog.Throttled("uruz.hint868", "Uruz (0.40.868): punkt telekinezy na " + NameOf(_hintGo), 5f, LogLevel.Info);
            }
            catch (Exception e)
            {
                // On any error the hint is cleared, so a stale dot is not drawn.
                _hintGo = null;
                MagiaLog.Site("RuneCaster.TickGrabHint", e);
            }
        }

        /// <summary>
        /// Draws only on Repaint events and not while the console is open. Telekinesis hides the
        /// dot, a push charge shows its locked candidate, and otherwise the idle hint is shown.
        /// </summary>
        private void OnGUI()
        {
            if (MagiaHudGate.ConsoleOpen) return;
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            GameObject target = TkActive ? null : _pushing ? _tkCand : _hintGo;
            if (target == null) return;
            try
            {
                Camera cam = Utils.GetMainCamera();
                if (cam == null) return;
                Vector3 sp = cam.WorldToScreenPoint(GrabCenter(target));
                // Points at or behind the camera plane give z ≤ 0.1 and are not drawn, which
                // avoids a mirrored dot.
                if (sp.z <= 0.1f) return;
                if (s_hintTex == null) s_hintTex = MakeDot();
                // Size is scaled to a 1080-pixel-high screen and pulses 15% on a 3 rad/s sine.
                // Example: at 1440 pixels, scale 1.333 gives 34.7 to 39.9 px.
                float scale = Screen.height / 1080f;
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f);
                float size = 26f * scale * (1f + 0.15f * pulse);
                Color old = GUI.color;
                GUI.color = new Color(1f, 0.92f, 0.65f, 0.55f * (0.7f + 0.3f * pulse));
                // GUI y runs from the top while screen points run from the bottom, hence
                // Screen.height − sp.y.
                GUI.DrawTexture(new Rect(sp.x - size * 0.5f, Screen.height - sp.y - size * 0.5f, size, size), s_hintTex);
                GUI.color = old;
                // Post-increment means the log call happens only on the very first drawn dot.
                if (HintShown866++ == 0)
                    MagiaLog.Throttled("uruz.hintgui868", "Uruz (0.40.868): punkt telekinezy narysowany (" + sp.x.ToString("0") + "," + sp.y.ToString("0") + ")", 60f, LogLevel.Info);
            }
            catch (Exception e)
            {
                MagiaLog.Site("RuneCaster.OnGUI.hint", e);
            }
        }

        /// <summary>
        /// Builds a soft round dot in a 32×32 texture. d is the distance from the centre, 0 at the
        /// centre and 1 at the edge. Alpha is a Gaussian falloff faded to zero between d 0.75 and
        /// 1, plus a flat 0.6 core for d &lt; 0.22. Example: at d 0.5, exp(−1.25) ≈ 0.29 gives
        /// alpha about 73 of 255.
        /// </summary>
        private static Texture2D MakeDot()
        {
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // One Color32 per pixel in row-major order (y × 32 + x), matching what SetPixels32
            // expects for 32×32.
            var pixels = new Color32[1024];
            const float radius = 16f;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f - radius) / radius;
                    float dy = (y + 0.5f - radius) / radius;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Exp(-d * d * 5f) * Mathf.Clamp01((1f - d) * 4f) + (d < 0.22f ? 0.6f : 0f);
                    pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(alpha) * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Apply uploads the pixels; without it the texture would not show the dot.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Keeps the telekinesis candidate steady while a push is charged. The aimed object is
        /// taken when nothing is locked or when it is the locked object. Otherwise the locked
        /// object is kept while active and within 20 m of the player; only then does aim replace
        /// it, even with null.
        /// </summary>
        private void LockCand866(Player p)
        {
            GameObject aimed = AimGrab(p, out UruzPushRules.TkKind kind, _tkCand);
            if (aimed != null && (_tkCand == null || aimed == _tkCand))
            {
                _tkCand = aimed;
                _tkKind866 = kind;
                return;
            }
            if (_tkCand != null)
            {
                bool keep = false;
                try { keep = _tkCand.activeInHierarchy && Vector3.Distance(p.transform.position, GrabCenter(_tkCand)) <= 20f; }
                catch (Exception e) { MagiaLog.Site("RuneCaster.LockCand866", e); }
                if (keep) return;
            }
            _tkCand = aimed;
            _tkKind866 = kind;
        }

        private void TickLinkOnly(Player p)
        {
            SE_Uruz se = UruzEffects.Get(p);
            if (se != null) _ = se.m_runeLevel;
        }

        /// <summary>
        /// Shared-load link offer, only when rune and buff are both level 4 or more and the buff is
        /// the player's own cast. A return of true keeps E from starting a charge in Tick. This
        /// covers the aimed player being already linked, the link limit being reached, or an offer
        /// being prepared.
        /// </summary>
        private bool TickLink(Player p, ItemDrop.ItemData rune)
        {
            int level = RuneOfUruzPlugin.ClampLevel(rune.m_quality);
            SE_Uruz se = UruzEffects.Get(p);
            if (se == null || level < 4 || se.m_runeLevel < 4 || !se.m_ownCast) return false;
            Player target = UruzEffects.FindAimPlayer(p, RuneOfUruzPlugin.LinkRange());
            // With no player aimed at within LinkRange, the hold and its hint are cleared and E
            // goes back to other uses.
            if (target == null)
            {
                _linkHold = 0f;
                try { MagiaHintHud.Clear("Uruz.link"); }
                catch (Exception e) { MagiaLog.Site("RuneOfUruz/RuneCaster.TickLink#1", e); }
                return false;
            }
            bool already = false;
            try
            {
                // Linear search of the linked player IDs; a failure while reading them leaves the
                // target treated as not linked.
                long pid = target.GetPlayerID();
                for (int i = 0; i < UruzEffects.LinkedPids.Count; i++)
                {
                    if (UruzEffects.LinkedPids[i] == pid) { already = true; break; }
                }
            }
            catch (Exception e) { MagiaLog.Site("RuneOfUruz/RuneCaster.TickLink#2", e); }
            if (already)
            {
                MagiaHintHud.Set("Uruz.link", "<color=#E8C86A>Uruz: połączony z " + target.GetPlayerName() + "</color>", 45f);
                MagiaHintHud.Tick();
                _linkHold = 0f;
                return true;
            }
            // At the limit the hint says so, and E stays blocked without counting towards an
            // offer.
            if (UruzEffects.LinkedPids.Count >= RuneOfUruzPlugin.LinkMax())
            {
                MagiaHintHud.Set("Uruz.link", "<color=#E8A84A>Uruz: limit Wspólnego ciężaru (2)</color>", 45f);
                MagiaHintHud.Tick();
                return true;
            }
            MagiaHintHud.Set("Uruz.link", "<color=#E8C86A>Uruz: przytrzymaj E — Wspólny ciężar → " + target.GetPlayerName() + "</color>", 45f);
            MagiaHintHud.Tick();
            bool eHeld = EHeld();
            // Hold time builds only while E is down and resets as soon as it is released.
            if (eHeld) _linkHold += Time.deltaTime;
            else _linkHold = 0f;
            if (eHeld && _linkHold < 0.6f) MagiaEHold.Show(_linkHold, "Wspólny ciężar", 0.6f);
            // After 0.6 s of E (about 36 frames at 60 fps) an offer is sent and the hold restarts,
            // so a continued hold sends another offer every 0.6 s.
            if (_linkHold >= 0.6f)
            {
                _linkHold = 0f;
                UruzSync.ProposeLink(p, target);
            }
            return true;
        }

        private static bool EHeld()
        {
            // E is read from Use, from JoyUse and straight from the keyboard; if the game bindings
            // throw, the raw key alone decides.
            try { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") || Input.GetKey(KeyCode.E); }
            catch (Exception e)
            {
                MagiaLog.Site("RuneCaster.L292", e);
                return Input.GetKey(KeyCode.E);
            }
        }

        private void TickPour(Player p, SE_Uruz se, bool allowed)
        {
            float delay = RuneOfUruzPlugin.PourHoldDelayValue();
            bool held = allowed && !_charging && _dispelHold <= 0f && EHeld() && !HoveringSomethingElse(p) && MagiaUseTarget.SelfMayUseE(p, "Uruz");
            if (held) MagiaUseTarget.Claim(p, "Uruz");
            if (!held)
            {
                _pourHoldTime = 0f;
                if (_pouring) { EndPour(); return; }
                if (_pourWindup)
                {
                    _pourWindup = false;
                    _ui.Cancel();
                }
                return;
            }
            if (!_pouring)
            {
                _pourHoldTime += Time.deltaTime;
                if (_pourHoldTime < delay)
                {
                    _pourWindup = true;
                    MagiaEHold.Show(_pourHoldTime, "wlewanie eitru w odporność", delay);
                    return;
                }
                _pourWindup = false;
                _pouring = true;
                _pouredThisHold = 0f;
                if (!_ui.IsVisible) _ui.Begin();
            }
            float poured = UruzEffects.PourResistance(p, se, Time.deltaTime, out bool atCap, out bool starved);
            _pouredThisHold += poured;
            float capEitr = se.PourCapEitr;
            float capPct = RuneOfUruzPlugin.ResistCapFor(se.m_runeLevel);
            string main = string.Format("Odporność {0:0}%  •  {1:0} / {2:0} eitru", se.PouredResistPct, Mathf.Min(se.m_resPoured, capEitr), capEitr);
            string sub = atCap
                ? string.Format("Odporność najwyższa ({0:0}%) – nie da się wlać więcej", capPct)
                : starved
                    ? (MagiaEnergyUruzCost.On ? "Za mało przepływu" : "Za mało eitru")
                    : MagiaEnergyUruzCost.On
                        ? string.Format("Wlewasz {0:0} Y na sekundę z przepływu – 30 Y = 1%", RuneOfUruzPlugin.PourRateFor(se.m_runeLevel))
                        : string.Format("Wlewasz {0:0} eitru na sekundę – 30 eitru = 1%", RuneOfUruzPlugin.PourRateFor(se.m_runeLevel));
            _ui.SetLabel(Mathf.Clamp01(se.m_resPoured / Mathf.Max(1f, capEitr)), main, sub, capped: starved);
            if (starved && Time.time - _noEitrMsgAt > 2f)
            {
                _noEitrMsgAt = Time.time;
                Msg(MagiaEnergyUruzCost.On ? "Uruz: za mało przepływu, aby wlać więcej w odporność" : "Uruz: za mało eitru, aby wlać więcej w odporność");
            }
        }

        private string KeysHint(float delay)
        {
            if (_keysHint == null || !Mathf.Approximately(delay, _keysHintDelay))
            {
                _keysHintDelay = delay;
                string secs = delay.ToString("0.#", CultureInfo.GetCultureInfo("pl-PL"));
                _keysHint = "<color=#C8B07A>Uruz: przytrzymaj E przez " + secs + " s – wlej eitr w odporność · przytrzymaj prawy przycisk przez 1,5 sekundy – zdejmij Uruz</color>";
            }
            return _keysHint;
        }

        /// <summary>
        /// Clears the pour hold time and ends a pour or windup only if one is running, so it is
        /// cheap to call every frame as Tick does.
        /// </summary>
        private void StopPourOrWindup()
        {
            _pourHoldTime = 0f;
            if (_pouring || _pourWindup) EndPour();
        }

        /// <summary>
        /// Ends pouring; the ring shows its cast animation if more than 0.01 was poured during this
        /// hold, and is cancelled otherwise.
        /// </summary>
        private void EndPour()
        {
            _pouring = false;
            _pourWindup = false;
            _pourHoldTime = 0f;
            if (_pouredThisHold > 0.01f) _ui.Cast();
            else _ui.Cancel();
            _pouredThisHold = 0f;
        }

        /// <summary>
        /// True when E should go to something else: a vanilla interactable, a circle pour target,
        /// the light rune, or Ansuz flight. Each check has its own try, so one failing check,
        /// counted as false, does not hide the others.
        /// </summary>
        private static bool HoveringSomethingElse(Player p)
        {
            try
            {
                if (VanillaUseHasPriority(p.GetHoverObject())) return true;
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.HoveringSomethingElse#1", e); }
            try
            {
                if (MagiaCirclePour.IsAimingPourTarget(p)) return true;
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.HoveringSomethingElse#2", e); }
            try
            {
                if (RuneOfLight.RuneCaster.WouldConsumeUse(p)) return true;
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.HoveringSomethingElse#3", e); }
            try
            {
                if (AnsuzFlight.LocalFlying) return true;
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.HoveringSomethingElse#4", e); }
            return false;
        }

        /// <summary>
        /// For characters, only tamed ones with a Tameable win E; any other hovered object wins E
        /// when an Interactable sits on it or a parent.
        /// </summary>
        private static bool VanillaUseHasPriority(GameObject hover)
        {
            if (hover == null) return false;
            try
            {
                Character ch = hover.GetComponentInParent<Character>();
                if (ch != null) return ch.IsTamed() && hover.GetComponentInParent<Tameable>() != null;
                return hover.GetComponentInParent<Interactable>() != null;
            }
            catch (Exception e)
            {
                MagiaLog.Site("RuneCaster.L439", e);
                return false;
            }
        }

        // ---------- pchnięcie ----------
        private UruzPushRules.TkKind _tkKind866;
        /// <summary>
        /// True from the LMB or Q press that started a push charge until StopPush; it also blocks
        /// the frenzy charge and changes which target OnGUI draws.
        /// </summary>
        private bool _pushing;
        /// <summary>
        /// Seconds the push button has been held; it drives the time-mode strength and the
        /// telekinesis grip thresholds.
        /// </summary>
        private float _pushT;
        /// <summary>
        /// Y collected during the push charge in flow mode; with a candidate it becomes the
        /// telekinesis bank.
        /// </summary>
        private float _pushY;
        private float _pushCdUntil;
        /// <summary>
        /// Seconds the flow has granted nothing in a row; past 0.25 s the push label switches to
        /// the starved message.
        /// </summary>
        private float _capFor866;
        /// <summary>
        /// Set when the push started inside its cooldown; such a charge can only end in
        /// telekinesis, and no Y is collected.
        /// </summary>
        private bool _pushCdHold;
        /// <summary>
        /// Counters of pushes, characters hit and objects moved or damaged, kept across instances.
        /// </summary>
        internal static int PushCasts;
        internal static int PushHits;
        internal static int PushObjects;

        /// <summary>
        /// Effect and sound prefab names tried through MagiaGameFx; PushFxPresent reports whether
        /// both lists find one.
        /// </summary>
        private static readonly string[] PushFx = { "fx_sledge_demolisher_hit", "vfx_sledge_hit", "fx_eikthyr_stomp", "vfx_HitSparks" };
        private static readonly string[] PushSfx = { "sfx_sledge_hit", "sfx_sledge_demolisher_hit", "sfx_eikthyr_stomp" };
        /// <summary>
        /// Shared set that CastPush clears on each push, so a rigidbody with several colliders in
        /// the overlap is pushed once.
        /// </summary>
        private static readonly HashSet<Rigidbody> s_seen = new HashSet<Rigidbody>();
        private static readonly string[] TkWhoosh608 = { "sfx_spear_throw", "sfx_battleaxe_swing_wosh", "sfx_sledge_swing" };
        private static readonly string[] TkGrabSfx = { "sfx_dverger_heal_start", "sfx_gui_craftitem_itemrepair" };
        private static readonly string[] TkThrowFxTiny = { "vfx_HitSparks", "fx_hit_camshake_small" };
        /// <summary>
        /// Shared overlap buffer; with more than 96 colliders in range,
        /// Physics.OverlapSphereNonAlloc returns only the first 96.
        /// </summary>
        private static readonly Collider[] s_cols = new Collider[96];
        /// <summary>
        /// Buffers for AimGrab's view sphere cast (128 hits) and its occlusion ray (16 hits).
        /// </summary>
        private static readonly RaycastHit[] s_rays = new RaycastHit[128], s_occlude = new RaycastHit[16];
        /// <summary>
        /// Buffer for AimGrab's two overlap spheres, each filled in turn and read before the next
        /// overwrites it.
        /// </summary>
        private static readonly Collider[] s_colsTk = new Collider[256];

        /// <summary>
        /// Null when no ZNetScene is loaded; otherwise true only when both the effect list and the
        /// sound list find a prefab.
        /// </summary>
        internal static bool? PushFxPresent()
        {
            if (ZNetScene.instance == null) return null;
            return MagiaGameFx.Find(PushFx) != null && MagiaGameFx.Find(PushSfx) != null;
        }

        /// <summary>
        /// Push strength. Flow mode maps the collected Y between PushCostMin and PushCostMax; time
        /// mode uses hold time. A negative result means too little was collected, and the release
        /// path treats that as a failed push.
        /// </summary>
        private float PushFrac()
        {
            if (MagiaEnergyUruzCost.On)
                return UruzPushRules.FracFromFlow(_pushY, RuneOfUruzPlugin.PushCostMin(), RuneOfUruzPlugin.PushCostMax());
            return UruzPushRules.FracFromHold(_pushT);
        }

        /// <summary>
        /// Returns true while push or telekinesis owns the frame. Telekinesis runs first; only when
        /// nothing is held are LMB and Q examined. Q counts only without the right mouse button and
        /// while no text is being typed.
        /// </summary>
        private bool TickPush(Player p, bool lmb, bool lmbPressed, bool cancel)
        {
            if (TickTk(p, lmb, cancel)) return true;
            bool qHeld = false;
            try { qHeld = Input.GetKey(KeyCode.Q) && !Input.GetMouseButton(1) && !MagiaHotkeyGate.Typing; }
            catch (Exception e) { MagiaLog.Site("RuneCaster.PushQ", e); }
            bool qPressed = qHeld && !_prevQ;
            _prevQ = qHeld;
            if (!_pushing)
            {
                // A new charge needs a fresh LMB or Q press. LMB needs an aimed grabbable, or it
                // only shows a hint; Q starts the burst around the player.
                if (!lmbPressed && !qPressed) return false;
                if (lmbPressed && !qPressed)
                {
                    if (AimGrab(p, out _, null) == null)
                    {
                        Msg("LPM: celuj w przedmiot albo zwierzę (telekineza) · wybuch dookoła: przytrzymaj Q", true);
                        return false;
                    }
                    _ring = false;
                }
                else
                {
                    _ring = true;
                }
                // With push disabled in config, both presses are refused with a reminder of how to
                // cast the frenzy.
                if (!RuneOfUruzPlugin.PushOn())
                {
                    Msg("Uruz – LPM wyłączone w ustawieniach. Szał: przytrzymaj E i puść", true);
                    return false;
                }
                // The aimed candidate is locked at the start; a burst has none.
                _tkCand = _ring ? null : AimGrab(p, out _tkKind866, null);
                _pushCdHold = Time.time < _pushCdUntil;
                // During cooldown a charge may still start when it can become a grab, since a grab
                // does not use the push cooldown.
                if (_pushCdHold && _tkCand == null)
                {
                    Msg("Pchnięcie: odnowienie " + (_pushCdUntil - Time.time).ToString("0.0") + " s", true);
                    return false;
                }
                float minCost = RuneOfUruzPlugin.PushCostMin() * EitrRate;
                // In time mode a burst must afford at least the minimum push; a grab candidate
                // skips this check because telekinesis pays while holding.
                if (!MagiaEnergyUruzCost.On && _tkCand == null && MagiaEnergy.Peek(p) < minCost - 0.05f)
                {
                    Msg("Za mało eitru na pchnięcie", true);
                    return false;
                }
                _pushing = true;
                _pushT = 0f;
                _pushY = 0f;
                MagiaScrollLatch.Set("Uruz", true);
                MagiaScrollLatch.Clear();
                _ui.Begin();
            }
            // Block cancels the push charge and its candidate in the same frame.
            if (cancel)
            {
                StopPush();
                _tkCand = null;
                _ui.Cancel();
                Msg("Anulowano");
                return true;
            }
            float lo = RuneOfUruzPlugin.PushCostMin();
            float hi = RuneOfUruzPlugin.PushCostMax();
            // The burst follows Q and the aimed push follows LMB.
            bool held = _ring ? qHeld : lmb;
            // Releasing LMB after the aimed candidate is lost ends the charge quietly.
            if (!_ring && !lmb && _tkCand == null)
            {
                StopPush();
                _ui.Cancel();
                return true;
            }
            // While held: time builds, the candidate is relocked, and an aimed charge may turn
            // into a grab through TryStartTk.
            if (held)
            {
                _pushT += Time.deltaTime;
                LockCand866(p);
                MagiaScrollLatch.Take();
                if (!_ring && TryStartTk(p)) return true;
                bool starved = false;
                // Flow mode without a candidate asks for Y at a rate that fills the top cost in
                // 1.2 s, up to what is still missing. Example: top 30 at 60 fps asks about 0.42 Y
                // per frame. starved is true when room remains but nothing was granted.
                if (MagiaEnergyUruzCost.On && !_pushCdHold && _tkCand == null)
                {
                    float top = Mathf.Max(lo, hi);
                    float room = Mathf.Max(0f, top - _pushY);
                    float got = room > 0f ? MagiaEnergyUruzCost.PushGrant(Mathf.Min(room, top * Time.deltaTime / 1.2f)) : 0f;
                    _pushY += got;
                    starved = room > 0f && got <= 0.0001f;
                }
                else if (MagiaEnergyUruzCost.On && !_pushCdHold && _tkCand != null)
                {
                    // With a candidate, up to 4 Y is collected at 2 Y per second; TryStartTk hands
                    // it to the grab as its starting bank.
                    float room = Mathf.Max(0f, 4f - _pushY);
                    if (room > 0f) _pushY += MagiaEnergyUruzCost.PushGrant(Mathf.Min(room, 2f * Time.deltaTime));
                }
                float frac = PushFrac();
                if (_pushCdHold)
                {
                    _ui.SetLabel(0f, "Pchnięcie: odnowienie " + Mathf.Max(0f, _pushCdUntil - Time.time).ToString("0.0") + " s",
                        "poczekaj albo celuj w przedmiot (telekineza)", capped: false);
                }
                else if (_tkCand != null)
                {
                    // Grip progress over 0.8 s; the label notes that creatures need 1.6 s, which
                    // TryStartTk enforces.
                    float grip = Mathf.Clamp01(_pushT / 0.8f);
                    _ui.SetLabel(grip, "Uruz: telekineza – " + NameOf(_tkCand) + " (trzymaj LPM)",
                        "chwyt za " + Mathf.Max(0f, 0.8f - _pushT).ToString("0.0") + " s (zwierzę 1,6 s) · puść wcześniej = pchnięcie", capped: false);
                }
                else
                {
                    // In flow mode the bar shows collected Y over the top cost, so it stops moving
                    // when grants stop; in time mode it shows strength, clamped at 0.
                    float bar = MagiaEnergyUruzCost.On ? Mathf.Clamp01(_pushY / Mathf.Max(0.01f, Mathf.Max(lo, hi))) : Mathf.Max(0f, frac);
                    if (starved) _capFor866 += Time.deltaTime;
                    else _capFor866 = 0f;
                    if (_capFor866 > 0.25f)
                        _ui.SetLabel(bar, "Za mało wolnego przepływu Y – pasek stoi (" + _pushY.ToString("0") + "/" + lo.ToString("0") + " Y)",
                            "inne runy zajmują przepływ · puść LPM = anuluj · PPM = anuluj", capped: true);
                    else
                        _ui.SetLabel(bar, PushLabel(frac, lo, hi), "PUŚĆ Q = WYBUCH DOOKOŁA · PPM = anuluj", capped: starved);
                }
                return true;
            }
            // Release: the candidate is rechecked and, if the hold was long enough, the grab
            // starts on the release frame.
            LockCand866(p);
            if (_tkCand != null && UruzPushRules.StartsTk(true, _pushT) && TryStartTk(p)) return true;
            _tkCand = null;
            // An aimed LMB release that did not become a grab ends without a push and tells the
            // player to hold longer.
            if (!_ring)
            {
                StopPush();
                _ui.Cancel();
                Msg("Telekineza: przytrzymaj LPM dłużej na przedmiocie", true);
                return true;
            }
            if (_pushCdHold)
            {
                StopPush();
                _ui.Cancel();
                Msg("Pchnięcie: odnowienie " + Mathf.Max(0f, _pushCdUntil - Time.time).ToString("0.0") + " s");
                return true;
            }
            // In flow mode the price is the Y already collected; in time mode it is
            // UruzPushRules.Cost at the reached strength. StopPush runs before the checks, so the
            // flow reservation is released whatever follows.
            float f = PushFrac();
            bool flow = MagiaEnergyUruzCost.On;
            float paid = flow ? _pushY : UruzPushRules.Cost(f, lo, hi);
            StopPush();
            // A negative strength means the collected Y fell short of the minimum; the push is
            // cancelled and the player sees how much was collected.
            if (f < 0f)
            {
                _ui.Cancel();
                Msg("Za mało przepływu na pchnięcie (" + paid.ToString("0") + "/" + lo.ToString("0") + " Y) – przytrzymaj LPM dłużej");
                return true;
            }
            if (!flow)
            {
                // If the charged push cannot be afforded, it drops to strength 0 at the minimum
                // cost; only when even that is short is it cancelled.
                float need = paid * EitrRate;
                if (MagiaEnergy.Peek(p) < need - 0.05f)
                {
                    f = 0f;
                    paid = lo;
                    need = lo * EitrRate;
                    if (MagiaEnergy.Peek(p) < need - 0.05f)
                    {
                        _ui.Cancel();
                        Msg("Za mało eitru na pchnięcie");
                        return true;
                    }
                }
                MagiaEnergy.Pay(p, paid, EnergyUse.Cast);
                MagiaRuneStats.AddEitr(MagiaRuneId.Uruz, paid);
            }
            else
            {
                MagiaEnergyUruzCost.Note("pchnięcie Uruz opłacone z przepływu (" + paid.ToString("0.#", CultureInfo.InvariantCulture) + " Y)");
            }
            _ui.Cast();
            CastPush(p, f, _ring);
            // Cooldown starts after a successful push; a negative config value is treated as no
            // cooldown.
            _pushCdUntil = Time.time + Mathf.Max(0f, RuneOfUruzPlugin.PushCooldown());
            return true;
        }

        /// <summary>
        /// Label for the push charge. Range, damage and cost are shown at the saturation SatFrac
        /// gives for the current strength. In flow mode below the minimum, it shows the Y still to
        /// be collected instead of a price.
        /// </summary>
        private static string PushLabel(float f, float lo, float hi)
        {
            float sat = UruzPushRules.SatFrac(f);
            string cost = MagiaEnergyUruzCost.On
                ? (f < 0f ? "zbieranie " + lo.ToString("0") + " Y" : UruzPushRules.Cost(sat, lo, hi).ToString("0") + " Y")
                : (UruzPushRules.Cost(sat, lo, hi) * EitrRate).ToString("0") + " eitru";
            return "Uruz: pchnięcie " + UruzPushRules.Range(sat, RuneOfUruzPlugin.PushRangeMin(), RuneOfUruzPlugin.PushRangeMax()).ToString("0")
                + " m  •  " + UruzPushRules.Dmg(sat, RuneOfUruzPlugin.PushDmgMin(), RuneOfUruzPlugin.PushDmgMax()).ToString("0")
                + " obrażeń  •  " + cost + "  •  nasycenie " + Mathf.RoundToInt(sat * 100f) + "%";
        }

        /// <summary>
        /// Does nothing when no push is charging, so it can be called freely. keepScroll keeps the
        /// scroll latch set when a push turns into a grab that uses the wheel.
        /// </summary>
        private void StopPush(bool keepScroll = false)
        {
            if (!_pushing) return;
            _pushing = false;
            _pushT = 0f;
            _pushY = 0f;
            MagiaEnergyUruzCost.PushRelease();
            if (!keepScroll) MagiaScrollLatch.Set("Uruz", false);
        }

        /// <summary>
        /// Applies the push at strength f. Enemies within reach take blunt damage, push force and
        /// stagger; loose physics objects get an impulse; and effects, counters and a summary
        /// message follow.
        /// </summary>
        private static void CastPush(Player p, float f, bool ring = false)
        {
            float range = UruzPushRules.Range(f, RuneOfUruzPlugin.PushRangeMin(), RuneOfUruzPlugin.PushRangeMax());
            float dmg = UruzPushRules.Dmg(f, RuneOfUruzPlugin.PushDmgMin(), RuneOfUruzPlugin.PushDmgMax());
            Vector3 origin = p.transform.position;
            Vector3 fwd = p.GetLookDir();
            // The forward direction is flattened to the ground; when looking straight up or down
            // it would vanish, so the body's facing is used instead.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = p.transform.forward;
            fwd.Normalize();
            int hits = 0;
            int moved = 0;
            try
            {
                foreach (Character ch in Character.GetAllCharacters())
                {
                    // Only living enemies of the player are hit; the player, allies and neutrals
                    // are skipped.
                    if (ch == null || ch == p || ch.IsDead() || !BaseAI.IsEnemy(p, ch)) continue;
                    Vector3 rel = ch.transform.position - origin;
                    float flat = new Vector3(rel.x, 0f, rel.z).magnitude;
                    float fwdLen = Mathf.Sqrt(fwd.x * fwd.x + fwd.z * fwd.z);
                    // Cosine between the flat direction to the target and forward; targets within
                    // 0.1 m count as straight ahead. A burst uses 1 for everyone, so DirMul treats
                    // every direction alike.
                    float cos = flat < 0.1f || fwdLen < 0.0001f ? 1f : (rel.x * fwd.x + rel.z * fwd.z) / (flat * fwdLen);
                    UruzPushRules.DirMul(ring ? 1f : cos, range, out float mul, out float reach);
                    if (mul <= 0f) continue;
                    float r = range * reach;
                    // Vertical tolerance is half the reach plus 2 m. Example: reach 8 m allows
                    // targets up to 6 m above or below.
                    if (Mathf.Abs(rel.y) > r * 0.5f + 2f || flat > r + 0.001f) continue;
                    bool boss = ch.IsBoss();
                    // A burst pushes outward from the player, and otherwise along forward, each
                    // tilted slightly upward.
                    Vector3 dir = ring && flat > 0.1f
                        ? (new Vector3(rel.x, 0f, rel.z) / flat + Vector3.up * 0.25f).normalized
                        : (fwd + Vector3.up * 0.25f).normalized;
                    var hit = new HitData();
                    hit.m_damage.m_blunt = dmg * mul;
                    // Push force and stagger depend on whether the target is a boss, through
                    // UruzPushRules.
                    hit.m_pushForce = UruzPushRules.Push(f, boss) * mul;
                    hit.m_staggerMultiplier = UruzPushRules.StaggerFor(boss);
                    hit.m_dir = dir;
                    hit.m_point = ch.GetCenterPoint();
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_skill = Skills.SkillType.None;
                    hit.SetAttacker(p);
                    ch.Damage(hit);
                    hits++;
                }
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.CastPush#postacie", e); }
            try
            {
                // Objects: at most 24, only non-kinematic rigidbodies that belong to no character,
                // cart or ship and have a valid ZNetView.
                s_seen.Clear();
                int count = Physics.OverlapSphereNonAlloc(origin + Vector3.up, range, s_cols);
                for (int i = 0; i < count && moved < 24; i++)
                {
                    Collider col = s_cols[i];
                    Rigidbody rb = col != null ? col.attachedRigidbody : null;
                    if (rb == null || rb.isKinematic || !s_seen.Add(rb)) continue;
                    if (rb.GetComponentInParent<Character>() != null || rb.GetComponentInParent<Vagon>() != null || rb.GetComponentInParent<Ship>() != null) continue;
                    ZNetView nview = rb.GetComponentInParent<ZNetView>();
                    if (nview == null || !nview.IsValid()) continue;
                    Vector3 rel = rb.worldCenterOfMass - origin;
                    float flat = new Vector3(rel.x, 0f, rel.z).magnitude;
                    float fwdLen = Mathf.Sqrt(fwd.x * fwd.x + fwd.z * fwd.z);
                    float cos = flat < 0.1f || fwdLen < 0.0001f ? 1f : (rel.x * fwd.x + rel.z * fwd.z) / (flat * fwdLen);
                    UruzPushRules.DirMul(ring ? 1f : cos, range, out float mul, out float reach);
                    if (mul <= 0f || flat > range * reach + 0.001f) continue;
                    // Ownership is claimed when another peer owns the object, before the force is
                    // applied.
                    if (!nview.IsOwner()) nview.ClaimOwnership();
                    Vector3 dir = ring && flat > 0.1f
                        ? (new Vector3(rel.x, 0f, rel.z) / flat + Vector3.up * 0.35f).normalized
                        : (fwd + Vector3.up * 0.35f).normalized;
                    // VelocityChange ignores mass, so every object in reach gets the same speed
                    // change scaled by mul.
                    rb.AddForce(dir * (UruzPushRules.Impulse(f) * mul), ForceMode.VelocityChange);
                    moved++;
                }
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.CastPush#przedmioty", e); }
            if (ring)
            {
                // The burst visual is drawn six times at 60° steps around the player.
                for (int i = 0; i < 6; i++)
                {
                    float ang = i * Mathf.PI / 3f;
                    MagiaRuneFx.UruzPush(origin, new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)), range);
                }
            }
            else
            {
                MagiaRuneFx.UruzPush(origin, fwd, range);
            }
            if (!ring)
            {
                // Only a push that is not a burst also damages young trees and bushes through
                // PushWorld.
                try { PushWorld(p, origin, fwd, range, dmg, f); }
                catch (Exception e) { MagiaLog.Site("RuneCaster.CastPush#swiat", e); }
            }
            // Effects are placed ahead of the player, at 55% of range but never more than 3.5 m.
            // Example: range 4 gives 2.2 m.
            Vector3 fxAt = origin + fwd * Mathf.Min(3.5f, range * 0.55f) + Vector3.up * 0.2f;
            MagiaGameFx.Once("uruz.pchniecie", 0.2f, PushFx, fxAt, 2.2f, 0.75f + 0.35f * f);
            MagiaGameFx.Once("uruz.pchniecie.dzwiek", 0.2f, PushSfx, fxAt, 2.2f, 1f);
            PushCasts++;
            PushHits += hits;
            PushObjects += moved;
            MagiaRuneStats.AddCast(MagiaRuneId.Uruz);
            try
            {
                p.Message(MessageHud.MessageType.TopLeft, "Uruz: pchnięcie " + range.ToString("0") + " m – trafione: " + hits + (moved > 0 ? ", przedmioty: " + moved : ""));
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.CastPush#msg", e); }
            MagiaLog.Throttled("uruz.pchniecie", "Uruz (0.40.603): pchnięcie siła " + f.ToString("0.00", CultureInfo.InvariantCulture)
                + ", " + range.ToString("0.#", CultureInfo.InvariantCulture) + " m, " + dmg.ToString("0", CultureInfo.InvariantCulture)
                + " obrażeń, trafione " + hits + ", przedmioty " + moved, 2f, LogLevel.Info);
        }

        private static void PushWorld(Player p, Vector3 origin, Vector3 fwd, float range, float dmg, float f)
        {
            // Chops young trees and bushes in front, at most 16 per call; logs and grown trees are
            // skipped, and a target with several colliders is hit once.
            int count = Physics.OverlapSphereNonAlloc(origin + Vector3.up, range, s_cols);
            var done = new HashSet<int>();
            int hit = 0;
            for (int i = 0; i < count && hit < 16; i++)
            {
                Collider col = s_cols[i];
                if (col == null) continue;
                string name = Utils.GetPrefabName(col.gameObject);
                TreeLog log = col.GetComponentInParent<TreeLog>();
                TreeBase tree = col.GetComponentInParent<TreeBase>();
                Destructible destructible = col.GetComponentInParent<Destructible>();
                if (log != null) continue;
                bool young = UruzPushRules.IsYoungTreeName(name);
                bool bush = UruzPushRules.IsBushName(name);
                if (tree != null && !young) continue;
                if (!young && !bush) continue;
                Component target = young && tree != null ? (Component)tree : destructible;
                if (!(target is IDestructible victim)) continue;
                if (!done.Add(target.GetInstanceID())) continue;
                Vector3 point = col.bounds.ClosestPoint(origin + Vector3.up);
                Vector3 rel = point - origin;
                float flat = new Vector3(rel.x, 0f, rel.z).magnitude;
                float fwdLen = Mathf.Sqrt(fwd.x * fwd.x + fwd.z * fwd.z);
                UruzPushRules.DirMul(flat < 0.1f || fwdLen < 0.0001f ? 1f : (rel.x * fwd.x + rel.z * fwd.z) / (flat * fwdLen), range, out float mul, out float reach);
                if (mul <= 0f || flat > range * reach + 0.001f) continue;
                // Chop damage is at least 10, with 35% of it added as blunt; tool tier 0 is used.
                float chop = Mathf.Max(10f, dmg * mul);
                var data = new HitData();
                data.m_damage.m_chop = chop;
                data.m_damage.m_blunt = chop * 0.35f;
                data.m_toolTier = 0;
                data.m_point = point;
                data.m_dir = (fwd + Vector3.up * 0.2f).normalized;
                data.m_hitType = HitData.HitType.PlayerHit;
                data.SetAttacker(p);
                victim.Damage(data);
                hit++;
            }
            if (hit > 0) PushObjects += hit;
        }

        /// <summary>
        /// True while an object is held; DropTk clears the reference before anything else.
        /// </summary>
        internal bool TkActive
        {
            get { return _tk != null; }
        }

        /// <summary>
        /// Releases the scroll latch, stops any action that still holds a grant, and hides the ring
        /// at once instead of letting it animate out.
        /// </summary>
        private void OnDisable()
        {
            MagiaScrollLatch.Set("Uruz", false);
            try
            {
                if (_tk != null || _pushing || _charging) StopCharging();
                _tkCand = null;
                _hintGo = null;
                _ui.HideImmediate();
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.OnDisable866", e); }
        }

        private void OnDestroy()
        {
            try { _ui.HideImmediate(); }
            catch (Exception e) { MagiaLog.Site("RuneCaster.OnDestroy866", e); }
        }

        /// <summary>
        /// Finds the best object to grab within 20 m of the player. Candidates come from three
        /// sources: a 0.6 m sphere cast along the view (angle counted as 0), a 1.2 m sphere up to 3
        /// m in front of the camera, and a 20 m sphere around the player. Each is scored by
        /// AimScore from angle and distance, and the lowest wins.
        /// </summary>
        internal static GameObject AimGrab(Player p, out UruzPushRules.TkKind kind, GameObject prefer = null)
        {
            kind = UruzPushRules.TkKind.None;
            Camera cam = Utils.GetMainCamera();
            if (p == null || cam == null) return null;
            Vector3 eye = cam.transform.position;
            Vector3 look = cam.transform.forward;
            Vector3 origin = p.transform.position;
            // Cast length adds the camera-to-player distance, so a third-person camera behind the
            // player does not shorten the 20 m reach.
            float reachAll = 20f + Vector3.Distance(eye, origin);
            int rayHits = Physics.SphereCastNonAlloc(eye, 0.6f, look, s_rays, reachAll, -1, QueryTriggerInteraction.Ignore);
            GameObject bestGo = null;
            UruzPushRules.TkKind bestKind = UruzPushRules.TkKind.None;
            float bestScore = float.PositiveInfinity;

            // Reduces a collider to the object that would be grabbed: character, item drop, log or
            // bare rigidbody, in that order. Its centre is the character's centre point, the
            // rigidbody's centre of mass, or else the transform position.
            void Consider(Collider c, bool direct = false)
            {
                if (c == null) return;
                if (c.GetComponentInParent<Player>() == p) return;
                Character ch = c.GetComponentInParent<Character>();
                ItemDrop drop = c.GetComponentInParent<ItemDrop>();
                TreeLog log = c.GetComponentInParent<TreeLog>();
                Rigidbody rb = ch != null ? ch.GetComponent<Rigidbody>() : c.attachedRigidbody != null ? c.attachedRigidbody : null;
                if (rb == null && drop != null) rb = drop.GetComponent<Rigidbody>() ?? drop.GetComponentInChildren<Rigidbody>();
                if (rb == null && log != null) rb = log.GetComponent<Rigidbody>() ?? log.GetComponentInChildren<Rigidbody>();
                GameObject go = ch != null ? ch.gameObject
                    : drop != null ? drop.gameObject
                    : log != null ? log.gameObject
                    : rb != null ? rb.gameObject
                    : null;
                if (go == null) return;
                ZNetView nview = go.GetComponentInParent<ZNetView>();
                Vector3 center = ch != null ? ch.GetCenterPoint() : rb != null ? rb.worldCenterOfMass : go.transform.position;
                float dist = Vector3.Distance(origin, center);
                // Distance is measured from the player's feet, not the camera, against the same 20
                // m limit used while holding.
                if (dist > 20f) return;
                bool loose = drop != null || log != null || UruzPushRules.PrefabLooksLikeLog(go.name);
                Vector3 toCenter = center - eye;
                float len = toCenter.magnitude;
                if (len > 0.05f)
                {
                    // Occlusion ray from the eye to the centre. Parts of the player, of the target
                    // itself, and of the same drop, log or character are ignored.
                    int blockers = Physics.RaycastNonAlloc(eye, toCenter / len, s_occlude, len - 0.05f, -1, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < blockers; i++)
                    {
                        Collider u = s_occlude[i].collider;
                        if (u == null || u.GetComponentInParent<Player>() == p) continue;
                        if (u.transform.IsChildOf(go.transform) || go.transform.IsChildOf(u.transform)) continue;
                        if (drop != null && u.GetComponentInParent<ItemDrop>() == drop) continue;
                        if (log != null && u.GetComponentInParent<TreeLog>() == log) continue;
                        if (ch != null && u.GetComponentInParent<Character>() == ch) continue;
                        bool isChar = u.GetComponentInParent<Character>() != null;
                        bool isPiece = u.GetComponentInParent<Piece>() != null || u.GetComponentInParent<WearNTear>() != null;
                        // For loose items only characters and building pieces block; for other
                        // targets any collider without a rigidbody that is not a character, item
                        // or log blocks.
                        if (loose)
                        {
                            if (!isChar && !isPiece) continue;
                            return;
                        }
                        if (u.attachedRigidbody == null && !isChar && u.GetComponentInParent<ItemDrop>() == null && u.GetComponentInParent<TreeLog>() == null) return;
                    }
                }
                // Size is the largest bounds extent of a character's own collider; it stays 0 for
                // non-characters.
                float size = 0f;
                if (ch != null)
                {
                    Collider body = ch.GetComponent<Collider>();
                    if (body != null)
                    {
                        Vector3 extent = body.bounds.size;
                        size = Mathf.Max(extent.x, Mathf.Max(extent.y, extent.z));
                    }
                }
                bool isLog = log != null || UruzPushRules.PrefabLooksLikeLog(go.name);
                // UruzPushRules.Kind decides from these facts whether and how the object can be
                // grabbed; None drops it from the contest.
                UruzPushRules.TkKind found = UruzPushRules.Kind(ch != null, ch is Player, ch != null && ch.IsBoss(),
                    go.GetComponentInParent<Piece>() != null, go.GetComponentInParent<Vagon>() != null, go.GetComponentInParent<Ship>() != null,
                    rb != null, rb != null && rb.isKinematic, nview != null && nview.IsValid(), size, drop != null, isLog);
                if (found == UruzPushRules.TkKind.None) return;
                float angle = direct ? 0f : Vector3.Angle(look, NearestOnCollider(c, eye, look) - eye);
                float score = UruzPushRules.AimScore(angle, dist, 20f, 0.6f);
                // The preferred object gets 20 points off its score while AimKeep holds, so a held
                // hint or candidate does not flicker between neighbours with close scores.
                if (prefer != null && go == prefer && UruzPushRules.AimKeep(angle, dist, 20f)) score -= 20f;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestGo = go;
                    bestKind = found;
                }
            }

            for (int h = 0; h < rayHits; h++) Consider(s_rays[h].collider, true);
            int near = Physics.OverlapSphereNonAlloc(eye + look * Mathf.Min(3f, reachAll), 1.2f, s_colsTk);
            for (int h = 0; h < near; h++) Consider(s_colsTk[h]);
            near = Physics.OverlapSphereNonAlloc(origin + Vector3.up, 20f, s_colsTk);
            for (int h = 0; h < near; h++) Consider(s_colsTk[h]);
            kind = bestKind;
            return bestGo;
        }

        /// <summary>
        /// Closest point on the collider's bounds to the view ray, taken at the depth where the ray
        /// passes the bounds' centre. Large objects aimed at off-centre thus score a small angle.
        /// The depth is clamped at zero, and the transform position is used if the bounds cannot be
        /// read.
        /// </summary>
        private static Vector3 NearestOnCollider(Collider c, Vector3 o, Vector3 fwd)
        {
            try
            {
                Bounds b = c.bounds;
                float along = Mathf.Max(0f, Vector3.Dot(b.center - o, fwd));
                return b.ClosestPoint(o + fwd * along);
            }
            catch
            {
                return c.transform.position;
            }
        }

        /// <summary>
        /// Display name: a localised character or item name, then the hover name, then the object
        /// name without "(Clone)"; exceptions fall through to the object name.
        /// </summary>
        private static string NameOf(GameObject go)
        {
            if (go == null) return "?";
            try
            {
                Character ch = go.GetComponent<Character>();
                if (ch != null)
                    return Localization.instance != null ? Localization.instance.Localize(ch.m_name) : ch.m_name;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    return Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name;
                Hoverable hover = go.GetComponent<Hoverable>();
                if (hover != null)
                {
                    string name = hover.GetHoverName();
                    if (!string.IsNullOrEmpty(name)) return name;
                }
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.NameOf", e); }
            return go.name.Replace("(Clone)", "");
        }

        /// <summary>
        /// Turns a push charge into a grab once StartsTk allows it; creatures also need 1.6 s. Y
        /// collected during the push becomes the grab's bank before the push stops, and the scroll
        /// latch is kept for the wheel. If Grab refuses, the component is destroyed and the latch
        /// released.
        /// </summary>
        private bool TryStartTk(Player p)
        {
            LockCand866(p);
            UruzPushRules.TkKind kind = _tkKind866;
            if (!UruzPushRules.StartsTk(_tkCand != null, _pushT)) return false;
            if (kind == UruzPushRules.TkKind.Creature && _pushT < 1.6f) return false;
            GameObject target = _tkCand;
            float bank = MagiaEnergyUruzCost.On ? _pushY : 0f;
            _pushY = 0f;
            StopPush(true);
            // An existing UruzTkHeld on the target is reused; otherwise one is added.
            UruzTkHeld held = target.GetComponent<UruzTkHeld>() ?? target.AddComponent<UruzTkHeld>();
            if (!held.Grab(p, kind == UruzPushRules.TkKind.Creature))
            {
                Destroy(held);
                MagiaScrollLatch.Set("Uruz", false);
                return false;
            }
            _tk = held;
            _tkT = 0f;
            _tkBank = bank;
            _tkShort = 0f;
            _tkEitrAcc = 0f;
            _tkCand = null;
            TkGrabs++;
            MagiaGameFx.Once("uruz.tk.chwyt", 0.3f, TkGrabSfx, held.Center, 3f, 1f);
            // Starting hold distance comes from the distance between chest height (1.3 m) and the
            // object's centre.
            _tkDist = UruzPushRules.TkStartDist(Vector3.Distance(p.transform.position + Vector3.up * 1.3f, held.Center));
            MagiaScrollLatch.Set("Uruz", true);
            MagiaLog.Throttled("uruz.tk", "Uruz (0.40.614): telekineza – chwyt " + NameOf(held.gameObject)
                + ", masa " + held.Mass.ToString("0", CultureInfo.InvariantCulture)
                + ", pobór " + UruzPushRules.TkRateNow(held.Mass).ToString("0.#", CultureInfo.InvariantCulture) + " Y/s", 2f, LogLevel.Info);
            return true;
        }

        /// <summary>
        /// Returns true while telekinesis owns the frame. If the held object is gone, cleanup runs
        /// and the frame is still consumed. Each frame it moves the target point, handles drop,
        /// throw and timeout, and pays for the hold.
        /// </summary>
        private bool TickTk(Player p, bool lmb, bool throwPressedIgnored)
        {
            if (_tk == null || !_tk.Alive)
            {
                bool wasActive = _tk != null || _tkThrowCharging || _tkBank > 0f;
                if (wasActive) EndTelekinesis();
                return wasActive;
            }
            Camera cam = Utils.GetMainCamera();
            if (cam == null)
            {
                EndTelekinesis();
                return true;
            }
            _tkT += Time.deltaTime;
            // The wheel moves the hold distance, which stays between 2 m and 20 m.
            _tkDist = UruzPushRules.TkDistAfter(_tkDist, MagiaScrollLatch.Take());
            _tkDist = UruzPushRules.HoldDistClamp(_tkDist, 2f, 20f);
            Vector3 chest = p.transform.position + Vector3.up * 1.3f;
            Vector3 look = cam.transform.forward;
            if (look.sqrMagnitude < 0.0001f) look = p.transform.forward;
            look.Normalize();
            Vector3 camPos = cam.transform.position;
            Vector3 rel = camPos - chest;
            // RayT finds how far along the camera ray the point lies at _tkDist from the chest;
            // without one, the point is placed straight ahead of the chest. The result is pulled
            // back to 20 m from the player.
            float along = UruzTkAimRules866.RayT(Vector3.Dot(look, rel), rel.sqrMagnitude, _tkDist);
            Vector3 target = along > 0f ? camPos + look * along : chest + look * _tkDist;
            if (Vector3.Distance(p.transform.position, target) > 20f)
                target = p.transform.position + (target - p.transform.position).normalized * 20f;
            _tk.Target = target;
            bool rmb = false;
            try { rmb = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock") || Input.GetMouseButton(1); }
            catch (Exception e)
            {
                MagiaLog.Site("TickTk.ppm", e);
                rmb = Input.GetMouseButton(1);
            }
            // Releasing LMB drops the object, and this check comes before the throw, so a throw
            // needs LMB still held when RMB is released.
            if (!lmb)
            {
                DropTk(p, false, null);
                return true;
            }
            // Pressing RMB starts throw charging with 0 s; hold time builds from the next frame,
            // and releasing RMB throws along the camera's forward.
            if (rmb)
            {
                if (!_tkThrowCharging)
                {
                    _tkThrowCharging = true;
                    _tkThrowHold = 0f;
                }
                else
                {
                    _tkThrowHold += Time.deltaTime;
                }
            }
            else if (_tkThrowCharging)
            {
                float hold = _tkThrowHold;
                _tkThrowCharging = false;
                _tkThrowHold = 0f;
                DropTk(p, true, cam.transform.forward, hold);
                return true;
            }
            // A hold ends on its own after 30 s.
            if (_tkT >= 30f)
            {
                DropTk(p, false, null);
                Msg("Telekineza: koniec sił (30 s)");
                return true;
            }
            // Drain depends on mass. Flow mode takes from the bank first, then asks the flow for
            // the rest. Being under half of the need starts a shortage timer, and more than 0.6 s
            // of shortage in a row drops the object.
            float rate = UruzPushRules.TkRateNow(_tk.Mass);
            float need = rate * Time.deltaTime;
            if (MagiaEnergyUruzCost.On)
            {
                float fromBank = Mathf.Min(_tkBank, need);
                _tkBank -= fromBank;
                float granted = need - fromBank > 0f ? MagiaEnergyUruzCost.TkGrant(need - fromBank) : 0f;
                _tkShort = fromBank + granted < need * 0.5f ? _tkShort + Time.deltaTime : 0f;
                if (_tkShort > 0.6f)
                {
                    DropTk(p, false, null);
                    Msg("Telekineza: brak przepływu – upuszczone");
                    return true;
                }
            }
            else
            {
                // Time mode adds up the drain and pays in chunks of at least 0.5 eitr. Example: 2
                // per second pays about every 0.25 s. If a chunk cannot be afforded, the object is
                // dropped.
                _tkEitrAcc += need;
                if (_tkEitrAcc >= 0.5f)
                {
                    float due = _tkEitrAcc;
                    _tkEitrAcc = 0f;
                    if (MagiaEnergy.Peek(p) < due * EitrRate)
                    {
                        DropTk(p, false, null);
                        Msg("Telekineza: brak eitru – upuszczone");
                        return true;
                    }
                    MagiaEnergy.Pay(p, due, EnergyUse.Cast);
                    MagiaRuneStats.AddEitr(MagiaRuneId.Uruz, due);
                }
            }
            if (_tkThrowCharging)
            {
                // While the throw charges, the landing point is predicted for the current range
                // and pitch from 1.3 m height and marked at speed × cos(pitch) × flight time along
                // the flat aim.
                float sat = UruzPushRules.TkThrowSat816(_tkThrowHold);
                _ui.SetLabel(sat, "Telekineza: " + UruzPushRules.TkThrowHud816(_tkThrowHold),
                    "puść PPM – rzuć · puść LPM – upuść · kółko – dalej / bliżej", capped: false);
                try
                {
                    Vector3 aim = cam.transform.forward;
                    float pitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f));
                    float gravity = Mathf.Abs(Physics.gravity.y);
                    float speed = UruzPushRules.TkThrowSpeedForRange(UruzPushRules.TkThrowRange816(_tkThrowHold), pitch, 1.3f, gravity);
                    float land = UruzPushRules.TkThrowLandTime(speed, pitch, 1.3f, gravity);
                    if (land > 0.05f)
                    {
                        Vector3 flat = aim;
                        flat.y = 0f;
                        if (flat.sqrMagnitude < 0.0001f) flat = p.transform.forward;
                        flat.Normalize();
                        Vector3 mark = p.transform.position + Vector3.up * 0.05f + flat * (speed * Mathf.Cos(pitch) * land);
                        MagiaGameFx.Once("uruz.tk.cel", 0.15f, TkThrowFxTiny, mark, 0.4f, 0.25f);
                    }
                }
                catch (Exception e) { MagiaLog.Site("TickTk.landMark", e); }
            }
            else
            {
                // Otherwise the ring drains over the 30 s limit and shows distance, drain rate and
                // whole seconds left.
                _ui.SetLabel(1f - _tkT / 30f,
                    "Telekineza: " + NameOf(_tk.gameObject) + "  •  " + _tkDist.ToString("0") + " m  •  " + rate.ToString("0.#")
                        + (MagiaEnergyUruzCost.On ? " Y/s" : " eitru/s") + "  •  " + Mathf.CeilToInt(30f - _tkT) + " s",
                    "kółko myszy – dalej / bliżej · puść LPM – upuść · przytrzymaj PPM – nasycenie rzutu", capped: false);
            }
            return true;
        }

        /// <summary>
        /// With an object held, DropTk does all the cleanup; otherwise only the candidate, throw
        /// state, latch, grant and bank are reset and the ring cancelled.
        /// </summary>
        private void EndTelekinesis()
        {
            if (_tk != null)
            {
                DropTk(Player.m_localPlayer, false, null);
                return;
            }
            _tkCand = null;
            _tkThrowCharging = false;
            _tkThrowHold = 0f;
            MagiaScrollLatch.Set("Uruz", false);
            MagiaEnergyUruzCost.TkRelease();
            _tkBank = 0f;
            try { _ui.Cancel(); }
            catch (Exception e) { MagiaLog.Site("EndTelekinesis.ui", e); }
        }

        /// <summary>
        /// State is cleared and the grant released before the object is touched, so TkActive is
        /// already false for anything that runs during Throw or Drop. A throw needs a direction;
        /// the range, saturation and damage multiplier come from the RMB hold time.
        /// </summary>
        private void DropTk(Player p, bool hurl, Vector3? dir, float throwHoldSec = 0f)
        {
            UruzTkHeld held = _tk;
            _tk = null;
            _tkCand = null;
            _tkThrowCharging = false;
            _tkThrowHold = 0f;
            MagiaScrollLatch.Set("Uruz", false);
            MagiaEnergyUruzCost.TkRelease();
            _tkBank = 0f;
            if (held == null) return;
            if (hurl && dir.HasValue)
            {
                float range = UruzPushRules.TkThrowRange816(throwHoldSec);
                float sat = UruzPushRules.TkThrowSat816(throwHoldSec);
                // A zero direction falls back to world forward so the throw speed never becomes
                // NaN.
                Vector3 d = dir.Value.sqrMagnitude > 0.0001f ? dir.Value.normalized : Vector3.forward;
                float pitch = Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f));
                float height = 1.3f;
                float gravity = Mathf.Abs(Physics.gravity.y);
                float speed = UruzPushRules.TkThrowSpeedForRange(range, pitch, height, gravity);
                // Impact damage comes from the object's mass, scaled by how long RMB was held.
                float dmg = UruzPushRules.TkImpact(held.Mass) * UruzPushRules.TkThrowDmgMul816(throwHoldSec);
                held.Throw(p, d * speed, dmg);
                TkThrows++;
                UruzEffects.BeginTkThrowEffort();
                MagiaGameFx.Once("uruz.tk.swist", 0.2f, TkWhoosh608, held.Center, 2f, 1f);
                MagiaGameFx.Once("uruz.tk.rzut", 0.2f, TkThrowFxTiny, held.Center, 0.6f, 0.35f);
                _ui.Cast();
                Msg("Telekineza: rzut " + range.ToString("0") + " m (" + dmg.ToString("0") + " obrażeń; nasycenie " + Mathf.RoundToInt(sat * 100f) + "%)");
                return;
            }
            held.Drop();
            TkDrops++;
            _ui.Cancel();
        }

        /// <summary>
        /// The one ring shared by every action; which action last called Begin and SetLabel decides
        /// what it shows.
        /// </summary>
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        /// <summary>
        /// True for the Q burst around the player, false for an aimed LMB push.
        /// </summary>
        private bool _ring;
        /// <summary>
        /// Q state from the previous TickPush, used to spot the press frame.
        /// </summary>
        private bool _prevQ;
        /// <summary>
        /// Object the push charge would grab; cleared on every stop, cancel and drop.
        /// </summary>
        private GameObject _tkCand;
        private UruzTkHeld _tk;
        /// <summary>
        /// Seconds held (towards the 30 s limit), Y banked from the push charge, and seconds of
        /// flow shortage in a row.
        /// </summary>
        private float _tkT, _tkBank, _tkShort;
        /// <summary>
        /// Eitr drained in time mode that has not been paid yet.
        /// </summary>
        private float _tkEitrAcc;
        private bool _tkThrowCharging;
        private float _tkThrowHold;        // sekundy trzymania PPM – nasycenie rzutu
        /// <summary>
        /// Starts at the 2 m minimum; TryStartTk sets it on each grab.
        /// </summary>
        private float _tkDist = 2f;
        internal static int TkGrabs;
        internal static int TkThrows, TkDrops, TkImpacts;
    }
}
