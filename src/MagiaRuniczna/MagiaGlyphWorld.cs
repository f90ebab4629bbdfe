/*
 * Places, runs and removes networked shape glyphs. A prefab is registered once the base game's
 * prefabs exist, and TryPlace spawns it and writes every field into the ZDO. Each instance's
 * Update reads those keys once, builds its art, and then every frame fades it by remaining
 * lifetime, colours it, rations lights and destroys it on expiry. Static state is shared by all
 * instances: the All registry, the light timer, the glyph marked by TickRemove, and the placement
 * preview driven by SetPreview, UpdatePreview and HidePreview. Update treats the mark as live only
 * when MarkLive accepts the frame stamped by TickRemove.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Znak kształtu w świecie (§4.11.8, wątek "ZNAKI (Kształt)"): koło, kwadrat, czworobok, pentagram.
    /// Każde pole znaku ma swój klucz w ZDO.
    /// </summary>
    public class MagiaGlyphWorld : MonoBehaviour
    {
        /// <summary>
        /// Name given to the empty prefab built in OnVanilla and registered with Jotunn's
        /// PrefabManager.
        /// </summary>
        internal const string PrefabName = "MR_ZnakKsztaltu";

        // ---- klucze ZDO (prefiks mr_gl_) ----
        internal const string ZKind = "mr_gl_k";
        internal const string ZPoints = "mr_gl_p";
        internal const string ZData = "mr_gl_d";
        internal const string ZSize = "mr_gl_s";
        internal const string ZRoll = "mr_gl_r";
        internal const string ZAspect = "mr_gl_a";
        /// <summary>
        /// Creation time in milliseconds from CircleLifetime.NowMs; TryPlace feeds it to PlanEvict
        /// as each glyph's age.
        /// </summary>
        internal const string ZBorn = "mr_gl_b";
        /// <summary>
        /// Absolute expiry in milliseconds, or 0 for a permanent glyph; pentagrams re-read it every
        /// frame, other kinds only once in Read.
        /// </summary>
        internal const string ZUntil = "mr_gl_u";
        internal const string ZOwner = "mr_gl_o";
        internal const string ZColor = "mr_gl_c";

        /// <summary>
        /// Serves as the preview's line alpha and, in PentagramClear, as the fraction of size used
        /// for the outer sampling ring.
        /// </summary>
        internal const float PreviewAlpha = 0.55f;
        /// <summary>
        /// Seconds past expiry after which the glyph's author may also delete it, not only the ZDO
        /// owner.
        /// </summary>
        internal const float ExpiredGraceSeconds = 10f;
        /// <summary>
        /// Minimum interval in seconds between light reassignments in Rebalance.
        /// </summary>
        internal const float BalanceEvery = 0.5f;

        /// <summary>
        /// Stays null until OnVanilla succeeds; TryPlace and PrefabReady check it before spawning.
        /// </summary>
        private static GameObject s_prefab;

        private ZNetView _nv;
        private MagiaGlyphArt _art;
        private Light _light;
        private bool _ready;
        private bool _visible;
        private bool _wantLight;
        private bool _gone;
        private bool _marked;                 // najbliżej celowany znak gracza — rośnie i mocnieje
        // Stan odczytany z ZDO w Read().
        private GlyphKind _kind;
        private float _size;
        private float _roll;
        private long _owner;
        private long _born;
        private long _until;                  // 0 = na stałe
        private int _points;
        private int _colorNo;
        private List<float[]> _inner;         // rysunek wewnątrz kształtu; pentagram — brak

        internal float Size { get { return _size; } }
        internal UnityEngine.Color BaseColor { get { return MagiaRuneColor.Resolve(_colorNo, MagiaGlyphArt.ColorOf(_kind)); } }
        internal GlyphKind Kind { get { return _kind; } }
        internal long Born { get { return _born; } }
        internal long Author { get { return _owner; } }
        /// <summary>
        /// Any value of zero or below counts as permanent, not just the 0 that TryPlace writes.
        /// </summary>
        internal bool IsPermanent { get { return _until <= 0L; } }
        internal int Points { get { return _points; } }

        public static void Register()
        {
            // The handler unsubscribes itself, so the prefab is built only once even if the event
            // fires again.
            try { Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += OnVanilla; }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Znaki kształtu: rejestracja " + e.Message); }
        }

        private static void OnVanilla()
        {
            // Unsubscribing comes before the try block, so a failed build is not retried on a
            // later firing.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try
            {
                GameObject prefab = CirclePrefab.Empty(PrefabName);
                prefab.AddComponent<MagiaGlyphWorld>();
                Jotunn.Managers.PrefabManager.Instance.AddPrefab(prefab);
                s_prefab = prefab;
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Znaki kształtu: " + e); }
        }

        internal static bool PrefabReady { get { return s_prefab != null; } }

        /// <summary>
        /// Every instance joins in Awake and leaves in OnDestroy; Rebalance, OwnList and AimedOwn
        /// scan this list.
        /// </summary>
        internal static readonly List<MagiaGlyphWorld> All = new List<MagiaGlyphWorld>();

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // The art object is released along with the glyph.
            if (_art != null) _art.Destroy();
        }

        /// <summary>
        /// Fills the cached fields from the ZDO and builds the art. It returns false without
        /// setting _ready when the kind is outside Circle..Pentagram, so Update retries on the next
        /// frame.
        /// </summary>
        private bool Read(ZDO z)
        {
            int kind = z.GetInt(ZKind, 0);
            if (kind < (int)GlyphKind.Circle || kind > (int)GlyphKind.Pentagram) return false;
            _kind = (GlyphKind)(byte)kind;
            float[] sizes = MagiaGlyphRules.Sizes(_kind);
            // The size defaults to the rule table's middle entry and is clamped to its first and
            // last entries.
            _size = Mathf.Clamp(z.GetFloat(ZSize, sizes[1]), sizes[0], sizes[sizes.Length - 1]);
            _roll = z.GetFloat(ZRoll, 0f);
            // Only squares keep an aspect, clamped to 1..4, so a stored 6 becomes 4; every other
            // kind uses 1.
            _aspect = _kind == GlyphKind.Square ? Mathf.Clamp(z.GetFloat(ZAspect, 1f), 1f, 4f) : 1f;
            _born = z.GetLong(ZBorn, 0L);
            _until = z.GetLong(ZUntil, 0L);
            _owner = z.GetLong(ZOwner, 0L);
            _colorNo = MagiaRuneColorRules.Clamp(z.GetInt(ZColor, 0));
            // Pentagrams carry no inner drawing, which leaves _inner null and _points 0.
            _inner = _kind == GlyphKind.Pentagram ? null : MagiaGlyphData.Unpack(z.GetByteArray(ZData, null));
            _points = _inner != null ? MagiaGlyphData.PointCount(_inner) : 0;

            // The art is built only here, and _ready blocks later reads, so ZDO changes after the
            // first read (apart from ZUntil for pentagrams) never rebuild it.
            _art = new MagiaGlyphArt("Znak", transform);
            _art.Build(_kind, _inner, _size, _roll, false, _aspect);
            _ready = true;
            return true;
        }

        private void Update()
        {
            try
            {
                // _gone stops all work once destruction has been requested, while the object waits
                // to go away.
                if (_gone || _nv == null || !_nv.IsValid()) return;
                ZDO z = _nv.GetZDO();
                if (z == null) return;
                if (!_ready && !Read(z)) return;

                // §4.11.10: pentagram trzymany przez Odyna żyje co najmniej do końca trzymania.
                if (_kind == GlyphKind.Pentagram)
                {
                    // The expiry is refreshed from the ZDO and then raised to the Odin hold, so an
                    // expiry of 5000 ms with a hold of 9000 ms becomes 9000 ms.
                    _until = z.GetLong(ZUntil, _until);
                    long hold = MagiaOdyn.ClaimHold(z);
                    if (hold > _until) _until = hold;
                }

                // zanikanie z pozostałym czasem.
                float mul = 1f;
                // Permanent glyphs and those held by the star ritual skip fading, so mul stays 1.
                if (_until > 0L && !MagiaStarRitual.Holds(z))   // trzymany przez rytuał: nie wygasa
                {
                    double nowMs = CircleLifetime.NowMs();
                    // While the clock is not yet available, the whole frame is skipped, including
                    // visibility, colour and light.
                    if (nowMs <= 0d) return;
                    // Converts milliseconds to seconds left; an expiry of 60000 ms at time 45500
                    // ms gives 14.5 s.
                    float left = (float)((_until - nowMs) / 1000d);
                    if (left <= 0f) { Expired(left); return; }
                    mul = MagiaGlyphRules.Alpha(_kind, left);
                }

                Camera cam = Camera.main;
                // Compares the squared distance with 60², avoiding a square root.
                bool visible = cam != null &&
                               (cam.transform.position - transform.position).sqrMagnitude <= 3600f;   // 60 m
                _visible = visible;
                _art.SetVisible(visible);

                // Only the glyph that TickRemove picked counts as marked, and only while MarkLive
                // accepts the stamped frame.
                _marked = ReferenceEquals(s_marked, this) && MagiaGlyphRules.MarkLive(s_markFrame, Time.frameCount);
                if (visible)
                {
                    // kolor runy gracza, a bez niego kolor rodzaju znaku; wskazany znak jaśnieje.
                    UnityEngine.Color c = MagiaRuneColor.Resolve(_colorNo, MagiaGlyphArt.ColorOf(_kind));
                    bool soft = MagiaRuneColor.HoverSoft;
                    bool exact = MagiaRuneColor.Exact;
                    // soft2 is how far the marked glyph's colour moves toward white in the Lerp
                    // below.
                    float soft2 = MagiaRuneColorRules.ShapeBright(_colorNo, exact,
                        MagiaGlyphRules.HoverBright(_colorNo > 0 ? MagiaRuneColor.MarkBright(_colorNo) : MagiaGlyphRules.BrightFor(_kind), soft));
                    if (_marked) c = UnityEngine.Color.Lerp(c, UnityEngine.Color.white, soft2);
                    // jasność linii: pozostały czas i wskazanie.
                    float rest = _colorNo > 0 ? MagiaRuneColor.RestMul(false) : MagiaGlyphRules.RestMul(false);
                    float mulShape = MagiaRuneColorRules.ShapeLineMul(_colorNo, exact,
                        MagiaGlyphRules.HoverMul(_marked, rest,
                            _colorNo > 0 ? MagiaRuneColor.RestMul(true) : MagiaGlyphRules.RestMul(true), soft));
                    // The fade factor from the remaining lifetime scales the line brightness.
                    _art.SetColor(c, mul * mulShape);
                    _art.SetEmphasis(_marked ? MagiaGlyphRules.HoverWidth(soft) : 1f);
                }
                // Kept for ApplyLight, so the light fades together with the lines.
                _alpha = mul;

                // Every instance calls this static method, but its timer limits the actual work to
                // once per BalanceEvery across all glyphs.
                Rebalance();
                ApplyLight();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaGlyphWorld.Update", e);
            }
        }

        /// <summary>
        /// Runs on every frame after expiry. It hides the glyph and switches off its light, and
        /// leaves the object in place unless this client may delete it.
        /// </summary>
        private void Expired(float left)
        {
            if (_art != null) _art.SetVisible(false);
            _visible = false;
            _wantLight = false;
            ApplyLight();
            // kasuje właściciel ZDO, a po czasie łaski także autor znaku
            Player p = Player.m_localPlayer;
            bool mine = p != null && p.GetPlayerID() == _owner;
            // The ZDO owner deletes at once; the author deletes only after the grace period, for
            // example at left = −12 s. Other clients keep the glyph hidden.
            if (_nv.IsOwner() || (mine && left < -ExpiredGraceSeconds))
            {
                _gone = true;
                MagiaOwn.Destroy(gameObject);
            }
        }

        // =====================================================================
        // ŚWIATŁO: najbliższe przy kamerze, HARD CAP
        // =====================================================================

        // Najwyżej 6 świateł — znaki widoczne najbliżej kamery.
        private static float s_balanceAt;
        /// <summary>
        /// Clears every light request and then picks, up to six times, the nearest glyph that is
        /// visible and not yet chosen. This yields the six nearest glyphs, or fewer. With no
        /// camera, all requests stay cleared.
        /// </summary>
        private static void Rebalance()
        {
            if (Time.time < s_balanceAt) return;
            s_balanceAt = Time.time + BalanceEvery;

            Camera cam = Camera.main;
            for (int i = 0; i < All.Count; i++) All[i]._wantLight = false;
            if (cam == null) return;
            Vector3 d = cam.transform.position;
            for (int slot = 0; slot < 6; slot++)
            {
                MagiaGlyphWorld best = null;
                float bestD = float.MaxValue;
                for (int i = 0; i < All.Count; i++)
                {
                    MagiaGlyphWorld g = All[i];
                    // _visible comes from each glyph's last Update; skipping glyphs already chosen
                    // makes each slot take the next nearest.
                    if (!g._visible || g._wantLight) continue;
                    float dd = (g.transform.position - d).sqrMagnitude;
                    if (dd < bestD) { bestD = dd; best = g; }
                }
                if (best == null) break;
                best._wantLight = true;
            }
        }

        private void ApplyLight()
        {
            // A marked, visible glyph gets a light even outside the six slots, so at most one
            // extra light can be on.
            if (!_wantLight && !(_marked && _visible))
            {
                if (_light != null && _light.enabled) _light.enabled = false;
                return;
            }
            if (_light == null)
            {
                // Created once, on first need. It sits 0.1 + 0.2·size metres off the surface along
                // the glyph's back, which is 0.3 m for size 1.
                GameObject go = new GameObject("Blask");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 0f, -(0.1f + 0.2f * _size));
                _light = MagiaGraphics.Track(go.AddComponent<Light>());
                _light.type = LightType.Point;
                _light.shadows = LightShadows.None;
                // The range scales with size, clamped to 1.5..6 m: size 1 gives 2.5 m and size 3
                // gives 6 m.
                _light.range = Mathf.Clamp(_size * 2.5f, 1.5f, 6f);
                // The colour is fixed when the light is created.
                _light.color = MagiaRuneColor.Resolve(_colorNo, MagiaGlyphArt.ColorOf(_kind));
            }
            _light.enabled = true;
            float rest = _colorNo > 0 ? MagiaRuneColor.LightMul(false) : 0.72f;
            float restHover = _colorNo > 0 ? MagiaRuneColor.LightMul(true) : MagiaGlyphRules.LightFor(_kind);
            // The intensity is 0.6 times the current fade times the hover factor.
            _light.intensity = 0.6f * _alpha
                * MagiaGlyphRules.HoverMul(_marked, rest, restHover, MagiaRuneColor.HoverSoft);
        }

        // =====================================================================
        // CELOWANIE I UMIESZCZENIE
        // =====================================================================

        /// <summary>Podłoże: tak jak koło z runami, plus statyczne bryły — znak można narysować
        /// także na ścianie, nie tylko na podłodze.</summary>
        private static readonly string[] s_aimLayers =
            { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle" };

        /// <summary>
        /// Casts a 20 m ray from the camera against the aim layers, or against all layers when none
        /// of those names exist. The camera's forward, flattened, orients floor and ceiling glyphs,
        /// and Vector3.forward replaces it when looking straight up or down.
        /// </summary>
        internal static bool TryAim(GlyphKind kind, out Vector3 pos, out Quaternion rot, float size = 0f)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null) return false;
            int mask = LayerMask.GetMask(s_aimLayers);
            if (mask == 0) mask = ~0;
            RaycastHit hit;
            if (!Physics.Raycast(cam.position, cam.forward, out hit, 20f, mask, QueryTriggerInteraction.Ignore))
                return false;
            Vector3 camForward = cam.forward;
            camForward.y = 0f;
            camForward = camForward.sqrMagnitude < 0.0001f ? Vector3.forward : camForward.normalized;
            AimPose(kind, hit.point, hit.normal, camForward, out pos, out rot);
            // §4.11.6: pentagram unosi się nad nierównym podłożem.
            if (kind == GlyphKind.Pentagram && size > 0f)
                pos = hit.point + hit.normal.normalized * PentagramClear(hit.point, hit.normal.normalized,
                    rot, size, mask);
            return true;
        }

        // Próbki wysokości podłoża pod pentagramem: środek i dwa pierścienie po 8 punktów.
        private static readonly List<float> s_bumps = new List<float>(24);
        /// <summary>
        /// Probes the surface below the pentagram's footprint and passes the signed heights to
        /// PentagramClearLift. The list is static and reused, so the method is not reentrant.
        /// </summary>
        private static float PentagramClear(Vector3 point, Vector3 n, Quaternion rot, float size, int mask)
        {
            s_bumps.Clear();
            try
            {
                Vector3 r = rot * Vector3.right, u = rot * Vector3.up;
                float pentR = size * PreviewAlpha;
                for (int ring = 0; ring <= 2; ring++)
                    for (int a = ring == 0 ? 1 : 8, j = 0; j < a; j++)
                    {
                        // Ring 0 takes a single sample at the centre; rings 1 and 2 take eight
                        // samples each at half and full radius. For size 2 the radius is 1.1 m, so
                        // the rings lie at 0.55 m and 1.1 m: at most 17 rays.
                        float ang = j * Mathf.PI * 2f / 8f, rr = pentR * ring * 0.5f;
                        RaycastHit hit;
                        // Each ray starts 1.5 m out along the normal and travels 3 m back, so
                        // bumps within ±1.5 m are found; the dot product gives height above the
                        // hit point.
                        if (Physics.Raycast(point + r * (Mathf.Cos(ang) * rr) + u * (Mathf.Sin(ang) * rr) + n * 1.5f,
                            -n, out hit, 3f, mask, QueryTriggerInteraction.Ignore))
                            s_bumps.Add(Vector3.Dot(hit.point - point, n));
                    }
            }
            catch (Exception e) { MagiaLog.Site("MagiaGlyphWorld.PentagramClear", e); }
            // Rays that miss add nothing, so the list can hold fewer than 17 values, or none.
            return MagiaGlyphRules.PentagramClearLift(s_bumps);
        }

        /// <summary>Pozycja i obrót znaku na trafionej powierzchni. Na podłodze i suficie góra znaku
        /// wskazuje kierunek patrzenia, na ścianie i zboczu — pion.</summary>
        internal static void AimPose(GlyphKind kind, Vector3 point, Vector3 normal, Vector3 flatForward,
            out Vector3 pos, out Quaternion rot)
        {
            // Derives the rotation from LookRotation(−n), so the glyph's back faces out of the
            // surface.
            Vector3 n = normal.normalized;
            // uniesienie nad powierzchnię w metrach, zależne od rodzaju znaku.
            pos = point + n * MagiaGlyphRules.Lift(kind);
            // On surfaces with |n.y| above 0.9 the glyph's top follows the flattened look
            // direction, reversed on ceilings; walls and slopes use world up.
            Vector3 up = Mathf.Abs(n.y) > 0.9f ? (n.y > 0f ? flatForward : -flatForward) : Vector3.up;
            rot = Quaternion.LookRotation(-n, up);
        }

        /// <summary>Test ułożenia znaku na ścianie, podłodze, suficie i zboczu (§4.11.3).</summary>
        internal static bool PoseSmoke()
        {
            // The expected positions assume a Lift of 0.1 m for pentagrams and 0.03 m for circles.
            // The four cases are a wall, a floor, a ceiling and a 45° slope.
            Vector3 pos;
            Quaternion rot;
            Vector3 flatForward = Vector3.forward;
            AimPose(GlyphKind.Pentagram, new Vector3(5f, 2f, 3f), Vector3.right, flatForward, out pos, out rot);
            bool hScene = Vector3.Distance(pos, new Vector3(5.1f, 2f, 3f)) < 1e-4f &&
                          Vector3.Dot(rot * Vector3.back, Vector3.right) > 0.999f &&
                          Vector3.Dot(rot * Vector3.up, Vector3.up) > 0.999f;

            AimPose(GlyphKind.Circle, Vector3.zero, Vector3.up, flatForward, out pos, out rot);
            bool vCircle = Vector3.Distance(pos, Vector3.up * 0.03f) < 1e-4f &&
                           Vector3.Dot(rot * Vector3.up, flatForward) > 0.999f &&
                           Vector3.Dot(rot * Vector3.right, Vector3.right) > 0.999f;

            AimPose(GlyphKind.Pentagram, new Vector3(0f, 4f, 0f), Vector3.down, flatForward, out pos, out rot);
            bool bottom = Vector3.Distance(pos, new Vector3(0f, 3.9f, 0f)) < 1e-4f &&
                          Vector3.Dot(rot * Vector3.back, Vector3.down) > 0.999f &&
                          Vector3.Dot(rot * Vector3.right, Vector3.right) > 0.999f;

            Vector3 slope = new Vector3(0.7071f, 0.7071f, 0f);
            AimPose(GlyphKind.Square, Vector3.zero, slope, flatForward, out pos, out rot);
            bool square = Vector3.Dot(rot * Vector3.up, Vector3.up) > 0.5f &&
                          Vector3.Dot(rot * Vector3.back, slope) > 0.999f;
            return hScene && vCircle && bottom && square;
        }

        /// <summary>Kładzie znak przed graczem.</summary>
        internal static bool TryPlace(Player p, GlyphKind kind, List<float[]> inner, float size, float roll, float aspect = 1f)
        {
            // Order matters: the aim is checked, the limits are checked, older glyphs are evicted,
            // the glyph is spawned, and only then are the ZDO fields written. Any failure before
            // the spawn leaves the world unchanged.
            if (s_prefab == null || p == null) return false;
            // Fails while the clock is not yet available, because the birth time is also the base
            // for the expiry.
            long born = (long)CircleLifetime.NowMs();
            if (born <= 0L) return false;
            Vector3 pos; Quaternion rot;
            if (!TryAim(kind, out pos, out rot, size)) return false;
            long gy = p.GetPlayerID();
            byte[] packed = MagiaGlyphData.Pack(kind == GlyphKind.Pentagram ? null : inner,
                MagiaGlyphRules.PointBudget);
            // The point count is taken from the packed bytes, so it matches what is actually
            // stored.
            int points = packed.Length == 0 ? 0 : MagiaGlyphData.CountPoints(packed);

            // LIMIT: najwyżej 10 stałych znaków i budżet punktów; najstarsze nietrzymane znaki ustępują.
            List<MagiaGlyphWorld> own = OwnList(gy);
            // Only permanent glyphs count toward MayAdd; the message hardcodes the number 10.
            int perms = 0;
            for (int i = 0; i < own.Count; i++) if (own[i].IsPermanent) perms++;
            if (!MagiaGlyphRules.MayAdd(kind, perms))
            { p.Message(MessageHud.MessageType.Center, "Masz już " + 10 + " stałych znaków.", 0, null, false); return false; }
            long[] ages = new long[own.Count];
            bool[] kept = new bool[own.Count];
            int[] pts = new int[own.Count];
            for (int i = 0; i < own.Count; i++)
            { ages[i] = own[i]._born; kept[i] = own[i].IsPermanent || (own[i]._nv != null && own[i]._nv.IsValid() && MagiaStarCircle.Kept(own[i]._nv.GetZDO())); pts[i] = own[i]._points; }
            bool[] evictMask;
            if (!MagiaGlyphRules.PlanEvict(ages, kept, pts, points, MagiaGlyphRules.PointBudget, out evictMask))
            { p.Message(MessageHud.MessageType.Center, "Brak miejsca na rysunki: zdejmij któryś znak.", 0, null, false); return false; }
            // Evicted glyphs are flagged _gone at once, so their Update and the limit scans ignore
            // them before destruction completes.
            for (int i = 0; i < evictMask.Length; i++)
                if (evictMask[i]) { own[i]._gone = true; MagiaOwn.Destroy(own[i].gameObject); }

            GameObject go = UnityEngine.Object.Instantiate(s_prefab, pos, rot);
            ZNetView nv = go.GetComponent<ZNetView>();
            // A spawned object without a valid ZNetView is destroyed, and nothing is written.
            if (nv == null || !nv.IsValid()) { UnityEngine.Object.Destroy(go); return false; }
            ZDO z = nv.GetZDO();
            z.Set(ZKind, (int)kind);
            z.Set(ZData, packed);
            z.Set(ZPoints, points);
            z.Set(ZSize, size);
            z.Set(ZRoll, roll);
            // The aspect is written only for a square noticeably wider than 1; Read defaults a
            // missing value to 1.
            if (kind == GlyphKind.Square && aspect > 1.0001f) z.Set(ZAspect, aspect);
            z.Set(ZBorn, born);
            float sec = MagiaGlyphRules.Seconds(kind);
            // The expiry is the birth time plus the kind's lifetime, for example born + 120000 for
            // 120 s; a lifetime of zero or less stores 0, meaning permanent.
            z.Set(ZUntil, sec > 0f ? born + (long)(sec * 1000f) : 0L);
            z.Set(ZOwner, gy);
            MagiaRuneColor.Stamp(z, ZColor, MagiaRuneColor.LocalNo);   // §4.11.11

            // §4.11.10: pentagram zgłasza się do Odyna od razu po położeniu.
            if (kind == GlyphKind.Pentagram) MagiaOdynSite.OnPlaced(p, z, pos);
            return true;
        }

        /// <summary>Żywe znaki tego gracza, które liczą się do limitu.</summary>
        private static List<MagiaGlyphWorld> OwnList(long me)
        {
            // Lists ready, not-removed glyphs of this player, leaving out any glyph currently held
            // by the star ritual or by Odin.
            List<MagiaGlyphWorld> list = new List<MagiaGlyphWorld>();
            for (int i = 0; i < All.Count; i++)
            {
                MagiaGlyphWorld g = All[i];
                if (!g._ready || g._gone || g._owner != me) continue;
                if (MagiaStarRitual.Holds(g._nv.GetZDO())) continue;   // trzymane przez rytuał nie liczą się w limicie
                if (MagiaOdynSite.Held(g._nv.GetZDO(), (long)CircleLifetime.NowMs())) continue;   // §4.11.10: trzymane przez Odyna nie liczą się w limicie
                list.Add(g);
            }
            return list;
        }
        /// <summary>
        /// Only stores the preview settings; UpdatePreview does the aiming and rebuilds the art
        /// only when these settings change.
        /// </summary>
        internal static void SetPreview(GlyphKind kind, List<float[]> inner, float size, float roll, float aspect = 1f)
        {
            s_preAspect = aspect;
            s_preKind = kind;
            s_preInner = kind == GlyphKind.Pentagram ? null : inner;
            s_preSize = size;
            s_preRoll = roll;
            s_preOn = true;
        }

        internal static void HidePreview()
        {
            // Hides the art without destroying it, so a later preview can reuse it.
            s_preOn = false;
            if (s_pre != null && s_pre.Alive) s_pre.SetVisible(false);
        }

        internal static void UpdatePreview()
        {
            if (!s_preOn) return;
            Vector3 pos; Quaternion rot;
            if (!TryAim(s_preKind, out pos, out rot, s_preSize))
            { if (s_pre != null && s_pre.Alive) s_pre.SetVisible(false); return; }

            // A new or dead art object gets key int.MinValue, which forces a build below.
            if (s_pre == null || !s_pre.Alive) { s_pre = new MagiaGlyphArt("ZnakPodglad", null); s_preKey = int.MinValue; }
            // The inner drawing enters the key through the list's identity hash, so passing a new
            // list triggers a rebuild but editing the same list in place does not.
            int key = (int)s_preKind * 100003 + Mathf.RoundToInt(s_preSize * 1000f) * 7 +
                      Mathf.RoundToInt(s_preRoll) * 131 + Mathf.RoundToInt(s_preAspect * 100f) * 17 +
                      (s_preInner != null ? s_preInner.GetHashCode() : 0);
            if (key != s_preKey)
            { s_preKey = key; s_pre.Build(s_preKind, s_preInner, s_preSize, s_preRoll, false, s_preAspect); }
            // The preview always uses the local player's rune colour at PreviewAlpha.
            s_pre.SetColor(MagiaRuneColor.Resolve(MagiaRuneColor.LocalNo, MagiaGlyphArt.ColorOf(s_preKind)), PreviewAlpha);
            s_pre.Root.SetPositionAndRotation(pos, rot);
            s_pre.SetVisible(true);
        }

        // Stan podglądu.
        private static float s_preAspect = 1f;
        private static MagiaGlyphArt s_pre;
        private static GlyphKind s_preKind;
        private static List<float[]> s_preInner;
        private static float s_preSize, s_preRoll;
        private static int s_preKey;
        private static bool s_preOn;

        /// <summary>
        /// Rejects centres beyond 12 m or closer than 0.05 m. The cone half-angle is the larger of
        /// 3.5° and atan(0.6·size/d); for size 1 at 5 m that is atan(0.12) ≈ 6.84°. The ratio is
        /// the angle over that limit.
        /// </summary>
        internal static bool AimOk(Vector3 camPos, Vector3 camForward, Vector3 center, float size, out float ratio)
        {
            ratio = 1f;
            Vector3 to = center - camPos;
            float d = to.magnitude;
            if (d > 12f || d < 0.05f) return false;       // zbyt daleko albo z nosa
            float angle = Vector3.Angle(camForward, to);
            float maxAngle = Mathf.Max(3.5f, Mathf.Atan2(size * 0.6f, d) * Mathf.Rad2Deg);
            if (angle > maxAngle) return false;
            ratio = angle / maxAngle;                     // 0 = w sam środek
            return true;
        }

        /// <summary>Najbliższy WŁASNY znak, na który ktoś patrzy.</summary>
        private static MagiaGlyphWorld AimedOwn()
        {
            // Picks the glyph with the smallest aim ratio rather than the shortest distance. Only
            // the local player's glyphs qualify, and glyphs with owner 0 are skipped.
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            Player p = Player.m_localPlayer;
            if (cam == null || p == null) return null;
            long me = p.GetPlayerID();
            MagiaGlyphWorld best = null;
            float bestRatio = float.MaxValue;
            for (int i = 0; i < All.Count; i++)
            {
                MagiaGlyphWorld g = All[i];
                if (!g._ready || g._gone || g._owner == 0L || g._owner != me) continue;
                float ratio;
                if (!AimOk(cam.position, cam.forward, g.transform.position, g._size, out ratio)) continue;
                if (ratio < bestRatio) { bestRatio = ratio; best = g; }
            }
            return best;
        }

        private static MagiaGlyphWorld s_marked;
        private static int s_markFrame = -10;
        private const string HintId = "Znak.zdejmij";
        private static bool s_hintOn;

        internal static void TickRemove()
        {
            try
            {
                // Called every frame; the mark is reassigned and its frame stamped on every call,
                // even when nothing is aimed at.
                bool held = Input.GetMouseButton(1);

                // wskazany własny znak jest zaznaczony i dostaje podpowiedź prawego przycisku.
                MagiaGlyphWorld g = AimedOwn();
                s_marked = g;
                s_markFrame = Time.frameCount;
                // The hint appears only while a glyph is aimed at and the right button is up;
                // otherwise it is cleared.
                if (g != null && !held)
                { MagiaHintHud.Set(HintId, "<color=#E8D2A0>przytrzymaj prawy przycisk: zdejmij znak</color>", 40f); MagiaHintHud.Tick(); s_hintOn = true; }
                else DropHint();

                if (MagiaDispelHold.Ready("Znak", g != null ? g.GetInstanceID() : 0, g != null, held) && g != null && !g._gone)
                {
                    // §4.11.10: znak trzymany przez rytuał nie da się zdjąć
                    if (MagiaStarRitual.Holds(g._nv.GetZDO())) return;
                    g._gone = true;
                    MagiaOwn.Destroy(g.gameObject);
                    DropMark();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaGlyphWorld.TickRemove", e); }
        }

        /// <summary>
        /// Clears the HUD hint only when this code showed it, avoiding repeated Clear calls.
        /// </summary>
        private static void DropHint()
        {
            if (!s_hintOn) return;
            s_hintOn = false;
            MagiaHintHud.Clear(HintId);
        }

        private static void DropMark() { s_marked = null; DropHint(); }
        internal static void ClearMark() { s_marked = null; DropHint(); }

        /// <summary>Test "Celowanie Nie Chwyta Czego Popadnie" — bez świata, na samej geometrii.
        /// Mierzy każdy warunek OSOBNO, żeby nie zamienić "nie leci daleko" na "nie widać".</summary>
        internal static bool MarkSmoke()
        {
            // Trace for the off-centre case (0.3, 0, 5): the angle is about 3.43° against a limit
            // of 6.84°, giving a ratio near 0.5. (5, 0, 5) lies 45° off, and z = 13 is beyond 12
            // m. The test also requires no mark and no hint at call time.
            float ratio;
            Vector3 pos = Vector3.zero, fwd = Vector3.forward;
            bool centralny = AimOk(pos, fwd, new Vector3(0f, 0f, 5f), 1f, out ratio) && ratio < 0.01f;
            bool bok = AimOk(pos, fwd, new Vector3(5f, 0f, 5f), 1f, out ratio);
            bool tyl = AimOk(pos, fwd, new Vector3(0f, 0f, 13f), 1f, out ratio);
            if (!AimOk(pos, fwd, new Vector3(0.3f, 0f, 5f), 1f, out ratio)) return false;
            if (ratio <= 0f || ratio >= 1f) return false;
            return centralny && !bok && !tyl && s_marked == null && !s_hintOn;
        }

        // ---- wygląd ----
        private float _alpha = 1f;
        /// <summary>
        /// Set in Read and passed to the art build; it stays 1 except for squares.
        /// </summary>
        private float _aspect = 1f;
    }
}
