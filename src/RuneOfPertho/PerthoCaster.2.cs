/*
 * Runs the Pertho rune for the local player: each frame it advances the shared Pertho subsystems,
 * then turns mouse, wheel and Use input into a charged cast, a dispel, or pouring into and binding
 * the player's own sign. A cast is charged either on a timer or, when PerthoState.FlowMode is set,
 * through a MagiaFlowCharge bar, and both paths end in FinishSign or FinishReanim. Most lasting
 * state lives in the static PerthoState and in PerthoSign objects, while the caster keeps only
 * per-press and per-charge fields. PerthoGuard hooks damage, death and max eitr with Harmony, so a
 * ready Reanimacja or an active rescue changes how the game treats the player.
 */
using System;
using System.Reflection;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using MagiaRuniczna;
using Jotunn.Managers;
using Jotunn.Utils;
using Color = UnityEngine.Color;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;
using Space = UnityEngine.Space;
using Quaternion = UnityEngine.Quaternion;
using Time = UnityEngine.Time;
using Vector3 = UnityEngine.Vector3;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;
using ForceMode = UnityEngine.ForceMode;
namespace RuneOfPertho
{
    // Left button with the book acting as Pertho charges a Reanimacja or
    // places an Odrodzenie sign; the wheel switches the mode. Holding the
    // right button on the own sign dispels it. Hold E on the own sign: past
    // 0.6 s it pours toward 700, a short press binds it as the return point.
    public class PerthoCaster : MonoBehaviour
    {
        /// <summary>
        /// Seconds of holding E that separate a short press, which can bind, from a hold, which
        /// starts pouring.
        /// </summary>
        const float Tap = 0.6f;
        /// <summary>
        /// Update consults this gate every frame and passes null when there is no local player.
        /// When it refuses, every Pertho hint, hold and charge is torn down.
        /// </summary>
        readonly MagiaRuneInputLatch _input = new MagiaRuneInputLatch();
        readonly PerthoList _list = new PerthoList();
        /// <summary>
        /// Flow-mode charge bar: Begin sets its target, Tick or Pause advances it, Full and Fire
        /// commit it, and StopChannel aborts it.
        /// </summary>
        readonly MagiaFlowCharge _flow = new MagiaFlowCharge("Pertho");
        /// <summary>
        /// True from BeginChannel until StopChannel, and _held counts timed-mode seconds in
        /// between.
        /// </summary>
        bool _channel;
        float _held;
        /// <summary>
        /// The wheel is read only while no charge runs, so this copy is the mode the whole charge
        /// finishes in.
        /// </summary>
        int _modeAtStart;              // 0 Reanimacja, 1 Odrodzenie
        // hold-E
        PerthoSign _eSign;
        float _eHold;
        /// <summary>
        /// Set once any eitr was poured during this press, so releasing it does not also bind.
        /// </summary>
        bool _ePoured;
        // auto-bind watch on death
        bool _wasDead;
        // flow mode
        bool _flowMode;
        /// <summary>
        /// Blocks starting a new charge until the left button is released; set after a refusal and
        /// after each completed cast.
        /// </summary>
        bool _flowRefused;
        /// <summary>
        /// Unscaled time of the next auto-bind check.
        /// </summary>
        float _nextAuto;

        void Update()
        {
            // Without a local player, the input gate, charge and list are reset every frame.
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                _input.Allow(null);
                StopChannel();
                _list.HideImmediate();
                return;
            }
            // These ticks run before the input gate, so luck, spawn, auto-bind, arrival and rescue
            // keep working while casting input is blocked.
            PerthoState.EnsureLoaded(p);
            PerthoLuck.Tick(p, Time.deltaTime);
            PerthoSpawn.Tick(p, false);
            PerthoSygnal.Tick(p);
            TickAutoBind(p);
            WatchArrive(p);
            TickRescue(p);
            if (PerthoState.Rescuing)
                MagiaPeerLook.Shell(p, 0.9f, new Color(1f, 0.82f, 0.4f, 1f));

