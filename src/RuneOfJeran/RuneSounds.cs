/*
 * Supplies the five rune sound clips and plays them through the game's audio mixer. Init runs
 * lazily on the first Get or Mixer access once ZNetScene exists. It picks the SFX mixer group,
 * falling back to the ambient mixer, and logs game clips that match keywords. It can also take the
 * first matching game clip for each kind from the Jotunn prefab cache, and it synthesizes whatever
 * is left. Synthesized clips are mono 44.1 kHz float buffers, normalized to a target peak and
 * wrapped in AudioClips. PlayAt spawns a temporary 3D source that removes itself after the clip
 * ends.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace RuneOfJeran;

/// <summary>
/// Dźwięki Jeran: próbę dobiera się z biblioteki dźwięków gry (PrefabManager.Cache),
/// a bez trafienia bierze syntetyczną i loguje co wybrało. Dźwięki płyną przez mikser SFX gry,
/// więc suwak głośności odpowiada.
/// </summary>
internal static class RuneSounds
{
    public enum Kind
    {
        ChargeLoop, // ładowanie: chór
        Cast,       // rzucenie czaru: dzwon
        Ambient,    // pętla w tle
        Sparkle,    // srebrzyste iskry
        Break       // złamanie: pęknięcie szkła
    }

    /// <summary>Kandydaci z gry (pierwszy znaleziony wygrywa).</summary>
    private static readonly System.Collections.Generic.Dictionary<Kind, string[]> s_candidates = new System.Collections.Generic.Dictionary<Kind, string[]>
    {
        { Kind.Cast, new[] { "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start", "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
        { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle", "magic_sparkle" } },
        { Kind.Break, new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break", "sfx_glass_break", "sfx_icewall_destroyed" } }
    };

    /// <summary>
    /// The chosen clip for each kind; Init fills it, and so does Get, which also caches any clip it
    /// synthesizes on demand.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Kind, AudioClip> s_clips = new System.Collections.Generic.Dictionary<Kind, AudioClip>();
    /// <summary>
    /// Records where each clip came from; it is used only for the lines Init writes to the log.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Kind, string> s_source = new System.Collections.Generic.Dictionary<Kind, string>();

    /// <summary>Głośność suwaka – dźwięki Jeran płyną przez mikser gry, więc suwak wystarczy.</summary>
    public static float Volume => RuneOfJeranPlugin.SoundEnabled.Value ? Mathf.Clamp01(RuneOfJeranPlugin.SoundVolume.Value) : 0f;
    /// <summary>
    /// Set before any lookup, so Init does its work at most once, even if the mixer or library
    /// lookup then fails.
    /// </summary>
    private static bool s_init;
    private static AudioMixerGroup s_mixer;
    /// <summary>
    /// Returns null before Init has done its work, or when no mixer group was found.
    /// </summary>
    public static AudioMixerGroup Mixer { get { Init(); return s_mixer; } }

    public static AudioClip Get(Kind k)
    {
        Init();
        // If Get runs before ZNetScene exists, Init returns without setting s_init, so the clip
        // synthesized here is cached. A later Init may replace it with a game clip; otherwise Init
        // labels it as synthesized.
        if (s_clips.TryGetValue(k, out var c) && c != null) return c;
        c = Synthesize(k);
        s_clips[k] = c;
        return c;
    }

    private static void Init()
    {
        if (s_init || ZNetScene.instance == null) return; // dane gry (biblioteka dźwięków) dopiero po TryInitPrefabs()
        s_init = true;

        // Miksery: głośność gry ma działać – dźwięki Jeran idą przez SFX.
        try
        {
            var master = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
            if (master != null)
            {
                // FindMatchingGroups returns the groups whose path matches "SFX"; only the first
                // one is used.
                var groups = master.FindMatchingGroups("SFX");
                s_mixer = groups != null && groups.Length > 0 ? groups[0] : null;
            }
            // Jeśli SFX nie ma, weź mikser ambientu.
            if (s_mixer == null && AudioMan.instance != null) s_mixer = AudioMan.instance.m_ambientMixer;
            RuneOfJeranPlugin.Log.LogInfo("Dźwięki: grupa miksera = " + (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
        }
        catch (System.Exception e) { RuneOfJeranPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message); }

        // 1. Próba – dźwięki gry.
        System.Collections.Generic.Dictionary<string, Object> lib = null;
        // If this lookup fails, lib stays null, the game-sound pass is skipped, and every kind
        // falls to synthesis.
        try { lib = Jotunn.Managers.PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); }
        catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", e); }

        if (lib != null)
        {
            // Biblioteka gry w logu – żeby widać było, z czego można budować kandydatów.
            try
            {
                string[] keys = new[] { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime", "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                // Logs up to 80 sorted clip names that contain any keyword, case-insensitively;
                // this is for information only and chooses nothing.
                var interesting = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(lib.Keys, n => keys.Any(k => n.IndexOf(k, System.StringComparison.OrdinalIgnoreCase) >= 0)), n => n), 80));
                RuneOfJeranPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + interesting.Count + "): " + string.Join(", ", interesting));
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", e); }

            // Candidate names are tried in array order, and the first one found wins. ChargeLoop
            // and Ambient have no candidates, so they are always synthesized.
            if (RuneOfJeranPlugin.UseGameSounds.Value)
                foreach (var kv in s_candidates)
                    foreach (var name in kv.Value)
                    {
                        // Each name is compared case-insensitively against every library key. When
                        // nothing matches, the default pair's null Value is used, and a value that
                        // is not an AudioClip also becomes null.
                        var src = lib.FirstOrDefault(c => string.Equals(c.Key, name, System.StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                        if (src == null) continue;
                        s_clips[kv.Key] = src; s_source[kv.Key] = "gra: " + src.name;
                        break;
                    }
        }

        // 2. Co brakło – syntetyczny kawałek (i o tym też pisze).
        foreach (Kind k in System.Enum.GetValues(typeof(Kind)))
        {
            // Kinds cached earlier by Get have a clip but no source entry, so here they are
            // labeled as synthesized.
            if (!s_clips.ContainsKey(k)) { s_clips[k] = Synthesize(k); s_source[k] = "syntezowany"; }
            else if (!s_source.ContainsKey(k)) s_source[k] = "syntezowany";
            RuneOfJeranPlugin.Log.LogInfo($"Dźwięk {k}: {s_source[k]}");
        }
    }

    /// <summary>
    /// AudioSource na hoście, przez mikser gry – dzięki temu suwak głośności gry działa.
    /// </summary>
    public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
    {
        // Adds a new component on every call, so a host reused across calls collects several
        // sources.
        var a = host.AddComponent<AudioSource>();
        a.playOnAwake = false;
        a.outputAudioMixerGroup = Mixer;
        // A spatialBlend of 1 makes the sound fully 3D; 0 makes it plain 2D.
        a.spatialBlend = spatial ? 1f : 0f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = minDist;
        a.maxDistance = maxDist;
        // Doppler is turned off, so moving listeners or sources do not shift the pitch.
        a.dopplerLevel = 0f;
        a.reverbZoneMix = 1f;
        return a;
    }

    public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
    {
        // Multiplies the slider volume by this call's volume; at 0.001 or below nothing is
        // created, which covers disabled sound, where Volume is 0.
        float v = Volume * volume;
        if (v <= 0.001f) return;
        var clip = Get(kind); if (clip == null) return;
        // Each play gets its own throwaway object at the given position.
        var host = new GameObject("RoJ_sfx_" + kind) { transform = { position = pos } };
        var a = CreateSource(host, true, 1.5f, maxDist);
        a.clip = clip; a.volume = v; a.pitch = pitch;
        a.Play();
        // Lifetime scales with pitch: a 1.8 s clip at pitch 2 lives 0.9 + 0.2 = 1.1 s. Pitch is
        // floored at 0.1, so a zero pitch never divides by zero.
        Object.Destroy(host, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
    }

    // ===== Dźwięki syntetyczne =====
    static AudioClip Synthesize(Kind k)
    {
        switch (k)
        {
            case Kind.ChargeLoop:
                // Chór: bliskie tony z delikatną wibracją.
                return Loop("RoJ_charge", 2.5f, new[] { 147f, 220f, 294f, 370f }, new[] { 1f, 0.45f, 0.22f, 0.08f }, 1.4f, 0.14f, 0.14f);
            case Kind.Ambient:
                // Niski, ciepły chór z wolnym falowaniem.
                return Loop("RoJ_ambient", 5f, new[] { 98f, 147f, 196f, 247f }, new[] { 1f, 0.5f, 0.22f, 0.08f }, 0.35f, 0.28f, 0.12f);
            case Kind.Cast:
                return Chime();
            case Kind.Sparkle:
                return Sparkle();
            default:
                return Break();
        }
    }

    /// <summary>Pętla harmoniczna z delikatnym falowaniem amplitudy (idealna na ładowanie i ambient).</summary>
    static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
    {
        const int rate = 44100;
        // At 44100 Hz, 2.5 s gives 110250 samples.
        int n = Mathf.RoundToInt(seconds * rate);
        var d = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)rate;
            float s = 0f;
            // Sums one sine per frequency, weighted by the matching entry in a, so a must be at
            // least as long as f.
            for (int k = 0; k < f.Length; k++) s += a[k] * Mathf.Sin(2f * Mathf.PI * f[k] * t);
            // The gain stays between 1 − tremDepth and 1; with tremDepth 0.14 it swings between
            // 0.86 and 1 at tremHz.
            s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t)); // 0..1, bez modulacji do zera
            d[i] = s;
        }
        // Scales the buffer so its loudest sample equals amp, whatever the raw sum was.
        Normalize(d, amp);
        return Make(name, d);
    }

    /// <summary>„Szklany dzwon" z opadającymi alikwotami i ponownym uderzeniem tonu podstawowego.</summary>
    static AudioClip Chime()
    {
        // (int)(1.8f * 44100) gives about 79380 samples.
        const int rate = 44100, n = (int)(1.8f * rate);
        var d = new float[n];
        float[] f = { 784f, 988f, 1175f, 1568f, 1976f };   // G5, B5, D6, G6, B6
        float[] a = { 1f, 0.5f, 0.28f, 0.14f, 0.07f };
        float[] len = { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)rate;
            float s = 0f;
            // A 6 ms linear attack ramps in from silence so the clip does not start with a click.
            float attack = Mathf.Clamp01(t / 0.006f);
            // Each partial decays with its own time constant from len, so the higher partials die
            // out first.
            for (int k = 0; k < f.Length; k++) s += a[k] * Mathf.Exp(-t / len[k]) * Mathf.Sin(2f * Mathf.PI * f[k] * t);
            if (t > 0.09f) { float u = t - 0.09f; s += 0.45f * Mathf.Exp(-u / 0.5f) * Mathf.Sin(2f * Mathf.PI * 784f * u); } // drugie uderzenie tonu podstawowego
            d[i] = s * attack;
        }
        Normalize(d, 0.42f);
        return Make("RoJ_cast", d);
    }

    /// <summary>Srebrzyste „plum plum plum" – kilka wysokich alikwotów wchodzących kolejno w krótkim czasie.</summary>
    static AudioClip Sparkle()
    {
        const int rate = 44100, n = (int)(0.7f * rate);
        var d = new float[n];
        // The fixed seed makes the sparkle come out identical each time it is synthesized.
        var r = new System.Random(1234);
        for (int k = 0; k < 7; k++)
        {
            // Seven pings start within the first 0.35 s; each decays with a 0.07 s time constant
            // after a 2 ms fade-in.
            float onset = (float)r.NextDouble() * 0.35f;
            float f = 2000f + (float)r.NextDouble() * 2400f;   // 2–4,4 kHz
            float amp = 0.6f + (float)r.NextDouble() * 0.4f;
            int start = (int)(onset * rate);
            for (int i = start; i < n; i++)
            {
                float t = (i - start) / (float)rate;
                // Pings add into d, so overlaps can go past 1 before Normalize brings the peak
                // down to 0.45.
                d[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Clamp01(t / 0.002f);
            }
        }
        Normalize(d, 0.45f);
        return Make("RoJ_sparkle", d);
    }

    /// <summary>Pęknięcie szkła: gasnące wysokie tony + szum + kilka dzwonków tłuczonego szkła.</summary>
    static AudioClip Break()
    {
        const int rate = 44100, n = (int)(0.8f * rate);
        var d = new float[n];
        // Fixed seed, so the noise and shard timings repeat every time.
        var r = new System.Random(4321);
        // Pękanie – szybko gasnące wysokie tony i szum.
        float[] hp = { 1830f, 2710f, 3970f, 5120f, 6230f };
        float[] hpLen = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
        float prev = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)rate;
            float s = 0f;
            for (int k = 0; k < hp.Length; k++)
                s += (1f / (k + 1)) * Mathf.Exp(-t / hpLen[k]) * Mathf.Sin(2f * Mathf.PI * hp[k] * t + k);
            float noise = (float)(r.NextDouble() * 2 - 1);
            // prev follows the noise slowly, at 20% per sample, so dif keeps mostly the fast
            // changes.
            float dif = noise - prev; prev += dif * 0.2f; // lekki wysokotonowik
            s += 0.8f * dif * Mathf.Exp(-t / 0.05f);
            d[i] = s * Mathf.Clamp01(t / 0.002f); // łagodny początek bez trzasku
        }
        // Środkowe-wysokie dzwonki tłuczonego szkła (rozłożone w czasie).
        for (int k = 0; k < 4; k++)
        {
            // Shards start between 0.1 s and 0.45 s and are drawn from the same Random after all
            // the noise samples.
            float onset = 0.1f + (float)r.NextDouble() * 0.35f;
            float f = 3000f + (float)r.NextDouble() * 2500f;
            int start = (int)(onset * rate);
            for (int i = start; i < n; i++)
            {
                float t = (i - start) / (float)rate;
                d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2f * Mathf.PI * f * t);
            }
        }
        Normalize(d, 0.55f);
        return Make("RoJ_break", d);
    }

    static void Normalize(float[] d, float peak)
    {
        // Starting at 0.0001 keeps a silent buffer from dividing by zero; such a buffer stays
        // silent after scaling.
        float max = 0.0001f;
        foreach (var s in d) max = Mathf.Max(max, Mathf.Abs(s));
        float f = peak / max;
        for (int i = 0; i < d.Length; i++) d[i] *= f;
    }

    static System.Reflection.MethodInfo s_setData;
    private const int Rate = 44100;

    static AudioClip Make(string name, float[] d)
    {
        // Creates a mono, non-streamed clip at Rate samples per second; Rate matches the 44100
        // used while generating.
        var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
        // SetData(float[], int) is looked up by reflection once and cached; if it is not found,
        // the clip comes back without its samples.
        if (s_setData == null)
            s_setData = typeof(AudioClip).GetMethod("SetData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null,
                new[] { typeof(float[]), typeof(int) }, null);
        s_setData?.Invoke(clip, new object[] { d, 0 });
        return clip;
    }
}
