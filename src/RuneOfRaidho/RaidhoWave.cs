/*
 * Lets the local player stand on water through a hidden plate placed just under the wave surface,
 * and gives a double-jump levitation that rises 4 m and then slows the fall. Each Update, TickWalk
 * decides and pays for the plate, and TickLift then runs the levitation state machine; both charge
 * energy through MagiaEnergyRaidhoWave. FixedUpdate moves the plate to the current wave height and
 * applies the one-shot shore snap. While a lift runs, the Harmony postfix on
 * Character.UpdateMotion that Apply installs overwrites the vertical velocity. The static
 * accessors and the postfix reach the instance through s_me, and static counters feed SelfCheck.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfRaidho;

// Raidho × Fala. Chodzenie po falach jak po ziemi oraz podwójny skok, który
// unosi o 4 m, z końcówką powolnego opadania.
//
// Aktywna deska leży tuż pod powierzchnią wody, pod stopami postaci.
//
// HUD: podwójny skok pokazuje stan lewitacji i jej odnowienie. Droga po fali
// i lewitacja są płatne z Energii.

internal sealed class RaidhoWave : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points to the instance being
    /// destroyed, so tearing down an old instance cannot unhook a newer one.
    /// </summary>
    private static RaidhoWave s_me;
    /// <summary>
    /// True only after the UpdateMotion patch is installed; TickLift refuses to start a lift
    /// without it, because nothing else would drive the rise.
    /// </summary>
    internal static bool Hooked;

    /// <summary>
    /// Cumulative counters reported by SelfCheck: plate switch-ons, started levitations and shore
    /// snaps applied in FixedUpdate.
    /// </summary>
    internal static int Walks;
    internal static int Lifts;
    internal static int Snaps;

    // Przyjęte podwójne skoki i wiersze HUD.
    internal static int Hops;
    internal static int HopHud;

    private RaidhoWaveRules.Plate _state;
    /// <summary>
    /// Previous frame's plate state, used to catch on/off edges for the Walks counter and for flip
    /// logging.
    /// </summary>
    private bool _wasOn;
    private Player _ignored;
    private float _water;
    /// <summary>
    /// A lift is rising while _lifting is set and _falling is not; during that phase TickWalk
    /// forces the plate off so the player can leave the water, and the plate may return once the
    /// fall begins.
    /// </summary>
    private bool _lifting;
    private bool _falling;
    private bool _seAdded;
    private RaidhoWaveRules.Hop _hop;
    /// <summary>
    /// Start time of the current lift; TickLift measures elapsed time from it to choose between
    /// rising and falling and to cap the lift at 96 s.
    /// </summary>
    private float _t0;
    private float _targetY;
    private static int s_slowFall;
    private static AccessTools.FieldRef<Character, float> s_airAlt;
    private int _flipQuiet;
    private readonly MagiaWaterPlate _plate = new MagiaWaterPlate("MR_RaidhoFala");
    /// <summary>
    /// Starts far in the past so the first lift has no cooldown; EndLift sets it to end time plus 8
    /// s, so a lift ending at t=50 allows the next at t=58.
    /// </summary>
    private float _readyAt = -100f;
    /// <summary>
    /// Also starts in the past, so the first plate flip is logged at once.
    /// </summary>
    private float _flipLogAt = -100f;

    internal static bool Lifting => s_me != null && s_me._lifting;
    internal static bool Walking => s_me != null && s_me._state != RaidhoWaveRules.Plate.Off;

    /// <summary>
    /// Finds UpdateMotion by name; if it is missing, Hooked stays false, so double jumps are still
    /// detected but never lift.
    /// </summary>
    internal static void Apply(Harmony harmony)
    {
        MethodInfo motion = AccessTools.Method(typeof(Character), "UpdateMotion");
        if (motion == null)
        {
            RuneOfRaidhoPlugin.Log.LogWarning("Raidho: brak Character.UpdateMotion – lewitacja wyłączona.");
            return;
        }

        harmony.Patch(motion, postfix: new HarmonyMethod(typeof(RaidhoWave), nameof(MotionPostfix)));
        Hooked = true;
    }

    private void Awake() => s_me = this;

    private void OnDestroy()
    {
        StopAll();
        _plate.Destroy();
        if (s_me == this) s_me = null;
    }

    private static Rigidbody Body(Player p) => p != null ? p.GetComponent<Rigidbody>() : null;
    /// <summary>
    /// Any exception counts as blocked, so a failing check switches the plate and the lift off
    /// instead of letting them run.
    /// </summary>
    private static bool Blocked(Player p)
    {
        try
        {
            return p.IsDead() || p.IsTeleporting() || p.IsAttached() || p.GetStandingOnShip() != null || p.GetControlledShip() != null
                || RuneOfAnsuz.AnsuzFormUpkeep.InForm || RaidhoFlight.Local != null || RaidhoCloudFlight.Busy;
        }
        catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.Blocked", ex); return true; }
    }

    private float _msgAt = -100f;
    /// <summary>
    /// One shared 3 s throttle for every message text, so alternating warnings cannot spam the HUD.
    /// </summary>
    private void Msg(Player p, string text)
    {
        if (Time.time - _msgAt < 3f) return;
        _msgAt = Time.time;
        try { p.Message(MessageHud.MessageType.TopLeft, text); } catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.Msg", ex); }
    }

    // -------------------------------------------------------------- każda klatka

    private void Update()
    {
        try
        {
            Player p = Player.m_localPlayer;
            // Without a player or rigidbody everything is released, including any running lift.
            if (p == null || Body(p) == null) { StopAll(); return; }

            ItemDrop.ItemData hand = RuneCaster.GetEquippedRune(p);
            // The plate needs a rune in hand and the book equipped; the lift below uses a stricter
            // input gate.
            bool hasRaidho = hand is not null && MagiaBookAccess.IsBookEquipped(p);
            bool blocked = Blocked(p);

            // 1) Droga po fali.
            TickWalk(p, hasRaidho, blocked);

            // 2) Lewitacja: podwójny skok.
            bool lift = hand is not null && MagiaBookAccess.InHandForInput(p) && MagiaCasterKit.TakesInput(p)
                && !RaidhoFocusGate.Focusing && !RuneCaster.BlinkBusyNow;
            // Runs after TickWalk, so this frame's plate decision sees the lift state from before
            // any lift that starts this frame.
            TickLift(p, lift, blocked);

            if (lift)
            {
                // The remaining cooldown passed here goes negative once the lift is ready.
                MagiaHudStatusLines.Set("Raidho.podwojny_skok", RaidhoWaveRules.HopLine(_lifting, _readyAt - Time.time, MagiaEnergyRaidhoWave.Flow), 2);
                HopHud++;
            }
            else MagiaHudStatusLines.Clear("Raidho.podwojny_skok");
        }
        catch (System.Exception ex) { MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.wave", "Błąd Raidho (fala/lewitacja): " + ex, LogLevel.Error); }
    }

    /// <summary>
    /// Samples wave level, still-water level and ground height at the body, lets the rules choose a
    /// plate state, and keeps it only if this frame's energy is paid; otherwise the energy hold is
    /// released and the plate hidden.
    /// </summary>
    private void TickWalk(Player p, bool hand, bool blocked)
    {
        Vector3 pos = Body(p).position;
        float lv = MagiaWaterPlate.WaterAt(pos);
        float still = MagiaWaterPlate.StillWaterAt(pos);
        float g = MagiaWaterPlate.GroundAt(pos);
        bool over = RaidhoWaveRules.OverWater(still, g);

        bool swim = false, crouch = false;
        try { swim = p.IsSwimming(); crouch = p.IsCrouching(); } catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.State", ex); }

        // Przy kadłubie statku płyta się nie pojawia.
        bool inHull = over && NearHull(new Vector3(pos.x, lv, pos.z));
        // The suppression flag merges blocking, a nearby hull and a rising lift.
        RaidhoWaveRules.Plate want = RaidhoWaveRules.PlateState(hand, over, pos.y, lv, crouch, swim,
            blocked || inHull || (_lifting && !_falling), true);

        // Short-circuit: energy is charged only when a plate is actually wanted.
        bool paid = want != RaidhoWaveRules.Plate.Off && PayWalk(p);
        _state = paid ? want : RaidhoWaveRules.Plate.Off;
        _water = lv;
        if (_state == RaidhoWaveRules.Plate.Off) { ReleaseWalk(); _plate.Hide(); }
        else if (!_wasOn) Walks++;

        bool on = _state != RaidhoWaveRules.Plate.Off;
        if (on != _wasOn) LogPlateFlip(on, want, paid, pos.y, lv, still, g, swim, crouch, blocked, inHull);
        _wasOn = on;
    }

    // Jedna linia przy każdym wejściu i zejściu płyty, ze stanem postaci. Najwyżej
    // co 2 s; pominięte przejścia liczy "quiet".
    private void LogPlateFlip(bool on, RaidhoWaveRules.Plate want, bool paid, float feet,
        float lv, float still, float g, bool swim, bool crouch, bool blocked, bool hull)
    {
        // At most one line per 2 s; with flips at 0, 0.5, 1.5 and 2.1 s, only the first and last
        // are logged, and the last reports quiet=2.
        if (Time.time - _flipLogAt < 2f) { _flipQuiet++; return; }
        _flipLogAt = Time.time;
        try
        {
            // Invariant culture keeps the decimal point a dot whatever the system locale.
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            RuneOfRaidhoPlugin.Log?.LogInfo("RaidhoWave.Plate " + (on ? "ON" : "OFF")
                + " want=" + want + " paid=" + paid
                + " feet=" + feet.ToString("0.00", ci) + " wave=" + lv.ToString("0.00", ci)
                + " still=" + still.ToString("0.00", ci) + " ground=" + g.ToString("0.00", ci)
                + " swim=" + swim + " crouch=" + crouch + " blocked=" + blocked
                + " hull=" + hull + " quiet=" + _flipQuiet);
        }
        catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.LogPlateFlip", ex); }
        _flipQuiet = 0;
    }

    /// <summary>
    /// Charges this frame's deltaTime; on failure the message depends on whether the energy is in
    /// Flow mode.
    /// </summary>
    private bool PayWalk(Player p)
    {
        if (MagiaEnergyRaidhoWave.WalkPay(Time.deltaTime)) return true;
        Msg(p, MagiaEnergyRaidhoWave.Flow ? "Droga po fali: za mało wolnego przepływu (1 Y/s)" : "Droga po fali: za mało eitru");
        return false;
    }

    private static void ReleaseWalk() => MagiaEnergyRaidhoWave.WalkRelease();

    // Warstwa vehicle w pudełku wokół punktu na wodzie. Przy błędzie zakładamy,
    // że statek jest blisko.
    private static bool NearHull(Vector3 at)
    {
        try
        {
            int mask = LayerMask.GetMask("vehicle");
            return mask != 0 && Physics.CheckBox(at, new Vector3(1.2f, 0.4f, 1.2f), Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
        }
        catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.NearHull", ex); return true; }
    }

    // Synchronizacja deski z wodą w kroku fizyki.
    private void FixedUpdate()
    {
        try
        {
            Player p = Player.m_localPlayer;
            if (p == null || _state == RaidhoWaveRules.Plate.Off) { _plate.Hide(); return; }
            Rigidbody body = Body(p);
            if (body == null) { _plate.Hide(); return; }

            Vector3 pos = body.position;
            float lv = MagiaWaterPlate.WaterAt(pos);
            // Water levels that are not finite or lie below -1000 are rejected, and the plate is
            // hidden.
            if (!RaidhoWaveRules.Finite(lv) || lv < -1000f) { _plate.Hide(); return; }

            // The plate follows the player's x and z and sits 0.1 m under the wave level sampled
            // in this physics step.
            _plate.Place(new Vector3(pos.x, lv - 0.1f, pos.z), 1.6f);
            if (_ignored != null && _ignored != p) _ignored = null;

            // Wejście z brzegu: postać podnosi się na poziom deski i przestaje opadać.
            if (_state == RaidhoWaveRules.Plate.Snap)
            {
                // One-shot: the body is lifted 0.05 m above the surface, only downward velocity is
                // cancelled, and the state becomes On so the snap is not repeated.
                body.position = new Vector3(pos.x, lv + 0.05f, pos.z);
                Vector3 v = body.linearVelocity;
                if (v.y < 0f) { v.y = 0f; body.linearVelocity = v; }
                Snaps++;
                _state = RaidhoWaveRules.Plate.On;
            }
        }
        catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.FixedUpdate", ex); }
    }

    // Resztka odnowienia lewitacji.
    internal static float HopLeft() => s_me != null ? Mathf.Max(0f, s_me._readyAt - Time.time) : 0f;

    /// <summary>
    /// During a lift it only advances or ends the lift and returns; otherwise it watches for a
    /// double jump and starts a lift once hand, hook, cooldown, rules and payment all pass.
    /// </summary>
    private void TickLift(Player p, bool hand, bool blocked)
    {
        float now = Time.time;
        if (_lifting)
        {
            if (p.IsDead() || p.IsTeleporting() || p.IsAttached()) { EndLift(p, now); return; }
            float t = now - _t0;
            // The lift's energy hold is charged each frame while rising; the first frame that is
            // past the rise time or blocked switches to falling.
            if (RaidhoWaveRules.Rising(t) && !blocked) MagiaEnergyRaidhoWave.LiftHold();
            else if (!_falling) StartFall(p);

            bool ground = false, sw = false;
            try { ground = p.IsOnGround(); sw = p.IsSwimming(); } catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.Ground", ex); }
            // The lift ends when a fall touches ground or water, or after 96 s in any case.
            if ((_falling && (ground || sw)) || t > 96f) EndLift(p, now);
            return;
        }

        // Skok czytany przez ZInput.
        bool jump = false;
        try { jump = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"); } catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.Jump", ex); }
        bool onGround = true, sw0 = false;
        try { onGround = p.IsOnGround(); sw0 = p.IsSwimming(); } catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.Ground0", ex); }
        // HopStep keeps its own state in _hop and reports true only when a jump press counts as a
        // double jump.
        if (!RaidhoWaveRules.HopStep(ref _hop, jump, onGround, sw0, now)) return;

        if (!hand || !Hooked) return;
        Hops++;
        // Rounded up, so 2.3 s left shows as 3 s.
        if (now < _readyAt) { Msg(p, "Lewitacja odnawia się: " + Mathf.CeilToInt(_readyAt - now) + " s"); return; }

        // Wzniesienie wymaga pokrycia kosztu.
        if (!RaidhoWaveRules.CanLift(hand, true, false, sw0, blocked, now, _readyAt)) return;
        if (!MagiaEnergyRaidhoWave.LiftStart())
        {
            Msg(p, MagiaEnergyRaidhoWave.Flow ? "Lewitacja: za mało wolnego przepływu" : "Lewitacja: za mało eitru (10)");
            return;
        }
        Rigidbody body = Body(p);
        _lifting = true;
        _falling = false;
        _seAdded = false;
        _t0 = now;
        // Wzniesienie o 4 m.
        _targetY = body.position.y + 4f;
        Lifts++;
        try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, body.position, RuneSounds.Volume, 25f, 1f); } catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.Sound", ex); }
    }

    /// <summary>
    /// Releases the lift's energy hold and adds SlowFall only if the game defines it and the player
    /// lacks it; _seAdded records that this class owns the effect.
    /// </summary>
    private void StartFall(Player p)
    {
        // Opadanie spowalnia efekt SlowFall.
        _falling = true;
        ReleaseLift();
        try
        {
            // The hash is computed on first use, with 0 as the not-yet-computed mark.
            if (s_slowFall == 0) s_slowFall = "SlowFall".GetStableHashCode();
            SEMan sem = p.GetSEMan();
            if (sem != null && ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(s_slowFall) != null && !sem.HaveStatusEffect(s_slowFall))
            {
                sem.AddStatusEffect(s_slowFall, true);
                _seAdded = true;
            }
        }
        catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.SlowFall", ex); }
    }

    /// <summary>
    /// Removes SlowFall only if StartFall added it, and starts the 8 s cooldown however the lift
    /// ended, including through StopAll.
    /// </summary>
    private void EndLift(Player p, float now)
    {
        ReleaseLift();
        if (_seAdded)
        {
            try { p?.GetSEMan()?.RemoveStatusEffect(s_slowFall, true); }
            catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.SlowFallEnd", ex); }
        }
        _seAdded = false;
        _lifting = false;
        _falling = false;
        _readyAt = now + 8f;
    }

    private static void ReleaseLift() => MagiaEnergyRaidhoWave.LiftRelease();

    private void StopAll()
    {
        ReleaseWalk();
        _plate.Hide();
        _state = RaidhoWaveRules.Plate.Off;
        _wasOn = false;
        // The player may be null here; EndLift's null-conditional calls handle that.
        if (_lifting) EndLift(Player.m_localPlayer, Time.time);
    }

    // -------------------------------------------------------------- Harmony

    // Po UpdateMotion nadpisuje pionową prędkość lokalnej postaci w czasie lewitacji.
    [UsedImplicitly]
    private static void MotionPostfix(Character __instance)
    {
        RaidhoWave me = s_me;
        // Acts only on the local player and only while a lift is running.
        if (me == null || !me._lifting || __instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
        try
        {
            Rigidbody body = __instance.GetComponent<Rigidbody>();
            // Kinematic bodies and the other Raidho flight modes are left alone.
            if (body == null || body.isKinematic || RaidhoFlight.Local != null || RaidhoCloudFlight.Busy) return;
            Vector3 v = body.linearVelocity;
            // Falling velocity is derived from the current vertical speed; rising velocity from
            // the gap between the body's height and _targetY.
            v.y = me._falling ? RaidhoWaveRules.FallVy(v.y) : RaidhoWaveRules.RiseVy(body.position.y, me._targetY);
            body.linearVelocity = v;
            s_airAlt ??= AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
            // Resets the game's recorded peak air altitude to the current height on every motion
            // step of the lift.
            s_airAlt(__instance) = body.position.y;
        }
        catch (System.Exception ex) { MagiaLog.Site("RaidhoWave.Motion", ex); }
    }

    // Do logu: okablowanie mechaniki fal.
    internal static bool SelfCheck(out string detail)
    {
        // Stops at the first failing check, appending its reason to the rules' detail text.
        if (!RaidhoWaveRules.SelfTest(out detail)) return false;
        if (!Hooked) { detail += "; brak łatki UpdateMotion"; return false; }
        if (s_me == null) { detail += "; brak komponentu"; return false; }
        detail += $"; przejścia {Walks}, podwójne skoki {Hops}, lewitacje {Lifts}, wejścia z brzegu {Snaps}";
        return true;
    }
}
