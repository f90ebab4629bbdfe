/*
 * Draws a floating purple rune with drifting motes above a summoned minion while it carries a war
 * mark. Ensure attaches one follower component per minion or refreshes an existing one. The
 * follower builds a separate root holding a sprite and a particle system and places it above the
 * head each LateUpdate. It destroys that root when the minion dies, loses the mark or the follower
 * is removed. The textures and particle material are generated once and cached in static fields
 * shared by every follower.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDanceMacabre {
    /// <summary>VFX „wojennego znaku” Ulva: fioletowa runa nad głową miniona + cząsteczki.
    /// Sprząta się sama, gdy znak zniknie lub minion zginie.</summary>
    internal static class WarMarkVfx {
        /// <summary>
        /// Each stays null until first requested and is then reused by every later call.
        /// </summary>
        private static Sprite s_arrow;
        private static Material s_particleMat;
        private static Texture2D s_softDisc;

        public static void Ensure(DanceMinion minion) {
            // The !minion test uses Unity's overloaded bool, catching destroyed objects that are
            // not yet null references.
            if (minion == null || !minion || minion.Character == null) return;
            if (!minion.HasWarMark) return;
            var existing = minion.GetComponent<WarMarkFollower>();
            // Reusing an existing follower keeps a single marker per minion however often Ensure
            // is called.
            if (existing != null) { existing.Refresh(minion); return; }
            minion.gameObject.AddComponent<WarMarkFollower>().Bind(minion);
        }

        // =====================================================================
        // Runa: sprite proceduralny w fiolecie.
        // =====================================================================
        private static Sprite ArrowSprite() {
            if (s_arrow != null) return s_arrow;
            // Drawn per pixel on a 96×96 texture. Each pixel's distance to the nearest of three
            // segments (a vertical stroke and two arms from its top) sets a sharp core and a soft
            // glow.
            const int size = 96;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "RoDM_WarMarkArrow" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var cols = new Color[size * size];
            Color line = new Color(0.72f, 0.38f, 1f, 1f);
            Color lineHi = new Color(0.92f, 0.75f, 1f, 1f);

            // Geometria: pionowa kreska + dwa ramiona od góry (Y rośnie tu w górę).
            Vector2[] mid = { new Vector2(0.5f, 0.08f), new Vector2(0.5f, 0.92f) };
            Vector2[] lHook = { new Vector2(0.5f, 0.92f), new Vector2(0.18f, 0.52f) };
            Vector2[] rHook = { new Vector2(0.5f, 0.92f), new Vector2(0.82f, 0.52f) };
            float halfW = 0.055f;         // grubość pisma w UV
            float sigma = 0.1f;           // rozmycie poświaty
            float aa = 1f / 60f;          // szerokość antyaliasingu w UV przy progu halfW
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    var p = new Vector2((x + 0.5f) / size, (y + 0.5f) / size);
                    float d = Dist(p, mid[0], mid[1]);
                    d = Mathf.Min(d, Dist(p, lHook[0], lHook[1]));
                    d = Mathf.Min(d, Dist(p, rHook[0], rHook[1]));
                    // Rdzeń z antyaliasingiem + delikatna aureola jako gradientowy alfa.
                    float core = Mathf.Clamp01((halfW - d) / aa + 0.5f);
                    // The glow is a Gaussian with an effective sigma of 0.05, scaled by 0.55. At
                    // d=0.1 the exponent is −2, giving about 0.074.
                    float alpha = Mathf.Exp(-(d * d) / (2f * sigma * sigma * 0.25f)) * 0.55f;
                    float a = Mathf.Max(core, alpha);
                    // Rdzeń jaśniejszy niż otoczka.
                    Color c = Color.Lerp(line, lineHi, core * Mathf.Clamp01(1f - d / halfW));
                    cols[y * size + x] = new Color(c.r, c.g, c.b, a);
                }
            }
            tex.SetPixels(cols); tex.Apply(false, false);
            s_arrow = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return s_arrow;
        }

        /// <summary>Odległość punktu od segmentu w 2D.</summary>
        private static float Dist(Vector2 p, Vector2 a, Vector2 b) {
            var ab = b - a;
            // Projects p onto the segment with t clamped to [0,1], so points past an end measure
            // to that endpoint. The 1e-6 floor avoids dividing by zero for a zero-length segment.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return Vector2.Distance(p, a + ab * t);
        }

        // =====================================================================
        // Miękki dysk cząsteczki: alfa radialny.
        // =====================================================================
        private static Texture2D SoftDisc() {
            if (s_softDisc != null) return s_softDisc;
            const int size = 32;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "RoDM_WarSoftDisc" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var cols = new Color[size * size];
            float mid = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    // Coordinates are normalised so the centre is 0 and edge midpoints are ±1. The
                    // alpha is (1−r)², e.g. r=0.5 gives 0.25, and corners beyond r=1 are
                    // transparent.
                    float dx = (x - mid) / mid, dy = (y - mid) / mid;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - r);
                    a *= a; // miękki falloff
                    cols[y * size + x] = new Color(1, 1, 1, a);
                }
            }
            tex.SetPixels(cols); tex.Apply(false, false);
            s_softDisc = tex;
            return s_softDisc;
        }

        private static Material ParticleMat() {
            if (s_particleMat != null) return s_particleMat;
            // Tries additive particle shaders, then alpha-blended, then generic ones. If none is
            // found nothing is cached, so the next call searches again and callers get null
            // meanwhile.
            var sh = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive")
                     ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Particles/Alpha Blended")
                     ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
            if (sh == null) return null;
            s_particleMat = new Material(sh) { name = "RoDM_WarMarkParticle", hideFlags = HideFlags.HideAndDontSave };
            if (s_particleMat.HasProperty("_MainTex")) s_particleMat.mainTexture = SoftDisc();
            FxUtil.SetMatColor(s_particleMat, new Color(0.88f, 0.48f, 1f, 0.9f));
            return s_particleMat;
        }

        /// <summary>
        /// Sits on the minion's GameObject but keeps its visuals on a separate root, which it alone
        /// creates and destroys.
        /// </summary>
        private class WarMarkFollower : MonoBehaviour {
            private DanceMinion _minion;
            private GameObject _root;
            private SpriteRenderer _sr;
            private ParticleSystem _ps;
            private float _nextCheck;

            public void Bind(DanceMinion m) { _minion = m; Build(); }

            public void Refresh(DanceMinion m) {
                _minion = m;
                // Builds only if an earlier build failed or the root was torn down.
                if (_root == null) Build();
            }

            private void Build() {
                if (_root != null) return;
                try {
                    _root = new GameObject("HagalazWarMark");
                    // Since the root is not parented to the minion, it is removed only by
                    // Teardown, which OnDestroy also calls.
                    DontDestroyOnLoad(_root);   // GameObject poza minionem; LateUpdate sam go sprząta
                    _sr = _root.AddComponent<SpriteRenderer>();
                    _sr.sprite = ArrowSprite();
                    var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("GUI/Text Shader");
                    if (sh != null) _sr.sharedMaterial = new Material(sh);
                    _sr.color = new Color(0.88f, 0.55f, 1f, 1f);
                    _sr.sortingOrder = 260;
                    _root.transform.localScale = Vector3.one * 0.26f;

                    var vg = new GameObject("PurpleMotes");
                    vg.transform.SetParent(_root.transform, false);
                    vg.transform.localPosition = Vector3.zero;
                    _ps = vg.AddComponent<ParticleSystem>();
                    var main = _ps.main;
                    main.loop = true;
                    main.startLifetime = 1.05f;
                    main.startSize = 0.18f;
                    main.startSpeed = 0.18f;
                    main.gravityModifier = -0.12f;
                    main.startColor = new Color(0.82f, 0.48f, 1f, 0.9f);
                    main.maxParticles = 14;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    var emission = _ps.emission;
                    // At 7 per second with a 1.05 s lifetime, about 7–8 motes exist at once, under
                    // the cap of 14.
                    emission.rateOverTime = 7f;
                    var shape = _ps.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = 0.22f;
                    var col = _ps.colorOverLifetime;
                    col.enabled = true;
                    var grad = new Gradient();
                    grad.SetKeys(
                        new[] {
                            new GradientColorKey(new Color(0.95f, 0.7f, 1f), 0f),
                            new GradientColorKey(new Color(0.5f, 0.18f, 0.85f), 1f) },
                        new[] {
                            new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.35f, 0.55f),
                            new GradientAlphaKey(0f, 1f) });
                    col.color = grad;
                    var szlt = _ps.sizeOverLifetime;
                    szlt.enabled = true;
                    szlt.size = new ParticleSystem.MinMaxCurve(1f,
                        new AnimationCurve(
                            new Keyframe(0f, 0.55f),
                            new Keyframe(0.35f, 1f),
                            new Keyframe(1f, 0.15f)));
                    var psr = vg.GetComponent<ParticleSystemRenderer>();
                    var mat = ParticleMat();
                    if (psr != null) {
                        if (mat != null) psr.sharedMaterial = mat;
                        psr.renderMode = ParticleSystemRenderMode.Billboard;
                        psr.sortingOrder = 261;
                    }
                    _ps.Play();
                } catch {
                    if (_root != null) Destroy(_root);
                    _root = null;
                }
            }

            private void LateUpdate() {
                // Checked first every frame. Destroying the component then runs OnDestroy, whose
                // Teardown finds _root already null.
                if (_minion == null || !_minion || !_minion.IsAlive || !_minion.HasWarMark) {
                    Teardown();
                    Destroy(this);                 // sam siebie czyści
                    return;
                }
                if (_root == null) Build();
                if (_root == null) return;
                var ch = _minion.Character;
                Vector3 head;
                try {
                    head = ch.GetHeadPoint();
                    // A head point near the origin or NaN falls back to 0.9 above the centre
                    // point. If the call throws, it falls back to 1.5 above the character, or
                    // above this object.
                    if (head.sqrMagnitude < 0.01f || float.IsNaN(head.x)) head = ch.GetCenterPoint() + Vector3.up * 0.9f;
                } catch { head = ch != null ? ch.transform.position + Vector3.up * 1.5f : transform.position + Vector3.up * 1.5f; }
                _root.transform.position = head + Vector3.up * 0.7f;
                var cam = GameCamera.instance != null ? GameCamera.instance.transform
                        : (Camera.main != null ? Camera.main.transform : null);
                // Points the marker's forward along the camera-to-marker direction, with world up
                // kept as up, so it turns with the view.
                if (cam != null) _root.transform.rotation = Quaternion.LookRotation(_root.transform.position - cam.position, Vector3.up);
                // Scale oscillates between 0.22 and about 0.2734 (0.2467 ± 0.0267), with a period
                // of about 2.6 s.
                float pulse = 0.2467f + 0.0267f * Mathf.Sin(Time.time * 2.4f);
                _root.transform.localScale = Vector3.one * pulse;
                if (_sr != null) {
                    // Alpha varies between 0.84 and 1.0.
                    float a = 0.92f + 0.08f * Mathf.Sin(Time.time * 2f);
                    _sr.color = new Color(0.88f, 0.55f, 1f, a);
                }
                if (_ps != null && !_ps.isPlaying) _ps.Play();
                // Unscaled time keeps the half-second cadence independent of the game's time
                // scale.
                if (Time.unscaledTime >= _nextCheck) {   // co pół sekundy weryfikacja znaku
                    _nextCheck = Time.unscaledTime + 0.5f;
                    try {
                        if (!_minion.HasWarMark) { Teardown(); Destroy(this); }
                    } catch (System.Exception ex) { MagiaLog.Site("RuneOfDanceMacabre/WarMarkVfx.LateUpdate#1", ex); }
                }
            }

            /// <summary>
            /// Covers removal of the component or of the minion's object, so the separate root is
            /// destroyed along with the follower.
            /// </summary>
            private void OnDestroy() { Teardown(); }

            private void Teardown() {
                if (_root != null) { Destroy(_root); _root = null; }
            }
        }
    }
}
