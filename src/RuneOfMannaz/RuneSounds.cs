/*
 * Supplies the AudioClips and AudioSources for the Mannaz sound effects. The first call after
 * ZNetScene exists runs Init once. Init picks the mixer group, logs game clips whose names match
 * keywords and, if enabled, takes game clips by exact candidate name. It then synthesizes every
 * Kind still unresolved. Get serves cached clips, CreateSource builds configured sources, and
 * PlayAt fires one-shot 3D sounds on temporary objects. Synthesized clips are mono 44.1 kHz sample
 * arrays built from sines and noise, normalized to a fixed peak.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

namespace RuneOfMannaz
{
    /// <summary>
    /// Miksuje się przez grupę SFX miksera gry (rezerwowo przez mikser otoczenia), więc słucha
    /// głośności efektów w opcjach gry. Dźwięk pochodzi z biblioteki gry, gdy znajdzie dopasowanie,
    /// inaczej syntezuje własny.
    /// </summary>
    internal static class RuneSounds
    {
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

        /// <summary>
        /// Holds one clip per Kind, from the game or synthesized.
        /// </summary>
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        /// <summary>
        /// A per-Kind label used for logging; a present key also marks the Kind as resolved during
        /// Init.
        /// </summary>
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();
        /// <summary>
        /// Only Cast, Sparkle and Break have candidates, so ChargeLoop and Ambient are always
        /// synthesized. Earlier names in each array take priority.
        /// </summary>
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            { Kind.Cast, new[] { "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start",
                                 "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
            { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle",
                                    "magic_sparkle" } },
            { Kind.Break, new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break",
                                  "sfx_glass_break", "sfx_icewall_destroyed" } },
        };
        /// <summary>
        /// Set only once the scene exists, so calls made earlier retry Init later.
        /// </summary>
        private static bool s_init;
        private static AudioMixerGroup s_mixer;

        public static float Volume
        {
            get
            {
                // Disabled sound yields 0, which mutes the hum target and makes PlayAt return
                // early.
                if (!RuneOfMannazPlugin.SoundEnabled.Value) return 0f;
                return Mathf.Clamp01(RuneOfMannazPlugin.SoundVolume.Value);
            }
        }

        public static AudioMixerGroup Mixer { get { Init(); return s_mixer; } }

        public static AudioClip Get(Kind k)
        {
            Init();
            AudioClip clip;
            // A missing or destroyed clip is replaced with a synthesized one and cached. This also
            // happens before Init has run, and a later Init can overwrite it with a game clip.
            if (s_clips.TryGetValue(k, out clip) && clip != null) return clip;
            clip = Synthesize(k);
            s_clips[k] = clip;
            return clip;
        }

        private static void Init()
        {
            if (s_init) return;
            if (ZNetScene.instance == null) return;
            s_init = true;
            try
            {
                AudioMixer master = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (master != null)
                {
                    // Takes the first mixer group whose name matches "SFX".
                    AudioMixerGroup[] groups = master.FindMatchingGroups("SFX");
                    s_mixer = groups != null && groups.Length > 0 ? groups[0] : null;
                }
                // Falls back to the ambient mixer when no SFX group was found.
                if (s_mixer == null && AudioMan.instance != null) s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfMannazPlugin.Log.LogInfo("Dźwięki: grupa miksera = " +
                    (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception ex) { RuneOfMannazPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + ex.Message); }

            Dictionary<string, UnityEngine.Object> prefabs = null;
            try { prefabs = PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", ex); }
            if (prefabs != null)
            {
                try
                {
                    string[] keywords = { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass",
                                          "chime", "spark", "ignite", "wishbone", "dverger", "ward",
                                          "portal", "bell" };
                    // Diagnostic only: logs up to 80 matching clip names in sorted order, and the
                    // result selects nothing.
                    List<string> hits = prefabs.Keys
                        .Where(n => keywords.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                        .OrderBy(n => n).Take(80).ToList();
                    RuneOfMannazPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + hits.Count + "): " + string.Join(", ", hits));
                }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", ex); }
                if (RuneOfMannazPlugin.UseGameSounds.Value)
                {
                    foreach (KeyValuePair<Kind, string[]> e in s_candidates)
                    {
                        foreach (string name in e.Value)
                        {
                            // With no match, FirstOrDefault yields a default pair whose null Value
                            // makes the cast null, so the next name is tried.
                            AudioClip clip = prefabs.FirstOrDefault(c =>
                                string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                            if (clip == null) continue;
                            s_clips[e.Key] = clip;
                            s_source[e.Key] = "gra: " + clip.name;
                            // Stops at the first match so lower-priority candidates never replace
                            // it.
                            break;
                        }
                    }
                }
            }
            foreach (Kind k in (Kind[])Enum.GetValues(typeof(Kind)))
            {
                if (!s_source.ContainsKey(k))
                {
                    // A clip already cached by Get is kept rather than synthesized again.
                    if (!s_clips.ContainsKey(k)) s_clips[k] = Synthesize(k);
                    s_source[k] = "syntezowany";
                }
                RuneOfMannazPlugin.Log.LogInfo(string.Format("Dźwięk {0}: {1}", k, s_source[k]));
            }
        }

        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            // Each call adds a new AudioSource to host; the caller owns it.
            AudioSource s = host.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.outputAudioMixerGroup = Mixer;
            // spatial true gives full 3D positioning, false plays flat 2D.
            s.spatialBlend = spatial ? 1f : 0f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = minDist;
            s.maxDistance = maxDist;
            s.dopplerLevel = 0f;
            s.reverbZoneMix = 1f;
            return s;
        }

        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            float vol = Volume * volume;
            // Skips near-silent plays, including all plays when sound is disabled.
            if (vol <= 0.001f) return;
            AudioClip clip = Get(kind);
            if (clip == null) return;
            var go = new GameObject("RoM_sfx_" + kind) { transform = { position = pos } };
            AudioSource s = CreateSource(go, true, 1.5f, maxDist);
            s.clip = clip;
            s.volume = vol;
            s.pitch = pitch;
            s.Play();
            // The object is destroyed once the pitched clip ends: a 0.7 s clip at pitch 1.4 lasts
            // 0.5 s, plus 0.2 s of margin.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        private static AudioClip Synthesize(Kind k)
        {
            switch (k)
            {
                // The charge loop is 2.5 s with a 1.4 Hz tremolo; the ambient loop is 5 s with a
                // slower 0.35 Hz tremolo and deeper modulation.
                case Kind.ChargeLoop: return Loop("RoM_charge", 2.5f, new float[] { 147, 220, 294, 370 }, new float[] { 1f, 0.45f, 0.22f, 0.08f }, 1.4f, 0.14f, 0.14f);
                case Kind.Ambient: return Loop("RoM_ambient", 5f, new float[] { 98, 147, 196, 247 }, new float[] { 1f, 0.5f, 0.22f, 0.08f }, 0.35f, 0.28f, 0.12f);
                case Kind.Cast: return Chime();
                case Kind.Sparkle: return Sparkle();
                // The default branch covers Break.
                default: return Break();
            }
        }

        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            // Sample count: 2.5 s × 44100 = 110250.
            int n = Mathf.RoundToInt(seconds * Rate);
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate, v = 0f;
                for (int k = 0; k < f.Length; k++) v += a[k] * Mathf.Sin(2f * Mathf.PI * f[k] * t);
                // Tremolo gain swings between 1 and 1 − depth; with depth 0.14 that is 0.86 to 1.
                v *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t));
                d[i] = v;
            }
            Normalize(d, amp);
            return Make(name, d);
        }

        private static AudioClip Chime()
        {
            // 79380 samples is 1.8 s at 44100 Hz.
            int n = 79380;
            float[] d = new float[n];
            float[] f = { 784f, 988f, 1175f, 1568f, 1976f };
            float[] a = { 1f, 0.5f, 0.28f, 0.14f, 0.07f };
            float[] decay = { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
            for (int i = 0; i < n; i++)
            {
                // A 6 ms linear attack avoids a click at the start.
                float t = i / (float)Rate, v = 0f, env = Mathf.Clamp01(t / 0.006f);
                for (int k = 0; k < f.Length; k++) v += a[k] * Mathf.Exp(-t / decay[k]) * Mathf.Sin(2f * Mathf.PI * f[k] * t);
                // A second, 1568 Hz strike enters at 90 ms and decays over 0.5 s.
                if (t > 0.09f)
                {
                    float t2 = t - 0.09f;
                    v += 0.45f * Mathf.Exp(-t2 / 0.5f) * Mathf.Sin(2f * Mathf.PI * 1568f * t2);
                }
                d[i] = v * env;
            }
            Normalize(d, 0.42f);
            return Make("RoM_cast", d);
        }

        private static AudioClip Sparkle()
        {
            // 30870 samples is 0.7 s.
            int n = 30870;
            float[] d = new float[n];
            // The fixed seed makes every synthesis produce the same pattern of seven pings.
            var rnd = new System.Random(1234);
            for (int b = 0; b < 7; b++)
            {
                float start = (float)rnd.NextDouble() * 0.35f;
                float f = 2000f + (float)rnd.NextDouble() * 2400f;
                float amp = 0.6f + (float)rnd.NextDouble() * 0.4f;
                // Each ping starts within the first 0.35 s, at 2000–4400 Hz, and decays over 70
                // ms.
                int s0 = (int)(start * Rate);
                for (int i = s0; i < n; i++)
                {
                    float t = (i - s0) / (float)Rate;
                    d[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoM_sparkle", d);
        }

        private static AudioClip Break()
        {
            // 44100 × 4 / 5 = 35280 samples, which is 0.8 s.
            int n = Rate * 4 / 5;
            float[] d = new float[n];
            var rnd = new System.Random(4321);
            float[] f = { 1830f, 2710f, 3970f, 5120f, 6230f };
            float[] decay = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float prev = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate, v = 0f;
                // Partial k has amplitude 1/(k+1) and a phase offset of k radians.
                for (int k = 0; k < f.Length; k++) v += 1f / (k + 1) * Mathf.Exp(-t / decay[k]) * Mathf.Sin(2f * Mathf.PI * f[k] * t + k);
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                // Subtracting a one-pole low-passed copy leaves high-passed noise; it fades over
                // 50 ms.
                float hiss = noise - prev;
                prev += (noise - prev) * 0.2f;
                v += 0.8f * hiss * Mathf.Exp(-t / 0.05f);
                d[i] = v * Mathf.Clamp01(t / 0.002f);
            }
            // Four fainter high tinks (3000–5500 Hz) land between 0.1 and 0.45 s.
            for (int b = 0; b < 4; b++)
            {
                float start = 0.1f + (float)rnd.NextDouble() * 0.35f;
                float freq = 3000f + (float)rnd.NextDouble() * 2500f;
                int s0 = (int)(start * Rate);
                for (int i = s0; i < n; i++)
                {
                    float t = (i - s0) / (float)Rate;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2f * Mathf.PI * freq * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoM_break", d);
        }

        private static void Normalize(float[] d, float peak)
        {
            // The 0.0001 floor keeps an all-silent buffer from dividing by zero. A buffer peaking
            // at 2.0 with a target of 0.5 is scaled by 0.25.
            float max = 0.0001f;
            foreach (float v in d) max = Mathf.Max(max, Mathf.Abs(v));
            float scale = peak / max;
            for (int i = 0; i < d.Length; i++) d[i] *= scale;
        }

        private static MethodInfo s_setData;

        private static AudioClip Make(string name, float[] d)
        {
            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            // SetData(float[], int) is looked up by reflection once and cached.
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData",
                    BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(float[]), typeof(int) }, null);
            // If the lookup found nothing, the clip is returned with no samples written.
            s_setData?.Invoke(clip, new object[] { d, 0 });
            return clip;
        }

        /// <summary>
        /// The sample rate shared by every synthesized clip and its length calculations.
        /// </summary>
        private const int Rate = 44100;
    }
}
