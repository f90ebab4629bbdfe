/*
 * Runs one networked, arc-shaped ground barrier whose width, yaw, level, eitr pool and dispel flag
 * live in its ZDO; every client reads them each frame in Update and Tick, publishes the arc to
 * RuneCircleCore and lays out visuals and a row of box-collider segments along the curve. Only the
 * ZDO owner scans the band every 0.12 s: it damages valid enemies from the poured pool, applies a
 * stop, pushes them away from level III, and writes the drained pool back through CirclePour.
 * Friendly characters have their collisions with the segments ignored. Dispel, lifetime expiry,
 * empty pool and cap eviction all set ZDispelled and start the CircleBreak, after which the object
 * is destroyed BreakSeconds later. Static helpers spawn walls, count and evict the local player's
 * oldest walls, and find the wall under the crosshair.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Managers;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfThurisaz
{
    /// <summary>
    /// Thurisaz: łukowa granica na ziemi zasilana wlanym eitrem. Wrogowie w jej pasie
    /// dostają obrażenia (od poziomu III także odrzut), segmenty zatrzymują wrogów,
    /// a swoi przechodzą przez nie.
    /// </summary>
    public class PressureWall : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys holding the shared wall state; every client reads them in Tick, and writes come
        /// from Spawn, the width setters and the owner.
        /// </summary>
        public const string ZWidth = "rot_width";
        public const string ZYaw = "rot_yaw";
        public const string ZPoured = "rot_sat";
        public const string ZLevel = "rot_level";
        public const string ZOwnerPid = "rot_owner_pid";
        public const string ZDispelled = "rot_dispelled";
        public const string ZBorn = "rot_born";

        /// <summary>
        /// RPC names registered on the ZNetView in Awake; the dispel and pool names are handed to
        /// CircleBreak and CirclePour, which handle them.
        /// </summary>
        public const string RpcDispel = "RoT_Dispel";
        public const string RpcSat = "RoT_Sat";
        public const string RpcWidth = "RoT_Width";

        /// <summary>
        /// Length of the break fade; Tick destroys the object once (Time.time - Break.Start) /
        /// BreakSeconds reaches 1, i.e. 0.55 s after Break.Begin.
        /// </summary>
        public const float BreakSeconds = 0.55f;

        private ZNetView _nview;
        /// <summary>
        /// Session time the wall was first seen in Tick, taken from ZBorn; -1 means not yet read.
        /// BornStamp uses it only when both ZDO stamps are missing.
        /// </summary>
        private float _bornAt = -1f;
        private RuneGlyphOrb _glyph;
        private bool _lastGlyphHover;
        private bool _lastGlyphPour;
        private Light _light;
        private CircleBreak _breakObj;
        private CirclePour _pourObj;
        /// <summary>
        /// Earliest Time.time for the owner's next ScanCrossings.
        /// </summary>
        private float _nextScan;

        internal bool IsActive { get; private set; }
        internal int Level { get; private set; }
        internal float Width { get; private set; }
        internal float PouredEitr { get; private set; }
        internal Vector3 PushDir { get; private set; }
        /// <summary>
        /// Every PressureWall alive on this client, added in Awake and removed in OnDestroy;
        /// CountMine, EvictOldestMine and FindHovered walk it and skip null entries.
        /// </summary>
        internal static readonly List<PressureWall> s_all = new List<PressureWall>();

        /// <summary>
        /// Shared result buffer for OverlapBoxNonAlloc in ScanCrossings and TryRelease; a box
        /// touching more than 48 colliders reports only the first 48.
        /// </summary>
        private static readonly Collider[] s_overlap = new Collider[48];
        private static readonly List<Collider> s_charCols = new List<Collider>(16);
        /// <summary>
        /// Next time each character (by instance ID) may be pulsed. The dictionary is static, so
        /// the one-second spacing applies across all walls: a character just hit by one wall is not
        /// hit by another until its time is due.
        /// </summary>
        private static readonly Dictionary<int, float> s_nextPulse = new Dictionary<int, float>(64);
        /// <summary>
        /// Instance IDs already handled in the current scan, so a character with several colliders
        /// in the box is processed once.
        /// </summary>
        private static readonly HashSet<int> s_scanSeen = new HashSet<int>();

        internal Vector3 Center => transform.position;
        /// <summary>
        /// Spawn raises the object GlyphHeight above the ground point, so subtracting the same
        /// height, 1.15 m by default, recovers the ground point the arc is laid on.
        /// </summary>
        internal Vector3 GroundCenter => transform.position - Vector3.up * (RuneOfThurisazPlugin.GlyphHeight?.Value ?? 1.15f);
        private float _yaw;

        internal bool IsDispelling => Break.Active;

        /// <summary>
        /// 0 when the view is invalid or no owner was stored; 0 is treated as "ownerless" by
        /// dispel, width and enemy checks.
        /// </summary>
        internal long OwnerPid => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(ZOwnerPid, 0L) : 0L;

        /// <summary>
        /// Radius registered with RuneCircleCore for pouring and aiming: width 4 gives 4 * 0.5 +
        /// 0.75 = 2.75 m, width 1 gives 1.25, raised to the 1.5 m floor.
        /// </summary>
        internal float PourRadius => Mathf.Max(1.5f, Width * 0.5f + 0.75f);

        /// <summary>
        /// Ordering key for cap eviction, where the smallest value counts as oldest.
        /// </summary>
        internal float BornStamp
        {
            get
            {
                try
                {
                    if (_nview != null && _nview.IsValid())
                    {
                        // The world clock's birth (CircleLifetime) comes first: ZBorn is the
                        // session's Time.unscaledTime, which starts again with every session.
                        long ms = _nview.GetZDO().GetLong(MagiaRuniczna.CircleLifetime.ZBornMs, 0L);
                        if (ms > 0L) return ms / 1000f;
                        float s = _nview.GetZDO().GetFloat(ZBorn, -1f);
                        if (s >= 0f) return s;
                    }
                }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.?#1", ex); }
                // Without a readable ZDO, the session stamp or else the instance ID is used, so
                // every wall still yields a comparable number.
                return _bornAt >= 0f ? _bornAt : GetInstanceID();
            }
        }

        private ThurisazWallFx _fx;

        private Transform _blockerT;
        /// <summary>
        /// Segment colliders are created on demand and kept; when the width needs fewer segments,
        /// the extra ones are deactivated rather than removed.
        /// </summary>
        private readonly List<BoxCollider> _segs = new List<BoxCollider>(10);
        /// <summary>
        /// Width the segments were last laid out for; -1 forces a layout on the first LayoutBlocker
        /// call.
        /// </summary>
        private float _segWidth = -1f;
        /// <summary>
        /// Mirrors the enabled state of the segments, so SetBlockerEnabled only touches them when
        /// the state actually changes.
        /// </summary>
        private bool _blockerOn;

        // ---- Wyjątek dla swoich: następne odświeżenie listy przepuszczanych --------
        private float _nextFriendlyPass;

        // ---- Stabilność świeżego ekranu: serwer może nam podać STARĄ szerokość przez
        // chwilę (zaległy ZDO-sync) w trakcie naszej własnej zmiany. Bez tego
        // linia wraca na pół sekundy i znów odskakuje — efekt wibracji. Patrz Tick().
        private float _widthOptimisticUntil;

        // ---- Iskra przy kontakcie: najbliższy dozwolony moment -------
        private float _nextContactFx;

        // ---- Obecność: widoczność linii, gdy ktoś na nią patrzy lub stoi przy niej ---------
        private float _presence;
        /// <summary>
        /// 1 when the local player looks at the line or someone stands in its band, else 0;
        /// _presence eases towards it via ThurisazPresence.Step.
        /// </summary>
        private float _presenceTarget;
        /// <summary>
        /// Band scans in TickPresence run at most every 0.1 s; between them the last result in
        /// _scanHit is reused.
        /// </summary>
        private float _nextPresenceScan;
        private bool _scanHit;

        /// <summary>
        /// Created on first use. CircleBreak gets the dispel RPC and flag, the fade length,
        /// CanBeDispelledBy as its permission check and OnBreak as the callback run when the break
        /// begins.
        /// </summary>
        private CircleBreak Break => _breakObj ?? (_breakObj = new CircleBreak(
            RpcDispel, ZDispelled, BreakSeconds,
            CanBeDispelledBy, OnBreak, "PressureWall.OnBreak"));

        /// <summary>
        /// Created on first use. CirclePour owns the pool RPC and ZDO key, clamps values with
        /// ClampPool, writes each accepted value into PouredEitr and reads the current one back
        /// through the last delegate.
        /// </summary>
        private CirclePour Pour => _pourObj ?? (_pourObj = new CirclePour(
            RpcSat, ZPoured, ThurisazWallScale.ClampPool,
            p => PouredEitr = p, "PressureWall.Pour", () => PouredEitr));

        /// <summary>
        /// Registers the wall and its RPC handlers as soon as the component exists. Break and Pour
        /// are built here through their properties, so their handlers are on the ZNetView before
        /// any remote call can arrive.
        /// </summary>
        private void Awake()
        {
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Thurisaz);
            s_all.Add(this);
            _nview = GetComponent<ZNetView>();
            if (_nview != null)
            {
                Break.Register(_nview);
                Pour.Register(_nview);
                _nview.Register<float>(RpcWidth, RPC_Width);
            }
            // The glyph starts fully faded and inactive.
            _glyph = GetComponentInChildren<RuneGlyphOrb>(true);
            if (_glyph != null)
            {
                _glyph.MakeUnique();
                _glyph.SetFade(0f);
                _glyph.gameObject.SetActive(false);
            }
            _light = GetComponentInChildren<Light>(true);
            EnsureVisuals();
        }

        /// <summary>
        /// Removes the wall from the static list and from both shared per-instance registries, each
        /// in its own try so one failure does not skip the others, then destroys the generated
        /// effect.
        /// </summary>
        private void OnDestroy()
        {
            s_all.Remove(this);
            try { MagiaRuniczna.MagiaEmptyPoolTimer.Clear(GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.OnDestroy#1", ex); }
            try { MagiaRuniczna.RuneCircleCore.Remove(GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.OnDestroy#2", ex); }
            if (_fx != null)
            {
                _fx.Destroy();
                _fx = null;
            }
        }

        /// <summary>
        /// The pool flush runs before Tick and outside its try, so it still happens on frames where
        /// Tick throws; Tick errors are logged once under a fixed key.
        /// </summary>
        private void Update()
        {
            Pour.Flush();
            try { Tick(); }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Once(RuneOfThurisazPlugin.Log, "thurisaz.wall", "Błąd Thurisaz wall: " + e, LogLevel.Error);
            }
        }

        /// <summary>
        /// Per-frame work: sync state from the ZDO, handle breaking and expiry, refresh visuals,
        /// and on the owner run the throttled crossing scan. Order matters: the break check returns
        /// before anything is laid out, and every lifetime check returns before the scan.
        /// </summary>
        private void Tick()
        {
            if (_nview == null || !_nview.IsValid()) return;
            var z = _nview.GetZDO();

            // A dispel flag written by another client starts the local break here.
            if (z.GetBool(ZDispelled, false) && !Break.Active) StartBreak();

            if (Break.Active)
            {
                // Break progress from 0 to 1; the object stays until k reaches 1 and is skipped
                // for all other work meanwhile.
                float k = (Time.time - Break.Start) / BreakSeconds;
                if (k >= 1f)
                {
                    // The owner removes the object network-wide through ZNetScene; other clients
                    // only destroy their local copy.
                    if (_nview.IsOwner()) ZNetScene.instance?.Destroy(gameObject);
                    else Destroy(gameObject);
                }
                return;
            }

            // Na moim ekranie miarodajna jest własna zmiana (SetWidthLocal) — w trakcie
            // szybkich zmian serwer może chwilowo zwracać starą wartość. Zaufaj mu dopiero
            // po wygaśnięciu okna.
            if (Time.time >= _widthOptimisticUntil || Width < 1f)
                Width = Mathf.Max(1f, z.GetFloat(ZWidth, 2f));
            // Out-of-range stored levels are clamped, e.g. 0 reads as 1 and 7 as 4.
            Level = Mathf.Clamp(z.GetInt(ZLevel, 1), 1, 4);
            _yaw = z.GetFloat(ZYaw, 0f);
            // Yaw rotates world forward: yaw 0 pushes along +Z, yaw 90 along +X.
            PushDir = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            // While the pour helper holds a local change, the ZDO value is not read back, so a
            // not-yet-synced pool cannot overwrite it.
            if (!Pour.Holding) PouredEitr = z.GetFloat(ZPoured, PouredEitr);

            IsActive = true;
            // Read once; falls back to the current session time when ZBorn is missing.
            if (_bornAt < 0f) _bornAt = z.GetFloat(ZBorn, Time.unscaledTime);
            float visCircleY = _glyph != null ? _glyph.transform.position.y : Center.y;
            // Registers or refreshes this wall's circle with active = true at ground level, with
            // the glyph height as the visual Y.
            try { MagiaRuniczna.RuneCircleCore.Upsert(MagiaRuniczna.RuneCircleCore.CircleKind.Thurisaz, GetInstanceID(), GroundCenter, PourRadius, true, visCircleY); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfThurisaz/PressureWall.Tick#1", ex); }
            UpdateVisuals();
            UpdateGlyphHover();

            // Makes sure a world-clock birth stamp exists; only the owner may write it.
            MagiaRuniczna.CircleLifetime.EnsureBorn(z, _nview.IsOwner());
            // Expiry, like the empty-pool vanish below, is decided only by the owner, which sets
            // the flag so other clients follow through the check at the top of Tick.
            if (_nview.IsOwner() && MagiaRuniczna.CircleLifetime.LifetimeExceeded(z))
            {
                z.Set(ZDispelled, true);
                StartBreak();
                return;
            }
            if (_nview.IsOwner())
            {
                // Rescue may hand back a pool larger than the current one; it is applied only when
                // it exceeds it by more than 0.001.
                float rescued = MagiaRuniczna.CircleLifetime.Rescue(transform.position, PouredEitr);
                if (rescued > PouredEitr + 0.001f) SetPouredLocal(rescued);
            }
            if (_nview.IsOwner() && MagiaRuniczna.CircleLifetime.ShouldVanishEmpty(PouredEitr))
            { if (_nview.IsOwner()) z.Set(ZDispelled, true); StartBreak(); return; }

            // Everything below changes shared state, so non-owners stop here.
            if (!_nview.IsOwner()) return;          // reszta należy do właściciela
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 0.12f;          // skan co 0,12 s
            ScanCrossings();
        }

        /// <summary>
        /// With dispel disabled or its config missing, nobody may dispel. With own-only set, the
        /// stored owner or anyone on an ownerless wall (owner 0) may; otherwise everyone may.
        /// </summary>
        internal bool CanBeDispelledBy(long playerId)
        {
            if (RuneOfThurisazPlugin.DispelEnabled == null || !RuneOfThurisazPlugin.DispelEnabled.Value) return false;
            if (RuneOfThurisazPlugin.DispelOwnOnly != null && RuneOfThurisazPlugin.DispelOwnOnly.Value)
            {
                long owner = OwnerPid;
                return owner == 0L || owner == playerId;
            }
            return true;
        }

        /// <summary>
        /// The request goes through CircleBreak, which consults CanBeDispelledBy.
        /// </summary>
        internal void RequestDispel(long playerId) => Break.Request(playerId);

        /// <summary>Usunięcie granicy po przekroczeniu limitu granic gracza.</summary>
        internal void BreakForCapEvict()
        {
            if (Break.Active) return;
            // Only the owner can write the flag; on other clients the break still starts locally.
            // The Break.Active guard above keeps a wall from being broken twice.
            try { if (_nview != null && _nview.IsValid() && _nview.IsOwner()) _nview.GetZDO().Set(ZDispelled, true); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.BreakForCapEvict#1", ex); }
            StartBreak();
        }

        /// <summary>
        /// Sets the pool through CirclePour, which clamps, stores and syncs it.
        /// </summary>
        internal void SetPouredLocal(float poured) => Pour.Set(poured);

        internal void SetPouredPaid(float poured, float paid) => Pour.SetPaid(poured, paid);

        /// <summary>
        /// Owner-side handler for width changes sent by SetWidthLocal on other clients. It drops
        /// non-finite values and unauthorised senders, clamps to 1..20 m, force-sends the ZDO so
        /// clients see the change quickly, and updates the local Width.
        /// </summary>
        private void RPC_Width(long sender, float width)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            // Tylko skończona szerokość.
            if (!MagiaTxRules.IsFinite(width)) return;
            // Zmienić może postać właściciela; granica bez właściciela (0) przyjmuje każdego.
            long ownedBy = OwnerPid;
            // The identity check runs only for owned walls; for ownerless walls the flag is
            // irrelevant.
            bool senderControlsOwner = ownedBy != 0 && MagiaRuniczna.MagiaPeerIdentity.ControlsCharacter(sender, ownedBy);
            if (!WidthSenderAllowed(ownedBy, senderControlsOwner)) return;
            // e.g. 35 becomes 20 and 0.3 becomes 1.
            width = Mathf.Clamp(width, 1f, 20f);
            _nview.GetZDO().Set(ZWidth, width);
            try { ZDOMan.instance?.ForceSendZDO(_nview.GetZDO().m_uid); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.RPC_Width#1", ex); }
            Width = width;
        }

        /// <summary>Internal (not private) so the rule is unit-testable:
        /// an ownerless wall (0) accepts any sender, an owned wall needs
        /// the owner's own character.</summary>
        internal static bool WidthSenderAllowed(long ownerPid, bool senderControlsOwner)
            => ownerPid == 0 || senderControlsOwner;

        private void StartBreak()
        {
            Break.Begin();
        }

        /// <summary>
        /// Callback run by CircleBreak when the break begins. Each cleanup step is in its own try
        /// so one failure does not skip the rest. Re-upserting with active = false marks the circle
        /// inactive, and disabling the segments stops a fading wall from blocking anyone.
        /// </summary>
        private void OnBreak()
        {
            IsActive = false;
            try { MagiaRuniczna.MagiaEmptyPoolTimer.Clear(GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.StartBreak#1", ex); }
            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.7f, 28f, 0.92f); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.StartBreak#2", ex); }
            try { MagiaRuniczna.RuneCircleCore.SpawnBreakBurst(transform.position, RuneVisual.RingColor); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.StartBreak#3", ex); }
            try { MagiaRuniczna.RuneCircleCore.Upsert(MagiaRuniczna.RuneCircleCore.CircleKind.Thurisaz, GetInstanceID(), GroundCenter, PourRadius, false, _glyph != null ? _glyph.transform.position.y : Center.y); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.StartBreak#4", ex); }
            if (_glyph != null) _glyph.SetFade(1f);
            if (_fx != null) _fx.SetActive(false);
            SetBlockerEnabled(false);
        }

        // ---------------- Cap eviction ---------------------------------------

        internal static int EvictOldestMine(int keepUnder, long pid)
        {
            // A non-positive cap or unknown player evicts nothing.
            if (keepUnder < 1 || pid == 0) return 0;          // never nuke on a bad read
            int evicted = 0;
            // Each pass breaks the owned wall with the smallest BornStamp; a breaking wall counts
            // as dispelling, so the next CountMine sees one fewer. With cap 3 and three walls, 3
            // >= 3 evicts one, 2 < 3 stops, leaving room for the new wall. The loop condition uses
            // CountMine, which counts for the local player.
            while (CountMine() >= keepUnder)
            {
                PressureWall oldest = null; float stamp = float.MaxValue;
                for (int i = 0; i < s_all.Count; i++)
                {
                    var c = s_all[i];
                    if (c == null || !c.IsActive || c.IsDispelling || c.OwnerPid != pid) continue;
                    float s = c.BornStamp;
                    if (s < stamp) { stamp = s; oldest = c; }
                }
                // Nothing left to evict, so the loop ends even if the count is still at the cap.
                if (oldest == null) break;
                oldest.BreakForCapEvict();
                // Hard stop: at most nine walls are evicted per call.
                if (++evicted > 8) break;
            }
            return evicted;
        }

        // ---------------- Spawning -------------------------------------------

        /// <summary>
        /// Stawia granicę nad podanym punktem gruntu z podaną szerokością, obrotem,
        /// pulą i poziomem. Po osiągnięciu limitu usuwa najstarsze własne granice.
        /// </summary>
        public static void Spawn(Vector3 groundPoint, float width, float yawDegrees, float initialPool, int level)
        {
            // Creates the wall object and seeds its ZDO. Room is made first: when the local player
            // already has cap walls, the oldest are evicted so the count falls below the cap.
            // Without a prefab, nothing is spawned.
            if (RuneOfThurisazPlugin.ZonePrefab == null)
            {
                RuneOfThurisazPlugin.Log.LogError("Brak prefabu Thurisaz.");
                return;
            }

            int cap = RuneOfThurisazPlugin.MaxWallsFor();
            long pid = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            int evicted = 0;
            // Eviction needs a known local player; without one the wall is placed over the cap.
            if (CountMine() >= cap && pid != 0)
                evicted = EvictOldestMine(cap, pid);

            float glyphH = RuneOfThurisazPlugin.GlyphHeight?.Value ?? 1.15f;
            // The object sits at glyph height; GroundCenter subtracts the same height to find the
            // arc's ground line.
            Vector3 spawnAt = groundPoint + Vector3.up * glyphH;
            GameObject obj = Instantiate(RuneOfThurisazPlugin.ZonePrefab, spawnAt, Quaternion.identity);
            var nview = obj.GetComponent<ZNetView>();
            // Without a valid network view, the instance is discarded before any state is written.
            if (nview == null || !nview.IsValid()) { Destroy(obj); return; }

            var z = nview.GetZDO();
            z.Set(ZWidth, width);
            z.Set(ZYaw, yawDegrees);
            z.Set(ZLevel, level);
            // The starting pool goes through the same clamp CirclePour uses later.
            z.Set(ZPoured, ThurisazWallScale.ClampPool(initialPool));
            z.Set(ZDispelled, false);
            // Session-time stamp, used as a fallback in BornStamp and to seed _bornAt.
            z.Set(ZBorn, Time.unscaledTime);
            // Without a local player, no owner is stored and the wall stays ownerless (0).
            if (Player.m_localPlayer != null) z.Set(ZOwnerPid, pid);

            RuneOfThurisazPlugin.Log?.LogInfo(
                $"Thurisaz: granica postawiona, szerokość {width:0.0} m, pula {initialPool:0}, poziom {level}");
            // Tells the player how many old walls made room for this one.
            if (evicted > 0)
            {
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                          evicted == 1 ? "Thurisaz — usunięto najstarszą granicę (limit)"
                                       : $"Thurisaz — usunięto {evicted} granice (limit)"); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.Spawn#1", ex); }
            }
        }

        /// <summary>
        /// Builds the network-ready prefab: an empty circle root, a floating glyph 0.6 m up, a dim
        /// shadowless point light in the ring colour, and this component, then registers it with
        /// Jotunn's PrefabManager. A glyph failure only logs a warning, so the prefab is still
        /// created.
        /// </summary>
        public static GameObject CreatePrefab()
        {
            GameObject root = MagiaRuniczna.CirclePrefab.Empty("RuneOfThurisaz_Wall", true);

            try { MagiaRuniczna.MagiaRuneDisplay.FloatingGlyph(root.transform, 0.6f, MagiaRuniczna.MagiaRuneId.Thurisaz, "ThurisazGlyph"); }
            catch (Exception e) { RuneOfThurisazPlugin.Log.LogWarning("Glif Thurisaz: " + e.Message); }

            var lightGo = new GameObject("SoftGlow");
            lightGo.transform.SetParent(root.transform, false);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = RuneVisual.RingColor;
            light.intensity = 0.4f;
            light.range = 5f;
            light.shadows = LightShadows.None;

            root.AddComponent<PressureWall>();
            PrefabManager.Instance.AddPrefab(root);
            RuneOfThurisazPlugin.Log.LogInfo("Prefab RuneOfThurisaz_Wall");
            return root;
        }

        /// <summary>
        /// Returns the eased 0..1 visibility of the line. The look test runs every frame; the
        /// costlier band scan runs at most every 0.1 s. On any exception presence drops to 0.
        /// </summary>
        private float TickPresence(float thick, float h)
        {
            try
            {
                bool hov = IsLookedAt(h);
                if (Time.time >= _nextPresenceScan)
                {
                    _nextPresenceScan = Time.time + 0.1f;
                    _scanHit = ScanPresence(thick);
                }
                _presenceTarget = (hov || _scanHit) ? 1f : 0f;
                _presence = ThurisazPresence.Step(_presence, _presenceTarget, Time.deltaTime);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("PressureWall.TickPresence#1", e); _presence = 0f; }
            return _presence;
        }

        /// <summary>
        /// Samples 7 points evenly along the arc at half height; width 6 gives u = -3, -2, -1, 0,
        /// 1, 2, 3. Points more than 12° from the aim are skipped before the distance-based Looking
        /// test.
        /// </summary>
        private bool IsLookedAt(float h)
        {
            if (Player.m_localPlayer == null || Break.Active) return false;
            Vector3 g = GroundCenter;
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            const int N = 7;
            for (int i = 0; i < N; i++)
            {
                float u = Mathf.Lerp(-Width * 0.5f, Width * 0.5f, i / (float)(N - 1));
                Vector3 p = g + rot * (ThurisazArc.LocalPoint(u, Width) + Vector3.up * (h * 0.5f));
                float deg = MagiaRuniczna.CircleAimHover.GlyphAngularDeg(p);
                if (deg > 12f) continue;
                // Without a game camera no point can be judged, so the test gives up.
                var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
                if (cam == null) return false;
                if (ThurisazPresence.Looking(deg, Vector3.Distance(cam.position, p))) return true;
            }
            return false;
        }

        /// <summary>
        /// True when any living player, or any valid enemy of the owner, stands in the wall's band;
        /// players get a wider margin (1.2) than enemies (0.6). Reach is half the width plus 6 m,
        /// compared squared: width 4 gives reach 8 and reach2 64.
        /// </summary>
        private bool ScanPresence(float thick)
        {
            if (!IsActive || Break.Active) return false;
            Vector3 ground = GroundCenter;
            Quaternion inv = Quaternion.Inverse(Quaternion.Euler(0f, _yaw, 0f));
            float reach = Width * 0.5f + 6f;
            float reach2 = reach * reach;
            var players = Player.GetAllPlayers();
            if (players != null)
                for (int i = 0; i < players.Count; i++)
                    if (InWallBand(players[i], ground, inv, thick, 1.2f, reach2)) return true;
            long owner = OwnerPid;
            var allChars = Character.GetAllCharacters();
            if (allChars != null)
                for (int i = 0; i < allChars.Count; i++)
                {
                    var c = allChars[i];
                    // Players were handled above with their own margin.
                    if (c == null || c.IsDead() || c is Player) continue;
                    if (!MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(c, owner)) continue;
                    if (InWallBand(c, ground, inv, thick, 0.6f, reach2)) return true;
                }
            return false;
        }

        /// <summary>
        /// Horizontal distance is checked first, then the position is turned into the wall's local
        /// frame, where x runs along the line and z across it. Only heights from 2 m below to 4 m
        /// above the ground centre count. The radius defaults to 0.4 and is clamped to 0.2..2.5.
        /// </summary>
        private bool InWallBand(Character ch, Vector3 ground, Quaternion inv, float thick, float margin, float reach2)
        {
            if (ch == null || ch.IsDead()) return false;
            var d = ch.transform.position - ground; d.y = 0f;
            if (d.sqrMagnitude > reach2) return false;
            var q = inv * (ch.transform.position - ground);
            if (q.y < -2f || q.y > 4f) return false;
            float r = 0.4f;
            try { r = Mathf.Clamp(ch.GetRadius(), 0.2f, 2.5f); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.InWallBand#1", ex); }
            // Clamping u means characters past the ends are measured against the arc at its end
            // point.
            float u = Mathf.Clamp(q.x, -Width * 0.5f, Width * 0.5f);
            // z is the signed offset from the curved line at that spot, not from the straight
            // chord.
            float z = q.z - ThurisazArc.Z(u, Width);
            return ThurisazPresence.InBand(q.x, z, Width, thick, r, margin);
        }

        /// <summary>
        /// Applies a width at once on this screen and opens a 0.5 s window in which Tick keeps it
        /// instead of the ZDO value. The owner writes and force-sends the ZDO; others ask the owner
        /// through the width RPC, which clamps and checks again.
        /// </summary>
        internal void SetWidthLocal(float width)
        {
            width = Mathf.Clamp(width, 1f, 20f);
            Width = width;
            _widthOptimisticUntil = Time.time + 0.5f;
            if (_nview == null || !_nview.IsValid()) return;
            if (_nview.IsOwner())
            {
                _nview.GetZDO().Set(ZWidth, width);
                try { ZDOMan.instance?.ForceSendZDO(_nview.GetZDO().m_uid); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.SetWidthLocal#1", ex); }
            }
            else
            {
                _nview.InvokeRPC(_nview.GetZDO().GetOwner(), RpcWidth, width);
            }
        }

        /// <summary>
        /// Local-only update with no network traffic; each call extends the 0.5 s window so the ZDO
        /// width does not override it.
        /// </summary>
        internal void SetWidthLive(float width)
        {
            Width = Mathf.Clamp(width, 1f, 20f);
            _widthOptimisticUntil = Time.time + 0.5f;
        }

        /// <summary>
        /// Creates the blocker root once: a child on the blocker layer with a kinematic,
        /// gravity-free rigidbody that the segment colliders hang under.
        /// </summary>
        private void EnsureBlocker()
        {
            if (_blockerT != null) return;
            var go = new GameObject("ThurisazBlocker");
            go.transform.SetParent(transform, false);
            go.layer = BlockerLayer();
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _blockerT = go.transform;
        }

        /// <summary>
        /// Prefers the "piece" layer, then "static_solid", then layer 0 when neither name exists.
        /// </summary>
        private static int BlockerLayer()
        {
            int l = LayerMask.NameToLayer("piece");
            if (l < 0) l = LayerMask.NameToLayer("static_solid");
            return l >= 0 ? l : 0;
        }

        /// <summary>
        /// Moves the blocker to the ground centre and yaw on every call, but rebuilds segments only
        /// when the width changed by more than 0.01 m since the last layout.
        /// </summary>
        private void LayoutBlocker(float h, float thick)
        {
            if (_blockerT == null) return;
            _blockerT.position = GroundCenter;
            _blockerT.rotation = Quaternion.Euler(0f, _yaw, 0f);

            if (Mathf.Abs(_segWidth - Width) > 0.01f)
            {
                _segWidth = Width;
                int segCount = ThurisazArc.SegmentCount(Width);
                while (_segs.Count < segCount)
                {
                    var seg = new GameObject("Seg" + _segs.Count);
                    seg.layer = BlockerLayer();
                    seg.transform.SetParent(_blockerT, false);
                    seg.AddComponent<ThurisazProjectileGate>().Wall = this;
                    _segs.Add(seg.AddComponent<BoxCollider>());
                }
                for (int i = 0; i < _segs.Count; i++)
                {
                    var seg = _segs[i];
                    bool on = i < segCount;
                    seg.gameObject.SetActive(on);
                    if (!on) continue;
                    // Segment i covers an equal share of the width: width 6 with 3 segments gives
                    // segment 1 from u0 = -1 to u1 = 1.
                    float u0 = -Width * 0.5f + Width * i / segCount;
                    float u1 = -Width * 0.5f + Width * (i + 1) / segCount;
                    var a = ThurisazArc.LocalPoint(u0, Width);
                    var b = ThurisazArc.LocalPoint(u1, Width);
                    var d = b - a;
                    float len = d.magnitude;
                    // Horizontal perpendicular to the chord; LookRotation along it turns the box's
                    // local z into the thickness axis and local x along the chord.
                    var n = Vector3.Cross(d.normalized, Vector3.up);
                    // Centred on the chord midpoint, lifted by 0.45 of the wall height.
                    seg.transform.localPosition = (a + b) * 0.5f + Vector3.up * (h * 0.45f);
                    seg.transform.localRotation = Quaternion.LookRotation(n, Vector3.up);
                    // Each box is 0.12 m longer than its chord so neighbouring boxes overlap at
                    // the joints; thickness has a 0.25 m floor and height is 0.92 of the wall
                    // height.
                    seg.size = new Vector3(len + 0.12f, h * 0.92f, Mathf.Max(0.25f, thick));
                    seg.center = Vector3.zero;
                    seg.isTrigger = false;
                }
                // Fresh segments need the friendly exceptions too, so the next pass runs at once.
                _nextFriendlyPass = 0f;
            }

            // The blocker stands only while the wall is active, not breaking and its pool is not
            // empty.
            SetBlockerEnabled(IsActive && !Break.Active && !MagiaRuniczna.MagiaEmptyPoolTimer.IsEmpty(PouredEitr));
            TickFriendlyPass();
        }

        // ---------------- Wyjątek dla swoich ----------------------------------

        private void SetBlockerEnabled(bool on)
        {
            // No-op when the state is unchanged.
            if (on == _blockerOn) return;
            _blockerOn = on;
            for (int i = 0; i < _segs.Count; i++)
                if (_segs[i] != null) _segs[i].enabled = on;
            if (on) _nextFriendlyPass = 0f;          // świeżo ożywione → odśwież od razu
        }

        /// <summary>
        /// Gracze i nie-wrogie postacie w pobliżu linii przechodzą przez jej segmenty
        /// (IgnoreCollision dla każdego nie-triggerowego collidera). Co ~0,25 s.
        /// </summary>
        private void TickFriendlyPass()
        {
            // Runs at most every 0.25 s and only while the blocker is on. Players and characters
            // that are not valid enemies of the owner within half the width plus 10 m are made to
            // ignore every active, enabled segment. If the enemy check throws, only players count
            // as friendly.
            if (!_blockerOn || Time.time < _nextFriendlyPass) return;
            _nextFriendlyPass = Time.time + 0.25f;

            long owner = OwnerPid;
            Vector3 g = GroundCenter;
            float reach = Width * 0.5f + 10f;
            float r2 = reach * reach;
            List<Character> all;
            try { all = Character.GetAllCharacters(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.L431", ex); return; }

            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null) continue;
                var d = c.transform.position - g; d.y = 0f;
                if (d.sqrMagnitude > r2) continue;

                bool friendly;
                try { friendly = c.IsPlayer() || !MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(c, owner); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.L439", ex); friendly = c.IsPlayer(); }
                if (!friendly) continue;

                // Każdy collider nie-triggerowy postaci.
                s_charCols.Clear();
                // Includes inactive child colliders; a failure skips this character.
                try { c.GetComponentsInChildren<Collider>(true, s_charCols); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.L442", ex); continue; }

                for (int j = 0; j < s_charCols.Count; j++)
                {
                    var cc = s_charCols[j];
                    if (cc == null || cc.isTrigger) continue;
                    for (int s = 0; s < _segs.Count; s++)
                    {
                        var seg = _segs[s];
                        if (seg == null || !seg.enabled || !seg.gameObject.activeInHierarchy) continue;
                        try { Physics.IgnoreCollision(cc, seg, true); }
                        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfThurisaz/PressureWall.TickFriendlyPass#1", ex); }
                    }
                }
            }
        }

        /// <summary>
        /// Owner-only damage pass over the arc. An oriented box around the curved line finds
        /// candidates, which are deduplicated, filtered to valid enemies of the owner, and kept
        /// only if inside the band. Each qualifying enemy is pulsed at most once a second, and all
        /// pulses drain a local copy of the pool that is written back once at the end.
        /// </summary>
        private void ScanCrossings()
        {
            float depth = RuneOfThurisazPlugin.WallThickness?.Value ?? 0.55f;
            float h = RuneOfThurisazPlugin.WallHeight?.Value ?? 2.6f;
            Vector3 ground = GroundCenter;
            float sag = ThurisazArc.Sagitta(Width);
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            Quaternion inv = Quaternion.Inverse(rot);

            // Half extents: x covers half the width plus 0.6 m, y is 0.55 of the height, z covers
            // half the sagitta, half the depth and 1.2 m of margin. Width 6 and height 2.6 give x
            // = 3.6 and y = 1.43.
            var half = new Vector3(Width * 0.5f + 0.6f, h * 0.55f, sag * 0.5f + depth * 0.5f + 0.6f + 0.6f);
            // The box centre is lifted 0.45 of the height and shifted half the sagitta along local
            // z, so it spans the bow of the arc rather than only its chord.
            Vector3 center = ground + rot * new Vector3(0f, h * 0.45f, -sag * 0.5f);

            int n = Physics.OverlapBoxNonAlloc(center, half, s_overlap, rot, MagiaRuniczna.MagiaCasterKit.AimCharacterMask);

            // Local pool drained as enemies are hit; PouredEitr is updated only after the loop.
            float poured = PouredEitr;
            long pid = OwnerPid;
            float pulsePeriod = 1f;
            float wallTick = RuneOfThurisazPlugin.WallTickEitrValue();
            Player mageRef = null;
            var localRef = Player.m_localPlayer;
            // The local player is credited as attacker only when they own the wall or it is
            // ownerless.
            if (localRef != null && (pid == 0 || localRef.GetPlayerID() == pid)) mageRef = localRef;

            s_scanSeen.Clear();
            for (int i = 0; i < n; i++)
            {
                var col = s_overlap[i];
                if (col == null) continue;
                var ch = col.GetComponentInParent<Character>();
                if (ch == null || ch.IsDead()) continue;
                int key = ch.GetInstanceID();
                if (!s_scanSeen.Add(key)) continue;
                if (!MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(ch, pid)) continue;

                Vector3 rel = inv * (ch.transform.position - ground);
                float r = 0.4f;
                try { r = Mathf.Clamp(ch.GetRadius(), 0.2f, 2.5f); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.ScanCrossings#1", ex); }
                // Past the ends: with width 6 and radius 0.5, characters with |x| > 3.5 are
                // skipped.
                if (Mathf.Abs(rel.x) > Width * 0.5f + r) continue;        // poza końcami
                float u = Mathf.Clamp(rel.x, -Width * 0.5f, Width * 0.5f);
                float dz = rel.z - ThurisazArc.Z(u, Width);
                // Band half-width is half the depth plus 0.6 plus the radius; depth 0.55 and
                // radius 0.4 give 1.275 m.
                if (Mathf.Abs(dz) > depth * 0.5f + 0.6f + r) continue;    // poza szerokością pasa

                // A character whose time has not come is skipped until a later scan.
                if (!s_nextPulse.TryGetValue(key, out float due) || Time.time >= due)
                {
                    float mass = ThurisazEffects.MassFactor(ch);
                    // Heavier characters cost more per pulse: mass 4 gives 2 * wallTick, while
                    // masses under 0.6 are raised to 0.6, about 0.775 * wallTick.
                    float dmgUnit = wallTick * Mathf.Sqrt(Mathf.Max(0.6f, mass));
                    // The result is passed as the scale of ApplyWallDamage, which clamps it to
                    // 0..1.
                    float dmg = MagiaPartialAction.Scale(poured, dmgUnit);
                    // Nothing is charged and no pulse time is recorded, so the character is tried
                    // again next scan.
                    if (dmg <= 0f) continue;   // pusta pula nie karze
                    s_nextPulse[key] = Time.time + pulsePeriod;
                    poured = MagiaPartialAction.After(poured, dmgUnit, dmg);
                    bool hit = ApplyWallDamage(ch, mageRef, dmg);
                    // Clears any immunity first so the stop can take hold on every pulse.
                    ThurisazEffects.ClearImmune(ch);
                    { ThurisazEffects.TryApplyStop(ch, Level, 0.35f, pid, out _); }

                    if (Level >= 3)
                    {
                        Vector3 pushN = rot * ThurisazArc.LocalNormal(u, Width);
                        // Enemies in front of the line's back edge are pushed along the arc
                        // normal, those behind it the opposite way, so each is moved further out
                        // on its own side.
                        Vector3 outward = dz >= -depth * 0.5f ? pushN : -pushN;
                        TryWallPush(ch, outward, Level);
                    }

                    // Trigger Bonds: wall hit (single path for all wall levels).
                    if (hit && mageRef != null)
                        ThurisazBonds.OnEnemyHit(ch, mageRef, fromWall: true);

                    // Iskra i błysk przy wrogu, najwyżej raz na 0,9 s.
                    Vector3 p = ch.GetCenterPoint();
                    // Contact spark and flash are shared by all enemies of this wall and play at
                    // most once every 0.9 s.
                    if (Time.time >= _nextContactFx)
                    {
                        _nextContactFx = Time.time + 0.9f;
                        try { _fx?.PlayContact(p); }
                        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.ScanCrossings#2", ex); }
                        ThurisazEffects.ImpulseFlash(p, false, 0.35f);
                    }

                    // Once the pool is drained, remaining candidates are left alone this scan.
                    if (poured <= 0f) break;   // pula wyczerpana
                }
            }

            // Changes of 0.05 or less are not written back.
            if (Mathf.Abs(poured - PouredEitr) > 0.05f)
                SetPouredLocal(Mathf.Max(0f, poured));
        }

        /// <summary>
        /// Base damage comes from level, the target's max HP and boss status, is scaled by the
        /// clamped 0..1 factor and the belt multiplier, and splits 55% pierce and 45% slash, e.g.
        /// 20 becomes 11 pierce and 9 slash. Returns true only when Damage was called without
        /// throwing; under 0.05 nothing is dealt.
        /// </summary>
        private bool ApplyWallDamage(Character ch, Player mage, float scale = 1f)
        {
            float baseD = RuneOfThurisazPlugin.WallDamageFor(Level, MagiaRuniczna.Core.MrEffects.MaxHp(ch), MagiaRuniczna.Core.MrEffects.Boss(ch));
            float d = baseD * Mathf.Clamp01(scale);
            try { d *= MagiaBeltTT.WallDmgMul(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.Pas", ex); }
            if (d < 0.05f) return false;
            try
            {
                var hit = new HitData();
                hit.m_damage.m_pierce = d * 0.55f;
                hit.m_damage.m_slash = d * 0.45f;
                hit.m_point = ch.GetCenterPoint();
                var away = ch.transform.position - GroundCenter;
                away.y = 0f;
                // The hit points away from the ground centre; for characters behind the line it
                // points along the push direction instead.
                if (Vector3.Dot(away, PushDir) < 0f) away = PushDir; // za linią = kierunek pchania
                hit.m_dir = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                // The hit itself carries no push or stagger and cannot be dodged or blocked;
                // knockback is handled by TryWallPush.
                hit.m_pushForce = 0f;       // odrzut idzie osobno przez ApplyPushback
                hit.m_staggerMultiplier = 0f;
                hit.m_dodgeable = false;
                hit.m_blockable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                if (mage != null) hit.SetAttacker(mage);
                ch.Damage(hit);
                try { MagiaBeltTT.OnWallHit(ch, mage); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.PasHit", ex); }
                return true;
            }
            catch (Exception ex)
            { MagiaRuniczna.MagiaLog.Site("PressureWall.L571", ex); return false; }
        }

        /// <summary>Odrzut od granicy; ciężcy wrogowie i bossowie dostają połowę.</summary>
        private static void TryWallPush(Character ch, Vector3 dir, int level)
        {
            // Force is the level's knock force times the wall push multiplier, divided by the mass
            // factor and halved for heavy enemies and bosses: force 10 and mass 2 give 5, or 2.5
            // for a boss. Results below 0.3 are dropped.
            float force = RuneOfThurisazPlugin.KnockForceFor(level) * RuneOfThurisazPlugin.WallPushMulValue();
            if (force < 0.05f) return;
            float pushback = force / ThurisazEffects.MassFactor(ch);
            if (MagiaHostileFilter.IsHeavyOrBoss(ch)) pushback *= 0.5f;
            if (pushback < 0.3f) return;
            try
            {
                // A small upward component is added before normalising; a near-zero direction
                // falls back to world forward.
                Vector3 d = dir; d.y = 0.12f;
                if (d.sqrMagnitude < 0.01f) d = Vector3.forward;
                ch.ApplyPushback(d.normalized, pushback);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.TryWallPush#1", ex); }
        }

        /// <summary>
        /// Clears immunity before the stop attempt, so the stop is tried even on characters marked
        /// immune.
        /// </summary>
        private static bool TryStopIgnoringBoltImmune(Character ch, int level, float charge, long pid, out float cost)
        {
            ThurisazEffects.ClearImmune(ch);
            return ThurisazEffects.TryApplyStop(ch, level, charge, pid, out cost);
        }

        /// <summary>
        /// Poziom IV: celowe zwolnienie — uderzenie w pas przed linią
        /// kosztem rosnącym z szerokością.
        /// </summary>
        internal bool TryRelease(float charge, Player caster)
        {
            // Level IV release: the cost, from width and charge, must be covered by the pool with
            // 0.05 tolerance. Enemies in a strip in front of the line are stopped and knocked
            // along the push direction, and each stop refunds half its cost. Pool 50, cost 20 and
            // two stops costing 6 each leave 50 - 20 - 3 - 3 = 24. Once affordable it returns true
            // even if no enemy was inside.
            if (!IsActive || Break.Active || Level < 4 || caster == null) return false;
            float cost = RuneOfThurisazPlugin.ReleaseCost(Width, charge);
            if (PouredEitr < cost - 0.05f) return false;

            float depth = RuneOfThurisazPlugin.ReleaseStripDepth?.Value ?? 4f;
            Vector3 ground = GroundCenter;
            var push = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            // The strip starts at the line and reaches depth metres forward, 4 by default, centred
            // 1 m up with a 1.4 m half height.
            Vector3 center = ground + push * (depth * 0.5f) + Vector3.up * 1f;
            Vector3 half = new Vector3(Width * 0.5f, 1.4f, depth * 0.5f);
            int n = Physics.OverlapBoxNonAlloc(center, half, s_overlap, Quaternion.Euler(0f, _yaw, 0f), MagiaRuniczna.MagiaCasterKit.AimCharacterMask);
            long pid = caster.GetPlayerID();
            float spent = PouredEitr - cost;
            for (int i = 0; i < n; i++)
            {
                var col = s_overlap[i];
                if (col == null) continue;
                var ch = col.GetComponentInParent<Character>();
                if (ch == null || ch.IsDead() || !MagiaHostileFilter.IsValidEnemy(ch, pid)) continue;
                if (!TryStopIgnoringBoltImmune(ch, Level, charge, pid, out float c)) continue;
                spent -= c * 0.5f;
                ThurisazEffects.ImpulseFlash(ch.GetCenterPoint());
                ThurisazEffects.TryKnock(ch, push, Level, charge, pid, out _);
            }
            // The remaining pool never goes below zero.
            SetPouredLocal(Mathf.Max(0f, spent));
            try { _fx?.PlayContact(center); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.TryRelease#1", ex); }
            ThurisazEffects.ImpulseFlash(center);
            MagiaRuniczna.MagiaRuneStats.AddSpec2(MagiaRuniczna.MagiaRuneId.Thurisaz, 1f);
            return true;
        }

        /// <summary>Ile aktywnych granic należy do lokalnego gracza (wszystkie, gdy go brak).</summary>
        internal static int CountMine()
        {
            // Counts active, non-breaking walls of the local player; without a local player, every
            // such wall counts.
            long pid = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            int n = 0;
            for (int i = 0; i < s_all.Count; i++)
            {
                var zt = s_all[i];
                if (zt == null || !zt.IsActive || zt.IsDispelling) continue;
                if (pid == 0 || zt.OwnerPid == pid) n++;
            }
            return n;
        }

        /// <summary>Granica wskazywana celownikiem — crosshair-eye circle probe.</summary>
        internal static PressureWall FindHovered(PressureWall prefer)
        {
            // Matches the circle id from the crosshair probe against the registry, skipping
            // breaking walls. The preferred wall is returned only when its id matches and no
            // listed wall did, even while it is breaking.
            if (!MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out var kind, out int id, out _)) return null;
            if (kind != MagiaRuniczna.RuneCircleCore.CircleKind.Thurisaz) return null;
            for (int i = 0; i < s_all.Count; i++)
            {
                var ze = s_all[i];
                if (ze == null || ze.IsDispelling || ze.GetInstanceID() != id) continue;
                return ze;
            }
            return prefer != null && prefer.GetInstanceID() == id ? prefer : null;
        }

        // ---------------- Wygląd: glif i światło ------------------

        private void UpdateGlyphHover()
        {
            // Keeps the root at unit scale every frame and records whether RuneCircleCore
            // currently highlights this wall for hover or pouring. The light dims to 0.12 with an
            // empty pool, else 0.45.
            if (transform.localScale != Vector3.one) transform.localScale = Vector3.one;
            bool hover = RuneCircleCore.HoverHighlightId == GetInstanceID()
                         && RuneCircleCore.HoverHighlightKind == RuneCircleCore.CircleKind.Thurisaz;
            bool pourAim = RuneCircleCore.PourHighlightId == GetInstanceID()
                           && RuneCircleCore.PourHighlightKind == RuneCircleCore.CircleKind.Thurisaz;
            _lastGlyphHover = hover;
            _lastGlyphPour = pourAim;
            if (_light != null)
            {
                _light.intensity = MagiaEmptyPoolTimer.IsEmpty(PouredEitr) ? 0.12f : 0.45f;
                _light.color = RuneVisual.RingColor;
            }
        }

        // ---------------- Wygląd generowany z kodu ----------

        private void EnsureVisuals()
        {
            // Creates the effect once; a missing effect or one without materials is logged once,
            // and the wall keeps working without its look.
            if (_fx == null)
            {
                _fx = ThurisazWallFx.Create(transform, preview: false, name: "ThurisazWallFx");
                if (_fx == null || !_fx.HasMaterials)
                    MagiaRuniczna.MagiaLog.Once(RuneOfThurisazPlugin.Log, "thurisaz.fx",
                        "Thurisaz: granica bez wyglądu (brak przezroczystego shadera)", LogLevel.Warning);
            }
        }

        /// <summary>
        /// Rebuilds the effect if it was destroyed, makes sure the blocker exists, then lays out
        /// the effect at 0.65 brightness for an empty pool or 1 otherwise, with the current
        /// presence. The blocker segments come last.
        /// </summary>
        private void UpdateVisuals()
        {
            // Efekt mógł zostać zniszczony — wtedy budujemy go od nowa.
            if (_fx != null && !_fx.Alive)
            {
                try { _fx.Destroy(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("PressureWall.UpdateVisuals#1", ex); }
                _fx = null;
                RuneOfThurisazPlugin.Log?.LogInfo("Thurisaz: wygląd granicy odbudowany");
            }
            EnsureVisuals();
            EnsureBlocker();
            float h = RuneOfThurisazPlugin.WallHeight?.Value ?? 2.6f;
            float thick = RuneOfThurisazPlugin.WallThickness?.Value ?? 0.55f;

            float bri = MagiaEmptyPoolTimer.IsEmpty(PouredEitr) ? 0.65f : 1f;
            if (_fx != null)
            {
                _fx.SetActive(true);
                _fx.Layout(GroundCenter, _yaw, Width, h, thick, bri, TickPresence(thick, h));
            }
            LayoutBlocker(h, thick);
        }
    }
}
