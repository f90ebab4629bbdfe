/*
 * Keeps a stationary rune zone that clears fog, smoke and clouds around itself while spending an
 * Eitr pool. Spawn writes the starting state (pool, radius, level, owner id) into the networked
 * ZDO. Every peer reads level, radius and pool back from the ZDO each Update. Only the owning peer
 * runs lifetime, drain, rescue and dispel, and it writes the pool back at a throttled rate. A
 * non-owner changes the pool through AddPoured, which applies the change locally and sends the
 * delta by RPC to the owner. The static All list backs the per-player limit, the aiming lookups
 * and the haze restore when the last zone goes; the rest draws the ring, dome, glyph, motes and a
 * static placement preview.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDagaz
{
    /// <summary>Strefa znaku Dagaz: statyczny bąbel wokół runy, który czyści mgłę, dym i chmury, zużywając zapas Eitr.</summary>
    public class DagazZone : MonoBehaviour
    {
        // === Stan strefy =========================================================
        // Przechowywany u właściciela w zdo (żyje z runą).
        internal const string ZPoured = "dagaz_eitr";    // nalane Eitr (zapas strefy)
        internal const string ZRadius = "dagaz_radius";  // promień strefy [m]
        internal const string ZLevel = "dagaz_level";    // stopień 1–4
        internal const string ZOwner = "dagaz_owner";    // stawiający znak (playerID)

        /// <summary>
        /// Default used only until the ZDO is read; Update floors the radius at 2 m on every read.
        /// </summary>
        private float _radius = 4f;
        private int _level = 1;
        private ZNetView _nv;
        private float _poured;          // zapas Eitr strefy [j.E.] — wyczerpany, znak gaśnie
        private bool _poolInit;         // czy wczytano zapas z zdo (raz, przy starcie)
        /// <summary>
        /// Frame time is summed here (each frame clamped to 0.25 s), and Drain only acts once the
        /// sum reaches one second.
        /// </summary>
        private float _drainAcc;        // akumulator tick-u zużycia zapasu [s]

        private float _pulseUntil;      // koniec pulsu strefy [czas gry]
        private bool _localInside;      // czy gracz był w strefie (wykrycie wyjścia)
        private AudioSource _tone;      // cichy ton strefy
        private ParticleSystemForceField _field;  // pole sił cząstek: pchnięcie cząstek ze strefy
        private Component _demister;              // demister strefy
        private LineRenderer _ring;     // statyczny rąbek strefy na ziemi
        private LineRenderer _flash;    // błysk rąbka przy pulsie
        private readonly LineRenderer[] _dome = new LineRenderer[8];  // czasza (6 łuków + 2 obręcze)
        private Transform _glyph;       // znak runy nad strefą
        private readonly Transform[] _motes = new Transform[8];  // iskry w czaszy
        private DagazAir.Load _load;    // ostatnie obciążenie powietrza (gęstość, dym, chmury)
        private float _presence;        // bieżąca obecność strefy
        private readonly CirclePresence _pres = new CirclePresence(true);
        /// <summary>
        /// The -1 sentinel means "not drawn yet"; the first Draw stores the time, which then drives
        /// the 1.8 s forced-visibility window and the ring and dome fade-in.
        /// </summary>
        private float _bornAt = -1f;
        /// <summary>
        /// Caches each mote's shared material. Draw fills it lazily from the mote's renderer.
        /// </summary>
        private readonly Material[] _moteMat = new Material[8];
        private Material _glyphMat;

        // Identyfikator gracza, który postawił znak (z zdo).
        private long OwnerPidNow()
        {
            // Returns 0 when the view is missing or invalid. Spawn also stores 0 as the owner when
            // the local player id could not be read, so the two cases look the same here.
            if (_nv != null && _nv.IsValid()) return _nv.GetZDO().GetLong(ZOwner, 0L);
            return 0L;
        }

        private const string RpcDelta = "MR_ZnakZmianaPuli";  // RPC: zmiana puli wysyłana do właściciela
        /// <summary>
        /// Set only after Register succeeds, so registration happens at most once per instance and
        /// a failed attempt is retried on the next AddPoured.
        /// </summary>
        private bool _rpcDelta;

        // === Rejestr żywych stref ===
        internal static readonly List<DagazZone> All = new List<DagazZone>();

        /// <summary>
        /// The RPC is registered before the zone joins All and before the pool is restored, so a
        /// delta can be received as soon as the zone is listed.
        /// </summary>
        private void Awake()
        {
            // Radius is passed as a lambda so the effect reads the current value each time, not
            // the 4 m default that exists during Awake.
            MagiaRuneFx.Attach(this, MagiaRuneId.Dagaz, () => Radius, 0);
            _nv = GetComponent<ZNetView>();
            EnsureDeltaRpc();
            All.Add(this);
            // Wrapped so a ZDO read failure cannot skip BuildLook. The zone is already in All, and
            // OnDestroy removes it again.
            try { if (_nv != null && _nv.IsValid()) RestorePool(_nv.GetZDO()); }
            catch (Exception e) { MagiaLog.Site("RuneOfDagaz/DagazZone.Awake#A01", e); }
            BuildLook();
        }

        // Pula zapisana w zdo (-1 = nie zapisano) przeżywa restart; wczytywana raz.
        private void RestorePool(ZDO zdo)
        {
            if (_poolInit || zdo == null) return;
            // The default -1 marks "never written"; a stored 0 is a real empty pool and counts as
            // saved.
            float z = zdo.GetFloat(ZPoured, -1f);
            // The init flag goes by ref so the helper decides when loading is done. Until then,
            // Update calls RestorePool again each frame.
            _poured = MagiaPoolRestoreRules.Restore(ref _poolInit, _poured, z >= 0f, z);
        }

        private void EnsureDeltaRpc()
        {
            if (_rpcDelta || _nv == null) return;
            try
            {
                _nv.Register<float>(RpcDelta, delegate(long s, float d)
                {
                    // Runs on the receiving peer. It is applied only if this peer owns the zone
                    // and the delta is finite, and SetPoured clamps the result at zero.
                    if (_nv != null && _nv.IsOwner() && MagiaTx.Finite(d)) SetPoured(_poured + d);
                });
                _rpcDelta = true;
            }
            catch (Exception e) { MagiaLog.Site("DagazZone.EnsureDeltaRpc#1", e); }
        }

        // Nie-właściciel zmienia zapas lokalnie i wysyła deltę do właściciela.
        internal void AddPoured(float delta)
        {
            EnsureDeltaRpc();
            if (_nv != null && _nv.IsValid() && !_nv.IsOwner())
            {
                // Optimistic local change, clamped at zero. Example: pool 10, delta -3 gives 7
                // here at once, and the owner applies the same -3 when the RPC arrives. Update
                // later overwrites this value from the ZDO on non-owners.
                _poured = Mathf.Max(0f, _poured + delta);
                // Addressed to the peer that currently owns the ZDO.
                try { _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcDelta, delta); }
                catch (Exception e) { MagiaLog.Site("DagazZone.AddPoured#1", e); }
                return;
            }
            // Owner path, or a view that is not valid. SetPoured updates the local value and
            // persists it only when this peer owns the view.
            SetPoured(_poured + delta);
        }

        private void OnDestroy()
        {
            // Materiał znaku tworzony w kodzie — niszczony razem ze strefą.
            if (_glyphMat != null) { Destroy(_glyphMat); _glyphMat = null; }
            // Checked before Remove, so a count of 1 means this zone is the last one registered
            // and the global haze is restored as it goes.
            try { if (All.Count <= 1) DagazHaze.RestoreAll(); }
            catch (Exception e) { MagiaLog.Site("DagazZone.OnDestroy#1", e); }
            All.Remove(this);
        }

        internal float Radius => _radius;
        internal float Poured => _poured;
        internal int Level => _level;

        private void Update()
        {
            if (_nv == null || !_nv.IsValid()) return;
            var zdo = _nv.GetZDO();
            if (zdo == null) return;
            // Clamped to 1–4 on every read, whatever value the ZDO holds.
            _level = Mathf.Clamp(zdo.GetInt(ZLevel, 1), 1, 4);
            // Falls back to the current radius when the key is absent, and never goes below 2 m.
            _radius = Mathf.Max(2f, zdo.GetFloat(ZRadius, _radius));
            // Keeps trying until the persisted pool shows up in the ZDO.
            RestorePool(zdo);   // czy przyszedł zapis trwały
            if (_nv.IsOwner())
            {
                // Czas życia strefy i zużycie zapasu liczy tylko właściciel.
                CircleLifetime.EnsureBorn(zdo, true);
                // Returns right after Dispel so a destroyed zone skips drain and drawing this
                // frame.
                if (CircleLifetime.LifetimeExceeded(zdo)) { Dispel(); return; }
                Drain();
                float rescuePool = CircleLifetime.Rescue(transform.position, _poured);
                // Rescue can only raise the pool here. The 0.001 margin stops tiny float
                // differences from triggering a write.
                if (rescuePool > _poured + 0.001f) SetPoured(rescuePool);
                if (CircleLifetime.ShouldVanishEmpty(_poured, zdo)) { Dispel(); return; }
            }
            else _poured = zdo.GetFloat(ZPoured, _poured);
            // Air clearing, smoke clearing, haze and sound run on every peer, so each client
            // clears its own view around the zone.
            DagazFog.Ensure();
            DagazAir.Tick();
            DagazAir.BindField(gameObject, ref _field, ref _demister);
            // Push strength comes from ClearNow: full strength during a pulse, otherwise the
            // strength for the level.
            DagazAir.SetPush(_field, _radius, ClearNow());
            try { DagazSmoke.Clear(transform.position, _radius); }  // dym i chmura opuszczają strefę
            catch (Exception e) { MagiaLog.Site("RuneOfDagaz/DagazZone.Update#1", e); }
            DagazHaze.Tick();
            // EnsureBed returns the audio source to keep and reuse, so it is stored back into
            // _tone each frame.
            try { _tone = MagiaSoftTone.EnsureBed(MagiaSoftTone.Voice.Dagaz, gameObject, _tone, _radius, RuneOfDagazPlugin.SoundGain()); }
            catch (Exception e) { MagiaLog.Site("RuneOfDagaz/DagazZone.Update#2", e); }
            Draw();
            WatchExit();
        }

        // Zapis zapasu do zdo nie przy każdym ticku — decyduje MagiaPourNet.DrainWriteDue.
        private float _zWritten = -1f;   // ostatnio zapisany zapas
        private float _zWrittenAt = -99f;                  // kiedy

        internal void SetPoured(float value)
        {
            // Every caller gets a pool clamped at zero. The local value always changes, but the
            // ZDO is written only by the owner when DrainWriteDue allows it.
            _poured = Mathf.Max(0f, value);
            try
            {
                if (_nv != null && _nv.IsOwner() && MagiaPourNet.DrainWriteDue(_zWritten, _poured, _zWrittenAt, Time.time))
                {
                    _nv.GetZDO().Set(ZPoured, _poured);
                    _zWritten = _poured;
                    _zWrittenAt = Time.time;
                }
            }
            catch (Exception e) { MagiaLog.Site("DagazZone.SetPoured#1", e); }
        }

        private void Dispel()
        {
            try
            {
                // Only the owner destroys the object through ZNetScene. Non-owners do nothing and
                // the owner's removal reaches them.
                if (_nv != null && _nv.IsValid() && _nv.IsOwner())
                    ZNetScene.instance.Destroy(gameObject);   // tylko właściciel
            }
            catch (Exception e) { MagiaLog.Site("DagazZone.Dispel#1", e); }
        }

        // === Prefab ==============================================================
        public static GameObject CreatePrefab()
        {
            GameObject prefab = CirclePrefab.Empty("RuneOfDagaz_Zone", true, true, true);
            prefab.AddComponent<DagazZone>();
            PrefabManager.Instance.AddPrefab(prefab);
            return prefab;
        }

        public static bool Spawn(Vector3 point, int level, float pool, float radius)
        {
            // Refuses to spawn when the plugin has not built the prefab.
            if (RuneOfDagazPlugin.ZonePrefab == null) return false;
            // Limit stref na gracza.
            int mine = 0;
            // If the local player id cannot be read, me stays 0 and the count matches zones stored
            // with owner 0.
            long me = 0L; try { me = Player.m_localPlayer.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("DagazZone.Spawn#1", e); }
            for (int i = 0; i < All.Count; i++)
            {
                DagazZone z = All[i];
                if (z == null || z._nv == null || !z._nv.IsValid()) continue;
                if (z._nv.GetZDO().GetLong(ZOwner, 0L) == me) mine++;
            }
            // Falls back to 2 when the config entry is missing. Example: limit 2 with two own
            // zones gives mine = 2 ≥ 2, so the spawn is refused with a center message.
            int limit = RuneOfDagazPlugin.MaxZones != null ? RuneOfDagazPlugin.MaxZones.Value : 2;
            if (mine >= limit)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Za dużo znaków Dagaz.");
                return false;
            }
            GameObject go = UnityEngine.Object.Instantiate(RuneOfDagazPlugin.ZonePrefab, point, Quaternion.identity);
            var z2 = go.GetComponent<DagazZone>();
            var nv = go.GetComponent<ZNetView>();
            // Stan początkowy zapisany w zdo od razu.
            if (nv != null && nv.GetZDO() != null)
            {
                ZDO zd = nv.GetZDO();
                zd.Set(ZPoured, pool);
                float maxR = RuneOfDagazPlugin.RadiusFor(level), minR = RuneOfDagazPlugin.MinRadius();
                // Radius is clamped between the global minimum and the maximum for this level. The
                // level is stored as given; Update clamps it on read.
                zd.Set(ZRadius, Mathf.Clamp(radius, minR, maxR));
                zd.Set(ZLevel, level);
                zd.Set(ZOwner, me);  // pid stawiającego
                CircleLifetime.EnsureBorn(zd, true);
            }
            // Seeds the local pool so this frame does not run with 0 before Update reads the ZDO.
            if (z2 != null) z2._poured = pool;
            return true;
        }

        // Siła czyszczenia: pełna w czasie pulsu, inaczej według stopnia.
        internal float ClearNow()
        {
            float ls = RuneOfDagazPlugin.StrengthFor(_level);
            // Inside the 2 s window after Pulse the strength is always 1; the level strength is
            // used otherwise.
            if (Time.time < _pulseUntil) return 1f;
            return ls;
        }

        internal void Remember(DagazAir.Load load) { _load = load; }

        internal void SetRadius(float value)
        {
            float maxR = RuneOfDagazPlugin.RadiusFor(_level);
            // The local radius changes at once, but it is written only if MagiaOwn.Claim succeeds.
            // Otherwise Update reads the ZDO value back next frame and replaces it.
            _radius = Mathf.Clamp(value, RuneOfDagazPlugin.MinRadius(), maxR);
            try
            {
                if (_nv != null && MagiaOwn.Claim(_nv)) _nv.GetZDO().Set(ZRadius, _radius);
            }
            catch (Exception e) { MagiaLog.Site("DagazZone.SetRadius#1", e); }
        }

        internal void Pulse()
        {
            // This 2 s window matches the divide-by-2 fade in Draw and the check in ClearNow.
            _pulseUntil = Time.time + 2f;
            try { MagiaRuneStats.AddSpec(MagiaRuneId.Dagaz, 1f); }
            catch (Exception e) { MagiaLog.Site("DagazZone.Pulse#1", e); }
        }

        // Zużycie zapasu co sekundę: gracz w strefie, gęste powietrze, dym i chmury.
        private void Drain()
        {
            // A long hitch adds at most 0.25 s per frame, so the pool drains in chunks of about
            // one second rather than in one large step.
            _drainAcc += Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
            if (_drainAcc < 1f) return;
            float dt = _drainAcc;
            _drainAcc = 0f;
            float calm = RuneOfDagazPlugin.CalmPerSec != null ? RuneOfDagazPlugin.CalmPerSec.Value : 0.2f;
            float thick = RuneOfDagazPlugin.ThickAirPerSec != null ? RuneOfDagazPlugin.ThickAirPerSec.Value : 0.6f;
            float smoke = RuneOfDagazPlugin.SmokePerSec != null ? RuneOfDagazPlugin.SmokePerSec.Value : 0.35f;
            float cloud = RuneOfDagazPlugin.CloudPerSec != null ? RuneOfDagazPlugin.CloudPerSec.Value : 0.7f;
            // Calm cost applies only while a player is inside. Example with the defaults: player
            // inside 0.2, thick air +0.6, smoke 0.5 × 0.35 = 0.175, no clouds, giving 0.975 per
            // second; a dt of 1.02 s removes about 0.99.
            float rate = MagiaActing.PlayerInside(transform.position, _radius) ? calm : 0f;
            if (_load.Thick) rate += thick;
            rate += _load.Smoke * smoke + _load.Clouds * cloud;
            SetPoured(Mathf.Max(0f, _poured - rate * dt));
            try { MagiaRuneStats.AddSpec2(MagiaRuneId.Dagaz, dt); }
            catch (Exception e) { MagiaLog.Site("DagazZone.Drain#1", e); }
        }

        // Stopień 4: wyjście gracza ze strefy uzbraja kieszeń czystego powietrza.
        private void WatchExit()
        {
            var player = Player.m_localPlayer;
            // The pocket feature is local-player only and needs level 4.
            if (player == null || _level < 4) return;
            Vector3 d = player.transform.position - transform.position; d.y = 0f;
            // Horizontal check only: height is zeroed and compared with the radius squared.
            bool inside = d.sqrMagnitude <= _radius * _radius;
            // Fires once per exit, on the frame the player goes from inside to outside, and only
            // while the pool still holds more than 1.
            if (_localInside && !inside && _poured > 1f)
            {
                float secs = RuneOfDagazPlugin.PocketSeconds != null ? RuneOfDagazPlugin.PocketSeconds.Value : 8f;
                float rad = RuneOfDagazPlugin.PocketRadius != null ? RuneOfDagazPlugin.PocketRadius.Value : 4f;
                DagazPocket.Arm(secs, rad);
            }
            _localInside = inside;
        }

        // === Wygląd strefy ========================================

        private void BuildLook()
        {
            // Rąbek na ziemi — cienki.
            _ring = Ring("DagazKolo", 56, 0.012f);
            // Czasza: 6 łuków + 2 obręcze.
            for (int i = 0; i < _dome.Length; i++)
            {
                // The first six entries are open arcs with 18 points; the last two are closed
                // hoops with 40 points, so loop is turned back off for the arcs after Ring set it
                // on.
                _dome[i] = Ring(i < 6 ? "Luk" : "Obrecz", i < 6 ? 18 : 40, 0.010f);
                _dome[i].loop = i >= 6;
            }
            // Błysk rąbka przy pulsie.
            _flash = Ring("DagazFala", 56, 0.030f);
            // Hidden until a pulse; Draw turns it on and off.
            _flash.enabled = false;
            // Znak runy nad strefą — quad obrócony do gracza.
            _glyph = new GameObject("DagazZnak").transform;
            _glyph.SetParent(transform, false);
            // Starting height only; Draw bobs the glyph around 1.20 each frame.
            _glyph.localPosition = new Vector3(0f, 1.15f, 0f);
            // Returns null when the stroke fallback was used, and Draw then skips the tint step.
            _glyphMat = GlyphQuad(_glyph);
            // Iskry w czaszy.
            var spk = Shader.Find("Sprites/Default");
            if (spk == null) spk = Shader.Find("Unlit/Color");
            for (int i = 0; i < _motes.Length; i++)
            {
                var t = GameObject.CreatePrimitive(PrimitiveType.Quad).transform;
                t.name = "DagazIskra";          // quad zwrócony do kamery
                t.SetParent(transform, false);
                t.localScale = Vector3.one * 0.22f;
                t.rotation = Quaternion.Euler(90f, 0f, 0f);
                // The primitive's collider is removed so the motes have no physics presence.
                var mc = t.GetComponent<Collider>(); if (mc != null) Destroy(mc);
                var rend = t.GetComponent<MeshRenderer>();
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (spk != null)
                {
                    // Each mote gets its own material and its own SoftDisc texture, so eight of
                    // each are created per zone.
                    var m = new Material(spk);
                    m.mainTexture = SoftDisc();
                    m.color = new Color(1f, 0.94f, 0.80f, 0.12f);
                    rend.sharedMaterial = m;
                }
                _motes[i] = t;
            }
        }

        // Okrągły, miękki gradient (biel→miękki brzeg) — nie kwadratowy brzeg.
        private static Texture2D SoftDisc()
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f - 0.5f, dy = (y + 0.5f) / 64f - 0.5f;
                    // Distance from the texture center scaled so the inscribed circle edge is 1.
                    // Example: a pixel halfway to the edge has d 0.5, a = 0.5, squared to 0.25;
                    // the corners have d > 1 and alpha 0.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) * 2f;        // 0 centrum .. 1 krawędź
                    float a = Mathf.Clamp01(1f - d);                     // pełny środek → zero przy brzegu okręgu
                    a = a * a;                                           // krzywa — miękki zanik
                    px[y * 64 + x] = new Color(1f, 1f, 1f, a);
                }
            t.SetPixels(px);
            // Builds no mipmaps and makes the texture no longer readable, which frees its CPU-side
            // copy.
            t.Apply(false, true);
            return t;
        }

        // Znak z kresek (gdy brak shadera przezroczystości oraz w podglądzie).
        private static void RuneMark(Transform parent)
        {
            var strokes = MagiaRuneGlyphs.Centered(20, 0.84f);
            foreach (Vector3[] med in strokes)
                for (int k = 0; k + 1 < med.Length; k++) Stroke(parent, med[k], med[k + 1]);
        }

        internal const float GlyphQuadSize = 1.1999999f;
        private float _strokeK = 1f;

        // Skaluje szerokość kresek znaku.
        private void FitStrokes(Transform root, float k)
        {
            // Changes under 0.01 are ignored so the child renderers are not walked again for
            // nothing.
            if (Mathf.Abs(k - _strokeK) < 0.01f) return;
            _strokeK = k;
            foreach (var lr in root.GetComponentsInChildren<LineRenderer>())
                if (lr != null) lr.startWidth = lr.endWidth = StrokeWidth * k;
        }

        /// <summary>
        /// Width shrinks in proportion to lossy/breathe and is capped at full width. Example: lossy
        /// 0.5 and breathe 1 give 0.02. The Max keeps the divisor at least 0.01.
        /// </summary>
        internal static float StrokeFor(float lossy, float breathe)
            => StrokeWidth * Mathf.Min(1f, lossy / Mathf.Max(0.01f, breathe));

        private static void Paint(Transform root, Color color)
        {
            if (root == null) return;
            LineRenderer[] lrs = root.GetComponentsInChildren<LineRenderer>();
            for (int i = 0; i < lrs.Length; i++)
                if (lrs[i] != null) lrs[i].startColor = lrs[i].endColor = color;
        }

        private static void Stroke(Transform parent, Vector3 a, Vector3 b)
        {
            var go = new GameObject("Kreska");
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // Local space, so the strokes follow the parent's position, rotation and scale.
            lr.useWorldSpace = false;
            lr.positionCount = 2;
            lr.startWidth = lr.endWidth = StrokeWidth;
            lr.numCapVertices = 0;
            lr.SetPosition(0, a); lr.SetPosition(1, b);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            if (sh != null) lr.material = new Material(sh);
            // Złoty, półprzezroczysty.
            Color stroke = new Color(1f, 0.86f, 0.55f, 0.45f);
            lr.startColor = lr.endColor = stroke;
        }

        // === Znak z dystansu ==================================
        internal static bool AimingAtOwnSign() => AimedOwn() != null;

        // Celowana strefa właściciela (najlepszy wynik na ekranie).
        internal static DagazZone AimedOwn()
        {
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null && GameCamera.instance != null) cam = GameCamera.instance.transform;
            if (cam == null) return null;
            // A lower score is better. The best == null check takes the first hit regardless of
            // the 9999 start.
            DagazZone best = null; float bestScore = 9999f;
            long me = 0L; try { me = Player.m_localPlayer.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("DagazZone.AimedOwn#1", e); }
            for (int i = 0; i < All.Count; i++)
            {
                DagazZone z = All[i];
                if (z == null || z._nv == null || !z._nv.IsValid()) continue;
                // Only zones whose stored owner id equals the local player's id are considered.
                if (z._nv.GetZDO().GetLong(ZOwner, 0L) != me) continue;
                // Scores the glyph point 1.15 m above the zone base. Zones that fail the screen
                // test are skipped.
                if (!CircleAimHover.TryGlyphScreenScore(z.transform.position + Vector3.up * 1.15f, 0.18f, 18f, out float score, out _)) continue;
                if (best == null || score < bestScore) { bestScore = score; best = z; }
            }
            return best;
        }

        // Celowana strefa dowolnego gracza.
        internal static DagazZone AimedAny()
        {
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null && GameCamera.instance != null) cam = GameCamera.instance.transform;
            if (cam == null) return null;
            DagazZone best = null; float bestScore = 9999f;
            try { Player.m_localPlayer.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("DagazZone.AimedAny#1", e); }
            for (int i = 0; i < All.Count; i++)
            {
                DagazZone z = All[i];
                if (z == null || z._nv == null || !z._nv.IsValid()) continue;
                if (!CircleAimHover.TryGlyphScreenScore(z.transform.position + Vector3.up * 1.15f, 0.18f, 18f, out float score, out _)) continue;
                if (best == null || score < bestScore) { bestScore = score; best = z; }
            }
            return best;
        }

        private void Draw()
        {
            Vector3 p = transform.position;
            // Runs from 1 just after Pulse down to 0 two seconds later. Example: 0.5 s after Pulse
            // it is 0.75.
            float pulse = Mathf.Clamp01((_pulseUntil - Time.time) / 2f);   // 2 s pulsu

            if (_bornAt < 0f) _bornAt = Time.time;
            // Visibility is forced while pulsing, during the first 1.8 s after the first draw, or
            // while the glyph point is aimed at.
            _presence = _pres.Tick(p, _radius, _glyph != null ? _glyph.position : Vector3.zero, GetInstanceID(), OwnerPidNow(),
                pulse > 0.02f || Time.time - _bornAt < 1.8f || CirclePresence.AimedAt(p + Vector3.up * 1.2f, 18f));
            // Ring alpha is 0.06 times the visibility presence, floored at 0.15 of that. Example:
            // presence 0 still gives 0.009, so a faint ring stays.
            DrawRing(_ring, p, _radius, 0.06f * Mathf.Max(0.15f, RuneCircleCore.RingVisPresence(false, Time.time - _bornAt, _presence)));
            DrawDome(p, _radius);

            // Błysk rąbka przy pulsie: krótko jaśniejszy i węższy.
            if (_flash != null)
            {
                _flash.enabled = pulse > 0.02f;
                // At a fresh pulse the flash ring sits at 65% of the radius with alpha 0.32, then
                // grows back to full radius as alpha falls to 0.12.
                if (_flash.enabled) DrawRing(_flash, p, _radius * (1f - pulse * 0.35f), 0.12f + 0.20f * pulse);
            }

            // Znak runy nad strefą — pulsuje i unosi się.
            if (_glyph != null)
            {
                // Znak zawsze zwrócony do gracza.
                var cam = Camera.main != null ? Camera.main.transform : null;
                if (cam != null)
                {
                    var toCam = cam.position - _glyph.position; toCam.y = 0f;
                    // Yaw-only turn. It is skipped when the camera is within 0.1 m horizontally,
                    // where the direction would be near zero.
                    if (toCam.sqrMagnitude > 0.01f) _glyph.rotation = Quaternion.LookRotation(-toCam);
                }
                // Scale breathes by ±7% and the height bobs ±0.05 m around 1.20, on separate
                // frequencies.
                float s = 1f + 0.07f * Mathf.Sin(Time.time * 1.6f);
                _glyph.localScale = new Vector3(s, s, s);
                _glyph.localPosition = new Vector3(0f, 1.20f + Mathf.Sin(Time.time * 1.1f) * 0.05f, 0f);
                // Oscillates between 0.30 and 0.80 before CirclePresence.Glyph combines it with
                // presence into the alpha.
                float pulseOsc = 0.55f + 0.25f * Mathf.Sin(Time.time * 2.2f);
                if (_glyphMat != null) {
                    Color glyphTint = GlyphMatColor;
                    glyphTint.a = CirclePresence.Glyph(pulseOsc, _presence);
                    FxUtil.SetMatColor(_glyphMat, glyphTint);
                }
            }

            // Iskry krążą po strefie i bledną z obecnością.
            for (int i = 0; i < _motes.Length; i++)
            {
                if (_motes[i] == null) continue;
                // Each mote is offset by 1.05 rad in phase. The orbit radius swings between 0.15
                // and 0.55 m, and the heights fall into three tiers: 1.05, 1.27 and 1.49 m.
                float a = Time.time * 0.25f + i * 1.05f;
                float r = 0.35f + 0.20f * Mathf.Sin(a);
                float y = 1.05f + (i % 3) * 0.22f;
                _motes[i].position = p + new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                // The material is fetched once from the renderer and then reused.
                if (_moteMat[i] == null) { var r2 = _motes[i].GetComponent<MeshRenderer>(); if (r2 != null) _moteMat[i] = r2.sharedMaterial; }
                if (_moteMat[i] != null) _moteMat[i].color = new Color(1f, 0.94f, 0.80f, 0.12f * CirclePresence.Mul(0.5f, _presence));
                var cam = Camera.main;
                if (cam != null) _motes[i].rotation = Quaternion.LookRotation(cam.transform.position - _motes[i].position);
            }

            // Aura na graczu w strefie.
            var player = Player.m_localPlayer;
            if (player != null)
            {
                Vector3 d = player.transform.position - p; d.y = 0f;
                // The aura is touched only for the local player, and only while horizontally
                // inside the radius.
                if (d.sqrMagnitude <= _radius * _radius) DagazAura.Touch(player.transform.position);
            }
        }

        // Czasza strefy: 6 łuków + 2 obręcze.
        private void DrawDome(Vector3 ground, float radius)
        {
            float presA = RuneCircleCore.RingVisPresence(false, Time.time - _bornAt, _presence);
            // The dome shows only above 0.35 presence, with alpha 0.045 × presence.
            bool domeVis = presA > 0.35f;
            // Dome height is 45% of the radius, but at least 1.2 m. Example: radius 4 gives 1.8 m;
            // radius 2 gives 1.2 m.
            float arch = Mathf.Max(1.2f, radius * 0.45f);
            float domeA = domeVis ? 0.045f * presA : 0f;
            var mc = new Color(1f, 0.90f, 0.65f, domeA);
            for (int i = 0; i < 6; i++)
            {
                var lr = _dome[i];
                if (lr == null) continue;
                lr.enabled = domeVis;
                if (!domeVis) continue;
                lr.startColor = lr.endColor = mc;
                float yaw = i * Mathf.PI / 3f;                    // 6 płaszczyzn łuków co 60°
                int n = lr.positionCount;
                for (int k = 0; k < n; k++)
                {
                    // Dividing by n−1 makes the last point reach π. The arc runs from +radius
                    // through the top over the center to −radius along its rotated plane.
                    float th = (float)k / (n - 1) * Mathf.PI;     // łuk z przodu do tyłu, wierzchołek u góry
                    float bx = Mathf.Cos(th) * radius;            // wzdłuż promienia strefy
                    float by = Mathf.Sin(th) * arch;
                    float wx = bx * Mathf.Cos(yaw), wz = bx * Mathf.Sin(yaw);   // rotacja do płaszczyzny łuku
                    lr.SetPosition(k, new Vector3(ground.x + wx, ground.y + by, ground.z + wz));
                }
            }
            for (int i = 0; i < 2; i++)
            {
                var co = _dome[6 + i];
                if (co == null) continue;
                co.enabled = domeVis;
                if (!domeVis) continue;
                co.startColor = co.endColor = mc;
                float hh = (0.35f + i * 0.30f) * Mathf.PI;        // na 0.35·π i 0.65·π wysokości czaszy
                float rr = Mathf.Cos(hh) * radius;                // pierścień krąży po czaszy
                float yy = ground.y + Mathf.Sin(hh) * arch;
                int n = co.positionCount;
                for (int k = 0; k < n; k++)
                {
                    // Dividing by n, not n−1, because the hoop is a closed loop that joins its
                    // last point back to the first.
                    float yaw = (float)k / n * Mathf.PI * 2f;
                    co.SetPosition(k, new Vector3(ground.x + Mathf.Cos(yaw) * rr, yy, ground.z + Mathf.Sin(yaw) * rr));
                }
            }
        }

        // Rąbek: okrąg stałą wierzchołków na ziemi.
        private static void DrawRing(LineRenderer lr, Vector3 ground, float radius, float alpha)
        {
            if (lr == null) return;
            Color c = new Color(1f, 0.9f, 0.7f, alpha);
            lr.startColor = lr.endColor = c;
            int n = lr.positionCount;
            // Drawn 0.16 m above the zone's base height.
            float y = ground.y + 0.16f;
            for (int i = 0; i < n; i++)
            {
                // Same closed-loop spacing as the hoops: n points at 360/n degrees, with the
                // renderer closing the gap.
                float a = (float)i / n * Mathf.PI * 2f;
                lr.SetPosition(i, new Vector3(ground.x + Mathf.Cos(a) * radius, y, ground.z + Mathf.Sin(a) * radius));
            }
        }

        private LineRenderer Ring(string name, int points, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // World space, because DrawRing and DrawDome write absolute positions every frame.
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.positionCount = points;
            lr.startWidth = lr.endWidth = width;
            lr.numCapVertices = 0; lr.numCornerVertices = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            if (sh != null) lr.material = new Material(sh);
            return lr;
        }
        // Znak: quad z teksturą runy, obracany do kamery.
        internal static readonly Color GlyphMatColor = new Color(0.92f, 0.96f, 1f, 1f);

        internal static Material GlyphQuad(Transform parent)
        {
            // With no transparent shader, the strokes are drawn instead and null is returned, so
            // callers must allow a null material.
            Shader sh = MagiaRuniczna.FxUtil.FindTransparentShader(out _);
            if (sh == null) { RuneMark(parent); return null; }
            // One static mesh is built once and shared by every zone's glyph.
            if (s_quad == null)
            {
                s_quad = new Mesh { name = "DagazZnakKwad" };
                s_quad.vertices = new[]{new Vector3(-0.5f,-0.5f,0f),new Vector3(0.5f,-0.5f,0f),
                    new Vector3(0.5f,0.5f,0f),new Vector3(-0.5f,0.5f,0f)};
                s_quad.uv = new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(1,1),new Vector2(0,1)};
                s_quad.colors = new[]{Color.white,Color.white,Color.white,Color.white};
                // Both winding orders are listed, so the quad renders from either side.
                s_quad.triangles = new[]{0,2,1, 0,3,2, 0,1,2, 0,2,3};   // obie strony widoczne
                s_quad.RecalculateNormals(); s_quad.RecalculateBounds();
            }
            // Queue 3004 draws just after the standard transparent queue at 3000.
            var mat = new Material(sh) { name = "DagazZnak", renderQueue = 3004 };
            var tex = MagiaRuniczna.MagiaRuneGlyphs.Texture(MagiaRuniczna.MagiaRuneId.Dagaz);
            if (mat.HasProperty("_MainTex")) mat.mainTexture = tex;
            MagiaRuniczna.FxUtil.SetMatColor(mat, GlyphMatColor);
            var go = new GameObject("Znak");
            go.transform.SetParent(parent, false);
            // The glyph quad is scaled to GlyphQuadSize on its parent.
            go.transform.localScale = Vector3.one * GlyphQuadSize;
            go.AddComponent<MeshFilter>().sharedMesh = s_quad;
            var mrend = go.AddComponent<MeshRenderer>();
            mrend.sharedMaterial = mat;
            mrend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mrend.receiveShadows = false;
            mrend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mrend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return mat;
        }

        private static Mesh s_quad;

        // Podgląd miejsca stawiania znaku.
        internal const float StrokeWidth = 0.04f;
        /// <summary>
        /// A single preview object kept across scene loads and reused between placements.
        /// </summary>
        private static GameObject s_preview;

        /// <summary>
        /// The preview is built on first use only; later calls just reactivate it, move it and turn
        /// its mark.
        /// </summary>
        internal static void ShowPreview(Vector3 ground)
        {
            if (s_preview == null)
            {
                s_preview = new GameObject("DagazPodglad");
                UnityEngine.Object.DontDestroyOnLoad(s_preview);
                var mark = new GameObject("Znak").transform;
                mark.SetParent(s_preview.transform, false);
                mark.localPosition = new Vector3(0f, 1.15f, 0f);
                RuneMark(mark);                   // znak z kresek
            }
            s_preview.SetActive(true);
            s_preview.transform.position = ground;
            // Znak obrócony do kamery.
            Camera cam = Camera.main;
            // Child 0 is the stroke mark created above.
            Transform sign = s_preview.transform.GetChild(0);
            if (cam != null && sign != null)
            {
                Vector3 toCam = cam.transform.position - sign.position; toCam.y = 0f;
                // This turns the mark toward the camera, while the zone glyph in Draw uses the
                // opposite direction.
                if (toCam.sqrMagnitude > 0.01f) sign.rotation = Quaternion.LookRotation(toCam);
            }
        }

        internal static void HidePreview()
        {
            // Hides only if currently active, so repeated calls do nothing.
            if (s_preview != null && s_preview.activeSelf) s_preview.SetActive(false);
        }
    }
}
