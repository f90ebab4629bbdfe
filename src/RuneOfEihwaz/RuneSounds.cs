/*
 * Provides the rune's five sound clips and plays them through the game's SFX mixer group. Init
 * runs once, and only after ZNetScene exists. It picks the mixer group, looks up game clips by
 * name in Jotunn's prefab cache when UseGameSounds is on, and synthesizes every kind still
 * missing. Get and Mixer call Init first, so the first call after the world loads does this setup.
 * Synthesis uses fixed formulas and fixed random seeds, so each synthesized clip is identical on
 * every run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace RuneOfEihwaz
{
    /// <summary>
    /// Dźwięki runy Eihwaz: najpierw dźwięki gry znalezione w pamięci podręcznej Jotunna,
    /// a brakujące syntezujemy. Dźwięki idą przez grupę miksera SFX gry.
    /// </summary>
    internal static class RuneSounds
    {
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

        /// <summary>
        /// Clip chosen for each kind. Init fills it, and Get also fills it lazily.
        /// </summary>
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        private static readonly Dictionary<Kind, string>    s_source = new Dictionary<Kind, string>();

        // Nazwy dźwięków gry, których szukamy dla danego rodzaju.
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            { Kind.Cast,    new[] { "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start",
                                     "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
            { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle",
                                     "magic_sparkle" } },
            { Kind.Break,   new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break",
                                     "sfx_glass_break", "sfx_icewall_destroyed" } }
        };

        /// <summary>
        /// This is set before any lookup, so Init does its work at most once. It stays false while
        /// ZNetScene.instance is null, so calls made before the world loads retry later.
        /// </summary>
        private static bool s_init;
        /// <summary>
        /// Stays null until Init runs. Sources created before the world loads therefore get no
        /// mixer group.
        /// </summary>
        private static AudioMixerGroup s_mixer;
        /// <summary>
        /// Sample rate of every synthesized clip. For example, 0.7 s of Sparkle is 30,870 samples.
        /// </summary>
        private const int Rate = 44100;
        private static System.Reflection.MethodInfo s_setData;

        /// <summary>Głośność: suwak gracza; 0 = wyciszone.</summary>
        public static float Volume => RuneOfEihwazPlugin.SoundEnabled.Value
            ? Mathf.Clamp01(RuneOfEihwazPlugin.SoundVolume.Value) : 0f;

        /// <summary>Grupa miksera SFX – dźwięki MUSZĄ przez nią iść, inaczej nie zadziała
        /// suwak głośności w grze.</summary>
        public static AudioMixerGroup Mixer { get { Init(); return s_mixer; } }

        /// <summary>
        /// Returns the cached clip, or synthesizes and caches one if the entry is missing or its
        /// clip was destroyed (Unity's null check). Before the world loads, Init does nothing and
        /// this path synthesizes. A game clip that Init later finds by name replaces that entry.
        /// </summary>
        public static AudioClip Get(Kind k)
        {
            Init();
            if (s_clips.TryGetValue(k, out var c) && c != null) return c;
            c = Synthesize(k);
            s_clips[k] = c;
            return c;
        }

        /// <summary>Raz, po wczytaniu świata: grupa miksera, szukanie dźwięków gry w pamięci
        /// podręcznej Jotunna i synteza brakujących.</summary>
        private static void Init()
        {
            if (s_init || ZNetScene.instance == null) return; // poczekaj, aż zasoby gry się wczytają
            s_init = true;
            try
            {
                // Grupa miksera SFX z audio-mixera gry (ma własny suwak głośności).
                var master = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (master != null)
                {
                    var groups = master.FindMatchingGroups("SFX");
                    s_mixer = groups != null && groups.Length > 0 ? groups[0] : null;
                }
                // If no SFX group was found, the game's ambient group is used instead.
                if (s_mixer == null && AudioMan.instance != null)
                    s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfEihwazPlugin.Log.LogInfo("Dźwięki: grupa miksera = " +
                    (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception e) { RuneOfEihwazPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message); }

            // If the cache lookup throws, this stays null. The keyword log and the game-clip
            // lookup are then skipped, and every kind is synthesized.
            Dictionary<string, UnityEngine.Object> bundled = null;
            try { bundled = Jotunn.Managers.PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", e); }

            // Logujemy dźwięki gry pasujące do słów kluczowych (najwyżej 80).
            if (bundled != null)
            {
                try
                {
                    var keys = new[] { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass",
                                       "chime", "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                    // Diagnostic only. It does a case-insensitive substring match, sorts by name
                    // and keeps the first 80.
                    var found = bundled.Keys.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                                            .OrderBy(n => n).Take(80).ToList();
                    RuneOfEihwazPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + found.Count + "): " + string.Join(", ", found));
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", e); }

                // Candidate names are tried in order, and the first cache key equal to one
                // (ignoring case) wins. ChargeLoop and Ambient have no candidates, so they are
                // always synthesized.
                if (RuneOfEihwazPlugin.UseGameSounds.Value) foreach (var c in s_candidates)
                {
                    foreach (var name in c.Value)
                    {
                        // When nothing matches, FirstOrDefault yields a default pair with a null
                        // Value. A match that is not an AudioClip also gives null, and the loop
                        // moves to the next name.
                        var clip = bundled.FirstOrDefault(x =>
                            string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                        if (clip != null) { s_clips[c.Key] = clip; s_source[c.Key] = "gra: " + clip.name; break; }
                    }
                }
            }
            // A kind already cached but without a label was synthesized by an earlier Get before
            // the world loaded, so it is labelled as synthesized.
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
            {
                if (!s_clips.ContainsKey(k)) { s_clips[k] = Synthesize(k); s_source[k] = "syntezowany"; }
                else if (!s_source.ContainsKey(k)) s_source[k] = "syntezowany";
                RuneOfEihwazPlugin.Log.LogInfo($"Dźwięk {k}: {s_source[k]}");
            }
        }

        /// <summary>Źródło dźwięku na obiekcie, poprawnie podpięte pod mikser gry + 3D z tłumieniem.</summary>
        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            var src = host.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.outputAudioMixerGroup = Mixer;
            src.spatialBlend = spatial ? 1f : 0f;
            // Volume is full up to minDist and falls linearly to silence at maxDist.
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.reverbZoneMix = 1f;
            return src;
        }

        /// <summary>Krótki dźwięk w miejscu (przestrzenny + auto-sprzątanie). Nie rób tego co klatkę.</summary>
        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            // If the player setting times the caller's volume is at or below 0.001, which includes
            // sound being disabled, no object is created.
            float v = Volume * volume;
            if (v <= 0.001f) return;
            var clip = Get(kind);
            if (clip == null) return;
            var go = new GameObject("RoE_sfx_" + kind) { transform = { position = pos } };
            var src = CreateSource(go, spatial: true, minDist: 1.5f, maxDist: maxDist);
            src.clip = clip;
            src.volume = v;
            src.pitch = pitch;
            src.Play();
            // Lifetime is the playback time at this pitch plus 0.2 s. For example, a 1.8 s clip at
            // pitch 2 lives 1.1 s. Pitch is floored at 0.1, so zero or negative pitch cannot
            // divide by zero.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        // ---------- synteza (deterministyczna) ----------

        private static AudioClip Synthesize(Kind k)
        {
            switch (k)
            {
                case Kind.ChargeLoop:
                    // 2.5 s of 147–370 Hz partials with falling weights, a 1.4 Hz tremolo and a
                    // peak of 0.14. Ambient is a lower, slower 5 s variant.
                    return Loop("RoE_charge", 2.5f,
                        new[] { 147f, 220f, 294f, 370f }, new float[] { 1f, .45f, .22f, .08f },
                        tremHz: 1.4f, tremDepth: .14f, amp: .14f);
                case Kind.Ambient:
                    return Loop("RoE_ambient", 5f,
                        new[] { 98f, 147f, 196f, 247f }, new float[] { 1f, .5f, .22f, .08f },
                        tremHz: .35f, tremDepth: .28f, amp: .12f);
                case Kind.Cast:    return Chime();
                case Kind.Sparkle: return Sparkle();
                default:           return Break();
            }
        }

        /// <summary>
        /// Sums the sine partials f[k] weighted by a[k], applies a tremolo, then normalizes to amp.
        /// Because a is indexed up to f's length, the arrays must match in length.
        /// </summary>
        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            int n = Mathf.RoundToInt(seconds * Rate);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                for (int k = 0; k < f.Length; k++) s += a[k] * Mathf.Sin(2f * Mathf.PI * f[k] * t);
                // The factor swings between 1 − tremDepth and 1. With a depth of 0.14, the level
                // dips to 0.86 once per cycle.
                s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t));
                d[i] = s;
            }
            Normalize(d, amp);
            return Make(name, d);
        }

        /// <summary>
        /// A bell: five partials starting at 784 Hz, where higher partials decay faster, plus a
        /// second 784 Hz strike at 0.09 s with its own phase and a 0.5 s decay.
        /// </summary>
        private static AudioClip Chime()
        {
            int n = (int)(Rate * 1.8f);
            var d = new float[n];
            var freq   = new[] { 784f, 988f, 1175f, 1568f, 1976f };
            var amp    = new float[] { 1f, .5f, .28f, .14f, .07f };
            var tau    = new float[] { .85f, .65f, .45f, .3f, .2f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // A 6 ms fade-in avoids a click at the start. At t = 3 ms the gain is 0.5.
                float attack = Mathf.Clamp01(t / 0.006f);
                for (int k = 0; k < freq.Length; k++)
                    s += amp[k] * Mathf.Exp(-t / tau[k]) * Mathf.Sin(2f * Mathf.PI * freq[k] * t);
                if (t > 0.09f) // drugie uderzenie tonu podstawowego po 0,09 s
                {
                    float tt = t - 0.09f;
                    s += 0.45f * Mathf.Exp(-tt / 0.5f) * Mathf.Sin(2f * Mathf.PI * 784f * tt);
                }
                d[i] = s * attack;
            }
            Normalize(d, 0.42f);
            return Make("RoE_cast", d);
        }

        private static AudioClip Sparkle()
        {
            int n = (int)(Rate * 0.7f);
            var d = new float[n];
            var rnd = new System.Random(1234);
            int blips = 7;
            for (int b = 0; b < blips; b++)
            {
                float t0 = (float)rnd.NextDouble() * 0.35f;
                // Each blip draws its start time, then its frequency (2000–4400 Hz), then its
                // amplitude (0.6–1.0). Changing the order of the draws changes the sound.
                float f  = 2000f + (float)rnd.NextDouble() * 2400f;
                float a  = 0.6f + (float)rnd.NextDouble() * 0.4f;
                int start = (int)(t0 * Rate);
                // Blips are added into the buffer, so overlaps sum. Each one runs to the end of
                // the clip with a 2 ms fade-in and a 70 ms decay.
                for (int i = start; i < n; i++)
                {
                    float t = (i - start) / (float)Rate;
                    d[i] += a * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoE_sparkle", d);
        }

        private static AudioClip Break()
        {
            int n = (int)(Rate * 0.8f);
            var d = new float[n];
            var rnd = new System.Random(4321);
            var freq = new[] { 1830f, 2710f, 3970f, 5120f, 6230f };
            var tau  = new float[] { .25f, .18f, .13f, .09f, .06f };
            // State of a one-pole low-pass filter on the noise. Subtracting it from the noise
            // leaves the high-frequency part.
            float hp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // Partial k is weighted 1/(k+1), i.e. 1, 1/2 … 1/5, and starts at a phase of k
                // radians.
                for (int k = 0; k < freq.Length; k++)
                    s += (1f / (k + 1)) * Mathf.Exp(-t / tau[k]) * Mathf.Sin(2f * Mathf.PI * freq[k] * t + k);
                // szmer o wysokiej częstotliwości, opadający razem z tonami
                float noise = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // hpN is taken before hp moves 20% toward the new sample, so it uses the previous
                // filter state.
                float hpN = noise - hp; hp += (noise - hp) * 0.2f; // szum wysokoprzepustowy
                s += 0.8f * hpN * Mathf.Exp(-t / 0.05f);
                d[i] = s * Mathf.Clamp01(t / 0.002f);
            }
            // The crackles draw from the same generator after one noise draw per sample. Their
            // times (0.1–0.45 s) and pitches (3000–5500 Hz) therefore depend on the clip length as
            // well as the seed.
            for (int b = 0; b < 4; b++) // wczesne trzaski
            {
                float t0 = 0.1f + (float)rnd.NextDouble() * 0.35f;
                float f = 3000f + (float)rnd.NextDouble() * 2500f;
                int start = (int)(t0 * Rate);
                for (int i = start; i < n; i++)
                {
                    float t = (i - start) / (float)Rate;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2f * Mathf.PI * f * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoE_break", d);
        }

        /// <summary>
        /// Scales the buffer in place so its largest absolute sample equals peak. For example, a
        /// maximum of 2.4 with a peak of 0.42 gives a factor of 0.175.
        /// </summary>
        private static void Normalize(float[] d, float peak)
        {
            // The floor prevents division by zero, so an all-silent buffer stays silent.
            float mx = 0.0001f;
            foreach (var v in d) mx = Mathf.Max(mx, Mathf.Abs(v));
            float k = peak / mx;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        private static AudioClip Make(string name, float[] d)
        {
            var clip = AudioClip.Create(name, d.Length, 1, Rate, stream: false);
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                                                        null, new[] { typeof(float[]), typeof(int) }, null);
            // If the lookup finds no method, the clip is returned with its samples never set.
            s_setData?.Invoke(clip, new object[] { d, 0 });
            return clip;
        }
    }
}
