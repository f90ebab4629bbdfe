/*
 * Supplies five kinds of rune sound as AudioClips and plays them through the game's mixer. Init
 * does its work once, after ZNetScene exists. It picks a mixer group, logs game clip names that
 * match keywords and, if enabled, maps Cast, Sparkle and Break to game clips by exact name. Every
 * kind still without a clip is then synthesized. Get returns the cached clip or synthesizes one on
 * demand. PlayAt builds a temporary positioned AudioSource through CreateSource and destroys it
 * after the clip ends. Synthesized clips are mono float buffers at Rate that are normalized to a
 * peak and wrapped by Make.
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
using Object = UnityEngine.Object;
namespace RuneOfUruz
{
    // Dźwięki runy: klipy gry z syntezowanymi fallbackami. Dźwięki idą przez
    // grupę miksera SFX gry, żeby działało ustawienie głośności gry.
    internal static class RuneSounds
    {
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

        /// <summary>
        /// Holds one clip per kind once filled, either a game clip or a synthesized one.
        /// </summary>
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        /// <summary>
        /// Label for each kind, used only in the log line Init writes.
        /// </summary>
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();
        /// <summary>
        /// Names are tried in order, and the first case-insensitive key match in the prefab cache
        /// wins. ChargeLoop and Ambient have no entry here, so they are always synthesized.
        /// </summary>
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            { Kind.Cast, new[] { "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start", "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
            { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle", "magic_sparkle" } },
            { Kind.Break, new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break", "sfx_glass_break", "sfx_icewall_destroyed" } },
        };

        private static AudioMixerGroup s_mixer;
        /// <summary>
        /// Set before the work starts, so Init's body runs at most once even if a later step
        /// throws.
        /// </summary>
        private static bool s_init;
        /// <summary>
        /// Sample rate for every synthesized clip; the sample count is seconds × Rate.
        /// </summary>
        private const int Rate = 44100;

        public static float Volume
        {
            // Returns 0 when sound is disabled; otherwise the configured volume is clamped to
            // 0..1.
            get { return RuneOfUruzPlugin.SoundEnabled.Value ? Mathf.Clamp01(RuneOfUruzPlugin.SoundVolume.Value) : 0f; }
        }

        // Mikser gry: pierwsza grupa pasująca do "SFX", w razie braku ambient.
        public static AudioMixerGroup Mixer
        {
            // Stays null until Init finds a group, which includes every call made before ZNetScene
            // exists.
            get { Init(); return s_mixer; }
        }

        public static AudioClip Get(Kind k)
        {
            Init();
            AudioClip clip;
            // A cached non-null clip is returned as is. Otherwise the kind is synthesized and
            // stored, which also covers calls made before Init could run.
            if (s_clips.TryGetValue(k, out clip) && clip != null) { return clip; }
            clip = Synthesize(k);
            s_clips[k] = clip;
            return clip;
        }

        private static void Init()
        {
            if (s_init) { return; }
            // Returns without setting s_init, so the next call tries again once the scene exists.
            if (ZNetScene.instance == null) { return; }
            s_init = true;
            try
            {
                AudioMixer master = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (master != null)
                {
                    AudioMixerGroup[] groups = master.FindMatchingGroups("SFX");
                    s_mixer = groups != null && groups.Length > 0 ? groups[0] : null;
                }
                // If no group matches "SFX", the ambient mixer group is used instead.
                if (s_mixer == null && AudioMan.instance != null) { s_mixer = AudioMan.instance.m_ambientMixer; }
                RuneOfUruzPlugin.Log.LogInfo("Dźwięki: grupa miksera = " +
                    (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception e) { RuneOfUruzPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message); }

            Dictionary<string, UnityEngine.Object> cache = null;
            // A failed cache lookup is logged and leaves cache null, which skips all game clips.
            try { cache = PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); } catch (Exception e) { MagiaLog.Site("RuneSounds.Init#1", e); }
            if (cache != null)
            {
                try
                {
                    string[] keys = { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime", "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                    // Diagnostic only: up to 80 sorted names containing any keyword are logged,
                    // and none of them affect which clips are chosen.
                    var found = cache.Keys.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(n => n).Take(80).ToList();
                    RuneOfUruzPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + found.Count + "): " + string.Join(", ", found));
                }
                catch (Exception e) { MagiaLog.Site("RuneSounds.Init#2", e); }
                // When this setting is off, every kind falls through to synthesis below.
                if (RuneOfUruzPlugin.UseGameSounds.Value)
                {
                    foreach (var kv in s_candidates)
                    {
                        string[] pool = kv.Value;
                        foreach (string name in pool)
                        {
                            // Scans the whole cache for each candidate name; a key that matches
                            // but holds no AudioClip gives null, and the next name is tried.
                            var hit = cache.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                            if (hit != null)
                            {
                                s_clips[kv.Key] = hit;
                                s_source[kv.Key] = "gra: " + hit.name;
                                break;
                            }
                        }
                    }
                }
            }

            foreach (Kind k in Enum.GetValues(typeof(Kind)))
            {
                // Fills only the gaps, so game clips found above are kept and every kind ends with
                // a clip and a label.
                if (!s_clips.ContainsKey(k)) { s_clips[k] = Synthesize(k); }
                if (!s_source.ContainsKey(k)) { s_source[k] = "syntezowany"; }
                RuneOfUruzPlugin.Log.LogInfo(string.Format("Dźwięk {0}: {1}", k, s_source[k]));
            }
        }

        /// <summary>
        /// The AudioSource is added to the caller's host. A spatialBlend of 1 is full 3D and 0 is
        /// flat 2D. Volume falls off linearly from minDist to maxDist, and doppler is off.
        /// </summary>
        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            AudioSource s = host.AddComponent<AudioSource>();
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

        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            float vol = Volume * volume;
            // Global and per-call volume are multiplied; for example 0.5 × 0.001 = 0.0005, which
            // is skipped as inaudible.
            if (vol <= 0.001f) { return; }
            AudioClip clip = Get(kind);
            if (clip == null) { return; }
            GameObject host = new GameObject("RoM_sfx_" + kind) { transform = { position = pos } };
            AudioSource src = CreateSource(host, true, 1.5f, maxDist);
            src.clip = clip;
            src.volume = vol;
            src.pitch = pitch;
            src.Play();
            // The host lives for the clip length divided by pitch, plus 0.2 s. A 1.8 s clip at
            // pitch 0.5 lasts 3.8 s, and pitch is floored at 0.1 so the delay stays finite.
            Object.Destroy(host, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        private static AudioClip Synthesize(Kind k)
        {
            switch (k)
            {
                // Loop arguments are name, length in seconds, frequencies in Hz, matching
                // amplitudes, tremolo rate, tremolo depth and output peak.
                case Kind.ChargeLoop: return Loop("RoM_charge", 2.5f, new[] { 147f, 220f, 294f, 370f }, new[] { 1f, 0.45f, 0.22f, 0.08f }, 1.4f, 0.14f, 0.14f);
                case Kind.Ambient: return Loop("RoM_ambient", 5.0f, new[] { 98f, 147f, 196f, 247f }, new[] { 1f, 0.5f, 0.22f, 0.08f }, 0.35f, 0.28f, 0.12f);
                case Kind.Cast: return Chime();
                case Kind.Sparkle: return Sparkle();
                default: return Break();
            }
        }

        // Pętla: harmoniczne + powolne tremolo.
        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            // Example: 2.5 s × 44100 gives 110250 samples; each sample is the weighted sum of the
            // sines for f and a.
            int n = Mathf.RoundToInt(seconds * Rate);
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                for (int h = 0; h < f.Length; h++) { s += a[h] * Mathf.Sin(6.2831855f * f[h] * t); }
                // The tremolo factor swings between 1 and 1 − tremDepth; with a depth of 0.14 the
                // level varies from 0.86 to 1.
                s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(6.2831855f * tremHz * t));
                d[i] = s;
            }
            Normalize(d, amp);
            return Make(name, d);
        }

        // Dzwon (~1.8 s): akord harmoniczny + wybrzmienie.
        private static AudioClip Chime()
        {
            // 1.8 s × 44100 gives 79380 samples; each partial decays as exp(−t/dc[p]).
            int n = (int)(1.8f * Rate);
            float[] d = new float[n];
            float[] fr = { 784f, 988f, 1175f, 1568f, 1976f };
            float[] am = { 1f, 0.5f, 0.28f, 0.14f, 0.07f };
            float[] dc = { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The at factor ramps from 0 to 1 over the first 6 ms so the strike starts without
                // a click.
                float s = 0f, at = Mathf.Clamp01(t / 0.006f);
                for (int p = 0; p < fr.Length; p++) { s += am[p] * Mathf.Exp(-t / dc[p]) * Mathf.Sin(6.2831855f * fr[p] * t); }
                // A second strike at 784 Hz begins 0.09 s in and decays with a 0.5 s time
                // constant.
                if (t > 0.09f) { float u = t - 0.09f; s += 0.45f * Mathf.Exp(-u / 0.5f) * Mathf.Sin(6.2831855f * 784f * u); }
                d[i] = s * at;
            }
            Normalize(d, 0.42f);
            return Make("RoM_cast", d);
        }

        private static AudioClip Sparkle()
        {
            int n = (int)(0.7f * Rate);
            float[] d = new float[n];
            // A fixed seed gives the same sparkle every time it is built.
            System.Random rng = new System.Random(1234);
            for (int b = 0; b < 7; b++)
            {
                // Seven blips start somewhere in the first 0.35 s, at 2000–4400 Hz and amplitude
                // 0.6–1.0. Each has a 2 ms ramp and a 0.07 s decay, and overlapping blips add
                // together.
                float st = (float)rng.NextDouble() * 0.35f;
                float f = 2000f + (float)rng.NextDouble() * 2400f;
                float amp = 0.6f + (float)rng.NextDouble() * 0.4f;
                int i0 = (int)(st * Rate);
                for (int i = i0; i < n; i++)
                {
                    float t = (i - i0) / (float)Rate;
                    d[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(6.2831855f * f * t) * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoM_sparkle", d);
        }

        private static AudioClip Break()
        {
            int n = (int)(0.8f * Rate);
            float[] d = new float[n];
            // The fixed seed makes the noise burst and the extra pings repeat on every build.
            System.Random rng = new System.Random(4321);
            float[] fr = { 1830f, 2710f, 3970f, 5120f, 6230f };
            float[] dc = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float prev = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // Partial p has amplitude 1/(p+1), its own decay and a phase offset of p radians.
                for (int p = 0; p < fr.Length; p++) { s += (1f / (p + 1)) * Mathf.Exp(-t / dc[p]) * Mathf.Sin(6.2831855f * fr[p] * t + p); }
                float nz = (float)(rng.NextDouble() * 2.0 - 1.0);
                // hp is the noise minus a one-pole smoothed copy of it (coefficient 0.2), which
                // keeps the fast-changing part. The burst decays with a 0.05 s time constant.
                float hp = nz - prev; prev += (nz - prev) * 0.2f;
                s += 0.8f * hp * Mathf.Exp(-t / 0.05f);
                d[i] = s * Mathf.Clamp01(t / 0.002f);
            }
            // Four more pings start 0.1–0.45 s in, at 3000–5500 Hz, drawn from the same continuing
            // random sequence.
            for (int b = 0; b < 4; b++)
            {
                float st = 0.1f + (float)rng.NextDouble() * 0.35f;
                float f = 3000f + (float)rng.NextDouble() * 2500f;
                int i0 = (int)(st * Rate);
                for (int i = i0; i < n; i++)
                {
                    float t = (i - i0) / (float)Rate;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(6.2831855f * f * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoM_break", d);
        }

        /// <summary>
        /// Scales the buffer in place so its largest absolute sample equals peak. For example, a
        /// maximum of 2.1 with a peak of 0.42 scales every sample by 0.2. The 0.0001 floor keeps an
        /// all-zero buffer from dividing by zero.
        /// </summary>
        private static void Normalize(float[] d, float peak)
        {
            float m = 0.0001f;
            foreach (float v in d) { m = Mathf.Max(m, Mathf.Abs(v)); }
            float sc = peak / m;
            for (int i = 0; i < d.Length; i++) { d[i] *= sc; }
        }

        private static MethodInfo s_setData;

        /// <summary>
        /// Creates a mono, non-streamed clip. SetData(float[], int) is looked up by reflection once
        /// and cached. If the lookup finds nothing, the clip is returned without the samples
        /// written.
        /// </summary>
        private static AudioClip Make(string name, float[] d)
        {
            AudioClip c = AudioClip.Create(name, d.Length, 1, Rate, false);
            if (s_setData == null)
            {
                s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(float[]), typeof(int) }, null);
            }
            if (s_setData != null) { s_setData.Invoke(c, new object[] { d, 0 }); }
            return c;
        }
    }
}
