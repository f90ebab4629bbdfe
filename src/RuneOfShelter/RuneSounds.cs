/*
 * Supplies the five rune sounds and plays them through the game's audio. Init runs only once the
 * game scene exists: it picks a mixer group, logs built-in clip names that match a keyword list,
 * and, when game sounds are enabled, takes the first clip whose name matches a candidate for Cast,
 * Sparkle or Break. Every kind still missing is synthesized from sine partials and noise into a
 * mono clip at Rate. Get serves the cached clips, and PlayAt wraps a clip in a temporary spatial
 * AudioSource that is destroyed once playback ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

namespace RuneOfShelter
{
    /// <summary>
    /// Dźwięki runy Zaranienia.
    ///
    /// • szukamy klipów wśród wbudowanych w Jotunn (PrefabManager.Cache.GetPrefabs(typeof(AudioClip))) po nazwie,
    /// • jeśli któregoś nie ma – syntezujemy go od zera,
    /// • wydajemy źródłami 3D grupy SFX z miksera gry (głośność w grze działa natywnie).
    /// </summary>
    internal static class RuneSounds
    {
        /// <summary>
        /// ChargeLoop and Ambient have no entry in s_candidates, so they are always synthesized.
        /// </summary>
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

        /// <summary>
        /// Cache of the clip for each kind, filled by Init or by Get; a game clip found in Init
        /// replaces any clip synthesized earlier.
        /// </summary>
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        /// <summary>
        /// Label logged by Init for each kind; kinds synthesized from Get before Init ran have no
        /// entry and are logged as "syntezowany".
        /// </summary>
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();
        /// <summary>
        /// Names are tried in array order, compared without regard to case, and the first that
        /// exists as an AudioClip wins.
        /// </summary>
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            { Kind.Cast, new[] { "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start", "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
            { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle", "magic_sparkle" } },
            { Kind.Break, new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break", "sfx_glass_break", "sfx_icewall_destroyed" } },
        };
        /// <summary>
        /// Set only after the scene check passes, so calls made before the game loads retry later.
        /// </summary>
        private static bool s_init;
        private static AudioMixerGroup s_mixer;
        /// <summary>
        /// Sample rate in Hz shared by every synthesized clip and by Make.
        /// </summary>
        private const int Rate = 44100;

        /// Mnożnik głośności dźwięków runy (0..1). Gdy wyłączone — 0 (nie odtwarzamy nic).
        public static float Volume => RuneOfShelterPlugin.SoundEnabled.Value
            ? Mathf.Clamp01(RuneOfShelterPlugin.SoundVolume.Value) : 0f;

        /// <summary>Grupa miksera SFX do kierowania się głośności gry.</summary>
        public static AudioMixerGroup Mixer { get { Init(); return s_mixer; } }

        /// <summary>
        /// Returns the cached clip, or synthesizes and caches one when the cache has none or holds
        /// a destroyed clip.
        /// </summary>
        public static AudioClip Get(Kind k)
        {
            Init();
            if (s_clips.TryGetValue(k, out var clip) && clip != null) return clip;
            clip = Synthesize(k);
            s_clips[k] = clip;
            return clip;
        }

        // ---- inicjalizacja: mikser gry + klipy z gry ----
        private static void Init()
        {
            if (s_init) return;
            // Returning before s_init is set leaves initialisation for a later call.
            if (ZNetScene.instance == null) return;          // prefaby gry jeszcze niezaładowane
            // Set before the try blocks, so a failure below is not retried.
            s_init = true;

            try
            {
                var mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mixer != null)
                {
                    // Takes the first group whose path matches "SFX"; when none matches, the
                    // ambient mixer is used instead.
                    var groups = mixer.FindMatchingGroups("SFX");
                    s_mixer = groups != null && groups.Length > 0 ? groups[0] : null;
                }
                if (s_mixer == null && AudioMan.instance != null)
                    s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfShelterPlugin.Log.LogInfo("Dźwięki: grupa miksera = " + (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception e) { RuneOfShelterPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message); }

            // Klipy z gry (Jotunn przechowuje wszystkie wbudowane assety, w tym AudioClip).
            Dictionary<string, UnityEngine.Object> prefabs = null;
            // A failure here leaves prefabs null, so every kind falls through to synthesis.
            try { prefabs = PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", e); }
            if (prefabs != null)
            {
                try
                {
                    string[] keys = { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass",
                                      "chime", "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                    // Logging only: at most 80 matching names, in sorted order, and the result
                    // does not affect clip selection.
                    List<string> names = prefabs.Keys.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                                                     .OrderBy(n => n).Take(80).ToList();
                    RuneOfShelterPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + names.Count + "): " + string.Join(", ", names));
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", e); }
                if (RuneOfShelterPlugin.UseGameSounds.Value)
                foreach (var kv in s_candidates)
                {
                    foreach (var name in kv.Value)
                    {
                        // A missing name yields a default pair whose Value is null, so the cast
                        // gives null and the next candidate is tried.
                        var clip = prefabs.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                        if (clip != null)
                        {
                            s_clips[kv.Key] = clip;
                            s_source[kv.Key] = "gra: " + clip.name;
                            break;
                        }
                    }
                }
            }

            // uzupełnij brakujące syntezowane
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
            {
                // Fills only the kinds with no clip yet, keeping both game clips and clips that
                // Get synthesized earlier.
                if (!s_clips.ContainsKey(k))
                {
                    s_clips[k] = Synthesize(k);
                    s_source[k] = "syntezowany";
                }
                string label;
                // Kinds cached by Get before Init ran have no label, so the default is used.
                if (!s_source.TryGetValue(k, out label)) label = "syntezowany";
                RuneOfShelterPlugin.Log.LogInfo($"Dźwięk {k}: {label}");
            }
        }

        // ---------------------------------------------------------------------
        // Źródło 3D na obiekcie runy/cienia
        // ---------------------------------------------------------------------
        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            // Adds the source to the host; the caller owns the host and decides when it is
            // destroyed.
            var src = host.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // Reading Mixer triggers Init and is null if the scene is not ready yet, in which case
            // the source bypasses the game mixer.
            src.outputAudioMixerGroup = Mixer;
            // 1 makes the sound fully 3D and 0 makes it 2D.
            src.spatialBlend = spatial ? 1f : 0f;
            // Linear rolloff: full volume up to minDist, falling to silence at maxDist.
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.reverbZoneMix = 1f;         // używa reverb zone gry (jaskinie brzmią głośniej/pogłos)
            return src;
        }

        /// Jednorazowy dźwięk w pozycji.
        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            // The final volume is the global multiplier times the caller's value; a result at or
            // below 0.001 (sound disabled, for example) plays nothing.
            float v = Volume * volume;
            if (v <= 0.001f) return;
            var clip = Get(kind);
            if (clip == null) return;
            var host = new GameObject("RoS_sfx_" + kind);
            host.transform.position = pos;
            var src = CreateSource(host, true, 1.5f, maxDist);
            src.clip = clip;
            src.volume = v;
            src.pitch = pitch;
            src.Play();
            // Lifetime scales with pitch, so a 1.8 s Cast clip at pitch 2 lives 0.9 + 0.2 = 1.1 s;
            // the 0.1 floor bounds the delay for very low pitches.
            UnityEngine.Object.Destroy(host, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        // ---------------------------------------------------------------------
        // Synteza (generowana raz przy pierwszym użyciu)
        // ---------------------------------------------------------------------
        private static AudioClip Synthesize(Kind k)
        {
            switch (k)
            {
                case Kind.ChargeLoop: return Loop("RoS_charge", 2.5f, new[] { 147f, 220f, 294f, 370f }, new[] { 1.0f, 0.45f, 0.22f, 0.08f }, tremHz: 1.4f, tremDepth: 0.14f, amp: 0.14f);
                case Kind.Ambient: return Loop("RoS_ambient", 5.0f, new[] { 98f, 147f, 196f, 247f }, new[] { 1.0f, 0.50f, 0.22f, 0.08f }, tremHz: 0.35f, tremDepth: 0.28f, amp: 0.12f);
                case Kind.Cast: return Chime();
                case Kind.Sparkle: return Sparkle();
                default: return Break();
            }
        }

        /// <summary>
        /// Sums sine partials with weights a[j], applies tremolo, then normalizes to amp; f and a
        /// must have the same length.
        /// </summary>
        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            // For example, 2.5 s × 44100 gives 110250 samples.
            int n = Mathf.RoundToInt(seconds * Rate);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                for (int j = 0; j < f.Length; j++) s += a[j] * Mathf.Sin(2f * Mathf.PI * f[j] * t);
                // The gain swings between 1 − tremDepth and 1, so for ChargeLoop (depth 0.14) it
                // stays between 0.86 and 1.
                s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t));
                d[i] = s;
            }
            Normalize(d, amp);
            return Make(name, d);
        }

        private static AudioClip Chime()
        {
            // Integer math: 44100 × 9 / 5 = 79380 samples.
            int n = Rate * 9 / 5;                                  // 1.8 s
            var d = new float[n];
            float[] freqs = { 784f, 988f, 1175f, 1568f, 1976f };
            float[] amps = { 1.0f, 0.5f, 0.28f, 0.14f, 0.07f };
            // Per-partial decay time constants; higher partials fade faster.
            float[] taus = { 0.85f, 0.65f, 0.45f, 0.30f, 0.20f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // szybkie narastanie (~6 ms) zamiast trzasku
                float atk = Mathf.Clamp01(t / 0.006f);
                for (int j = 0; j < freqs.Length; j++)
                    s += amps[j] * Mathf.Exp(-t / taus[j]) * Mathf.Sin(2f * Mathf.PI * freqs[j] * t);
                // A second 784 Hz strike starts 90 ms in and decays with a 0.5 s time constant.
                if (t > 0.09f)
                {
                    float tt = t - 0.09f;
                    s += 0.45f * Mathf.Exp(-tt / 0.5f) * Mathf.Sin(2f * Mathf.PI * 784f * tt);
                }
                d[i] = s * atk;
            }
            Normalize(d, 0.42f);
            return Make("RoS_cast", d);
        }

        private static AudioClip Sparkle()
        {
            int n = (int)(Rate * 0.7f);
            var d = new float[n];
            // The fixed seed gives the same burst pattern on every synthesis.
            var rnd = new System.Random(1234);
            int burst = 7;
            for (int b = 0; b < burst; b++)
            {
                // Each of the 7 bursts starts within the first 0.35 s at 2000–4400 Hz, with a peak
                // of 0.6–1.0 and a 70 ms decay.
                float t0 = (float)rnd.NextDouble() * 0.35f;
                float fr = 2000f + (float)rnd.NextDouble() * 2400f;
                float pk = 0.6f + (float)rnd.NextDouble() * 0.4f;
                int i0 = (int)(t0 * Rate);
                for (int i = i0; i < n; i++)
                {
                    float t = (i - i0) / (float)Rate;
                    d[i] += pk * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2f * Mathf.PI * fr * t) * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoS_sparkle", d);
        }

        private static AudioClip Break()
        {
            int n = (int)(Rate * 0.8f);
            var d = new float[n];
            // The fixed seed makes the noise and shard times repeatable; the shard loop draws from
            // the same generator after the noise.
            var rnd = new System.Random(4321);
            // szkliste brzęczenie: modalne sinusoidy + szum wysokoczęstotliwościowy
            float[] fr = { 1830, 2710, 3970, 5120, 6230 };
            float[] taus = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float prev = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                for (int j = 0; j < fr.Length; j++)
                    s += (1f / (j + 1)) * Mathf.Exp(-t / taus[j]) * Mathf.Sin(2f * Mathf.PI * fr[j] * t + j);
                // noise high-pass (difference) gated by a 50-ms exponential tail
                float white = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // prev is a one-pole smoothing of the noise with coefficient 0.2; subtracting it
                // leaves mostly the high frequencies.
                float hp = white - prev;
                prev += (white - prev) * 0.2f;
                s += 0.8f * hp * Mathf.Exp(-t / 0.05f);
                // A 2 ms ramp at the start avoids a click.
                d[i] = s * Mathf.Clamp01(t / 0.002f);
            }
            // „dzyn” bouncing shards after the impact (0.1-0.45 s) — shimmer ~3-5.5 kHz
            for (int k = 0; k < 4; k++)
            {
                // Four shards start between 0.1 and 0.55 s, at 3000–5500 Hz, each decaying with a
                // 40 ms time constant.
                float t0 = 0.1f + (float)rnd.NextDouble() * 0.35f;
                float fr2 = 3000f + (float)rnd.NextDouble() * 2500f;
                int i0 = (int)(t0 * Rate);
                for (int i = i0; i < n; i++)
                {
                    float t = (i - i0) / (float)Rate;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2f * Mathf.PI * fr2 * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoS_break", d);
        }

        /// <summary>
        /// Scales the buffer in place so its largest absolute sample equals peak; for example, a
        /// maximum of 2.0 with peak 0.42 gives k = 0.21.
        /// </summary>
        private static void Normalize(float[] d, float peak)
        {
            // The floor of 0.0001 avoids division by zero on a silent buffer.
            float m = 0.0001f;
            foreach (var v in d) m = Mathf.Max(m, Mathf.Abs(v));
            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        /// <summary>
        /// Reflection lookup, done once and cached on the first call.
        /// </summary>
        private static MethodInfo s_setData;
        private static AudioClip Make(string name, float[] d)
        {
            // Mono, non-streamed clip with one sample per array element at Rate.
            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance,
                                                        null, new[] { typeof(float[]), typeof(int) }, null);
            // If the lookup returned null, the clip is returned without data written to it.
            if (s_setData != null) s_setData.Invoke(clip, new object[] { d, 0 });
            return clip;
        }
    }
}
