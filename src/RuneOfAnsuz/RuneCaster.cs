/*
 * Drives the local player's hold-E shape change for the Ansuz rune. Each frame Update runs Tick
 * and the radial UI, then sets AnsuzWheelBlock.Consume and shows the form wheel only while the
 * rune is equipped and no form is active. Tick turns wheel notches into a form index, detects a
 * press held past 0.15 s and calls BeginCharge. While a charge runs, Tick hands every frame to
 * TickCharge, which on completion either ends the active form or starts the one in AnsuzWolf.Form.
 * AbortCharge clears the charge flags together with the static IsCharging and SuppressUse.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RuneOfAnsuz;

// Trzymanie E: przemiana w postać wybraną kółkiem myszy; E w postaci — powrót.
internal class RuneCaster : MonoBehaviour
{
    /// <summary>
    /// Level the charge was started with; BeginCharge sets it, and it is passed to the form's
    /// TryBegin and to the entry cost.
    /// </summary>
    private int _chargeLevel = 1;
    private readonly RadialChargeUI _ui = new RadialChargeUI();
    private readonly AnsuzFormHud _forms = new AnsuzFormHud();
    /// <summary>
    /// Time of the last centre message; starting far in the past lets the first Msg through at
    /// once.
    /// </summary>
    private float _lastMsg = -999f;

    /// <summary>Czyste trzymanie E — przemiana lub odmiana.</summary>
    private static bool UseHeldForAnsuz(Player p)
    {
        if (p == null) return false;
        // While already flying, the hover, pour-aim and SelfMayUseE checks are skipped, so only
        // key state decides whether E is held for the revert. Each check that throws is logged and
        // treated as not blocking.
        if (!AnsuzFlight.LocalFlying)
        {
            try { if (HoverObject(p) != null) return false; }
            catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UseHeldForAnsuz#1", site); }
            try { if (MagiaRuniczna.MagiaCirclePour.IsAimingPourTarget(p)) return false; }
            catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UseHeldForAnsuz#2", site); }
            try { if (!MagiaRuniczna.MagiaUseTarget.SelfMayUseE(p, "Ansuz")) return false; }
            catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UseHeldForAnsuz#2b", site); }
        }
        // Input is accepted from the configured alt key, then the Use or JoyUse buttons, and
        // finally the raw E key; any one being down counts as held.
        KeyCode altKey = RuneOfAnsuzPlugin.AltKey.Value;
        if (altKey != KeyCode.None && ZInput.GetKey(altKey)) return true;
        try { if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) return true; }
        catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UseHeldForAnsuz#3", site); }
        return Input.GetKey(KeyCode.E);
    }

    /// <summary>
    /// Forms are indexed 0 to 7, the same range the wheel logic in Tick wraps within.
    /// </summary>
    internal const int FormCount = 8;

    /// <summary>
    /// Refusals before _charging is set return without touching state. After that point every
    /// refusal goes through AbortCharge, so the UI and flags are reset. The extra-form preflight
    /// and the hot-water check run first; the flow preflight, FormGate549 and the per-form
    /// preflights run after the UI has begun.
    /// </summary>
    private void BeginCharge(Player p, int level, bool revert)
    {
        if (!revert && AnsuzFormRules.Extra(AnsuzWolf.Form) && !AnsuzExtraForm.Preflight(p, AnsuzWolf.Form)) return;
        // Form 2 cannot start while in liquid in the Ash environment; a centre message explains it
        // and no charge begins.
        if (!revert && AnsuzFormsConfig.On && AnsuzWolf.Form == 2
            && AnsuzEnvironment.IsAsh(p.transform.position) && p.InLiquid())
        {
            Msg("Wąż morski nie znosi gorącej wody Ashlands."); return;
        }
        _charging = true;
        _chargeIsRevert = revert;
        // Registers this caster's use of E under the same "Ansuz" key that UseHeldForAnsuz checks
        // with SelfMayUseE.
        MagiaRuniczna.MagiaUseTarget.Claim(p, "Ansuz");
        IsCharging = true;
        SuppressUse = true;
        _chargeStart = Time.time;
        // Charge time comes from FocusSeconds but never below 0.1 s. A revert while descending is
        // capped at 0.55 s, so a configured 2 s becomes 0.55 s.
        _chargeNeed = Mathf.Max(0.1f, RuneOfAnsuzPlugin.FocusSeconds.Value);
        if (revert && AnsuzFlight.Local != null && AnsuzFlight.Local.IsDescending)
            _chargeNeed = Mathf.Min(_chargeNeed, 0.55f);
        _chargeLevel = level;
        if (RuneOfAnsuzPlugin.ShowChargeBar.Value) _ui.Begin();
        // With paid entry, form 0 asks the flight component for a flow preflight; a missing
        // component counts as passed.
        if (!revert && MagiaRuniczna.AnsuzFlowPay.EntryOn(AnsuzWolf.Form) && AnsuzWolf.Form == 0
            && !(AnsuzFlight.Ensure(p)?.FlowPreflight() ?? true))
        {
            AbortCharge(castFlash: false); return;
        }
        if (!revert && FormGate549(p)) { AbortCharge(castFlash: false); return; }
        if (!revert && AnsuzWolf.Form == 1
            && MagiaRuniczna.AnsuzFlowPay.EntryOn(1)
            && !AnsuzFormPreflight.Wolf(p)) { AbortCharge(castFlash: false); return; }
        if (!revert && AnsuzWolf.Form == 2
            && MagiaRuniczna.AnsuzFlowPay.EntryOn(2)
            && !AnsuzFormPreflight.Serpent(p)) { AbortCharge(castFlash: false); return; }
        if (!revert && AnsuzWolf.Form == 3
            && MagiaRuniczna.AnsuzFlowPay.EntryOn(3)
            && !AnsuzFormPreflight.Drake(p)) { AbortCharge(castFlash: false); return; }
        MagiaRuniczna.MagiaLog.Once(RuneOfAnsuzPlugin.Log, revert ? "ansuz.diag.revertStart" : "ansuz.diag.chargeStart",
            (revert ? "Ansuz: revert charge " : "Ansuz: transform charge L") + level + " need=" + _chargeNeed.ToString("0.#") + "s",
            BepInEx.Logging.LogLevel.Info);
    }

    /// <summary>
    /// Returns true when the change must be refused, after posting the reason as a note. The
    /// MagiaAnsuzPenalty553 refusal is checked first and applies even when MagiaFlow549.FormsOn is
    /// false. The MagiaFlow549 refusal uses the selected form index. An exception lets the change
    /// proceed.
    /// </summary>
    private static bool FormGate549(Player p)
    {
        try
        {
            string wear = MagiaRuniczna.MagiaAnsuzPenalty553.FormRefusal();
            if (wear != null)
            {
                MagiaRuniczna.MagiaFlow549.Note(wear, 3f);
                MagiaRuniczna.MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.553.cd", "0.40.553: odmowa przemiany – " + wear, BepInEx.Logging.LogLevel.Info);
                return true;
            }
            if (!MagiaRuniczna.MagiaFlow549.FormsOn) return false;
            int kind = AnsuzWolf.Form;
            string refusal = MagiaRuniczna.MagiaFlow549.FormRefusal(kind);
            if (refusal == null) return false;
            MagiaRuniczna.MagiaFlow549.Note(refusal, 5f);
            MagiaRuniczna.MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.549.gate." + kind,
                "0.40.549: odmowa przemiany – " + refusal, BepInEx.Logging.LogLevel.Info);
            return true;
        }
        catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneCaster.FormGate549", site); return false; }
    }

    /// <summary>
    /// Runs each frame of an active charge. It aborts when E is released, when an object is hovered
    /// (unless flying or reverting), or when FormGate549 starts refusing, so a refusal that appears
    /// mid-charge still stops it.
    /// </summary>
    private void TickCharge(Player p, bool flying)
    {
        if (!UseHeldForAnsuz(p)) { AbortCharge(castFlash: false); return; }
        if (!flying && !_chargeIsRevert && HoverObject(p) != null)
        { AbortCharge(castFlash: false); return; }
        SuppressUse = true;
        if (!_chargeIsRevert && FormGate549(p)) { AbortCharge(castFlash: false); return; }
        // Progress is elapsed time over need: with need 1.5 s and 0.75 s elapsed, frac is 0.5. The
        // 0.01 floor guards the division.
        float frac = (Time.time - _chargeStart) / Mathf.Max(0.01f, _chargeNeed);
        // For a paid entry, EntryStep receives frac by reference and may replace the time-based
        // value, so completion then follows what EntryStep writes.
        bool paidEntry = !_chargeIsRevert && MagiaRuniczna.AnsuzFlowPay.EntryStep(
            AnsuzWolf.Form,
            AnsuzFormsConfig.EntryCost(AnsuzWolf.Form, _chargeLevel),
            ref frac);
        // The hold prompt shows elapsed seconds against the need; for a paid entry a second call
        // shows frac against 1.
        if (frac < 1f)
            MagiaRuniczna.MagiaEHold.Show(Time.time - _chargeStart,
                _chargeIsRevert ? "powrót do postaci" : "przemiana", _chargeNeed);
        if (paidEntry && frac < 1f) MagiaRuniczna.MagiaEHold.Show(frac, "przemiana", 1f);
        if (_chargeIsRevert)
        {
            if (RuneOfAnsuzPlugin.ShowChargeBar.Value) _ui.SetChargeTimed(Mathf.Clamp01(frac), _chargeNeed, 0f, capped: false);
            try
            {
                MagiaRuniczna.MagiaHintHud.Set("Ansuz.hint",
                    "<color=#C8B8FF>[E przytrzymaj]</color> Odmień się", 1f);
                MagiaRuniczna.MagiaHintHud.Tick();
            }
            catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz/RuneCaster.TickCharge#1", site); }
        }
        else
        {
            // Entry cost scales by the clamped eitr rate. The bar flags lack of eitr only when the
            // peeked amount is more than 0.05 below the cost, so with cost 20 the warning appears
            // below 19.95.
            float entryCost = AnsuzFormsConfig.EntryCost(AnsuzWolf.Form, _chargeLevel) * EitrRate;
            bool noEitr = MagiaRuniczna.MagiaEnergy.Peek(p) < entryCost - 0.05f;
            if (RuneOfAnsuzPlugin.ShowChargeBar.Value) _ui.SetChargeTimed(Mathf.Clamp01(frac), _chargeNeed, entryCost, noEitr);
            try
            {
                MagiaRuniczna.MagiaHintHud.Set("Ansuz.hint",
                    "<color=#C8B8FF>[E przytrzymaj]</color> przemiana", 1f);
                MagiaRuniczna.MagiaHintHud.Tick();
            }
            catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz/RuneCaster.TickCharge#2", site); }
        }
        if (paidEntry && RuneOfAnsuzPlugin.ShowChargeBar.Value)
            _ui.SetChargeFlow(AnsuzFormsConfig.EntryCost(
                AnsuzWolf.Form, _chargeLevel));
        // Nothing below runs until frac reaches 1.
        if (frac < 1f) return;

        // Pełne: najpierw odmiana.
        bool revert = _chargeIsRevert;
        // AbortCharge runs first to reset the flags and play the cast flash. It also calls
        // EntryAbort, so the prepaid mark is set after it and cleared once the dispatch returns,
        // bracketing only the form call.
        AbortCharge(castFlash: true);
        if (paidEntry) MagiaRuniczna.AnsuzFlowPay.MarkPrepaid();
        // A revert ends the first active form in the order extra, drake, serpent, wolf. If none is
        // active, the flight component is asked to land and is created first if needed.
        if (revert)
        {
            if (AnsuzExtraForm.LocalOn) AnsuzExtraForm.End("odmiana");
            else if (AnsuzDrake.LocalOn) AnsuzDrake.End("odmiana");
            else if (AnsuzSerpent.LocalOn) AnsuzSerpent.End("odmiana");
            else if (AnsuzWolf.LocalOn) AnsuzWolf.End("odmiana");
            else (AnsuzFlight.Local ?? AnsuzFlight.Ensure(p))?.RequestLand(false, "odmiana");
        }
        else if (AnsuzFormRules.Extra(AnsuzWolf.Form))
            AnsuzExtraForm.TryBegin(p, AnsuzWolf.Form, _chargeLevel);
        else if (AnsuzWolf.Form == 3)
            AnsuzDrake.TryBegin(p, _chargeLevel);
        else if (AnsuzWolf.Form == 2)
            AnsuzSerpent.TryBegin(p, _chargeLevel);
        else if (AnsuzWolf.Form == 1)
            AnsuzWolf.TryBegin(p, _chargeLevel);
        else
        {
            var fb = AnsuzFlight.Ensure(p);
            if (fb != null) fb.TryBegin(_chargeLevel);
        }
        MagiaRuniczna.AnsuzFlowPay.ClearPrepaid();
    }

    /// <summary>
    /// Can be called with no charge active: it still calls EntryAbort and clears the flags. Cast or
    /// Cancel only plays when a charge was running; Cancel needs the instance flag, while Cast also
    /// fires on the static IsCharging alone.
    /// </summary>
    private void AbortCharge(bool castFlash)
    {
        MagiaRuniczna.AnsuzFlowPay.EntryAbort();
        if (_charging || IsCharging)
        {
            if (castFlash) _ui.Cast();
            else if (_charging) _ui.Cancel();
        }
        _charging = false;
        _chargeIsRevert = false;
        IsCharging = false;
        // Clearing _pressValid means a new press edge is needed before another charge can start.
        _pressValid = false;
        SuppressUse = false;
    }

    public static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;
    public static bool IsCharging { get; private set; }
    /// <summary>True gdy trzymane E jest używane do przemiany/odmiany Ansuz.</summary>
    public static bool SuppressUse { get; private set; }

    /// <summary>
    /// Cached accessor for Player's private m_hovering, created on first use in HoverObject.
    /// </summary>
    private static AccessTools.FieldRef<Player, GameObject> s_hovering;

    internal static ItemDrop.ItemData GetEquippedRune(Player p)
        => MagiaRuniczna.MagiaCasterKit.Equipped(p, RuneOfAnsuzPlugin.IsRune);

    /// <summary>
    /// Tick runs before Consume is assigned, so the wheel read inside Tick uses the value from the
    /// previous frame.
    /// </summary>
    private void Update()
    {
        try { Tick(); _ui.Tick(); }
        catch (Exception ex) { MagiaRuniczna.MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.caster", "Błąd Ansuz caster: " + ex, BepInEx.Logging.LogLevel.Error); }
        try
        {
            Player wp = Player.m_localPlayer;
            // The wheel is live only with the rune equipped and no form active, the same condition
            // as !formRevert in Tick.
            bool wheel = wp != null && IsRuneEquipped(wp) && !AnsuzFlight.LocalFlying && !AnsuzWolf.LocalOn
                && !AnsuzSerpent.LocalOn && !AnsuzDrake.LocalOn && !AnsuzExtraForm.LocalOn;
            AnsuzWheelBlock.Consume = wheel;
            if (wheel) _forms.Show(AnsuzWolf.Form); else _forms.Hide();
        }
        catch (Exception ex)
        {
            // On failure Consume is forced off so the wheel is not left blocked.
            RuneOfAnsuz.AnsuzWheelBlock.Consume = false;
            MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz.RuneCaster.Update#forms", ex);
        }
    }

    private static bool PlayerTakesInput(Player p) => MagiaRuniczna.MagiaCasterKit.TakesInput(p);

    /// <summary>
    /// Returns the hovered object, or null when the field read throws; callers treat null as
    /// nothing hovered.
    /// </summary>
    private static GameObject HoverObject(Player p)
    {
        try
        {
            if (s_hovering == null) s_hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
            return s_hovering(p);
        }
        catch (Exception site) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L79", site); return null; }
    }

    /// <summary>
    /// Negative rates are clamped to 0, so the entry cost becomes 0 rather than negative.
    /// </summary>
    private static float EitrRate => Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate());

    // --- Cast na E -------------------------------------------------------

    private bool _prevHeld;
    /// <summary>
    /// Together with _pressStart, tracks one press until it has been held 0.15 s or released.
    /// </summary>
    private bool _pressValid;
    private float _pressStart;

    private bool _charging;
    private bool _chargeIsRevert;
    private float _chargeStart;
    private float _chargeNeed;
    /// <summary>
    /// Last seen MagiaBookCastGate.Epoch; any change aborts the current charge once.
    /// </summary>
    private int _bookCancelEpoch;

    private void Tick()
    {
        if (Player.m_localPlayer == null) return;
        if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
        {
            _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
            AbortCharge(castFlash: false);
        }
        Player p = Player.m_localPlayer;
        // p was already checked above, so this branch is reached when ZNet.instance is missing.
        if (p == null || ZNet.instance == null)
        {
            AbortCharge(castFlash: false);
            _prevHeld = false; SuppressUse = false;
            return;
        }
        AnsuzFlight.Ensure(p);

        if (!AnsuzFlight.LocalFlying && AnsuzCooldown.IsOnCooldown(p))
        {
            try { MagiaRuniczna.MagiaHintHud.Set("Ansuz.cd", "<color=#C8B8FF>Ansuz</color> odnowienie " + AnsuzCooldown.FormatLeft(p), 1f); MagiaRuniczna.MagiaHintHud.Tick(); }
            catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz/RuneCaster.Tick#1", site); }
        }

        // No charge may run or start during a descent. Because _prevHeld is cleared, E still held
        // after the descent registers as a new press.
        if (AnsuzFlight.Local != null && AnsuzFlight.Local.IsDescending)
        {
            AbortCharge(castFlash: false); _prevHeld = false; SuppressUse = false;
            return;
        }

        ItemDrop.ItemData rune = GetEquippedRune(p);
        // In any form or in flight E means revert, and the rune need not be equipped.
        bool formRevert = AnsuzFlight.LocalFlying || AnsuzWolf.LocalOn || AnsuzSerpent.LocalOn || AnsuzDrake.LocalOn || AnsuzExtraForm.LocalOn;

        if (!formRevert && !_charging && AnsuzWheelBlock.Consume)
        {
            // The new form is Form minus notch, wrapped at the ends: from 0 a notch of 1 gives -1,
            // wrapped to 7, and from 7 a notch of -1 gives 8, wrapped to 0. When
            // AnsuzFormsConfig.On is false, results above 3 snap to 3 for positive notches and 0
            // otherwise. So 0 with notch 1 lands on 3, and 3 with notch -1 gives 4, snapped to 0.
            int notch = AnsuzWheelBlock.ReadNotch();
            if (notch != 0)
            {
                int next = AnsuzWolf.Form - notch;
                if (next < 0) next = 7;
                if (next > 7) next = 0;
                if (!AnsuzFormsConfig.On && next > 3) next = (notch > 0) ? 3 : 0;
                AnsuzWolf.Form = next;
            }
        }

        if (!formRevert && rune == null)
        {
            MagiaRuniczna.MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.diag.notEquipped", "Ansuz: Update OK, IsRune=false", BepInEx.Logging.LogLevel.Info);
            AbortCharge(castFlash: false); _prevHeld = false; SuppressUse = false;
            try { MagiaRuniczna.MagiaHintHud.Clear("Ansuz.hint"); }
            catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz/RuneCaster.Tick#2", site); }
            return;
        }
        if (!formRevert && rune != null)
        {
            MagiaRuniczna.MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.diag.equipped", "Ansuz: equipped OK — hold E " + RuneOfAnsuzPlugin.FocusSeconds.Value.ToString("0.#") + "s", BepInEx.Logging.LogLevel.Info);
            // Ansuz nie zużywa się — wytrzymałość wraca do pełnej.
            float wMax = rune.GetMaxDurability();
            if (rune.m_durability < wMax) rune.m_durability = wMax;
        }
        // The level comes from the active form, so a revert uses that form's level; otherwise it
        // comes from the rune quality. rune is non-null here because the branch above returned
        // when no form was active and no rune was equipped.
        int level = AnsuzFlight.LocalFlying ? (AnsuzFlight.Local != null ? AnsuzFlight.Local.Level : 1)
            : AnsuzWolf.LocalOn ? AnsuzWolf.Level
            : AnsuzSerpent.LocalOn ? AnsuzSerpent.Level
            : AnsuzDrake.LocalOn ? AnsuzDrake.Level
            : AnsuzExtraForm.LocalOn ? AnsuzExtraForm.Level
            : RuneOfAnsuzPlugin.ClampLevel(rune.m_quality);
        // Input is refused in build mode, when dead, while the radial menu is open, or when
        // MagiaCasterKit reports the player takes no input.
        bool useOK = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial();

        // An active charge bypasses press detection. _prevHeld keeps tracking, so after the charge
        // a fresh rising edge is needed.
        if (_charging)
        {
            if (!useOK) { AbortCharge(castFlash: false); return; }
            TickCharge(p, formRevert);
            _prevHeld = UseHeldForAnsuz(p);
            return;
        }

        if (useOK && !formRevert && !AnsuzCooldown.IsOnCooldown(p))
        {
            try { MagiaRuniczna.MagiaHintHud.Set("Ansuz.hint", "<color=#C8B8FF>[E przytrzymaj]</color> przemiana", 1f); MagiaRuniczna.MagiaHintHud.Tick(); }
            catch (System.Exception site) { MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz/RuneCaster.Tick#3", site); }
        }

        if (!useOK)
        {
            _prevHeld = false;
            _pressValid = false;
            SuppressUse = false;
            return;
        }

        // A press is the rising edge of held. A charge starts only after the same press has been
        // held 0.15 s, so a shorter tap does nothing.
        bool held = UseHeldForAnsuz(p);
        bool pressed = held && !_prevHeld;
        _prevHeld = held;

        if (pressed)
        {
            _pressValid = true;
            _pressStart = Time.time;
        }

        if (_pressValid && held && Time.time - _pressStart >= 0.15f)
        {
            _pressValid = false;
            // Cooldown blocks only transformations; a revert can start while on cooldown.
            if (!formRevert && AnsuzCooldown.IsOnCooldown(p))
            {
                Msg("Ansuz: przemiana przerwana – odnowienie (" + AnsuzCooldown.FormatLeft(p) + ")");
                return;
            }
            BeginCharge(p, level, formRevert);
        }

        // Releasing before 0.15 s drops the pending press.
        if (!held) { _pressValid = false; SuppressUse = false; }
    }

    /// <summary>
    /// Centre messages are throttled to one per 0.6 s; a call inside that window is dropped.
    /// </summary>
    private void Msg(string text)
    {
        if (Time.time - _lastMsg < 0.6f) return;
        _lastMsg = Time.time;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
    }

}
