/*
 * Keeps a ship fixed in place through a flag in the ship's ZDO, and lets an altar set or clear
 * that flag for a fee. For anchoring, the altar button sends an RPC to the altar owner. That owner
 * checks ShipAnchorRules.CanAnchor, takes the cost from the altar pool at once, and asks the ship
 * through MagiaShipAnchor.SendSet. Lifting goes straight to SendSet with 0. MagiaShipAnchorBody on
 * the ship owner writes the flag, and each instance's FixedUpdate freezes or releases its body by
 * reading that synced flag. If the ship does not read as held within ConfirmSeconds, the altar
 * owner puts the fee back; ShipAnchorRules holds the pure decisions and a self-test.
 */
using System;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Kotwica na okręcie: magiczna kotwica trzyma statek w miejscu, dopóki nie
    // zostanie zdjęta przy ołtarzu. Flaga zapisana w ZDO statku (mr_kot,
    // 1 = zakotwiczony) jest kanonem: synchronizuje ją samo ZDO. Blokadę
    // fizyki (constraints) składa każdy klient lokalnie, prędkości zeruje
    // właściciel statku.
    public sealed class MagiaShipAnchorBody : MonoBehaviour
    {
        private ZNetView _nv;
        private Rigidbody _body;
        /// <summary>
        /// _held is true while this instance has applied the freeze, and _orig keeps the
        /// constraints from before it so that releasing or destroying the ship can put them back.
        /// </summary>
        private bool _held;
        private RigidbodyConstraints _orig;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
        }

        private void Start()
        {
            try
            {
                // Registered only when the view already has a ZDO; the literal is the same string
                // as ShipAnchorRules.RpcSet.
                if (_nv != null && _nv.GetZDO() != null)
                    _nv.Register<int>("MR_StatekKotwica", RPC_Set);
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipAnchorBody.Start", e); }
        }

        // RPC wykona na statku właściciel (Piece.RPC_RemovePiece i
        // Ship.RPC_Control zachowują się tak samo)
        private void RPC_Set(long sender, int on)
        {
            try
            {
                // Non-owners ignore the request, so only one peer writes the flag, and nothing
                // changes while the feature is off.
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner() || !MagiaShipAnchor.On) return;
                ZDO z = _nv.GetZDO();
                if (z == null) return;
                // Any value other than 1 means lift, so the stored flag is only ever written as 0
                // or 1. A request equal to the current flag returns early, so a repeated anchor or
                // lift neither rewrites the ZDO nor logs.
                int w = on == 1 ? 1 : 0;
                if (z.GetInt(ShipAnchorRules.ZShip, 0) == w) return;
                z.Set(ShipAnchorRules.ZShip, w);
                MagiaRunicznaPlugin.Log?.LogInfo("Kotwica: statek " + gameObject.name
                    + (w == 1 ? " ZAKOTWICZONY" : " zdjęto kotwicę")
                    + " w " + transform.position.ToString("F1") + " (prośba od " + sender + ")");
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipAnchorBody.RPC_Set", e); }
        }

        private void FixedUpdate()
        {
            try
            {
                if (_nv == null || !_nv.IsValid() || _body == null) return;
                ZDO z = _nv.GetZDO();
                if (z == null) return;
                // The held state is read from the synced ZDO on every physics step, so each client
                // follows the flag without an RPC of its own.
                if (MagiaShipAnchor.Held(z))
                {
                    // The original constraints are captured only on the first held step; on later
                    // steps the body already has FreezeAll, which would otherwise overwrite the
                    // saved value.
                    if (!_held) { _held = true; _orig = _body.constraints; }
                    // Prędkości zeruje tylko właściciel statku
                    if (_nv.IsOwner())
                    {
                        // Velocities are written only when nonzero, so a body that is already
                        // still gets no write each step.
                        if (_body.linearVelocity.sqrMagnitude > 0f
                            || _body.angularVelocity.sqrMagnitude > 0f)
                        {
                            _body.linearVelocity = Vector3.zero;
                            _body.angularVelocity = Vector3.zero;
                        }
                    }
                    const RigidbodyConstraints Px = RigidbodyConstraints.FreezeAll;
                    // Applied on every client; the comparison means the property is set only when
                    // it differs.
                    if (_body.constraints != Px) _body.constraints = Px;
                }
                else if (_held)
                {
                    // On release the saved constraints come back, and the owner wakes the body so
                    // physics resumes on it at once if it went to sleep while frozen.
                    _held = false;
                    _body.constraints = _orig;
                    if (_nv.IsOwner()) _body.WakeUp();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipAnchorBody.FixedUpdate", e); }
        }

        private void OnDestroy()
        {
            // If the object is destroyed while frozen, the body gets its pre-freeze constraints
            // back.
            if (_held && _body != null)
            {
                try { _body.constraints = _orig; }
                catch (Exception e) { MagiaLog.Site("MagiaShipAnchorBody.OnDestroy", e); }
            }
        }
    }

    // Przycisk kotwicy na ołtarzu. Zakotwiczenie kosztuje tyle, ile ustawi
    // konfiguracja: opłata idzie z puli ołtarza; zdjęcie kotwicy jest darmowe.
    // Prośba idzie RPC do właściciela ołtarza, który pobiera opłatę i prosi
    // statek o ustawienie flagi w ZDO; brak potwierdzenia w ciągu
    // ConfirmSeconds zwraca opłatę do puli
    public sealed class MagiaAltarAnchor : MonoBehaviour
    {
        private MagiaAltarPiece _p;
        private ZNetView _nv;
        private Light _light;
        private Renderer _ball;
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// _pending, _pendingUntil and _pendingCost describe the single paid request this altar
        /// owner is waiting on. _askedUntil is a local lock on the anchor button for 1.5 s after a
        /// press.
        /// </summary>
        private bool _pending;
        private bool _tinted;
        private float _pendingUntil;
        private float _pendingCost;
        private float _askedUntil;
        /// <summary>
        /// _checkAt schedules the next Held read, and _heldCache holds the last result, which
        /// drives the tint between reads.
        /// </summary>
        private float _checkAt;
        /// <summary>
        /// _lightOrig is the light colour saved when the amber tint first goes on.
        /// </summary>
        private Color _lightOrig;
        private bool _heldCache;
        private static readonly Color Amber = new Color(1f, 0.62f, 0.12f);

        private void Awake()
        {
            _p = GetComponent<MagiaAltarPiece>();
            _nv = GetComponent<ZNetView>();
            // Finds the model's light and ball by child name; either may be missing, and Tint
            // skips whichever is null.
            Transform m = transform.Find("OltarzModel");
            if (m != null)
            {
                Transform l = m.Find("Swiatlo");
                _light = l != null ? l.GetComponent<Light>() : null;
                Transform k = m.Find("Kula");
                _ball = k != null ? k.GetComponent<Renderer>() : null;
            }
        }

        private void Start()
        {
            try
            {
                // Registered only when a ZDO exists; RPC_Ask acts only on the altar owner.
                if (_nv != null && _nv.GetZDO() != null)
                    _nv.Register<int>(ShipAnchorRules.RpcAsk, RPC_Ask);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarAnchor.Start", e); }
        }

        /// <summary>
        /// Both keys are zeroed first, so they are assigned even when the altar piece is missing.
        /// Returns null when there is no ship key; otherwise it returns what
        /// MagiaShipAnchor.ShipZdo gives for the two key parts.
        /// </summary>
        private ZDO ShipZ(out long su, out long si)
        {
            su = 0;
            si = 0;
            if (_p == null || !_p.ShipKey(out su, out si)) return null;
            return MagiaShipAnchor.ShipZdo(su, si);
        }

        /// <summary>
        /// Resolves the ship again on each read, so Update reads it only every 0.25 s.
        /// </summary>
        internal bool Held
        {
            get { long a, b; return MagiaShipAnchor.Held(ShipZ(out a, out b)); }
        }

        // Decyzja przycisku: dokładnie reguły z ShipAnchorRules
        internal bool CanPress()
        {
            if (_p == null) return false;
            // When held, only the feature switch matters, so lifting is blocked by neither the
            // press lock nor the pool. When not held, the local press lock stands in for the
            // pending flag. The button then stays disabled for 1.5 s after an anchor press, and
            // the owner repeats the full check in RPC_Ask using its real pending state.
            return Held
                ? ShipAnchorRules.CanLift(MagiaShipAnchor.On, true)
                : ShipAnchorRules.CanAnchor(MagiaShipAnchor.On, false,
                    Time.time < _askedUntil, _p.Pool, MagiaShipAnchor.Cost);
        }

        internal string Label
        {
            get { return ShipAnchorRules.Label(Held, MagiaShipAnchor.Cost); }
        }

        internal void Press()
        {
            try
            {
                // The rules are checked again here, so Press does nothing if the state changed
                // after the button was drawn.
                if (!CanPress()) return;
                long su, si;
                ZDO s = ShipZ(out su, out si);
                if (s == null) return;
                // Set in both branches, but only the anchor rule in CanPress reads it.
                _askedUntil = Time.time + 1.5f;
                // Lifting is free and goes straight to the ship. Anchoring costs pool power and
                // goes to the altar owner first.
                if (MagiaShipAnchor.Held(s))
                    MagiaShipAnchor.SendSet(su, si, 0);        // zdejmij kotwicę
                else
                    _nv.InvokeRPC(ShipAnchorRules.RpcAsk, 1);  // zakotwicz
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarAnchor.Press", e); }
        }

        // Opłatę pobiera właściciel ołtarza
        private void RPC_Ask(long sender, int want)
        {
            try
            {
                // Only the altar owner charges, and only for an anchor request (want 1).
                if (want != 1 || _nv == null || !_nv.IsValid() || !_nv.IsOwner()
                    || !MagiaShipAnchor.On || _p == null) return;
                ZDO z = _nv.GetZDO();
                if (z == null) return;
                long su, si;
                ZDO s = ShipZ(out su, out si);
                if (s == null) return;
                float pool = _p.Pool;
                float cost = MagiaShipAnchor.Cost;
                // Checked against the ship's actual state and this owner's _pending. A second
                // request while one is unsettled, or a request for a ship already anchored, is
                // refused and charges nothing.
                if (!ShipAnchorRules.CanAnchor(true, MagiaShipAnchor.Held(s), _pending, pool, cost))
                    return;
                // Opłata od razu, jeszcze w tej klatce, a przy braku
                // potwierdzenia zwrot do aktualnej wartości puli
                z.Set("mr_olt_pool", ShipAnchorRules.PoolAfterAnchor(pool, cost));
                _pending = true;
                _pendingCost = cost;
                _pendingUntil = Time.time + ShipAnchorRules.ConfirmSeconds;
                // The pending fields are set before the request goes out, so Update can settle it
                // from the next frame.
                MagiaShipAnchor.SendSet(su, si, 1);
                MagiaRunicznaPlugin.Log?.LogInfo("Kotwica: opłata " + cost.ToString("0")
                    + " z puli ołtarza (pula " + pool.ToString("0") + " → "
                    + ShipAnchorRules.PoolAfterAnchor(pool, cost).ToString("0")
                    + "), prosi gracz " + sender);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarAnchor.RPC_Ask", e); }
        }

        // Rozstrzygnięcie prośby i podświetlenie ołtarza; stan kotwicy
        // odczytywany co 0,25 s
        private void Update()
        {
            try
            {
                // Only the owner settles. If ownership moved away meanwhile, the else branch drops
                // the request without a refund.
                if (_pending && _nv != null && _nv.IsValid() && _nv.IsOwner())
                {
                    long su, si;
                    ZDO s = ShipZ(out su, out si);
                    // Settle gives 1 once the ship reads held and 2 at the deadline. Example: a
                    // request at 10 s is confirmed if held is seen before 13 s; otherwise it is
                    // refunded on the first frame at or after 13 s.
                    int d = ShipAnchorRules.Settle(true, Time.time, _pendingUntil,
                        MagiaShipAnchor.Held(s));
                    if (d != 0) _pending = false;
                    if (d == 2)
                    {
                        // Brak potwierdzenia: opłata wraca do puli ołtarza
                        ZDO z = _nv.GetZDO();
                        if (z != null)
                            z.Set("mr_olt_pool", ShipAnchorRules.PoolAfterRefund(
                                _p.Pool, _pendingCost, MagiaAltar.Cap));
                        MagiaRunicznaPlugin.Log?.LogWarning("Kotwica: statek nie potwierdził w "
                            + ShipAnchorRules.ConfirmSeconds.ToString("0")
                            + " s, zwrot opłaty " + _pendingCost.ToString("0")
                            + " do puli ołtarza");
                    }
                }
                else if (_pending) _pending = false;
                // Held is re-read at most every 0.25 s, and only while the feature is on; between
                // reads the cached value is used.
                if (Time.time >= _checkAt)
                {
                    _checkAt = Time.time + 0.25f;
                    _heldCache = MagiaShipAnchor.On && Held;
                }
                // Without force, Tint returns unless the cached state changed, so colours are
                // written only on transitions.
                Tint(_heldCache, false);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarAnchor.Update", e); }
        }

        // Po neonie ołtarza (LateUpdate jest po Update i animacji)
        private void LateUpdate()
        {
            // Forced so that it writes even though _tinted is already true, which puts amber back
            // each frame after Update.
            if (_tinted && _heldCache) Tint(true, true);
        }

        // Światło i kula ołtarza na bursztynowo, po zdjęciu kotwicy powrót
        // do pierwotnego koloru
        private void Tint(bool on, bool force = false)
        {
            if (on == _tinted && !force) return;
            // The light colour is saved only when going from untinted to amber, so a forced
            // reapply never stores amber as the original.
            if (on && !_tinted && _light != null) _lightOrig = _light.color;
            _tinted = on;
            if (_light != null) _light.color = on ? Amber : _lightOrig;
            if (_ball != null)
            {
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                if (on)
                {
                    _mpb.SetColor("_Color", Amber);
                    _mpb.SetColor("_BaseColor", Amber);
                    _mpb.SetColor("_EmissionColor", Amber * 0.9f);
                    _ball.SetPropertyBlock(_mpb);
                }
                else _ball.SetPropertyBlock(null);
            }
        }

        // Przycisk w panelu ołtarza
        internal static void DrawButton(MagiaAltarPiece pc, Rect br, GUIStyle btn)
        {
            if (!MagiaShipAnchor.On || pc == null) return;
            MagiaAltarAnchor a = pc.GetComponent<MagiaAltarAnchor>();
            if (a == null) return;
            bool en = a.CanPress();
            // GUI.enabled is saved and restored so the disabled state does not carry over to later
            // controls.
            bool g = GUI.enabled;
            GUI.enabled = en;
            if (GUI.Button(br, a.Label, btn) && en) a.Press();
            GUI.enabled = g;
        }

        // Wiersz kotwicy w opisie ołtarza
        internal static void AppendHover(MagiaAltarPiece p, StringBuilder sb)
        {
            string line = MagiaShipAnchor.HoverLine(p);
            // When HoverLine returns null, the description gets no line.
            if (line != null) sb.Append("\n").Append(line);
        }
    }

    // Logika kotwicy w czystej formie, bez Unity
    internal static class ShipAnchorRules
    {
        /// <summary>
        /// These strings are shared with the ZDO and the RPC registrations; RpcSet equals the
        /// literal that MagiaShipAnchorBody registers.
        /// </summary>
        internal const string OnKey = "StatekKotwicaV1";
        internal const string CostKey = "StatekKotwicaKosztV1";
        internal const float DefaultCost = 100f;
        internal const float MaxCost = 10000f;
        internal const string ZShip = "mr_kot";          // 1 = zakotwiczony, ZDO statku
        internal const string RpcAsk = "MR_OltarzKotwica";
        internal const string RpcSet = "MR_StatekKotwica";
        internal const float ConfirmSeconds = 3f;
        internal const string LabelOff = "Zdejmij kotwicę";
        internal const string HoverOn = "Kotwica – statek zakotwiczony";
        internal const string HoverOff = "Kotwica – statek niezakotwiczony";

        // Koszt z konfiguracji (bez podłogi: 0 oznacza darmowe zakotwiczenie)
        internal static float Cost(float raw)
        {
            // Examples: NaN, infinity or -1 give 100; 0 stays 0 (free); 250 stays 250; 1e9 is cut
            // to 10000.
            return float.IsNaN(raw) || float.IsInfinity(raw) || raw < 0f ? DefaultCost
                : Math.Min(raw, MaxCost);
        }

        // Flaga w ZDO statku: 0 swobodny, 1 zakotwiczony (inne wartości: nie)
        internal static bool Held(bool on, int flag) { return on && flag == 1; }

        // Zakotwiczyć można, gdy: funkcja włączona, statek nie jest jeszcze
        // zakotwiczony, nie ma już prośby w toku, w ołtarzu tyle mocy,
        // ile ustawi konfiguracja
        internal static bool CanAnchor(bool on, bool held, bool pending, float pool, float cost)
        {
            // The 1e-4 slack lets a pool equal to the cost pass despite float rounding, and a NaN
            // pool always fails. Pool 100 with cost 100 passes; 99.9 does not.
            return on && !held && !pending && !float.IsNaN(pool) && pool + 1e-4f >= cost;
        }

        // Opłata odejmuje się od puli od razu przy złożeniu prośby, a brak
        // potwierdzenia ją zwraca, nie cofając zużycia (PoolAfterRefund)
        internal static float PoolAfterAnchor(float pool, float cost)
        {
            // Floored at 0: pool 150 with cost 100 gives 50, and pool 60 gives 0.
            return pool - cost < 0f ? 0f : pool - cost;
        }

        internal static float PoolAfterRefund(float pool, float cost, float cap)
        {
            // Adds the cost back but never past the cap, and never lowers a pool already above it.
            // With cap 1200: 50 becomes 150, 1150 stops at 1200, and 1300 stays 1300.
            return Math.Min(pool + cost, Math.Max(cap, pool));
        }

        // Rozstrzygnięcie prośby: 0 czeka, 1 potwierdzona
        // (flaga już ustawiona), 2 upłynął termin (zwrot opłaty)
        internal static int Settle(bool pending, float now, float until, bool shipHeld)
        {
            // Confirmation is checked before the deadline, so a flag seen late still counts as 1,
            // as in Settle(true, 5, 4, true).
            if (!pending) return 0;
            if (shipHeld) return 1;
            return now >= until ? 2 : 0;
        }

        // Zdjęcie kotwicy jest darmowe
        internal static bool CanLift(bool on, bool held) { return on && held; }

        // Zakotwiczonego statku nie można rozebrać
        internal static bool RemovalLocked(bool on, bool held) { return on && held; }

        internal static string Hover(bool held) { return held ? HoverOn : HoverOff; }

        internal static string Label(bool held, float cost)
        {
            // The cost is rounded to an integer for the label, so 100 gives "Zakotwicz (100)".
            return held ? LabelOff
                : "Zakotwicz (" + ((int)Math.Round(cost)).ToString() + ")";
        }

        internal static bool SelfTest(out string detail)
        {
            bool ok = true;
            // Each group is &-combined into ok, so every case runs and a single failure makes the
            // result false; detail carries either the summary or the error text.
            ok &= Cost(float.NaN) == DefaultCost && Cost(-1f) == DefaultCost
                && Cost(float.PositiveInfinity) == DefaultCost
                && Cost(0f) == 0f && Cost(250f) == 250f && Cost(1e9f) == MaxCost;
            ok &= Held(true, 1) && !Held(false, 1) && !Held(true, 0) && !Held(true, 2);
            ok &= CanAnchor(true, false, false, DefaultCost, DefaultCost)
                && !CanAnchor(true, false, false, 99.9f, DefaultCost)
                && !CanAnchor(true, true, false, 500f, DefaultCost)
                && !CanAnchor(true, false, true, 500f, DefaultCost)
                && !CanAnchor(false, false, false, 500f, DefaultCost);
            ok &= PoolAfterAnchor(150f, DefaultCost) == 50f
                && PoolAfterAnchor(60f, DefaultCost) == 0f;
            ok &= PoolAfterRefund(50f, DefaultCost, 1200f) == 150f
                && PoolAfterRefund(1150f, DefaultCost, 1200f) == 1200f
                && PoolAfterRefund(1300f, DefaultCost, 1200f) == 1300f;
            ok &= Settle(false, 9f, 1f, true) == 0 && Settle(true, 1f, 4f, false) == 0
                && Settle(true, 1f, 4f, true) == 1 && Settle(true, 4f, 4f, false) == 2
                && Settle(true, 5f, 4f, true) == 1;
            ok &= CanLift(true, true) && !CanLift(true, false) && !CanLift(false, true);
            ok &= RemovalLocked(true, true) && !RemovalLocked(true, false) && !RemovalLocked(false, true);
            ok &= Label(false, DefaultCost) == "Zakotwicz (100)"
                && Label(true, DefaultCost) == LabelOff
                && Hover(true) == HoverOn && Hover(false) == HoverOff;
            detail = ok ? "koszt, flaga, płatność i zwrot, zdjęcie za darmo, blokada rozbiórki, teksty"
                : "BŁĄD reguł kotwicy";
            return ok;
        }
    }
}
