/*
 * Runs the local player's Eihwaz rune controls each frame while the rune item is held in a hand or
 * in a hidden book slot. Update calls Tick, which sends input down one of four paths. Holding
 * attack past 0.25 s charges a timed buff that is cast on release, and a shorter tap dashes.
 * Holding block for 1.5 s ends the player's own buff, and holding E for 0.6 s starts the "Zwinny
 * krok" step, paid either from cast flow (Y) or from Eitr. The fields carry each path's state
 * across frames, and a watchdog ends a step whose per-frame driver stops calling it.
 */
using System;
using UnityEngine;

namespace RuneOfEihwaz
{
    /// <summary>
    /// Keeps all per-player state in instance fields, so only the local player's input is ever
    /// read; remote players are never handled here.
    /// </summary>
    internal class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Message shown when the buff is already at its cap, both when charging starts and again
        /// on release.
        /// </summary>
        internal const string FullText = "Pełne – nic nie dodasz";
        /// <summary>
        /// One radial widget shared by the cast charge bar and the dismiss-hold progress; the two
        /// never run at once because TickDismissHold returns early while charging.
        /// </summary>
        readonly RadialChargeUI _ui = new RadialChargeUI();
        /// <summary>
        /// Cast-flow amount gathered for the current charge; it is reset at charge start and in
        /// StopCharging, and handed back through MagiaCastFlow.Cancel only when block cancels the
        /// charge.
        /// </summary>
        float _castE;
        /// <summary>
        /// Last seen MagiaBookCastGate.Epoch; any change seen in Tick aborts a charge in progress.
        /// </summary>
        int _bookCancelEpoch;
        bool _charging;
        /// <summary>
        /// Attack-held state from the previous frame, used to detect the press edge in justPressed.
        /// </summary>
        bool _prevHeld;
        bool _capped;
        /// <summary>
        /// Charge fraction from 0 to 1, already clamped by affordability and cap room in
        /// AdvanceCharge.
        /// </summary>
        float _charge;
        /// <summary>
        /// Level captured when charging starts; TryCast uses it even if the equipped item's quality
        /// changes mid-charge.
        /// </summary>
        int _chargeLevel;
        /// <summary>
        /// Absolute Time.time until which new charges are refused; set only after a successful Eitr
        /// or flow cast.
        /// </summary>
        float _cooldownUntil;
        /// <summary>
        /// Latched once the current E hold has been decided (handed to another target, or past 0.6
        /// s) so later frames of the same hold don't restart it.
        /// </summary>
        bool _eDone;
        bool _lmbPending;
        /// <summary>
        /// Time of the attack press, used to tell a 0.25 s hold from a tap.
        /// </summary>
        float _lmbPendAt;
        /// <summary>
        /// _ecOn marks an active step setup; _ecY is the flow gathered toward EntryY; _ecFrame is
        /// the last frame LightFlowStep ran; _ecPaid marks the duration phase, whose start time is
        /// _ecDurSince (-1 when unset).
        /// </summary>
        bool _ecOn;
        float _ecY;
        int _ecFrame;
        bool _ecPaid;
        float _ecDurSince;

        /// <summary>
        /// Pre-flight at charge start, priced at zero charge: refuses when the cap is full, the
        /// cooldown is running, or Eitr can't cover the base cost. The 0.05 tolerance means 0.96
        /// Eitr against a need of 1.0 still passes.
        /// </summary>
        private bool CheckCanCast(Player p, int level)
        {
            EnduranceEffects.CapInfo(p, level, out var had, out _, out var cap, out _);
            if (MagiaRuniczna.MagiaAddRules.IsFull(had, cap)) { Msg(FullText); return false; }
            if (Time.time < _cooldownUntil) { Msg($"Odnowienie {_cooldownUntil - Time.time:0.0} s"); return false; }
            float need = RuneOfEihwazPlugin.EitrCostFor(level, 0f) * EitrRate;
            // With Eihwaz flow on, the cost is gathered as flow while charging, so no Eitr is
            // required up front.
            if (MagiaRuniczna.MagiaCastFlow.EihwazOn) need = 0f;
            if (MagiaRuniczna.MagiaEnergy.Peek(p) < need - 0.05f) { Msg("Za mało Eitru"); return false; }
            return true;
        }

