/*
 * Runs Odin's Well as a placed piece. Each instance keeps its model switched on, drives its
 * lights, and opens a panel when the local player interacts within 5 m. Panel rows are judged
 * against the well's ZDO and against the player's backpack plus nearby chests. A request checks
 * the row locally, takes the offering, keeps one static pending request, and sends a package to
 * the server; on a host it calls the server handler directly. The server decides from the well's
 * ZDO (cooldown keys, busy code and end time, flare time), may roll a Fate event, writes the new
 * state, and answers. The requester then starts the event or refunds the offering, sends a cancel
 * that restores the saved cooldowns when a local start fails, and broadcasts the event point to
 * nearby players when it has one.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    // Studnia Odyna (MR963): na klik otwiera panel rytuałów. Prośba o zdarzenie idzie do serwera,
    // który trzyma stan studni (zdarzenie, czasy odnowienia, słup światła) w jej ZDO.
    public class MagiaStudnia963Piece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Network view of the piece; a null ZDO through it marks a placement preview or a piece
        /// not registered yet.
        /// </summary>
        private ZNetView _nv;
        /// <summary>
        /// Time.time before which Update returns at once; it is pushed 0.25 s ahead on each tick,
        /// so the body runs at most four times per second.
        /// </summary>
        private float _nextLight;
        private Transform _model;
        /// <summary>
        /// Set once the foot marker was handled, or when the object proved to be a ghost, so
        /// DropFootIfPlaced stops retrying.
        /// </summary>
        private bool _footDone;

        // ślad życia studni w logu: ile razy model był wyłączony i ile studni się obudziło
        private static int s_off = 0;
        private static int s_awake = 0;
        /// <summary>
        /// Counts LOD disables; EnsureSeen4127 returns as soon as this is above zero, so it acts
        /// once per well.
        /// </summary>
        private int _lodOff = 0;        // LOD wyłączony, gdy kamera nie widzi modelu
        /// <summary>
        /// Time.time at Awake for pieces that have a ZDO, -1 for previews; OnDestroy uses it to log
        /// wells that vanish within 10 s.
        /// </summary>
        private float _born983 = -1f;
        private static int s_diag = 0;   // diagnostyka renderingu: pierwsze 6 studni
        /// <summary>
        /// Caps the preview renderer logs in WakePreview4129 at three for all wells together.
        /// </summary>
        private static int s_previewLog = 0;
        /// <summary>
        /// Beam object and the flare end time it was last armed for; a new mr963_flare value arms
        /// it again.
        /// </summary>
        private MagiaStudnia968Beam _beam;
        private long _beamArmed;

        /// <summary>
        /// RPC names registered in EnsureRpc; sender and receiver must use the same strings, and
        /// the request and cancel handlers act only on the server.
        /// </summary>
        internal const string RpcReq966 = "MR966_StudniaProsba";
        internal const string RpcRes966 = "MR966_StudniaOdpowiedz";
        internal const string RpcCancel966 = "MR966_StudniaCofnij";
        internal const string RpcWhere968 = "MR968_StudniaGdzie";
        /// <summary>
        /// Written right after the night flag; the server reads the site flags only when the int
        /// found there equals this value.
        /// </summary>
        internal const int ReqVer968 = 968;

        /// <summary>
        /// The single outstanding request of this client; new requests are refused while it is
        /// live, and answers carrying another Req are ignored.
        /// </summary>
        private static Pending966 s_pending966;
        /// <summary>
        /// Request counter, incremented before use, so the first request is 1.
        /// </summary>
        private static int s_reqSeq966;
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on, compared by reference so that a
        /// new instance registers them again.
        /// </summary>
        private static object s_rpcReg966;
        /// <summary>
        /// Costs actually taken by the last Consume, null after a failed one; RequestSummon copies
        /// it into the pending request for refunds.
        /// </summary>
        private static MagiaStudnia963Rules.Cost[] s_lastPaid968;
        /// <summary>
        /// Server grants keyed by well id and event index, kept so a cancel can restore cooldowns;
        /// a later grant for the same pair overwrites the earlier one.
        /// </summary>
        private static readonly Dictionary<string, Grant966> s_grants966 = new Dictionary<string, Grant966>();
        /// <summary>
        /// Minimap pins added for announced events, each with its removal time.
        /// </summary>
        private static readonly List<Pin968> s_pins968 = new List<Pin968>();
        /// <summary>
        /// Broadcast ids already handled, so the local copy and any routed copy produce one
        /// message; cleared once it holds more than 256.
        /// </summary>
        private static readonly HashSet<long> s_seen968 = new HashSet<long>();

        /// <summary>
        /// Looks up the view and model, logs the first six wakes, records the birth time only for
        /// pieces with a ZDO, forces the model on, and registers the RPC handlers.
        /// </summary>
        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _model = transform.Find("Model");
            try { if (s_awake++ < 6) MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: 0.40.983 Awake: " + ((_nv != null && _nv.GetZDO() != null) ? "postawiona (ZDO)" : "bez ZDO (podgląd)") + ", obiekt " + (gameObject.activeInHierarchy ? "aktywny" : "nieaktywny") + ", model " + (_model == null ? "BRAK" : (_model.gameObject.activeSelf ? "włączony" : "WYŁĄCZONY")) + ", WearNTear " + (GetComponent<WearNTear>() != null) + ", poz " + transform.position.ToString("F1")); }
            catch (Exception e) { MagiaLog.Site("Studnia983.Awake", e); }
            if (_nv != null && _nv.GetZDO() != null) _born983 = UnityEngine.Time.time;
            KeepModelOn983("Awake");
            // rejestracja RPC na każdym egzemplarzu
            EnsureRpc();
        }

        /// <summary>
        /// Usuwa znacznik osadzenia stopy z postawionej studni, jednorazowo.
        /// Na podglądzie nic nie rusza.
        /// </summary>
        private void DropFootIfPlaced()
        {
            if (_footDone) return;
            try
            {
                // Inactive objects return without marking done, so the removal is tried again once
                // the object is active.
                if (!gameObject.activeInHierarchy) return;
                // A ghost is marked done without touching the marker, so the preview keeps it for
                // its whole life.
                if (Player.IsPlacementGhost(gameObject)) { _footDone = true; return; }
                // Returning without marking done means the next Update tick tries again.
                if (Zdo() == null) return; // jeszcze bez ZDO (czasem chwilę po Awake): spróbuj za moment
                // The marker is looked up by path below the model; when it is absent the piece is
                // still marked done.
                Transform t = transform.Find("Model/MR987_Osadzenie");
                if (t != null) UnityEngine.Object.Destroy(t.gameObject);
                _footDone = true;
            }
            catch (Exception e) { MagiaLog.Site("Studnia987.Foot", e); }
        }

        /// <summary>
        /// Trzyma model studni włączony (wywoływane w Awake i Update); pierwsze wyłączenia trafiają do logu.
        /// </summary>
        private void KeepModelOn983(string where)
        {
            try
            {
                // Returns for a missing or already active model, so the counter only grows when a
                // switch-on happens.
                if (_model == null || _model.gameObject.activeSelf) return;
                _model.gameObject.SetActive(true);
                // s_off++ < 8 logs only the first eight switch-ons across all wells.
                if (s_off++ < 8) MagiaRunicznaPlugin.Log?.LogWarning("Studnia 963: 0.40.983: model był wyłączony (" + where + ", " + (Player.IsPlacementGhost(gameObject) ? "podgląd" : "postawiona") + ") – włączony");
            }
            catch (Exception e) { MagiaLog.Site("Studnia983.ModelOn", e); }
        }

        /// <summary>
        /// Gdy gracz jest blisko, a żadna aktywna część modelu nie jest widziana przez kamerę,
        /// LOD modelu wyłącza się (jednorazowo).
        /// </summary>
        private void EnsureSeen4127()
        {
            if (_lodOff > 0 || _model == null) return;
            Player pl = Player.m_localPlayer;
            if (pl == null) return;
            // wyłącznik pilnuje się tylko w pobliżu
            if (Vector3.Distance(pl.transform.position, transform.position) > 25f) return;
            int active = 0;
            int vis = 0;
            // Includes inactive children; particle renderers are skipped so effects do not count
            // as parts.
            Renderer[] rs = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null || r is ParticleSystemRenderer) continue;
                if (r.enabled && r.gameObject.activeInHierarchy) active++;
                if (r.isVisible) vis++;
            }
            // Needs at least one enabled, active part and none visible: 4 active with 0 visible
            // disables the LOD, while 4 active with 1 visible leaves it on.
            if (active == 0 || vis > 0) return;
            LODGroup lod = _model.GetComponent<LODGroup>();
            // A missing or already disabled LOD group leaves _lodOff at zero, so the check runs
            // again on later ticks.
            if (lod == null || !lod.enabled) return;
            lod.enabled = false;
            _lodOff++;
            try { MagiaRunicznaPlugin.Log?.LogInfo("Studnia 4127: czesci aktywne, kamera ich nie widzi, wylaczam poziomy szczegolow"); }
            catch (Exception e) { MagiaLog.Site("Studnia4127.Widok", e); }
        }

        private void Start()
        {
            // diagnostyka renderingu po 3 s (stan obiektu, modelu i rendererów, kamera, LOD, shadery)
            if (s_diag < 6) Invoke(nameof(Diag983), 3f);
            // Also called from OnEnable, because a preview can be hidden and shown again.
            WakePreview4129();
        }

        private void OnEnable() { WakePreview4129(); }

        /// <summary>
        /// Włącza model i wyłącza jego LOD; na podglądzie (pierwsze 3 razy) loguje stan rendererów.
        /// </summary>
        private void WakePreview4129()
        {
            try
            {
                if (_model == null) _model = transform.Find("Model");
                if (_model == null) return;
                if (!_model.gameObject.activeSelf) _model.gameObject.SetActive(true);
                LODGroup lodG = _model.GetComponent<LODGroup>();
                // The LOD group is switched off on previews and placed wells alike, on every
                // enable.
                if (lodG != null && lodG.enabled) lodG.enabled = false;
                bool isPrev = false;
                try { isPrev = Player.IsPlacementGhost(gameObject); } catch (Exception e) { MagiaLog.Site("Studnia4129.Duch", e); }
                // Placed wells stop here; only the first three preview wake-ups are logged.
                if (!isPrev || s_previewLog > 2) return;
                s_previewLog++;
                int active = 0, vis = 0;
                // Bounds stay unset until the first enabled renderer seeds them, so the default
                // empty box at the origin is never merged in.
                Bounds pb = new Bounds();
                bool pbSet = false;
                Renderer[] rs = GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer r = rs[i];
                    if (r == null || r is ParticleSystemRenderer) continue;
                    if (r.enabled && r.gameObject.activeInHierarchy) active++;
                    if (r.isVisible) vis++;
                    if (r.enabled)
                    {
                        if (!pbSet) { pb = r.bounds; pbSet = true; }
                        else pb.Encapsulate(r.bounds);
                    }
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Studnia 4129: podglad obiekt=" + (gameObject.activeInHierarchy ? "aktywny" : "nieaktywny") + " model=" + (_model.gameObject.activeInHierarchy ? "aktywny" : "nieaktywny") + " czesci=" + active + " widziane=" + vis + " granice=" + (pbSet ? (pb.center.ToString("F1") + " rozmiar " + pb.size.ToString("F1")) : "brak"));
            }
            catch (Exception e) { MagiaLog.Site("Studnia4129.Podglad", e); }
        }

        /// <summary>
        /// Diagnostyka renderingu pierwszych 6 studni: obiekt, model, renderery, kamera, LOD i shadery.
        /// </summary>
        private void Diag983()
        {
            try
            {
                // Checked again because several calls may have been scheduled before any of them
                // ran.
                if (s_diag >= 6) return;
                s_diag++;
                bool sub = false;
                try { sub = Player.IsPlacementGhost(gameObject); } catch (Exception e) { MagiaLog.Site("Studnia983.Ghost", e); }
                int n = 0, onN = 0, actN = 0, visN = 0;
                Bounds wb = new Bounds();
                bool any = false;
                string mats = "";
                Renderer[] rs = GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer r = rs[i];
                    if (r is ParticleSystemRenderer) continue;
                    n++;
                    if (r.enabled) onN++;
                    if (r.gameObject.activeInHierarchy) actN++;
                    if (r.isVisible) visN++;
                    if (r.enabled && r.gameObject.activeInHierarchy)
                    {
                        if (!any) { wb = r.bounds; any = true; }
                        else wb.Encapsulate(r.bounds);
                    }
                    // The length is checked before appending, so the list stops growing once it
                    // passes 300 characters but may end somewhat longer.
                    if (mats.Length < 300 && r.sharedMaterial != null)
                        mats += r.name + ":" + r.sharedMaterial.shader.name + "/q" + r.sharedMaterial.renderQueue + " ";
                }
                // Prefers the game camera and falls back to Camera.main; with neither, the
                // distance is logged as -1.
                Camera c = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
                // Distance from the camera, not from the player, so the log shows how far the view
                // point was.
                float d = c != null ? Vector3.Distance(c.transform.position, transform.position) : -1f;
                LODGroup lg = _model != null ? _model.GetComponent<LODGroup>() : null;
                // A layer is in the camera mask when bit number layer of cullingMask is 1; the
                // model's layer is tested, or the object's when there is no model.
                MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: 0.40.983 egzemplarz: " + (sub ? "podgląd" : "postawiona")
                    + " poz " + transform.position.ToString("F1")
                    + " obiekt " + (gameObject.activeInHierarchy ? "aktywny" : "NIEAKTYWNY (gra ukryła podgląd)")
                    + " skala " + transform.lossyScale.ToString("F2")
                    + " warstwa " + LayerMask.LayerToName(gameObject.layer)
                    + " | model " + (_model != null ? (_model.gameObject.activeInHierarchy ? "aktywny" : "NIEAKTYWNY") + " warstwa " + LayerMask.LayerToName(_model.gameObject.layer) : "BRAK")
                    + " | części " + n + ", włączone " + onN + ", aktywne " + actN + ", widziane przez kamerę " + visN
                    + " | granice świata " + (any ? (wb.center.ToString("F1") + " rozmiar " + wb.size.ToString("F1")) : "brak")
                    + " | kamera " + d.ToString("0.0") + " m" + (c != null ? (", maska kamery zawiera warstwę modelu: " + (((c.cullingMask >> (_model != null ? _model.gameObject.layer : gameObject.layer)) & 1) == 1)) : "")
                    + " | LOD " + (lg != null ? (lg.enabled ? "włączony" : "wyłączony") + " rozmiar " + lg.size.ToString("0.00") + " ref " + lg.localReferencePoint.ToString("F2") + " poziomy " + lg.lodCount : "brak")
                    + " | " + mats);
            }
            catch (Exception e) { MagiaLog.Site("Studnia983.Diag", e); }
        }

        private void Update()
        {
            if (Time.time < _nextLight) return;
            // Scheduling from the current time keeps a 0.25 s gap even after a long frame, with no
            // catch-up ticks.
            _nextLight = Time.time + 0.25f;
            // Cheap upkeep runs first on every tick, before the ZDO work, so the model stays on
            // even when ZDO reads fail.
            DropFootIfPlaced();
            KeepModelOn983("Update");
            EnsureSeen4127();

            try
            {
                bool night = false;
                // A missing EnvMan counts as day; errors are logged and also count as day.
                try { night = EnvMan.instance != null && EnvMan.IsNight(); }
                catch (Exception e) { MagiaLog.Site("Studnia963.Night", e); }

                bool firing = false;
                ZDO nv = Zdo();
                if (nv != null)
                {
                    // mr963_flare is a world time in seconds that the server sets 10 s after a
                    // grant; each client compares it with its own world clock, so everyone near
                    // the well sees the flare.
                    long until = nv.GetLong("mr963_flare", 0L);
                    firing = WorldSec() < until;
                    // słup światła: czas trwania niesie ZDO studni, więc każdy widzi miejsce
                    if (firing && (_beam != null || until != _beamArmed))
                    {
                        _beam = MagiaStudnia968Beam.Ensure(_beam, transform.position, until, 10.0);
                        _beamArmed = until;
                    }
                    // -1 means the well is free; otherwise the value is the event kind written by
                    // the server.
                    int code = nv.GetInt("mr963_ev", -1);
                    long activeUntil = nv.GetLong("mr963_until", 0L);
                    // zwolnienie zajętości robi właściciel ZDO
                    if (code >= 0 && WorldSec() >= activeUntil && IsOwner()) { nv.Set("mr963_ev", -1); nv.Set("mr963_until", 0L); }
                }
                if (_model != null)
                    MagiaStudnia963Model.TickLights(_model, night, firing);
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.Tick", e); }
        }

        /// <summary>
        /// Loguje postawioną studnię zniszczoną w ciągu 10 s od powstania i sprząta słup światła.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                // Only wells that had a ZDO (born >= 0) and vanished within 10 s are logged, and
                // only while fewer than 12 wells have woken.
                if (_born983 >= 0f && Time.time - _born983 < 10f && s_awake < 12)
                    MagiaRunicznaPlugin.Log?.LogWarning("Studnia 963: 0.40.983: postawiona studnia zniknęła po " + (Time.time - _born983).ToString("0.0") + " s, poz " + transform.position.ToString("F1"));
            }
            catch (Exception e) { MagiaLog.Site("Studnia983.Destroy", e); }
            // The beam is a separate object, so it is destroyed together with the well.
            try { if (_beam != null) UnityEngine.Object.Destroy(_beam.gameObject); }
            catch (Exception e) { MagiaLog.Site("Studnia968.BeamOff", e); }
        }

        // ---------------- ZDO / właściciel / czas ----------------

        private ZDO Zdo()
        {
            // Null for a preview or a missing view; any exception is logged and treated as no ZDO.
            try { return _nv != null ? _nv.GetZDO() : null; }
            catch (Exception e) { MagiaLog.Site("Studnia963.Zdo", e); return null; }
        }

        private bool IsOwner()
        {
            // Needs a valid view; any failure counts as not owner, so clearing the busy flag is
            // skipped.
            try { return _nv != null && _nv.IsValid() && _nv.IsOwner(); }
            catch (Exception e) { MagiaLog.Site("Studnia963.IsOwner", e); return false; }
        }

        private static double WorldSec()
        {
            // World time in seconds, shared by server and clients; without ZNet it is 0, so every
            // positive stored end time looks like it lies in the future.
            try { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }
            catch (Exception e) { MagiaLog.Site("Studnia963.WorldSec", e); return 0.0; }
        }

        private static double DayLen()
        {
            // Falls back to 1800 s per day when EnvMan is missing.
            try { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800.0; }
            catch (Exception e) { MagiaLog.Site("Studnia963.DayLen", e); return 1800.0; }
        }

        // -------------------------------- UI ---------------------------------

        /// <summary>Czy wybrany język gry to angielski.</summary>
        internal static bool En()
        {
            try
            {
                Localization l = Localization.instance;
                // Without a localization instance the Polish texts are used.
                if (l == null) return false;
                string sel = l.GetSelectedLanguage();
                // Any selected language name that contains English, in any letter case, counts.
                return sel != null && sel.IndexOf("English", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.En", e); return false; }
        }

        public string GetHoverText()
        {
            string title = En() ? "Odin's Well" : "Studnia Odyna";
            string act = En() ? MagiaStudnia963Rules.HoverUseEn : MagiaStudnia963Rules.HoverUsePl;
            // $KEY_Use becomes the bound use key because the whole string goes through Localize.
            return Localization.instance.Localize(title + "\n[<color=yellow><b>$KEY_Use</b></color>] " + act);
        }

        public string GetHoverName()
        {
            return En() ? "Odin's Well" : "Studnia Odyna";
        }

        public float GetHoverOffset() { return 0f; }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing; only a single press opens the panel.
            if (hold) return false;
            try
            {
                Player p = user as Player;
                // Only the local player opens the panel, and only within 5 m of the well.
                if (p == null || p != Player.m_localPlayer) return false;
                if (Vector3.Distance(p.transform.position, transform.position) > 5f) return false;
                MagiaStudnia963Panel.Open(this);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.Interact", e); return false; }
        }

        // ------------------------- stan względem gracza -----------------------

        /// <summary>Stan jednego wiersza dla danego gracza.</summary>
        internal MagiaStudnia963Rules.RowState Eval(int code, Player p, out int have, out int need, out string remain, out string trophyUsed)
        {
            // Outputs are reset first, so early returns leave zero counts, an empty remain and no
            // trophy.
            have = 0; need = 0; remain = ""; trophyUsed = null;
            // Checks run in a fixed order and the first failure names the state: invalid code or
            // boss lock, busy well, cooldown, night, then offering. A well that is both busy and
            // on cooldown therefore shows Busy, not the time left.
            if (!MagiaStudnia963Rules.ValidCode(code)) return MagiaStudnia963Rules.RowState.Locked;
            var ev = MagiaStudnia963Rules.Entry(code);
            bool summon = MagiaStudnia963Rules.IsSummonCode(code);

            ZDO nv = Zdo();
            if (BossLocked(ev)) return MagiaStudnia963Rules.RowState.Locked;
            // Summon codes skip the busy check; on the server they also never set the busy keys.
            if (!summon && Busy()) return MagiaStudnia963Rules.RowState.Busy;
            long cd = nv != null ? nv.GetLong(MagiaStudnia963Rules.CdKey(code), 0L) : 0L;
            double now = WorldSec();
            // cd is an absolute world time: cd = 5000 and now = 3200 leave 1800 s, which
            // FormatRemain turns into text.
            if (cd > 0 && now < cd) { remain = FormatRemain(cd - now); return MagiaStudnia963Rules.RowState.Cooldown; }
            if (ev.NightOnly)
            {
                bool night = false;
                try { night = EnvMan.instance != null && EnvMan.IsNight(); }
                catch (Exception e) { MagiaLog.Site("Studnia963.EvalNight", e); }
                if (!night) return MagiaStudnia963Rules.RowState.Night;
            }
            // have and need end up describing the last cost, because HasCosts overwrites them for
            // each cost.
            if (!HasCosts(p, ev, out have, out need, out trophyUsed)) return MagiaStudnia963Rules.RowState.NoOffering;
            return MagiaStudnia963Rules.RowState.Ready;
        }

        internal bool Busy()
        {
            ZDO nv = Zdo();
            if (nv == null) return false;
            int code = nv.GetInt("mr963_ev", -1);
            long until = nv.GetLong("mr963_until", 0L);
            // Both parts matter: a code whose end time has passed counts as free even before the
            // owner clears it.
            return code >= 0 && WorldSec() < until;
        }

        internal static bool BossLocked(MagiaStudnia963Rules.EventSpec e)
        {
            // Events without a boss key are never locked.
            if (string.IsNullOrEmpty(e.BossKey)) return false;
            try
            {
                ZoneSystem z = ZoneSystem.instance;
                // With no ZoneSystem, or on any error, the event counts as locked.
                if (z == null) return true;
                return !z.GetGlobalKey(e.BossKey);
            }
            catch (Exception ex) { MagiaLog.Site("Studnia963.Boss", ex); return true; }
        }

        /// <summary>
        /// Czy gracz ma ofiarę na zdarzenie: plecak razem ze skrzyniami w zasięgu.
        /// </summary>
        internal static bool HasCosts(Player p, MagiaStudnia963Rules.EventSpec e, out int have, out int need, out string trophy)
        {
            have = 0; need = 0; trophy = null;
            if (p == null) return false;
            Inventory inv = p.GetInventory();
            if (inv == null) return false;
            bool ok = true;
            // ok turns false on any short cost, but the loop goes on, so have, need and trophy
            // come from the last cost: 5 wood with 7 held, then 3 trophies with 1 held, returns
            // false with have 1 and need 3.
            for (int i = 0; i < e.Costs.Length; i++)
            {
                var c = e.Costs[i];
                need = c.Amount;
                string tr;
                have = CountOne(inv, c, out tr);
                // trophy is set only for trophy costs; it holds the first backpack trophy, or else
                // the first one found in chests.
                if (c.AnyTrophy) trophy = tr;
                if (have < c.Amount) ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Liczba sztuk w plecaku po nazwie prefabu (ItemDrop.m_dropPrefab), nie po m_shared.m_name.
        /// </summary>
        internal static int CountItem(Inventory inv, string name)
        {
            // Counts by drop prefab name, so an item with the same display name but another prefab
            // is not counted; stacks add up, e.g. stacks of 20 and 7 give 27.
            if (inv == null || string.IsNullOrEmpty(name)) return 0;
            int n = 0;
            var all = inv.GetAllItems();
            if (all == null) return 0;
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                // Items without a drop prefab cannot be matched and are skipped.
                if (it == null || it.m_dropPrefab == null) continue;
                if (string.Equals(it.m_dropPrefab.name, name, StringComparison.Ordinal)) n += it.m_stack;
            }
            return n;
        }

        /// <summary>
        /// Łupy wrogów w plecaku (test nazwy prefabu: MagiaStudnia963Rules.IsEnemyTrophy); first = pierwszy znaleziony.
        /// </summary>
        internal static int CountTrophies(Inventory inv, out string first)
        {
            first = null;
            int n = 0;
            if (inv == null) return 0;
            var all = inv.GetAllItems();
            if (all == null) return 0;
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it == null || it.m_dropPrefab == null) continue;
                string id = it.m_dropPrefab.name;
                if (!MagiaStudnia963Rules.IsEnemyTrophy(id)) continue;
                if (first == null) first = id;
                // All enemy trophies are summed whatever their kind, so 2 of one and 1 of another
                // count as 3, while PickTrophy967 later needs the full amount from a single kind.
                n += it.m_stack;
            }
            return n;
        }

        // Posiadane na jeden koszt: plecak i skrzynie w zasięgu; alternatywa liczy się jak spełniony koszt.
        internal static int CountOne(Inventory inv, MagiaStudnia963Rules.Cost c, out string trophy)
        {
            trophy = null;
            if (c.AnyTrophy)
            {
                // Backpack and chest trophies are added together; the backpack's first trophy is
                // preferred as the name.
                int pl = CountTrophies(inv, out trophy);
                string skrz;
                int ch = TrophiesInChests967(inv, out skrz);
                if (trophy == null) trophy = skrz;
                return pl + ch;
            }
            // Main item counted in the backpack plus the chests.
            int have = CountItem(inv, c.Item) + MagiaKociolek967Chests.CountFor(inv, c.Item, null, true);
            // If the main item is short but the alternative reaches its own amount, exactly Amount
            // is returned so callers see the cost as met: Amount 10, have 4, alternative 3 against
            // AltAmount 2 returns 10.
            if (have < c.Amount && !string.IsNullOrEmpty(c.Alt) && c.AltAmount > 0
                && CountItem(inv, c.Alt) + MagiaKociolek967Chests.CountFor(inv, c.Alt, null, true) >= c.AltAmount)
                return c.Amount;
            return have;
        }

        /// <summary>Wybór ścieżki dla jednego kosztu: podstawowy, a bez niego alternatywa.</summary>
        private static MagiaStudnia963Rules.Cost Resolve968(Inventory inv, MagiaStudnia963Rules.Cost c)
        {
            // Trophy costs, and costs without a usable alternative, pass through unchanged.
            if (c.AnyTrophy || string.IsNullOrEmpty(c.Alt) || c.AltAmount <= 0) return c;
            // This count passes false as the last CountFor argument where CountOne passes true;
            // the main item wins whenever it reaches its amount, and the returned copy carries no
            // alternative.
            if (CountItem(inv, c.Item) + MagiaKociolek967Chests.CountFor(inv, c.Item, null, false) >= c.Amount)
                return new MagiaStudnia963Rules.Cost { Item = c.Item, Amount = c.Amount };
            // Otherwise the alternative is charged, even if it is short as well; Consume rolls
            // back when that payment fails.
            return new MagiaStudnia963Rules.Cost { Item = c.Alt, Amount = c.AltAmount };
        }

        private static float s_trophyAt967 = -999f;   // pamięć liczenia łupów w skrzyniach (co 0.5 s)
        private static int s_trophyN967 = 0;
        private static string s_trophyFirst967 = null;
        private static int TrophiesInChests967(Inventory inv, out string first)
        {
            first = null;
            Player pl;
            // Returns 0 when ForInv finds no player for this inventory.
            if (!MagiaKociolek967Chests.ForInv(inv, out pl)) return 0;
            float now = UnityEngine.Time.unscaledTime;
            // Recounts once 0.5 s have passed or the clock is behind the stored time; the -999
            // start forces the first call to count. Between recounts every inventory gets the same
            // cached total and first name.
            if (now < s_trophyAt967 || now - s_trophyAt967 >= 0.5f)
            {
                s_trophyAt967 = now; s_trophyN967 = 0; s_trophyFirst967 = null;
                foreach (var kv in MagiaKociolek967Chests.CountWhere(inv, MagiaStudnia963Rules.IsEnemyTrophy))
                { if (s_trophyFirst967 == null) s_trophyFirst967 = kv.Key; s_trophyN967 += kv.Value; }
            }
            first = s_trophyFirst967;
            return s_trophyN967;
        }

        private static string PickTrophy967(Inventory inv, int amount, string prefer)
        {
            // Per-prefab totals of backpack plus chests, with order recording first sighting and
            // backpack items first.
            var cnt = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new List<string>();
            var all = inv != null ? inv.GetAllItems() : null;
            if (all != null)
                foreach (var it in all)
                {
                    if (it == null || it.m_dropPrefab == null || it.m_stack <= 0) continue;
                    string id = it.m_dropPrefab.name;
                    if (!MagiaStudnia963Rules.IsEnemyTrophy(id)) continue;
                    int prev; if (!cnt.TryGetValue(id, out prev)) order.Add(id);
                    cnt[id] = prev + it.m_stack;
                }
            foreach (var kv in MagiaKociolek967Chests.CountWhere(inv, MagiaStudnia963Rules.IsEnemyTrophy))
            {
                int prev; if (!cnt.TryGetValue(kv.Key, out prev)) order.Add(kv.Key);
                cnt[kv.Key] = prev + kv.Value;
            }
            int pick;
            // The hinted trophy is used when it alone covers the amount: with a hint held twice
            // and an amount of 3, the search falls through.
            if (!string.IsNullOrEmpty(prefer) && cnt.TryGetValue(prefer, out pick) && pick >= amount) return prefer;
            // inny łup niż podany: pierwszy w kolejności znalezienia, który starcza
            for (int i = 0; i < order.Count; i++) if (cnt[order[i]] >= amount) return order[i];
            // Null when no single kind covers the amount, which makes Consume fail.
            return null;
        }

        private static string FormatRemain(double sec)
        {
            if (sec < 0.0) sec = 0.0;
            // Days and hours use the game day length, minutes use plain seconds: with DayLen 1800,
            // 4000 s gives 2 days and (4000 - 3600) / 75 = 5 hours, shown as "2d 5h".
            int days = (int)(sec / DayLen());
            int hours = (int)((sec - days * DayLen()) / (DayLen() / 24.0));
            if (days > 0) return days + "d " + hours + "h";
            int min = (int)(sec / 60.0);
            // Reached only below one game day; with a 4800 s day, 3900 s is 65 minutes, shown as
            // "1h 5m".
            if (min >= 60) return (min / 60) + "h " + (min % 60) + "m";
            // Anything under a minute shows as 1m, so a running cooldown never reads 0m.
            return Mathf.Max(1, min) + "m";
        }

        private static string NameOf(MagiaStudnia963Rules.EventSpec e, bool en)
        {
            return en ? e.En : e.Pl;
        }

        // -------- prośba do serwera: stan studni trzyma serwer w ZDO studni --------

        internal void RequestSummon(int index)
        {
            // Previews, missing players and invalid codes do nothing; every failure after the
            // checks ends in a message or a refund.
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || !MagiaStudnia963Rules.ValidCode(index)) return;
                ZDO nv = Zdo();
                if (nv == null) return;
                // Registers again in case the RPC instance changed since Awake.
                EnsureRpc();
                bool ang = En();
                // One request at a time per client; the pending one blocks until it is answered or
                // its 20 s timeout passes.
                if (s_pending966 != null && Time.time < s_pending966.Until)
                { Message(p, ang ? "The well is still answering…" : "Studnia jeszcze odpowiada…"); return; }
                int have, need; string remain, tr;
                // The same checks the panel uses run first, so a row that is not Ready never takes
                // items.
                var precheck = Eval(index, p, out have, out need, out remain, out tr);
                if (precheck != MagiaStudnia963Rules.RowState.Ready)
                {
                    var pev = MagiaStudnia963Rules.Entry(index);
                    Message(p, MagiaStudnia963Rules.StateLabel(precheck, ang, remain, ang ? pev.BossEn : pev.BossPl));
                    return;
                }
                var ev = MagiaStudnia963Rules.Entry(index);
                // klient ustala flagi miejsca (woda, miejsce dla Ulva, głęboka woda) potrzebne serwerowi
                bool fate = ev.Kind == MagiaStudnia963Rules.Kind.Fate;
                bool water = false, hasUlv = false, hasGiant = false;
                Vector3 uA = Vector3.zero, uB = Vector3.zero, gA = Vector3.zero, gB = Vector3.zero;
                // Fate may roll any kind, so it gathers all three site flags; other kinds gather
                // only their own.
                if (fate || ev.Kind == MagiaStudnia963Rules.Kind.Sea)
                    water = MagiaStudnia963Events.HasWater(transform.position);
                if (fate || ev.Kind == MagiaStudnia963Rules.Kind.Ulv)
                    hasUlv = MagiaZjawy.WellPick968(p, false, out uA, out uB);
                if (fate || ev.Kind == MagiaStudnia963Rules.Kind.Giant)
                    hasGiant = MagiaZjawy.WellPick968(p, true, out gA, out gB);
                // A missing site for the chosen kind ends the request before any item is taken.
                if (ev.Kind == MagiaStudnia963Rules.Kind.Ulv && !hasUlv)
                { Message(p, ang ? "No place for Ulv 80–150 m around you." : "Brak miejsca dla Ulva 80–150 m wokół ciebie."); return; }
                if (ev.Kind == MagiaStudnia963Rules.Kind.Giant && !hasGiant)
                { Message(p, ang ? "No deep water 200–240 m around you – stand closer to the sea." : "Brak głębokiej wody 200–240 m wokół – stań bliżej morza."); return; }
                if (ev.Kind == MagiaStudnia963Rules.Kind.Sea && !water)
                { Message(p, ang ? "No water within 600 m of the well." : "Brak wody do 600 m od studni."); return; }
                string trUsed;
                // Consume also fills s_lastPaid968, which is copied into the pending request just
                // below.
                if (!Consume(p, ev, tr, out trUsed)) { Message(p, ang ? "No offering." : "Brak ofiary."); return; }
                // Until is local Time.time + 20 s; TickPending966 refunds once it passes.
                var pend = new Pending966 { Req = ++s_reqSeq966, Index = index, Trophy = trUsed ?? "",
                    Well = nv.m_uid, WellPos = transform.position, Until = UnityEngine.Time.time + 20f,
                    Paid = s_lastPaid968, HasUlv = hasUlv, HasGiant = hasGiant,
                    UlvA = uA, UlvB = uB, GiantA = gA, GiantB = gB };
                s_pending966 = pend;
                bool night = false;
                try { night = EnvMan.instance != null && EnvMan.IsNight(); }
                catch (Exception e) { MagiaLog.Site("Studnia966.ReqNight", e); }
                var pkg = new ZPackage();
                // Field order must match the reads in OnRequest966: well id, index, request
                // number, trophy, player position, night, then the marker and the site flags.
                pkg.Write(nv.m_uid); pkg.Write(index);
                pkg.Write(pend.Req); pkg.Write(trUsed ?? "");
                pkg.Write(p.transform.position);
                pkg.Write(night);
                // dopisane na końcu: serwer bez tej wersji czyta tylko część do nocy
                pkg.Write(ReqVer968);
                pkg.Write(water); pkg.Write(hasUlv);
                pkg.Write(uA); pkg.Write(uB); pkg.Write(hasGiant); pkg.Write(gA); pkg.Write(gB);
                // On a host the handler runs directly on a fresh package built from the written
                // bytes, so reading starts at the beginning.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    OnRequest966(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray()));
                else
                {
                    var sp = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                    if (sp == null || ZRoutedRpc.instance == null)
                    { RefundPending966(p, ang ? "No server connection – offering returned." : "Brak połączenia z serwerem – ofiara wróciła."); return; }
                    ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, RpcReq966, pkg);
                }
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.Request", e); }
        }

        internal static void EnsureRpc()
        {
            try
            {
                // Registers again whenever ZRoutedRpc.instance is another object than the recorded
                // one, and does nothing otherwise.
                if (ZRoutedRpc.instance == null || s_rpcReg966 == ZRoutedRpc.instance) return;
                ZRoutedRpc.instance.Register<ZPackage>(RpcReq966, OnRequest966);
                ZRoutedRpc.instance.Register<ZPackage>(RpcRes966, OnResponse966);
                ZRoutedRpc.instance.Register<ZPackage>(RpcCancel966, OnCancel966);
                ZRoutedRpc.instance.Register<ZPackage>(RpcWhere968, OnWhere968);
                s_rpcReg966 = ZRoutedRpc.instance;
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.Rpc", e); }
        }

        /// <summary>Zdejmuje wygasłe znaczniki i zwraca ofiarę, gdy serwer nie odpowiedział na czas.</summary>
        internal static void TickPending966()
        {
            // Pins are pruned on the same call, even when no request is pending.
            try { TickPins968(); } catch (Exception e) { MagiaLog.Site("Studnia968.Pins", e); }
            try
            {
                var pend = s_pending966;
                if (pend == null || UnityEngine.Time.time < pend.Until) return;
                RefundPending966(Player.m_localPlayer,
                    En() ? "The well did not answer – offering returned." : "Studnia nie odpowiedziała – ofiara wróciła.");
                // The cancel follows the refund, so a grant the server did make, but whose answer
                // was lost or late, gets its cooldowns back.
                SendCancel966(pend);
            }
            catch (Exception e) { MagiaLog.Site("Studnia966.Timeout", e); }
        }

        private static void RefundPending966(Player p, string msg)
        {
            // Clearing the static first makes a second refund for the same request do nothing.
            var pend = s_pending966; s_pending966 = null;
            if (pend == null) return;
            try
            {
                var ev = MagiaStudnia963Rules.Entry(pend.Index);
                // zwrot tym, co realnie zabrano; bez zapisu pełny koszt zdarzenia
                Refund(p, pend.Paid ?? ev.Costs, pend.Trophy);
            }
            catch (Exception e) { MagiaLog.Site("Studnia966.RefundPending", e); }
            Message(p, msg);
        }

        private static void SendCancel966(Pending966 pend)
        {
            try
            {
                if (pend == null) return;
                var pkg = new ZPackage();
                // The server undoes a grant only when well id, index, request number and sender
                // all match.
                pkg.Write(pend.Well); pkg.Write(pend.Index); pkg.Write(pend.Req);
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    OnCancel966(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray()));
                else
                {
                    var sp = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                    if (sp != null && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, RpcCancel966, pkg);
                }
            }
            catch (Exception e) { MagiaLog.Site("Studnia966.Cancel", e); }
        }

        private static bool BearBusy968()
        {
            // Any bear listed by MagiaNiedzwiedz.Beasts blocks another; an error counts as busy,
            // so no bear starts then.
            try { return MagiaNiedzwiedz.Beasts().Count > 0; }
            catch (Exception e) { MagiaLog.Site("Studnia968.BearBusy", e); return true; }
        }
        private static bool StartOnServer968(MagiaStudnia963Rules.Kind k, long sender, Vector3 at,
            string trophy, bool hasUlv, Vector3 ua, Vector3 ub, bool hasGiant, Vector3 ga, Vector3 gb, out string why)
        {
            // Gon starts through MagiaStudnia963Events, Ulv and Giant from the points the client
            // chose; any other kind returns false with a reason.
            why = null;
            if (k == MagiaStudnia963Rules.Kind.Gon) return MagiaStudnia963Events.Start(k, at, trophy, out why);
            if (k == MagiaStudnia963Rules.Kind.Ulv)
            {
                if (!hasUlv) { why = "brak miejsca dla Ulva"; return false; }
                // Ulv startuje dokładnie w miejscu wybranym przez klienta
                return MagiaZjawy.StartFromWell968(sender, false, ua, ub, out why);
            }
            if (k == MagiaStudnia963Rules.Kind.Giant)
            {
                if (!hasGiant) { why = "brak głębokiej wody 200–240 m"; return false; }
                return MagiaZjawy.StartFromWell968(sender, true, ga, gb, out why);
            }
            why = "nie serwerowe";
            return false;
        }

        private static void OnRequest966(long sender, ZPackage pkg)
        {
            try
            {
                // Only the server acts on requests.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
                ZDOID wid = pkg.ReadZDOID();
                int index = pkg.ReadInt();
                int req = pkg.ReadInt();
                string trophy = pkg.ReadString();
                Vector3 pos = pkg.ReadVector3();
                bool night = pkg.ReadBool();
                // flagi miejsca dopisane na końcu; bez nich domyślnie false / Vector3.zero
                bool water = false, hasUlv = false, hasGiant = false;
                Vector3 uA = Vector3.zero, uB = Vector3.zero, gA = Vector3.zero, gB = Vector3.zero;
                // A package that ends after the night flag skips this block, leaving the site
                // flags false and the points zero.
                if (pkg.GetPos() < pkg.Size() && pkg.ReadInt() == ReqVer968)
                { water = pkg.ReadBool(); hasUlv = pkg.ReadBool(); uA = pkg.ReadVector3(); uB = pkg.ReadVector3(); hasGiant = pkg.ReadBool(); gA = pkg.ReadVector3(); gB = pkg.ReadVector3(); }
                // The well is looked up by id in the server's ZDO manager; a missing one reaches
                // Decide as no well.
                ZDO nv = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(wid) : null;
                bool hasCode = MagiaStudnia963Rules.ValidCode(index);
                bool summon = hasCode && MagiaStudnia963Rules.IsSummonCode(index);
                var ev = hasCode ? MagiaStudnia963Rules.Entry(index) : default(MagiaStudnia963Rules.EventSpec);
                double now = WorldSec();
                bool night2 = night;   // wymóg nocy: odczyt EnvMan serwera, a bez niego wartość klienta
                try { if (EnvMan.instance != null) night2 = EnvMan.IsNight(); }
                catch (Exception en) { MagiaLog.Site("Studnia966.SrvNight", en); }
                // Decide gets well presence, code validity, boss status, this event's cooldown
                // end, the busy end time and code (left out for summons), the current time and the
                // night requirement.
                var dec = MagiaRules966.Decide(nv != null, hasCode ? 0 : -1, 1,
                    hasCode && !BossLocked(ev),
                    nv != null && hasCode ? nv.GetLong(MagiaStudnia963Rules.CdKey(index), 0L) : 0L,
                    nv != null && !summon ? nv.GetLong("mr963_until", 0L) : 0L,
                    nv != null && !summon ? nv.GetInt("mr963_ev", -1) : -1,
                    now,
                    hasCode && ev.NightOnly, night2);
                if (dec != MagiaRules966.WellDecision.Granted)
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: odmowa " + dec + " (prośba " + req + ")");
                    // A denial sends the decision name, which the client parses back into
                    // WellDecision for its text.
                    Reply966(sender, req, false, index, trophy, false, dec.ToString()); return;
                }
                // Rzut Losu: losowanie z puli zdarzeń dostępnych teraz
                MagiaStudnia963Rules.EventSpec runEv = ev;
                int rolled = -1;
                if (!summon && ev.Kind == MagiaStudnia963Rules.Kind.Fate)
                {
                    bool bear = BearBusy968();
                    // The pool keeps events whose boss is down, whose cooldown is over, that fit
                    // the night flag sent by the client, and whose site is available; bears stay
                    // out while one is alive.
                    var pool = MagiaStudnia968Rules.FatePool(
                        i => { var oe = MagiaStudnia963Rules.Events[i]; return !BossLocked(oe); },
                        i => { long cd = nv.GetLong(MagiaStudnia963Rules.CdKey(i), 0L); return cd <= 0 || !(now < cd); },
                        night,
                        i => { var k = MagiaStudnia963Rules.Events[i].Kind;
                               if (k == MagiaStudnia963Rules.Kind.Sea) return water;
                               if (k == MagiaStudnia963Rules.Kind.Ulv) return hasUlv;
                               if (k == MagiaStudnia963Rules.Kind.Giant) return hasGiant;
                               if (k == MagiaStudnia963Rules.Kind.Bear) return !bear;
                               return true; });
                    string lastWhy = null;
                    // A rolled server-side kind must really start; a failed start removes it and
                    // the roll repeats, so the loop ends with a started or client-side event, or
                    // an empty pool.
                    while (pool.Count > 0)
                    {
                        int r = MagiaStudnia968Rules.RollFate(pool, trophy, UnityEngine.Random.value);
                        var oe = MagiaStudnia963Rules.Events[r];
                        // wylosowane zdarzenie serwerowe musi naprawdę wystartować, inaczej wypada z puli
                        if (MagiaStudnia963Rules.ServerSide(oe.Kind) && !StartOnServer968(oe.Kind, sender, pos, trophy,
                            hasUlv, uA, uB, hasGiant, gA, gB, out lastWhy))
                        {
                            pool.Remove(r); continue;
                        }
                        rolled = r; break;
                    }
                    if (rolled < 0)
                    {
                        MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: Rzut Losu: pusta pula (prośba " + req + ")" + (lastWhy != null ? " – " + lastWhy : ""));
                        // A '!' prefix tells the client to show the following text as it is.
                        Reply966(sender, req, false, index, trophy, false, "!" + (En() ? "Fate is silent – no event can happen now." : "Los milczy – żadne wydarzenie nie może się teraz zdarzyć."));
                        return;
                    }
                    runEv = MagiaStudnia963Rules.Events[rolled];
                    MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: Rzut Losu (" + trophy + "): " + runEv.Pl + " z puli " + pool.Count);
                }
                else if (!summon && ev.Kind == MagiaStudnia963Rules.Kind.Bear && BearBusy968())
                {
                    Reply966(sender, req, false, index, trophy, false, "!Niedźwiedź ludożerca już poluje."); return;
                }
                // zdarzenia serwerowe startują tutaj, pozostałe u gracza po odpowiedzi
                bool serverStart = !summon && MagiaStudnia963Rules.ServerSide(runEv.Kind);
                // Rolled server events already started in the loop, so rolled < 0 limits this
                // start to direct requests.
                if (serverStart && rolled < 0 && !StartOnServer968(runEv.Kind, sender, pos, trophy,
                    hasUlv, uA, uB, hasGiant, gA, gB, out string whyNo))
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: " + runEv.Pl + " nie wystartował: " + whyNo);
                    Reply966(sender, req, false, index, trophy, false, "!" + whyNo); return;
                }
                string curKey = MagiaStudnia963Rules.CdKey(index);
                // The old cooldown is saved in the grant before being overwritten, so a cancel can
                // put it back; CooldownDays 2 with DayLen 1800 sets now + 3600.
                long prevCd = nv.GetLong(curKey, 0L);
                nv.Set(curKey, (long)(now + ev.CooldownDays * DayLen()));
                var gr = new Grant966 { Sender = sender, Req = req, PrevCd = prevCd, At = now, Summon = summon, Rolled = rolled };
                if (rolled >= 0)
                {
                    // odnowienie trafia też na wylosowane zdarzenie
                    string losKey = MagiaStudnia963Rules.CdKey(rolled);
                    gr.PrevCd2 = nv.GetLong(losKey, 0L);
                    nv.Set(losKey, (long)(now + runEv.CooldownDays * DayLen()));
                }
                // Summons leave the busy keys alone; other grants mark the well busy with the run
                // kind for 480 s.
                if (!summon)
                {
                    nv.Set("mr963_ev", (int)runEv.Kind);
                    nv.Set("mr963_until", (long)(now + 8 * 60.0)); // 8 min
                }
                // Every grant, summons included, lights the beam on all clients for 10 s through
                // the ZDO.
                nv.Set("mr963_flare", (long)(now + 10.0)); // słup światła: 10 s
                // łup z prośby zapisany w ZDO studni
                if (!string.IsNullOrEmpty(trophy)) nv.Set("mr963_trophy", trophy);
                // Key is the well id, '#', and the index; OnCancel966 builds the same key.
                s_grants966[wid.ToString() + "#" + index.ToString()] = gr;
                MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: zgoda: " + runEv.Pl + " (prośba " + req + ", " + (serverStart ? "start na serwerze" : "start u gracza") + ")");
                // dla startu u gracza w odpowiedzi idą bazy w promieniu 650 m od studni
                List<MagiaStudnia969Rules.Disc> discs = serverStart ? null : MagiaStudnia969Bazy.ServerDiscs(
                    (nv.GetPosition()), 650f);
                Reply966(sender, req, true, index, trophy, !serverStart, "", rolled, discs);
            }
            catch (Exception e) { MagiaLog.Site("Studnia966.OnRequest", e); }
        }

        /// <summary>
        /// Layout: req, ok, index, trophy, startLocal, why, rolled, then bases when given;
        /// OnResponse966 reads in this order.
        /// </summary>
        private static void Reply966(long target, int req, bool ok, int index, string trophy, bool startLocal, string why, int rolled = -1, List<MagiaStudnia969Rules.Disc> discs = null)
        {
            var pkg = new ZPackage();
            pkg.Write(req); pkg.Write(ok); pkg.Write(index); pkg.Write(trophy ?? "");
            pkg.Write(startLocal); pkg.Write(why ?? "");
            pkg.Write(rolled); // -1 = zdarzenie z prośby; >=0 = indeks z puli Losu
            if (discs != null) MagiaStudnia969Bazy.Write(pkg, discs);
            // When the target is this process, the handler is called directly instead of routing.
            if (target == ZDOMan.GetSessionID())
            { OnResponse966(target, new ZPackage(pkg.GetArray())); return; }
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcRes966, pkg);
        }

        private static void OnResponse966(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;
                int req = pkg.ReadInt();
                bool ok = pkg.ReadBool();
                // The echoed index is read and dropped; the pending request's index is used
                // instead.
                pkg.ReadInt();
                string trophy = pkg.ReadString();
                bool startLocal = pkg.ReadBool();
                string why = pkg.ReadString();
                // An answer without the rolled field counts as a direct request.
                int rolled = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : -1;
                var discs = MagiaStudnia969Bazy.Read(pkg);
                var pend = s_pending966;
                // Any answer that does not match the current pending request is ignored, e.g. one
                // arriving after a timeout refund.
                if (pend == null || pend.Req != req)
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: spóźniona odpowiedź na prośbę " + req + " – pominięta");
                    return;
                }
                var p = Player.m_localPlayer;
                bool ang = En();
                if (!ok)
                {
                    // '!' followed by text is shown as it is, a bare '!' gets a generic text, and
                    // anything else is a decision name; an unknown name falls back to NoWell in
                    // ParseDecision.
                    string txt = why != null && why.StartsWith("!")
                        ? (why.Length > 1 ? why.Substring(1) : (ang ? "Could not summon." : "Nie udało się przywołać."))
                        : MagiaRules966.DecisionText(ParseDecision(why), ang);
                    RefundPending966(p, txt + (ang ? " Offering returned." : " Ofiara wróciła."));
                    return;
                }
                var ev = MagiaStudnia963Rules.Entry(pend.Index);
                // A rolled index out of range falls back to the requested event.
                var runEv = rolled >= 0 && rolled < MagiaStudnia963Rules.Events.Length
                    ? MagiaStudnia963Rules.Events[rolled] : ev;
                string fatePfx = rolled >= 0 ? (ang ? "Cast of Fate: " : "Rzut Losu: ") : "";
                if (startLocal)
                {
                    // No base list means the event cannot start here: refund, and cancel so the
                    // server restores the cooldowns.
                    if (discs == null)
                    {
                        RefundPending966(p, fatePfx + MagiaStudnia969Rules.NoDiscsText(ang) + (ang ? " Offering returned." : " Ofiara wróciła."));
                        SendCancel966(pend);
                        return;
                    }
                    MagiaStudnia969Bazy.SetDiscs(pend.WellPos, discs);
                    string startWhy;
                    // The trophy from the answer wins; an empty one falls back to the one stored
                    // in the pending request.
                    if (!MagiaStudnia963Events.Start(runEv, pend.WellPos, string.IsNullOrEmpty(trophy) ? pend.Trophy : trophy, out startWhy))
                    {
                        RefundPending966(p, fatePfx + (startWhy ??
                            (ang ? "Could not summon." : "Nie udało się przywołać.")) + (ang ? " Offering returned." : " Ofiara wróciła."));
                        SendCancel966(pend);
                        return;
                    }
                }
                // Cleared only after a successful start, so the timeout refund cannot fire
                // afterwards.
                s_pending966 = null;
                // Local starts use the point recorded by MagiaStudnia963Events; server starts use
                // the points kept from the request.
                bool pingOk = startLocal && MagiaStudnia963Events.LastHasPoint;
                Vector3 ping = MagiaStudnia963Events.LastPoint;
                // zdarzenia startowane na serwerze: miejsce z flag wysłanych w prośbie
                if (!startLocal && runEv.Kind == MagiaStudnia963Rules.Kind.Ulv && pend.HasUlv) { pingOk = true; ping = pend.UlvA; }
                // For Giant the announced point is GiantA plus 150 times GiantB.
                if (!startLocal && runEv.Kind == MagiaStudnia963Rules.Kind.Giant && pend.HasGiant) { pingOk = true; ping = pend.GiantA + pend.GiantB * 150f; }
                // With a point, every nearby player gets text and a pin; without one, only the
                // requester gets a start message.
                if (pingOk)
                    BroadcastWhere968(pend.WellPos, ping, runEv);
                else
                    Message(p, fatePfx + (ang ? runEv.En + " begins." : runEv.Pl + " nadciąga."));
            }
            catch (Exception e) { MagiaLog.Site("Studnia966.OnResponse", e); }
        }

        /// <summary>
        /// Ogłoszenie miejsca zdarzenia wszystkim graczom; słuchacz filtruje dystans i odrzuca powtórki po id.
        /// </summary>
        private static void BroadcastWhere968(Vector3 well, Vector3 point, MagiaStudnia963Rules.EventSpec run)
        {
            try
            {
                // A random value shifted 16 bits and XORed with the current milliseconds;
                // listeners drop repeats by this id.
                long bid = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 16) ^ (long)(Time.time * 1000f);
                var pkg = new ZPackage();
                pkg.Write(bid); pkg.Write(well); pkg.Write(point);
                pkg.Write(run.Pl ?? ""); pkg.Write(run.En ?? ""); pkg.Write((int)run.Kind);
                // The local call adds the id to the seen set, so any copy of the broadcast that
                // comes back here is dropped.
                OnWhere968(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray())); // własna kopia na miejscu
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcWhere968, pkg);
            }
            catch (Exception e) { MagiaLog.Site("Studnia968.Broadcast", e); }
        }

        private static void OnWhere968(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;
                long bid = pkg.ReadLong();
                Vector3 well = pkg.ReadVector3();
                Vector3 point = pkg.ReadVector3();
                string pl = pkg.ReadString(), en = pkg.ReadString();
                int kind = pkg.ReadInt();
                // Add returns false for a known id; once more than 256 ids are held the whole set
                // is cleared, so a much older id would be shown again.
                if (!s_seen968.Add(bid)) return;
                if (s_seen968.Count > 256) s_seen968.Clear();
                Player lp = Player.m_localPlayer;
                if (lp == null) return;
                Vector3 me = lp.transform.position;
                // tekst i znacznik, gdy gracz jest do 600 m od studni albo od miejsca zdarzenia
                if (Utils.DistanceXZ(me, well) > 600f && Utils.DistanceXZ(me, point) > 600f) return;
                bool ang = En();
                string nm = ang ? en : pl;
                // The text gets the x and z offset from the well to the point.
                Message(lp, MagiaStudnia968Rules.WhereText(nm, point.x - well.x, point.z - well.z, ang));
                try
                {
                    if (Minimap.instance != null)
                    {
                        var pin = MagiaOdynSite.AddPin(point, nm, Minimap.PinType.Icon3);
                        // Pins last 300 s and are removed by TickPins968.
                        if (pin != null) s_pins968.Add(new Pin968 { Pin = pin, Until = Time.time + 300f });
                    }
                }
                catch (Exception e) { MagiaLog.Site("Studnia968.Pin", e); }
                // wstrząs kamery w zasięgu 300 m
                if (kind == 7 && Utils.DistanceXZ(me, point) < 300f)
                {
                    try { GameCamera gc = GameCamera.instance; if (gc != null) gc.AddShake(me, 50f, 2f, false); }
                    catch (Exception e) { MagiaLog.Site("Studnia968.Shake", e); }
                }
            }
            catch (Exception e) { MagiaLog.Site("Studnia968.Where", e); }
        }

        private static void TickPins968()
        {
            if (s_pins968.Count == 0) return;
            // Walks backwards so RemoveAt keeps the remaining indices valid; a pin goes when it
            // has expired or when there is no local player.
            for (int i = s_pins968.Count - 1; i >= 0; i--)
            {
                if (Time.time < s_pins968[i].Until && Player.m_localPlayer != null) continue;
                try { if (Minimap.instance != null && s_pins968[i].Pin != null) Minimap.instance.RemovePin(s_pins968[i].Pin); }
                catch (Exception e) { MagiaLog.Site("Studnia968.PinOff", e); }
                s_pins968.RemoveAt(i);
            }
        }

        private static MagiaRules966.WellDecision ParseDecision(string s)
        {
            // Unknown or null names become NoWell.
            try { return (MagiaRules966.WellDecision)Enum.Parse(typeof(MagiaRules966.WellDecision), s); }
            catch (Exception e) { MagiaLog.Site("MagiaStudnia963Piece#L723", e); return MagiaRules966.WellDecision.NoWell; }
        }

        private static void OnCancel966(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
                ZDOID wid = pkg.ReadZDOID();
                int index = pkg.ReadInt();
                int req = pkg.ReadInt();
                string key = wid.ToString() + "#" + index.ToString();
                Grant966 gr;
                // Only the original requester with the same request number can undo a grant, and
                // only once, since the entry is removed.
                if (!s_grants966.TryGetValue(key, out gr) || gr.Sender != sender || gr.Req != req) return;
                s_grants966.Remove(key);
                ZDO nv = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(wid) : null;
                if (nv == null || !MagiaStudnia963Rules.ValidCode(index)) return;
                // Restores the saved end time, which is 0 when there was no cooldown before.
                nv.Set(MagiaStudnia963Rules.CdKey(index), gr.PrevCd);
                int code = (int)MagiaStudnia963Rules.Entry(index).Kind;
                if (gr.Rolled >= 0 && gr.Rolled < MagiaStudnia963Rules.Events.Length)
                {
                    nv.Set(MagiaStudnia963Rules.CdKey(gr.Rolled), gr.PrevCd2);
                    code = (int)MagiaStudnia963Rules.Events[gr.Rolled].Kind;
                }
                // The busy keys are cleared only when they still hold this grant's kind, so a
                // different event set later is not erased.
                if (!gr.Summon && nv.GetInt("mr963_ev", -1) == code)
                { nv.Set("mr963_ev", -1); nv.Set("mr963_until", 0L); }
                MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: cofnięto zgodę " + req + " (wydarzenie nie wystartowało u gracza)");
            }
            catch (Exception e) { MagiaLog.Site("Studnia966.OnCancel", e); }
        }

        /// <summary>Pobranie ofiary z plecaka i skrzyń w zasięgu; przy braku cofa to, co już zabrano.</summary>
        private bool Consume(Player p, MagiaStudnia963Rules.EventSpec ev, string trophyHint, out string usedTrophy)
        {
            // usedTrophy starts as the hint and becomes the trophy actually paid.
            usedTrophy = trophyHint;
            s_lastPaid968 = null;
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return false;
            var taken = new List<KeyValuePair<string, int>>();
            var paid = new List<MagiaStudnia963Rules.Cost>();
            for (int i = 0; i < ev.Costs.Length; i++)
            {
                // Each cost is resolved to main item or alternative before paying, and a trophy
                // cost picks one kind that alone covers the amount.
                var c = Resolve968(inv, ev.Costs[i]);
                string name = c.AnyTrophy ? PickTrophy967(inv, c.Amount, trophyHint) : c.Item;
                // Pay gets a backpack counter and a backpack taker for the name; a null or empty
                // name fails the cost.
                bool ok = !string.IsNullOrEmpty(name) && MagiaKociolek967Chests.Pay(inv, name, c.Amount,
                    () => CountItem(inv, name), k => TakeNamed967(inv, name, k), "Studnia Odyna", null);
                if (!ok)
                {
                    // On any failure, everything taken for earlier costs goes back through
                    // GiveBack, and s_lastPaid968 stays null.
                    foreach (var kv in taken) MagiaKociolek967Chests.GiveBack(inv, kv.Key, kv.Value, "Studnia Odyna (cofnięcie)");
                    return false;
                }
                if (c.AnyTrophy) usedTrophy = name;
                taken.Add(new KeyValuePair<string, int>(name, c.Amount));
                paid.Add(c);
            }
            // Resolved costs are recorded, so a refund returns the alternative when that was what
            // was paid.
            s_lastPaid968 = paid.ToArray();
            return true;
        }

        /// <summary>Zabiera z plecaka do k sztuk prefabu; zwraca, ile faktycznie ubyło.</summary>
        private static int TakeNamed967(Inventory inv, string name, int k)
        {
            if (inv == null || string.IsNullOrEmpty(name) || k <= 0) return 0;
            int before = CountItem(inv, name);
            // Iterates a copy of the item list from the end, taking at most k and at most what is
            // held.
            var items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            int left = Math.Min(k, before);
            for (int i = items.Count - 1; i >= 0 && left > 0; i--)
            {
                var it = items[i];
                if (it == null || it.m_dropPrefab == null) continue;
                if (!string.Equals(it.m_dropPrefab.name, name, StringComparison.Ordinal)) continue;
                int take = Math.Min(left, it.m_stack);
                if (take > 0 && inv.RemoveItem(it, take)) left -= take;
            }
            // Reports the real drop by counting again: 5 before, k = 3 and 2 after give 3;
            // Math.Max keeps the result at 0 if the count grew.
            return Math.Max(0, before - CountItem(inv, name));
        }

        private static void Refund(Player p, MagiaStudnia963Rules.Cost[] paid, string trophy)
        {
            try
            {
                // Without an inventory or ObjectDB nothing is returned.
                Inventory inv = p != null ? p.GetInventory() : null;
                if (inv == null || ObjectDB.instance == null) return;
                // zwrot tym, co realnie zabrano
                if (paid != null)
                {
                    for (int j = 0; j < paid.Length; j++)
                    {
                        var c = paid[j];
                        // Trophy costs give back the trophy name recorded for the request.
                        string id = c.AnyTrophy ? trophy : c.Item;
                        if (string.IsNullOrEmpty(id)) continue;
                        MagiaKociolek967Chests.GiveBack(inv, id, c.Amount, "Studnia Odyna (zwrot)");
                    }
                    return;
                }
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.Refund", e); }
        }

        /// <summary>Zabór podanej ilości prefabu z plecaka.</summary>
        private static bool RemoveNamed(Inventory inv, string name, int amount)
        {
            if (inv == null || string.IsNullOrEmpty(name) || amount <= 0) return false;
            // With fewer than amount held nothing is removed at all.
            if (CountItem(inv, name) < amount) return false;
            var all = inv.GetAllItems();
            int need = amount;
            if (all == null) return false;
            for (int i = all.Count - 1; i >= 0 && need > 0; i--)
            {
                var it = all[i];
                if (it == null || it.m_dropPrefab == null) continue;
                if (!string.Equals(it.m_dropPrefab.name, name, StringComparison.Ordinal)) continue;
                int take = Math.Min(need, it.m_stack);
                // Stacks are cut directly, working back from the last item, and emptied items are
                // removed from the inventory.
                it.m_stack -= take;
                need -= take;
                if (it.m_stack <= 0) inv.RemoveItem(it);
            }
            return need <= 0;
        }

        /// <summary>
        /// Zabór łupów z preferencją podanej nazwy; used = faktycznie zabrany prefab.
        /// </summary>
        private static bool RemoveTrophy(Inventory inv, int amount, string prefer, out string used)
        {
            used = null;
            // Prefers the named trophy; otherwise it takes the first trophy found, but only when
            // that kind alone covers the amount.
            if (!string.IsNullOrEmpty(prefer) && RemoveNamed(inv, prefer, amount))
            {
                used = prefer;
                return true;
            }
            string skrz;
            if (CountTrophies(inv, out skrz) < amount) return false;
            if (RemoveNamed(inv, skrz, amount)) { used = skrz; return true; }
            return false;
        }

        private static void Message(Player p, string text)
        {
            try
            {
                // Centre-screen message; empty text or a missing player shows nothing.
                if (p != null && !string.IsNullOrEmpty(text))
                    p.Message(MessageHud.MessageType.Center, text, 0, null, false);
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.Msg", e); }
        }

        /// <summary>
        /// Client record of the one outstanding request: what to refund, where the well is, and the
        /// site points used to announce server-started events.
        /// </summary>
        private sealed class Pending966
        {
            public int Req;
            public int Index;
            public string Trophy;
            public ZDOID Well;
            public Vector3 WellPos;
            /// <summary>
            /// Local Time.time deadline, after which TickPending966 refunds.
            /// </summary>
            public float Until;
            /// <summary>
            /// Costs actually taken; null makes RefundPending966 fall back to the event's full
            /// costs.
            /// </summary>
            public MagiaStudnia963Rules.Cost[] Paid;
            public bool HasUlv;
            public bool HasGiant;
            public Vector3 UlvA;
            public Vector3 UlvB;
            public Vector3 GiantA;
            public Vector3 GiantB;
        }

        /// <summary>
        /// Server record that lets a cancel from the same sender and request undo a grant.
        /// </summary>
        private sealed class Grant966
        {
            public long Sender;
            public int Req;
            /// <summary>
            /// Cooldown end time of the requested index before the grant.
            /// </summary>
            public long PrevCd;
            public double At;
            /// <summary>
            /// Cooldown end time of the rolled event before the grant.
            /// </summary>
            public long PrevCd2;
            public bool Summon;
            /// <summary>
            /// -1 for a direct request, otherwise the rolled event index whose cooldown and busy
            /// code are undone.
            /// </summary>
            public int Rolled = -1;
        }

        /// <summary>
        /// Minimap pin together with its Time.time removal deadline.
        /// </summary>
        private sealed class Pin968
        {
            public Minimap.PinData Pin;
            public float Until;
        }
    }
}