            // Blocked input clears the E hold, the scroll latch, the calm hint and any dispel
            // hold, besides the charge and list.
            if (!_input.Allow(p))
            {
                StopChannel();
                _eSign = null; _eHold = 0f; _ePoured = false;
                _list.HideImmediate();
                MagiaScrollLatch.Set("Pertho", false);
                MagiaHintHud.Clear("Pertho.spokoj");
                MagiaDispelHold.Cancel("Pertho");
                return;
            }

            bool mb1 = Input.GetMouseButton(1);
            PerthoSign target = PerthoSign.AimedOwn();
            // A right-button press on a sign that is not the player's own only calls
            // MagiaEditLock.Foreign.
            if (Input.GetMouseButtonDown(1) && target == null
                && PerthoSign.AimedAny() != null)
                MagiaEditLock.Foreign();
            bool lifting = mb1 && target != null;
            // Label for the dispel hold: the rounded poured amount to be lost, in Y or eitru
            // depending on MagiaEnergyLabels.PourY.
            string pourLabel = lifting ? "przepadnie " + Mathf.RoundToInt(target.Poured)
                + (MagiaEnergyLabels.PourY ? " Y" : " eitru") : null;
            // The hold is keyed by the aimed sign's instance id, or 0 when not lifting.
            if (MagiaDispelHold.Ready("Pertho", lifting
                ? target.GetInstanceID() : 0, lifting, mb1, pourLabel))
            {
                try
                {
                    // Destroying the sign drops its poured stock, and PerthoSpawn forgets the
                    // player when it is on.
                    MagiaOwn.Destroy(target.gameObject);
                    if (PerthoSpawn.On) PerthoSpawn.Forget(p);
                }
                catch (Exception e) { MagiaLog.Site("RuneOfPertho/PerthoCaster.Update#1", e); }
                p.Message(MessageHud.MessageType.Center,
                    "Znak Pertho zdjęty. Zapas przepadł.");
            }
            // While the right button is held on the own sign, nothing else runs this frame: no
            // casting, no E handling, no list.
            if (lifting) { _list.HideImmediate(); return; }

            bool wandOn = BookOn(p);
            MagiaScrollLatch.Set("Pertho", wandOn);

            if (!wandOn)
            {
                // Without the book, E can still pour when MagiaPourGate allows it, but pourOnly
                // rules out binding. Otherwise any E hold in progress is dropped.
                if (MagiaPourGate.Allowed(p)) ReadUse(p, pourOnly: true);
                else { _eSign = null; _eHold = 0f; }
                StopChannel();
                _list.HideImmediate();
                MagiaHintHud.Clear("Pertho.spokoj");
                return;
            }
            // Mode changes from the wheel are ignored mid-charge and saved as soon as they happen.
            if (!_channel)
            {
                int dir = MagiaScrollLatch.ReadSign();
                if (dir > 0) PerthoState.Mode = 0;    // up = Reanimacja
                if (dir < 0) PerthoState.Mode = 1;    // down = Odrodzenie
                if (dir != 0) PerthoState.Save(p);
            }
            ReadUse(p);

            bool mb0 = Input.GetMouseButton(0);
            // The right button or releasing the left button cancels a running charge.
            if (_channel && (mb1 || !mb0)) { StopChannel(); return; }
            if (!mb0) _flowRefused = false;
            // A charge starts only when the player is not aiming at the own sign, so left-clicking
            // the sign never casts.
            if (!_channel && mb0 && target == null && !_flowRefused) BeginChannel(p);
            if (_channel) TickChannel(p);
            else MagiaHintHud.Clear("Pertho.spokoj");

            // The list shows the owned sign even when it is not aimed at, with its poured view
            // rounded; 0 and unbound when there is none.
            PerthoSign own = PerthoSign.OwnOf(p.GetPlayerID());
            int poured = own != null ? Mathf.RoundToInt(own.PouredView) : 0;
            bool bound = own != null && own.Bound;
            _list.Show(PerthoState.Mode, PerthoState.ReanimReady, bound, poured,
                PerthoState.Rescuing);
        }

        // Called once the own sign is bound as the return point.
        static void BoundDone()
        {
            // Called directly or as the BindDeferred callback, so it reads the local player again
            // rather than taking one.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // A ready Reanimacja is refunded when a return point gets bound.
            if (PerthoState.ReanimReady) PerthoState.Refund(p);
            p.Message(MessageHud.MessageType.Center,
                "Odrodzenie gotowe. To twój punkt powrotu.");
        }

