/*
 * Draws a growing meditation effect around sitting players and shares each player's meditation
 * level with other clients. Every frame, Update turns the local player's seated time into a
 * quantized level (LocalQ) and writes it into that player's ZDO under ZdoKey. About once a second,
 * Scan reads that value for every player within range and creates or retargets a Vis for each one,
 * kept in the static s_vis. Each Vis builds its child objects lazily, animates them in Tick from
 * smoothed values, and lifts the player's "Visual" child in LateUpdate. A Vis whose Tick returns
 * false is disposed, which restores the model and destroys its objects and materials; the quad
 * mesh and textures are cached statically and shared by every Vis.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal sealed class MagiaMeditationFx : MonoBehaviour
    {
        /// <summary>
        /// Hashed key for the quantized level in a player's ZDO. Only the owning client writes it
        /// (WriteLocal); every client reads it for other players (ReadQ).
        /// </summary>
        internal static readonly int ZdoKey = "mr_med".GetStableHashCode();

        // 0.40.468: jasność pentagramu pod medytującym (klient).
        internal static ConfigEntry<float> PentagramCfg;

        /// <summary>
        /// Until this runs, On is false and PentagramBright falls back to 0.5, so no visuals are
        /// built.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Turning this entry off makes the next Update dispose every Vis, which restores
            // lifted models.
            OnCfg = cfg.Bind("8 - Mapa kregow (lokalne)", "MedytacjaWygladV1", true,
                new ConfigDescription(
                    "0.40.300: wygląd medytacji (tylko wygląd, nie zmienia liczb przepływu): siedzący z Księgą w ręce unosi się nad ziemią, ma pentagram, pierścień, poświatę, iskry (do 120), do 8 run krążących i małe światło (do 6 m), a Księga zmienia znaki na okładce i świeci; wszystko rośnie z poziomem medytacji od startu do szczytu i gaśnie po przerwaniu. Inni gracze to widzą (jedna mała liczba w danych gracza). Domyślnie włączony; wyłączony = wygląd jak dotąd.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = false }));
            // AcceptableValueRange keeps the value within 0..1 before PentagramBright maps it.
            PentagramCfg = cfg.Bind("8 - Mapa kregow (lokalne)", "MedytacjaPentagramJasnoscV1", 0.5f,
                new ConfigDescription(
                    "0.40.468: jasność pentagramu pod medytującym (tylko wygląd, lokalnie): 1 = jak dawniej, 0,5 = o połowę ciemniejszy (domyślnie), 0 = bez pentagramu. Górny krąg nad głową zmienia się z postępem odliczania i pozostałego czasu efektu.",
                    new AcceptableValueRange<float>(0f, 1f),
                    new ConfigurationManagerAttributes { IsAdminOnly = false }));
        }

        internal static ConfigEntry<bool> OnCfg;
        /// <summary>
        /// False while OnCfg is unbound, so the effect stays off until Bind has run.
        /// </summary>
        internal static bool On { get { return OnCfg != null && OnCfg.Value; } }

        /// <summary>
        /// WriteLocal reads this as the local sitting flag, along with "alive"; in this class it is
        /// only cleared, when the effect is off.
        /// </summary>
        internal static bool LocalActive;
        /// <summary>
        /// The local level, recomputed every frame in WriteLocal; 0 means not meditating. ReadQ and
        /// Tick use it for the local player instead of the networked ZDO value.
        /// </summary>
        internal static int LocalQ;

        /// <summary>
        /// Static, so any component instance sees the same set. Keys can become destroyed Unity
        /// objects, which compare equal to null; Update removes those.
        /// </summary>
        private static readonly Dictionary<Player, Vis> s_vis = new Dictionary<Player, Vis>();
        /// <summary>
        /// Reused buffer of keys to remove, because s_vis cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Player> s_gone = new List<Player>();
        /// <summary>
        /// Reused per Scan: the players that qualified in this pass. Any Vis whose key is absent
        /// gets Target 0 and fades out.
        /// </summary>
        private static readonly HashSet<Player> s_seen = new HashSet<Player>();

        private static Mesh s_quad;
        private static Texture2D s_glow;
        private static Texture2D s_ring;

        /// <summary>
        /// Time of the next Scan. It starts at 0, so the first Update scans at once.
        /// </summary>
        private float _scanAt;
        /// <summary>
        /// Time of the last ZDO write, passed to ShouldWrite. It starts at -10 so it predates any
        /// Time.time value.
        /// </summary>
        private float _wroteAt = -10f;
        /// <summary>
        /// Last level actually written to the ZDO; it changes only after a successful write.
        /// </summary>
        private int _shown;

        // Runy krążące wokół medytującego, zawsze w tej kolejności.
        private static readonly MagiaRuneId[] s_orbit = new[]
        {
            MagiaRuneId.Ansuz, MagiaRuneId.Kenaz, MagiaRuneId.Tiwaz, MagiaRuneId.Berkano,
            MagiaRuneId.Jeran, MagiaRuneId.Fehu, MagiaRuneId.Isaz, MagiaRuneId.Thurisaz
        };

        /// <summary>
        /// Default tint for new materials, sparks, light and book glow; Tick replaces it with the
        /// stage colour.
        /// </summary>
        internal static readonly Color Cyan = new Color(0.35f, 0.9f, 1f, 1f);
        private static readonly Color RingGold = new Color(1f, 0.86f, 0.45f, 1f);

        /// <summary>
        /// Returns the smoothed N only when a Vis exists with a nonzero Target and Pres of at least
        /// 0.05. Otherwise it returns 0 with present false, so the book glow disappears as soon as
        /// Target drops, even while the rest of the effect is still fading.
        /// </summary>
        internal static float BookN(Player p, out bool present)
        {
            present = false;
            Vis v;
            if (p == null || !On || !s_vis.TryGetValue(p, out v) || v.Target == 0 || v.Pres < 0.05f)
            {
                return 0f;
            }
            present = true;
            return v.N;
        }

        // Blask na Księdze w ręce medytującego; znika po przerwaniu medytacji.
        internal static void UpdateBookGlow(Transform root, ref Transform glow,
            ref Material mat, Player owner)
        {
            try
            {
                bool present;
                float n = BookN(owner, out present);
                if (!present)
                {
                    if (glow != null && glow.gameObject.activeSelf)
                    {
                        glow.gameObject.SetActive(false);
                    }
                    return;
                }
                if (glow == null)
                {
                    mat = NewMat(Glow(), "MR_MedKsiegaBlask");
                    if (mat == null)
                    {
                        return;
                    }
                    GameObject go = new GameObject("MedBlask");
                    go.transform.SetParent(root, false);
                    go.AddComponent<MeshFilter>().sharedMesh = Quad();
                    MeshRenderer r = go.AddComponent<MeshRenderer>();
                    r.sharedMaterial = mat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    glow = go.transform;
                }
                if (!glow.gameObject.activeSelf)
                {
                    glow.gameObject.SetActive(true);
                }
                // Blask zawsze zwrócony do kamery.
                Camera cam = Camera.main;
                // Offset, scale and rotation are applied again on every call. The world rotation
                // copies the camera's, so it overrides root's orientation.
                glow.localPosition = new Vector3(0f, 0f, -0.04f);
                glow.localScale = Vector3.one * 2.6f;
                if (cam != null)
                {
                    glow.rotation = cam.transform.rotation;
                }
                // Alpha comes from BookGlow(n, Time.time); SetTint clamps it to 0..1.
                SetTint(mat, Cyan, MeditationFxRules.BookGlow(n, Time.time));
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaMeditationFx.UpdateBookGlow", e);
            }
        }

        /// <summary>
        /// Frees only the material. The glow GameObject is a child of the caller's root and goes
        /// away with it.
        /// </summary>
        internal static void DestroyBookGlow(Material mat)
        {
            if (mat != null)
            {
                UnityEngine.Object.Destroy(mat);
            }
        }

        /// <summary>
        /// Order per frame: publish the local level, scan if due, tick every Vis, then dispose the
        /// ones that ended.
        /// </summary>
        private void Update()
        {
            if (!On)
            {
                // When disabled, this runs every frame, but only does work while visuals remain.
                if (s_vis.Count > 0)
                {
                    ClearAll();
                }
                LocalActive = false;
                return;
            }
            float now = Time.time;
            Player lp = Player.m_localPlayer;
            WriteLocal(lp, now);
            // The local player has a positive level but no Vis yet, so scan now instead of waiting
            // up to a second.
            if (lp != null && LocalQ > 0 && !s_vis.ContainsKey(lp))
            {
                _scanAt = now;
            }
            if (now >= _scanAt)
            {
                _scanAt = now + 1f;
                Scan(lp);
            }
            if (s_vis.Count == 0)
            {
                return;
            }
            float dt = Time.deltaTime;
            s_gone.Clear();
            // A key is dropped when its player is destroyed or when Tick reports failure, no root,
            // or a finished fade-out.
            foreach (KeyValuePair<Player, Vis> kv in s_vis)
            {
                if (kv.Key == null)
                {
                    s_gone.Add(kv.Key);
                    continue;
                }
                if (!kv.Value.Tick(kv.Key, lp, dt, now))
                {
                    s_gone.Add(kv.Key);
                }
            }
            // Dispose before Remove, so the model position is restored and the objects and
            // materials are destroyed before the entry is lost.
            for (int i = 0; i < s_gone.Count; i++)
            {
                Vis v;
                if (s_vis.TryGetValue(s_gone[i], out v))
                {
                    v.Dispose();
                    s_vis.Remove(s_gone[i]);
                }
            }
        }

        /// <summary>
        /// Runs after Update, so each Late call sets the Visual child's lifted position from Pres
        /// and N computed in this frame's Tick.
        /// </summary>
        private void LateUpdate()
        {
            foreach (KeyValuePair<Player, Vis> kv in s_vis)
            {
                if (kv.Key != null)
                {
                    kv.Value.Late(kv.Key, Time.time);
                }
            }
        }

        /// <summary>
        /// Restores lifted models and frees per-player objects when this component goes away.
        /// </summary>
        private void OnDestroy()
        {
            ClearAll();
        }

        private static void ClearAll()
        {
            foreach (KeyValuePair<Player, Vis> kv in s_vis)
            {
                kv.Value.Dispose();
            }
            s_vis.Clear();
        }

        /// <summary>
        /// LocalQ is updated even without a local player, so it reads 0 after death or when
        /// LocalActive is false. The stage length falls back to 40 s when the config entry is
        /// missing.
        /// </summary>
        private void WriteLocal(Player lp, float now)
        {
            bool sitting = LocalActive && lp != null && !lp.IsDead();
            // 0.43.58: start efektu od tej samej ceny co FAZA I pobierania.
            float sit = MagiaEnergy.MedSitSeconds;
            float stage = MagiaEnergy.MedStageSecCfg != null ? MagiaEnergy.MedStageSecCfg.Value : 40f;
            int q = MeditationStageRules.QuantFromSit(sit, sitting, stage);
            LocalQ = q;
            if (lp == null)
            {
                return;
            }
            // ShouldWrite gets the last written level, the new one, and both times, and decides
            // whether this frame writes to the network.
            if (!MeditationFxRules.ShouldWrite(_shown, q, now, _wroteAt))
            {
                return;
            }
            try
            {
                ZNetView nv = lp.GetComponent<ZNetView>();
                // Only the owner's client writes. If the view is invalid or not owned, nothing is
                // stored, and _shown and _wroteAt stay unchanged, so the write is tried again next
                // frame.
                ZDO z = nv != null && nv.IsValid() && nv.IsOwner() ? nv.GetZDO() : null;
                if (z == null)
                {
                    return;
                }
                z.Set(ZdoKey, q);
                _shown = q;
                _wroteAt = now;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaMeditationFx.WriteLocal", e);
            }
        }

        /// <summary>
        /// The local player uses LocalQ directly, which avoids waiting for its own ZDO round-trip.
        /// For other players, a missing ZDO or an exception yields 0, which Scan and Tick treat as
        /// not meditating.
        /// </summary>
        private static int ReadQ(Player p, Player lp)
        {
            if (p == lp)
            {
                return LocalQ;
            }
            try
            {
                ZNetView nv = p.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                return z == null ? 0 : MeditationFxRules.Clamp(z.GetInt(ZdoKey));
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaMeditationFx.ReadQ", e);
                return 0;
            }
        }

        /// <summary>
        /// Also adds MagiaEnergyMeditation to this GameObject when MedOn is set and the component
        /// is missing.
        /// </summary>
        private void Scan(Player lp)
        {
            try
            {
                if (MagiaEnergy.MedOn && GetComponent<MagiaEnergyMeditation>() == null)
                {
                    gameObject.AddComponent<MagiaEnergyMeditation>();
                }
                Camera cam = Camera.main;
                // Range is measured from the camera. Without a camera it falls back to the local
                // player, then to the world origin.
                Vector3 origin = cam != null ? cam.transform.position
                    : (lp != null ? lp.transform.position : Vector3.zero);
                s_seen.Clear();
                List<Player> all = Player.GetAllPlayers();
                for (int i = 0; i < all.Count; i++)
                {
                    Player p = all[i];
                    if (p == null || p.IsDead())
                    {
                        continue;
                    }
                    int q = ReadQ(p, lp);
                    float d = Vector3.Distance(origin, p.transform.position);
                    // Remote players must also be sitting. The local player is exempt because
                    // LocalQ is already computed from LocalActive.
                    if (q <= 0 || !MeditationFxRules.InRange(d)
                        || (p != lp && !p.IsSitting()))
                    {
                        continue;
                    }
                    Vis v;
                    // An existing Vis is reused, so a player who keeps meditating keeps their
                    // smoothed state; only Target is refreshed.
                    if (!s_vis.TryGetValue(p, out v))
                    {
                        v = new Vis();
                        s_vis[p] = v;
                    }
                    v.Target = q;
                    s_seen.Add(p);
                }
                // Players not seen in this pass are faded out through Target 0 rather than
                // removed, so the effect dims instead of vanishing.
                foreach (KeyValuePair<Player, Vis> kv in s_vis)
                {
                    if (!s_seen.Contains(kv.Key))
                    {
                        kv.Value.Target = 0;
                    }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaMeditationFx.Scan", e);
            }
        }

        // 0.40.468: skala rozjaśnienia pentagramu (konfiguracja, lokalnie).
        internal static float PentagramBright
        {
            // The config value, or 0.5 before Bind, is mapped by
            // MeditationFxRules.PentagramBright.
            get { return MeditationFxRules.PentagramBright(PentagramCfg != null ? PentagramCfg.Value : 0.5f); }
        }

        // Quad 1×1 w płaszczyźnie XY ze standardowym UV, dwustronny —
        // skalowany per efekt.
        internal static Mesh Quad()
        {
            // Built once and shared by every quad renderer in this class, so callers must not
            // change or destroy it.
            if (s_quad != null)
            {
                return s_quad;
            }
            Mesh m = new Mesh();
            m.name = "MR_MedKwadrat";
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // The first two triangles are repeated with reversed winding, so the quad is visible
            // from both sides.
            m.triangles = new[] { 0, 2, 1, 2, 3, 1, 0, 1, 2, 2, 1, 3 };
            m.RecalculateBounds();
            s_quad = m;
            return m;
        }

        // Gładka poświata radialna (dysk), biała — kolor idzie przez material.
        internal static Texture2D Glow()
        {
            // Cached for all callers. It holds white texels with only alpha varying, so each
            // material's tint supplies the colour.
            if (s_glow != null)
            {
                return s_glow;
            }
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.name = "MR_MedPoswiata";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Texel centres are mapped to -1..1, so r is the distance from the centre. It
                    // reaches 1 at the edge midpoints and about 1.41 in the corners.
                    float nx = (x + 0.5f) / 64f * 2f - 1f;
                    float ny = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float v = Mathf.Clamp01(1f - r);
                    // Smoothstep of 1-r. For example, r=0.5 gives v=0.5, which stays 0.5 (alpha
                    // 127); r at or beyond 1 gives alpha 0, so corners are clear.
                    v = v * v * (3f - 2f * v);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(v * 255f));
                }
            }
            t.SetPixels32(px);
            // No mipmaps, and the pixel copy is released after upload, so the texture cannot be
            // read back from script.
            t.Apply(false, true);
            s_glow = t;
            return t;
        }

        // Pierścień: cienki krąg zewnętrzny z delikatną poświatą
        // + przerywane znaki wewnątrz.
        internal static Texture2D Ring()
        {
            if (s_ring != null)
            {
                return s_ring;
            }
            // Unlike Glow, this one has mipmaps and trilinear filtering. Apply(true, true) builds
            // the mips before dropping the readable copy.
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            t.name = "MR_MedPierscien";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float nx = (x + 0.5f) / 128f * 2f - 1f;
                    float ny = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // Sharp line centred at r=0.86, falling to 0 within 0.045. For example, r=0.88
                    // gives 1-0.02/0.045, about 0.56.
                    float outer = Mathf.Clamp01(1f - Mathf.Abs(r - 0.86f) / 0.045f);
                    // Wider halo around the same radius, capped at 0.35 so the sharp line stays
                    // brighter.
                    float glow = Mathf.Clamp01(1f - Mathf.Abs(r - 0.86f) / 0.14f) * 0.35f;
                    // Inside the band 0.7<r<0.78, |sin(6θ)| exceeds 0.97 only near its 12 peaks
                    // around the circle, which leaves 12 short marks at alpha 0.8.
                    float inner = r > 0.7f && r < 0.78f
                        && Mathf.Abs(Mathf.Sin(Mathf.Atan2(ny, nx) * 6f)) > 0.97f ? 0.8f : 0f;
                    float v = Mathf.Clamp01(Mathf.Max(outer, Mathf.Max(glow, inner)));
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)(v * 255f));
                }
            }
            t.SetPixels32(px);
            t.Apply(true, true);
            s_ring = t;
            return t;
        }

        /// <summary>
        /// Returns null when no additive shader is available, and every caller checks for that. The
        /// material starts at alpha 0, so a new renderer is invisible until its first SetTint.
        /// </summary>
        internal static Material NewMat(Texture tex, string name)
        {
            Shader sh = MagiaAltarFx.AdditiveShader();
            if (sh == null)
            {
                return null;
            }
            Material m = new Material(sh);
            m.name = name;
            // Queue 3002 is just past the default transparent queue of 3000.
            m.renderQueue = 3002;
            if (tex != null && m.HasProperty("_MainTex"))
            {
                m.mainTexture = tex;
            }
            SetTint(m, Cyan, 0f);
            return m;
        }

        /// <summary>
        /// Handles three shader conventions. _TintColor gets both colour and alpha halved, so alpha
        /// 1 becomes 0.5. Otherwise _Color gets the full values. Emission, when present, is scaled
        /// by 0.35·a. The clamp also absorbs pulses above 1, such as the aura's ×1.12.
        /// </summary>
        internal static void SetTint(Material m, Color c, float alpha)
        {
            if (m == null)
            {
                return;
            }
            float a = Mathf.Clamp01(alpha);
            if (m.HasProperty("_TintColor"))
            {
                // 0.43.36: ciemniejszy tint — pierścień z 0.43.35 nadal
                // oślepiał.
                m.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, a * 0.5f));
            }
            else if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", new Color(c.r, c.g, c.b, a));
            }
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", new Color(c.r, c.g, c.b, 1f) * (0.35f * a));
            }
        }

        /// <summary>
        /// Per-player effect state. Target is the quantized level, where 0 starts a fade-out. N is
        /// the smoothed stage/6. Pres is the smoothed presence from 0 to 1; it scales every size
        /// and alpha, and BookN reads it.
        /// </summary>
        private sealed class Vis
        {
            internal int Target;
            internal float N;
            internal float Pres;

            private GameObject _root;
            private Transform _ground;
            private Transform _ring;
            private Transform _aura;
            private Transform _visual;
            private Material _mGround;
            private Material _mRing;
            private Material _mAura;
            private ParticleSystem _ps;
            private ParticleSystemRenderer _psr;
            private Material _mPs;
            private Light _light;
            /// <summary>
            /// The Visual child's original local position. Late offsets from it, and Dispose
            /// restores it.
            /// </summary>
            private Vector3 _visualBase;
            private bool _visualOk;
            /// <summary>
            /// Set once Build fails. Tick then returns false at once, so Update disposes this Vis
            /// instead of rebuilding every frame.
            /// </summary>
            private bool _failed;
            /// <summary>
            /// _angle (ground spin) is in radians; _ringAngle is used directly as degrees.
            /// </summary>
            private float _angle;
            /// <summary>
            /// Next time a remote player's ZDO level is re-read, at 0.25 s intervals.
            /// </summary>
            private float _nextRead;
            private float _spin;
            private float _ringAngle;
            /// <summary>
            /// Smoothed stage value used to pick the colour. It lags separately from N.
            /// </summary>
            private float _colF;
            private readonly Transform[] _orb = new Transform[8];
            private readonly Material[] _mOrb = new Material[8];
            /// <summary>
            /// Marks an orbit slot whose rune material was attempted, so a slot whose texture is
            /// null is not retried every frame.
            /// </summary>
            private readonly bool[] _orbTried = new bool[8];

            /// <summary>
            /// Called from Tick only when _root is null and Target is positive. If a material is
            /// missing after _root exists, the partly built root stays until Dispose destroys it.
            /// </summary>
            private bool Build(Player p)
            {
                try
                {
                    _root = new GameObject("MR_MedytacjaFx");
                    _root.layer = p.gameObject.layer;
                    _root.transform.SetParent(p.transform, false);
                    _root.transform.localPosition = Vector3.zero;

                    _mGround = NewMat(MagiaGlyphIcon.TextureMed(GlyphKind.Pentagram), "MR_MedZiemia");
                    _mRing = NewMat(Ring(), "MR_MedPierscien");
                    _mAura = NewMat(Glow(), "MR_MedAura");
                    if (_mGround == null || _mRing == null || _mAura == null)
                    {
                        return false;
                    }
                    _ground = MakeQuad("Pentagram", _mGround);
                    // Rotated 90° about X so the XY quad lies flat on the ground; Tick keeps the
                    // 90° while adding spin.
                    _ground.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    _ring = MakeQuad("Pierscien", _mRing);
                    _aura = MakeQuad("Poswiata", _mAura);
                    for (int i = 0; i < 8; i++)
                    {
                        // Orbit quads start with no material and hidden. Tick assigns a rune
                        // material when a slot first comes into use.
                        _orb[i] = MakeQuad("Runa" + i, null);
                        _orb[i].gameObject.SetActive(false);
                    }

                    // Iskry: unoszą się od ziemi w górę, do 120; tempo
                    // ustawiane w Tick.
                    GameObject psGo = new GameObject("Iskry");
                    psGo.layer = _root.layer;
                    psGo.transform.SetParent(_root.transform, false);
                    psGo.transform.localPosition = new Vector3(0f, 0.05f, 0f);
                    _ps = MagiaGraphics.Track(psGo.AddComponent<ParticleSystem>());
                    // Configured while stopped and cleared. Play then starts with a rate of 0, so
                    // no sparks spawn until Tick sets a rate.
                    _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = _ps.main;
                    main.playOnAwake = false;
                    main.loop = true;
                    main.startLifetime = 1.8f;
                    main.startSpeed = 0f;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
                    main.startColor = Cyan;
                    main.maxParticles = 120;
                    main.gravityModifier = 0f;
                    // World space keeps emitted sparks where they spawned when the player moves.
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    ParticleSystem.ShapeModule shape = _ps.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Circle;
                    shape.radius = 0.75f;
                    shape.radiusThickness = 0.3f;
                    // The circle shape is rotated to lie horizontal. With thickness 0.3, sparks
                    // spawn in the outer band of the 0.75 m radius.
                    shape.rotation = new Vector3(-90f, 0f, 0f);
                    ParticleSystem.VelocityOverLifetimeModule vel = _ps.velocityOverLifetime;
                    vel.enabled = true;
                    vel.space = ParticleSystemSimulationSpace.Local;
                    vel.x = new ParticleSystem.MinMaxCurve(0f);
                    vel.z = new ParticleSystem.MinMaxCurve(0f);
                    // Rising at 0.65 m/s for 1.8 s lifetime, a spark climbs about 1.17 m.
                    vel.y = new ParticleSystem.MinMaxCurve(0.65f);
                    ParticleSystem.ColorOverLifetimeModule col = _ps.colorOverLifetime;
                    col.enabled = true;
                    Gradient g = new Gradient();
                    g.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
                    col.color = g;
                    _mPs = NewMat(Glow(), "MR_MedIskry");
                    _psr = psGo.GetComponent<ParticleSystemRenderer>();
                    if (_psr != null)
                    {
                        _psr.sharedMaterial = _mPs;
                        _psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        _psr.receiveShadows = false;
                    }
                    SetTint(_mPs, Cyan, 1f);
                    ParticleSystem.EmissionModule emi = _ps.emission;
                    emi.enabled = true;
                    emi.rateOverTime = 0f;
                    _ps.Play();

                    // Małe światło, na start wyłączone.
                    GameObject lo = new GameObject("Swiatlo");
                    lo.layer = _root.layer;
                    lo.transform.SetParent(_root.transform, false);
                    lo.transform.localPosition = new Vector3(0f, 1f, 0f);
                    _light = MagiaGraphics.Track(lo.AddComponent<Light>());
                    _light.type = LightType.Point;
                    _light.shadows = LightShadows.None;
                    _light.color = Cyan;
                    _light.range = 2f;
                    _light.intensity = 0f;
                    // Starts disabled at zero intensity. Tick enables it only within light range
                    // of the camera.
                    _light.enabled = false;

                    // Without a "Visual" child, _visualOk stays false and no lift is applied to
                    // the model; the effect parts are still drawn.
                    Transform visual = p.transform.Find("Visual");
                    if (visual != null)
                    {
                        _visual = visual;
                        _visualBase = visual.localPosition;
                        _visualOk = true;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaMeditationFx.Vis.Build", e);
                    return false;
                }
            }

            /// <summary>
            /// Needs _root to be set already. mat may be null for quads that get a material later.
            /// </summary>
            private Transform MakeQuad(string name, Material mat)
            {
                GameObject go = new GameObject(name);
                go.layer = _root.layer;
                go.transform.SetParent(_root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = Quad();
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                return go.transform;
            }

            /// <summary>
            /// Returns false to ask Update to dispose this Vis: after a failed build, before any
            /// build while Target is 0, or once Target is 0 and Pres has reached 0.
            /// </summary>
            internal bool Tick(Player p, Player lp, float dt, float now)
            {
                if (_failed)
                {
                    return false;
                }
                // A Vis created by Scan always has Target above 0, so it builds on its first Tick.
                if (_root == null && Target > 0 && !Build(p))
                {
                    _failed = true;
                    return false;
                }
                if (_root == null)
                {
                    return false;
                }
                if (now >= _nextRead)
                {
                    _nextRead = now + 0.25f;
                    // For remote players, the level or sitting state can change between scans.
                    // Target is only ever lowered to 0 or updated while still positive; raising it
                    // back up is left to Scan.
                    if (p != lp)
                    {
                        int q = ReadQ(p, lp);
                        if (q <= 0 || !p.IsSitting())
                        {
                            Target = 0;
                        }
                        else if (Target > 0)
                        {
                            Target = q;
                        }
                    }
                }
                // Checked every frame, so the local effect starts fading as soon as LocalQ reaches
                // 0, without waiting for a scan.
                if (p == lp && LocalQ <= 0)
                {
                    Target = 0;
                }
                // 0.43.58: u lokalnego gracza postęp z czasu siedzenia, u
                // innych z liczby w danych gracza; N = etap / 6.
                float stage;
                // The local stage is continuous, from seated seconds; a remote stage comes from
                // the quantized Target. For example, stage 3 gives nTarget 3/6 = 0.5.
                if (p == lp && Target > 0)
                {
                    float stageSec = MagiaEnergy.MedStageSecCfg != null ? MagiaEnergy.MedStageSecCfg.Value : 40f;
                    stage = MeditationStageRules.StageF(MagiaEnergy.MedSitSeconds, stageSec);
                }
                else
                {
                    stage = Target > 0 ? MeditationStageRules.StageFromQ(Target) : 0f;
                }
                float nTarget = stage / 6f;
                // Each value smooths at its own rate: presence at full dt, size and intensity (N)
                // at 0.35·dt, colour at 0.5·dt.
                Pres = MeditationFxRules.Smooth(Pres, Target > 0 ? 1f : 0f, dt);
                N = MeditationFxRules.Smooth(N, nTarget, dt * 0.35f);
                _colF = MeditationFxRules.Smooth(_colF, stage, dt * 0.5f);
                if (Target == 0 && Pres <= 0f)
                {
                    return false;
                }
                float k = Pres;
                float n = N;
                float cr, cg, cb;
                MeditationStageRules.ColorRgb(_colF, out cr, out cg, out cb);
                Color col = new Color(cr, cg, cb, 1f);

                // Iskry: tempo rośnie z N; po przerwaniu przestają się pojawiać.
                ParticleSystem.EmissionModule emi = _ps.emission;
                // Rate 0 while fading stops new sparks, but existing ones live out their lifetime.
                // The colour is only updated while active, so fading sparks keep the last colour.
                emi.rateOverTime = Target > 0 ? MeditationFxRules.SparkRate(n) : 0f;
                if (Target > 0)
                {
                    ParticleSystem.MainModule main = _ps.main;
                    main.startColor = col;
                }
                _spin += dt * MeditationFxRules.OrbitSpeed(n);
                _angle += dt * 0.35f;
                // Hover height scaled by presence, plus a 0.03·k bob at 1.6 rad/s; nothing while
                // the player is attached. Late recomputes the same formula for the model.
                float lift = _visualOk && !p.IsAttached()
                    ? MeditationFxRules.Lift(n) * k + 0.03f * k * Mathf.Sin(now * 1.6f) : 0f;
                Camera cam = Camera.main;
                Quaternion bill = cam != null ? cam.transform.rotation : Quaternion.identity;

                // Pentagram pod stopami, powoli się obraca; jasność z PentagramCfg.
                float gs = MeditationFxRules.GroundSize(n) * k;
                _ground.localPosition = new Vector3(0f, 0.04f, 0f);
                _ground.localScale = new Vector3(gs, gs, 1f);
                // Converts _angle to degrees. Keeping 90° on X keeps the quad flat while it spins
                // about the vertical axis.
                _ground.localRotation = Quaternion.Euler(90f, _angle * Mathf.Rad2Deg, 0f);
                SetTint(_mGround, col, MeditationFxRules.PentagramAlpha(n, PentagramBright) * k);

                // Górny krąg sam się kręci (w drugą stronę).
                float rs = MeditationFxRules.RingSize(n) * k;
                // Spins with a negative angle, so it turns the opposite way from the ground
                // pentagram.
                _ringAngle += dt * MeditationFxRules.RingSpin(n);
                _ring.localPosition = new Vector3(0f, 1.95f + lift, 0f);
                _ring.localScale = new Vector3(rs, rs, 1f);
                _ring.localRotation = Quaternion.Euler(90f, -_ringAngle, 0f);
                // The stage colour is moved RingMix(n)·0.35 of the way toward gold.
                SetTint(_mRing, Color.Lerp(col, RingGold, MeditationFxRules.RingMix(n) * 0.35f),
                    MeditationFxRules.RingAlpha(n) * k);

                float aus = MeditationFxRules.AuraSize(n) * k;
                _aura.localPosition = new Vector3(0f, 0.95f + lift, 0f);
                _aura.localScale = new Vector3(aus, aus, 1f);
                _aura.rotation = bill;
                // Pulses ±12% at 2.2 rad/s; SetTint clamps any excess above 1.
                SetTint(_mAura, col, MeditationFxRules.AuraAlpha(n) * k
                    * (1f + 0.12f * Mathf.Sin(now * 2.2f)));

                // While fading, the count is fixed at OrbitCount(0), so the runes already shown
                // shrink with k.
                int count = Target > 0 ? MeditationFxRules.OrbitCount(n) : MeditationFxRules.OrbitCount(0f);
                float orbAlpha = MeditationFxRules.OrbitAlpha(n) * k;
                bool builtOne = false;
                for (int i = 0; i < _orb.Length; i++)
                {
                    Transform o = _orb[i];
                    if (o == null)
                    {
                        continue;
                    }
                    // At most one rune material is created per Tick, which spreads texture loading
                    // over frames. Slots with a null texture stay hidden.
                    if (i < count && _mOrb[i] == null && !_orbTried[i] && !builtOne)
                    {
                        builtOne = true;
                        _orbTried[i] = true;
                        Texture2D tex = MagiaRuneGlyphs.Texture(s_orbit[i]);
                        if (tex != null)
                        {
                            _mOrb[i] = NewMat(tex, "MR_MedRuna" + i);
                            MeshRenderer r = o.GetComponent<MeshRenderer>();
                            if (r != null)
                            {
                                r.sharedMaterial = _mOrb[i];
                            }
                        }
                    }
                    bool show = i < count && _mOrb[i] != null;
                    if (o.gameObject.activeSelf != show)
                    {
                        o.gameObject.SetActive(show);
                    }
                    if (!show)
                    {
                        continue;
                    }
                    float a = MeditationFxRules.OrbitAngle(_spin, i, count);
                    // Each rune breathes between 0.85 and 1.05 m from the centre, offset in phase
                    // by its index.
                    float rr = 0.95f + 0.1f * Mathf.Sin(now * 0.9f + i);
                    o.localPosition = new Vector3(Mathf.Cos(a) * rr,
                        MeditationFxRules.OrbitHeight(now, i) + lift, Mathf.Sin(a) * rr);
                    o.rotation = bill;
                    o.localScale = Vector3.one * (0.26f * k);
                    SetTint(_mOrb[i], col, orbAlpha);
                }

                // Światło tylko w zasięgu od kamery — z dala wyłączone.
                bool lightOn = cam != null
                    && MeditationFxRules.LightOn(Vector3.Distance(cam.transform.position, p.transform.position))
                    && k > 0.02f;
                if (_light.enabled != lightOn)
                {
                    _light.enabled = lightOn;
                }
                if (lightOn)
                {
                    _light.color = col;
                    _light.range = MeditationFxRules.LightRange(n);
                    _light.intensity = MeditationFxRules.LightIntensity(n) * k
                        * (1f + 0.1f * Mathf.Sin(now * 4f));
                    _light.transform.localPosition = new Vector3(0f, 1f + lift, 0f);
                }
                return true;
            }

            /// <summary>
            /// Uses the Pres and N from this frame's Tick. It does nothing before Build or without
            /// a Visual child.
            /// </summary>
            internal void Late(Player p, float now)
            {
                if (!_visualOk || _visual == null || _root == null)
                {
                    return;
                }
                float lift = Pres > 0f && !p.IsAttached()
                    ? MeditationFxRules.Lift(N) * Pres + 0.03f * Pres * Mathf.Sin(now * 1.6f) : 0f;
                _visual.localPosition = _visualBase + new Vector3(0f, lift, 0f);
            }

            /// <summary>
            /// Restores the model position first. Destroying _root takes its children with it,
            /// including the particle system and light. Materials are destroyed separately because
            /// renderers do not own sharedMaterial. _root is nulled so a later Late or Dispose
            /// skips it.
            /// </summary>
            internal void Dispose()
            {
                try
                {
                    if (_visualOk && _visual != null)
                    {
                        _visual.localPosition = _visualBase;
                    }
                    if (_root != null)
                    {
                        UnityEngine.Object.Destroy(_root);
                    }
                    DestroyMat(_mGround);
                    DestroyMat(_mRing);
                    DestroyMat(_mAura);
                    DestroyMat(_mPs);
                    for (int i = 0; i < _mOrb.Length; i++)
                    {
                        DestroyMat(_mOrb[i]);
                    }
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaMeditationFx.Vis.Dispose", e);
                }
                _root = null;
            }

            /// <summary>
            /// Skips null references, including destroyed materials, which compare equal to null.
            /// </summary>
            private static void DestroyMat(Material m)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
        }
    }
}
