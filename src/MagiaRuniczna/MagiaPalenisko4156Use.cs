/*
 * Keeps a fire-pit-based hearth running on flow instead of wood, with networked state held in its
 * ZDO. Harmony prefixes on Fireplace route Interact, hover and UseItem for hearths carrying this
 * component, while other fireplaces keep native behaviour. Each client's Update tells a short E
 * press from a 0.6 s hold. A tap sends RPC_On. A hold draws flow through MagiaEnergyPalenisko4156,
 * collects it in _pending and sends it every 0.25 s with RPC_Add. The owner alone writes flow, the
 * lit flag and the burn tick to the ZDO. Its TickBurn burns flow by network time and sets the
 * native "fuel" value, which every client watches to refresh the fire visuals.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // "Runiczne palenisko" — runiczne ognisko żywione przepływem, bez drewna (MagiaPalenisko4156Rules).
    //
    // Krótkie E zapala i gasi, przytrzymane E napełnia palenisko przepływem.
    // Mechanika sieciowa: RPC -> owner -> ZDO. Owner liczy spalanie od czasu sieciowego
    // i steruje paliwem w zdo, które odczytuje natywne UpdateFireplace.
    //
    // Interact, hover i UseItem idą przez prefiksy Harmony na Fireplace.

    internal sealed class MagiaPalenisko4156Use : MonoBehaviour
    {
        /// <summary>
        /// Both come from the same GameObject in Awake; every use checks them for null.
        /// </summary>
        Fireplace fp;
        ZNetView nv;
        /// <summary>
        /// A process-wide guard so the patches are applied once for all hearths; it is reset if
        /// setup throws, so a later Awake retries.
        /// </summary>
        static bool s_patched;
        /// <summary>
        /// Cached reflection handle to Fireplace.UpdateFireplace, looked up lazily in Refresh.
        /// </summary>
        static System.Reflection.MethodInfo s_upd;

        /// <summary>
        /// _tapTimeout drops an undecided press 5 s after it began; _noFlowMsg throttles centre
        /// messages to one per 3 s.
        /// </summary>
        float _tapTimeout, _noFlowMsg;
        /// <summary>
        /// _pending is flow granted locally but not yet sent to the owner; _sendAt is the earliest
        /// time of the next send.
        /// </summary>
        float _pending, _sendAt;

        // Chwila naciśnięcia i ostatniego wskazania paleniska.
        float _pressAt = -1f, _lastSeen = -1f;

        // Widzę zmianę fuel w zdo i odświeżam.
        float _seenFuel = -1f;
        /// <summary>
        /// _tapPending means a press is still undecided; _longStarted means charging is active;
        /// _granted records a grant since charging began, which OnDestroy checks.
        /// </summary>
        bool _tapPending, _longStarted, _granted;

        void Awake()
        {
            try
            {
                nv = GetComponent<ZNetView>();
                fp = GetComponent<Fireplace>();
                ApplyPatches();
                // RPC handlers are registered only when the view has a ZDO, so this instance
                // handles no RPCs without one.
                if (nv != null && nv.GetZDO() != null)
                {
                    nv.Register<float>(MagiaPalenisko4156Rules.RpcAdd, RPC_Add);
                    nv.Register<bool>(MagiaPalenisko4156Rules.RpcOn, RPC_On);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.UseAwake", ex); }
        }

        void OnDestroy()
        {
            // Closes the energy session if the hearth disappears while charging.
            try { if (_longStarted || _granted) MagiaEnergyPalenisko4156.End(); }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.UseDestroy", ex); }
        }

        void Update()
        {
            // UpdateUse runs on every client; TickBurn returns at once unless this client owns the
            // object.
            try { UpdateUse(); TickBurn(); }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.UseUpdate", ex); }
        }

        ZDO Zdo()
        {
            // Null when the view is missing or invalid; the getters below then fall back to 0 and
            // false.
            try { return nv != null && nv.IsValid() ? nv.GetZDO() : null; }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.Zdo", ex); return null; }
        }

        internal float Flow { get { var z = Zdo(); return z != null ? z.GetFloat(MagiaPalenisko4156Rules.ZFlow, 0f) : 0f; } }
        internal bool WantLit { get { var z = Zdo(); return z != null && z.GetInt(MagiaPalenisko4156Rules.ZOn, 0) != 0; } }
        /// <summary>
        /// Needs both the lit flag and some flow. Example: flag 1 with flow 0.0003 is not lit, so
        /// the hover shows "Out (empty)".
        /// </summary>
        internal bool Lit { get { return WantLit && Flow > 0.0005f; } }
        /// <summary>
        /// Interact refreshes _lastSeen on every call, held or not, so this turns false once calls
        /// stop for 0.5 s.
        /// </summary>
        bool Looking { get { return _lastSeen >= 0f && Time.time - _lastSeen < 0.5f; } }

        // ================= Interakcja (piny Fireplace.*) =================

        // Naciśnięcie E odkładamy do UpdateUse, które rozstrzyga między krótkim E
        // a przytrzymaniem. Zwracamy false.
        internal bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Presses from remote humanoids are ignored.
            if (user == null || user != Player.m_localPlayer) return false;
            _lastSeen = Time.time;
            // Only a fresh press (hold false) starts a decision and resets the charge flag; held
            // calls just refresh _lastSeen.
            if (!hold) { _pressAt = Time.time; _tapPending = true; _longStarted = false; _tapTimeout = Time.time + 5f; }
            return false;
        }

        internal string HoverText()
        {
            // Values come from the ZDO, so every client shows the owner's flow and state.
            string body = MagiaPalenisko4156Rules.HoverBody(MagiaLang.En, Flow,
                MagiaPalenisko4156Rules.MaxFlow, Lit);
            // The "$" key and $KEY_Use in the body are resolved by Localize when localization
            // exists.
            string raw = "$" + MagiaPalenisko4156Rules.Token + "\n" + body;
            return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
        }

        // Przedmiotów palenisko nie przyjmuje, tylko podpowiada, czym się żywi.
        internal bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user == null || user != Player.m_localPlayer) return false;
            var pl = user as Player;
            if (pl != null)
                pl.Message(MessageHud.MessageType.Center,
                    MagiaLang.L("To palenisko żywi się przepływem, nie drewnem.",
                                "This hearth runs on flow, not wood."), 0, null);
            // Reports the use as handled after the message, without taking the item.
            return true;
        }

        // ================= Stan lokalny: interact -> krótkie E / przytrzymanie -> RPC =================

        static bool UseHeld() { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"); }

        void UpdateUse()
        {
            // Natywne UpdateFireplace odświeżamy, gdy fuel w zdo przechodzi przez zero.
            try
            {
                // Watches the native fuel value on every client, including non-owners that never
                // run DriveFire.
                ZDO z = fp != null && nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z != null)
                {
                    float f = z.GetFloat(MagiaPalenisko4156Rules.FuelZdo, 0f);
                    // Refreshes only when fuel crosses zero. The initial -1 counts as unlit, so a
                    // hearth already burning at load refreshes on its first frame.
                    if (f > 0f != _seenFuel > 0f) { _seenFuel = f; Refresh(fp); }
                    else _seenFuel = f;
                }
            }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.Watch", ex); }

            // No pending press and no charge: nothing more to do this frame.
            if (!_tapPending && !_longStarted) return;
            var pl = Player.m_localPlayer;
            bool held = UseHeld();

            if (_tapPending)
            {
                // The press is abandoned if the player is gone or 5 s have passed.
                if (pl == null || Time.time > _tapTimeout) { _tapPending = false; return; }
                if (!held)
                {
                    _tapPending = false;
                    // Release before the hold switches to charging: the tap is checked against the
                    // 0.6 s threshold and then toggles.
                    if (MagiaRules930.IsShortTap(_pressAt, Time.time, _longStarted, 0.6f))
                        Toggle(pl);
                    return;
                }
                // Looking away while still holding cancels the press with neither toggle nor
                // charge.
                if (!Looking) { _tapPending = false; return; }
                // After 0.6 s held the press becomes charging; before that the hold progress is
                // shown.
                if (Time.time - _pressAt >= 0.6f)
                {
                    _tapPending = false;
                    _longStarted = true;
                }
                else
                    MagiaEHold.Show(Time.time - _pressAt,
                        MagiaLang.L("napełnianie paleniska", "charging the hearth"), 0.6f);
            }

            if (_longStarted)
            {
                // Charging stops on release, death, losing the target or a missing player;
                // EndCharge then sends the remainder.
                if (pl == null || pl.IsDead() || !held || !Looking) { EndCharge(); return; }
                PourFrame(pl);
            }
        }

        // Ramka pobiera porcję przepływu; zebraną sumę wysyłamy do ownera co FlushSec.
        void PourFrame(Player pl)
        {
            // Unsent _pending counts too, so the full check matches what the owner will hold.
            // Example: 190 stored + 9.9996 pending leaves 0.0004, which is at most RoomEps, so the
            // hearth reads as full.
            float held = Flow + _pending;
            float leftInFlow = MagiaPalenisko4156Rules.MaxFlow - held;
            if (leftInFlow <= MagiaPalenisko4156Rules.RoomEps)
            {
                if (Time.time - _noFlowMsg > 3f)
                {
                    _noFlowMsg = Time.time;
                    pl.Message(MessageHud.MessageType.Center,
                        MagiaLang.L("Palenisko jest pełne.", "The hearth is full."), 0, null);
                }
                // The ring shows full even though nothing is drawn.
                MagiaHoldRing.Report(MagiaLang.L("Napełnianie paleniska", "Charging the hearth"), 1f, true, 1);
                return;
            }
            // While the energy session is not on, nothing is drawn and the player is told why.
            if (!MagiaEnergyPalenisko4156.On)
            {
                if (Time.time - _noFlowMsg > 3f)
                {
                    _noFlowMsg = Time.time;
                    pl.Message(MessageHud.MessageType.Center,
                        MagiaLang.L("Palenisko przyjmuje tylko przepływ.", "The hearth accepts flow only."), 0, null);
                }
                return;
            }
            // Frame time is capped at 0.1 s so a hitch does not ask for a large chunk; the
            // remaining room is passed along.
            float chunk = MagiaFlowChargeStep.Want(Mathf.Clamp(Time.deltaTime, 0f, 0.1f), leftInFlow);
            float granted = chunk > 0f ? MagiaEnergyPalenisko4156.Grant(chunk) : 0f;
            // Only the amount Grant actually returns is counted.
            if (granted > 0f) { _pending += granted; _granted = true; }
            // The ring shows a local estimate, stored flow plus unsent flow, clamped to capacity.
            float shown = Mathf.Clamp(Flow + _pending, 0f, MagiaPalenisko4156Rules.MaxFlow);
            MagiaHoldRing.Report(MagiaLang.L("Napełnianie paleniska", "Charging the hearth"),
                shown / MagiaPalenisko4156Rules.MaxFlow, true, 1);
            // _sendAt starts at 0, so the first flush is immediate; after that sends are spaced by
            // FlushSec.
            if (Time.time >= _sendAt) Flush();
        }

        // Puszczenie lub utrata celu: kończymy pobór i wysyłamy resztę.
        void EndCharge()
        {
            // The flag is cleared first so the next UpdateUse stops drawing; Flush then sends
            // whatever is still pending.
            _longStarted = false;
            try { MagiaEnergyPalenisko4156.End(); }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.Release", ex); }
            _granted = false;
            Flush();
        }

        // Owner dostaje łączną sumę; nadmiar ponad pojemność i tak jest odrzucany.
        void Flush()
        {
            // With no valid view the unsent flow is dropped, not kept.
            if (_pending <= 0f || nv == null || !nv.IsValid()) { _pending = 0f; return; }
            // One RPC carries the whole batch; the owner clamps it to capacity.
            nv.InvokeRPC(MagiaPalenisko4156Rules.RpcAdd, _pending);
            _pending = 0f;
            _sendAt = Time.time + MagiaPalenisko4156Rules.FlushSec;
        }

        // Krótkie E przełącza palenisko; zapalenie bez flow nie ma sensu.
        void Toggle(Player pl)
        {
            if (pl == null || nv == null || !nv.IsValid()) return;
            // An intended-lit hearth is turned off whatever its flow.
            if (WantLit) { nv.InvokeRPC(MagiaPalenisko4156Rules.RpcOn, false); return; }
            // Local check on possibly stale flow; the owner checks again in RPC_On.
            if (Flow <= MagiaPalenisko4156Rules.RoomEps)
            {
                pl.Message(MessageHud.MessageType.Center,
                    MagiaLang.L("Najpierw napełnij palenisko przepływem (przytrzymaj E).", "Charge the hearth with flow first (hold E)."), 0, null);
                return;
            }
            nv.InvokeRPC(MagiaPalenisko4156Rules.RpcOn, true);
        }

        // ================= RPC na ownerze: tylko owner pisze do ZDO =================

        // Owner dolicza przepływ, obcięty do pojemności.
        void RPC_Add(long sender, float y)
        {
            try
            {
                // Only the owner writes the ZDO; other receivers ignore the call.
                if (nv == null || !nv.IsOwner()) return;
                // Rejects NaN, infinity and non-positive amounts. Example: 195 stored plus 10 sent
                // is clamped to 200.
                if (!MagiaTx.Finite(y) || y <= 0f) return;
                ZDO z = Zdo();
                if (z != null) z.Set(MagiaPalenisko4156Rules.ZFlow, MagiaPalenisko4156Rules.Add(z.GetFloat(MagiaPalenisko4156Rules.ZFlow, 0f), y, MagiaPalenisko4156Rules.MaxFlow));
            }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.RPC_Add", ex); }
        }

        void RPC_On(long sender, bool on)
        {
            try
            {
                if (nv == null || !nv.IsOwner()) return;
                ZDO z = Zdo();
                if (z == null) return;
                // Zapaleniu nie ma czego palić: zero flow → zapalenie tłumione, gaszenie zostaje możliwe.
                if (on && z.GetFloat(MagiaPalenisko4156Rules.ZFlow, 0f) <= MagiaPalenisko4156Rules.RoomEps) on = false;
                // The flag is written even when forced off, so a failed light still clears a stale
                // flag.
                z.Set(MagiaPalenisko4156Rules.ZOn, on ? 1 : 0);
                // Lighting stamps the burn start in network milliseconds; off stores 0, which
                // TickBurn treats as no start.
                if (on) z.Set(MagiaPalenisko4156Rules.ZTick, NowMs()); else z.Set(MagiaPalenisko4156Rules.ZTick, 0L);
                DriveFire(fp, on && z.GetFloat(MagiaPalenisko4156Rules.ZFlow, 0f) > MagiaPalenisko4156Rules.RoomEps);
            }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.RPC_On", ex); }
        }

        // Czas sieciowy w ms; bez ZNet — 0.
        static long NowMs()
        {
            try
            {
                // Returns 0 without a network instance; TickBurn reads a zero tick as unset.
                if (ZNet.instance == null) return 0;
                return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
            }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.NowMs", ex); return 0; }
        }

        // Spalanie liczy owner na zdo (od czasu sieciowego) i sam gasi, gdy flow się skończy.
        // Zapłon ustawia RPC_On.
        void TickBurn()
        {
            // Runs every frame on the owner only, so burn is counted once however many clients
            // watch.
            if (nv == null || !nv.IsOwner()) return;
            ZDO z = Zdo();
            if (z == null) return;
            bool on = z.GetInt(MagiaPalenisko4156Rules.ZOn, 0) != 0;
            float flow = z.GetFloat(MagiaPalenisko4156Rules.ZFlow, 0f);
            if (!on || flow <= MagiaPalenisko4156Rules.RoomEps)
            {
                // Intended lit but empty: the owner clears the flag and stores exactly 0 flow.
                if (on && flow <= MagiaPalenisko4156Rules.RoomEps) { z.Set(MagiaPalenisko4156Rules.ZOn, 0); z.Set(MagiaPalenisko4156Rules.ZFlow, 0f); }
                DriveFire(fp, false);
                return;
            }
            long now = NowMs();
            long last = z.GetLong(MagiaPalenisko4156Rules.ZTick, 0L);
            // With no stored start, timing begins this frame without burning anything.
            if (last <= 0) { z.Set(MagiaPalenisko4156Rules.ZTick, now); DriveFire(fp, true); return; }
            float dt = (now - last) / 1000f;
            if (dt < 0f) dt = 0f;
            // Gaps are clamped to 0..10 s, so a long stall burns at most 10 × 0.0667 ≈ 0.67 Y.
            if (dt > 10f) dt = 10f;
            flow = MagiaPalenisko4156Rules.Burn(flow, dt, MagiaPalenisko4156Rules.BurnPerSec);
            z.Set(MagiaPalenisko4156Rules.ZFlow, flow);
            // Flow and tick are both written every frame, so the next dt covers only time since
            // this frame.
            z.Set(MagiaPalenisko4156Rules.ZTick, now);
            if (flow <= MagiaPalenisko4156Rules.RoomEps)
            {
                // Flow skończyło się w trakcie palenia: gasimy ogień.
                z.Set(MagiaPalenisko4156Rules.ZFlow, 0f);
                z.Set(MagiaPalenisko4156Rules.ZOn, 0);
                DriveFire(fp, false);
                return;
            }
            // Rewrites lit fuel every frame while flow remains.
            DriveFire(fp, true);
        }

        // ================= Wizualna strona Fireplace =================

        internal static void Refresh(Fireplace fp)
        {
            try
            {
                if (fp == null) return;
                // If the method is not found, s_upd stays null and the lookup is retried on the
                // next call.
                if (s_upd == null) s_upd = AccessTools.Method(typeof(Fireplace), "UpdateFireplace");
                if (s_upd != null) s_upd.Invoke(fp, null);
            }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.Refresh", ex); }
        }

        internal static void DriveFire(Fireplace fp, bool lit)
        {
            try
            {
                if (fp == null) return;
                var nv = fp.GetComponent<ZNetView>();
                // Only the owner writes fuel, matching the ZDO ownership rule above.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                ZDO z = nv.GetZDO();
                if (z != null)
                {
                    float fuel = 0f;
                    // Lit fuel is FuelLit clamped into 0.01..m_maxFuel, with 10 when m_maxFuel is
                    // not positive. Example: m_maxFuel 10 gives 1 and m_maxFuel 0.5 gives 0.5.
                    // Unlit fuel is 0.
                    if (lit) { float dc = fp.m_maxFuel > 0f ? fp.m_maxFuel : 10f; fuel = Mathf.Clamp(MagiaPalenisko4156Rules.FuelLit, 0.01f, dc); }
                    z.Set(MagiaPalenisko4156Rules.FuelZdo, fuel);
                    Refresh(fp);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.DriveFire", ex); }
        }

        // ================= Harmony — palenisko przejmuje Interact/GetHoverText/UseItem =================
        // Brak którejś metody nie blokuje podpięcia pozostałych.

        internal static void ApplyPatches()
        {
            if (s_patched) return;
            s_patched = true;
            try
            {
                var h = new Harmony("magiaruniczna.palenisko4156");
                int n = 0;
                // Each call adds 1 when its method is patched, so the log shows 0 to 3.
                n += One(h, "Interact", "InteractPre");
                n += One(h, "GetHoverText", "HoverPre");
                n += One(h, "UseItem", "UseItemPre");
                MagiaRunicznaPlugin.Log?.LogInfo(MagiaPalenisko4156Rules.LogPrefix + "Fireplace bez drewna – podpięte " + n);
            }
            catch (Exception ex) { s_patched = false; MagiaLog.Site("Palenisko4156.Patch", ex); }
        }

        // Prefiks na jednej metodzie Fireplace; 1, gdy podpięty.
        static int One(Harmony h, string name, string pre)
        {
            try
            {
                var m = AccessTools.Method(typeof(Fireplace), name);
                if (m == null) { MagiaRunicznaPlugin.Log?.LogWarning(MagiaPalenisko4156Rules.LogPrefix + "brak Fireplace." + name); return 0; }
                // Priority.First puts this prefix ahead of other prefixes on the same method.
                h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaPalenisko4156Use), pre) { priority = Priority.First });
                return 1;
            }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.Patch." + name, ex); return 0; }
        }

        /// <summary>
        /// Fireplaces without this component keep native behaviour, because the prefixes return
        /// true for them.
        /// </summary>
        static bool Ours(Fireplace fp) { return fp != null && fp.GetComponent<MagiaPalenisko4156Use>() != null; }

        static bool InteractPre(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            if (!Ours(__instance)) return true;
            try { var m = __instance.GetComponent<MagiaPalenisko4156Use>(); __result = m != null && m.Interact(user, hold, alt); }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.InteractPre", ex); __result = false; }
            // Returning false skips native Interact for this hearth, and the result comes from our
            // Interact.
            return false;
        }

        static bool HoverPre(Fireplace __instance, ref string __result)
        {
            if (!Ours(__instance)) return true;
            // On any error the hover is empty rather than the native text.
            try { var m = __instance.GetComponent<MagiaPalenisko4156Use>(); __result = m != null ? m.HoverText() : ""; }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.HoverPre", ex); __result = ""; }
            return false;
        }

        static bool UseItemPre(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Ours(__instance)) return true;
            try { var m = __instance.GetComponent<MagiaPalenisko4156Use>(); __result = m != null && m.UseItem(user, item); }
            catch (Exception ex) { MagiaLog.Site("Palenisko4156.UseItemPre", ex); __result = true; }
            // On error the use still reads as handled; native UseItem is skipped in both cases.
            return false;
        }
    }
}
