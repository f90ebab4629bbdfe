/*
 * Supplies audio clips for five rune events and plays them through the game's SFX mixer. The first
 * call made after ZNetScene exists runs Init once. Init picks a mixer group and, when game sounds
 * are enabled, takes the first matching game clip from each event's candidate list. Every event
 * still without a clip gets one synthesized from decaying sine partials and noise. Get serves
 * clips from the s_clips cache, and PlayAt wraps one in a temporary 3D AudioSource built by
 * CreateSource. Clips synthesized by Get before Init has run are replaced by game clips once Init
 * finds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

namespace RuneOfDanceMacabre
{
    /// <summary>
    /// Dźwięki własne runy. Próbuje wyłowić klip dźwięku z istniejących w grze (PrefabManager.Cache),
    /// a gdy nie ma pasującego — syntetyzuje krótki przebieg w locie (AudioClip.Create/SetData).
    /// Wszystko idzie przez miksera SFX, więc respektuje suwak głośności w opcjach gry.
    /// </summary>
    internal static class RuneSounds
    {
        /// <summary>
        /// ChargeLoop and Ambient have no entry in s_candidates, so they are always synthesized.
        /// </summary>
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

        /// <summary>Głośność z ustawień runy (0, gdy dźwięk jest wyłączony).</summary>
        public static float Volume
        {
            get
            {
                if (!RuneOfDanceMacabrePlugin.SoundEnabled.Value) return 0f;
                return Mathf.Clamp01(RuneOfDanceMacabrePlugin.SoundVolume.Value);
            }
        }

        /// <summary>
        /// Clip cache per event; Get fills it on a miss and Init overwrites entries with game
        /// clips.
        /// </summary>
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        /// <summary>
        /// Log labels only: "gra: &lt;clip name&gt;" or "syntezowany".
        /// </summary>
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();
        /// <summary>
        /// Set only once ZNetScene exists, so earlier calls leave Init retrying.
        /// </summary>
        private static bool s_init;
        /// <summary>
        /// Stays null until Init finds a group; sources created before then get no mixer group.
        /// </summary>
        private static AudioMixerGroup s_mixer;

        /// <summary>Szukane w grze klipy per zdarzenie (pierwszy pasujący).</summary>
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            { Kind.Cast,    new[] { "sfx_wraith_death", "sfx_ghost_death", "sfx_skeleton_death", "sfx_draugr_death", "sfx_eitr_support_start", "sfx_dverger_heal_start", "magic_heal" } },
            { Kind.Sparkle, new[] { "sfx_wishbone_ping", "sfx_perfectblock", "wishbone_ping", "sparkle", "sfx_sparkle" } },
            { Kind.Break,   new[] { "sfx_wraith_alerted", "sfx_ghost_alerted", "sfx_skeleton_hit", "sfx_crystal_destroyed", "glass_break" } },
        };

        /// <summary>
        /// Reading the mixer triggers Init, so CreateSource gets the group as soon as the scene is
        /// up.
        /// </summary>
        public static AudioMixerGroup Mixer
        {
            get
            {
                Init();
                return s_mixer;
            }
        }

        /// <summary>
        /// Uses the cached clip unless it is missing or Unity-null, for example destroyed; it is
        /// then re-synthesized and stored.
        /// </summary>
        public static AudioClip Get(Kind k)
        {
            Init();
            if (s_clips.TryGetValue(k, out AudioClip c) && c != null) return c;
            c = Synthesize(k);
            s_clips[k] = c;
            return c;
        }

        private static void Init()
        {
            if (s_init) return;
            // Returns without setting s_init, so the next call tries again once the scene exists.
            if (ZNetScene.instance == null) return; // klipy żyją w PrefabManager.Cache (file_sources + bundled_assets)
            s_init = true;
            try
            {
                var master = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                // Takes the first group whose path matches "SFX"; if none exists, the ambient
                // mixer is used instead.
                if (master != null) s_mixer = master.FindMatchingGroups("SFX")?.FirstOrDefault();
                if (s_mixer == null && AudioMan.instance != null) s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfDanceMacabrePlugin.Log.LogInfo("Dźwięki: grupa miksera = " + (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception e)
            {
                RuneOfDanceMacabrePlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message);
            }

            Dictionary<string, UnityEngine.Object> clips = null;
            try { clips = PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", e); }

            if (clips != null)
            {
                try
                {
                    // Diagnostyka: dźwięki o pasujących nazwach (żeby dobrać kandydatów, gdy gra nazywa inaczej).
                    string[] keys = { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime", "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                    // Diagnostic only: logs up to 80 clip names, sorted, that contain any keyword
                    // case-insensitively. It does not affect which clips are chosen.
                    var hits = clips.Keys.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(n => n).Take(80).ToList();
                    RuneOfDanceMacabrePlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + hits.Count + "): " + string.Join(", ", hits));
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", e); }

                if (RuneOfDanceMacabrePlugin.UseGameSounds.Value)
                {
                    foreach (var kv in s_candidates)
                    {
                        for (int i = 0; i < kv.Value.Length; i++)
                        {
                            string name = kv.Value[i];
                            // Exact, case-insensitive name match by linear scan; with no match the
                            // default pair's null Value gives a null clip.
                            var aclip = clips.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                            if (aclip == null) continue;
                            // Candidates are tried in array order, so the earliest name present
                            // wins and the break stops the search.
                            s_clips[kv.Key] = aclip;
                            s_source[kv.Key] = "gra: " + aclip.name;
                            break;
                        }
                    }
                }
            }
            // Gives every event a clip. An entry made earlier by Get but with no recorded source
            // is labelled synthesized by the else branch.
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
            {
                if (!s_clips.ContainsKey(k)) { s_clips[k] = Synthesize(k); s_source[k] = "syntezowany"; }
                else if (!s_source.ContainsKey(k)) s_source[k] = "syntezowany";
                RuneOfDanceMacabrePlugin.Log.LogInfo($"Dźwięk {k}: {s_source[k]}");
            }
        }

        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            // Adds the source to the given host; the caller owns the host's lifetime.
            var src = host.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.outputAudioMixerGroup = Mixer;
            // 1 makes the sound fully 3D, 0 plays it flat regardless of position.
            src.spatialBlend = spatial ? 1f : 0f;
            // Liniowy spadek: cichnie do zera na maxDist.
            src.rolloffMode = AudioRolloffMode.Linear;
            // Full volume up to minDist, then a linear fall to silence at maxDist.
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            // Doppler is turned off, so moving sources or listeners do not bend the pitch.
            src.dopplerLevel = 0f;
            src.reverbZoneMix = 1f; // korzystaj z reverb zone strefy
            return src;
        }

        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            // Example: Volume 0.5 and volume 0.8 give 0.4; a product of 0.001 or less plays
            // nothing.
            float v = Volume * volume;
            if (v <= 0.001f) return;
            var clip = Get(kind);
            if (clip == null) return;
            // Each call creates its own positioned GameObject, so overlapping plays do not cut
            // each other off.
            var go = new GameObject("RoDM_sfx_" + kind) { transform = { position = pos } };
            var src = CreateSource(go, true, 1.5f, maxDist);
            src.clip = clip;
            src.volume = v;
            src.pitch = pitch;
            // Czas życia uwzględnia pitch: szybsze odtwarzanie kończy klip wcześniej.
            src.Play();
            // Example: the 1.8 s chime at pitch 1.5 lives 1.8/1.5 + 0.2 = 1.4 s. Pitch is floored
            // at 0.1 so the division never uses zero or a negative value.
            GameObject.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        // ---------------- syntezowane klipy ----------------

        private static AudioClip Synthesize(Kind k)
        {
            // Break is reached through the default branch.
            switch (k)
            {
                case Kind.ChargeLoop: return Loop("RoDM_charge", 2.5f, new[] { 147f, 220f, 294f, 370f }, new[] { 1f, 0.45f, 0.22f, 0.08f }, tremHz: 1.4f, tremDepth: 0.14f, amp: 0.14f);
                case Kind.Ambient:    return Loop("RoDM_ambient", 5f, new[] { 98f, 147f, 196f, 247f }, new[] { 1f, 0.5f, 0.22f, 0.08f }, tremHz: 0.35f, tremDepth: 0.28f, amp: 0.12f);
                case Kind.Cast:       return Chime();
                case Kind.Sparkle:    return Sparkle();
                default:              return Break();
            }
        }

        /// <summary>
        /// Sums sine partials f[j] weighted by a[j], where both arrays must have the same length.
        /// It then applies tremolo and normalizes the peak to amp. Example: 2.5 s gives 110250
        /// samples.
        /// </summary>
        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            int n = Mathf.RoundToInt(seconds * 44100);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float s = 0f;
                for (int j = 0; j < f.Length; j++) s += a[j] * Mathf.Sin(2 * Mathf.PI * f[j] * t);
                // The gain swings between 1 and 1 − tremDepth; with depth 0.14 it stays between
                // 0.86 and 1.
                s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2 * Mathf.PI * tremHz * t));
                d[i] = s;
            }
            Normalize(d, amp);
            return Make(name, d);
        }

        private static AudioClip Chime()
        {
            // 1.8 s gives 79380 samples. Each partial decays on its own time constant, higher ones
            // faster.
            int n = (int)(1.8f * 44100);
            var d = new float[n];
            var f = new[] { 784f, 988f, 1175f, 1568f, 1976f }; // G5 + wyższe składowe
            var a = new[] { 1f, 0.5f, 0.28f, 0.14f, 0.07f };
            var tau = new[] { 0.85f, 0.65f, 0.45f, 0.30f, 0.20f };
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float s = 0f;
                // Ramps from 0 to 1 over the first 6 ms (about 265 samples) so the sound does not
                // start with a click.
                float atk = Mathf.Clamp01(t / 0.006f); // 6 ms ataku, bez trzasku
                for (int j = 0; j < f.Length; j++) s += a[j] * Mathf.Exp(-t / tau[j]) * Mathf.Sin(2 * Mathf.PI * f[j] * t);
                // drugie uderzenie po 90 ms
                if (t > 0.09f) { float td = t - 0.09f; s += 0.45f * Mathf.Exp(-td / 0.5f) * Mathf.Sin(2 * Mathf.PI * 784f * td); }
                d[i] = s * atk;
            }
            Normalize(d, 0.42f);
            return Make("RoDM_cast", d);
        }

        private static AudioClip Sparkle()
        {
            int n = (int)(0.7f * 44100);
            var d = new float[n];
            // A fixed seed makes the clip identical on every synthesis.
            var rnd = new System.Random(1234);
            for (int b = 0; b < 7; b++) // 7 mikrodzwonków o losowej wysokości
            {
                // Each ping starts within the first 0.35 s, at 2000–4400 Hz and amplitude 0.6–1.0,
                // and decays with a 70 ms time constant.
                float t0 = (float)rnd.NextDouble() * 0.35f;
                float f = 2000f + (float)rnd.NextDouble() * 2400f;
                float amp = 0.6f + (float)rnd.NextDouble() * 0.4f;
                int i0 = (int)(t0 * 44100f);
                for (int i = i0; i < n; i++)
                {
                    float t = (i - i0) / 44100f;
                    d[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoDM_sparkle", d);
        }

        private static AudioClip Break()
        {
            int n = (int)(0.8f * 44100);
            var d = new float[n];
            // The noise loop draws one random value per sample before the shard loop draws its
            // values, so shard timing depends on the sample count.
            var rnd = new System.Random(4321);
            // szkło: pięć składowych ~ 2–6 kHz + krótki szum
            var f = new[] { 1830f, 2710f, 3970f, 5120f, 6230f };
            var tau = new[] { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float s = 0f;
                // Partial weights are 1, 1/2, 1/3, 1/4 and 1/5, and each partial gets a phase
                // offset of j radians.
                for (int j = 0; j < f.Length; j++) s += (1f / (j + 1)) * Mathf.Exp(-t / tau[j]) * Mathf.Sin(2 * Mathf.PI * f[j] * t + j);
                float nz = (float)(rnd.NextDouble() * 2 - 1);
                // lp is a one-pole low-pass with coefficient 0.2. Subtracting it from the raw
                // noise leaves the high-frequency part.
                float hp = nz - lp; lp += (nz - lp) * 0.2f; // wysokoprzepustowy szum
                s += 0.8f * hp * Mathf.Exp(-t / 0.05f);
                d[i] = s * Mathf.Clamp01(t / 0.002f);
            }
            // potem trochę drobinek szkła
            for (int b = 0; b < 4; b++)
            {
                // Four shards start 0.10–0.45 s in, at 3000–5500 Hz, and decay with a 40 ms time
                // constant.
                float t0 = 0.10f + (float)rnd.NextDouble() * 0.35f;
                float f0 = 3000f + (float)rnd.NextDouble() * 2500f;
                int i0 = (int)(t0 * 44100f);
                for (int i = i0; i < n; i++)
                {
                    float t = (i - i0) / 44100f;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2 * Mathf.PI * f0 * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoDM_break", d);
        }

        /// <summary>
        /// Scales in place so the largest absolute sample equals peak. Example: a max of 2.3 and a
        /// peak of 0.42 give k ≈ 0.183.
        /// </summary>
        private static void Normalize(float[] d, float peak)
        {
            // The 0.0001 floor keeps the division finite for an all-zero buffer, which stays
            // silent.
            float mx = 0.0001f;
            foreach (float v in d) mx = Mathf.Max(mx, Mathf.Abs(v));
            float k = peak / mx;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        private static AudioClip Make(string name, float[] d)
        {
            // Creates a mono, non-streamed clip at Rate.
            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            if (s_setData == null)
            {
                // SetData(float[], int) is looked up by reflection once and cached. If nothing is
                // found, Invoke is skipped and the clip comes back without sample data.
                s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(float[]), typeof(int) }, null);
            }
            s_setData?.Invoke(clip, new object[] { d, 0 });
            return clip;
        }

        /// <summary>
        /// The synthesis methods use the literal 44100 for sample counts and time steps, which
        /// agree with this rate only while both stay equal.
        /// </summary>
        private const int Rate = 44100;
        private static MethodInfo s_setData;
    }
}
