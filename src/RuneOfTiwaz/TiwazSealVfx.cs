/*
 * Draws a floating purple rune marker over each living, non-summon character whose Tiwaz seal can
 * be read, and removes it once the seal can no longer be read or the character is out of range.
 * The marker has a sprite glyph, a faint glow sphere, a pulsing orb, mist, ooze, bleed dust and a
 * countdown. One component instance registers itself statically, so other code can call
 * NotifySealed to show a marker at once. Otherwise Update runs Tick at most every 0.08 s. Tick
 * rebuilds the candidate list from all characters, keeps those within 120 units of the local
 * player, and creates or refreshes one GlyphBillboard per instance ID. Billboards whose IDs were
 * not refreshed in a tick are destroyed. The glyph sprite and most materials are built once and
 * shared by all billboards.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfTiwaz
{
    internal class TiwazSealVfx : MonoBehaviour
    {
        /// <summary>
        /// Static handle used by NotifySealed; when several components awake, the last one to awake
        /// wins.
        /// </summary>
        private static TiwazSealVfx s_inst;

        /// <summary>
        /// Unscaled-time deadline for the next Tick, enforced in Update.
        /// </summary>
        private float _nextTick;
        /// <summary>
        /// Unscaled-time deadline for the next full rescan of all characters inside Tick.
        /// </summary>
        private float _nextFullScan;

        /// <summary>
        /// Live billboards keyed by Character instance ID, with at most one per character; an entry
        /// whose go is null counts as gone and is rebuilt.
        /// </summary>
        private readonly Dictionary<int, GlyphBillboard> _map = new Dictionary<int, GlyphBillboard>(16);
        /// <summary>
        /// IDs refreshed during the current Tick; any key of _map missing from this set is
        /// destroyed at the end of that Tick.
        /// </summary>
        private readonly HashSet<int> _live = new HashSet<int>();
        /// <summary>
        /// Scratch list of IDs to remove, so _map is not modified while it is being enumerated.
        /// </summary>
        private readonly List<int> _dead = new List<int>(8);
        /// <summary>
        /// Candidate characters for this tick, cleared and rebuilt on each full scan and pruned in
        /// place as seals end.
        /// </summary>
        private readonly List<Character> _sealed = new List<Character>(16);
        /// <summary>
        /// IDs announced through NotifySealed before their seal data was readable, so later ticks
        /// keep looking for them even between full scans.
        /// </summary>
        private readonly HashSet<int> _force = new HashSet<int>();

        private void Awake()
        {
            s_inst = this;
        }

        private void OnDestroy()
        {
            // Only clears the handle if it still points here, so destroying an older instance does
            // not detach a newer one.
            if (s_inst == this) s_inst = null;
        }

        /// <summary>
        /// Entry point for other code when a character gets sealed; does nothing until an instance
        /// exists, and any failure is logged instead of thrown to the caller.
        /// </summary>
        public static void NotifySealed(Character ch)
        {
            if (ch == null || s_inst == null) return;
            try { s_inst.EnsureNow(ch); }
            catch (Exception e) { MagiaLog.Site("TiwazSeal.NotifySealed#1", e); }
        }

        /// <summary>
        /// Returns true for null, for characters with a component type named DanceMinion or
        /// AlgizFamiliar, and for characters whose ZDO has the rdm_minion or ra_minion flag set.
        /// Each block catches its own failure and falls through, so a failed lookup counts as not a
        /// summon.
        /// </summary>
        private static bool IsOwnSummonSkip(Character ch)
        {
            if (ch == null) return true;
            try
            {
                // The string overload looks the component up by type name and yields null when no
                // such type or component exists.
                if (ch.GetComponent("DanceMinion") != null) return true;
                if (ch.GetComponent("AlgizFamiliar") != null) return true;
            }
            catch (Exception e) { MagiaLog.Site("TiwazSeal.IsOwnSummonSkip#1", e); }
            try
            {
                ZNetView nview = ch.GetComponent<ZNetView>();
                // The ZDO is read only through a valid view, because a view without a network
                // object has nothing to read.
                if (nview != null && nview.IsValid())
                {
                    ZDO zdo = nview.GetZDO();
                    if (zdo != null && (zdo.GetBool("rdm_minion", false) || zdo.GetBool("ra_minion", false)))
                        return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("TiwazSeal.IsOwnSummonSkip#2", e); }
            return false;
        }

        /// <summary>
        /// Shows or refreshes one character at once, without waiting for the throttled Tick. There
        /// is no distance check here, so the next Tick destroys a marker made for a character
        /// beyond 120 units.
        /// </summary>
        private void EnsureNow(Character ch)
        {
            if (ch == null || ch.IsDead()) return;
            if (IsOwnSummonSkip(ch)) return;

            // Seal data is not readable yet, so the ID is queued in _force and the character kept
            // as a candidate; a later Tick builds the billboard once the read succeeds.
            if (!SE_TiwazSeal.TryReadSeal(ch, out float until, out bool bleed, out int slowPct))
            {
                _force.Add(ch.GetInstanceID());
                if (!_sealed.Contains(ch)) _sealed.Add(ch);
                return;
            }

            int id = ch.GetInstanceID();
            if (!_sealed.Contains(ch)) _sealed.Add(ch);
            _force.Remove(id);

            GlyphBillboard g;
            // A missing entry, a null entry or one whose GameObject was destroyed is rebuilt from
            // scratch.
            if (!_map.TryGetValue(id, out g) || g == null || g.go == null)
            {
                g = GlyphBillboard.Create(ch);
                // If creation fails, nothing is stored, so the next attempt tries again.
                if (g == null || g.go == null) return;
                _map[id] = g;
            }

            // until is measured against network time when ZNet exists, otherwise against local
            // Time.time. For example, until 130 with now 118.4 gives left 11.6, and the timer
            // shows "12s".
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            float left = until - (float)now;
            // Seals with 0.05 s or less remaining are left as they are; Tick removes them.
            if (left > 0.05f) g.Update(ch, left, bleed, slowPct);
        }

        private void Update()
        {
            // Unscaled time keeps the throttle running when Time.timeScale is zero.
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.08f;
            // Failures inside Tick go through MagiaLog.Once with a fixed key, and the next frame
            // past the deadline tries again.
            try { Tick(); }
            catch (Exception e) { MagiaLog.Once(RuneOfTiwazPlugin.Log, "tiwaz.vfx", "VFX: " + e.Message, LogLevel.Warning); }
        }

        private void Tick()
        {
            Player local = Player.m_localPlayer;
            // When there is no local player the origin is used, and the range check below is
            // skipped entirely.
            Vector3 me = local != null ? local.transform.position : Vector3.zero;

            // Ticks come about 0.08 s apart, so this 0.12 s gate is passed on every second tick:
            // scan at 0, skip at 0.08, scan at 0.16, skip at 0.24, scan at 0.32.
            if (Time.unscaledTime >= _nextFullScan)
            {
                _nextFullScan = Time.unscaledTime + 0.12f;
                // Clearing first drops characters whose seal can no longer be read, or who died,
                // since the last scan.
                _sealed.Clear();
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c != null && !c.IsDead() && !IsOwnSummonSkip(c) && SE_TiwazSeal.TryReadSeal(c, out _, out _, out _))
                        _sealed.Add(c);
                }
            }

            // Between full scans, queued characters are added as soon as their seal reads, without
            // creating duplicate entries.
            if (_force.Count > 0)
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c != null && _force.Contains(c.GetInstanceID()) && SE_TiwazSeal.TryReadSeal(c, out _, out _, out _) && !_sealed.Contains(c))
                        _sealed.Add(c);
                }
            }

            _live.Clear();
            // Iterates backwards so RemoveAt(i) does not shift entries that have not been visited
            // yet.
            for (int i = _sealed.Count - 1; i >= 0; i--)
            {
                Character ch = _sealed[i];
                if (ch == null || ch.IsDead() || !SE_TiwazSeal.TryReadSeal(ch, out float until, out bool bleed, out int slowPct))
                {
                    _sealed.RemoveAt(i);
                    continue;
                }
                // Out-of-range characters stay candidates but are not marked live, so their
                // billboard is destroyed this tick and rebuilt when they come back within 120
                // units.
                if (local != null && Vector3.Distance(me, ch.transform.position) > 120f) continue;

                int id = ch.GetInstanceID();
                _live.Add(id);
                // Leaves the queue only once the character is readable and in range.
                _force.Remove(id);

                GlyphBillboard g;
                if (!_map.TryGetValue(id, out g) || g == null || g.go == null)
                {
                    g = GlyphBillboard.Create(ch);
                    // Creation failed; the character stays a candidate, so the next tick tries
                    // again.
                    if (g == null || g.go == null) continue;
                    _map[id] = g;
                }

                double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                float left = until - (float)now;
                // An expiring seal is dropped from the candidates but its ID is already live, so
                // the billboard survives this tick without an update.
                if (left <= 0.05f) _sealed.RemoveAt(i);
                else g.Update(ch, left, bleed, slowPct);
            }

            _dead.Clear();
            foreach (KeyValuePair<int, GlyphBillboard> kv in _map)
            {
                // IDs that were not touched this tick, whether expired, dead, out of range or
                // gone, are collected for removal.
                if (!_live.Contains(kv.Key)) _dead.Add(kv.Key);
            }
            for (int i = 0; i < _dead.Count; i++)
            {
                // Null-conditional because a stored entry may be null; the key is removed either
                // way.
                _map[_dead[i]]?.Destroy();
                _map.Remove(_dead[i]);
            }
        }

        /// <summary>
        /// Marker made of one root GameObject with child parts. The root is never parented to the
        /// character, so Update moves it to the anchor each time it is called. Parts whose setup
        /// failed stay null and are skipped by Update.
        /// </summary>
        private class GlyphBillboard
        {
            /// <summary>
            /// Public so the owner can tell a destroyed billboard (go null) from a live one.
            /// </summary>
            public GameObject go;
            private SpriteRenderer _sr;
            private Transform _orb;
            private Transform _seal;
            private ParticleSystem _mist;
            private ParticleSystem _bleed;
            private ParticleSystem _ooze;
            private TextMesh _timer;

            /// <summary>
            /// Lazily built shared materials and sprite, reused by every billboard. An Ensure
            /// method that finds no shader leaves its field null and retries on the next call.
            /// </summary>
            private static Material s_oozeMat;

            private static Sprite s_sprite;
            private static Material s_orbMat;
            private static Material s_sealMat;
            private static Material s_particleMat;

            public static GlyphBillboard Create(Character ch)
            {
                GlyphBillboard g = new GlyphBillboard();
                g.go = new GameObject("TiwazSealGlyph");
                // Kept across scene loads, so the root is only removed through Destroy.
                UnityEngine.Object.DontDestroyOnLoad(g.go);

                g._sr = g.go.AddComponent<SpriteRenderer>();
                g._sr.sprite = LoadSprite();
                // Each billboard gets its own sprite material from the first of these shaders that
                // Shader.Find returns.
                g._sr.sharedMaterial = new Material(
                    Shader.Find("Sprites/Default")
                    ?? Shader.Find("Unlit/Transparent")
                    ?? Shader.Find("GUI/Text Shader"));
                g._sr.color = new Color(0.92f, 0.55f, 1f, 0.88f);
                // A high sorting order draws the glyph over other sprites in the same sorting
                // layer.
                g._sr.sortingOrder = 250;
                // This starting scale is replaced on the first Update.
                g.go.transform.localScale = Vector3.one * 0.72f;

                // Mild rune seal glow below the glyph
                try
                {
                    EnsureSealMat();
                    if (s_sealMat != null)
                    {
                        // A plain sphere mesh serves as the glow; its collider is removed so it
                        // takes no part in physics.
                        GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        ring.name = "MildSeal";
                        UnityEngine.Object.Destroy(ring.GetComponent<Collider>());
                        ring.transform.SetParent(g.go.transform, false);
                        // Starts below the glyph; Update moves it to 0.5 times bodyScale below.
                        ring.transform.localPosition = Vector3.down * 0.55f;
                        ring.transform.localScale = Vector3.one * 1.15f;
                        MeshRenderer mr = ring.GetComponent<MeshRenderer>();
                        if (mr != null)
                        {
                            mr.sharedMaterial = s_sealMat;
                            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            mr.receiveShadows = false;
                        }
                        g._seal = ring.transform;
                    }
                }
                catch (Exception e) { MagiaLog.Site("TiwazSeal.Create#1", e); }

                // Small soft purple orb
                try
                {
                    EnsureOrbMat();
                    if (s_orbMat != null)
                    {
                        GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        orb.name = "PurpleOrb";
                        UnityEngine.Object.Destroy(orb.GetComponent<Collider>());
                        orb.transform.SetParent(g.go.transform, false);
                        // Sits above the glyph; Update puts it back here each frame and pulses its
                        // size.
                        orb.transform.localPosition = Vector3.up * 0.48f;
                        orb.transform.localScale = Vector3.one * 0.28f;
                        MeshRenderer mr = orb.GetComponent<MeshRenderer>();
                        if (mr != null)
                        {
                            mr.sharedMaterial = s_orbMat;
                            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            mr.receiveShadows = false;
                        }
                        g._orb = orb.transform;
                    }
                }
                catch (Exception e) { MagiaLog.Site("TiwazSeal.Create#2", e); }

                // Purple mist
                try
                {
                    // Each effect sits in its own try block, so a failure in one still leaves the
                    // others and the returned billboard usable.
                    EnsureParticleMat();
                    GameObject mistGo = new GameObject("PurpleMist");
                    mistGo.transform.SetParent(g.go.transform, false);
                    mistGo.transform.localPosition = Vector3.up * 0.35f;
                    g._mist = mistGo.AddComponent<ParticleSystem>();
                    var main = g._mist.main;
                    main.loop = true;
                    main.startLifetime = 0.9f;
                    main.startSize = 0.08f;
                    main.startSpeed = 0.12f;
                    // Negative gravity makes the mist drift upward.
                    main.gravityModifier = -0.05f;
                    main.startColor = new Color(0.72f, 0.42f, 1f, 0.45f);
                    main.maxParticles = 24;
                    // World simulation keeps emitted particles where they spawned while the glyph
                    // follows the character, leaving a trail.
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    var em = g._mist.emission;
                    em.rateOverTime = 6f;
                    var shape = g._mist.shape;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = 0.14f;
                    var col = g._mist.colorOverLifetime;
                    col.enabled = true;
                    var grad = new Gradient();
                    grad.SetKeys(
                        new[] { new GradientColorKey(new Color(0.9f, 0.6f, 1f), 0f), new GradientColorKey(new Color(0.45f, 0.15f, 0.75f), 1f) },
                        new[] { new GradientAlphaKey(0.5f, 0f), new GradientAlphaKey(0f, 1f) });
                    col.color = grad;
                    ParticleSystemRenderer pr = mistGo.GetComponent<ParticleSystemRenderer>();
                    if (pr != null && s_particleMat != null)
                    {
                        pr.sharedMaterial = s_particleMat;
                        pr.renderMode = ParticleSystemRenderMode.Billboard;
                    }
                    // Only the mist is started here and emits steadily; Update drives the ooze and
                    // bleed rates from the seal state.
                    g._mist.Play();
                }
                catch (Exception e) { MagiaLog.Site("TiwazSeal.GradientColorKey#1", e); }

                // Dark ooze below the seal
                try
                {
                    EnsureOozeMat();
                    GameObject oozeGo = new GameObject("MildOoze");
                    oozeGo.transform.SetParent(g.go.transform, false);
                    oozeGo.transform.localPosition = Vector3.down * 0.55f;
                    g._ooze = oozeGo.AddComponent<ParticleSystem>();
                    var omain = g._ooze.main;
                    omain.loop = true;
                    omain.startLifetime = 1.1f;
                    omain.startSize = 0.1f;
                    omain.startSpeed = 0.04f;
                    // Positive gravity pulls the dark ooze downward so it drips below the seal.
                    omain.gravityModifier = 0.35f;
                    omain.startColor = new Color(0.06f, 0.05f, 0.07f, 0.38f);
                    omain.maxParticles = 18;
                    omain.simulationSpace = ParticleSystemSimulationSpace.World;
                    var oem = g._ooze.emission;
                    oem.rateOverTime = 0f; // driven by bleed intensity
                    var oshape = g._ooze.shape;
                    oshape.shapeType = ParticleSystemShapeType.Sphere;
                    oshape.radius = 0.22f;
                    var ocol = g._ooze.colorOverLifetime;
                    ocol.enabled = true;
                    var ograd = new Gradient();
                    ograd.SetKeys(
                        new[] { new GradientColorKey(new Color(0.12f, 0.1f, 0.11f), 0f),
                                new GradientColorKey(new Color(0.04f, 0.03f, 0.04f), 1f) },
                        new[] { new GradientAlphaKey(0.4f, 0f), new GradientAlphaKey(0f, 1f) });
                    ocol.color = ograd;
                    ParticleSystemRenderer opr = oozeGo.GetComponent<ParticleSystemRenderer>();
                    if (opr != null && s_oozeMat != null)
                    {
                        opr.sharedMaterial = s_oozeMat;
                        opr.renderMode = ParticleSystemRenderMode.Billboard;
                    }
                }
                catch (Exception e) { MagiaLog.Site("TiwazSeal.GradientColorKey#2", e); }

                // Sparse dust while bleeding
                try
                {
                    GameObject bgo = new GameObject("BleedDust");
                    bgo.transform.SetParent(g.go.transform, false);
                    // Bleed dust starts at zero emission; Update sets 8 per second while the bleed
                    // flag is set.
                    bgo.transform.localPosition = Vector3.down * 0.1f;
                    g._bleed = bgo.AddComponent<ParticleSystem>();
                    var bmain = g._bleed.main;
                    bmain.startLifetime = 0.6f;
                    bmain.startSize = 0.05f;
                    bmain.startSpeed = 0.12f;
                    // Stronger gravity than the ooze makes the red dust fall faster.
                    bmain.gravityModifier = 0.6f;
                    bmain.startColor = new Color(0.7f, 0.05f, 0.12f, 0.55f);
                    bmain.maxParticles = 16;
                    bmain.simulationSpace = ParticleSystemSimulationSpace.World;
                    var bem = g._bleed.emission;
                    bem.rateOverTime = 0f;
                    var bshape = g._bleed.shape;
                    bshape.shapeType = ParticleSystemShapeType.Sphere;
                    bshape.radius = 0.1f;
                    ParticleSystemRenderer br = bgo.GetComponent<ParticleSystemRenderer>();
                    if (br != null && s_particleMat != null) br.sharedMaterial = s_particleMat;
                }
                catch (Exception e) { MagiaLog.Site("TiwazSeal.GradientColorKey#3", e); }

                // Timer text
                try
                {
                    GameObject tgo = new GameObject("Timer");
                    tgo.transform.SetParent(g.go.transform, false);
                    tgo.transform.localPosition = Vector3.down * 0.38f;
                    g._timer = tgo.AddComponent<TextMesh>();
                    g._timer.fontSize = 18;
                    g._timer.characterSize = 0.06f;
                    g._timer.anchor = TextAnchor.MiddleCenter;
                    g._timer.alignment = TextAlignment.Center;
                    g._timer.color = new Color(0.92f, 0.75f, 1f, 0.95f);
                    // Left empty until Update writes the remaining seconds.
                    g._timer.text = "";
                }
                catch (Exception e) { MagiaLog.Site("TiwazSeal.GradientColorKey#4", e); }

                return g;
            }

            private static void EnsureOrbMat()
            {
                if (s_orbMat != null) return;
                // The first shader found wins. Both _Color and _TintColor are set when present,
                // because only some of these shaders read _Color and the legacy particle ones read
                // _TintColor.
                Shader sh = Shader.Find("Legacy Shaders/Particles/Additive")
                            ?? Shader.Find("Particles/Additive")
                            ?? Shader.Find("Sprites/Default");
                if (sh == null) return;
                s_orbMat = new Material(sh) { name = "TiwazPurpleOrb", hideFlags = HideFlags.DontSave };
                Color c = new Color(0.78f, 0.42f, 1f, 0.42f);
                if (s_orbMat.HasProperty("_Color")) s_orbMat.SetColor("_Color", c);
                if (s_orbMat.HasProperty("_TintColor")) s_orbMat.SetColor("_TintColor", c);
            }

            private static void EnsureSealMat()
            {
                if (s_sealMat != null) return;
                Shader sh = Shader.Find("Legacy Shaders/Particles/Additive")
                            ?? Shader.Find("Particles/Additive")
                            ?? Shader.Find("Sprites/Default");
                if (sh == null) return;
                s_sealMat = new Material(sh) { name = "TiwazMildSeal", hideFlags = HideFlags.DontSave };
                // Alpha 0.11 keeps the large sphere faint so it does not hide the target.
                Color c = new Color(0.65f, 0.35f, 0.95f, 0.11f);
                if (s_sealMat.HasProperty("_Color")) s_sealMat.SetColor("_Color", c);
                if (s_sealMat.HasProperty("_TintColor")) s_sealMat.SetColor("_TintColor", c);
            }

            private static void EnsureOozeMat()
            {
                if (s_oozeMat != null) return;
                // The ooze prefers alpha-blended shaders, because additive blending cannot darken
                // what lies behind it.
                Shader sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                            ?? Shader.Find("Particles/Alpha Blended")
                            ?? Shader.Find("Legacy Shaders/Particles/Additive")
                            ?? Shader.Find("Sprites/Default");
                if (sh == null) return;
                s_oozeMat = new Material(sh) { name = "TiwazMildOoze", hideFlags = HideFlags.DontSave };
                Color c = new Color(0.08f, 0.06f, 0.07f, 0.45f);
                if (s_oozeMat.HasProperty("_Color")) s_oozeMat.SetColor("_Color", c);
                if (s_oozeMat.HasProperty("_TintColor")) s_oozeMat.SetColor("_TintColor", c);
            }

            private static void EnsureParticleMat()
            {
                if (s_particleMat != null) return;
                Shader sh = Shader.Find("Legacy Shaders/Particles/Additive")
                            ?? Shader.Find("Particles/Additive")
                            ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                            ?? Shader.Find("Sprites/Default");
                if (sh == null) return;
                s_particleMat = new Material(sh) { name = "TiwazMotes", hideFlags = HideFlags.DontSave };
                Color c = new Color(0.8f, 0.45f, 1f, 0.55f);
                if (s_particleMat.HasProperty("_Color")) s_particleMat.SetColor("_Color", c);
                if (s_particleMat.HasProperty("_TintColor")) s_particleMat.SetColor("_TintColor", c);
            }

            /// <summary>
            /// Builds the glyph texture once, in code. Each pixel takes its distance d to the
            /// nearest of three line segments, then combines an anti-aliased stroke with a Gaussian
            /// halo.
            /// </summary>
            private static Sprite LoadSprite()
            {
                if (s_sprite != null) return s_sprite;
                Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "RoT_seal_purple_glyph" };
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                var pixels = new Color32[128 * 128];
                Color glowA = new Color(0.72f, 0.38f, 1f);
                Color glowB = new Color(0.95f, 0.82f, 1f);
                // rune Tiwaz ᛏ
                Vector2[] stem = { new Vector2(0.5f, 0.1f), new Vector2(0.5f, 0.9f) };
                Vector2[] post = { new Vector2(0.5f, 0.9f), new Vector2(0.2f, 0.55f) };
                Vector2[] bar = { new Vector2(0.5f, 0.9f), new Vector2(0.8f, 0.55f) };
                float strokeR = 0.06f;
                float fadeR = 0.11f;
                // A transition width of 1.5 texels smooths the stroke edge.
                float edge = 1.5f / 128f;
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        Vector2 uv = new Vector2((x + 0.5f) / 128f, (y + 0.5f) / 128f);
                        float d = DistSeg(uv, stem[0], stem[1]);
                        d = Mathf.Min(d, DistSeg(uv, post[0], post[1]));
                        d = Mathf.Min(d, DistSeg(uv, bar[0], bar[1]));
                        // Stroke alpha is 0.5 exactly at d = 0.06 and reaches 1 or 0 within about
                        // 0.006 on either side, because edge is about 0.0117.
                        float strokeA = Mathf.Clamp01((strokeR - d) / edge + 0.5f);
                        // The halo denominator is 2·0.11²·0.25 = 0.00605. At d = 0.06 the halo is
                        // about 0.30, so the stroke's 0.5 wins; at d = 0.1 only the halo's 0.106
                        // remains.
                        float glowA2 = Mathf.Exp(-(d * d) / (2f * fadeR * fadeR * 0.25f)) * 0.55f;
                        float a = Mathf.Max(strokeA, glowA2);
                        // Pixels run from glowB on the stroke's centre line toward glowA at its
                        // edge and in the halo.
                        Color c = Color.Lerp(glowA, glowB, strokeA * Mathf.Clamp01(1f - d / strokeR));
                        pixels[y * 128 + x] = new Color(c.r, c.g, c.b, a);
                    }
                }

                tex.SetPixels32(pixels);
                // Regenerates the mipmaps needed by trilinear filtering and keeps the pixels
                // readable on the CPU.
                tex.Apply(true, false);
                // A centre pivot keeps the glyph centred on the anchor point.
                s_sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                return s_sprite;
            }

            private static float DistSeg(Vector2 p, Vector2 a, Vector2 b)
            {
                Vector2 ab = b - a;
                // Projects p onto the line through a and b, clamping t to the segment ends; the
                // 1e-6 floor avoids dividing by zero for a zero-length segment.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                return Vector2.Distance(p, a + ab * t);
            }

            // Above the head, falling back to the center point and then the feet.
            private static Vector3 SafeAnchor(Character ch)
            {
                // Offsets shrink as the reference point rises: 1.4 above the feet, 0.95 above the
                // centre, 0.45 above the head. Only x is checked for NaN on the centre point.
                if (MagiaHead.TryHead(ch, out Vector3 head))
                    return head + Vector3.up * 0.45f;
                try
                {
                    Vector3 center = ch.GetCenterPoint();
                    if (!float.IsNaN(center.x)) return center + Vector3.up * 0.95f;
                }
                catch (Exception e) { MagiaLog.Site("TiwazSeal.SafeAnchor#2", e); }
                return ch.transform.position + Vector3.up * 1.4f;
            }

            // Scale purple VFX with the target's head height, clamped so small and large creatures stay readable.
            private static float ApproxBodyScale(Character ch)
            {
                try
                {
                    float sz = 1.2f; // human-ish default
                    if (MagiaHead.TryHead(ch, out Vector3 head))
                        sz = Mathf.Clamp(Vector3.Distance(head, ch.transform.position), 0.6f, 4.5f);
                    // Head height is clamped to 0.6–4.5 and divided by 1.6. For example, 2.0 gives
                    // 1.25, 0.6 gives 0.375 raised to 0.75, and 4.5 gives 2.81 cut to 2.4.
                    return Mathf.Clamp(sz / 1.6f, 0.75f, 2.4f);
                }
                catch (Exception e) { MagiaLog.Site("TiwazSeal.L1185", e); }
                return 1f;
            }

            public void Update(Character ch, float left, bool bleed, int slowPct)
            {
                if (go == null || ch == null) return;
                // Detaches the root while keeping its world pose, so only the position set below
                // places it.
                if (go.transform.parent != null)
                {
                    try { go.transform.SetParent(null, true); }
                    catch (Exception e) { MagiaLog.Site("RuneOfTiwaz/TiwazSeal.Update#1", e); }
                }

                Vector3 anchor = SafeAnchor(ch);
                go.transform.position = anchor;

                Transform cam = GameCamera.instance != null
                    ? GameCamera.instance.transform
                    : Camera.main?.transform;
                if (cam != null)
                    go.transform.rotation = Quaternion.LookRotation(go.transform.position - cam.position);

                // scale FX with head spacing so it reads on small and big creatures.
                float bodyScale = ApproxBodyScale(ch);
                // intensity is 1 at 18 s or more left and falls to 0; harm reaches 1 at a slow of
                // 55 percent, and negative values clamp to 0.
                float intensity = Mathf.Clamp01(left / 18f);
                float harm = Mathf.Clamp01(slowPct / 55f);
                // Example: 9 s left with no slow gives 0.175 + 0.325 = 0.5; 9 s left with slowPct
                // 55 gives 0.175 + 0.65 = 0.825.
                float glow = Mathf.Clamp01(0.35f * intensity + 0.65f * Mathf.Max(intensity, harm));

                if (_sr != null)
                {
                    Color pale = Color.Lerp(new Color(0.95f, 0.62f, 1f, 0.85f), new Color(0.7f, 0.28f, 1f, 0.95f), glow);
                    _sr.color = pale;
                    // Only 35 percent of bodyScale is applied here. With glow 0.5 and bodyScale 2
                    // this gives 0.71 × 1.35 ≈ 0.96. Children inherit this root scale.
                    go.transform.localScale = Vector3.one * ((0.62f + 0.18f * glow) * Mathf.Lerp(1f, bodyScale, 0.35f));
                }

                if (_orb != null)
                {
                    try
                    {
                        _orb.localPosition = Vector3.up * 0.48f;
                        // The orb's size swings between 0.18 and 0.30 once every π seconds.
                        float pulse = 0.24f + 0.06f * Mathf.Sin(Time.time * 2f);
                        _orb.localScale = Vector3.one * pulse;
                    }
                    catch (Exception e) { MagiaLog.Site("RuneOfTiwaz/TiwazSeal.Update#2", e); }
                }

                if (_seal != null)
                {
                    try
                    {
                        // Offset and size follow bodyScale in full, on top of the root scale it
                        // inherits, so the glow grows faster than the glyph on large creatures.
                        _seal.localPosition = Vector3.down * (0.5f * bodyScale);
                        float pulse = 1.05f + 0.08f * Mathf.Sin(Time.time * 1.4f);
                        float sealS = pulse * bodyScale;
                        _seal.localScale = Vector3.one * sealS;
                    }
                    catch (Exception e) { MagiaLog.Site("RuneOfTiwaz/TiwazSeal.Update#3", e); }
                }

                if (_mist != null)
                {
                    var em = _mist.emission;
                    // Mist emission rises from 4 to 10 per second as glow goes from 0 to 1.
                    em.rateOverTime = Mathf.Lerp(4f, 10f, glow);
                    var main = _mist.main;
                    main.startSize = Mathf.Lerp(0.06f, 0.11f, glow);
                    main.startColor = Color.Lerp(new Color(0.8f, 0.48f, 1f, 0.35f), new Color(0.55f, 0.22f, 0.9f, 0.5f), glow);
                }

                if (_bleed != null)
                {
                    var em = _bleed.emission;
                    em.rateOverTime = bleed ? 8f : 0f;
                }

                if (_ooze != null)
                {
                    // Ooze follows the bleed damage rate, reaching full strength at 8 per second.
                    // For example, dps 4 gives 4.75 particles per second, size 0.095 and alpha
                    // 0.35. With the bleed flag set and no damage, it still emits 2.5 per second.
                    float dps = SE_TiwazSeal.ReadBleedDps(ch);
                    bool hasDoT = dps > 0.05f;
                    var em = _ooze.emission;
                    em.rateOverTime = bleed || hasDoT
                        ? Mathf.Lerp(2.5f, 7f, Mathf.Clamp01(dps / 8f))
                        : 0f;
                    var main = _ooze.main;
                    main.startSize = Mathf.Lerp(0.07f, 0.12f, Mathf.Clamp01(dps / 8f));
                    main.startColor = new Color(0.07f, 0.05f, 0.06f, Mathf.Lerp(0.28f, 0.42f, Mathf.Clamp01(dps / 8f)));
                }
                // The "0" format rounds to whole seconds, so 11.6 shows as "12s".
                if (_timer != null) _timer.text = left > 0.05f ? $"{left:0}s" : "";
            }

            /// <summary>
            /// Destroys the orb and seal explicitly, then the root, which takes the remaining
            /// children with it. go is nulled so the owner's null checks treat this billboard as
            /// gone.
            /// </summary>
            public void Destroy()
            {
                try { if (_orb != null) UnityEngine.Object.Destroy(_orb.gameObject); }
                catch (Exception e) { MagiaLog.Site("TiwazSeal.Destroy#1", e); }
                try { if (_seal != null) UnityEngine.Object.Destroy(_seal.gameObject); }
                catch (Exception e) { MagiaLog.Site("TiwazSeal.Destroy#2", e); }
                _orb = null;
                _seal = null;
                if (go != null) UnityEngine.Object.Destroy(go);
                go = null;
            }
        }
    }
}
