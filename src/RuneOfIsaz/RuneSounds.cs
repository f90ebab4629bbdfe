/*
 * Supplies the audio clips for five kinds of spell sound, and creates audio sources to play them.
 * The first call made after the network scene exists runs Init once. Init picks a mixer group and
 * logs the game clips whose names match a keyword. When enabled, it maps each kind to the first
 * game clip found in that kind's candidate list, and gives every other kind a synthesized mono
 * clip. Get serves clips from the shared cache and synthesizes any missing kind on demand. PlayAt
 * uses CreateSource to play a clip once from a temporary object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace RuneOfIsaz;

// WZMOCNIENIE: dźwięki czaru.
// Najpierw szuka dźwięków z gry pasujących do czaru (leczenie, eitr, iskry, portal, dzwonienie).
// Gdy czegoś nie ma — syntetyzuje.
internal static class RuneSounds
{
    /// <summary>
    /// ChargeLoop and Ambient have no entry in s_candidates, so they are always synthesized.
    /// </summary>
    public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

    /// <summary>
    /// Clip cache shared by Init and Get; a game clip found by Init overwrites any clip that Get
    /// synthesized earlier.
    /// </summary>
    private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
    /// <summary>
    /// Source labels per kind, used only for the log lines written by Init.
    /// </summary>
    private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();
    /// <summary>
    /// Becomes true only once ZNetScene exists, so calls made earlier leave the whole setup to be
    /// retried.
    /// </summary>
    private static bool s_init;
    /// <summary>
    /// Stays null when neither an SFX group nor the ambient mixer is found, and sources then get no
    /// mixer group.
    /// </summary>
    private static AudioMixerGroup s_mixer;
    /// <summary>
    /// Sample rate of every synthesized clip, and all sample counts derive from it; for example,
    /// ChargeLoop has RoundToInt(2.5 × 44100) = 110250 samples.
    /// </summary>
    private const int Rate = 44100;

    // Kandydaci z GRY dla każdego dźwięku (wyszukiwanie nie rozróżnia wielkości liter).
    private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
    {
        { Kind.Cast, new[] { "sfx_eitr_support_start", "sfx_staff_fireball_launch", "sfx_dverger_heal_start", "staff_heal_start", "sfx_StaffHeal_start", "magic_heal", "sfx_perfectblock" } },
        { Kind.Sparkle, new[] { "sfx_eitr_support_start", "sfx_StaffHeal_start", "sfx_dverger_heal_start", "sfx_wishbone_ping", "wishbone_ping", "sfx_portal_open" } },
        { Kind.Break, new[] { "sfx_eitr_support_start", "sfx_StaffHeal_start", "sfx_frost_blow", "sfx_wishbone_ping" } },
        // (Pętla ładowania i tło otoczenia nie mają kandydatów — zawsze syntezowane.)
    };

    /// <summary>
    /// Zero when sound is disabled, otherwise the configured volume clamped to 0–1; PlayAt
    /// multiplies its own volume by this value.
    /// </summary>
    public static float Volume => !RuneOfIsazPlugin.SoundEnabled.Value ? 0f : Mathf.Clamp01(RuneOfIsazPlugin.SoundVolume.Value);
    /// <summary>
    /// Calls Init first, so sources created after the scene loads pick up the mixer group.
    /// </summary>
    public static AudioMixerGroup Mixer { get { Init(); return s_mixer; } }

    public static AudioClip Get(Kind k)
    {
        Init();
        // The null test uses Unity's object comparison, so a destroyed cached clip is replaced by
        // a new synthesized one.
        if (s_clips.TryGetValue(k, out AudioClip c) && c != null) return c;
        c = Synthesize(k);
        s_clips[k] = c;
        return c;
    }

    // ------------------------------------------------------------------ inicjalizacja

    private static void Init()
    {
        if (s_init) return;
        if (ZNetScene.instance == null) return; // wczesne wywołania — spróbuj ponownie później
        // Set before the lookups, so a failing mixer or clip lookup is logged once and not
        // retried.
        s_init = true;

        // Wyszukaj grupę miksera „SFX"; w razie braku — mikser otoczenia.
        try
        {
            AudioMixer master = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
            if (master != null)
            {
                // The first group matching the path "SFX" is used.
                AudioMixerGroup[] hits = master.FindMatchingGroups("SFX");
                s_mixer = hits != null && hits.Length > 0 ? hits[0] : null;
            }
            if (s_mixer == null && AudioMan.instance != null) s_mixer = AudioMan.instance.m_ambientMixer;
            RuneOfIsazPlugin.Log.LogInfo("Dźwięki: grupa miksera = " + (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
        }
        catch (Exception e) { RuneOfIsazPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message); }

        // Wczytaj gotowe dźwięki gry.
        Dictionary<string, UnityEngine.Object> all = null;
        // A failure leaves all null, and every kind is then synthesized.
        try { all = Jotunn.Managers.PrefabManager.Cache.GetPrefabs(typeof(AudioClip)); }
        catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", e); }
        if (all != null)
        {
            try
            {
                string[] keys = { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime", "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                // Diagnostics only: the names containing any keyword are sorted, cut to the first
                // 80 and logged, and they do not affect which clip is chosen.
                List<string> pasujace = all.Keys.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                    .OrderBy(n => n).Take(80).ToList();
                RuneOfIsazPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + pasujace.Count + "): " + string.Join(", ", pasujace));
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", e); }

            // When game sounds are off, no game clip is assigned and every kind is synthesized.
            if (RuneOfIsazPlugin.UseGameSounds.Value)
                foreach (KeyValuePair<Kind, string[]> pair in s_candidates)
                    foreach (string name in pair.Value)
                    {
                        // Exact, case-insensitive name match. A missing name yields a pair with a
                        // null value and is skipped. Candidates are tried in order and the first
                        // hit wins, so one shared first candidate, if present, serves Cast,
                        // Sparkle and Break alike.
                        if (!(all.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value is AudioClip clip) || clip == null) continue;
                        s_clips[pair.Key] = clip;
                        s_source[pair.Key] = "gra: " + clip.name;
                        break;
                    }
        }

        // Cokolwiek nie pasuje — syntezuj.
        foreach (Kind k in Enum.GetValues(typeof(Kind)))
        {
            if (!s_clips.ContainsKey(k)) { s_clips[k] = Synthesize(k); s_source[k] = "syntezowany"; }
            else if (!s_source.ContainsKey(k)) s_source[k] = "syntezowany";
            RuneOfIsazPlugin.Log.LogInfo(string.Format("Dźwięk {0}: {1}", k, s_source[k]));
        }
    }

    public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
    {
        // Returns an idle source routed to Mixer: fully 3D when spatial, with logarithmic rolloff
        // between the given distances and no Doppler shift; the caller sets the clip and plays it.
        AudioSource s = host.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.outputAudioMixerGroup = Mixer;
        s.spatialBlend = spatial ? 1f : 0f;
        s.rolloffMode = AudioRolloffMode.Logarithmic;
        s.minDistance = minDist;
        s.maxDistance = maxDist;
        s.dopplerLevel = 0f;
        s.reverbZoneMix = 1f;
        return s;
    }

    // Jednorazowy dźwięk w punkcie.
    public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
    {
        float vol = Volume * volume;
        // Skips playback when sound is off or the combined volume is negligible.
        if (vol <= 0.001f) return;
        AudioClip clip = Get(kind);
        if (clip == null) return;
        GameObject go = new GameObject("RoI_sfx_" + kind) { transform = { position = pos } };
        AudioSource src = CreateSource(go, true, 1.5f, maxDist);
        src.clip = clip; src.volume = vol; src.pitch = pitch;
        src.Play();
        // The object lives for the clip length scaled by pitch, plus 0.2 s, with pitch floored at
        // 0.1; for example, a 1.8 s clip at pitch 1.5 lasts 1.2 + 0.2 = 1.4 s.
        UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
    }

    // ------------------------------------------------------------------ SYNTEZA (zapas, gdy brak dźwięku z gry)

    private static AudioClip Synthesize(Kind k)
    {
        // Both looping kinds share Loop; any kind not listed falls to Break.
        switch (k)
        {
            // Ton podstawowy, kwinta i wyższe tony + tremolo ~1,6 Hz.
            case Kind.ChargeLoop: return Loop("RoI_charge", 2.5f, new[] { 147f, 220f, 294f, 440f }, new[] { 1f, 0.5f, 0.28f, 0.12f }, 1.6f, 0.18f, 0.28f);
            // Tło otoczenia: cykl 5 s, powolne tremolo, cicho.
            case Kind.Ambient:    return Loop("RoI_ambient", 5f, new[] { 98f, 147f, 196f, 247f }, new[] { 1f, 0.5f, 0.22f, 0.08f }, 0.35f, 0.28f, 0.12f);
            case Kind.Cast:    return Chime();
            case Kind.Sparkle: return Sparkle();
            default:           return Break();
        }
    }

    // Pętla: suma tonów modulowana wspólnym tremolo.
    private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
    {
        // Each sample is the sum of sines weighted by a (a must be at least as long as f). A
        // tremolo gain swings between 1 and 1 − tremDepth, so ChargeLoop varies from 0.82 to 1,
        // and the buffer is then normalized to peak amp.
        int n = Mathf.RoundToInt(seconds * Rate); float[] d = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float s = 0f; for (int j = 0; j < f.Length; j++) s += a[j] * Mathf.Sin(2f * Mathf.PI * f[j] * t);
            s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t));
            d[i] = s;
        }
        Normalize(d, amp);
        return Make(name, d);
    }

    // Wygasające parcjały + opóźniony (90 ms) ton 784 Hz.
    private static AudioClip Chime()
    {
        int n = (int)(Rate * 1.8f); float[] d = new float[n];
        float[] f = { 784f, 988f, 1175f, 1568f, 1976f };
        float[] a = { 1f, 0.5f, 0.28f, 0.14f, 0.07f };
        float[] tau = { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float s = 0f;
            float atk = Mathf.Clamp01(t / 0.006f);   // atak 6 ms
            // Each partial decays with its own time constant from tau, so the higher tones fade
            // sooner; the 6 ms linear attack avoids a click at the start.
            for (int j = 0; j < f.Length; j++) s += a[j] * Mathf.Exp(-t / tau[j]) * Mathf.Sin(2f * Mathf.PI * f[j] * t);
            // The second 784 Hz tone starts at zero phase 90 ms in and decays with a 0.5 s time
            // constant.
            if (t > 0.09f) { float u = t - 0.09f; s += 0.45f * Mathf.Exp(-u / 0.5f) * Mathf.Sin(2f * Mathf.PI * 784f * u); }
            d[i] = s * atk;
        }
        Normalize(d, 0.42f);
        return Make("RoI_cast", d);
    }

    // Podstawa 196 Hz z dwoma wyższymi tonami, łagodna obwiednia z zanikaniem.
    private static AudioClip Sparkle()
    {
        int n = (int)(Rate * 0.35f); float[] d = new float[n];
        float[] f = { 196f, 294f, 392f };
        float[] a = { 1f, 0.45f, 0.2f };
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // The half-sine reaches zero at the clip end, 0.35 s; it is damped by a 0.28 s decay,
            // so at t = 0.175 the envelope is 1 × e^−0.625 ≈ 0.54.
            float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.35f)); env *= Mathf.Exp(-t / 0.28f);
            float s = 0f; for (int j = 0; j < f.Length; j++) s += a[j] * Mathf.Sin(2f * Mathf.PI * f[j] * t);
            d[i] = s * env;
        }
        Normalize(d, 0.22f);
        return Make("RoI_sparkle_soft", d);
    }

    // Wygasające wysokie parcjały + krótki szum + cztery stłumione okruchy kryształu w losowych momentach.
    private static AudioClip Break()
    {
        int n = (int)(Rate * 0.8f); float[] d = new float[n];
        // A fixed seed makes every synthesis of Break produce identical samples.
        System.Random rnd = new System.Random(4321);
        float[] f = { 1830f, 2710f, 3970f, 5120f, 6230f };
        float[] a = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float s = 0f;
            // In this method a[] holds decay time constants in seconds, not amplitudes; the
            // amplitude is 1/(j+1) and the phase is offset by j radians.
            for (int j = 0; j < f.Length; j++) s += (1f / (j + 1)) * Mathf.Exp(-t / a[j]) * Mathf.Sin(2f * Mathf.PI * f[j] * t + j);
            float white = (float)(rnd.NextDouble() * 2 - 1);
            // lp is a one-pole low-pass with coefficient 0.2, and subtracting it from the white
            // noise leaves the high-frequency part, which then decays with a 50 ms time constant.
            float hp = white - lp; lp += (white - lp) * 0.2f; // szum filtrowany górnoprzepustowo
            s += 0.8f * hp * Mathf.Exp(-t / 0.05f);
            d[i] = s * Mathf.Clamp01(t / 0.002f);
        }
        for (int k = 0; k < 4; k++) // stłumione iskierki w losowych momentach
        {
            // Four bursts start between 0.1 and 0.45 s at 3000–5500 Hz, each decaying with a 40 ms
            // time constant and running to the end of the buffer.
            float onset = 0.1f + (float)rnd.NextDouble() * 0.35f;
            float fr = 3000f + (float)rnd.NextDouble() * 2500f;
            int o = (int)(onset * Rate);
            for (int i = o; i < n; i++) { float u = (i - o) / (float)Rate; d[i] += 0.25f * Mathf.Exp(-u / 0.04f) * Mathf.Sin(2f * Mathf.PI * fr * u); }
        }
        Normalize(d, 0.55f);
        return Make("RoI_break", d);
    }

    private static void Normalize(float[] d, float peak)
    {
        // The 0.0001 floor prevents division by zero on a silent buffer.
        float mx = 0.0001f;
        foreach (float v in d) mx = Mathf.Max(mx, Mathf.Abs(v));
        float g = peak / mx;
        for (int i = 0; i < d.Length; i++) d[i] *= g;
    }

    // AudioClip.SetData(float[], int) wywoływane przez refleksję.
    private static MethodInfo s_setData;
    /// <summary>
    /// Creates a mono, non-streamed clip at Rate. SetData is looked up once and cached; if the
    /// lookup finds nothing, the clip is returned with no samples written.
    /// </summary>
    private static AudioClip Make(string name, float[] d)
    {
        AudioClip c = AudioClip.Create(name, d.Length, 1, Rate, false);
        if (s_setData == null)
            s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(float[]), typeof(int) }, null);
        s_setData?.Invoke(c, new object[] { d, 0 });
        return c;
    }
}
