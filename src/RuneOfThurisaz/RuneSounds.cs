/*
 * Supplies one AudioClip for each of five sound kinds. It prefers clips the game has loaded, found
 * by exact case-insensitive name in Jotunn's AudioClip prefab cache, and otherwise synthesizes
 * tones at 44.1 kHz. Init runs lazily from Get or Mixer and does nothing until ZNetScene.instance
 * exists; after that it runs once. On that run it picks an SFX mixer group, logs matching clip
 * names, fills candidates when UseGameSounds is on, and synthesizes every kind still missing.
 * ChargeLoop and Ambient have no candidates, so they are always synthesized. PlayAt scales by the
 * plugin's volume settings, plays through a temporary spatial AudioSource and destroys it after
 * the clip ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Managers;
using MagiaRuniczna;
using UnityEngine;
using UnityEngine.Audio;

namespace RuneOfThurisaz
{



    internal static class RuneSounds
    {
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

        /// <summary>
        /// Set before any lookup work, so an exception later in Init is not retried on the next
        /// call.
        /// </summary>
        private static bool s_init;
        private static AudioMixerGroup s_mixer;
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        /// <summary>
        /// Source labels exist only for the per-kind log lines at the end of Init.
        /// </summary>
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();

        // Kandydaci z gry: nazwy klipow sprawdzane po kolei; brak trafienia = klip syntezowany.
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            { Kind.Cast,    new[] { "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start", "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
            { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle", "magic_sparkle" } },
            { Kind.Break,   new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break", "sfx_glass_break", "sfx_icewall_destroyed" } },
        };

        /// <summary>
        /// Zero when sound is disabled, otherwise the configured volume clamped to 0..1.
        /// </summary>
        public static float Volume => RuneOfThurisazPlugin.SoundEnabled.Value
            ? Mathf.Clamp01(RuneOfThurisazPlugin.SoundVolume.Value) : 0f;

        /// <summary>
        /// Reading this triggers Init. It can be null before a scene exists, or when neither an SFX
        /// group nor the ambient mixer is available.
        /// </summary>
        public static AudioMixerGroup Mixer { get { Init(); return s_mixer; } }

        /// <summary>Zwraca klip danego rodzaju (z gry lub syntezowany); nigdy null.</summary>
        public static AudioClip Get(Kind k)
        {
            Init();
            AudioClip c;
            if (s_clips.TryGetValue(k, out c) && c != null) return c;
            c = Synthesize(k);
            s_clips[k] = c;
            return c;
        }

        private static void Init()
        {
            if (s_init) return;
            // Returns without setting s_init, so a later call retries once the scene exists.
            if (ZNetScene.instance == null) return;
            s_init = true;

            try
            {
                var mm = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mm != null)
                {
                    // Unity's FindMatchingGroups matches by path, and only the first matching
                    // group is used.
                    var groups = mm.FindMatchingGroups("SFX");
                    s_mixer = groups != null && groups.Length > 0 ? groups[0] : null;
                }
                if (s_mixer == null && AudioMan.instance != null)
                    s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfThurisazPlugin.Log.LogInfo(
                    "Dźwięki: grupa miksera = " + (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception ex)
            {
                RuneOfThurisazPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + ex.Message);
            }

            Dictionary<string, UnityEngine.Object> cache = null;
            // On failure the cache stays null, so only synthesized clips are used.
            try { cache = PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", ex); }

            if (cache != null)
            {
                // Diagnostyka: lista klipów pasujących do słów kluczowych (raz, do logu)
                try
                {
                    var keys = new[] { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime", "spark",
                                       "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                    // Substring match on any keyword, case-insensitive, sorted and capped at 80
                    // names. This list goes only to the log.
                    var matched = cache.Keys.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                                            .OrderBy(n => n).Take(80).ToList();
                    RuneOfThurisazPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + matched.Count + "): "
                        + string.Join(", ", matched));
                }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", ex); }

                if (RuneOfThurisazPlugin.UseGameSounds.Value)
                {
                    foreach (var kv in s_candidates)
                    {
                        foreach (var name in kv.Value)
                        {
                            // A missing name yields a default pair whose Value is null. Candidates
                            // are tried in array order and the first hit wins, through the break.
                            var found = cache.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                            if (found != null) { s_clips[kv.Key] = found; s_source[kv.Key] = "gra: " + found.name; break; }
                        }
                    }
                }
            }

            foreach (Kind k in Enum.GetValues(typeof(Kind)))
            {
                if (!s_clips.ContainsKey(k)) { s_clips[k] = Synthesize(k); s_source[k] = "syntezowany"; }
                else if (!s_source.ContainsKey(k)) s_source[k] = "syntezowany";
                RuneOfThurisazPlugin.Log.LogInfo($"Dźwięk {k}: {s_source[k]}");
            }
        }

        /// <summary>Dodaje do obiektu i konfiguruje AudioSource (przestrzenny lub nie).</summary>
        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            // Each call adds another AudioSource to host. spatialBlend 1 is fully 3D. Volume falls
            // off linearly between minDist and maxDist, and the Doppler effect is off.
            var s = host.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.outputAudioMixerGroup = Mixer;
            s.spatialBlend = spatial ? 1f : 0f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = minDist;
            s.maxDistance = maxDist;
            s.dopplerLevel = 0f;
            s.reverbZoneMix = 1f;
            return s;
        }

        /// <summary>Dźwięk jednorazowy w pozycji, z automatycznym usunięciem obiektu.</summary>
        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            // The global and per-call volumes multiply: 0.5 and 0.8 give 0.4. Below 0.001 no
            // object is created.
            float vol = Volume * volume;
            if (vol <= 0.001f) return;
            var clip = Get(kind);
            if (clip == null) return;
            var go = new GameObject("RoM_sfx_" + kind) { transform = { position = pos } };
            var s = CreateSource(go, true, 1.5f, maxDist);
            s.clip = clip; s.volume = vol; s.pitch = pitch;
            s.Play();
            // Lifetime is the clip length divided by pitch, plus 0.2 s. A 1.8 s clip at pitch 2
            // lives 1.1 s. Pitch is floored at 0.1 in this division only.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        // --- synteza ---

        private const int Rate = 44100;

        private static AudioClip Synthesize(Kind k)
        {
            switch (k)
            {
                case Kind.ChargeLoop: return Loop("RoM_charge", 2.5f, new[] { 147f, 220f, 294f, 370f }, new[] { 1f, 0.45f, 0.22f, 0.08f }, 1.4f, 0.14f, 0.14f);
                case Kind.Ambient:    return Loop("RoM_ambient", 5.0f, new[] { 98f, 147f, 196f, 247f }, new[] { 1f, 0.5f, 0.22f, 0.08f }, 0.35f, 0.28f, 0.12f);
                case Kind.Cast:       return Chime();
                case Kind.Sparkle:    return Sparkle();
                default:              return Break();
            }
        }

        /// <summary>
        /// Sums sines with the given amplitudes, then applies a tremolo gain between 1 and 1 -
        /// tremDepth. Depth 0.14 swings the gain between 0.86 and 1 at tremHz. The result is
        /// normalized to amp. For ChargeLoop, n = 2.5 × 44100 = 110250 samples.
        /// </summary>
        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            int n = Mathf.RoundToInt(seconds * Rate);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float v = 0f;
                for (int j = 0; j < f.Length; j++) v += a[j] * Mathf.Sin(2 * Mathf.PI * f[j] * t);
                v *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2 * Mathf.PI * tremHz * t));
                d[i] = v;
            }
            Normalize(d, amp);
            return Make(name, d);
        }

        /// <summary>
        /// Five exponentially decaying partials, each with its own decay time, plus a second strike
        /// of the lowest partial that starts at 0.09 s and decays over 0.5 s.
        /// </summary>
        private static AudioClip Chime()
        {
            int n = (int)(1.8f * Rate);
            var d = new float[n];
            float[] f = { 784f, 988f, 1175f, 1568f, 1976f };
            float[] a = { 1f, 0.5f, 0.28f, 0.14f, 0.07f };
            float[] dec = { 0.85f, 0.65f, 0.45f, 0.30f, 0.20f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float v = 0f;
                // Gain ramps from 0 to 1 over the first 6 ms, about 265 samples.
                float env = Mathf.Clamp01(t / 0.006f);
                for (int p = 0; p < f.Length; p++)
                    v += a[p] * Mathf.Exp(-t / dec[p]) * Mathf.Sin(2 * Mathf.PI * f[p] * t);
                if (t > 0.09f) { float u = t - 0.09f; v += 0.45f * Mathf.Exp(-u / 0.5f) * Mathf.Sin(2 * Mathf.PI * 784f * u); }
                d[i] = v * env;
            }
            Normalize(d, 0.42f);
            return Make("RoM_cast", d);
        }

        private static AudioClip Sparkle()
        {
            int n = (int)(0.7f * Rate);
            var d = new float[n];
            // The fixed seed makes every synthesis produce the same pattern.
            var rnd = new System.Random(1234);
            // Seven pings start within the first 0.35 s, each at 2000–4400 Hz and gain 0.6–1.0,
            // with a 70 ms decay and a 2 ms attack. Overlaps are summed before normalizing.
            for (int s = 0; s < 7; s++)
            {
                float t0 = (float)rnd.NextDouble() * 0.35f;
                float f = 2000f + (float)rnd.NextDouble() * 2400f;
                float amp = 0.6f + (float)rnd.NextDouble() * 0.4f;
                int start = (int)(t0 * Rate);
                for (int i = start; i < n; i++)
                {
                    float t = (i - start) / (float)Rate;
                    d[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2 * Mathf.PI * f * t)
                          * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoM_sparkle", d);
        }

        private static AudioClip Break()
        {
            int n = (int)(0.8f * Rate);
            var d = new float[n];
            var rnd = new System.Random(4321);
            float[] f = { 1830f, 2710f, 3970f, 5120f, 6230f };
            float[] dec = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float v = 0f;
                for (int p = 0; p < f.Length; p++)
                    v += (1f / (p + 1)) * Mathf.Exp(-t / dec[p]) * Mathf.Sin(2 * Mathf.PI * f[p] * t + p);
                float x = (float)(rnd.NextDouble() * 2 - 1);
                // hp is taken before lp updates. lp is a one-pole low-pass with coefficient 0.2,
                // so hp is high-passed noise, faded by a 50 ms decay.
                float hp = x - lp;
                lp += (x - lp) * 0.2f;
                v += 0.8f * hp * Mathf.Exp(-t / 0.05f);
                d[i] = v * Mathf.Clamp01(t / 0.002f);
            }
            // Four extra ticks at 3000–5500 Hz start between 0.10 and 0.45 s. They continue the
            // same seeded generator, so the result stays deterministic.
            for (int s = 0; s < 4; s++)
            {
                float t0 = 0.10f + (float)rnd.NextDouble() * 0.35f;
                float fr = 3000f + (float)rnd.NextDouble() * 2500f;
                int start = (int)(t0 * Rate);
                for (int i = start; i < n; i++)
                {
                    float t = (i - start) / (float)Rate;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2 * Mathf.PI * fr * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoM_break", d);
        }

        /// <summary>
        /// Scales the buffer so its largest absolute sample equals peak: a maximum of 2.5 with peak
        /// 0.5 gives factor 0.2. m starts at 0.0001, so a silent buffer does not divide by zero.
        /// </summary>
        private static void Normalize(float[] d, float peak)
        {
            float m = 0.0001f;
            foreach (float v in d) m = Mathf.Max(m, Mathf.Abs(v));
            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        private static AudioClip Make(string name, float[] d)
        {
            // Mono, non-streamed clip at Rate. SetData(float[], int) is looked up by reflection
            // once and cached. If the lookup finds nothing, the clip is returned without sample
            // data.
            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(float[]), typeof(int) }, null);
            s_setData?.Invoke(clip, new object[] { d, 0 });
            return clip;
        }
        private static MethodInfo s_setData;
    }



    /// <summary>Wygląd runy Thurisaz: kolory, znak i przedmiot runy.</summary>
    internal static class RuneVisual
    {
        internal static readonly Color SphereColor = new Color(0.88f, 0.38f, 0.26f, 0.55f);
        internal static readonly Color HaloColor = new Color(0.8f, 0.25f, 0.18f, 0.08f);

        internal static Texture2D GlyphTexture() => MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Thurisaz);

        internal static readonly Color GlyphColor = new Color(1f, 0.62f, 0.42f, 0.88f);
        internal static readonly Color RingColor = new Color(0.95f, 0.48f, 0.32f, 1f);
        /// <summary>
        /// Line segments in 0..1 coordinates. ThornA ends at the point where ThornB starts, so the
        /// two form one pointed stroke leaving the stem.
        /// </summary>
        internal static readonly Vector2[] Stem = { new Vector2(0.38f, 0.12f), new Vector2(0.38f, 0.88f) };
        internal static readonly Vector2[] ThornA = { new Vector2(0.38f, 0.32f), new Vector2(0.72f, 0.50f) };
        internal static readonly Vector2[] ThornB = { new Vector2(0.72f, 0.50f), new Vector2(0.38f, 0.68f) };

        /// <summary>
        /// Delegates to the shared builder with this rune's glyph texture and a white tint.
        /// </summary>
        public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        {
            return MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);
        }
    }
}