        /// <summary>
        /// Casts on release with the snapshot charge, re-validating cap, affordability and flow. On
        /// success it pays, applies the buff, checks that it landed, and starts the cooldown; any
        /// failure returns false and leaves the cooldown untouched.
        /// </summary>
        private bool TryCast(Player p, float charge)
        {
            // Orange-book path only takes over if it can actually fire (never steal the rune cooldown otherwise).
            if (MagiaRuniczna.MagiaObjSpell.TryLay(MagiaRuniczna.MagiaRuneId.Eihwaz))
            {
                MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Eihwaz);
                return true;
            }
            // Uses the level fixed at charge start rather than re-reading the item.
            int level = _chargeLevel;
            EnduranceEffects.CapInfo(p, level, out var had, out _, out var cap, out var room);
            if (MagiaRuniczna.MagiaAddRules.IsFull(had, cap)) { Msg(FullText); return false; }
            float afford = AffordableCharge(p, level);
            if (afford < 0f) { Msg("Za mało Eitru"); return false; }
            float click = RuneOfEihwazPlugin.DurationClickFor(level);
            float max = RuneOfEihwazPlugin.DurationMaxFor(level);
            // Charge becomes the smallest of what was charged, what Eitr affords, and what the
            // remaining cap room can use. For example, 0.9 charged with 0.6 affordable and a room
            // limit of 0.7 casts at 0.6.
            charge = Mathf.Min(charge, afford, MagiaRuniczna.MagiaAddRules.ChargeLimit(click, max, room));
            if (MagiaRuniczna.MagiaCastFlow.EihwazOn)
            {
                // Shrinks the charge to what the gathered _castE can pay for at this level and
                // room; a negative result means even the smallest charge is not covered.
                charge = MagiaRuniczna.CastFlowRules.PartialCharge(_castE, charge, cc => RuneOfEihwazPlugin.EitrCostFor(level, MagiaRuniczna.MagiaAddRules.UsedCharge(click, max, cc, room)), 1f);
                if (charge < 0f) { Msg("Za mało przepływu"); return false; }
            }
            // Converts the charge into the portion the cap room actually accepts; cost and
            // duration are both priced from this value.
            float used = MagiaRuniczna.MagiaAddRules.UsedCharge(click, max, charge, room);
            float cost = RuneOfEihwazPlugin.EitrCostFor(level, used);
            // In flow mode, a shortfall of gathered flow only logs a diagnostic and fails without
            // showing the player a message.
            if (MagiaRuniczna.MagiaCastFlow.EihwazOn && !MagiaRuniczna.CastFlowRules.Enough(_castE, cost))
            {
                MagiaRuniczna.MagiaDiag.Info("rzut.Eihwaz", "Eihwaz: wzmocnienie nie powstało, zebrano " + _castE.ToString("0.##") + " z " + cost.ToString("0.##") + " Y");
                return false;
            }
            // Flow already covered the cost, so no Eitr is taken.
            if (MagiaRuniczna.MagiaCastFlow.EihwazOn) cost = 0f;
            float realNeed = cost * EitrRate;
            // Eitr is checked again after clamping because the final cost can differ from the
            // pre-flight estimate.
            if (MagiaRuniczna.MagiaEnergy.Peek(p) < realNeed - 0.05f) { Msg("Za mało Eitru"); return false; }
            float dur = RuneOfEihwazPlugin.DurationFor(level, used);
            // Passes the cap-adjusted charge to ApplyOrRefresh so the buff matches what was paid
            // for.
            charge = used;
            if (cost > 0f) MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
            MagiaRuniczna.MagiaLog.Once(RuneOfEihwazPlugin.Log, "eihwaz.diag.eitr", $"Eihwaz diag: eitr spent cost={cost:0.#} needRate={realNeed:0.#} dur={dur:0.#}", BepInEx.Logging.LogLevel.Info);
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Eihwaz);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Eihwaz, cost);
            _lastBuffLevel = level;
            // Returns the buff's total seconds after applying; the message below subtracts the
            // earlier had value from it.
            float after = EnduranceEffects.ApplyOrRefresh(p, level, dur, charge);
            // Confirms the status effect is present and re-applies it once if not; an exception
            // here is only logged, so the cast still counts as done.
            try
            {
                var se = p.GetSEMan();
                bool haveSE = se != null && se.GetStatusEffect(EnduranceEffects.BuffHash) != null;
                MagiaRuniczna.MagiaLog.Once(RuneOfEihwazPlugin.Log, "eihwaz.diag.se", $"Eihwaz diag: SE applied hash={EnduranceEffects.BuffHash} present={haveSE}", BepInEx.Logging.LogLevel.Info);
                if (se != null && !haveSE)
                {
                    RuneOfEihwazPlugin.Log.LogWarning("Eihwaz: SE brak po Apply — ponawiam AddStatusEffect");
                    after = EnduranceEffects.ApplyOrRefresh(p, level, dur, charge);
                    haveSE = se.GetStatusEffect(EnduranceEffects.BuffHash) != null;
                    MagiaRuniczna.MagiaLog.Once(RuneOfEihwazPlugin.Log, "eihwaz.diag.seRetry", $"Eihwaz diag: SE retry present={haveSE}", BepInEx.Logging.LogLevel.Info);
                }
            }
            catch (Exception e)
            {
                RuneOfEihwazPlugin.Log.LogWarning("Eihwaz verify: " + e.Message);
            }
            // The cooldown starts only here, never on the book path at the top of this method.
            _cooldownUntil = Time.time + RuneOfEihwazPlugin.CooldownFor(level);
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, p.transform.position, 0.7f, 25f, 1f); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.TryCast#1", e); }
            // For example, had 10 s and after 40 s shows "+30"; it is clamped at 0 if refreshing
            // lowered the total.
            Msg($"Eihwaz +{Mathf.Max(0f, after - had):0.#} s, razem {after:0.#} s");
            return true;
        }

        /// <summary>
        /// Leaves the cast without casting; it is a no-op unless charging. It calls Release but not
        /// MagiaCastFlow.Cancel on _castE, unlike the block path in Tick.
        /// </summary>
        private void StopCharging()
        {
            if (!_charging) return;
            _charging = false;
            _castE = 0f;
            MagiaRuniczna.MagiaCastFlow.Release("Eihwaz");
            _ui.Cancel();
        }

        /// <summary>
        /// Unscaled Eitr price of a charge after the cap-room adjustment; AdvanceCastFlow uses it
        /// as the flow target.
        /// </summary>
        private static float PayCost(Player p, int level, float charge)
        {
            EnduranceEffects.CapInfo(p, level, out _, out _, out _, out float room);
            float used = MagiaRuniczna.MagiaAddRules.UsedCharge(RuneOfEihwazPlugin.DurationClickFor(level), RuneOfEihwazPlugin.DurationMaxFor(level), charge, room);
            return RuneOfEihwazPlugin.EitrCostFor(level, used);
        }

        /// <summary>
        /// The share of _charge that the gathered _castE already pays for, with 0 in place of a
        /// negative result.
        /// </summary>
        float EffectiveCharge(Player p)
        {
            EnduranceEffects.CapInfo(p, _chargeLevel, out _, out _, out _, out float room);
            float click = RuneOfEihwazPlugin.DurationClickFor(_chargeLevel);
            float max = RuneOfEihwazPlugin.DurationMaxFor(_chargeLevel);
            float e = MagiaRuniczna.CastFlowRules.PartialCharge(_castE, _charge, cc => RuneOfEihwazPlugin.EitrCostFor(_chargeLevel, MagiaRuniczna.MagiaAddRules.UsedCharge(click, max, cc, room)), 1f);
            return e < 0f ? 0f : e;
        }

        /// <summary>
        /// Each charging frame, asks the flow system for more toward the current cost and adds it
        /// to _castE; PayProgress feeds the bar's payment indicator.
        /// </summary>
        void AdvanceCastFlow(Player p)
        {
            if (!MagiaRuniczna.MagiaCastFlow.EihwazOn) return;
            // The target is recomputed every frame because _charge keeps rising, so the required
            // flow grows while charging.
            float cost = PayCost(p, _chargeLevel, _charge);
            float got = MagiaRuniczna.MagiaCastFlow.Grant("Eihwaz", _castE, cost);
            if (got > 0f) _castE = MagiaRuniczna.CastFlowRules.Add(_castE, got);
            _ui.PayProgress = MagiaRuniczna.CastFlowRules.Progress(_castE, cost);
            _ui.PayY = true;
        }

        /// <summary>
        /// The Eitr multiplier, clamped so a negative rate behaves like zero.
        /// </summary>
        private static float EitrRate => Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate());

        private static float RealCost(int level, float charge)
        {
            return RuneOfEihwazPlugin.EitrCostFor(level, charge) * EitrRate;
        }

        /// <summary>
        /// The highest charge fraction Eitr allows. It returns 1 when flow pays or the rate is
        /// zero, and a negative value means the base cost itself is unaffordable, as tested in
        /// TryCast.
        /// </summary>
        private static float AffordableCharge(Player p, int level)
        {
            if (MagiaRuniczna.MagiaCastFlow.EihwazOn) return 1f;
            if (EitrRate <= 0f) return 1f;
            return MagiaRuniczna.MagiaEnergy.Afford(p, RuneOfEihwazPlugin.EitrBaseFor(level), RuneOfEihwazPlugin.EitrChargeFor(level));
        }

        /// <summary>
        /// Seconds the buff would actually gain for a charge, limited by the existing duration and
        /// cap; used only for the bar preview.
        /// </summary>
        private static float AddedSeconds(Player p, int level, float charge)
        {
            EnduranceEffects.CapInfo(p, level, out var had, out _, out var per, out _);
            return MagiaRuniczna.MagiaAddRules.Added(had, RuneOfEihwazPlugin.DurationFor(level, charge), per);
        }

        /// <summary>
        /// Raises _charge by deltaTime / ChargeTime, with ChargeTime floored at 0.1 s. With a 2 s
        /// charge time at 60 fps, each frame adds about 0.0083 and the bar is full after 2 s,
        /// unless affordability or cap room stop it lower.
        /// </summary>
        private void AdvanceCharge(Player p)
        {
            float t = Mathf.Max(0.1f, RuneOfEihwazPlugin.ChargeTime.Value);
            float target = Mathf.Min(1f, _charge + Time.deltaTime / t);
            float afford = AffordableCharge(p, _chargeLevel);
            if (afford < 0f) afford = 0f;
            float space;
            { EnduranceEffects.CapInfo(p, _chargeLevel, out _, out _, out _, out space); }
            afford = Mathf.Min(afford, MagiaRuniczna.MagiaAddRules.ChargeLimit(RuneOfEihwazPlugin.DurationClickFor(_chargeLevel), RuneOfEihwazPlugin.DurationMaxFor(_chargeLevel), space));
            // _capped flags that the bar stopped below its natural target so the UI can show it.
            _capped = target > afford + 0.0001f;
            _charge = Mathf.Min(target, afford);
        }

        AudioSource _hum;

        /// <summary>
        /// Plays a looping hum while charging. Volume eases at 2.5 per second toward 0.28 ×
        /// RuneSounds.Volume scaled by 0.55 to 1.0 of charge, and pitch goes from 0.85 to 1.4.
        /// </summary>
        void UpdateChargeHum()
        {
            float want = _charging ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * _charge) : 0f;
            if (_hum == null)
            {
                // The AudioSource is added to this object lazily on the first call and reused
                // afterwards; its clip is loaded the first time charging plays.
                _hum = gameObject.AddComponent<AudioSource>();
                _hum.loop = true;
                _hum.playOnAwake = false;
                _hum.spatialBlend = 0f;
                _hum.volume = 0f;
            }
            try
            {
                if (_charging && _hum.clip == null) _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                if (_charging && !_hum.isPlaying && _hum.clip != null) _hum.Play();
                if (!_charging && _hum.isPlaying) _hum.Stop();
                _hum.volume = Mathf.MoveTowards(_hum.volume, want, Time.deltaTime * 2.5f);
                _hum.pitch = 0.85f + 0.55f * Mathf.Clamp01(_charge);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateChargeHum#1", e); }
        }

        /// <summary>
        /// True if the rune sits in either hand or either hidden book slot.
        /// </summary>
        public static bool IsRuneEquipped(Player p)
        {
            return GetEquippedRune(p) != null;
        }

        /// <summary>
        /// Tick runs before LightFlowWatchdog so that a frame which stepped the light flow has
        /// already refreshed _ecFrame. Any exception is logged once and the frame carries on.
        /// </summary>
        void Update()
        {
            try
            {
                Tick();
                LightFlowWatchdog();
                UpdateChargeHum();
                _ui.Tick();
                var lp = Player.m_localPlayer;
                if (lp != null) EnduranceEffects.Tick(lp);
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Once(RuneOfEihwazPlugin.Log, "eihwaz.caster", "Błąd Eihwaz: " + e, BepInEx.Logging.LogLevel.Error);
            }
        }

        private static bool PlayerTakesInput(Player p) { return MagiaRuniczna.MagiaCasterKit.TakesInput(p); }

        /// <summary>
        /// Returns true when the E hold is used here. On the first held frame it checks whether E
        /// belongs to something else (a hover object, a pour, an aimed circle, or a refusal from
        /// SelfMayUseE). If so the hold is latched and ignored; otherwise it is claimed for Eihwaz
        /// when the book is in hand.
        /// </summary>
        private bool TickLongE(Player p)
        {
            bool e = false;
            try { e = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") || Input.GetKey(KeyCode.E); } catch (Exception e2) { MagiaRuniczna.MagiaLog.Site("RuneOfEihwaz/RuneCaster.TickLongE#1", e2); }
            // Letting go of E while a step is set up ends it: it is applied if paid, otherwise the
            // gathered flow is handed back.
            if (!e && _ecOn) LightFlowRelease(p);
            if (!e)
            {
                _eSince = -1f;
                _eDone = false;
                return false;
            }
            if (_eSince < 0f)
            {
                _eSince = Time.time;
                bool hoverObj = false;
                try
                {
                    MagiaRuniczna.RuneCircleCore.CircleKind kind; int kindSlot; Vector3 aim;
                    hoverObj = p.GetHoverObject() != null || MagiaRuniczna.MagiaCirclePour.WouldConsumeUse(p)
                        || MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out kind, out kindSlot, out aim);
                }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfEihwaz/RuneCaster.TickLongE#2", ex); }
                try { hoverObj = hoverObj || !MagiaRuniczna.MagiaUseTarget.SelfMayUseE(p, "Eihwaz"); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfEihwaz/RuneCaster.TickLongE#2b", ex); }
                _eDone = hoverObj;
                if (!hoverObj && MagiaRuniczna.MagiaBookAccess.InHandForInput(p)) MagiaRuniczna.MagiaUseTarget.Claim(p, "Eihwaz");
            }
            // After the step has begun, each further held frame drives it.
            if (_eDone && _ecOn) return LightFlowStep(p);
            if (_eDone) return false;
            // Under 0.6 s, only the hold progress is shown, and only with the book in hand.
            if (Time.time - _eSince < 0.6f)
            {
                if (MagiaRuniczna.MagiaBookAccess.InHandForInput(p))
                    MagiaRuniczna.MagiaEHold.Show(Time.time - _eSince, "Zwinny krok", 0.6f);
                return false;
            }
            // Latching here means the step begins just once per hold.
            _eDone = true;
            if (!MagiaRuniczna.MagiaBookAccess.InHandForInput(p)) return false;
            // The global LMB flow switch decides whether the step is paid from gathered flow or
            // from Eitr.
            if (LightFlowOn) return LightFlowBegin(p);
            return LightEitrBegin(p);
        }

        /// <summary>
        /// Checks the right hand, left hand, hidden right and hidden left, in that order, and
        /// returns the first match.
        /// </summary>
        internal static ItemDrop.ItemData GetEquippedRune(Player p)
        {
            if (p == null) return null;
            if (RuneOfEihwazPlugin.IsRune(p.RightItem)) return p.RightItem;
            if (RuneOfEihwazPlugin.IsRune(p.LeftItem)) return p.LeftItem;
            var hr = MagiaRuniczna.MagiaBookAccess.HiddenRight(p);
            if (RuneOfEihwazPlugin.IsRune(hr)) return hr;
            var hl = MagiaRuniczna.MagiaBookAccess.HiddenLeft(p);
            if (RuneOfEihwazPlugin.IsRune(hl)) return hl;
            return null;
        }

        /// <summary>
        /// Per-frame input router. Aborts for book-epoch changes, an unequipped rune or blocked
        /// input; otherwise handles charging, then dismiss hold, then long E, then the attack
        /// tap/hold split.
        /// </summary>
        void Tick()
        {
            if (Player.m_localPlayer == null) return;
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                // If StopCharging throws, _charging is still forced off so no stale charge
                // remains.
                try { StopCharging(); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L149", e); try { if (_charging) _charging = false; } catch (Exception e2) { MagiaRuniczna.MagiaLog.Site("RuneOfEihwaz/RuneCaster.Tick#1", e2); } }
            }
            var p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) { StopCharging(); _prevHeld = false; return; }
            var eq = GetEquippedRune(p);
            if (eq == null)
            {
                MagiaRuniczna.MagiaLog.Once(RuneOfEihwazPlugin.Log, "eihwaz.diag.notEquipped", $"Eihwaz diag: Update OK, ale IsRune=false (Right/Left). GetCurrentWeapon={p.GetCurrentWeapon()?.m_shared?.m_name ?? "null"} Right={p.RightItem?.m_shared?.m_name ?? "null"}", BepInEx.Logging.LogLevel.Info);
                // Dropping the rune cancels a dismiss hold already in progress along with its UI.
                if (_dispelHold > 0f) _ui.Cancel();
                _dispelHold = 0f;
                _dispelLatch = false;
                StopCharging();
                _prevHeld = false;
                return;
            }
            MagiaRuniczna.MagiaLog.Once(RuneOfEihwazPlugin.Log, "eihwaz.diag.equipped", $"Eihwaz diag: equipped OK name={eq.m_shared?.m_name ?? "?"} q={eq.m_quality} type={(eq.m_shared != null ? eq.m_shared.m_itemType.ToString() : "?")}", BepInEx.Logging.LogLevel.Info);
            float max = eq.GetMaxDurability();
            // Keeps the rune item at full durability every frame.
            if (eq.m_durability < max) eq.m_durability = max;

            // Menus, build mode, death and the radial menu cancel the charge and reset edge
            // detection, so a held button doesn't count as a fresh press afterwards.
            if (!(PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial()))
            {
                StopCharging();
                _prevHeld = false;
                return;
            }

            var altKey = RuneOfEihwazPlugin.AltKey.Value;
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                         || Input.GetMouseButton(0) || (altKey != KeyCode.None && ZInput.GetKey(altKey, false));
            bool justPressed = held && !_prevHeld;
            _prevHeld = held;
            bool blockPressed = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            // While charging, every frame ends in this block: block cancels, release casts, and
            // holding advances the charge.
            if (_charging)
            {
                if (blockPressed)
                {
                    // Only this cancel returns gathered flow; StopCharging does not.
                    if (_castE > 0f) MagiaRuniczna.MagiaCastFlow.Cancel(_castE);
                    MagiaRuniczna.MagiaCastFlow.Release("Eihwaz");
                    _charging = false;
                    _ui.Cancel();
                    Msg("Anulowano");
                    return;
                }
                if (!held)
                {
                    // Snapshot taken before clearing _charging so TryCast receives the charge as
                    // it was at release.
                    float ch = _charge;
                    _charging = false;
                    MagiaRuniczna.MagiaCastFlow.Release("Eihwaz");
                    MagiaRuniczna.MagiaLog.Once(RuneOfEihwazPlugin.Log, "eihwaz.diag.release", $"Eihwaz diag: release charge={ch:0.00} L{_chargeLevel}", BepInEx.Logging.LogLevel.Info);
                    if (TryCast(p, ch)) _ui.Cast();
                    else _ui.Cancel();
                }
                else
                {
                    // AdvanceCharge runs first so the flow target in AdvanceCastFlow prices this
                    // frame's charge.
                    AdvanceCharge(p);
                    AdvanceCastFlow(p);
                    float effCharge = _charge;
                    if (MagiaRuniczna.MagiaCastFlow.EihwazOn)
                    {
                        // In flow mode the bar shows only the charge the gathered flow already
                        // covers, and it counts as capped when that is below _charge.
                        effCharge = EffectiveCharge(p);
                        _capped = effCharge < _charge - 0.0001f;
                    }
                    float added = AddedSeconds(p, _chargeLevel, effCharge);
                    _ui.SetChargeTimed(effCharge, added, RealCost(_chargeLevel, effCharge), _capped);
                }
                return;
            }

            // Dismiss hold is checked before E and attack so that holding block with an active
            // buff ends it.
            if (TickDismissHold(p, OwnBuffActive(p))) return;

            // E is ignored while an attack press is still undecided.
            if (!_lmbPending && TickLongE(p)) return;

            // For example, a press released at 0.2 s dashes, while one still held at 0.25 s starts
            // charging.
            if (justPressed)
            {
                _lmbPending = true;
                _lmbPendAt = Time.time;
            }
            else if (_lmbPending && !held)
            {
                _lmbPending = false;
                MagiaRuniczna.MagiaLmbExtras.Dash(p);
            }
            else if (_lmbPending && held && Time.time - _lmbPendAt >= 0.25f)
            {
                _lmbPending = false;
                MagiaRuniczna.MagiaLog.Once(RuneOfEihwazPlugin.Log, "eihwaz.diag.chargeStart", $"Eihwaz diag: charge start L{RuneOfEihwazPlugin.ClampLevel(eq.m_quality)}", BepInEx.Logging.LogLevel.Info);
                int lvl = RuneOfEihwazPlugin.ClampLevel(eq.m_quality);
                // A failed pre-check still clears the pending state, so a new charge needs a fresh
                // press.
                if (!CheckCanCast(p, lvl)) return;
                _charging = true;
                _charge = 0f;
                _castE = 0f;
                _ui.PayY = MagiaRuniczna.MagiaCastFlow.EihwazOn;
                _ui.PayProgress = -1f;
                _capped = false;
                _chargeLevel = lvl;
                // With the bar disabled, charging still runs; only the widget's Begin and its
                // first update are skipped.
                if (RuneOfEihwazPlugin.ShowChargeBar.Value)
                {
                    _ui.Begin();
                    _ui.SetChargeTimed(0f, AddedSeconds(p, lvl, 0f), RealCost(lvl, 0f), false);
                }
            }
        }

        /// <summary>
        /// Shows a top-left message; exceptions are logged rather than thrown.
        /// </summary>
        private static void Msg(string t)
        {
            try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, t); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.Msg#1", e); }
        }

        /// <summary>
        /// Seconds block has been held toward dismissal; _dispelLatch blocks a repeat until block
        /// is released.
        /// </summary>
        float _dispelHold;
        bool _dispelLatch;

        /// <summary>
        /// Returns true while a dismiss hold is in progress. It only counts when allowed (an own
        /// buff or step is active) and not latched, and it completes after 1.5 s, for example
        /// showing "0.5 s" left after 1.0 s.
        /// </summary>
        bool TickDismissHold(Player p, bool allowed)
        {
            if (_charging) return false;
            bool held = false;
            try { held = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock") || Input.GetMouseButton(1); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L251", e); held = Input.GetMouseButton(1); }

            if (!held)
            {
                if (_dispelHold > 0f) _ui.Cancel();
                _dispelHold = 0f;
                _dispelLatch = false;
                return false;
            }
            // With no buff to end, or right after one ended, any progress is dropped but the latch
            // stays until release.
            if (!allowed || _dispelLatch)
            {
                if (_dispelHold > 0f) _ui.Cancel();
                _dispelHold = 0f;
                return false;
            }
            // aiming at an actual circle object (or a conversion candidate): leave RMB alone and
            // don't latch, so dismissing resumes once you look back at empty sky.
            if (_dispelHold <= 0f && MagiaRuniczna.CircleAimHover.RmbBelongsToAimedObject()) return false;
            const float dispelNeed = 1.5f;
            if (_dispelHold <= 0f && !_ui.IsVisible) _ui.Begin();
            _dispelHold += Time.deltaTime;
            float left = Mathf.Max(0f, dispelNeed - _dispelHold);
            _ui.SetLabel(_dispelHold / dispelNeed,
                $"Kończenie Eihwaz  •  {left:0.0} s",
                "Przytrzymaj prawy przycisk, puść aby zostawić",
                false);
            MagiaRuniczna.MagiaHintHud.Clear("Eihwaz.dispel");
            MagiaRuniczna.MagiaHintHud.Tick();
            // Latching stops the next held frames from starting a second dismissal.
            if (_dispelHold >= dispelNeed)
            {
                _dispelHold = 0f;
                _dispelLatch = true;
                _ui.Cast();
                EndOwnBuffEarly(p);
            }
            return true;
        }

        /// <summary>
        /// True if the timed buff status effect is present or a Zwinny krok step is active; errors
        /// count as false.
        /// </summary>
        bool OwnBuffActive(Player p)
        {
            try
            {
                var se = p?.GetSEMan();
                return se != null && (se.HaveStatusEffect(EnduranceEffects.BuffHash) || MagiaRuniczna.MagiaEihwazLightStep.Active(p));
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L293", e); return false; }
        }

        /// <summary>
        /// Cancels the step first and then removes the buff, returning whether either one ended.
        /// </summary>
        bool EndOwnBuffEarly(Player p)
        {
            try
            {
                var se = p.GetSEMan();
                if (se == null) return false;
                bool lightEnded = MagiaRuniczna.MagiaEihwazLightStep.Cancel(p);
                if (!se.HaveStatusEffect(EnduranceEffects.BuffHash))
                {
                    if (lightEnded) Msg("Zwinny krok Eihwaz zakończony");
                    return lightEnded;
                }
                se.RemoveStatusEffect(EnduranceEffects.BuffHash, true);
                Msg("Eihwaz zakończone (krótkie zmęczenie)");
                return true;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L307", e); return false; }
        }

        // ---------- zwinny krok (Eihwaz) ----------
        int _lastBuffLevel = 1;
        /// <summary>
        /// -1 means E is not currently held.
        /// </summary>
        float _eSince = -1f;
        internal static bool LightFlowOn => MagiaRuniczna.MagiaCastFlow.LmbOn;

        /// <summary>
        /// Starts a flow-paid step unless one is running or charges can't be spent. When EntryY is
        /// zero or less there is nothing to gather, so the duration phase starts at once; both
        /// branches return true.
        /// </summary>
        bool LightFlowBegin(Player p)
        {
            var running = MagiaRuniczna.MagiaEihwazLightStep.Running(p);
            if (running != null)
            {
                Msg(MagiaRuniczna.EihwazLightStepRules.Running(running.GetRemaningTime()));
                return false;
            }
            if (!MagiaRuniczna.MagiaCharges.CanSpend("Eihwaz", out var chReason)) { if (chReason != null) Msg(chReason); return false; }
            _ecOn = true;
            _ecY = 0f;
            _ecFrame = Time.frameCount;
            _ecPaid = false;
            _ecDurSince = -1f;
            _ecEitr = false;
            if (MagiaRuniczna.MagiaEihwazLightStep.EntryY <= 0f)
            {
                LightDurBegin();
                return true;
            }
            return true;
        }

        bool _ecEitr;
        /// <summary>
        /// Starts an Eitr-paid step; the Eitr is paid in LightFlowApply, so the duration phase
        /// begins immediately.
        /// </summary>
        bool LightEitrBegin(Player p)
        {
            var running = MagiaRuniczna.MagiaEihwazLightStep.Running(p);
            if (running != null)
            {
                Msg(MagiaRuniczna.EihwazLightStepRules.Running(running.GetRemaningTime()));
                return false;
            }
            if (!MagiaRuniczna.MagiaCharges.CanSpend("Eihwaz", out var chReason)) { if (chReason != null) Msg(chReason); return false; }
            _ecOn = true;
            _ecY = 0f;
            _ecFrame = Time.frameCount;
            _ecEitr = true;
            LightDurBegin();
            return true;
        }

        /// <summary>
        /// Marks the step as paid and starts the 2.5 s duration charge.
        /// </summary>
        void LightDurBegin()
        {
            _ecPaid = true;
            _ecDurSince = Time.time;
        }

        /// <summary>
        /// Maps how long the duration phase has run, out of 2.5 s, to a duration between Seconds
        /// and MaxSeconds. Before payment the charge is 0, which gives the base value.
        /// </summary>
        float LightDurNow()
        {
            float c = _ecPaid && _ecDurSince > 0f ? MagiaRuniczna.EihwazLightStepRules.Charge01(Time.time - _ecDurSince, 2.5f) : 0f;
            return MagiaRuniczna.EihwazLightStepRules.Duration(c, MagiaRuniczna.MagiaEihwazLightStep.Seconds, MagiaRuniczna.MagiaEihwazLightStep.MaxSeconds);
        }

        /// <summary>
        /// Per-held-frame driver, which also refreshes _ecFrame for the watchdog. Losing the book,
        /// dying or a null player scatters and ends the step.
        /// </summary>
        bool LightFlowStep(Player p)
        {
            if (!_ecOn) return false;
            _ecFrame = Time.frameCount;
            if (p == null || p.IsDead() || !MagiaRuniczna.MagiaBookAccess.InHandForInput(p)) { LightFlowEnd(true); return false; }

            // Flow entry phase: gather Y toward EntryY and move to the duration phase once
            // Complete reports it is met.
            if (!_ecPaid && !_ecEitr)
            {
                float entry = MagiaRuniczna.MagiaEihwazLightStep.EntryY;
                float got = MagiaRuniczna.MagiaCastFlow.Grant("eihwaz-zwinny-krok", _ecY, entry);
                if (got > 0f) _ecY = MagiaRuniczna.CastFlowRules.Add(_ecY, got);
                if (MagiaRuniczna.EihwazLightStepRules.Complete(_ecY, entry))
                {
                    LightDurBegin();
                }
                else
                {
                    MagiaRuniczna.MagiaHintHud.Set("Eihwaz.zwinnykrok", "<color=#E8C878>" + MagiaRuniczna.EihwazLightStepRules.Status(_ecY, entry, MagiaRuniczna.MagiaEihwazLightStep.Seconds) + "</color>", 36f);
                    MagiaRuniczna.MagiaHintHud.Tick();
                    return true;
                }
            }

            // Paid: the bar is the duration charging.
            float c1 = LightDurNow();
            // The raw 0 to 1 progress of the 2.5 s window, shown next to the derived duration.
            float t1 = MagiaRuniczna.EihwazLightStepRules.Charge01(Time.time - _ecDurSince, 2.5f);
            MagiaRuniczna.MagiaHintHud.Set("Eihwaz.zwinnykrok", "<color=#E8C878>" + MagiaRuniczna.EihwazLightStepRules.StatusDur(c1, t1) + "</color>", 36f);
            MagiaRuniczna.MagiaHintHud.Tick();
            return true;
        }

        /// <summary>
        /// On E release: a paid step applies with the current duration. An unpaid flow step tells
        /// the player how much was gathered against EntryY and returns it.
        /// </summary>
        void LightFlowRelease(Player p)
        {
            if (!_ecOn) return;
            if (_ecPaid) { LightFlowApply(p, LightDurNow()); return; }
            if (_ecEitr) { LightFlowEnd(false); return; }
            if (p != null && !p.IsDead()) Msg(MagiaRuniczna.EihwazLightStepRules.TooLittle(_ecY, MagiaRuniczna.MagiaEihwazLightStep.EntryY));
            LightFlowEnd(true);
        }

        /// <summary>
        /// Clears all step state and releases the flow hold. When scattering, gathered Y is handed
        /// back, but only for flow-paid steps.
        /// </summary>
        void LightFlowEnd(bool scatter)
        {
            if (!_ecOn) return;
            if (scatter && !_ecEitr && _ecY > 0f) MagiaRuniczna.MagiaCastFlow.Cancel(_ecY);
            _ecOn = false;
            _ecY = 0f; _ecPaid = false; _ecDurSince = -1f;
            _ecEitr = false;
            MagiaRuniczna.MagiaCastFlow.Release("eihwaz-zwinny-krok");
            MagiaRuniczna.MagiaHintHud.Clear("Eihwaz.zwinnykrok");
        }

        /// <summary>
        /// Ends a step whose driver hasn't run for more than 3 frames, for example because Tick
        /// returned early. Flow is scattered only if it was flow-paid and still unpaid.
        /// </summary>
        void LightFlowWatchdog()
        {
            if (_ecOn && Time.frameCount - _ecFrame > 3) LightFlowEnd(!_ecEitr && !_ecPaid);
        }

        /// <summary>
        /// Snapshots the gathered Y and payment mode, then clears state before starting, so any
        /// failure below leaves no step set up.
        /// </summary>
        void LightFlowApply(Player p, float seconds)
        {
            float stored = _ecY;
            bool eitr = _ecEitr;
            _ecOn = false;
            _ecY = 0f; _ecPaid = false; _ecDurSince = -1f;
            _ecEitr = false;
            MagiaRuniczna.MagiaCastFlow.Release("eihwaz-zwinny-krok");
            MagiaRuniczna.MagiaHintHud.Clear("Eihwaz.zwinnykrok");

            if (eitr)
            {
                // Eitr path: pay first, then start the effect; either failure only shows a
                // message.
                if (!MagiaRuniczna.MagiaLmbExtras.LightStepPay(p)) { Msg("Zwinny krok Eihwaz: brak eitru lub ładunku"); return; }
                if (!MagiaRuniczna.MagiaEihwazLightStep.Start(p, false, seconds)) { Msg("Zwinny krok Eihwaz: brak efektu"); return; }
                return;
            }
            // Flow path: a charge is spent only after the effect starts; if it fails to start, the
            // gathered Y is returned.
            if (MagiaRuniczna.MagiaEihwazLightStep.Start(p, true, seconds))
            {
                MagiaRuniczna.MagiaCharges.TrySpend("Eihwaz", out var chReason);
                MagiaRuniczna.MagiaLog.Once(RuneOfEihwazPlugin.Log, "eihwaz.diag.lightstep", $"Eihwaz diag: Zwinny krok z przeplywu, wejscie={stored:0.#} Y, czas={seconds:0} s", BepInEx.Logging.LogLevel.Info);
            }
            else
            {
                if (stored > 0f) MagiaRuniczna.MagiaCastFlow.Cancel(stored);
                Msg("Zwinny krok Eihwaz: brak efektu");
            }
        }
    }
}