        // Auto-bind: about once a second, a full own sign that is not bound yet
        // gets bound the same way as a short E, when the rules allow it.
        void TickAutoBind(Player p)
        {
            // Throttled on unscaled time, so the once-a-second rate ignores the game's time scale.
            if (Time.unscaledTime < _nextAuto) return;
            _nextAuto = Time.unscaledTime + 1f;
            try
            {
                bool dead = p.IsDead();
                PerthoSign own = PerthoSign.OwnOf(p.GetPlayerID());
                // Diagnostic only: a sign at 699.5 or more counts as full, and being full while
                // unbound is reported with the three factors that can hold binding back.
                if (own != null && own.Poured + 0.5f >= 700f && !own.Bound)
                    PerthoSygnal.Dz("przypisanie",
                        "pełny znak bez przypisanego powrotu: Reanimacja czeka="
                        + PerthoState.ReanimReady
                        + ", przypisanie czeka=" + own.BoundPending
                        + ", klucz samoprzypisania=" + PerthoSygnal.AutoOn,
                        false);
                // MagiaPerthoSpawnRules.AutoBind gets the switch, the sign state, the readiness,
                // death, the poured amount and the 700 target, and decides on its own.
                if (!MagiaPerthoSpawnRules.AutoBind(PerthoSygnal.AutoOn,
                    own != null, own != null && own.Bound,
                    own != null && own.BoundPending, PerthoState.ReanimReady,
                    dead, own != null ? own.Poured : 0f, 700f))
                    return;
                PerthoSygnal.Dz("przypisanie", "przypisuję pełny znak sam (jak krótkie E)", true);
                // If BindDeferred returns false, BoundDone runs at once; otherwise it is handed
                // over as the callback.
                if (!own.BindDeferred(BoundDone)) BoundDone();
            }
            catch (Exception e) { MagiaLog.Site("PerthoCaster.TickAutoBind", e); }
        }

        // Respawn: coming back alive (or a pending spawn) counts as arriving.
        void WatchArrive(Player p)
        {
            bool dead = false;
            // A failing IsDead is logged and treated as alive.
            try { dead = p.IsDead(); } catch (Exception e) { MagiaLog.Site("PerthoCaster.WatchArrive#1", e); }
            // Arrival fires on the dead-to-alive edge, and also on every alive frame while
            // PerthoSpawn.Pending stays true.
            if (!dead && (_wasDead || PerthoSpawn.Pending)) PerthoSign.Arrive(p);
            _wasDead = dead;
        }

        // Rescue countdown: 5 s of invulnerability with healing, then resistance until 15 s.
        void TickRescue(Player p)
        {
            // A RescueStart of 0 or less means no rescue is running.
            if (PerthoState.RescueStart <= 0f) return;
            float el = Time.time - PerthoState.RescueStart;
            // Example: 3 s in, it heals 45 hit points over a second and the hint reads
            // "nietykalność 2.0 s". At 8 s healing has stopped and it reads "odporność 7.0 s". At
            // 15 s the rescue ends.
            if (el < 5f)
            {
                try { p.Heal(15f * Time.deltaTime); } catch (Exception e) { MagiaLog.Site("RuneOfPertho/PerthoCaster.TickRescue#1", e); }
            }
            if (el >= 15f)
            {
                PerthoState.EndRescue(p);
                MagiaHintHud.Clear("Pertho.ratunek");
                return;
            }
            float immortalLeft = Mathf.Max(0f, 5f - el);
            float resistLeft = Mathf.Max(0f, 15f - el);
            // The 0.05 s margin switches to the resistance text before the invulnerability count
            // would show 0.0.
            string t = immortalLeft > 0.05f
                ? "Pertho · nietykalność " + immortalLeft.ToString("0.0") + " s"
                : "Pertho · odporność " + resistLeft.ToString("0.0") + " s";
            MagiaHintHud.Set("Pertho.ratunek", "<color=#D9D0F2>" + t + "</color>", 40f);
        }

