using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfPertho
{
/// <summary>
/// Casts the Pertho rune. With the book, a held LMB places a return sign or
/// walks back to the chosen grave. E pours eitr into the own sign and binds it.
/// </summary>
public class PerthoCaster : MonoBehaviour
{
    private const float Tap = 0.6f;

    private bool _channel;
    private float _held;
    private int _modeAtStart;
    private bool _flowMode;
    private bool _flowRefused;
    private readonly MagiaRuneInputLatch _input = new MagiaRuneInputLatch();
    private readonly PerthoList _list = new PerthoList();
    private readonly MagiaFlowCharge _flow = new MagiaFlowCharge("Pertho");
    private Vector3 _gravePos;
    // E: hold to pour into the aimed sign, a release before any pour binds a full sign.
    private PerthoSign _eSign;
    private float _eHold;
    private bool _ePoured;
    private bool _wasDead;
    private float _nextAuto;

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) { _input.Allow(null); StopChannel(); _list.HideImmediate(); return; }
        PerthoState.EnsureLoaded(p);
        PerthoLuck.Tick(p, Time.deltaTime);
        // These run before the input gate, so timers and the bound return keep
        // going while the caster is busy.
        PerthoSpawn.Tick(p, false);
        PerthoSygnal.Tick(p);
        TickAutoBind(p);
        WatchArrive(p);
        TickRescue(p);
        PerthoGrave.Tick(p);
        if (PerthoState.Rescuing) MagiaRuniczna.MagiaPeerLook.Shell(p, 0.9f, new Color(1f, 0.82f, 0.4f, 1f));
        // When input is taken elsewhere, every hold, latch and hint this rune owns is cleared so
        // nothing resumes half-done once input returns.
        if (!_input.Allow(p)) { StopChannel(); _eSign = null; _eHold = 0f; _ePoured = false; _list.HideImmediate(); MagiaScrollLatch.Set("Pertho", false); MagiaHintHud.Clear("Pertho.spokoj"); MagiaDispelHold.Cancel("Pertho"); return; }
        bool aimEmpty = Input.GetMouseButton(1);
        PerthoSign live = PerthoSign.AimedOwn();
        // Right-clicking a sign that is not the caster's own reports the edit lock.
        if (Input.GetMouseButtonDown(1) && live == null && PerthoSign.AimedAny() != null) MagiaRuniczna.MagiaEditLock.Foreign();
        PerthoSign firing = aimEmpty ? live : null;
        string cost = firing == null ? null : "przepadnie " + Mathf.RoundToInt(firing.Poured) + (MagiaEnergyLabels.PourY ? " Y" : " eitru");
        // A right-button hold on an own sign removes it, and the eitr poured into it is lost.
        if (MagiaDispelHold.Ready("Pertho", firing != null ? firing.GetInstanceID() : 0, firing != null, aimEmpty, cost))
        {
            try { MagiaOwn.Destroy(firing.gameObject); if (PerthoSpawn.On) PerthoSpawn.Forget(p); } catch (Exception ex) { MagiaLog.Site("RuneOfPertho/PerthoCaster.Update#1", ex); }
            p.Message(MessageHud.MessageType.Center, "Znak Pertho zdjęty. Zapas przepadł.");
        }
        // While a sign is aimed with the right button, this frame does nothing else.
        if (firing != null) { _list.HideImmediate(); return; }
        bool accum = BookOn(p);
        MagiaScrollLatch.Set("Pertho", accum);
        if (!accum)
        {
            // Without the book E only pours.
            if (MagiaPourGate.Allowed(p)) ReadUse(p, true);
            else { _eSign = null; _eHold = 0f; }
            StopChannel(); _list.HideImmediate();
            MagiaHintHud.Clear("Pertho.spokoj");
            return;
        }
        if (!_channel)
        {
            // The wheel moves the selected grave row.
            int step = MagiaScrollLatch.ReadSign();
            // Each wheel step saves the state at once, so the chosen row survives a restart.
            if (step != 0) { PerthoGrave.Scroll(p, step); PerthoState.Save(p); }
            else PerthoGrave.Refresh(p, force: false);
        }
        ReadUse(p);
        bool k = Input.GetMouseButton(0);
        // One cast per held button. Letting go or aiming with the right button
        // ends the channel, and the next one waits for a fresh press.
        if (_channel)
        {
            if (aimEmpty || !k) { StopChannel(); return; }
        }
        // Releasing the left button clears a refusal, so a new press may try again.
        if (!k) _flowRefused = false;
        // A channel never starts while an own sign is aimed, so a left click on a sign does not
        // cast.
        if (!_channel && k && live == null && !_flowRefused) BeginChannel(p);
        if (_channel) TickChannel(p); else MagiaHintHud.Clear("Pertho.spokoj");

        PerthoSign view = PerthoSign.OwnOf(p.GetPlayerID());
        int viewPoured = view != null ? Mathf.RoundToInt(view.PouredView) : 0;
        bool viewBound = view != null && view.Bound;
        _list.Show(PerthoState.Mode, viewBound, viewPoured, PerthoGrave.Head, PerthoGrave.Rows);
    }

    // Shared completion of a bind, from the E release or the automatic bind.
    private static void BoundDone()
    {
        Player p = Player.m_localPlayer; if (p == null) return;
        if (PerthoState.ReanimReady) PerthoState.Refund(p);
        p.Message(MessageHud.MessageType.Center, "Odrodzenie gotowe. To twój punkt powrotu.");
    }

    // Once a second, binds a full own sign on its own when the spawn rules allow it.
    private void TickAutoBind(Player p)
    {
        // Unscaled time keeps this once-a-second check running while the game's time scale is
        // changed.
        if (Time.unscaledTime < _nextAuto) return;
        _nextAuto = Time.unscaledTime + 1f;
        try
        {
            bool dead = p.IsDead();
            PerthoSign mine = PerthoSign.OwnOf(p.GetPlayerID());
            // The same 0.5 margin as the pour counts a sign as full; this line only logs why a
            // full sign is still unbound.
            if (mine != null && mine.Poured + 0.5f >= PerthoState.SignNeed && !mine.Bound)
                PerthoSygnal.Dz("przypisanie", "pełny znak bez przypisanego powrotu: Reanimacja czeka=" + PerthoState.ReanimReady
                    + ", przypisanie czeka=" + mine.BoundPending + ", klucz samoprzypisania=" + PerthoSygnal.AutoOn, false);
            if (!MagiaPerthoSpawnRules.AutoBind(PerthoSygnal.AutoOn, mine != null, mine != null && mine.Bound,
                    mine != null && mine.BoundPending, PerthoState.ReanimReady, dead, mine != null ? mine.Poured : 0f, PerthoState.SignNeed)) return;
            PerthoSygnal.Dz("przypisanie", "przypisuję pełny znak sam (jak krótkie E)", true);
            // When the bind is not deferred, the completion runs here at once; when it is, the
            // sign calls BoundDone later.
            if (!mine.BindDeferred(BoundDone)) BoundDone();
        }
        catch (Exception ex) { MagiaLog.Site("PerthoCaster.TickAutoBind", ex); }
    }

    // A caster alive again after a death, or with a spawn still pending, arrives at the own sign.
    private void WatchArrive(Player p)
    {
        bool dead = false;
        try { dead = p.IsDead(); }
        catch (Exception ex) { MagiaLog.Site("PerthoCaster.WatchArrive#1", ex); }
        // The arrival runs on the first alive frame after a death, or on every alive frame while a
        // spawn is pending.
        if (!dead && (_wasDead || PerthoSpawn.Pending)) PerthoSign.Arrive(p);
        // The death state is stored after the check so the next frame can spot the switch from
        // dead to alive.
        _wasDead = dead;
    }

    /// <summary>
    /// After a rescue: heals during the intangible seconds and shows the
    /// remaining protection until the rescue ends.
    /// </summary>
    private void TickRescue(Player p)
    {
        // A start of zero or less means no rescue is running.
        if (PerthoState.RescueStart <= 0f) return;
        float age = Time.time - PerthoState.RescueStart;
        // The first 5 seconds heal 15 health per second, 75 in all; protection ends after 15
        // seconds.
        if (age < 5f)
        {
            try { p.Heal(15f * Time.deltaTime, true); }
            catch (Exception e) { MagiaLog.Site("RuneOfPertho/PerthoCaster.TickRescue#1", e); }
        }
        if (age >= 15f) { PerthoState.EndRescue(p); MagiaHintHud.Clear("Pertho.ratunek"); return; }
        float intangible = Mathf.Max(0f, 5f - age);
        float rescue = Mathf.Max(0f, 15f - age);
        // At an age of 3.2 s this shows 1.8 s of intangibility; at 7 s it shows 8.0 s of
        // resistance.
        string remaining = intangible > 0.05f
            ? "Pertho · nietykalność " + intangible.ToString("0.0") + " s"
            : "Pertho · odporność " + rescue.ToString("0.0") + " s";
        MagiaHintHud.Set("Pertho.ratunek", "<color=#D9D0F2>" + remaining + "</color>", 40f);
    }

    private void BeginChannel(Player p)
    {
        _flowMode = PerthoState.FlowMode;
        if (PerthoState.Mode != 1)
        {
            // Grave: the row chosen in the list goes now.
            PerthoGrave.Refresh(p, true);
            PerthoGrave.Entry e = PerthoGrave.Selected;
            string refusal = PerthoGrave.Refusal(p, e);
            if (refusal != null)
            {
                // A held button asks aloud once and then stays out of the way.
                _flowRefused = true;
                p.Message(MessageHud.MessageType.Center, refusal);
                return;
            }
            // Only the grave's position is kept; at the end the entry is looked up again and
            // checked anew, since it may have changed during the channel.
            _gravePos = e.Pos;
        }
        else if (_flowMode)
        {
            string refusal = FlowRefusal(p, PerthoState.Mode);
            if (refusal != null) { _flowRefused = true; p.Message(MessageHud.MessageType.Center, refusal); return; }
        }
        _channel = true;
        _held = 0f;
        _modeAtStart = PerthoState.Mode;
        // The flow charge cost is chosen by the mode fixed at the start, not by the current mode.
        if (_flowMode) _flow.Begin(_modeAtStart == 1 ? PerthoState.PlaceCost : PerthoGrave.Cost);
    }

    // What a held button refuses before the charge: Reanimation while an own
    // sign already stands answers at once.
    private static string FlowRefusal(Player p, int mode)
    {
        if (mode == 1)
        {
            // A second sign is not placed while the first one stands.
            if (PerthoSign.OwnOf(p.GetPlayerID()) != null) return "Najpierw zdejmij swój znak Pertho.";
            return null;
        }
        return null;
    }

    private void TickChannel(Player p)
    {
        if (_flowMode) { TickChannelFlow(p); return; }
        _held += Time.deltaTime;
        float needed = PerthoState.PrepSeconds(PerthoState.Level());
        string label = _modeAtStart == 1 ? "Odrodzenie" : "Powrót do grobu";
        float remaining = Mathf.Max(0f, needed - _held);
        MagiaHintHud.Set("Pertho.kanal",
            "<color=#D9D0F2>Pertho: " + label + " · " + remaining.ToString("0.0") + " s</color>", 40f);
        // A ring on the floor marks where the sign will stand.
        Vector3 spot;
        if (_modeAtStart == 1 && Ground(p, out spot))
            MagiaPlaceRing.Show("Pertho", spot, 1.2f, new Color(0.72f, 0.68f, 0.95f, 0.85f));
        // The 0.02 s slack lets a hold that lands a frame short of the prep time still complete,
        // instead of waiting one more frame.
        if (_held + 0.02f < needed) return;
        // After completing, the held button must be released before another channel can start.
        _flowRefused = true;
        StopChannel();
        if (_modeAtStart == 1) FinishSign(p);
        else FinishGrave(p);
    }

    private void TickChannelFlow(Player p)
    {
        string label = _modeAtStart == 1 ? "Odrodzenie" : "Powrót do grobu";
        bool landing = true;
        if (_modeAtStart == 1)
        {
            Vector3 spot;
            landing = Ground(p, out spot);
            if (landing) MagiaPlaceRing.Show("Pertho", spot, 1.2f, new Color(0.72f, 0.68f, 0.95f, 0.85f));
            else MagiaPlaceRing.Hide("Pertho");
        }
        // With no ground under the aim the flow charge pauses instead of failing.
        if (landing) _flow.Tick(); else _flow.Pause();
        MagiaHintHud.Set("Pertho.kanal", "<color=#D9D0F2>Pertho: " + label + " · " + _flow.Bar + "</color>", 40f);
        if (!_flow.Full) return;
        _flow.Fire();
        // After firing, the held button must be released before another channel can start.
        _flowRefused = true;
        StopChannel();
        if (_modeAtStart == 1) FinishSign(p);
        else FinishGrave(p);
    }

    private void FinishGrave(Player p)
    {
        PerthoGrave.Entry e = PerthoGrave.Find(p, _gravePos);
        string refusal = PerthoGrave.Refusal(p, e);
        if (refusal != null) { p.Message(MessageHud.MessageType.Center, refusal); return; }
        float dc = PerthoGrave.Cost;
        // The eitr is checked before the walk but paid only once the walk has gone through; a
        // failed walk costs nothing.
        if (!_flowMode && MagiaEnergy.Peek(p) + 0.01f < dc)
        { p.Message(MessageHud.MessageType.Center, "Potrzebujesz " + Mathf.RoundToInt(dc) + " eitru."); return; }
        if (!PerthoGrave.Go(p, e)) { p.Message(MessageHud.MessageType.Center, "Przejście się nie udało."); return; }
        if (!_flowMode && dc > 0f)
        {
            MagiaEnergy.Pay(p, dc, EnergyUse.Cast);
            try { MagiaRuneStats.AddEitr(MagiaRuneId.Pertho, dc); } catch (Exception ex) { MagiaLog.Site("PerthoCaster.FinishGrave#2", ex); }
        }
        try { MagiaRuneStats.AddCast(MagiaRuneId.Pertho); }
        catch (Exception ex) { MagiaLog.Site("PerthoCaster.FinishGrave#1", ex); }
        p.Message(MessageHud.MessageType.Center, "Pertho: " + e.Label + " – przejście.");
    }

    private void FinishSign(Player p)
    {
        long me = p.GetPlayerID();
        // When the object spell takes the lay, the cast is counted and no sign is placed.
        if (MagiaObjSpell.TryLay(MagiaRuneId.Pertho)) { try { MagiaRuneStats.AddCast(MagiaRuneId.Pertho); } catch (Exception ex) { MagiaLog.Site("PerthoCaster.FinishSign#573", ex); } return; }
        if (PerthoSign.OwnOf(me) != null) { p.Message(MessageHud.MessageType.Center, "Najpierw zdejmij swój znak Pertho."); return; }
        Vector3 at;
        if (!Ground(p, out at)) { p.Message(MessageHud.MessageType.Center, "Tu nie ma miejsca na znak."); return; }
        // Flow route: the placement is a costless hold-completion.
        if (_flowMode)
        {
            if (!PerthoSign.Spawn(at, me))
            { p.Message(MessageHud.MessageType.Center, "Znak się nie postawił."); return; }
            try { MagiaRuneStats.AddCast(MagiaRuneId.Pertho); } catch (Exception ex) { MagiaLog.Site("PerthoCaster.FinishSign#3", ex); }
            p.Message(MessageHud.MessageType.Center, "Pusty znak Pertho. Napełnij go z paska.");
            return;
        }
        if (MagiaEnergy.Peek(p) + 0.01f < PerthoState.PlaceCost)
        { p.Message(MessageHud.MessageType.Center, "Za mało eitru na znak."); return; }
        // The placement cost is paid first and refunded if the sign fails to spawn.
        MagiaEnergy.Pay(p, PerthoState.PlaceCost, EnergyUse.Cast);
        if (!PerthoSign.Spawn(at, me))
        {
            MagiaEnergy.RefundFor(p, PerthoState.PlaceCost, RefundKind.Pertho);
            p.Message(MessageHud.MessageType.Center, "Znak się nie postawił.");
            return;
        }
        try
        {
            MagiaRuneStats.AddCast(MagiaRuneId.Pertho);
        }
        catch (Exception ex) { MagiaLog.Site("PerthoCaster.FinishSign#1", ex); }
        try
        {
            MagiaRuneStats.AddEitr(MagiaRuneId.Pertho, PerthoState.PlaceCost);
        }
        catch (Exception ex) { MagiaLog.Site("PerthoCaster.FinishSign#2", ex); }
        p.Message(MessageHud.MessageType.Center, "Pusty znak Pertho. Napełnij go z paska.");
    }

    /// <summary>
    /// A held E pours eitr into the aimed own sign; a release before any pour
    /// binds a full sign.
    /// </summary>
    private void ReadUse(Player p, bool pourOnly = false)
    {
        PerthoSign aimed = PerthoSign.AimedOwn();
        bool down = false, hold = false, up = false;
        try
        {
            down = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
            hold = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
            up = ZInput.GetButtonUp("Use") || ZInput.GetButtonUp("JoyUse");
        }
        catch (Exception e) { MagiaLog.Site("PerthoCaster.ReadUse#1", e); }
        // The raw E key is read only when the Use and JoyUse buttons report nothing, including
        // when reading them threw.
        if (!down && !hold && !up)
        {
            // Nothing from the input layer: plain key reads.
            down = Input.GetKeyDown(KeyCode.E);
            hold = Input.GetKey(KeyCode.E);
            up = Input.GetKeyUp(KeyCode.E);
        }
        // Looking away from an own sign drops the hold, so moving the aim off and back restarts
        // the tap timer.
        if (aimed == null) { _eSign = null; _eHold = 0f; return; }
        // A fresh press resets the hold time and the poured flag and remembers which sign was
        // pressed.
        if (down) { _eHold = 0f; _ePoured = false; _eSign = aimed; }
        if (hold && _eSign == aimed)
        {
            _eHold += Time.deltaTime;
            if (_eHold < Tap) MagiaEHold.Show(_eHold, pourOnly ? "wlewanie" : "wlewanie (puść wcześniej = ustaw powrót)", Tap);
            // Pour until the sign is full.
            if (_eHold >= Tap && aimed.PouredView + 0.5f < PerthoState.SignNeed)
            {
                _ePoured = true;
                MagiaChargeFx.Pour(MagiaRuneId.Pertho, aimed.transform.position, aimed.PouredView / Mathf.Max(1, PerthoState.SignNeed));
                // Never past the requirement, and never more than the caster has.
                float poured = 25f * Time.deltaTime;
                float span = PerthoState.SignNeed - aimed.PouredView;
                float fill = MagiaEnergy.FlowOn
                    ? MagiaEnergy.FlowGrant("wlew:Pertho", Mathf.Max(0f, Mathf.Min(poured, span)))
                    : Mathf.Min(Mathf.Min(poured, span), MagiaEnergy.Peek(p) - aimed.UnpaidEitr);
                // A pour first tries the sign's own transaction; only when that declines is the
                // eitr paid here and added to the sign, so a pour is never charged twice.
                if (fill > 0.001f && !aimed.TryPourTx(fill)) { Pay(p, fill); aimed.AddPoured(fill); }
            }
        }
        // A bind needs an E release on the same sign that was pressed, with nothing poured during
        // the hold, a full sign, and no bind done or pending; a long pour that fills the sign
        // therefore does not bind on that release.
        if (!pourOnly && up && _eSign == aimed && !_ePoured && aimed.Poured + 0.5f >= PerthoState.SignNeed && !aimed.Bound && !aimed.BoundPending)
            // The bind may be deferred; the completion runs then (BoundDone).
            if (!aimed.BindDeferred(BoundDone)) BoundDone();
        // Letting go of E forgets the pressed sign, so a later hold counts only after a fresh
        // press on it.
        if (!hold) _eSign = null;
    }

    /// <summary>Pays for a pour and records the spent eitr.</summary>
    internal static void Pay(Player p, float eitr)
    {
        // In flow mode the energy is granted by the flow, so no payment is taken here.
        if (MagiaEnergy.FlowOn) return;
        MagiaEnergy.Pay(p, eitr, EnergyUse.Pour);
        try { MagiaRuneStats.AddEitr(MagiaRuneId.Pertho, eitr); }
        catch (Exception e) { MagiaLog.Site("PerthoCaster.ReadUse#2", e); }
    }

    private void StopChannel()
    {
        // Aborting is called on every stop, including stops when no flow charge was begun.
        _flow.Abort("puszczono przed 100% albo przerwano");
        _channel = false; _held = 0f;
        MagiaHintHud.Clear("Pertho.kanal");
        MagiaPlaceRing.Hide("Pertho");
    }

    private static bool Ground(Player p, out Vector3 point)
    {
        point = p.transform.position;
        Camera cam = Camera.main;
        if (cam == null) return false;
        // The ray goes from the screen centre up to 12 units and ignores triggers.
        if (!Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)),
                out RaycastHit hit, 12f, -1, QueryTriggerInteraction.Ignore)) return false;
        // Aiming at a body places no sign.
        if (hit.collider != null && hit.collider.GetComponentInParent<Character>() != null) return false;
        point = hit.point;
        return true;
    }

    private static bool BookOn(Player p) => MagiaBookAccess.IsBookEquipped(p) && MagiaBookAccess.IsBookActingAs(MagiaRuneId.Pertho, MagiaCasterKit.BookItem(p));
}
}
