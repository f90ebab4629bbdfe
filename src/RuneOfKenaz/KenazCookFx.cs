/*
 * Draws glowing ember effects above the meat pieces KenazCook is cooking, plus one-shot flashes
 * for finished conversions. Each tick KenazCook calls Begin, then Mark for every cooking piece,
 * then End. End keeps at most eight effects on the candidates nearest the camera, reuses existing
 * ones by instance id and fades out the rest. Clear fades all of them when cooking stops. Flash
 * works on its own, limited to twelve bursts per one-second window within 70 m of the camera. All
 * particle systems share one lazily built material with a drawn soft-disc texture.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using MagiaRuniczna;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuneOfKenaz
{
    // Efekt wizualny pieczenia: nad kawałkami, które KenazCook piecze w bieżącym tiku,
    // wisi żar i miękka poświata. Tyka go KenazCook.Run (Begin/Mark/End).
    internal static class KenazCookFx
    {
        /// <summary>
        /// Looping embers take a random start colour between Ember1 and Ember2; flash sparks take
        /// one between Ember1 and FlashCol.
        /// </summary>
        private static readonly Color Ember1 = new Color(1f, 0.78f, 0.32f, 0.95f);
        private static readonly Color Ember2 = new Color(1f, 0.45f, 0.12f, 0.9f);
        /// <summary>
        /// The low alpha of 0.2 keeps the overlapping glow particles faint.
        /// </summary>
        private static readonly Color GlowCol = new Color(1f, 0.5f, 0.16f, 0.2f);
        private static readonly Color FlashCol = new Color(1f, 0.82f, 0.45f, 0.6f);

        /// <summary>
        /// The material and texture are created once and reused by every particle renderer.
        /// </summary>
        private static Material s_mat;
        private static Texture2D s_tex;
        /// <summary>
        /// Live effects keyed by ItemDrop instance id; each entry owns its root GameObject until
        /// Stop hands it over to delayed destruction.
        /// </summary>
        private static readonly Dictionary<int, Fx> s_fx = new Dictionary<int, Fx>(8);
        /// <summary>
        /// Items marked since Begin, possibly including duplicates; emptied at the end of End.
        /// </summary>
        private static readonly List<ItemDrop> s_cand = new List<ItemDrop>(16);
        /// <summary>
        /// Squared camera distances, matching s_cand by index; a picked or null entry is set to
        /// float.MaxValue.
        /// </summary>
        private static readonly List<float> s_dist = new List<float>(16);
        /// <summary>
        /// Ids that keep an effect after this End; every other id in s_fx is stopped.
        /// </summary>
        private static readonly HashSet<int> s_want = new HashSet<int>();
        /// <summary>
        /// Scratch list, so s_fx is not modified while it is being enumerated.
        /// </summary>
        private static readonly List<int> s_drop = new List<int>(8);

        // Limit błysków na sekundę.
        private static float s_flashSec;
        /// <summary>
        /// Flashes started in the current window; together with s_flashSec this forms a fixed
        /// one-second window, not a sliding one.
        /// </summary>
        private static int s_flashN;

        /// <summary>
        /// One effect: the item it follows and the root that holds the ember and glow particle
        /// systems.
        /// </summary>
        private sealed class Fx
        {
            public ItemDrop Item;
            public GameObject Root;
            public ParticleSystem Embers;
            public ParticleSystem Glow;
        }

        // Wyłączany opcją CookFx.
        internal static bool Enabled
        {
            // A missing config entry counts as enabled.
            get { return RuneOfKenazPlugin.CookFx == null || RuneOfKenazPlugin.CookFx.Value; }
        }

        internal static void Begin() { s_cand.Clear(); }
        internal static void Mark(ItemDrop it) { if (it != null) s_cand.Add(it); }

        // Uzgadnia efekty z bieżącym tikiem: 8 najbliższych kamerze kawałków dostaje efekt,
        // pozostałe są wygaszane.
        internal static void End()
        {
            try
            {
                s_want.Clear();
                // When effects are disabled or nothing was marked, s_want stays empty, so the loop
                // below stops every existing effect.
                if (s_cand.Count > 0 && Enabled)
                {
                    Vector3 cam = CamPos();
                    s_dist.Clear();
                    for (int i = 0; i < s_cand.Count; i++)
                        s_dist.Add(s_cand[i] != null ? (s_cand[i].transform.position - cam).sqrMagnitude : float.MaxValue);
                    int take = Math.Min(8, s_cand.Count);
                    // Repeated minimum selection instead of sorting: each of up to eight passes
                    // takes the nearest unpicked candidate, e.g. 20 candidates cost 8×20
                    // comparisons.
                    for (int t = 0; t < take; t++)
                    {
                        int bi = -1; float bd = float.MaxValue;
                        for (int i = 0; i < s_cand.Count; i++) if (s_dist[i] < bd) { bd = s_dist[i]; bi = i; }
                        // This happens when every remaining distance is float.MaxValue, e.g. only
                        // null items are left.
                        if (bi < 0) break;
                        s_dist[bi] = float.MaxValue;
                        ItemDrop it = s_cand[bi];
                        if (it == null) continue;
                        int id = it.GetInstanceID();
                        // An item marked twice is handled once, but the duplicate still uses up
                        // one of the eight picks.
                        if (!s_want.Add(id)) continue;
                        Fx fx;
                        // An effect is rebuilt when none exists or when its root was destroyed
                        // elsewhere.
                        if (!s_fx.TryGetValue(id, out fx) || fx == null || fx.Root == null)
                        {
                            fx = Build(it);
                            // Build failed, so the id is not kept, and any old entry for it is
                            // stopped below.
                            if (fx == null) { s_want.Remove(id); continue; }
                            s_fx[id] = fx;
                        }
                        fx.Item = it;
                        // Effects follow their item every tick, 0.12 above its position, the same
                        // offset Build uses.
                        fx.Root.transform.position = it.transform.position + Vector3.up * 0.12f;
                    }
                }
                s_drop.Clear();
                foreach (KeyValuePair<int, Fx> kv in s_fx)
                    if (!s_want.Contains(kv.Key) || kv.Value == null || kv.Value.Root == null || kv.Value.Item == null)
                        s_drop.Add(kv.Key);
                for (int i = 0; i < s_drop.Count; i++) Stop(s_drop[i]);
            }
            catch (Exception e) { MagiaLog.Site("KenazCookFx.End", e); }
            // Runs even after an exception, so old candidates never carry over into the next tick.
            s_cand.Clear();
        }

        // Wygasza wszystkie efekty. Pusta kolekcja = natychmiastowe wyjście.
        internal static void Clear()
        {
            if (s_fx.Count == 0) return;
            try
            {
                s_drop.Clear();
                // All keys are copied first, because Stop removes entries from s_fx.
                foreach (KeyValuePair<int, Fx> kv in s_fx) s_drop.Add(kv.Key);
                for (int i = 0; i < s_drop.Count; i++) Stop(s_drop[i]);
            }
            catch (Exception e) { MagiaLog.Site("KenazCookFx.Clear", e); }
        }

        // Wygaszanie: zatrzymanie emisji, potem zniszczenie rodzica z opóźnieniem.
        private static void Stop(int id)
        {
            Fx fx;
            // The entry is removed from the map first, so even an effect whose root is already
            // gone stops being tracked.
            if (!s_fx.TryGetValue(id, out fx)) return;
            s_fx.Remove(id);
            if (fx == null || fx.Root == null) return;
            try
            {
                // Turning emission off lets particles already in the air finish their lifetime
                // instead of vanishing at once.
                if (fx.Embers != null) { var em = fx.Embers.emission; em.enabled = false; }
                if (fx.Glow != null) { var em = fx.Glow.emission; em.enabled = false; }
            }
            catch (Exception e) { MagiaLog.Site("KenazCookFx.Stop", e); }
            // The 2.5 s delay outlasts the longest ember lifetime (1.3 s) and glow lifetime (1.1
            // s), so the effect fades out fully before it is removed.
            UnityEngine.Object.Destroy(fx.Root, 2.5f);
        }

        // Blysk naszego gotowania: krótki bursztynowy wybuch z kawałka i gasnąca poświata.
        // Błąd trafia do MagiaLog.Site i jest pomijany.
        internal static void Flash(Vector3 pos)
        {
            if (!Enabled) return;
            try
            {
                float now = Time.time;
                // A new window starts when more than a second has passed since the current window
                // began; e.g. flashes at 5.0, 5.4 and 6.2 fall into windows starting at 5.0, 5.0
                // and 6.2.
                if (now - s_flashSec > 1f) { s_flashSec = now; s_flashN = 0; }
                // The thirteenth and later flashes in a window are skipped, and the counter keeps
                // rising so they stay skipped until the window resets.
                if (++s_flashN > 12) return;
                if ((pos - CamPos()).sqrMagnitude > 70f * 70f) return;   // dalej niż 70 m od kamery
                GameObject go = new GameObject("KenazPieczenieBlysk");
                go.transform.position = pos;
                var ps = go.AddComponent<ParticleSystem>();
                Prepare(ps);
                var main = ps.main;
                main.loop = false;
                main.duration = 0.5f;
                // playOnAwake is off because Play is called explicitly once all modules are set.
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.65f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.1f, 2.6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
                main.startColor = new ParticleSystem.MinMaxGradient(Ember1, FlashCol);
                main.gravityModifier = 0.35f;           // iskry opadają jak po przypieczeniu
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 18;
                var em = ps.emission;
                em.rateOverTime = 0f;
                // A burst of 14 at time zero; the limit of 18 particles leaves room, so none are
                // dropped.
                em.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)14) });
                var shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = UnityEngine.ParticleSystemShapeType.Sphere;
                shape.radius = 0.06f;
                // Sparks shift from pale yellow to deep orange while their alpha falls to zero.
                Fade(ps, new Color(1f, 0.9f, 0.55f), new Color(0.9f, 0.25f, 0.05f));
                Render(ps);
                ps.Play();
                // Poświata: jedna cząstka, rosnąca i bladnąca w ciągu pół sekundy.
                GameObject glow = new GameObject("Poswiata");
                // worldPositionStays false keeps the local position at zero, so the glow sits
                // exactly at pos.
                glow.transform.SetParent(go.transform, false);
                var ps2 = glow.AddComponent<ParticleSystem>();
                Prepare(ps2);
                var m2 = ps2.main;
                m2.loop = false;
                m2.duration = 0.5f;
                m2.playOnAwake = false;
                m2.startLifetime = 0.45f;
                m2.startSpeed = 0f;
                // A start size of 1 is scaled by the curve below, from 0.45 at birth to 1.2 at
                // death.
                m2.startSize = 1f;
                m2.startColor = FlashCol;
                m2.maxParticles = 1;
                m2.simulationSpace = ParticleSystemSimulationSpace.World;
                var em2 = ps2.emission;
                em2.rateOverTime = 0f;
                em2.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)1) });
                var sh2 = ps2.shape;
                sh2.enabled = false;
                var so = ps2.sizeOverLifetime;
                so.enabled = true;
                so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.45f), new Keyframe(1f, 1.2f)));
                // White colour keys leave the colour as FlashCol and apply only the alpha fade.
                Fade(ps2, Color.white, Color.white);
                Render(ps2);
                ps2.Play();
                // 1.6 s outlasts the 0.5 s duration plus the longest spark lifetime of 0.65 s,
                // i.e. 1.15 s.
                UnityEngine.Object.Destroy(go, 1.6f);
            }
            catch (Exception e) { MagiaLog.Site("KenazCookFx.Flash", e); }
        }

        // Dwie warstwy (żar i poświata) pod wspólnym rodzicem.
        private static Fx Build(ItemDrop it)
        {
            try
            {
                GameObject root = new GameObject("KenazPieczenie");
                // The root starts 0.12 above the item, matching the position End sets each tick.
                root.transform.position = it.transform.position + Vector3.up * 0.12f;
                // Żar — stożek skierowany w górę.
                GameObject em1 = new GameObject("Zar");
                em1.transform.SetParent(root.transform, false);
                // Unity's cone shape emits along local +Z; rotating −90° around X turns that axis
                // to +Y, so the embers rise.
                em1.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                var ps = em1.AddComponent<ParticleSystem>();
                Prepare(ps);
                var main = ps.main;
                main.loop = true;
                main.duration = 1f;
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.55f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.085f);
                main.startColor = new ParticleSystem.MinMaxGradient(Ember1, Ember2);
                main.gravityModifier = -0.08f;          // lekko w górę, jak nad żarem
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // At 7 per second with lifetimes up to 1.3 s, about nine embers are alive at once,
                // below the limit of 14.
                main.maxParticles = 14;
                var em = ps.emission;
                em.rateOverTime = 7f;
                var shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = UnityEngine.ParticleSystemShapeType.Cone;
                shape.angle = 18f;
                shape.radius = 0.1f;
                Fade(ps, new Color(1f, 0.88f, 0.5f), new Color(0.55f, 0.1f, 0.02f));
                var so = ps.sizeOverLifetime;
                so.enabled = true;
                // Each ember shrinks to a quarter of its start size over its life.
                so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 1f), new Keyframe(1f, 0.25f)));
                Render(ps);
                ps.Play();
                // Poświata — miękki pulsujący blask w powietrzu wokół kawałka.
                GameObject em2 = new GameObject("Poswiata");
                em2.transform.SetParent(root.transform, false);
                em2.transform.localPosition = new Vector3(0f, 0.05f, 0f);
                var ps2 = em2.AddComponent<ParticleSystem>();
                Prepare(ps2);
                var m2 = ps2.main;
                m2.loop = true;
                m2.duration = 1f;
                m2.playOnAwake = false;
                m2.startLifetime = 1.1f;
                m2.startSpeed = 0f;
                m2.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.65f);
                m2.startColor = GlowCol;
                m2.simulationSpace = ParticleSystemSimulationSpace.World;
                // 2.4 per second at a 1.1 s lifetime keeps about 2.6 glows alive, within the limit
                // of 3.
                m2.maxParticles = 3;
                var emGlow = ps2.emission;
                emGlow.rateOverTime = 2.4f;
                var sh2 = ps2.shape;
                sh2.enabled = false;
                var co = ps2.colorOverLifetime;
                co.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.4f), new GradientAlphaKey(0f, 1f) });
                co.color = grad;
                Render(ps2);
                ps2.Play();
                return new Fx { Item = it, Root = root, Embers = ps, Glow = ps2 };
            }
            catch (Exception e) { MagiaLog.Site("KenazCookFx.Build", e); return null; }
        }

        // Świeży system cząstek zatrzymany i wyczyszczony przed ustawieniem modułów.
        private static void Prepare(ParticleSystem ps)
        {
            // Stopping and clearing a new system first lets main-module values such as duration be
            // set, which Unity rejects while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private static void Fade(ParticleSystem ps, Color a, Color b)
        {
            // Colour blends from a to b over a particle's life while alpha goes from 1 to 0.7 at
            // half life and then to 0; Unity multiplies the start colour by this gradient.
            var co = ps.colorOverLifetime;
            co.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            co.color = grad;
        }

        // Wspólny materiał cząstek, billboard bez cieni.
        private static void Render(ParticleSystem ps)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            if (r == null) return;
            var mat = Mat();
            // Without a material, the renderer keeps whatever material it already had.
            if (mat != null) r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>
        /// Falls back from the game's main camera to Camera.main and finally to the world origin,
        /// in which case distance checks measure from the origin.
        /// </summary>
        private static Vector3 CamPos()
        {
            Camera cam = null;
            try { cam = Utils.GetMainCamera(); }
            catch (Exception e) { MagiaLog.Site("KenazCookFx.CamPos", e); }
            if (cam == null) cam = Camera.main;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        private static Texture2D SoftDisc()
        {
            // Built once and cached for every later call.
            if (s_tex != null) return s_tex;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "RoKenaz_CookSoftDisc" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // HideAndDontSave keeps the texture out of the hierarchy and stops it from being
            // unloaded along with scenes.
            tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color[32 * 32];
            // The centre of 15.5 lies between the two middle pixels, so the disc is symmetric.
            float c = 31 / 2f;
            for (int py = 0; py < 32; py++)
            {
                for (int px2 = 0; px2 < 32; px2++)
                {
                    float dx = (px2 - c) / c, dy = (py - c) / c;
                    // Alpha is (1 − d)², where d is the distance from the centre in units of 15.5
                    // pixels; d = 0.5 gives 0.25, and corners outside the disc stay at 0.
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[py * 32 + px2] = new Color(1f, 1f, 1f, r * r);
                }
            }
            tex.SetPixels(px);
            // No mipmaps are generated, and the texture stays readable.
            tex.Apply(false, false);
            s_tex = tex;
            return s_tex;
        }

        private static Material Mat()
        {
            if (s_mat != null) return s_mat;
            // The first shader found in this order is used, with additive variants tried before
            // alpha-blended and generic ones.
            var sh = Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Particles/Additive")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Particles/Alpha Blended")
                ?? Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Sprites/Default");
            // When no shader is found nothing is cached, so the lookup is tried again on every
            // call.
            if (sh == null) return null;
            s_mat = new Material(sh) { name = "RoKenaz_CookParticle", hideFlags = HideFlags.HideAndDontSave };
            // Shaders without a _MainTex property get no texture.
            if (s_mat.HasProperty("_MainTex")) s_mat.mainTexture = SoftDisc();
            return s_mat;
        }
    }
}