        // Start of the ritual: captures the mode; in flow mode a refused cast
        // never starts charging.
        void BeginChannel(Player p)
        {
            // The flow setting is captured per charge, so a change during the charge does not
            // switch paths.
            _flowMode = PerthoState.FlowMode;
            if (_flowMode)
            {
                string refusal = FlowRefusal(p, PerthoState.Mode);
                // Setting _flowRefused stops a held button from retrying every frame and repeating
                // the message.
                if (refusal != null) { _flowRefused = true; p.Message(MessageHud.MessageType.Center, refusal); return; }
            }
            _channel = true;
            _held = 0f;
            _modeAtStart = PerthoState.Mode;
            // Bar targets match the timed costs: 10 for the sign, 150 for the Reanimacja.
            if (_flowMode) _flow.Begin(_modeAtStart == 1 ? 10f : 150f);
        }

        // Same refusals as commit, verdict up front (a refused charge never runs).
        static string FlowRefusal(Player p, int mode)
        {
            // Mode 1 is refused only when the player already owns a sign. Mode 0 is refused by a
            // running rescue or a ready Reanimacja.
            if (mode == 1)
                return PerthoSign.OwnOf(p.GetPlayerID()) != null
                    ? "Najpierw zdejmij swój znak Pertho." : null;
            if (PerthoState.Rescuing) return "Ratunek jeszcze trwa.";
            if (PerthoState.ReanimReady) return "Reanimacja już czeka.";
            return null;
        }

        void TickChannel(Player p)
        {
            if (_flowMode) { TickChannelFlow(p); return; }

            _held += Time.deltaTime;
            // The timed charge length comes from PrepSeconds for the current level and is re-read
            // each frame.
            float dur = PerthoState.PrepSeconds(PerthoState.Level());
            string name = _modeAtStart == 1 ? "Odrodzenie" : "Reanimacja";
            float left = Mathf.Max(0f, dur - _held);
            MagiaHintHud.Set("Pertho.kanal", "<color=#D9D0F2>Pertho: " + name + " · "
                + left.ToString("0.0") + " s</color>", 40f);
            Vector3 gp;
            // In sign mode the ring previews where the sign would land, but unlike flow mode the
            // timer keeps running without ground.
            if (_modeAtStart == 1 && Ground(p, out gp))
                MagiaPlaceRing.Show("Pertho", gp, 1.2f,
                    new Color(0.72f, 0.68f, 0.95f, 0.85f));
            // The 0.02 s margin lets accumulated frame times finish the charge without waiting one
            // extra frame.
            if (_held + 0.02f < dur) return;

            _flowRefused = true;    // button still held; one cast per press
            StopChannel();
            if (_modeAtStart == 1) FinishSign(p); else FinishReanim(p);
        }

        // Flow ritual: charges over 10 s (sign) or 150 s (Reanimacja) and pauses
        // while no ground is aimed at for the sign. A full charge commits.
        void TickChannelFlow(Player p)
        {
            string name = _modeAtStart == 1 ? "Odrodzenie" : "Reanimacja";
            bool ok = true;
            if (_modeAtStart == 1)
            {
                Vector3 gp;
                // Without ground the bar pauses and the ring hides, so a flow sign charge never
                // completes while aiming at nothing.
                ok = Ground(p, out gp);
                if (ok) MagiaPlaceRing.Show("Pertho", gp, 1.2f,
                    new Color(0.72f, 0.68f, 0.95f, 0.85f));
                else MagiaPlaceRing.Hide("Pertho");
            }
            if (ok) _flow.Tick(); else _flow.Pause();
            MagiaHintHud.Set("Pertho.kanal", "<color=#D9D0F2>Pertho: " + name + " · "
                + _flow.Bar + "</color>", 40f);
            if (!_flow.Full) return;

            _flow.Fire();
            _flowRefused = true;    // button still held; one cast per press
            StopChannel();
            if (_modeAtStart == 1) FinishSign(p); else FinishReanim(p);
        }

