/*
 * Owns the altar effects and drives them from the caller's per-frame Tick. Create builds a root
 * under the model, then the arc, orb and ring parts. Tick smooths level and danger into a reused
 * Visual, runs the light half every call and the heavy half on a slower interval that depends on
 * distance and lite mode. Materials created through NewMaterial are tracked and destroyed in
 * Dispose. Shared textures, meshes and the additive shader are static and reference-counted by
 * s_users, so the last disposed instance frees them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Efekty ołtarza: warstwowa kula, wirujące pierścienie i łuki energii między słupami.
    internal sealed partial class MagiaAltarFx
    {
        /// <summary>
        /// Reports 0 until the first Tick replaces the -1 start value.
        /// </summary>
        internal float Level
        {
            get { return _level < 0f ? 0f : _level; }
        }

        internal float Danger
        {
            get { return _danger; }
        }

        internal bool Disposed
        {
            get { return _disposed; }
        }

        // Liczba materiałów utworzonych przez efekt.
        internal int MaterialCount
        {
            get { return _mats.Count; }
        }

        // Korzeń efektu.
        internal GameObject Root
        {
            get { return _root; }
        }

        private readonly Transform   _model;
        private readonly Transform   _ball;
        private readonly Transform[] _posts;
        private readonly Light       _light;
        private GameObject _root;
        private bool _disposed;

        /// <summary>
        /// Number of live instances that are using the static assets.
        /// </summary>
        private static int       s_users;
        private static Texture2D s_glow;
        private static Shader    s_additive;

        /// <summary>
        /// Every material created through NewMaterial, destroyed in Dispose.
        /// </summary>
        private readonly List<Material> _mats = new List<Material>(8);

        private float _level = -1f;   // -1 = jeszcze nie znany; pierwszy takt przejmuje wartości wprost
        private float _danger = 0f;
        /// <summary>
        /// Time of the previous heavy tick. -1 means none has run yet.
        /// </summary>
        private float _lastTime = -1f;
        /// <summary>
        /// Starts at 0, so the first Tick always runs the heavy part.
        /// </summary>
        private float _heavyAt = 0f;
        // Wygładzony stan przekazywany częściom efektu.
        private readonly MagiaAltarRules.Visual _sv = new MagiaAltarRules.Visual();
        /// <summary>
        /// Starts true, matching a freshly created, active root.
        /// </summary>
        private bool _active = true;

        private MagiaAltarFx(Transform model, Transform ball, Transform[] posts, Light light)
        {
            _model = model;
            _ball = ball;
            _posts = posts;
            _light = light;
        }

        /// <summary>
        /// Returns null for a null model or when any part fails to build. In that case the partly
        /// built effect is disposed.
        /// </summary>
        internal static MagiaAltarFx Create(Transform model, Transform ball, Transform[] posts, Light light)
        {
            if (model == null) return null;
            var fx = new MagiaAltarFx(model, ball, posts, light);
            try
            {
                fx._root = new GameObject("Efekty");
                fx._root.layer = model.gameObject.layer;
                fx._root.transform.SetParent(model, false);
                // The count is raised before building, so the Dispose in the catch block lowers it
                // again and stays balanced.
                s_users++;
                fx.BuildParts();
                return fx;
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("MagiaAltarFx.Create", ex);
                fx.Dispose();
                return null;
            }
        }

        /// <summary>
        /// The root must exist first, since Child parents new objects to it by default.
        /// </summary>
        private void BuildParts()
        {
            BuildArcs();
            BuildOrb();
            BuildRings();
        }

        // Część lekka, co klatkę: ruch kuli i pierścieni.
        private void LiteTick(float time, float dt, MagiaAltarRules.Visual v, float flightT, bool lite)
        {
            LiteOrb(time, dt, v, flightT, lite);
            LiteRings(time, dt, v, flightT);
        }

        // Część ciężka, rzadziej: łuki oraz barwy kuli i pierścieni.
        private void HeavyTick(float time, float dt, MagiaAltarRules.Visual v, float flightT, bool lite)
        {
            // Lite mode hides arcs instead of updating them.
            if (lite) SilenceArcs(); else HeavyArcs(time, dt, v, flightT);
            HeavyOrb(time, dt, v, flightT, lite);
            HeavyRings(time, dt, v, flightT);
        }

        private void SetPartsActive(bool on)
        {
            ActiveArcs(on);
            ActiveOrb(on);
            ActiveRings(on);
        }

        private void DisposeParts()
        {
            DisposeOrb();
            DisposeRings();
        }

        // Włącza lub wyłącza cały efekt razem z jego częściami.
        internal void SetActive(bool on)
        {
            // Does nothing when disposed or when the state is unchanged.
            if (_disposed || _root == null || on == _active) return;
            _active = on;
            _root.SetActive(on);
            SetPartsActive(on);
        }

        // Wywoływane co klatkę; część ciężka działa w rzadszym takcie.
        internal void Tick(float time, float dt, MagiaAltarRules.Visual v, float flightT, bool close, bool lite = false)
        {
            // A null Visual skips the whole tick.
            if (_disposed || !_active || v == null) return;
            // The first tick adopts the target values directly, so there is no fade-in from zero.
            if (_level < 0f) { _level = v.Level; _danger = v.Danger; }
            // Poziom i zagrożenie zmieniają się płynnie, bez skoków.
            _level = Mathf.MoveTowards(_level, v.Level, dt * 0.6f);
            // Level moves at most 0.6 per second and danger 0.5 per second, so going from 0 to 1
            // takes about 1.7 s and 2 s.
            _danger = Mathf.MoveTowards(_danger, v.Danger, dt * 0.5f);
            // The caller's Visual is copied into the reused _sv with smoothed level and danger.
            // From here on, parts see only the smoothed values.
            _sv.Mode = v.Mode; _sv.Flying = v.Flying; _sv.PoolFrac = v.PoolFrac;
            _sv.FlightSec = v.FlightSec; _sv.Level = _level; _sv.Danger = _danger;
            v = _sv;

            LiteTick(time, dt, v, flightT, lite);

            if (time >= _heavyAt)
            {
                // Odstęp części ciężkiej: krótszy z bliska, dłuższy w trybie lekkim.
                float iv = lite ? 0.12f : close ? 0.04f : 0.10f;
                // Heavy dt is the real gap since the last heavy tick, capped at 0.25. After a 2 s
                // stall, arc spawning sees 0.25 rather than 2. The first run uses the interval
                // itself.
                float frameDt = _lastTime < 0f ? iv : Mathf.Min(0.25f, time - _lastTime);
                _lastTime = time;
                // The next heavy tick is scheduled from now, not from the missed deadline.
                _heavyAt = time + iv;
                HeavyTick(time, frameDt, v, flightT, lite);
            }
        }

        // ---- Wspólne zasoby ----

        internal static Shader AdditiveShader()
        {
            // Cached once found. A null result is not kept as a hit, so later calls search again.
            if (s_additive != null) return s_additive;
            string[] names =
            {
                "Legacy Shaders/Particles/Additive",
                "Particles/Additive",
                "Legacy Shaders/Particles/Alpha Blended",
                "Sprites/Default"
            };
            for (int i = 0; i < names.Length; i++)
            {
                Shader sh = null;
                try { sh = Shader.Find(names[i]); }
                catch (System.Exception ex) { MagiaLog.Site("MagiaAltarFx.AdditiveShader", ex); }
                // Unsupported shaders are skipped so the next name is tried.
                if (sh != null && sh.isSupported)
                {
                    s_additive = sh;
                    return sh;
                }
            }
            string hit;
            // The last resort is any transparent shader from FxUtil.
            s_additive = FxUtil.FindTransparentShader(out hit);
            return s_additive;
        }

        // Miękka, okrągła poświata: biel z wygładzonym spadkiem alfy ku brzegom.
        internal static Texture2D GlowTexture()
        {
            // 64x64 white texture whose alpha falls from the centre to the edge.
            if (s_glow != null) return s_glow;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.name = "OltarzPoswiata";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped to -1..1, so r is the distance from the texture
                    // centre and reaches 1 at the edge midpoints.
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - r);
                    // Smoothstep of 1-r: r=0.5 gives a=0.5, then 0.5·0.5·2 = 0.5, about 127. Alpha
                    // is 0 outside the inscribed circle.
                    a = a * a * (3f - 2f * a);
                    byte bb = (byte)(a * 255f);
                    px[y * 64 + x] = new Color32(255, 255, 255, bb);
                }
            }
            t.SetPixels32(px);
            t.Apply(false, true);
            s_glow = t;
            return t;
        }

        // Materiał zapamiętany w efekcie i zwalniany w Dispose.
        internal Material NewMaterial(Shader sh, string name, Texture tex, int queue)
        {
            // The caller passes the shader. The material is added to _mats so Dispose can destroy
            // it.
            var m = new Material(sh);
            m.name = name;
            m.renderQueue = queue;
            // A texture is assigned only when the shader has _MainTex; otherwise it is silently
            // left off.
            if (tex != null && m.HasProperty("_MainTex")) m.mainTexture = tex;
            _mats.Add(m);
            return m;
        }

        internal static void NeutralTint(Material m)
        {
            if (m == null) return;
            // 0.5 grey for _TintColor and white for _Color both leave the texture's colours as
            // they are.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            else if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        }

        /// <summary>
        /// Unlike SetCol and NeutralTint, this writes the colour unchanged to both properties when
        /// both exist.
        /// </summary>
        internal static void Tint(Material m, Color c)
        {
            if (m == null) return;
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }

        internal Transform Child(string name, Transform parent, Vector3 localPos)
        {
            var g = new GameObject(name);
            g.layer = _model.gameObject.layer;
            // A null parent puts the object under the effect root; every child takes the model's
            // layer.
            g.transform.SetParent(parent != null ? parent : _root.transform, false);
            g.transform.localPosition = localPos;
            return g.transform;
        }

        internal void Dispose()
        {
            // Repeat calls return at once, so the user count is lowered only once per instance.
            if (_disposed) return;
            _disposed = true;
            // Części przywracają stary wygląd modelu, zanim korzeń zostanie zniszczony.
            try { DisposeParts(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaAltarFx.DisposeParts", ex); }

            // Destroying the root also removes the arc lines and the ring root beneath it.
            if (_root != null) Object.Destroy(_root);
            _root = null;
            for (int i = 0; i < _mats.Count; i++)
                if (_mats[i] != null) Object.Destroy(_mats[i]);
            _mats.Clear();

            // When the count reaches zero, the glow texture and the orb and ring caches are
            // destroyed. The cached additive shader is kept.
            if (s_users > 0) s_users--;
            if (s_users == 0)
            {
                if (s_glow != null) { Object.Destroy(s_glow); s_glow = null; }
                ReleaseOrbAssets();
                ReleaseRingAssets();
            }
        }
    }
}
