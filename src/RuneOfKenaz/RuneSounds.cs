/*
 * Supplies the five Kenaz sound clips and plays them through the game's SFX mixer. Init runs on
 * the first call after a ZNetScene exists. It picks the mixer group, looks up named game clips in
 * Jotunn's prefab cache when game sounds are enabled, and synthesizes every kind still missing.
 * Get, PlayAt and CreateSource all go through Init, and the static dictionaries cache the chosen
 * clip and its source label for each kind. Synthesized clips are mono float buffers built from
 * decaying sines and noise, normalized to a peak and uploaded through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

namespace RuneOfKenaz;

/// <summary>Dźwięki Kenaz: z gry, gdy pasują, w przeciwnym razie syntezowane.</summary>
internal static class RuneSounds
{
    public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

    /// <summary>
    /// Stays false until a ZNetScene exists, so earlier calls return early and try again later.
    /// </summary>
    private static bool s_init;
    private static readonly Dictionary<Kind, AudioClip> s_clips = new();
    /// <summary>
    /// A readable origin for each clip, used only in log messages.
    /// </summary>
    private static readonly Dictionary<Kind, string> s_source = new();
    private static AudioMixerGroup s_mixer;
    private const int Rate = 44100;

    /// <summary>
    /// Zero when sound is turned off, otherwise the configured volume clamped to 0..1; PlayAt
    /// multiplies it by the volume of each call.
    /// </summary>
    public static float Volume => RuneOfKenazPlugin.SoundEnabled.Value ? Mathf.Clamp01(RuneOfKenazPlugin.SoundVolume.Value) : 0f;
    public static AudioMixerGroup Mixer { get { Init(); return s_mixer; } }

    public static AudioClip Get(Kind k)
    {
        Init();
        // A missing or destroyed clip is synthesized and cached. A clip cached this way before
        // Init has run is kept by Init, unless its kind has a game candidate that matches.
        if (s_clips.TryGetValue(k, out AudioClip c) && c != null) return c;
        c = Synthesize(k);
        s_clips[k] = c;
        s_source[k] = "syntezowany";
        return c;
    }

    private static void Init()
    {
        if (s_init) return;
        if (ZNetScene.instance == null) return; // czekamy na pierwszą grę (mikser gry nie istnieje wcześniej)
        // The flag is set before the work below, so a failure there is not retried on the next
        // call.
        s_init = true;

        // Głośność gry: grupa miksera SFX, dostępna dopiero gdy ZNetScene istnieje
        // (przy załadowaniu pluginu w menu AudioMan.instance jest jeszcze null)
        try
        {
            AudioMixer master = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
            if (master != null)
            {
                AudioMixerGroup[] g = master.FindMatchingGroups("SFX");
                // The first group that matches SFX is used, and the ambient mixer is the fallback.
                // If the mixer stays null, sources play on Unity's default output.
                s_mixer = g != null && g.Length > 0 ? g[0] : null;
            }
            if (s_mixer == null && AudioMan.instance != null)
                s_mixer = AudioMan.instance.m_ambientMixer;
            RuneOfKenazPlugin.Log.LogInfo("Dźwięki: grupa miksera = " + (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
        }
        catch (Exception e) { RuneOfKenazPlugin.Log.LogWarning($"Dźwięki: nie znaleziono miksera: {e.Message}"); }

        // Dźwięki gry z cache'u prefabów Jotunna
        Dictionary<string, UnityEngine.Object> all = null;
        try { all = PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); }
        catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", e); }
        if (all != null)
        {
            try
            {
                string[] keys = { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime",
                                  "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                // Matches keywords as case-insensitive substrings, sorted and capped at 80 names;
                // the result is only logged and never used to pick clips.
                var hits = all.Keys.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                                   .OrderBy(n => n).Take(80).ToList();
                RuneOfKenazPlugin.Log.LogInfo($"Dźwięki z gry pasujące do słów kluczowych ({hits.Count}): {string.Join(", ", hits)}");
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", e); } // log diagnostyczny

            if (RuneOfKenazPlugin.UseGameSounds.Value)
                foreach (var kv in s_candidates)
                    foreach (string name in kv.Value)
                    {
                        // Names must match exactly, ignoring case. With no match, FirstOrDefault
                        // returns a default pair whose Value is null, so the cast gives null and
                        // the next candidate is tried. The first hit wins.
                        var clip = all.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                        if (clip == null) continue;
                        s_clips[kv.Key] = clip;
                        s_source[kv.Key] = $"gra: {clip.name}";
                        break;
                    }
        }

        // Every kind ends up with a clip; ChargeLoop and Ambient have no candidate names, so they
        // are always synthesized.
        foreach (Kind k in (Kind[])Enum.GetValues(typeof(Kind)))
        {
            if (!s_clips.ContainsKey(k)) { s_clips[k] = Synthesize(k); s_source[k] = "syntezowany"; }
            RuneOfKenazPlugin.Log.LogInfo($"Dźwięk {k}: {s_source[k]}");
        }

    }

    /// <summary>Krótki dźwięk przestrzenny w punkcie (trzask krystalizacji itp.).</summary>
    public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
    {
        // Example: a global volume of 0.5 and a requested 0.4 give 0.2; a result at or below 0.001
        // plays nothing.
        float v = Volume * volume;
        if (v <= 0.001f) return;
        AudioClip clip = Get(kind);
        if (clip == null) return;
        var go = new GameObject("RoK_sfx_" + kind) { transform = { position = pos } };
        AudioSource src = CreateSource(go, true, 1.5f, maxDist);
        src.clip = clip; src.volume = v; src.pitch = pitch;
        src.Play();
        // The object lives for the clip's playback time at this pitch plus 0.2 s; for example, a
        // 0.8 s clip at pitch 2 is destroyed after 0.6 s. Pitch is floored at 0.1 so the divisor
        // is never zero.
        UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
    }

    /// <summary>Źródło dźwięku runy w danym trybie, na mikserze gry.</summary>
    public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
    {
        AudioSource s = host.AddComponent<AudioSource>();
        s.playOnAwake = false;
        // Reading Mixer runs Init, so the source follows the game's volume once a mixer group is
        // found.
        s.outputAudioMixerGroup = Mixer;
        s.spatialBlend = spatial ? 1f : 0f;
        // Linear rolloff keeps full volume up to minDist and fades to silence at maxDist; a
        // spatialBlend of 1 is fully 3D, 0 is 2D.
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = minDist;
        s.maxDistance = maxDist;
        s.dopplerLevel = 0f;
        s.reverbZoneMix = 1f;
        return s;
    }

    /// <summary>
    /// Game clip names tried in order for each kind; only Cast, Sparkle and Break have entries.
    /// </summary>
    private static readonly Dictionary<Kind, string[]> s_candidates = new()
    {
        { Kind.Cast, new[] { "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start", "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
        { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle", "magic_sparkle" } },
        { Kind.Break, new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break", "sfx_glass_break", "sfx_icewall_destroyed" } },
    };

    // ---------- SYNTEZOWANE ----------

    private static AudioClip Synthesize(Kind k) => k switch
    {
        // Pętla aktywna: niski dron z harmonicznymi + tremolo 1,4 Hz
        Kind.ChargeLoop => Loop("RoK_charge", 2.5f, new[] { 147f, 220f, 294f, 370f }, new[] { 1f, 0.45f, 0.22f, 0.08f }, 1.4f, 0.14f, 0.14f),
        // Pętla pasywna: niższy dron + wolniejszy oddech
        Kind.Ambient => Loop("RoK_ambient", 5f, new[] { 98f, 147f, 196f, 247f }, new[] { 1f, 0.5f, 0.22f, 0.08f }, 0.35f, 0.28f, 0.12f),
        // Wystrzelenie pocisku: krótki lśniący dzwonek
        Kind.Cast => Chime(),
        // Iskrzenie: kilka krótkich, wysokich dźwięczków
        Kind.Sparkle => Sparkle(),
        _ => Break(), // Rozbita: trzask szkła + pękanie kryształu
    };

    /// <summary>Pętla: suma tonów z tremolo.</summary>
    private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
    {
        // Example: 2.5 s at 44100 Hz gives 110250 samples.
        int n = Mathf.RoundToInt(seconds * Rate);
        var d = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float s = 0f;
            for (int k = 0; k < f.Length; k++) s += a[k] * Mathf.Sin(2 * Mathf.PI * f[k] * t);
            // The tremolo gain swings between 1 and 1 - tremDepth; with a depth of 0.14 it stays
            // within 0.86..1.
            s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2 * Mathf.PI * tremHz * t));
            d[i] = s;
        }
        // Only the relative weights in a matter up to here; after normalizing, the largest sample
        // equals amp.
        Normalize(d, amp);
        return Make(name, d);
    }

    /// <summary>Dzwonek: gasnące harmoniczne + ponowne uderzenie tonu podstawowego.</summary>
    private static AudioClip Chime()
    {
        const int n = 79380; // 1.8 s
        var d = new float[n];
        float[] f = { 784f, 988f, 1175f, 1568f, 1976f }; // g5 b5 d6 g6 b6
        float[] a = { 1f, 0.5f, 0.28f, 0.14f, 0.07f };
        float[] tau = { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float s = 0f;
            // A linear attack of 6 ms avoids a click at the first sample.
            float atk = Mathf.Clamp01(t / 0.006f);
            for (int k = 0; k < f.Length; k++) s += a[k] * Mathf.Exp(-t / tau[k]) * Mathf.Sin(2 * Mathf.PI * f[k] * t);
            // After 90 ms the 784 Hz fundamental is struck again, with its own 0.5 s decay, on top
            // of the fading partials.
            if (t > 0.09f) { float t2 = t - 0.09f; s += 0.45f * Mathf.Exp(-t2 / 0.5f) * Mathf.Sin(2 * Mathf.PI * 784f * t2); }
            d[i] = s * atk;
        }
        Normalize(d, 0.42f);
        return Make("RoK_cast", d);
    }

    /// <summary>Iskrzenie: krótkie, wysokie dźwięczki w losowych chwilach.</summary>
    private static AudioClip Sparkle()
    {
        const int n = 30870; // 0.7 s
        var d = new float[n];
        // A fixed seed makes the clip the same every time it is synthesized.
        System.Random rnd = new(1234);
        for (int b = 0; b < 7; b++)
        {
            // Seven pings start within the first 0.35 s, each at 2000..4400 Hz and amplitude
            // 0.6..1, with a 70 ms decay and a 2 ms attack.
            float at = (float)rnd.NextDouble() * 0.35f;
            float f0 = 2000f + (float)rnd.NextDouble() * 2400f;
            float amp = 0.6f + (float)rnd.NextDouble() * 0.4f;
            int at0 = (int)(at * Rate);
            // Each ping runs to the end of the buffer, added to what is already there.
            for (int i = at0; i < n; i++)
            {
                float t = (i - at0) / (float)Rate;
                d[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2 * Mathf.PI * f0 * t) * Mathf.Clamp01(t / 0.002f);
            }
        }
        Normalize(d, 0.45f);
        return Make("RoK_sparkle", d);
    }

    /// <summary>Rozbicie runy w powietrzu: trzask szkła + pękanie kryształu z odpryskami.</summary>
    private static AudioClip Break()
    {
        const int n = 35280; // 0.8 s
        var d = new float[n];
        System.Random rnd = new(4321);
        float[] f = { 1830f, 2710f, 3970f, 5120f, 6230f };
        float[] tau = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float s = 0f;
            // Five inharmonic partials weighted 1/(k+1), each shifted in phase by k radians, with
            // shorter decays at higher pitches.
            for (int k = 0; k < f.Length; k++) s += 1f / (k + 1) * Mathf.Exp(-t / tau[k]) * Mathf.Sin(2 * Mathf.PI * f[k] * t + k);
            float noise = (float)(rnd.NextDouble() * 2 - 1);
            // lp is a one-pole low-pass of the noise, so noise minus lp is a high-passed hiss. hp
            // is taken before lp is updated, and the hiss fades with a 50 ms time constant.
            float hp = noise - lp; lp += (noise - lp) * 0.2f;
            s += 0.8f * hp * Mathf.Exp(-t / 0.05f);
            d[i] = s * Mathf.Clamp01(t / 0.002f);
        }
        for (int b = 0; b < 4; b++)
        {
            // Four splinter pings are added after the main crack, starting between 0.1 and 0.45 s
            // at 3000..5500 Hz.
            float at = 0.1f + (float)rnd.NextDouble() * 0.35f;
            float f0 = 3000f + (float)rnd.NextDouble() * 2500f;
            int at0 = (int)(at * Rate);
            for (int i = at0; i < n; i++)
            {
                float t = (i - at0) / (float)Rate;
                d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2 * Mathf.PI * f0 * t);
            }
        }
        Normalize(d, 0.55f);
        return Make("RoK_break", d);
    }

    private static void Normalize(float[] d, float peak)
    {
        // The floor of 0.0001 keeps a silent buffer from dividing by zero. Example: a largest
        // sample of 2.0 with peak 0.5 gives a gain of 0.25.
        float m = 0.0001f;
        foreach (float v in d) m = Mathf.Max(m, Mathf.Abs(v));
        float g = peak / m;
        for (int i = 0; i < d.Length; i++) d[i] *= g;
    }

    private static MethodInfo s_setData;
    private static AudioClip Make(string name, float[] d)
    {
        // Mono, not streamed, at the same 44100 Hz rate used for the buffers.
        AudioClip c = AudioClip.Create(name, d.Length, 1, Rate, false);
        // The SetData(float[], int) overload is looked up once and cached, so reflection runs only
        // for the first clip.
        if (s_setData == null) s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(float[]), typeof(int) }, null);
        s_setData?.Invoke(c, new object[] { d, 0 });
        return c;
    }
}