        void FinishReanim(Player p)
        {
            // Checked again at commit because the state can change during a long charge.
            if (PerthoState.Rescuing)
            {
                p.Message(MessageHud.MessageType.Center, "Ratunek jeszcze trwa."); return;
            }
            if (PerthoState.ReanimReady)
            {
                p.Message(MessageHud.MessageType.Center, "Reanimacja już czeka."); return;
            }
            if (_flowMode)
            {
                // The own sign is unbound before the Reanimacja is locked, on the flow path and
                // the timed path alike.
                PerthoSign.UnbindOwn(p.GetPlayerID());
                if (!PerthoState.TryLockFlow(p))
                {
                    p.Message(MessageHud.MessageType.Center, "Reanimacja już czeka."); return;
                }
                try { MagiaRuneStats.AddCast(MagiaRuneId.Pertho); } catch (Exception e) { MagiaLog.Site("PerthoCaster.FinishReanim#3", e); }
                p.Message(MessageHud.MessageType.Center,
                    MagiaYLabelRules.PerthoReady(true));
                return;
            }
            // Timed mode needs 150 both available now and within capacity, with a 0.01 tolerance
            // for float error.
            if (MagiaEnergy.Peek(p) + 0.01f < 150f ||
                MagiaEnergy.Cap(p) + 0.01f < 150f)
            {
                p.Message(MessageHud.MessageType.Center,
                    "Potrzebujesz 150 dostępnego eitru."); return;
            }
            PerthoSign.UnbindOwn(p.GetPlayerID());
            // A failed lock gives the same message as too little eitr.
            if (!PerthoState.TryLock(p))
            {
                p.Message(MessageHud.MessageType.Center,
                    "Potrzebujesz 150 dostępnego eitru."); return;
            }
            try { MagiaRuneStats.AddCast(MagiaRuneId.Pertho); } catch (Exception e) { MagiaLog.Site("PerthoCaster.FinishReanim#1", e); }
            try { MagiaRuneStats.AddEitr(MagiaRuneId.Pertho, 150f); } catch (Exception e) { MagiaLog.Site("PerthoCaster.FinishReanim#2", e); }
            p.Message(MessageHud.MessageType.Center,
                "Reanimacja gotowa. Rezerwa 150.");
        }

        void FinishSign(Player p)
        {
            long me = p.GetPlayerID();
            // When TryLay accepts the placement, only the cast is counted and no sign is spawned
            // here.
            if (MagiaObjSpell.TryLay(MagiaRuneId.Pertho))
            {
                try { MagiaRuneStats.AddCast(MagiaRuneId.Pertho); }
                catch (Exception e) { MagiaLog.Site("PerthoCaster.FinishSign#573", e); }
                return;
            }
            // Check first, so no eitr is charged for a placement that can't happen.
            if (PerthoSign.OwnOf(me) != null)
            {
                p.Message(MessageHud.MessageType.Center,
                    "Najpierw zdejmij swój znak Pertho."); return;
            }
            Vector3 pos;
            if (!Ground(p, out pos))
            {
                p.Message(MessageHud.MessageType.Center,
                    "Tu nie ma miejsca na znak."); return;
            }
            // In flow mode the bar already covered the cost, so the sign is spawned without
            // paying.
            if (_flowMode)
            {
                if (!PerthoSign.Spawn(pos, me))
                { p.Message(MessageHud.MessageType.Center, "Znak się nie postawił."); return; }
                try { MagiaRuneStats.AddCast(MagiaRuneId.Pertho); } catch (Exception e) { MagiaLog.Site("PerthoCaster.FinishSign#3", e); }
                p.Message(MessageHud.MessageType.Center,
                    "Pusty znak Pertho. Napełnij go z paska.");
                return;
            }
            // Timed mode pays 10 before spawning, so the refund below reverses it if Spawn fails.
            if (MagiaEnergy.Peek(p) + 0.01f < 10f)
            {
                p.Message(MessageHud.MessageType.Center,
                    "Za mało eitru na znak."); return;
            }
            MagiaEnergy.Pay(p, 10f, EnergyUse.Cast);
            if (!PerthoSign.Spawn(pos, me))
            {
                MagiaEnergy.RefundFor(p, 10f, RefundKind.Pertho);   // nic nie postawione, nic nie traci
                p.Message(MessageHud.MessageType.Center, "Znak się nie postawił."); return;
            }
            try { MagiaRuneStats.AddCast(MagiaRuneId.Pertho); } catch (Exception e) { MagiaLog.Site("PerthoCaster.FinishSign#1", e); }
            try { MagiaRuneStats.AddEitr(MagiaRuneId.Pertho, 10f); } catch (Exception e) { MagiaLog.Site("PerthoCaster.FinishSign#2", e); }
            p.Message(MessageHud.MessageType.Center,
                "Pusty znak Pertho. Napełnij go z paska.");
        }

