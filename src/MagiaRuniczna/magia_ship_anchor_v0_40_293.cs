/*
 * Implements a ship anchor that holds a ship still, with its state stored as the int mr_kot on the
 * ship's ZDO. Pressing the altar button either lifts the anchor through the int RPC sent straight
 * to the ship, or asks the altar's owner to anchor it. The altar owner checks the rules, takes the
 * cost from the altar pool, records the operation number and cost in the altar ZDO and sends a
 * package RPC to the ship. The ship owner validates it and writes mr_kot plus a result pair
 * (mr_kot_res, mr_kot_resv). The altar owner's Update settles the pending operation: it clears it,
 * refunds it, or resends it every 3 s. MagiaShipAnchorBody freezes the ship's rigidbody on each
 * client while the anchor is held.
 */
using System;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.293: kotwica statku. Przycisk w panelu Ołtarza lotu (MagiaAltarAnchor.DrawButton), stan = ZDO
    /// statku (int mr_kot), trzymanie statku = MagiaShipAnchorBody. Zdjęcie kotwicy: RPC MR_StatekKotwica(int).
    /// </summary>
    internal static class MagiaShipAnchor
    {
        /// <summary>
        /// Cfg gates the feature through On; CostCfg feeds Cost.
        /// </summary>
        internal static ConfigEntry<bool> Cfg;
        internal static ConfigEntry<float> CostCfg;

        /// <summary>
        /// Until Bind runs, On is false and Cost uses the 100 fallback.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekKotwicaV1", true,
                new ConfigDescription("0.40.293: kotwica statku (przycisk w panelu Ołtarza lotu). Zakotwiczony statek stoi w miejscu (także w powietrzu i bez nikogo na pokładzie): zero prędkości, nie spada, nie dryfuje, bez dalszych kosztów. Fałsz = brak kotwicy, statek jak w 0.40.292.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CostCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekKotwicaKosztV1", 100f,
                new ConfigDescription("0.40.293: jednorazowy koszt zakotwiczenia w jednostkach energii z puli Ołtarza lotu (domyślnie 100). Zdjęcie kotwicy jest darmowe.",
                    new AcceptableValueRange<float>(0f, 10000f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static bool On { get { return Cfg != null && Cfg.Value; } }
        /// <summary>
        /// The raw value, or 100 when unbound, is still passed through ShipAnchorRules.Cost.
        /// </summary>
        internal static float Cost { get { return ShipAnchorRules.Cost(CostCfg != null ? CostCfg.Value : 100f); } }

        /// <summary>
        /// False for a null ZDO; otherwise the rules decide from the feature flag and the stored
        /// mr_kot.
        /// </summary>
        internal static bool Held(ZDO sz)
        {
            return sz != null && ShipAnchorRules.Held(On, sz.GetInt("mr_kot", 0));
        }

        /// <summary>
        /// Ship key is two longs, the second cast to uint for the ZDOID; returns null before ZDOMan
        /// exists.
        /// </summary>
        internal static ZDO ShipZdo(long su, long si)
        {
            return ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(new ZDOID(su, (uint)si));
        }

        /// <summary>
        /// Passes only whether mr_kot is exactly 1.
        /// </summary>
        internal static bool LockedBy(ZDO sz)
        {
            return sz != null && ShipAnchorRules.RemovalLocked(On, sz.GetInt("mr_kot", 0) == 1);
        }

        /// <summary>
        /// Reaches the ship only if its instance is loaded here; otherwise nothing is sent and
        /// nothing is reported.
        /// </summary>
        internal static void SendSet(long su, long si, int on)
        {
            try
            {
                if (ZNetScene.instance == null) return;
                GameObject go = ZNetScene.instance.FindInstance(new ZDOID(su, (uint)si));
                ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid()) nv.InvokeRPC("MR_StatekKotwica", on);
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipAnchor.SendSet#1", e); }
        }

        /// <summary>Hover ołtarza lotu: jedna krótka linijka o kotwicy (null gdy Off/brak).</summary>
        internal static string HoverLine(MagiaAltarPiece p)
        {
            // Returns null when the feature is off, there is no piece, or the altar has no linked
            // ship.
            if (!On || p == null) return null;
            long su, si;
            if (!p.ShipKey(out su, out si)) return null;
            return ShipAnchorRules.Hover(Held(ShipZdo(su, si)));
        }
    }

    /// <summary>
    /// 0.40.293: trzyma zakotwiczony statek nieruchomo. Komponent na statku, czyta stan z jego ZNetView.
    /// Lock: RigidbodyConstraints.FreezeAll na każdym kliencie; zerowanie prędkości tylko u właściciela.
    /// Po zdjęciu kotwicy przywraca pierwotne ograniczenia.
    /// </summary>
    public sealed class MagiaShipAnchorBody : MonoBehaviour
    {
        /// <summary>
        /// _orig holds the constraints captured when holding began, restored on release or destroy;
        /// _held records that this component applied the freeze.
        /// </summary>
        private ZNetView _nv;
        private Rigidbody _body;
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
                if (_nv != null && _nv.GetZDO() != null)
                {
                    // Registered only when the view has a ZDO at Start; both handlers check
                    // ownership themselves.
                    _nv.Register<int>("MR_StatekKotwica", RPC_Set);            // legacy (klient → owner)
                    _nv.Register<ZPackage>("MR_StatekKotwica818", RPC_Set818); // strona woli
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipAnchorBody.Start", e); }
        }

        /// <summary>Odległość nadawcy od statku: dla hosta wprost, dla klienta — jego ZNetView ma tego właściciela.</summary>
        private bool SenderNear(long sender)
        {
            // The local sender is checked against the local player; a remote sender is matched
            // through the player view whose ZDO owner equals the sender, within 30 m.
            if (sender == ZNet.GetUID()) { Player me = Player.m_localPlayer; return me != null && Vector3.Distance(me.transform.position, transform.position) <= 30f; }
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO() == null || nv.GetZDO().GetOwner() != sender) continue;
                if (Vector3.Distance(p.transform.position, transform.position) <= 30f) return true;
            }
            return false;
        }

        /// <summary>Stary RPC (int): przyjmowane jest tylko zdjęcie kotwicy od gracza przy statku; zakotwiczenie idzie przez ołtarz (MR_StatekKotwica818).</summary>
        private void RPC_Set(long sender, int on)
        {
            try
            {
                // Only the ship owner writes the ZDO, so the call is ignored anywhere else.
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
                if (!MagiaShipAnchor.On) return;
                ZDO sz = _nv.GetZDO();
                if (sz == null) return;
                // The rule gets the requested value and whether it is a lift from a nearby sender;
                // rejections are logged at most once per 10 s.
                if (!ShipAnchorRules.AcceptLegacySet818(on, on == 0 && SenderNear(sender)))
                { MagiaLog.Throttled("kotwica.set.odrzut", "Kotwica (0.40.818): odrzucono prośbę on=" + on + " od " + sender + " (zakotwiczenie tylko przez ołtarz, zdjęcie tylko przy statku)", 10f, LogLevel.Warning); return; }
                // Already unanchored: nothing to write or log.
                if (sz.GetInt("mr_kot", 0) == 0) return;
                sz.Set("mr_kot", 0);
                MagiaRunicznaPlugin.Log?.LogInfo("Kotwica: statek " + gameObject.name + " zdjęto kotwicę w " + transform.position.ToString("F1") + " (prośba od " + sender + ")");
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipAnchorBody.RPC_Set", e); }
        }

        /// <summary>
        /// 0.40.818: zakotwiczenie przez ołtarz lotu. Paczka: op, numer operacji, ZDOID ołtarza. Numer już
        /// rozliczony = powtórka (pomijana). Przy wyłączonej kotwicy statek zapisuje odmowę, inaczej
        /// ShipAnchorRules.AcceptAnchor818 decyduje; wynik trafia do ZDO statku (mr_kot_res/mr_kot_resv).
        /// </summary>
        private void RPC_Set818(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null || _nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
                ZDO sz = _nv.GetZDO();
                if (sz == null) return;
                // Read order must match SendSet818: int op, long operation number, altar ZDOID.
                int op = pkg.ReadInt();
                long opid = pkg.ReadLong();
                ZDOID altOwnerZ = pkg.ReadZDOID();
                if (op != 1 || opid == 0L) return;
                // A number that already has a result is ignored, so altar retries cannot anchor
                // twice or overwrite the result.
                if (sz.GetLong("mr_kot_res", 0L) == opid) return; // replay
                // With the feature off, a refusal (resv 2) is recorded so the altar's settle step
                // can refund.
                if (!MagiaShipAnchor.On) { sz.Set("mr_kot_res", opid); sz.Set("mr_kot_resv", 2); return; }
                ZDO alt = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(altOwnerZ) : null;
                // No result is written, so the altar keeps the operation pending and resends.
                if (alt == null) return; // ołtarza nie ma jeszcze u residenta — klient powtórzy
                // Rules compare the sender with the altar owner, the number with the altar's
                // pending mr_kot_op, and the altar's linked ship key with this ship's key.
                if (!ShipAnchorRules.AcceptAnchor818(sender, alt.GetOwner(), opid, alt.GetLong("mr_kot_op", 0L), alt.GetLong("mr_ps_u", 0L), alt.GetLong("mr_ps_i", 0L), sz.m_uid.UserID, sz.m_uid.ID))
                {
                    MagiaLog.Throttled("kotwica.set818.odrzut", "Kotwica (0.40.818): odrzucono zakotwiczenie od " + sender + " (nie właściciel ołtarza / zły numer)", 10f, LogLevel.Warning);
                    return;
                }
                // On success the anchor is set and the result records this number with resv 1.
                sz.Set("mr_kot", 1);
                sz.Set("mr_kot_res", opid);
                sz.Set("mr_kot_resv", 1);
                MagiaRunicznaPlugin.Log?.LogInfo("Kotwica: statek " + gameObject.name + " ZAKOTWICZONY w " + transform.position.ToString("F1") + " (op " + opid + ", ołtarz " + sender + ")");
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipAnchorBody.RPC_Set818", e); }
        }

        private void FixedUpdate()
        {
            try
            {
                if (_nv == null || !_nv.IsValid() || _body == null) return;
                ZDO sz = _nv.GetZDO();
                if (sz == null) return;
                if (MagiaShipAnchor.Held(sz))
                {
                    // Original constraints are captured only on the first held step, so the
                    // FreezeAll below is never saved as the original.
                    if (!_held) { _held = true; _orig = _body.constraints; }
                    if (_nv.IsOwner())
                    {
                        // Velocities are assigned only when nonzero.
                        if (_body.linearVelocity.sqrMagnitude > 0f || _body.angularVelocity.sqrMagnitude > 0f)
                        { _body.linearVelocity = Vector3.zero; _body.angularVelocity = Vector3.zero; }
                    }
                    // Reapplied on every fixed step in case anything else changed the constraints.
                    if (_body.constraints != RigidbodyConstraints.FreezeAll) _body.constraints = RigidbodyConstraints.FreezeAll;
                }
                else if (_held)
                {
                    // On release the saved constraints come back, and the owner wakes the body so
                    // physics resumes.
                    _held = false;
                    _body.constraints = _orig;
                    if (_nv.IsOwner()) _body.WakeUp();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipAnchorBody.FixedUpdate", e); }
        }

        private void OnDestroy()
        {
            // Restores constraints if the component is destroyed while still holding.
            if (_held && _body != null) { try { _body.constraints = _orig; } catch (Exception e) { MagiaLog.Site("MagiaShipAnchorBody.OnDestroy", e); } }
        }
    }

    /// <summary>
    /// Kotwica na samym ołtarzu lotu (0.40.293): przycisk w panelu, stan statku ze ZDO RouteShip,
    /// opłata z puli ołtarza u jego właściciela, zdjęcie przez MR_StatekKotwica(int).
    /// </summary>
    public sealed class MagiaAltarAnchor : MonoBehaviour
    {
        /// <summary>
        /// _askedUntil blocks the button for 1.5 s after Press; _checkAt throttles the held check;
        /// _resendAt is the next retry time; _heldCache feeds Tint; _lightOrig keeps the untinted
        /// light colour.
        /// </summary>
        private MagiaAltarPiece _p;
        private ZNetView _nv;
        private Light _light;
        private Renderer _ball;
        private MaterialPropertyBlock _mpb;
        private bool _tinted;
        private float _askedUntil;
        private float _checkAt;
        private float _resendAt;
        private Color _lightOrig;
        private bool _heldCache;

        private static readonly Color Amber = new Color(1f, 0.62f, 0.12f);

        private void Awake()
        {
            _p = GetComponent<MagiaAltarPiece>();
            _nv = GetComponent<ZNetView>();
            // Light and ball are looked up by child name; a missing one stays null and tinting
            // skips it.
            Transform model = transform.Find("OltarzModel");
            if (model != null)
            {
                Transform l = model.Find("Swiatlo");
                _light = l != null ? l.GetComponent<Light>() : null;
                Transform b = model.Find("Kula");
                _ball = b != null ? b.GetComponent<Renderer>() : null;
            }
        }

        private void Start()
        {
            try
            {
                if (_nv != null && _nv.GetZDO() != null) _nv.Register<int>("MR_OltarzKotwica", RPC_Ask);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarAnchor.Start", e); }
        }

        /// <summary>
        /// su and si stay zero when there is no piece or no linked ship.
        /// </summary>
        private ZDO ShipZ(out long su, out long si)
        {
            su = 0L; si = 0L;
            return _p != null && _p.ShipKey(out su, out si) ? MagiaShipAnchor.ShipZdo(su, si) : null;
        }

        internal bool Held { get { long su, si; return MagiaShipAnchor.Held(ShipZ(out su, out si)); } }

        /// <summary>
        /// While held, pressing lifts the anchor; otherwise anchoring is blocked during the ask
        /// window or while the altar ZDO has a pending operation.
        /// </summary>
        internal bool CanPress()
        {
            if (_p == null) return false;
            if (Held) return ShipAnchorRules.CanLift(MagiaShipAnchor.On, true);
            bool ask = Time.time < _askedUntil || (_nv != null && _nv.IsValid() && _nv.GetZDO() != null && _nv.GetZDO().GetLong("mr_kot_op", 0L) != 0L); // wysłane, jeszcze niepotwierdzone (0.40.818)
            return ShipAnchorRules.CanAnchor(MagiaShipAnchor.On, false, ask, _p.Pool, MagiaShipAnchor.Cost);
        }

        internal string Label { get { return ShipAnchorRules.Label(Held, MagiaShipAnchor.Cost); } }

        /// <summary>0.40.818: zdjęcie kotwicy idzie starym RPC wprost do statku; zakotwiczenie to prośba do właściciela ołtarza (MR_OltarzKotwica), który pobiera opłatę i prowadzi operację.</summary>
        internal void Press()
        {
            try
            {
                // Rechecked here because the button's enabled state may be from an earlier frame.
                if (!CanPress()) return;
                long su, si;
                ZDO sz = ShipZ(out su, out si);
                if (sz == null) return;
                // Opens the 1.5 s window that CanPress treats as an unconfirmed request.
                _askedUntil = Time.time + 1.5f;
                // Lift goes straight to the ship; anchoring goes through the altar RPC to RPC_Ask.
                if (MagiaShipAnchor.Held(sz)) MagiaShipAnchor.SendSet(su, si, 0);
                else _nv.InvokeRPC("MR_OltarzKotwica", 1);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarAnchor.Press", e); }
        }

        /// <summary>0.40.818: u właściciela ołtarza — sprawdza warunki, pobiera opłatę z puli, zapisuje operację (mr_kot_op/mr_kot_opc) w ZDO ołtarza i wysyła prośbę o zakotwiczenie do statku.</summary>
        private void RPC_Ask(long sender, int want)
        {
            try
            {
                // Only the request value 1 is handled.
                if (want != 1) return;
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner() || !MagiaShipAnchor.On || _p == null) return;
                ZDO mine = _nv.GetZDO();
                if (mine == null) return;
                long su, si;
                ZDO sz = ShipZ(out su, out si);
                if (sz == null) return;
                float pool = _p.Pool;
                float cost = MagiaShipAnchor.Cost;
                bool opPending = mine.GetLong("mr_kot_op", 0L) != 0L;
                // Rechecked at the owner with the ship's held state and the pending flag, so a
                // second request cannot charge again while an operation is outstanding.
                if (!ShipAnchorRules.CanAnchor(true, MagiaShipAnchor.Held(sz), opPending, pool, cost)) return;
                long opid = MagiaRuneStationPiece.NewNonce();
                // The pool is charged at send time and the cost is stored, so a refusal refunds
                // exactly what was taken even if the config changed since.
                mine.Set("mr_olt_pool", ShipAnchorRules.PoolAfterAnchor(pool, cost));
                mine.Set("mr_kot_op", opid);
                mine.Set("mr_kot_opc", cost);
                // First send; Update retries every 3 s until the operation settles.
                SendSet818(su, si, opid);
                _resendAt = Time.time + 3f;
                MagiaRunicznaPlugin.Log?.LogInfo("Kotwica: opłata " + cost.ToString("0") + " z puli ołtarza (pula " + pool.ToString("0") + " → " + ShipAnchorRules.PoolAfterAnchor(pool, cost).ToString("0") + "), op " + opid + ", prosi gracz " + sender);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarAnchor.RPC_Ask", e); }
        }

        /// <summary>0.40.818: prośba o zakotwiczenie do właściciela statku (idempotentna po numerze operacji).</summary>
        private void SendSet818(long su, long si, long op)
        {
            try
            {
                // The altar's own ZDO is required because its ZDOID goes into the package.
                if (ZNetScene.instance == null || _nv == null || _nv.GetZDO() == null) return;
                GameObject go = ZNetScene.instance.FindInstance(new ZDOID(su, (uint)si));
                ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) return;
                ZPackage pkg = new ZPackage();
                // Write order must match the reads in RPC_Set818.
                pkg.Write(1);
                pkg.Write(op);
                pkg.Write(_nv.GetZDO().m_uid); // ZDOID ołtarza
                nv.InvokeRPC("MR_StatekKotwica818", pkg);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarAnchor.SendSet818", e); }
        }

        private void Update()
        {
            try
            {
                // 0.40.818: crash-recovery woli u właściciela (op może przeżyć restart serwera — zalega
                // w ZDO, retry idzie po OSTATNIM znanym numerze statku).
                if (_nv != null && _nv.IsValid() && _nv.IsOwner())
                {
                    ZDO mine = _nv.GetZDO();
                    // A nonzero number means the altar is waiting for the ship's result.
                    long op = mine != null ? mine.GetLong("mr_kot_op", 0L) : 0L;
                    if (op != 0L)
                    {
                        long su, si;
                        ZDO sz = ShipZ(out su, out si);
                        // With no ship ZDO, settle is 0 and the resend branch is also skipped, so
                        // the operation simply waits.
                        int settle = sz != null ? ShipAnchorRules.Settle818(op, sz.GetLong("mr_kot_res", 0L), sz.GetInt("mr_kot_resv", 0)) : 0;
                        if (settle == 1)
                        {
                            mine.Set("mr_kot_op", 0L);
                            mine.Set("mr_kot_opc", 0f);
                        }
                        else if (settle == 2)
                        {
                            // 0.40.841 KONTRAKT NAPRAWCZY: statek odmówił (preflight/odrzucenie) → opłata
                            // ZWRÓCONA i zajęcie (op) zwolnione. Inaczej ołtarz zostawałby trwale zajęty
                            // i zagłodzony bez jakiegokolwiek sygnału. Opłata księgowana przy wysyłce.
                            float refund = mine.GetFloat("mr_kot_opc", 0f);
                            // The refund goes through the rules with MagiaAltar.Cap as the pool
                            // limit.
                            mine.Set("mr_olt_pool", ShipAnchorRules.PoolAfterRefund(_p.Pool, refund, MagiaAltar.Cap));
                            mine.Set("mr_kot_op", 0L);
                            mine.Set("mr_kot_opc", 0f);
                            MagiaRunicznaPlugin.Log?.LogWarning("Kotwica (0.40.818): statek odmówił (op " + op + "), zwrot opłaty " + refund.ToString("0") + " do puli ołtarza");
                        }
                        else if (Time.time >= _resendAt && sz != null)
                        {
                            _resendAt = Time.time + 3f;
                            SendSet818(su, si, op);
                        }
                    }
                }
                // The held state is polled every 0.25 s; Tint returns early when nothing changed.
                if (Time.time >= _checkAt)
                {
                    _checkAt = Time.time + 0.25f;
                    _heldCache = MagiaShipAnchor.On && Held;
                }
                Tint(_heldCache);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarAnchor.Update", e); }
        }

        private void LateUpdate()
        {
            // Ponowne dobarwienie po Update i Animatorze, dopóki statek jest zakotwiczony.
            if (_tinted && _heldCache) Tint(true, true);
        }

        /// <summary>
        /// Returns early when the state is unchanged unless forced. The light colour is saved only
        /// on the switch to on, so turning off restores the pre-tint colour. The ball gets three
        /// colour properties through a property block; turning off clears the block.
        /// </summary>
        private void Tint(bool on, bool force = false)
        {
            if (on == _tinted && !force) return;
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

        /// <summary>Rysuje ikonę i przycisk kotwicy w prostokącie br (gdy kotwica włączona).</summary>
        internal static void DrawButton(MagiaAltarPiece pc, Rect br, GUIStyle btn)
        {
            if (!MagiaShipAnchor.On || pc == null) return;
            MagiaAltarAnchor a = pc.GetComponent<MagiaAltarAnchor>();
            if (a == null) return;
            bool en = a.CanPress();
            bool oldEn = GUI.enabled;
            Texture2D kot = a.Held ? MagiaAltarLotAssets.KotwicaAktywna : MagiaAltarLotAssets.KotwicaZwykla;
            string label = a.Label ?? "";
            // Icon is the smaller of 78% of height and 22% of width; below 28 it becomes 90% of
            // height capped at 64. Example: a 300x60 rect gives 46.8.
            float ikon = Mathf.Min(br.height * 0.78f, br.width * 0.22f);
            if (ikon < 28f) ikon = Mathf.Min(br.height * 0.9f, 64f);
            float gap = Mathf.Max(10f, ikon * 0.14f);
            // Falls back to the skin button when the given style is null or named StyleNotFound;
            // the clone is cached and rebuilt only when the source style changes.
            GUIStyle src = btn != null && btn.name != "StyleNotFound" ? btn : GUI.skin.button;
            if (s_btnStyle == null || s_btnSrc != src)
            { s_btnSrc = src; s_btnStyle = new GUIStyle(src) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow, wordWrap = false }; s_btnStyle.padding = new RectOffset(14, 14, 8, 12); }
            GUIStyle bs = s_btnStyle;
            // Font size is copied on every call so changes to the source take effect; 16 stands in
            // for layout when the size is 0.
            bs.fontSize = src.fontSize;
            int fs = bs.fontSize > 0 ? bs.fontSize : 16;
            Vector2 lbl = bs.CalcSize(new GUIContent(label));
            float bh = ShipAnchorRules.ButtonHeight(fs, ikon, br.height);
            bh = Mathf.Max(bh, lbl.y + bs.padding.top + bs.padding.bottom); // przycisk rośnie, gdy czcionka rośnie
            // Width is the label plus padding, at least 160, then capped to the space left after
            // icon, gap and 8, but never below 80. Example: width 300 and icon 46.8 with gap 10
            // gives a cap of 235.2.
            float bw = Mathf.Max(lbl.x + bs.padding.left + bs.padding.right, 160f);
            bw = Mathf.Min(bw, Mathf.Max(80f, br.width - ikon - gap - 8f));
            float kx, ky, bx, by;
            // LayoutGroup returns positions relative to br, so the rect origin is added
            // afterwards.
            ShipAnchorRules.LayoutGroup(br.width, br.height, ikon, gap, bw, bh, out kx, out ky, out bx, out by);
            kx += br.x; ky += br.y; bx += br.x; by += br.y;
            if (kot != null) MagiaUiAspect.Draw(new Rect(kx, ky, ikon, ikon), kot);
            Rect bb = new Rect(Mathf.Round(bx), Mathf.Round(by), Mathf.Round(bw), Mathf.Round(bh));
            GUI.enabled = en;
            // Press fires only when enabled, and GUI.enabled is restored for the rest of the
            // panel.
            if (GUI.Button(bb, label, bs) && en) a.Press();
            GUI.enabled = oldEn;
        }

        private static GUIStyle s_btnStyle;
        private static GUIStyle s_btnSrc;

        /// <summary>Linia o kotwicy do hovera ołtarza (null gdy wyłączona) — wołane z MagiaAltarPiece.</summary>
        internal static void AppendHover(MagiaAltarPiece p, StringBuilder sb)
        {
            // Appends nothing when HoverLine returns null.
            string ln = MagiaShipAnchor.HoverLine(p);
            if (ln != null) sb.Append("\n").Append(ln);
        }
    }
}
