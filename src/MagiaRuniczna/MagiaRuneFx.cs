/*
 * Draws rune particle effects through three shared world-space particle systems (glow, sparks and
 * dust) that Ensure builds on demand under one persistent root, and every emitter hands single
 * particles to Emit. Networked effects go out from Event as a routed RPC carrying a small kind
 * number; OnRpc filters and rate-limits each sender before Play draws the shape locally. Tick has
 * to run every frame: it registers the RPC, runs work queued by Later, and every 0.1 s watches all
 * players for hops, long jumps and form changes while Circles animates anchors and signs. The
 * configured level scales particle counts through N, and level 0 or a headless process turns the
 * effects off.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaRuneFx
    {
        /// <summary>
        /// Stays null until Bind runs, and Level falls back to 2 meanwhile.
        /// </summary>
        internal static ConfigEntry<int> LevelCfg;

        /// <summary>
        /// Shared by every effect. Each one is built by Make under s_root, and if any of them is
        /// null Ensure rebuilds the whole set.
        /// </summary>
        private static ParticleSystem s_glow, s_spark, s_dust;
        private static GameObject s_root;
        /// <summary>
        /// Stays null until Headless can cache an answer, which it does only once ZNet.instance
        /// exists.
        /// </summary>
        private static bool? s_headless;
        /// <summary>
        /// The ZRoutedRpc instance the handler was last registered on. Comparing by reference lets
        /// EnsureRpc register again when a different instance appears.
        /// </summary>
        private static ZRoutedRpc s_reg;
        /// <summary>
        /// Route name used both when sending and when registering, so every peer must share it.
        /// </summary>
        private const string Rpc = "MR_RuneFx4256";
        private static bool s_pertho;
        /// <summary>
        /// Must run before Level reads the config. The range validator keeps stored values within 0
        /// to 2.
        /// </summary>
        internal static void Bind(ConfigFile cfg) =>
            LevelCfg = cfg.Bind("Wyglad", "EfektyRunPoziomV1", 2, new ConfigDescription(
                "0.42.56: efekty wizualne run. 2 = wysokie (domyślnie), 1 = niskie (mniej cząstek, np. na słabszy komputer), 0 = wyłączone. Ustawienie tylko tego komputera.",
                new AcceptableValueRange<int>(0, 2)));
        /// <summary>
        /// Uses 2 when Bind has not run yet, and passes the value through
        /// MagiaRuneFxRules.ClampLevel.
        /// </summary>
        internal static int Level => MagiaRuneFxRules.ClampLevel(LevelCfg != null ? LevelCfg.Value : 2);
        /// <summary>
        /// Every emitter goes through Ensure or tests On directly, so false here silences all
        /// effects.
        /// </summary>
        internal static bool On => Level > 0 && !Headless();

        /// <summary>
        /// Scales an effect's base particle count by the current level through
        /// MagiaRuneFxRules.Count. Every emitting loop below sizes itself with this.
        /// </summary>
        internal static int N(int baseCount) => MagiaRuneFxRules.Count(baseCount, Level);

        // ---------------- helpers ----------------

        internal static Color Col(MagiaRuneId id, float a = 1f)
        {
            // Copies the glyph colour and replaces only its alpha.
            Color c = MagiaRuneDisplay.GlyphColor(id); c.a = a; return c;
        }

        // No graphics device or a dedicated server: no particle systems are created.
        // The answer is cached once a network instance exists.
        private static bool Headless()
        {
            if (s_headless.HasValue) return s_headless.Value;
            // A Null graphics device type means nothing is rendered.
            var h = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            // If IsDedicated throws, the error is logged and h keeps the graphics-only answer.
            try { if (ZNet.instance != null) h |= ZNet.instance.IsDedicated(); } catch (Exception e) { MagiaLog.Site("MagiaRuneFx.Headless", e); }
            // Before a world exists the result is not cached, so a later call on a dedicated
            // server still consults IsDedicated.
            if (ZNet.instance != null) s_headless = h;
            return h;
        }

        internal static bool Near(Vector3 pos, float max = 70f)
        {
            var cam = Camera.main;
            // Compares squared distances against max*max, which avoids a square root. With no main
            // camera nothing counts as near, so the callers skip their effect.
            return cam != null && (cam.transform.position - pos).sqrMagnitude <= max * max;
        }
        // ---------------- particles ----------------

        private static ParticleSystem Make(string name, string shader, float gravity, bool shrink)
        {
            // Each system gets its own child of s_root, so destroying s_root removes all three at
            // once.
            var go = new GameObject(name);
            go.transform.SetParent(s_root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuration so it starts empty. Play at the end
            // restarts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Caps live particles at 4000 per system. Emits beyond the cap are dropped.
            main.maxParticles = 4000;
            // These are only defaults. Every particle overrides them through EmitParams in Emit.
            main.startLifetime = 1f;
            main.startSpeed = 0f; main.startSize = 0.1f;
            main.gravityModifier = gravity;
            // Emission and shape are off, so particles appear only through explicit Emit calls.
            var em = ps.emission; em.enabled = false;
            var sh = ps.shape; sh.enabled = false;
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in to full by 15% of life, eases to 0.7 at 60% and fades to 0 at the
            // end. The colour keys stay white so each particle's start colour shows unchanged.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            // Shrinking systems scale size linearly from 1 down to 0.2 over each particle's life.
            if (shrink) { var sz = ps.sizeOverLifetime; sz.enabled = true; sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f)); }

            var r = go.GetComponent<ParticleSystemRenderer>();
            // Falls back to Sprites/Default when Shader.Find returns null for the requested
            // shader.
            Shader sh2 = Shader.Find(shader); if (sh2 == null) sh2 = Shader.Find("Sprites/Default");
            r.material = new Material(sh2) { mainTexture = SoftDot() };
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Kept playing so that explicitly emitted particles simulate. With emission disabled
            // it produces nothing on its own.
            ps.Play(true);
            return ps;
        }

        /// <summary>
        /// Soft-dot texture, created once and shared by all three materials.
        /// </summary>
        private static Texture2D s_dot;

        // Programmatic soft dot for the particle materials; leaving mainTexture null gives square particles.
        // Pixel centres sit at (i + 0.5) / N.
        private static Texture2D SoftDot()
        {
            // Built once. Later calls, including the rebuilds in Ensure, reuse the same texture.
            if (s_dot != null) return s_dot;
            const int N = 32;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.name = "MR_RuneFx_dot";
            // Cached before the pixels are filled. The fill runs on this same object, so the cache
            // ends up complete.
            s_dot = t;
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Maps each pixel centre into -1..1. For x = 0 that is (0.5/32)*2-1 =
                    // -0.96875, and for x = 16 it is 0.03125.
                    float dx = (x + 0.5f) / N * 2f - 1f, dy = (y + 0.5f) / N * 2f - 1f;
                    // Gives 1 minus the distance from the centre, clamped so corners past radius 1
                    // are fully transparent. The centre pixel is at r ≈ 0.044, which gives f ≈
                    // 0.956 here and about 0.914 after squaring, an alpha of 233.
                    float f = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    f *= f;                                            // ease, (1-r)^2
                    // RGB stays white and only alpha carries the falloff, so the particle colour
                    // tints it.
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(f * 255));
                }
            s_dot.SetPixels32(px);
            // Passing makeNoLongerReadable = true uploads the pixels and drops the CPU copy, so
            // they cannot be read back afterwards.
            s_dot.Apply(false, true);
            return s_dot;
        }

        private static bool Ensure()
        {
            // Level 0 or headless returns here, so no GameObjects are ever created in those cases.
            if (!On) return false;
            // Fast path. Unity's overloaded null test also treats destroyed objects as null.
            if (s_root != null && s_glow != null && s_spark != null && s_dust != null) return true;
            try
            {
                // A partial set, with only one system destroyed, is handled by destroying the old
                // root and rebuilding all three, so no stale children remain.
                if (s_root != null) UnityEngine.Object.Destroy(s_root);
                s_root = new GameObject("MR_RuneFx");
                // Keeps the root, and with it the systems, alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(s_root);
                // Glow and sparks are additive and shrink; dust is alpha-blended and keeps its
                // size. Gravity of 0, 0.9 and 0.25 makes sparks fall fastest and glow float.
                s_glow = Make("blask", "Legacy Shaders/Particles/Additive (Soft)", 0f, true);
                s_spark = Make("iskry", "Legacy Shaders/Particles/Additive (Soft)", 0.9f, true);
                s_dust = Make("pyl", "Legacy Shaders/Particles/Alpha Blended", 0.25f, false);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneFx.Ensure", e); return false; }
        }

        private static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, Color c)
        {
            // Tolerates null, so callers can pass any of the three fields.
            if (ps == null) return;
            var ep = new ParticleSystem.EmitParams { position = pos, velocity = vel, startSize = size, startLifetime = life, startColor = c };
            // Emits exactly one particle. Its position, velocity, size, life and colour override
            // the defaults set in Make.
            ps.Emit(ep, 1);
        }

        /// <summary>
        /// Single-particle entry points for other code. Each one builds the systems on demand and
        /// does nothing while effects are off.
        /// </summary>
        internal static void Glow(Vector3 pos, Vector3 vel, float size, float life, Color c) { if (Ensure()) Emit(s_glow, pos, vel, size, life, c); }
        internal static void Spark(Vector3 pos, Vector3 vel, float size, float life, Color c) { if (Ensure()) Emit(s_spark, pos, vel, size, life, c); }
        internal static void Dust(Vector3 pos, Vector3 vel, float size, float life, Color c) { if (Ensure()) Emit(s_dust, pos, vel, size, life, c); }

        internal static void Stream(Vector3 a, Vector3 b, Color c, int count, float speed = 6f, float size = 0.12f)
        {
            if (!Ensure()) return;
            // Endpoints closer than 5 cm produce nothing, which also avoids dividing by a
            // near-zero length.
            Vector3 d = b - a; float len = d.magnitude; if (len < 0.05f) return;
            Vector3 dir = d / len;
            int n = N(count);
            for (int i = 0; i < n; i++)
            {
                float t = UnityEngine.Random.value * 0.35f;               // a little lag behind the lead
                float v = speed * UnityEngine.Random.Range(0.8f, 1.2f);
                Vector3 p = a + dir * (len * t) + UnityEngine.Random.insideUnitSphere * 0.12f;
                // Life is the time needed to cover the rest of the line at speed v, so particles
                // fade near b, with a floor of 0.15 s. For example, len 10, t 0.2 and v 6 give
                // 10*0.8/6 ≈ 1.33 s.
                Emit(s_glow, p, dir * v, size, Mathf.Max(0.15f, len * (1f - t) / v), c);
            }
        }

        internal static void Smear(Vector3 a, Vector3 b, Color c, float perMeter, float life, float size = 0.18f)
        {
            if (!Ensure()) return;
            // The count is distance times density, clamped to 2..160 before level scaling. For
            // example, 3 m at 6 per metre gives 18.
            int n = N(Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) * perMeter), 2, 160));
            // Each particle falls at a random spot inside its own 1/n slice of the line, so the
            // streak is covered evenly without gaps.
            for (int i = 0; i < n; i++)
                Emit(s_glow, Vector3.Lerp(a, b, (i + UnityEngine.Random.value) / n) + UnityEngine.Random.insideUnitSphere * 0.15f, Vector3.zero, size, life * UnityEngine.Random.Range(0.6f, 1f), c);
        }

        internal static void Ring(Vector3 center, float r, Color c, int count, float outward, float life, float size = 0.16f, bool dust = false)
        {
            if (!Ensure()) return;
            int n = N(count);
            for (int i = 0; i < n; i++)
            {
                // Jitters the angle inside each slot, so the particles spread round the whole
                // circle.
                float ang = (i + UnityEngine.Random.value) / n * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // Starts on a horizontal circle of radius r and moves radially at speed outward. A
                // negative outward makes the ring contract.
                Emit(dust ? s_dust : s_glow, center + dir * r, dir * outward, size, life, c);
            }
        }

        internal static void Burst(Vector3 pos, Color c, int count, float speed, float life, float size = 0.12f, int kind = 0)
        {
            if (!Ensure()) return;
            int n = N(count);
            // kind 1 selects sparks, 2 selects dust, and any other value selects glow.
            ParticleSystem ps = kind == 2 ? s_dust : (kind == 1 ? s_spark : s_glow);
            for (int i = 0; i < n; i++)
            {
                // Each particle takes a random direction at 40–100% of speed and 60–100% of life.
                Emit(ps, pos, UnityEngine.Random.onUnitSphere * (speed * UnityEngine.Random.Range(0.4f, 1f)), size, life * UnityEngine.Random.Range(0.6f, 1f), c);
            }
        }

        // base on the ground, at most 3 m below the given point
        internal static Vector3 OnGround(Vector3 p)
        {
            // Taking the larger of ground height and p.y - 3 lifts points below the terrain onto
            // it, but never lowers a point by more than 3 m. For example, p.y 10 with ground at 5
            // gives 7. Without ZoneSystem, p is returned unchanged.
            try { if (ZoneSystem.instance != null) p.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(p), p.y - 3f); } catch (Exception e) { MagiaLog.Site("MagiaRuneFx.OnGround", e); }
            return p;
        }

        /// <summary>
        /// Excludes null, dead, player and tamed characters, and any whose faction casts to 0.
        /// </summary>
        internal static bool Hostile(Character c) =>
            c != null && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && (int)c.GetFaction() != 0;

        // ---------------- bonds: loops that follow their host ----------------

        internal static void Attach(Component host, MagiaRuneId id, Func<float> radius = null, int variant = 0)
        {
            try
            {
                // Skipped only when headless. Level 0 does not stop the component from being
                // added.
                if (host == null || Headless()) return;
                // Adds a new MagiaRuneFxHost on every call, so attaching twice puts two components
                // on the object.
                var b = host.gameObject.AddComponent<MagiaRuneFxHost>();
                // Radius is stored as a delegate rather than a value, and null is passed through
                // as given.
                b.Id = id; b.Radius = radius; b.Variant = variant; b.Host = host;
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneFx.Attach", e); }
        }

        // ---------------- remote: filter, don't spam ----------------

        private static readonly Dictionary<long, Vector2> s_rate = new Dictionary<long, Vector2>();
        private static void EnsureRpc()
        {
            // Registers once per ZRoutedRpc instance. The reference check makes a replaced
            // instance get its own registration.
            if (ZRoutedRpc.instance == null || ReferenceEquals(s_reg, ZRoutedRpc.instance)) return;
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(Rpc, OnRpc);
            // Rate state is cleared with each registration, so counters from an earlier instance
            // do not carry over.
            s_reg = ZRoutedRpc.instance; s_rate.Clear();
        }

        private static void OnRpc(long sender, int kind, Vector3 a, Vector3 b)
        {
            try
            {
                var p = Player.m_localPlayer;
                // Plays only on a peer that has a local player and effects enabled.
                if (p == null || !On) return;
                // MagiaRuneFxRules.RpcOk receives the kind, both points and the local player's
                // distance to a, and its answer decides whether the message is accepted.
                if (!MagiaRuneFxRules.RpcOk(kind, a.x, a.y, a.z, b.x, b.y, b.z, Vector3.Distance(p.transform.position, a))) return;
                // A first message from a sender finds no entry and reads the zero vector, meaning
                // time 0 and count 0.
                Vector2 prev; s_rate.TryGetValue(sender, out prev);
                // Per-sender rate state is packed into a Vector2: x holds a time and y a count,
                // cast back to int.
                float t = prev.x; int n = (int)prev.y;
                bool ok = MagiaRuneFxRules.RateOk(ref t, ref n, Time.time);
                // Written back even when the message is rejected, so RateOk's updates to t and n
                // are kept.
                s_rate[sender] = new Vector2(t, n);
                if (!ok) return;
                Play(kind, a, b);
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneFx.OnRpc", e); }
        }

        /// <summary>Broadcasts the effect to every peer; without a routed RPC it plays locally.</summary>
        internal static void Event(int kind, Vector3 a, Vector3 b)
        {
            try
            {
                // Registers before sending. Target 0 addresses every peer, and when an instance
                // exists this peer gets its effect only through that routed call, not a direct
                // Play.
                EnsureRpc();
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, kind, a, b);
                else Play(kind, a, b);
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneFx.Event", e); }
        }

        private static void Play(int kind, Vector3 a, Vector3 b)
        {
            // The 120 m cull uses the local camera, so each receiving peer decides on its own.
            if (!On || !Near(a, 120f)) return;
            // Kinds other than 1, 2 and 3 fall through and draw nothing.
            switch (kind)
            {
                case 1: // uruz: ground shockwave along the push, glow and dust, flat not vertical
                {
                    // Flattens the push to horizontal, so the wave hugs the ground.
                    var away = b - a; away.y = 0;
                    // Floors the length at 1 m so dir stays finite. UruzPush already keeps it
                    // between 1 and 40.
                    float len = Mathf.Max(1f, away.magnitude);
                    Vector3 dir = away / len, perp = Vector3.Cross(Vector3.up, dir);
                    Vector3 c = OnGround(a);
                    Color gl = Col(MagiaRuneId.Uruz, 0.7f), du = new Color(0.55f, 0.5f, 0.42f, 0.35f);
                    int n = N(46);
                    for (int i = 0; i < n; i++)
                    {
                        float side = UnityEngine.Random.Range(-1f, 1f);
                        // A speed of len/0.45 carries a full-speed glow particle roughly the push
                        // length in its 0.45 s life. For example, 10 m gives about 22.2 m/s,
                        // scaled by 0.5–1.
                        Vector3 along = (dir + perp * side * 0.45f).normalized * (len / 0.45f) * UnityEngine.Random.Range(0.5f, 1f);
                        Vector3 p = c + perp * side * 0.6f + Vector3.up * UnityEngine.Random.Range(0.05f, 0.5f);
                        // Even indices emit glow and odd ones emit dust, slowed to 70% with a
                        // slight lift, so the mix is half and half.
                        if (i % 2 == 0) Emit(s_glow, p, along, 0.22f, 0.45f, gl);
                        else Emit(s_dust, p, along * 0.7f + Vector3.up * 0.6f, 0.5f, 0.9f, du);
                    }
                    return;
                }
                case 2: // pertho rescue: collapse into the point, then a burst, rings and an ascending column
                {
                    var fa = new { a };
                    Color c = Col(MagiaRuneId.Pertho, 0.9f), cw = Color.Lerp(c, Color.white, 0.6f);
                    // mid is chest height, 1 m up. g is just above the ground, where the rings are
                    // drawn.
                    Vector3 mid = fa.a + Vector3.up * 1f, g = OnGround(fa.a) + Vector3.up * 0.1f;
                    int n = N(50);
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 d = UnityEngine.Random.onUnitSphere; float r = UnityEngine.Random.Range(1.6f, 2.6f);
                        // A speed of r/0.28 over a 0.28 s life brings each particle to mid just as
                        // it dies. For example, r 2 gives about 7.1 m/s inward.
                        Emit(s_glow, mid + d * r, -d * (r / 0.28f), 0.1f, 0.28f, c);
                    }
                    // Due when the collapse converges. It runs from Tick, which is why Ensure is
                    // checked again, since effects may have been turned off by then.
                    Later(0.28f, () =>
                    {
                        if (!Ensure()) return;
                        int m = N(70);
                        for (int i = 0; i < m; i++)
                        {
                            Vector3 d = UnityEngine.Random.onUnitSphere;
                            Emit(s_spark, mid + d * 1.1f, d * UnityEngine.Random.Range(1.5f, 4.5f), 0.14f, 0.9f, i % 3 == 0 ? cw : c);
                        }
                        // A single large, short-lived glow particle serves as the flash at mid.
                        Emit(s_glow, mid, Vector3.zero, 2.4f, 0.25f, new Color(cw.r, cw.g, cw.b, 0.5f));
                        Ring(g, 0.4f, cw, 40, 6f, 0.5f, 0.22f);
                        Column(fa.a, cw, 0.5f, 40, 3.5f, false);
                    });
                    // The follow-up rings at 0.5 s and 0.75 s get slower and longer-lived, so the
                    // wave fades outward.
                    Later(0.5f, () => Ring(g, 0.4f, c, 32, 3.5f, 0.8f));
                    Later(0.75f, () => { Ring(g, 0.4f, c, 24, 2f, 1f, 0.12f); Swirl(fa.a, c, 0.9f, 26, 1.8f); });
                    return;
                }
                case 3: // pertho arrival ring
                {
                    var fa = new { a };
                    Color c = Col(MagiaRuneId.Pertho, 0.85f), cw = Color.Lerp(c, Color.white, 0.5f);
                    Vector3 g = OnGround(fa.a) + Vector3.up * 0.1f;
                    // With down set to true, particles start 4.5 m up and fall to the feet.
                    Column(fa.a, cw, 0.45f, 50, 4.5f, true);
                    Swirl(fa.a, c, 1.1f, 44, 2.2f);
                    Later(0.3f, () => { Ring(g, 0.3f, cw, 44, 5f, 0.6f, 0.2f); Burst(fa.a + Vector3.up * 0.4f, c, 22, 3f, 0.9f, 0.09f, 1); });
                    Later(0.55f, () => Ring(g, 0.3f, c, 30, 3f, 0.8f, 0.13f));
                    return;
                }
            }
        }

        internal static void Swirl(Vector3 feet, Color c, float r, int count, float height, bool dust = false)
        {
            if (!Ensure()) return;
            int n = N(count);
            for (int i = 0; i < n; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Taken perpendicular to dir in the horizontal plane, so the motion runs
                // tangentially around the feet.
                Vector3 swirl = new Vector3(-dir.z, 0f, dir.x);
                float life = UnityEngine.Random.Range(0.7f, 1.3f);
                Emit(dust ? s_dust : s_glow, feet + dir * r * UnityEngine.Random.Range(0.6f, 1f) + Vector3.up * UnityEngine.Random.Range(0f, 0.4f),
                    swirl * 2.4f + Vector3.up * (height / life), dust ? 0.3f : 0.14f, life, c);
            }
        }

        // ---------------- public triggers (called from the rune hooks) ----------------

        internal static void UruzPush(Vector3 origin, Vector3 fwd, float range)
        {
            // Clamps the range to 1..40 m. A zero fwd normalises to zero, which puts b at origin.
            Event(1, origin, origin + fwd.normalized * Mathf.Clamp(range, 1f, 40f));
        }

        /// <summary>
        /// Sends the player position as both a and b. Kinds 2 and 3 in Play read only a.
        /// </summary>
        internal static void PerthoRescue(Player p) { if (p != null) Event(2, p.transform.position, p.transform.position); }
        internal static void PerthoArrive(Player p) { if (p != null) Event(3, p.transform.position, p.transform.position); }

        /// <summary>
        /// Starting at -99 lets the first wave pass the 1.5 s gate immediately.
        /// </summary>
        private static float s_mannazAt = -99f;

        // ---------------- Mannaz: a ring wave running out from the wielder's feet ----------------
        // At most once every 1.5 s, two rings: one on the ground and one at chest height.
        internal static void MannazWave(Player p)
        {
            if (p == null || !On || Time.time - s_mannazAt < 1.5f) return;
            s_mannazAt = Time.time;
            Color c = Col(MagiaRuneId.Mannaz, 0.55f);
            Vector3 g = OnGround(p.transform.position) + Vector3.up * 0.15f;
            // Rings move out at 22 m/s for 1.6 s, so the wave ends about 0.6 + 35.2 ≈ 36 m from
            // the feet.
            Ring(g, 0.6f, c, 90, 22f, 1.6f, 0.3f);
            Ring(g + Vector3.up * 1.2f, 0.6f, c, 60, 22f, 1.6f, 0.22f);
        }

        // ---------------- Uruz: gauge shimmer, strength as an intensity ----------------
        // fill (0 .. 1) steers the alpha and the radius of the shimmer around the chest.

        private static float s_uruzAt = 0f;
        internal static void UruzShimmer(Vector3 chest, float fill)
        {
            // Draws at most once per 0.06 s, and only within 45 m of the camera.
            if (!On || Time.time < s_uruzAt || !Near(chest, 45f)) return;
            s_uruzAt = Time.time + 0.06f;
            // fill 0 gives alpha 0.35 and radius 0.55; fill 1 gives alpha 0.6 and radius 0.85.
            Color c = Col(MagiaRuneId.Uruz, 0.35f + 0.25f * fill);
            int n = N(2);
            for (int i = 0; i < n; i++)
            {
                Vector3 p = UnityEngine.Random.onUnitSphere * (0.55f + 0.3f * fill);
                // (p.z, 0, -p.x) is horizontal and perpendicular to p, so the glints circle the
                // chest while they rise.
                Glow(chest + p, Vector3.up * UnityEngine.Random.Range(0.6f, 1.6f) + new Vector3(p.z, 0, -p.x) * 1.6f, 0.09f, 0.4f, c);
            }
        }

        // ---------------- Isaz: chips off where the blow landed ----------------
        // concentrated hits throw more and faster stone chips; the gate limits it to one burst per 0.08 s.
        private static float s_isazAt = 0f;
        internal static void IsazChips(Vector3 hit, bool concentrated)
        {
            if (!On || Time.time < s_isazAt || !Near(hit, 50f)) return;
            s_isazAt = Time.time + 0.08f;
            Color stone = new Color(0.62f, 0.6f, 0.58f, 0.8f);
            // Grey stone chips use sparks (kind 1) and the rune tint uses glow (kind 0). A
            // concentrated hit gets 5+3 particles instead of 3+2, before level scaling.
            Burst(hit, stone, concentrated ? 5 : 3, concentrated ? 3.2f : 2.2f, 0.7f, 0.07f, 1);
            Burst(hit, Col(MagiaRuneId.Isaz, 0.8f), concentrated ? 3 : 2, 1.5f, 0.35f, 0.1f, 0);
            // About 30% of the bursts add one slow, rising dust puff.
            if (UnityEngine.Random.value < 0.3f) Dust(hit, Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.4f, 0.5f, 1.1f, new Color(0.5f, 0.5f, 0.5f, 0.25f));
        }

        // Ingwaz: a flick of earth, dust and rune glow where the ground was worked.
        internal static void IngwazPatch(Vector3 at)
        {
            if (!On || !Near(at, 50f)) return;
            // Earth-coloured sparks, large faint dust and rune glow. There is no time gate, so
            // every call emits.
            Burst(at, new Color(0.72f, 0.58f, 0.4f, 0.9f), 8, 1.6f, 0.9f, 0.07f, 1);
            Burst(at, new Color(0.7f, 0.65f, 0.55f, 0.3f), 4, 0.5f, 1.4f, 0.45f, 2);
            Burst(at, Col(MagiaRuneId.Ingwaz, 0.7f), 4, 0.8f, 0.6f, 0.1f, 0);
        }

        // Eihwaz: a thin motion trail streaming behind the wielder while moving fast.
        private static float s_eihwazAt = 0f;
        internal static void EihwazTrail(Player p)
        {
            // The 0.05 s gate applies only to the local player, so calls for other players are not
            // throttled here.
            if (p == null || !On || (Time.time < s_eihwazAt && p == Player.m_localPlayer)) return;
            if (p == Player.m_localPlayer) s_eihwazAt = Time.time + 0.05f;
            var v = p.GetVelocity(); float sp = v.magnitude;
            bool airborne = !p.IsOnGround(), swimming = p.IsSwimming();
            // Thresholds are 5.2 m/s in general, over 2 m/s when airborne and over 1.2 m/s when
            // swimming. Swimming at 1.5 m/s passes; walking on the ground at 4 m/s does not.
            if (sp < 5.2f && !(airborne && sp > 2f) && !(swimming && sp > 1.2f)) return;
            if (!Near(p.transform.position, 45f)) return;
            Color c = Col(MagiaRuneId.Eihwaz, 0.55f);
            // Points opposite the velocity. Below 0.1 m/s it falls back to opposite the facing
            // direction.
            Vector3 back = sp > 0.1f ? -v / sp : -p.transform.forward;
            int n = N(2);
            for (int i = 0; i < n; i++)
            {
                // While swimming the particles stay within 0.5 m of the position instead of 1.3 m.
                Glow(p.transform.position + Vector3.up * UnityEngine.Random.Range(0.15f, swimming ? 0.5f : 1.3f)
                    + back * 0.3f + UnityEngine.Random.insideUnitSphere * 0.2f, back * 0.6f + Vector3.down * 0.15f, 0.16f, 0.55f, c);
            }
        }

        // ---------------- the watcher: things that don't run a loop of their own ----------------

        private static float s_watchAt;
        /// <summary>
        /// Last watched position per player, used to measure how far each moved between 0.1 s
        /// passes.
        /// </summary>
        private static readonly Dictionary<Player, Vector3> s_lastPos = new Dictionary<Player, Vector3>();
        /// <summary>
        /// Last form per player from AnsuzEnvironment.FormOf, or -1 when that call failed.
        /// </summary>
        private static readonly Dictionary<Player, int> s_lastForm = new Dictionary<Player, int>();
        /// <summary>
        /// Reused scratch list for pruning departed players without allocating a new list.
        /// </summary>
        private static readonly List<Player> s_gone = new List<Player>();
        /// <summary>
        /// Delayed work as pairs of due time and action. Only Tick runs and removes these entries.
        /// </summary>
        private static readonly List<KeyValuePair<float, Action>> s_later = new List<KeyValuePair<float, Action>>();
        // scheduled work, capped at 64 pending entries
        private static void Later(float sec, Action a) { if (s_later.Count < 64) s_later.Add(new KeyValuePair<float, Action>(Time.time + sec, a)); }

        internal static void Tick()
        {
            try
            {
                // not on a world yet: drop the player cache and skip the work
                if (ZNet.instance == null) { s_lastPos.Clear(); s_lastForm.Clear(); return; }
                // Runs every frame, so incoming effects are handled even before this peer sends
                // any.
                EnsureRpc();
                // With effects off, pending work is dropped rather than held for later.
                if (!On) { s_later.Clear(); return; }
                // Iterating backwards lets RemoveAt run without skipping entries. Each action is
                // removed before it runs, so one that throws runs only once. Actions it queues are
                // appended beyond i and wait for the next frame.
                for (int i = s_later.Count - 1; i >= 0; i--)
                    if (Time.time >= s_later[i].Key) { var a = s_later[i].Value; s_later.RemoveAt(i); try { a(); } catch (Exception e) { MagiaLog.Site("MagiaRuneFx.Later", e); } }
                // Everything below runs at most once every 0.1 s.
                if (Time.time < s_watchAt) return;
                s_watchAt = Time.time + 0.1f;

                try { Circles(); } catch (Exception e) { MagiaLog.Site("MagiaRuneFx.Circles", e); }

                var ps = Player.GetAllPlayers();
                for (int k = 0; k < ps.Count; k++)
                {
                    var p = ps[k]; if (p == null) continue;
                    var pos = p.transform.position;
                    Vector3 prev;
                    // A player seen for the first time only has its position recorded, so no
                    // effect fires on the first pass.
                    if (s_lastPos.TryGetValue(p, out prev))
                    {
                        float d = Vector3.Distance(prev, pos);
                        bool tele = false; try { tele = p.IsTeleporting(); } catch (Exception e) { MagiaLog.Site("MagiaRuneFx.Tick#tele", e); }
                        // MagiaRuneFxRules.IsHop judges the distance. Teleporting players and
                        // those beyond 90 m of the camera get no hop trail.
                        if (MagiaRuneFxRules.IsHop(d) && !tele && Near(pos, 90f)) RaidhoHop(prev, pos);
                        else if (d > 60f && MagiaRuneFxRules.Finite(d))
                        {
                            // A move of more than 60 m counts as Raidho travel only next to an
                            // anchor. Each end is drawn on its own, when it lies within 60 m of
                            // the camera.
                            if (Near(prev, 60f) && AtAnchor(prev)) RaidhoDepart(prev);
                            if (Near(pos, 60f) && AtAnchor(pos)) RaidhoArrive(pos);
                        }
                    }
                    s_lastPos[p] = pos;

                    int f = -1; try { f = RuneOfAnsuz.AnsuzEnvironment.FormOf(p); } catch (Exception e) { MagiaLog.Site("MagiaRuneFx.Tick#form", e); }
                    // A changed form plays Morph. On first sighting there is no old form, so
                    // nothing plays.
                    int ol; if (s_lastForm.TryGetValue(p, out ol) && ol != f && Near(pos, 60f)) Morph(pos);
                    s_lastForm[p] = f;
                }
                // Pruning happens only when the cache holds more entries than there are players.
                // Unity's null check also catches destroyed Player keys.
                if (s_lastPos.Count > ps.Count)
                {
                    s_gone.Clear();
                    foreach (var kv in s_lastPos) if (kv.Key == null || !ps.Contains(kv.Key)) s_gone.Add(kv.Key);
                    // Removes the entry from both maps, so form state does not outlive position
                    // state.
                    for (int i = 0; i < s_gone.Count; i++) { s_lastPos.Remove(s_gone[i]); s_lastForm.Remove(s_gone[i]); }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneFx.Tick", e); }
        }

        // ---------------- geometry helpers ----------------

        private static Vector3 Rnd2()
        {
            // Returns a random horizontal unit vector.
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        }

        internal static void Column(Vector3 feet, Color c, float r, int count, float height, bool down = false)
        {
            if (!Ensure()) return;
            int n = N(count);
            for (int i = 0; i < n; i++)
            {
                // Adds a random horizontal offset of 30–100% of r.
                Vector3 d = Rnd2() * r * UnityEngine.Random.Range(0.3f, 1f);
                float life = UnityEngine.Random.Range(0.35f, 0.7f);
                // A speed of height/life carries each particle the full height during its life.
                // For example, height 5 and life 0.5 give 10 m/s.
                float v = height / life;
                // When down is set, particles start at height above the feet and travel down.
                // Otherwise they start within 0.3 m of the feet and rise.
                Emit(s_glow, feet + d + Vector3.up * (down ? height : UnityEngine.Random.Range(0f, 0.3f)),
                    (down ? Vector3.down : Vector3.up) * v, 0.09f, life, c);
            }
        }

        // ---------------- Raidho: hop trail, departure collapse, arrival upsurge ----------------

        private static void RaidhoHop(Vector3 from, Vector3 to)
        {
            if (!Ensure()) return;
            Color c = Col(MagiaRuneId.Raidho, 0.75f), cw = Color.Lerp(c, Color.white, 0.5f);
            // Both ends are raised 1 m, to roughly body height.
            Vector3 fr = from + Vector3.up * 1f, t = to + Vector3.up * 1f;
            // Lines shorter than 10 cm are skipped, which also avoids dividing by a near-zero
            // length.
            Vector3 dir = t - fr; float len = dir.magnitude; if (len < 0.1f) return;
            dir /= len;
            // u is horizontal and perpendicular to the line. For a vertical hop the cross product
            // vanishes, so u falls back to world right.
            Vector3 u = Vector3.Cross(Vector3.up, dir); if (u.sqrMagnitude < 0.01f) u = Vector3.right; u.Normalize();
            // v is perpendicular to both dir and u, so u and v span the circle the helix winds
            // around.
            Vector3 v = Vector3.Cross(dir, u);
            // a collapse into the start point
            { int n = N(36); for (int i = 0; i < n; i++) { var d = UnityEngine.Random.onUnitSphere; Emit(s_glow, fr + d * 1.1f, -d * 3.5f, 0.1f, 0.3f, c); } }
            Column(from, c, 0.35f, 22, 1.8f, false);
            // a streak along the line itself
            Smear(fr, t, cw, 6f, 0.55f, 0.2f);
            // a double helix around the line, 1.6 radians per metre, built on the orthogonal u and v
            { int n = N(Mathf.Clamp(Mathf.CeilToInt(len * 7f), 8, 220));
              for (int i = 0; i < n; i++)
            {
                // w winds 1.6 rad per metre. A 5 m line gives 8 rad, about 1.27 turns.
                float t0 = (i + UnityEngine.Random.value) / n, w = t0 * len * 1.6f;
                Vector3 o = (u * Mathf.Cos(w) + v * Mathf.Sin(w)) * 0.45f;
                Vector3 p = Vector3.Lerp(fr, t, t0);
                float size = 0.5f + 0.6f * t0;      // lifetime grows toward the destination
                Emit(s_glow, p + o, o * 0.6f, 0.1f, size, c);
                // The mirrored offset forms the second strand, which drifts outward opposite the
                // first.
                Emit(s_glow, p - o, -o * 0.6f, 0.1f, size, c);
            } }
            Vector3 g2 = OnGround(to) + Vector3.up * 0.1f;
            // The second ring follows 0.12 s later, slower and longer-lived.
            Ring(g2, 0.3f, cw, 40, 6f, 0.5f, 0.18f); Later(0.12f, () => Ring(g2, 0.3f, c, 30, 3.5f, 0.7f, 0.14f));
            Swirl(to, c, 0.8f, 30, 1.8f);
            Burst(t, cw, 14, 2.5f, 0.4f, 0.08f, 1);
        }

        private static void RaidhoDepart(Vector3 feet)
        {
            Color c = Col(MagiaRuneId.Raidho, 0.8f);
            // A negative outward of 4 m/s for 0.4 s covers exactly the 1.6 m radius, so the ring
            // closes on the centre.
            Ring(OnGround(feet) + Vector3.up * 0.1f, 1.6f, c, 44, -4f, 0.4f, 0.14f);
            Swirl(feet, c, 1f, 40, 2.4f);
            Later(0.15f, () => Column(feet, Color.Lerp(c, Color.white, 0.5f), 0.4f, 60, 5f, false));
        }

        private static void RaidhoArrive(Vector3 feet)
        {
            Color c = Col(MagiaRuneId.Raidho, 0.8f);
            Vector3 g2 = OnGround(feet) + Vector3.up * 0.1f;
            // Falls from 5 m onto the arrival point before the delayed rings spread out.
            Column(feet, Color.Lerp(c, Color.white, 0.5f), 0.4f, 60, 5f, true);
            Later(0.3f, () => { Ring(g2, 0.3f, Color.Lerp(c, Color.white, 0.4f), 54, 7f, 0.6f, 0.2f); Swirl(feet, c, 0.9f, 34, 2f); });
            Later(0.5f, () => Ring(g2, 0.3f, c, 36, 4f, 0.8f, 0.14f));
        }

        private static bool AtAnchor(Vector3 p)
        {
            var all = RuneOfRaidho.RaidhoAnchor.s_all;
            // 36 is 6 squared, so this checks for any anchor within 6 m.
            for (int i = 0; i < all.Count; i++) if (all[i] != null && (all[i].transform.position - p).sqrMagnitude < 36f) return true;
            return false;
        }

        // ---------------- Circles: glints around anchors and signs, livelier as a player comes close ----------------

        private static float s_circleSlow;
        private static void Circles()
        {
            // slow becomes true at most once per 1.6 s and gates the heavier extras below.
            bool slow = Time.time >= s_circleSlow;
            if (slow) s_circleSlow = Time.time + 1.6f;

            var all = Player.GetAllPlayers();
            var anchors = RuneOfRaidho.RaidhoAnchor.s_all;
            for (int i = 0; i < anchors.Count; i++)
            {
                // Null and inactive anchors are skipped.
                var a = anchors[i]; if (a == null || !a.IsActive) continue;
                Vector3 g = a.transform.position; if (!Near(g, 40f)) continue;
                Color c = Col(MagiaRuneId.Raidho, 0.6f);

                // 0 .. 1 over (1.5 .. 6.5] m from the nearest player: more and faster glints as they close
                float close = 0f;
                // Uses the nearest player: close is 1 within 1.5 m, 0 beyond 6.5 m, and linear in
                // between. A player at 4 m gives 1 - 0.5 = 0.5.
                for (int k = 0; k < all.Count; k++) if (all[k] != null) close = Mathf.Max(close, 1f - Mathf.Clamp01((Vector3.Distance(all[k].transform.position, g) - 1.5f) / 5f));

                // Gives 1 to 4 glints per pass before level scaling. close 0.5 gives
                // RoundToInt(2.5) = 2 extra, for 3.
                int n = N(1 + Mathf.RoundToInt(3f * close));
                for (int k = 0; k < n; k++)
                {
                    Vector3 d = Rnd2(), t = new Vector3(-d.z, 0f, d.x);
                    float rr = UnityEngine.Random.Range(0.5f, 1.1f);
                    // Velocity combines a tangential swirl, a rise and a pull toward the anchor,
                    // and all three grow with close. The colour also whitens with close.
                    Glow(g + d * rr + Vector3.up * UnityEngine.Random.Range(-0.2f, 0.3f), t * (1.2f + 2.5f * close) + Vector3.up * (0.5f + 1.2f * close) - d * (0.3f + 0.5f * close), 0.08f, 1.1f, Color.Lerp(c, Color.white, 0.4f * close));
                }
                // On slow passes a short radial streak runs out from the anchor.
                if (slow) { Vector3 pd = Rnd2(); Smear(g + pd * 0.3f, g + pd * 1.6f, c, 6f, 0.9f, 0.07f); }
            }

            // Pertho signs: rising sparks, brighter when bound
            var signs = RuneOfPertho.PerthoSign.All;
            for (int i = 0; i < signs.Count; i++)
            {
                var s = signs[i]; if (s == null) continue;
                Vector3 g = s.transform.position; if (!Near(g, 40f)) continue;
                Color c = Col(MagiaRuneId.Pertho, s.Bound ? 0.75f : 0.45f);
                // The spawn chance per pass is 0.5 when bound and 0.25 otherwise, scaled by
                // MagiaRuneFxRules.Mult(Level).
                if (UnityEngine.Random.value < (s.Bound ? 0.5f : 0.25f) * MagiaRuneFxRules.Mult(Level))
                {
                    Vector3 d = Rnd2() * UnityEngine.Random.Range(0.1f, 0.8f);
                    Spark(g + d + Vector3.up * 0.1f, Vector3.up * UnityEngine.Random.Range(2.2f, 3.6f) + Rnd2() * 0.5f, 0.07f, 0.8f, c);
                }
                // three faint orbiting glints
                float ph = Time.time * 0.7f + i;
                for (int j = 0; j < 3; j++)
                {
                    // Three glints 120° apart. The phase moves 0.7 rad/s and is offset by i, so
                    // neighbouring signs do not orbit in step.
                    float ang = ph + j * Mathf.PI * 2f / 3f;
                    Glow(g + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.9f + Vector3.up * (0.4f + 0.15f * Mathf.Sin(ph * 2f + j)), Vector3.zero, 0.09f, 0.18f, c);
                }
                // Bound signs also get a small ring on slow passes.
                if (slow && s.Bound) Ring(g + Vector3.up * 0.08f, 0.2f, c, 22, 1.1f, 1.2f, 0.07f);
            }
        }

        // ---------------- Ansuz: morph flair ----------------

        private static void Morph(Vector3 feet)
        {
            if (!Ensure()) return;
            Color c = Col(MagiaRuneId.Ansuz, 0.85f);
            Vector3 chest = feet + Vector3.up * 1f;
            int n = N(70);
            for (int i = 0; i < n; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                // Even indices burst outward from near the chest. Odd ones start 1.2–2 m out and
                // converge at r/0.6, reaching the chest as their 0.6 s life ends.
                if (i % 2 == 0) Emit(s_glow, chest + d * 0.3f, d * UnityEngine.Random.Range(1.5f, 3.5f), 0.14f, 0.45f, c);
                else { float r = UnityEngine.Random.Range(1.2f, 2f); Emit(s_glow, chest + d * r, -d * (r / 0.6f), 0.12f, 0.6f, c); }
            }
        }
    }
}