        // Hold [E] on the own sign: past 0.6 s it pours toward 700 at 25 eitr/s;
        // a short press on a full sign binds it as the return point.
        void ReadUse(Player p, bool pourOnly = false)
        {
            PerthoSign own = PerthoSign.AimedOwn();
            bool down = false, held = false, up = false;
            try
            {
                // Game bindings are tried first; the raw E key is used only when none of them
                // reports anything or the read throws.
                down = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
                held = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
                up = ZInput.GetButtonUp("Use") || ZInput.GetButtonUp("JoyUse");
            }
            catch (Exception e) { MagiaLog.Site("PerthoCaster.ReadUse#1", e); }
            if (!down && !held && !up)
            {
                down = Input.GetKeyDown(KeyCode.E);
                held = Input.GetKey(KeyCode.E);
                up = Input.GetKeyUp(KeyCode.E);
            }
            // Not aiming at the own sign cancels the hold, and the next press must start over.
            if (own == null)
            {
                _eSign = null; _eHold = 0f;
                return;
            }
            if (down) { _eHold = 0f; _ePoured = false; _eSign = own; }
            if (held && _eSign == own)
            {
                _eHold += Time.deltaTime;
                // Below Tap the hold shows progress; the label adds the binding hint only when
                // binding is possible.
                if (_eHold < Tap)
                    MagiaEHold.Show(_eHold, pourOnly ? "wlewanie"
                        : "wlewanie (puść wcześniej = ustaw powrót)", Tap);
                // Example: at 0.02 s per frame, step is 0.5; with PouredView 699.8, cap is 0.2, so
                // 0.2 is poured. Without flow the amount is also capped by available eitr minus
                // the sign's unpaid eitr, and a result of 0.001 or less pours nothing.
                if (_eHold >= Tap && own.PouredView + 0.5f < 700f)
                {
                    _ePoured = true;
                    float step = 25f * Time.deltaTime;
                    float cap = 700f - own.PouredView;
                    float pay = MagiaEnergy.FlowOn
                        ? MagiaEnergy.FlowGrant("wlew:Pertho", Mathf.Max(0f, Mathf.Min(step, cap)))
                        : Mathf.Min(step, Mathf.Min(cap, MagiaEnergy.Peek(p) - own.UnpaidEitr));
                    // When TryPourTx declines the amount, it is paid here and added to the sign
                    // directly.
                    if (pay > 0.001f && !own.TryPourTx(pay)) { Pay(p, pay); own.AddPoured(pay); }
                }
            }
            // Binding needs a release with no pour during this press. A long hold on a sign that
            // is already full pours nothing, so its release binds as well.
            if (!pourOnly && up && _eSign == own && !_ePoured
                && own.Poured + 0.5f >= 700f && !own.Bound
                && !own.BoundPending && !own.BindDeferred(BoundDone)) BoundDone();
            // Clearing on the release frame means the next press must begin with a fresh down.
            if (!held) _eSign = null;
        }

        internal static void Pay(Player p, float eitr)
        {
            // In flow mode the pour is already granted from the bar.
            if (MagiaEnergy.FlowOn) return;
            // Outside flow mode the pour is charged as EnergyUse.Pour and counted in the rune
            // stats.
            MagiaEnergy.Pay(p, eitr, EnergyUse.Pour);
            try { MagiaRuneStats.AddEitr(MagiaRuneId.Pertho, eitr); } catch (Exception e) { MagiaLog.Site("PerthoCaster.ReadUse#2", e); }
        }

        void StopChannel()
        {
            // Called on many idle paths every frame, and it aborts the flow charge each time with
            // the same reason.
            _flow.Abort("puszczono przed 100% albo przerwano");
            _channel = false;
            _held = 0f;
            MagiaHintHud.Clear("Pertho.kanal");
            MagiaPlaceRing.Hide("Pertho");
        }

