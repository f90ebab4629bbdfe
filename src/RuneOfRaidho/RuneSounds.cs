using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using Logger = BepInEx.Logging.Logger;

namespace RuneOfRaidho;

/// <summary>Dźwięki runy — krótkie i ciepłe; idą przez grupę miksera gry (SFX),
/// więc głośność w ustawieniach dźwięku działa.</summary>
internal static class RuneSounds
{
    public enum Kind
    {
        ChargeLoop,   // pętla przy rzucaniu runy przed sobą
        Cast,         // miękki dzwonek + akord z góry
        Ambient,      // delikatna ciągła pętla przy kotwicy (Raidho)
        Sparkle,      // zwiastun lotu
        Break,        // szybkie szkło
    }

    private static bool s_init;
    private static Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
    private static Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();
    private static AudioMixerGroup s_mixer;

    // Kandydaci z gry: mocne (szczegółowe) i alternatywne nazwy.
    // Użyte tylko dla zdarzeń jednorazowych (nie pętli). Lista pasujących
    // dźwięków z gry trafia do logu, żeby nazwa była potwierdzona
    // zamiast zgadywana.
    private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
    {
        { Kind.Cast,    new[] { "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start", "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
        // Zwiastun lotu — gdy dostępny, zastępuje syntetyczny.
        { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle", "magic_sparkle" } },
        // Krótkie, wyraźne szkło.
        { Kind.Break,   new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break", "sfx_glass_break", "sfx_icewall_destroyed" } },
    };

    // Nasze dźwięki idą do grupy 'SFX' miksera gry, inaczej slider efektów
    // w grze ich nie dosięga.
    public static AudioMixerGroup Mixer
    {
        get { Init(); return s_mixer; }
    }

    private static void Init()
    {
        // Init runs at most once, but only after ZNetScene exists; calls made before that return
        // early and leave s_init false so a later call retries.
        if (s_init) return;
        if (ZNetScene.instance == null) return; // grafy prefabów jeszcze nie załadowane
        // The flag is set before any lookups, so a failure below is never retried; whatever was
        // found by then is kept.
        s_init = true;

        // Głośność gry dla naszych dźwięków: grupa 'SFX' miksera (ta sama,
        // którą steruje slider efektów w ustawieniach).
        try
        {
            var master = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
            if (master != null)
            {
                var sfx = master.FindMatchingGroups("SFX");
                s_mixer = sfx != null && sfx.Length > 0 ? sfx[0] : null;
            }
            // If no group named SFX is found, the ambient group is used, so the effects slider
            // does not control these sounds.
            if (s_mixer == null && AudioMan.instance != null)
            {
                s_mixer = AudioMan.instance.m_ambientMixer; // ostateczny zapas, nie idealny
            }
            RuneOfRaidhoPlugin.Log.LogInfo(
                $"Dźwięki: grupa miksera = {(s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)")}");
        }
        catch (System.Exception e)
        {
            RuneOfRaidhoPlugin.Log.LogWarning($"Dźwięki: nie znaleziono miksera: {e.Message}");
        }

        // Dźwięki z gry tylko dla kilku jednorazowych zdarzeń: bierzemy same
        // clipy i odtwarzamy z własną głośnością w pozycji runy.
        Dictionary<string, Object> all = null;
        // A failure here leaves all null, and every Kind then falls back to a synthesized clip.
        try { all = PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); }
        catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", ex); }

        if (all != null)
        {
            // Jednorazowe dźwięki z gry — najpierw lista kandydatów z szukania,
            // żeby nazwa była potwierdzona w logu (nie zgadywana).
            try
            {
                var keys = new[] { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime", "spark",
                    "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                // This only logs up to 80 matching names, sorted, and has no effect on which clips
                // are chosen.
                var interesting = all.Keys
                    .Where(n => keys.Any(k => n.IndexOf(k, System.StringComparison.OrdinalIgnoreCase) >= 0))
                    .OrderBy(n => n).Take(80).ToList();
                RuneOfRaidhoPlugin.Log.LogInfo($"Dźwięki z gry pasujące do słów kluczowych ({interesting.Count}): {string.Join(", ", interesting)}");
            }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", ex); }

            // For each Kind, the candidate names are tried in order and the first clip found wins;
            // the name match ignores case.
            if (RuneOfRaidhoPlugin.UseGameSounds.Value)
                foreach (var kv in s_candidates)
                    foreach (var name in kv.Value)
                    {
                        var clip = all.FirstOrDefault(c => string.Equals(c.Key, name, System.StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                        if (clip == null) continue;
                        s_clips[kv.Key] = clip;
                        s_source[kv.Key] = $"gra: {clip.name}";
                        break;
                    }
        }

        // Brak z gry → syntezowany, krótki, ciepły.
        foreach (Kind k in System.Enum.GetValues(typeof(Kind)))
        {
            // Every Kind ends with a clip, so the log line below can always read s_source[k].
            if (!s_clips.ContainsKey(k))
            {
                s_clips[k] = Synthesize(k);
                s_source[k] = "syntezowany";
            }
            RuneOfRaidhoPlugin.Log.LogInfo($"Dźwięk {k}: {s_source[k]}");
        }
    }

    /// <summary>Głośność naszych dźwięków: slider + przełącznik (gra jest już
    /// uwzględniona przez grupę miksera, więc tu jej NIE mnożymy).</summary>
    public static float Volume => RuneOfRaidhoPlugin.SoundEnabled.Value
        ? Mathf.Clamp01(RuneOfRaidhoPlugin.SoundVolume.Value) : 0f;

    /// <summary>Źródło dźwięku w grupie miksera gry, by respektowało głośność gry;
    /// liniowe wygaszanie do maxDist.</summary>
    public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
    {
        var a = host.AddComponent<AudioSource>();
        a.playOnAwake = false;
        a.outputAudioMixerGroup = Mixer; // SFX — slider gry steruje efektami
        a.spatialBlend = spatial ? 1f : 0f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = minDist;
        a.maxDistance = maxDist;
        a.dopplerLevel = 0f;
        a.reverbZoneMix = 1f;
        return a;
    }

    public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
    {
        // The game volume is not applied here because the mixer group already applies it; applying
        // it twice would make the sounds quieter.
        var vol = Volume * volume; // plugin * intensywność efektu — gra dojdzie przez mikser
        // Returns early when the sound is muted or nearly silent, so no GameObject is created.
        if (vol <= 0.001f) return;
        var clip = Get(kind);
        if (clip == null) return;
        var go = new GameObject("RoR_sfx_" + kind) { transform = { position = pos } };
        var src = CreateSource(go, spatial: true, minDist: 1.5f, maxDist: maxDist);
        src.clip = clip;
        src.volume = vol;
        src.pitch = pitch;
        src.Play();
        // The clip plays faster at a higher pitch, so its lifetime is length/pitch plus 0.2 s;
        // pitch is floored at 0.1 so the lifetime stays finite.
        Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
    }

    public static AudioClip Get(Kind k)
    {
        Init();
        // If a cached clip has been destroyed, Unity compares it as null, and it is synthesized
        // again and cached.
        if (s_clips.TryGetValue(k, out var c) && c != null) return c;
        c = Synthesize(k);
        s_clips[k] = c;
        s_source[k] = "syntezowany";
        return c;
    }

    private const int Rate = 44100;

    // ------------------------------------------------------------------
    // Syntezowane wyspecjalizowane dźwięki (gdy w grze nic sensownego)
    // ------------------------------------------------------------------

    private static AudioClip Synthesize(Kind k)
    {
        switch (k)
        {
            case Kind.ChargeLoop:
                return Loop("RoR_charge", 2.5f, new[] { 147f, 220f, 294f, 370f }, new[] { 1.0f, 0.45f, 0.22f, 0.08f },
                    tremHz: 1.4f, tremDepth: 0.14f, amp: 0.14f);
            case Kind.Ambient:
                return Loop("RoR_ambient", 5f, new[] { 98f, 147f, 196f, 247f }, new[] { 1.0f, 0.5f, 0.22f, 0.08f },
                    tremHz: 0.35f, tremDepth: 0.28f, amp: 0.12f);
            case Kind.Cast:
                return Chime();
            case Kind.Sparkle:
                return Sparkle();
            default:
                return Break();
        }
    }

    // Miękka pętla: suma tonów z wolnym tremolo.
    private static AudioClip Loop(string name, float seconds, float[] freqs, float[] amps,
        float tremHz, float tremDepth, float amp)
    {
        // For example, 2.5 s at 44100 Hz gives 110250 samples.
        int len = Mathf.RoundToInt(seconds * Rate);
        var data = new float[len];
        for (int i = 0; i < len; i++)
        {
            float t = i / (float)Rate;
            float s = 0;
            for (int j = 0; j < freqs.Length; j++)
                s += amps[j] * Mathf.Sin(2 * Mathf.PI * freqs[j] * t);
            // The gain runs from 1 down to 1 − tremDepth; with depth 0.28 the volume swings
            // between 100% and 72%.
            s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2 * Mathf.PI * tremHz * t));
            data[i] = s;
        }
        Normalize(data, amp);
        return Make(name, data);
    }

    // Ciepły dzwonek: akord G (G5 B5 D6 G6 B6) + późniejsze drugie uderzenie podstawy.
    private static AudioClip Chime()
    {
        int len = (int)(1.8f * Rate);
        var data = new float[len];
        var freqs = new[] { 784f, 988f, 1175f, 1568f, 1976f }; // G5 B5 D6 G6 B6
        var amps  = new[] { 1.0f, 0.5f, 0.28f, 0.14f, 0.07f };
        var decay = new[] { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
        for (int i = 0; i < len; i++)
        {
            float t = i / (float)Rate;
            float s = 0;
            // The attack ramps from 0 to 1 over 6 ms, which is 265 samples at 44100 Hz.
            float attack = Mathf.Clamp01(t / 0.006f); // 6 ms atak → bez klikania
            for (int j = 0; j < freqs.Length; j++)
                s += amps[j] * Mathf.Exp(-t / decay[j]) * Mathf.Sin(2 * Mathf.PI * freqs[j] * t);
            // The second strike starts 90 ms in, at the G5 base frequency, with its own time
            // origin tu.
            if (t > 0.09f)
            {
                float tu = t - 0.09f;
                s += 0.45f * Mathf.Exp(-tu / 0.5f) * Mathf.Sin(2 * Mathf.PI * 784f * tu); // drugie uderzenie podstawy
            }
            data[i] = s * attack;
        }
        Normalize(data, 0.42f);
        return Make("RoR_cast", data);
    }

    private static AudioClip Sparkle()
    {
        int len = (int)(0.7f * Rate);
        var data = new float[len];
        // The seed is fixed, so the sound is identical on every run.
        var rnd = new System.Random(1234);
        for (int n = 0; n < 7; n++)
        {
            // Onsets fall within the first 0.35 s, so each 70 ms decay has time to fade before the
            // 0.7 s clip ends.
            float onset = (float)rnd.NextDouble() * 0.35f;
            float f = 2000f + (float)rnd.NextDouble() * 2400f;
            float amp = 0.6f + (float)rnd.NextDouble() * 0.4f;
            int start = (int)(onset * Rate);
            for (int i = start; i < len; i++)
            {
                float t = (i - start) / (float)Rate;
                data[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Clamp01(t / 0.002f);
            }
        }
        Normalize(data, 0.45f);
        return Make("RoR_sparkle", data);
    }

    // Krótkie, kryształowe stłuczenie: tony szkła + krótki szum uderzenia + kilka późnych odprysków.
    private static AudioClip Break()
    {
        int len = (int)(0.8f * Rate);
        var data = new float[len];
        var rnd = new System.Random(4321);
        var comps = new[] { 1830f, 2710f, 3970f, 5120f, 6230f };
        var decay = new[] { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
        float prevN = 0;
        for (int i = 0; i < len; i++)
        {
            float t = i / (float)Rate;
            float s = 0;
            for (int j = 0; j < comps.Length; j++)
                s += (1f / (j + 1)) * Mathf.Exp(-t / decay[j]) * Mathf.Sin(2 * Mathf.PI * comps[j] * t + j);
            float n = (float)(rnd.NextDouble() * 2 - 1);
            // The noise minus its smoothed running average works as a high-pass filter, leaving a
            // sharp hiss for the impact.
            float d = n - prevN;
            prevN += (n - prevN) * 0.2f;
            s += 0.8f * d * Mathf.Exp(-t / 0.05f);
            data[i] = s * Mathf.Clamp01(t / 0.002f);
        }
        // These draws continue from the same seeded generator after the noise loop, so changing
        // len changes where the late shards land.
        for (int n = 0; n < 4; n++)
        {
            float onset = 0.1f + (float)rnd.NextDouble() * 0.35f;
            float f = 3000f + (float)rnd.NextDouble() * 2500f;
            int start = (int)(onset * Rate);
            for (int i = start; i < len; i++)
            {
                float t2 = (i - start) / (float)Rate;
                data[i] += 0.25f * Mathf.Exp(-t2 / 0.04f) * Mathf.Sin(2 * Mathf.PI * f * t2);
            }
        }
        Normalize(data, 0.55f);
        return Make("RoR_break", data);
    }

    // ------------------------------------------------------------------

    private static void Normalize(float[] d, float peak)
    {
        // Starting at 1e-4 avoids dividing by zero on an all-silent buffer.
        float mx = 1e-4f;
        foreach (var v in d) mx = Mathf.Max(mx, Mathf.Abs(v));
        var mul = peak / mx;
        for (int i = 0; i < d.Length; i++) d[i] *= mul;
    }

    private static AudioClip Make(string name, float[] d)
    {
        var c = AudioClip.Create(name, d.Length, 1, Rate, false);
        if (s_setData == null)
            s_setData = typeof(AudioClip).GetMethod("SetData",
                BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(float[]), typeof(int) }, null);
        // If SetData cannot be found, the clip is returned without data and plays as silence.
        s_setData?.Invoke(c, new object[] { d, 0 });
        return c;
    }

    private static MethodInfo s_setData;
}
