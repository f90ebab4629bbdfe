/*
 * Supplies the audio clips for the rune's effects and plays them. The first call after the scene
 * object exists picks a mixer group. It lists matching game clip names in the log and, when the
 * setting allows, takes game clips by exact name for some kinds. Every other kind gets a mono clip
 * built in code. Get serves clips from a per-kind cache, and PlayAt plays them from a short-lived
 * spatial source. Each synthesizer fills a float sample buffer and scales it to a target peak with
 * Normalize, then Make wraps the buffer in an AudioClip through a reflected SetData call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace RuneOfCalming
{
    internal static class RuneSounds
    {
        /// <summary>
        /// Only Cast, Sparkle and Break have game-clip candidates, so ChargeLoop and Ambient are
        /// always synthesized.
        /// </summary>
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

        /// <summary>
        /// Make uses this rate, but the synthesizers hard-code 44100 for their own sample timing,
        /// so the two must change together.
        /// </summary>
        const int Rate = 44100;

        /// <summary>
        /// Set before any lookup work, so Init does that work at most once even if a later step
        /// throws. It stays false while ZNetScene.instance is null, so early calls are retried
        /// later.
        /// </summary>
        static bool s_init;
        /// <summary>
        /// May stay null when no group is found, and then sources get a null output group.
        /// </summary>
        static AudioMixerGroup s_mixer;

        /// <summary>
        /// Holds one clip per kind, from the game or synthesized. Get also writes to it before Init
        /// has done its work.
        /// </summary>
        static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        /// <summary>
        /// A kind with an entry here counts as resolved, and the fill loop in Init skips it. After
        /// Init every kind has a label, which the final log loop relies on.
        /// </summary>
        static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();

        /// <summary>
        /// Names are tried in order with an exact, case-insensitive match, and the first name found
        /// wins.
        /// </summary>
        static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            { Kind.Cast, new[] { "sfx_dverger_heal_start", "dverger_heal_start",
                "staff_heal_start", "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
            { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping",
                "sparkle", "sfx_sparkle", "magic_sparkle" } },
            { Kind.Break, new[] { "sfx_crystal_destroyed", "crystal_break",
                "glass_break", "sfx_glass_break", "sfx_icewall_destroyed" } },
        };

        /// <summary>
        /// The reflected AudioClip.SetData(float[], int) is looked up on the first Make call and
        /// reused afterwards.
        /// </summary>
        static MethodInfo s_setData;

        /// <summary>
        /// Returns 0 when sound is disabled, otherwise the configured volume clamped to 0..1.
        /// PlayAt multiplies it by the per-call volume.
        /// </summary>
        public static float Volume
        {
            get
            {
                if (!RuneOfCalmingPlugin.SoundEnabled.Value) return 0f;
                return Mathf.Clamp01(RuneOfCalmingPlugin.SoundVolume.Value);
            }
        }

        /// <summary>
        /// Calls Init so that a source created before any Get still gets the group, once the scene
        /// exists.
        /// </summary>
        public static AudioMixerGroup Mixer { get { Init(); return s_mixer; } }

        /// <summary>
        /// Init runs first so game clips can enter the cache before a lookup. The c != null test
        /// uses Unity's null, so a destroyed clip is synthesized again and replaces its cache
        /// entry.
        /// </summary>
        public static AudioClip Get(Kind k)
        {
            Init();
            AudioClip c;
            if (s_clips.TryGetValue(k, out c) && c != null) return c;
            c = Synthesize(k);
            s_clips[k] = c;
            return c;
        }

        static void Init()
        {
            if (s_init) return;
            // Returns without setting the flag, so Get falls back to synthesized clips until the
            // scene object exists.
            if (ZNetScene.instance == null) return;
            s_init = true;

            try
            {
                AudioMixer m = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (m != null)
                {
                    // The first group matching "SFX" is used. If no such group exists, the ambient
                    // mixer group below is the fallback.
                    AudioMixerGroup[] g = m.FindMatchingGroups("SFX");
                    s_mixer = g != null && g.Length > 0 ? g[0] : null;
                }
                if (s_mixer == null && AudioMan.instance != null)
                    s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfCalmingPlugin.Log.LogInfo("Dźwięki: grupa miksera = " +
                    (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception e)
            {
                RuneOfCalmingPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message);
            }

            Dictionary<string,UnityEngine.Object> d = null;
            // If the cache lookup throws, d stays null and every kind is synthesized.
            try { d = Jotunn.Managers.PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", e); }
            if (d != null)
            {
                try
                {
                    // These keywords only drive the diagnostic log of at most 80 sorted clip
                    // names. They do not affect which clips are chosen.
                    string[] keys = { "heal", "staff", "eitr", "magic", "rune",
                            "crystal", "glass", "chime", "spark", "ignite",
                            "wishbone", "dverger", "ward", "portal", "bell" };
                    List<string> songs = d.Keys.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                            .OrderBy(n => n).Take(80).ToList();
                    RuneOfCalmingPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" +
                        songs.Count + "): " + string.Join(", ", songs));
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", e); }

                // With this setting off, all five kinds are synthesized.
                if (RuneOfCalmingPlugin.UseGameSounds.Value)
                {
                    // The break leaves only the inner loop, so each kind takes its first candidate
                    // that resolves to an AudioClip. When no key matches, FirstOrDefault yields a
                    // default pair whose Value is null, and the candidate is skipped.
                    foreach (KeyValuePair<Kind, string[]> kv in s_candidates)
                        foreach (string name in kv.Value)
                        {
                            // сравнение по всему имени, без частичного — иначе "crystal"
                            // схватил бы любой звук с таким сочетанием
                            UnityEngine.Object o = d.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
                            AudioClip clip = o as AudioClip;
                            if (clip == null) continue;
                            s_clips[kv.Key] = clip;
                            s_source[kv.Key] = "gra: " + clip.name;
                            break;
                        }
                }
            }

            foreach (Kind k in Enum.GetValues(typeof(Kind)))
                if (!s_source.ContainsKey(k))
                {
                    // Keeps any clip Get already synthesized before Init could run, rather than
                    // building a second one.
                    if (!s_clips.ContainsKey(k)) s_clips[k] = Synthesize(k);
                    s_source[k] = "syntezowany";
                }
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
                RuneOfCalmingPlugin.Log.LogInfo(string.Format("Dźwięk {0}: {1}", k, s_source[k]));
        }

        /// <summary>
        /// Adds the source to the caller's object, so its lifetime follows that object. With
        /// spatial set, blend 1 makes it fully 3D, and linear rolloff fades it to silence at
        /// maxDist. Doppler is turned off.
        /// </summary>
        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            AudioSource src = host.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.outputAudioMixerGroup = Mixer;
            src.spatialBlend = spatial ? 1f : 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.reverbZoneMix = 1f;
            return src;
        }

        /// <summary>
        /// Skips playback when the combined volume is at most 0.001. The temporary object is
        /// destroyed after the clip's length divided by pitch (pitch floored at 0.1), plus 0.2 s.
        /// For example, the 1.8 s Cast clip at pitch 1.05 lasts about 1.71 s, so the object is
        /// removed after about 1.91 s.
        /// </summary>
        public static void PlayAt(Kind kind, Vector3 pos, float volume,
            float maxDist = 25f, float pitch = 1f)
        {
            float v = Volume * volume;
            if (v <= 0.001f) return;
            AudioClip clip = Get(kind);
            if (clip == null) return;

            GameObject go = new GameObject("RoC_sfx_" + kind) { transform = { position = pos } };
            AudioSource src = CreateSource(go, spatial: true, 1.5f, maxDist);
            src.clip = clip;
            src.volume = v;
            src.pitch = pitch;
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        static AudioClip Synthesize(Kind k)
        {
            switch (k)
            {
                case Kind.ChargeLoop: return Loop("RoC_charge", 2.5f,
                    new[] { 147f, 220f, 294f, 370f }, new[] { 1f, 0.45f, 0.22f, 0.08f },
                    tremHz: 1.4f, tremDepth: 0.14f, amp: 0.14f);
                case Kind.Ambient: return Loop("RoC_ambient", 5f,
                    new[] { 98f, 147f, 196f, 247f }, new[] { 1f, 0.5f, 0.22f, 0.08f },
                    tremHz: 0.35f, tremDepth: 0.28f, amp: 0.12f);
                case Kind.Cast: return Chime();
                case Kind.Sparkle: return Sparkle();
                // The default branch produces Break.
                default: return Break();
            }
        }

        /// <summary>
        /// Sums sine partials f weighted by a, which must be at least as long as f. The sum is
        /// multiplied by a tremolo gain that swings between 1 and 1 - tremDepth. For ChargeLoop,
        /// depth 0.14 gives a gain of 0.86..1, and 2.5 s gives 110250 samples.
        /// </summary>
        static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz,
            float tremDepth, float amp)
        {
            int n = Mathf.RoundToInt(seconds * 44100f);
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float s = 0f;
                for (int k = 0; k < f.Length; k++) s += a[k] * Mathf.Sin(2f * Mathf.PI * f[k] * t);
                s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t));
                d[i] = s;
            }
            Normalize(d, amp);
            return Make(name, d);
        }

        /// <summary>
        /// Builds a 1.8 s clip of 79380 samples from five partials, each decaying with its own tau.
        /// From 0.09 s a second 784 Hz strike is added that decays over 0.5 s.
        /// </summary>
        static AudioClip Chime()
        {
            int n = 44100*18/10;
            float[] d = new float[n];
            float[] f = { 784f, 988f, 1175f, 1568f, 1976f };          // G5 B5 D6 G6 B6
            float[] a = { 1.00f, 0.50f, 0.28f, 0.14f, 0.07f };
            float[] tau = { 0.85f, 0.65f, 0.45f, 0.30f, 0.20f };
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float s = 0f;
                // Ramps the gain from 0 to 1 over the first 6 ms, about 265 samples, so the clip
                // does not start with a step.
                float release = Mathf.Clamp01(t / 0.006f);
                for (int k = 0; k < f.Length; k++)
                    s += a[k] * Mathf.Exp(-t / tau[k]) * Mathf.Sin(2f * Mathf.PI * f[k] * t);
                if (t > 0.09f)
                {
                    float u = t - 0.09f;
                    s += 0.45f * Mathf.Exp(-u / 0.5f) * Mathf.Sin(2f * Mathf.PI * 784f * u);
                }
                d[i] = s * release;
            }
            Normalize(d, 0.42f);
            return Make("RoC_cast", d);
        }

        static AudioClip Sparkle()
        {
            // Builds a 0.7 s clip of 30870 samples. The fixed seed gives the same seven pings on
            // every build.
            int n = 44100*7/10;
            float[] d = new float[n];
            System.Random rnd = new System.Random(1234);
            for (int b = 0; b < 7; b++)
            {
                // Each ping starts between 0 and 0.35 s, sits between 2000 and 4400 Hz, has an
                // amplitude of 0.6..1.0, decays over 70 ms and rises over 2 ms. It runs to the end
                // of the buffer.
                float start = (float)rnd.NextDouble() * 0.35f;
                float freq = 2000f + (float)rnd.NextDouble() * 2400f;
                float amp = 0.6f + (float)rnd.NextDouble() * 0.4f;
                int s0 = (int)(start * 44100f);
                for (int i = s0; i < n; i++)
                {
                    float t = (i - s0) / 44100f;
                    d[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2f * Mathf.PI * freq * t)
                            * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoC_sparkle", d);
        }

        /// <summary>
        /// Builds a 0.8 s clip of 35280 samples. It mixes five inharmonic partials weighted
        /// 1/(k+1), each with a phase offset of k radians, plus a fast-decaying noise burst, plus
        /// four later tinkles.
        /// </summary>
        static AudioClip Break()
        {
            int n = 44100*8/10;
            float[] d = new float[n];
            System.Random rnd = new System.Random(4321);
            float[] f = { 1830f, 2710f, 3970f, 5120f, 6230f };
            float[] tau = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float prev = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float s = 0f;
                for (int k = 0; k < f.Length; k++)
                    s += (1f / (k + 1)) * Mathf.Exp(-t / tau[k])
                       * Mathf.Sin(2f * Mathf.PI * f[k] * t + k);
                // The noise and tinkle values share one seeded generator, so changing n changes
                // the tinkle parameters drawn after the loop.
                float white = (float)(rnd.NextDouble() * 2 - 1);
                // prev is a one-pole low-pass of the noise with coefficient 0.2, updated after
                // use. Subtracting it keeps the high-frequency part of the noise.
                float hp = white - prev;
                prev += (white - prev) * 0.2f;
                s += 0.8f * hp * Mathf.Exp(-t / 0.05f);
                d[i] = s * Mathf.Clamp01(t / 0.002f);
            }
            for (int b = 0; b < 4; b++)
            {
                // Tinkles start between 0.10 and 0.45 s, sit between 3000 and 5500 Hz, and decay
                // over 40 ms.
                float start = 0.10f + (float)rnd.NextDouble() * 0.35f;
                float freq = 3000f + (float)rnd.NextDouble() * 2500f;
                int s0 = (int)(start * 44100f);
                for (int i = s0; i < n; i++)
                {
                    float t = (i - s0) / 44100f;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2f * Mathf.PI * freq * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoC_break", d);
        }

        /// <summary>
        /// Scales the buffer so its largest absolute sample equals peak. For example, a maximum of
        /// 2.0 with peak 0.42 gives a factor of 0.21. The 0.0001 floor avoids dividing by zero, and
        /// a silent buffer stays silent.
        /// </summary>
        static void Normalize(float[] d, float peak)
        {
            float m = 0.0001f;
            foreach (float v in d) m = Mathf.Max(m, Mathf.Abs(v));
            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        static AudioClip Make(string name, float[] d)
        {
            // Creates a single-channel, non-streamed clip whose length is counted in samples.
            AudioClip c = AudioClip.Create(name, d.Length, 1, Rate, false);
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(float[]), typeof(int) }, null);
            // Writes the samples from offset 0. If the lookup returns null, the clip keeps its
            // initial contents.
            s_setData?.Invoke(c, new object[] { d, 0 });
            return c;
        }
    }
}