        static bool Ground(Player p, out Vector3 point)
        {
            // On failure the point stays at the player's feet, and callers ignore it.
            point = p.transform.position;
            Camera cam = Camera.main;
            if (cam == null) return false;
            // Ray from the screen centre, up to 12 m, over all layers, ignoring triggers.
            if (!Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)),
                out RaycastHit hit, 12f, ~0,
                QueryTriggerInteraction.Ignore))
                return false;
            // A hit on any Character, the player included, is rejected as ground.
            if (hit.collider != null && hit.collider.GetComponentInParent<Character>()
                != null) return false;
            point = hit.point;
            return true;
        }

        static bool BookOn(Player p)
        {
            // The book must be equipped and must currently act as the Pertho rune.
            if (!MagiaBookAccess.IsBookEquipped(p)) return false;
            ItemDrop.ItemData item = MagiaCasterKit.BookItem(p);
            return MagiaBookAccess.IsBookActingAs(MagiaRuneId.Pertho, item);
        }
    }

    // Patches: incoming damage to the local player is cancelled or reduced
    // during a rescue, a ready Reanimacja stands in for death, and the max
    // eitr reading leaves out the held 150 reserve.
    internal static class PerthoGuard
    {
        /// <summary>
        /// Each patch is applied only if its method is found. All patches share one try, so an
        /// exception skips the ones after it and is logged as a warning.
        /// </summary>
        internal static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Character), "Damage");
                if (m != null)
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(PerthoGuard), "OnDamage"));
                MethodInfo od = AccessTools.Method(typeof(Player), "OnDeath");
                if (od != null)
                    harmony.Patch(od, prefix: new HarmonyMethod(typeof(PerthoGuard), "OnDeath"));
                MethodInfo me = AccessTools.Method(typeof(Player), "GetMaxEitr");
                if (me != null)
                    harmony.Patch(me, postfix: new HarmonyMethod(typeof(PerthoGuard), "OnMaxEitr"));
                PerthoLuck.Apply(harmony);
                PerthoSpawn.Apply(harmony);
            }
            catch (Exception e) { RuneOfPerthoPlugin.Log.LogWarning("Pertho patch: " + e.Message); }
        }

        static void OnDamage(Character __instance, HitData hit)
        {
            try
            {
                // Only the local player is affected, and only while a rescue runs: damage becomes
                // zero while immortal, otherwise it is scaled by ResistLeft for the current level.
                if (hit == null || __instance == null) return;
                Player pl = __instance as Player;
                if (pl == null || pl != Player.m_localPlayer) return;
                if (!PerthoState.Rescuing) return;
                if (PerthoState.Immortal) hit.ApplyModifier(0f);
                else hit.ApplyModifier(PerthoState.ResistLeft(PerthoState.Level()));
            }
            catch (Exception e) { MagiaLog.Site("PerthoGuard.OnDamage#1", e); }
        }

        // Before Player.OnDeath: with a ready Reanimacja the death doesn't
        // happen, return false and the rescue stands in. Otherwise the spawn
        // is redirected and the game dies normally.
        static bool OnDeath(Player __instance)
        {
            try
            {
                // Returning false skips the game's own OnDeath; returning true, including after an
                // exception, lets the death go ahead.
                if (__instance == null || __instance != Player.m_localPlayer) return true;
                PerthoSygnal.Dz("śmierć-ochrona", "Player.OnDeath: Reanimacja gotowa="
                    + PerthoState.ReanimReady + (PerthoState.ReanimReady
                        ? " (uratuje cię zamiast odrodzenia)" : " (brak – idzie odrodzenie)"), true);
                if (PerthoState.TryRescue(__instance)) return false;
                // Without a rescue, the spawn is redirected before the normal death runs.
                PerthoSign.RedirectSpawn(__instance);
            }
            catch (Exception e) { MagiaLog.Site("PerthoGuard.OnDeath#1", e); }
            return true;
        }

        static void OnMaxEitr(Player __instance, ref float __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (!PerthoState.HoldsReserve) return;
            // Example: a max of 200 reads as 50 while the reserve is held, and 120 reads as 0
            // because of the clamp.
            __result = Mathf.Max(0f, __result - 150f);
        }
    }
}
