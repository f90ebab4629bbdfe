/*
 * Shows a pulsing green glyph with rising particle motes above each familiar whose HasNatureMark
 * is true. Ensure adds or refreshes a NatureMarkFollower on the familiar. The follower builds a
 * separate root object holding a SpriteRenderer and a ParticleSystem, moves and turns it every
 * LateUpdate, and destroys it and itself once the familiar dies, is destroyed or loses the mark.
 * The glyph sprite, the soft particle disc and the particle material are generated in code once,
 * cached in static fields and shared by all followers.
 */
using System;
using UnityEngine;

namespace RuneOfAlgiz;

/// <summary>
/// VFX zaklęcia «Znak natury» — zielona runa <b>Jeran ᛃ</b> nad głową
/// <b>tego konkretnego</b> minionu ze znakiem natury, plus zielone drobinki.
/// Tekstury i materiały generowane w kodzie — bez zewnętrznych assetów.
/// </summary>
internal static class NatureMarkVfx
{
    /// <summary>
    /// Built lazily on first use and kept for the session; every follower shares them.
    /// </summary>
    private static Sprite s_jeran;
    private static Material s_particleMat;
    private static Texture2D s_softDisc;

    /// <summary>Zapewnij wskaźnik runy na minionie (idempotent).</summary>
    public static void Ensure(AlgizFamiliar minion)
    {
        // The explicit !minion uses Unity's object truth test, which also rejects a destroyed
        // component that is not C# null.
        if (minion == null || !minion || minion.Character == null) return;
        if (!minion.HasNatureMark) return;
        var existing = minion.GetComponent<NatureMarkFollower>();
        if (existing != null) { existing.Refresh(minion); return; }
        minion.gameObject.AddComponent<NatureMarkFollower>().Bind(minion);
    }

    /// <summary>128² RGBA: zielona runa Jeran ᛃ z czterech odcinków, z poświatą.</summary>
    private static Sprite JeranGlyphSprite()
    {
        // Each pixel's alpha comes from its distance to the nearest of four UV segments: a solid
        // core with an antialiased edge at half-width, plus a Gaussian glow.
        if (s_jeran != null) return s_jeran;
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "RoAlgiz_NatureMarkJeran" };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color[128 * 128];
        Color body = new Color(0.35f, 0.85f, 0.4f, 1f);
        Color rim = new Color(0.75f, 1f, 0.7f, 1f);
        // Jeran ᛃ: cztery odcinki
        var segs = new[]
        {
            new { A = new Vector2(0.58f, 0.88f), B = new Vector2(0.24f, 0.62f) },
            new { A = new Vector2(0.24f, 0.62f), B = new Vector2(0.58f, 0.36f) },
            new { A = new Vector2(0.42f, 0.64f), B = new Vector2(0.76f, 0.38f) },
            new { A = new Vector2(0.76f, 0.38f), B = new Vector2(0.42f, 0.12f) },
        };
        float half = 0.07f, halo = 0.09f, aa = 0.0125f;
        for (int y = 0; y < 128; y++)
        for (int x = 0; x < 128; x++)
        {
            // Samples at pixel centres in 0..1 UV space; with SetPixels, row 0 is the bottom of
            // the texture.
            var uv = new Vector2((x + 0.5f) / 128f, (y + 0.5f) / 128f);
            float d = Dist(uv, segs[0].A, segs[0].B);
            for (int i = 1; i < segs.Length; i++) d = Mathf.Min(d, Dist(uv, segs[i].A, segs[i].B));
            // Worked example: at d=0.07 (exactly half), core=(0/0.0125)+0.5=0.5. At d≥0.07625 it
            // is 0, and at d≤0.06375 it is 1.
            float core = Mathf.Clamp01((half - d) / aa + 0.5f);
            // The glow's variance is 0.09²·0.25. At d=0.07 it gives exp(-1.21)·0.55≈0.16, so the
            // core value 0.5 wins there.
            float glow = Mathf.Exp(-(d * d) / (2f * halo * halo * 0.25f)) * 0.55f;
            float a = Mathf.Max(core, glow);
            // The colour moves toward rim at the segment centre line, where d=0, and is pure body
            // at half-width and beyond.
            var col = Color.Lerp(body, rim, core * Mathf.Clamp01(1f - d / half));
            px[y * 128 + x] = new Color(col.r, col.g, col.b, a);
        }
        tex.SetPixels(px);
        tex.Apply(false, false);
        s_jeran = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        return s_jeran;
    }

    private static float Dist(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // t is clamped to 0..1, so the distance is to the segment and not to the infinite line.
        // The 1e-6 floor prevents division by zero for a zero-length segment.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
        return Vector2.Distance(p, a + ab * t);
    }

    private static Texture2D SoftDisc()
    {
        if (s_softDisc != null) return s_softDisc;
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "RoAlgiz_NatureSoftDisc" };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color[32 * 32];
        // A centre of 15.5 lies between pixels 15 and 16. Alpha is (1-r)²: r=0.5 gives 0.25, and
        // corners with r≈1.41 give 0.
        const float c = 15.5f;
        for (int y = 0; y < 32; y++)
        for (int x = 0; x < 32; x++)
        {
            float nx = (x - c) / c, ny = (y - c) / c;
            float r = Mathf.Sqrt(nx * nx + ny * ny);
            float a = Mathf.Clamp01(1f - r);
            a *= a;
            px[y * 32 + x] = new Color(1f, 1f, 1f, a);
        }
        tex.SetPixels(px);
        tex.Apply(false, false);
        s_softDisc = tex;
        return s_softDisc;
    }

    private static Material ParticleMat()
    {
        if (s_particleMat != null) return s_particleMat;
        // The first shader found wins. If none exists, null is returned and the particle renderer
        // keeps its default material.
        var sh = Shader.Find("Legacy Shaders/Particles/Additive")
                 ?? Shader.Find("Particles/Additive")
                 ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                 ?? Shader.Find("Particles/Alpha Blended")
                 ?? Shader.Find("Particles/Standard Unlit")
                 ?? Shader.Find("Sprites/Default");
        if (sh == null) return null;
        s_particleMat = new Material(sh) { name = "RoAlgiz_NatureMarkParticle", hideFlags = HideFlags.HideAndDontSave };
        // The soft disc is set as the main texture only if the shader has _MainTex.
        if (s_particleMat.HasProperty("_MainTex")) s_particleMat.mainTexture = SoftDisc();
        MagiaRuniczna.FxUtil.SetMatColor(s_particleMat, new Color(0.55f, 0.98f, 0.45f, 0.9f));
        return s_particleMat;
    }

    private class NatureMarkFollower : MonoBehaviour
    {
        private AlgizFamiliar _minion;
        private GameObject _root;
        private SpriteRenderer _sr;
        private ParticleSystem _ps;
        private float _nextCheck;

        /// <summary>
        /// Bind always builds. Refresh only rebinds, and rebuilds only when no root exists.
        /// </summary>
        public void Bind(AlgizFamiliar m)
        {
            _minion = m;
            Build();
        }

        public void Refresh(AlgizFamiliar m)
        {
            _minion = m;
            if (_root == null) Build();
        }

        private void Build()
        {
            if (_root != null) return;
            try
            {
                _root = new GameObject("AlgizNatureMark");
                // The root is not parented to the familiar. DontDestroyOnLoad keeps it across
                // scene loads, so Teardown must destroy it explicitly.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _sr = _root.AddComponent<SpriteRenderer>();
                _sr.sprite = JeranGlyphSprite();
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("GUI/Text Shader");
                // Each Build creates its own material instance, unlike the shared particle
                // material.
                if (sh != null) _sr.sharedMaterial = new Material(sh);
                _sr.color = new Color(0.55f, 0.95f, 0.45f, 1f);
                // Sorting order 261 on the motes draws them after the glyph at 260.
                _sr.sortingOrder = 260;
                _root.transform.localScale = Vector3.one * 0.26f;
                var motes = new GameObject("GreenMotes");
                motes.transform.SetParent(_root.transform, false);
                motes.transform.localPosition = Vector3.zero;
                _ps = motes.AddComponent<ParticleSystem>();
                var main = _ps.main;
                main.loop = true;
                main.startLifetime = 1.05f;
                main.startSize = 0.18f;
                main.startSpeed = 0.18f;
                main.gravityModifier = -0.12f;
                main.startColor = new Color(0.55f, 0.98f, 0.42f, 0.9f);
                main.maxParticles = 14;
                // World-space simulation leaves emitted motes behind as the root moves with the
                // familiar.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var em = _ps.emission;
                em.rateOverTime = 7f;
                var shp = _ps.shape;
                shp.enabled = true;
                shp.shapeType = ParticleSystemShapeType.Sphere;
                shp.radius = 0.22f;
                var col = _ps.colorOverLifetime;
                col.enabled = true;
                var cg = new Gradient();
                cg.SetKeys(
                    new[] { new GradientColorKey(new Color(0.8f, 1f, 0.55f), 0f), new GradientColorKey(new Color(0.2f, 0.6f, 0.25f), 1f) },
                    new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.35f, 0.55f), new GradientAlphaKey(0f, 1f) });
                col.color = cg;
                var sz = _ps.sizeOverLifetime;
                sz.enabled = true;
                // Mote size grows from 0.55 to full size at 35% of its life, then shrinks to 0.15.
                sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.55f), new Keyframe(0.35f, 1f), new Keyframe(1f, 0.15f)));
                var psr = motes.GetComponent<ParticleSystemRenderer>();
                var pm = ParticleMat();
                if (psr != null)
                {
                    if (pm != null) psr.sharedMaterial = pm;
                    psr.renderMode = ParticleSystemRenderMode.Billboard;
                    psr.sortingOrder = 261;
                }
                _ps.Play();
            }
            catch
            {
                // A partly built root is destroyed and cleared, so LateUpdate retries Build on the
                // next frame.
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
            }
        }

        private void LateUpdate()
        {
            // !_minion catches a destroyed familiar that is not C# null.
            if (_minion == null || !_minion || !_minion.IsAlive || !_minion.HasNatureMark)
            {
                Teardown();
                UnityEngine.Object.Destroy(this);
                return;
            }
            if (_root == null) Build();
            if (_root == null) return;
            var ch = _minion.Character;
            // Punkt głowy; gdy brak/NaN — środek postaci + 0.9 m.
            Vector3 anchor;
            try
            {
                anchor = ch.GetHeadPoint();
                // A head point near the world origin, or one with NaN, is treated as missing.
                if (anchor.sqrMagnitude < 0.01f || float.IsNaN(anchor.x))
                    anchor = ch.GetCenterPoint() + Vector3.up * 0.9f;
            }
            catch
            {
                // If the head or centre lookup throws, 1.5 m above the character's or follower's
                // transform is used instead.
                anchor = ch != null ? ch.transform.position + Vector3.up * 1.5f : transform.position + Vector3.up * 1.5f;
            }
            _root.transform.position = anchor + Vector3.up * 0.7f;
            // billboard ku kamerze
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : (Camera.main != null ? Camera.main.transform : null);
            if (cam != null)
                _root.transform.rotation = Quaternion.LookRotation(_root.transform.position - cam.position, Vector3.up);
            // skala pulsowania (~0.22-0.27)
            float pulse = 0.2467f + 0.0267f * Mathf.Sin(Time.time * 2.4f);
            _root.transform.localScale = Vector3.one * pulse;
            if (_sr != null)
            {
                // Alpha swings between 0.84 and 1.0.
                float a = 0.92f + 0.08f * Mathf.Sin(Time.time * 2f);
                _sr.color = new Color(0.55f, 0.95f, 0.45f, a);
            }
            if (_ps != null && !_ps.isPlaying) _ps.Play();
            // periodyczny drop gdy aura zniknęła
            if (Time.unscaledTime >= _nextCheck)
            {
                _nextCheck = Time.unscaledTime + 0.5f;
                try { if (!_minion.HasNatureMark) { Teardown(); UnityEngine.Object.Destroy(this); } }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz/NatureMarkVfx.LateUpdate#1", ex); }
            }
        }

        /// <summary>
        /// The root is not a child object, so destroying this component or its GameObject must also
        /// remove the root.
        /// </summary>
        private void OnDestroy() { Teardown(); }

        private void Teardown()
        {
            if (_root != null) { UnityEngine.Object.Destroy(_root); _root = null; }
        }
    }
}
