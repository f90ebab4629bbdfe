/*
 * Supplies the Fehu rune's sounds, visuals, world ring and tooltip text. Sound clips are resolved
 * lazily through Init, which runs only once ZNetScene exists: it picks the game's SFX mixer group
 * and, when UseGameSounds is on, takes game clips from Jotunn's prefab cache by candidate name.
 * Any kind still missing gets a mono 44.1 kHz clip synthesized from sines and noise. Get, PlayAt
 * and CreateSource all go through Init and the shared s_clips cache. The tooltip part finds a
 * static GetTooltip overload by reflection and adds a Harmony postfix that appends level-dependent
 * stats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

namespace RuneOfFehu
{
    // ---------------------- Dźwięki tej runy ----------------------
    // Dźwięki syntezowane proceduralnie (bez plików audio): ładny dzwonek
    // rzucenia z ogonem, pętla ładowania, otoczenie, iskierki i „trzask"
    // przy złamaniu runy. Przy UseGameSounds: true najpierw próbuje
    // dźwięków gry.
    internal static class RuneSounds
    {
        /// <summary>
        /// Five clip kinds; Synthesize has explicit branches for four, and its default branch
        /// produces Break.
        /// </summary>
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

        /// <summary>
        /// Set only after the scene exists, so calls made earlier leave it false and Init is tried
        /// again later.
        /// </summary>
        private static bool s_init;
        private static AudioMixerGroup s_mixer;
        private const int Rate = 44100;
        /// <summary>
        /// Clip cache shared by Get and Init; Get may fill it with synthesized clips before Init
        /// runs, and Init's game-clip pass then overwrites those entries.
        /// </summary>
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        /// <summary>
        /// Label per kind ("gra: name" or "syntezowany"), used only for the log lines Init writes.
        /// </summary>
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();
        /// <summary>
        /// Names are tried in array order, case-insensitively, and the first AudioClip found wins;
        /// ChargeLoop and Ambient have no entries, so they are always synthesized.
        /// </summary>
        private static readonly Dictionary<Kind, string[]> s_candidates =
            new Dictionary<Kind, string[]>
            {
                { Kind.Cast,    new[] { "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start", "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
                { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle", "magic_sparkle" } },
                { Kind.Break,   new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break", "sfx_glass_break", "sfx_icewall_destroyed" } }
            };

        // poziom suwaka (także wyciszenie całości dźwięków)
        public static float Volume
        {
            get
            {
                // Disabling sound yields 0, and PlayAt then returns before creating anything
                // because 0 × volume is below its 0.001 threshold.
                return RuneOfFehuPlugin.SoundEnabled.Value
                    ? Mathf.Clamp01(RuneOfFehuPlugin.SoundVolume.Value) : 0f;
            }
        }

        // grupa miksera „SFX” — głośność jak u gry
        public static AudioMixerGroup Mixer
        {
            get
            {
                // Before the scene exists Init returns early, so this can still be null and
                // sources then use Unity's default output.
                Init();
                return s_mixer;
            }
        }

        // klip dźwięku danego rodzaju: z gry, jeśli go znaleziono,
        // inaczej syntezowany zastępczy.
        public static AudioClip Get(Kind k)
        {
            Init();
            AudioClip c;
            // Unity's overloaded null check also treats a destroyed clip as missing, so a
            // destroyed entry is replaced below.
            if (s_clips.TryGetValue(k, out c) && c != null) return c;
            c = Synthesize(k);
            s_clips[k] = c;
            s_source[k] = "syntezowany";
            return c;
        }

        private static void Init()
        {
            if (s_init) return;
            // Returns without setting s_init, so game clips and the mixer are looked up again on a
            // later call.
            if (ZNetScene.instance == null) return;
            s_init = true;

            // grupa miksera „SFX”
            try
            {
                AudioMixer master = AudioMan.instance != null
                    ? AudioMan.instance.m_masterMixer : null;
                if (master != null)
                {
                    // The first group matching "SFX" is used; if none matches, the ambient mixer
                    // below is the fallback.
                    AudioMixerGroup[] g = master.FindMatchingGroups("SFX");
                    s_mixer = (g != null && g.Length > 0) ? g[0] : null;
                }
                if (s_mixer == null && AudioMan.instance != null)
                    s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfFehuPlugin.Log.LogInfo("Dźwięki: grupa miksera = " +
                    (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception e)
            {
                RuneOfFehuPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message);
            }

            // wszystkie klipy gry (pamięć Jotunna)
            Dictionary<string, UnityEngine.Object> prefabs = null;
            try
            {
                // Dictionary of every cached AudioClip keyed by name; a failure is logged and
                // leaves prefabs null, which skips both the dump and the game-clip lookup.
                prefabs = PrefabManager.Cache.GetPrefabs(typeof(AudioClip));
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", e); }

            // zrzut do logu klipów gry pasujących do słów kluczowych
            if (prefabs != null)
            {
                try
                {
                    // Keyword dump for the log only: matching names sorted and capped at 80, so
                    // candidate names can be checked against the game's clip list.
                    string[] keys = { "heal", "staff", "eitr", "magic", "rune",
                        "crystal", "glass", "chime", "spark", "ignite",
                        "wishbone", "dverger", "ward", "portal", "bell" };
                    List<string> list = prefabs.Keys
                        .Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                        .OrderBy(n => n).Take(80).ToList();
                    RuneOfFehuPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + list.Count + "): " + string.Join(", ", list));
                }
                catch (Exception e2) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", e2); }
                // dźwięki gry — tylko gdy włączone w konfiguracji
                if (RuneOfFehuPlugin.UseGameSounds.Value)
                {
                // Runs after any synthesized clips Get may already have cached, and replaces them
                // when a game clip is found.
                foreach (KeyValuePair<Kind, string[]> kv in s_candidates)
                {
                    foreach (string name in kv.Value)
                    {
                        // With no matching key, FirstOrDefault yields a default KeyValuePair whose
                        // Value is null, so the cast gives null and the next name is tried.
                        UnityEngine.Object o = prefabs
                            .FirstOrDefault(c => string.Equals(c.Key, name,
                                StringComparison.OrdinalIgnoreCase)).Value;
                        AudioClip clip = o as AudioClip;
                        if (clip != null)
                        {
                            s_clips[kv.Key] = clip;
                            s_source[kv.Key] = "gra: " + clip.name;
                            break;
                        }
                    }
                }
                }   // UseGameSounds
            }

            // zastępcze (syntezowane) dla brakujących
            foreach (Kind k in (Kind[])Enum.GetValues(typeof(Kind)))
            {
                // Only kinds without a game clip are synthesized; the log line is written for
                // every kind either way.
                if (!s_clips.ContainsKey(k))
                {
                    s_clips[k] = Synthesize(k);
                    s_source[k] = "syntezowany";
                }
                RuneOfFehuPlugin.Log.LogInfo(string.Format(
                    "Dźwięk {0}: {1}", k, s_source[k]));
            }
        }

        // źródło dźwięku na obiekcie: przestrzenne lub nie, tłumienie
        // liniowe, mikser gry.
        public static AudioSource CreateSource(GameObject host, bool spatial,
            float minDist, float maxDist)
        {
            // playOnAwake is off so the caller can set clip, volume and pitch before calling Play.
            AudioSource src = host.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.outputAudioMixerGroup = Mixer;
            // Spatial sources fade linearly from minDist to maxDist; with spatialBlend 0 the
            // distances have no effect.
            src.spatialBlend = spatial ? 1f : 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.reverbZoneMix = 1f;
            return src;
        }

        // odtwarza jednorazowy dźwięk w danym punkcie świata
        public static void PlayAt(Kind kind, Vector3 pos, float volume,
            float maxDist = 25f, float pitch = 1f)
        {
            // Example: Volume 0.8 with volume 0.5 gives 0.4; a result of 0.001 or less skips
            // playback entirely.
            float vol = Volume * volume;
            if (vol <= 0.001f) return;
            AudioClip clip = Get(kind);
            if (clip == null) return;
            GameObject go = new GameObject("RoF_sfx_" + kind.ToString());
            go.transform.position = pos;
            AudioSource src = CreateSource(go, true, 1.5f, maxDist);
            src.clip = clip;
            src.volume = vol;
            src.pitch = pitch;
            src.Play();
            // Lifetime follows playback time at the given pitch plus 0.2 s, e.g. a 1.8 s clip at
            // pitch 1.2 gives 1.5 + 0.2 = 1.7 s; Max(0.1) keeps a zero pitch from dividing by
            // zero.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        // ---------------------- Syntezator ----------------------
        private static AudioClip Synthesize(Kind k)
        {
            switch (k)
            {
                // Arguments: name, length in seconds, partial frequencies, partial weights,
                // tremolo rate, tremolo depth, then the peak level passed to Normalize.
                case Kind.ChargeLoop: return Loop("RoF_charge", 2.5f, new float[] { 147f, 220f, 294f, 370f }, new float[] { 1.0f, 0.45f, 0.22f, 0.08f }, 1.4f, 0.14f, 0.14f);
                case Kind.Ambient: return Loop("RoF_ambient", 5.0f, new float[] { 98f, 147f, 196f, 247f }, new float[] { 1.0f, 0.5f, 0.22f, 0.08f }, 0.35f, 0.28f, 0.12f);
                case Kind.Cast: return Chime();
                case Kind.Sparkle: return Sparkle();
                default: return Break();
            }
        }
        // pętla harmoniczna z pulsem (ładowanie / otoczenie)
        private static AudioClip Loop(string name, float seconds,
            float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            // Example: 2.5 s gives 110250 samples.
            int n = Mathf.RoundToInt(seconds * Rate);
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate, v = 0f;
                for (int j = 0; j < f.Length; j++) v += a[j] * Mathf.Sin(2f * Mathf.PI * f[j] * t);
                // Gain swings between 1 and 1 − tremDepth, e.g. 0.86 to 1.0 for depth 0.14, at
                // tremHz.
                v *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t));
                d[i] = v;
            }
            // Scales the whole buffer so its largest absolute sample equals amp.
            Normalize(d, amp);
            return Make(name, d);
        }
        // ładny dzwonek rzucenia (składowe z wygaszaniem + drugie uderzenie)
        private static AudioClip Chime()
        {
            // 1.8 s gives 79380 samples.
            int n = (int)(1.8f * Rate);
            float[] d = new float[n];
            float[] f = { 784f, 988f, 1175f, 1568f, 1976f };
            float[] w = { 1.0f, 0.5f, 0.28f, 0.14f, 0.07f };
            // Exponential decay time constants in seconds, one per partial: the higher partials
            // die away faster.
            float[] dec = { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate, v = 0f;
                // 6 ms narastania zamiast twardego startu (bez kliknięcia)
                float env = Mathf.Clamp01(t / 0.006f);
                for (int j = 0; j < f.Length; j++)
                    v += w[j] * Mathf.Exp(-t / dec[j]) * Mathf.Sin(2f * Mathf.PI * f[j] * t);
                // A second 784 Hz strike starts 90 ms in and decays with a 0.5 s time constant.
                if (t > 0.09f) { float s = t - 0.09f; v += 0.45f * Mathf.Exp(-s / 0.5f) * Mathf.Sin(2f * Mathf.PI * 784f * s); }
                d[i] = v * env;
            }
            Normalize(d, 0.42f);
            return Make("RoF_cast", d);
        }
        // maleńkie iskierki (7 krótkich wysokich pingów)
        private static AudioClip Sparkle()
        {
            int n = (int)(0.7f * Rate);
            float[] d = new float[n];
            // Fixed seed, so every call builds the same sample pattern.
            System.Random rnd = new System.Random(1234);
            for (int s = 0; s < 7; s++)
            {
                // Each of the 7 pings starts within the first 0.35 s, at 2000–4400 Hz and
                // amplitude 0.6–1.0, and is added onto the buffer, so pings can overlap.
                float st = (float)rnd.NextDouble() * 0.35f;
                float f = 2000f + (float)rnd.NextDouble() * 2400f;
                float amp = 0.6f + (float)rnd.NextDouble() * 0.4f;
                int a0 = (int)(st * Rate);
                for (int i = a0; i < n; i++)
                {
                    float t = (i - a0) / (float)Rate;
                    // Each ping decays with a 70 ms time constant and ramps in over 2 ms.
                    d[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2f * Mathf.PI * f * t)
                        * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoF_sparkle", d);
        }
        // złamanie: TRZASK — szybko gasnące wysokie składowe + szum
        // + odłamki. NIE dzwonek (to brzmi jak rzucenie).
        private static AudioClip Break()
        {
            int n = (int)(0.8f * Rate);
            float[] d = new float[n];
            // One fixed-seed generator feeds both the noise and the pop timings, so the clip is
            // identical on every call.
            System.Random nseed = new System.Random(4321);
            // 1) składowe wymieszane z szumem — właściwy trzask
            float[] nf = { 1830f, 2710f, 3970f, 5120f, 6230f };
            // Despite sitting next to the frequencies, these are decay time constants in seconds;
            // the weights come from 1/(1+j) instead.
            float[] na = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float ny = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float v = 0f;
                for (int j = 0; j < nf.Length; j++)
                    v += (1f / (1 + j)) * Mathf.Exp(-t / na[j])
                        * Mathf.Sin(2f * Mathf.PI * nf[j] * t + j);
                float w = (float)(nseed.NextDouble() * 2 - 1);
                // ny is a one-pole low-pass of the noise with coefficient 0.2; subtracting it from
                // w leaves mostly high frequencies.
                float hp = w - ny; ny += (w - ny) * 0.2f;   // wysokotonowy
                // The noise burst fades with a 50 ms time constant; the whole first pass ramps in
                // over 2 ms.
                v += 0.8f * hp * Mathf.Exp(-t / 0.05f);
                d[i] = v * Mathf.Clamp01(t / 0.002f);
            }
            // 2) odłamki trzaskające w różnych momentach
            int pops = 4;
            for (int p = 0; p < pops; p++)
            {
                // Pops start between 0.10 and 0.45 s at 3000–5500 Hz and decay with a 40 ms time
                // constant.
                float st = 0.1f + (float)nseed.NextDouble() * 0.35f;
                float f = 3000f + (float)nseed.NextDouble() * 2500f;
                int a0 = (int)(st * Rate);
                for (int i = a0; i < n; i++)
                {
                    float t = (i - a0) / (float)Rate;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2f * Mathf.PI * f * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoF_break", d);
        }

        private static void Normalize(float[] d, float peak)
        {
            // Starting at 0.0001 keeps an all-silent buffer from dividing by zero.
            float m = 0.0001f;
            foreach (float v in d) m = Mathf.Max(m, Mathf.Abs(v));
            // Example: a raw peak of 2.1 with target 0.42 gives k = 0.2.
            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }
        private static AudioClip Make(string name, float[] d)
        {
            // Mono, 44100 Hz, not streamed; the samples are written by the SetData call below.
            AudioClip clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            // The SetData(float[], int) overload is looked up by reflection once and kept in
            // s_setData for later clips.
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData",
                    BindingFlags.Public | BindingFlags.Instance, null,
                    new Type[] { typeof(float[]), typeof(int) }, null);
            if (s_setData != null) s_setData.Invoke(clip, new object[] { d, 0 });
            return clip;
        }
        private static MethodInfo s_setData;
    }

    // ---------------------- Wygląd ----------------------
    // Glif runy Fehu ze wspólnego wyświetlania run.
    internal static class RuneVisual
    {
        internal static Texture2D GlyphTexture()
        {
            // Delegates to the shared rune display with the Fehu id.
            return MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Fehu);
        }

        // ORB runy jako element EKWIPUNKU — budowany wspólnym
        // SharedRuneItemVisual z glifem tej runy.
        public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size,
            string name = "RuneItem", int level = 1)
        {
            // The glyph is passed with a white tint together with the given name and level.
            return MagiaRuniczna.SharedRuneItemVisual.Build(parent, size,
                GlyphTexture(), Color.white, name, level);
        }

        // pomarańczowe wnętrze, jasny glif i obrys.
        internal static readonly Color SphereColor = new Color(0.62f, 0.34f, 0.20f, 0.55f);
        /// <summary>
        /// Colors are RGBA in 0..1; the halo's alpha is 0.08 while the ring is fully opaque.
        /// </summary>
        internal static readonly Color HaloColor = new Color(0.50f, 0.24f, 0.12f, 0.08f);
        internal static readonly Color GlyphColor = new Color(0.88f, 0.52f, 0.28f, 0.88f);
        internal static readonly Color RingColor = new Color(0.80f, 0.42f, 0.22f, 1.0f);

        // KSZTAŁT runy ᚠ: pion i dwa ramiona (współrzędne 0..1).
        internal static readonly Vector2[] Stem = new[] {
            new Vector2(0.36f,0.84f), new Vector2(0.36f,0.16f) };
        /// <summary>
        /// Both arms start on the stem's x (0.36) and rise to the right to x 0.74, each ending 0.12
        /// higher than it starts.
        /// </summary>
        internal static readonly Vector2[] ArmTop = new[] {
            new Vector2(0.36f,0.72f), new Vector2(0.74f,0.84f) };
        internal static readonly Vector2[] ArmMid = new[] {
            new Vector2(0.36f,0.46f), new Vector2(0.74f,0.58f) };
    }

    // Krąg runy na powierzchni świata
    internal sealed class SurfaceRing : MagiaRuniczna.MagiaSurfaceRing
    {
        /// <summary>
        /// Fixes the shared ring's constructor arguments for this rune, passing the plugin log and
        /// the green preset.
        /// </summary>
        public SurfaceRing(string name)
            : base("RuneOfFehu", RuneOfFehuPlugin.Log, name,
                MagiaRuniczna.MagiaSurfaceRing.Green, "Fehu",
                2.2f, 0.28f, false) { }
    }

    // ---------------------- Tooltip ----------------------
    internal static class TooltipPatch
    {
        public static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                // Picks the first static GetTooltip returning string whose first two parameters
                // are ItemData and int; further parameters are allowed.
                MethodInfo m = typeof(ItemDrop.ItemData).GetMethods(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(x => x.Name == "GetTooltip"
                        && x.ReturnType == typeof(string)
                        && x.GetParameters().Length >= 2
                        && x.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                        && x.GetParameters()[1].ParameterType == typeof(int));
                // Without a match the tooltip is left unpatched and only a warning is logged.
                if (m == null) { RuneOfFehuPlugin.Log.LogWarning("Brak GetTooltip."); return; }
                // Harmony resolves the private static method named "Postfix" on this class.
                harmony.Patch(m, postfix: new HarmonyLib.HarmonyMethod(typeof(TooltipPatch), "Postfix"));
            }
            catch (Exception e) { RuneOfFehuPlugin.Log.LogWarning("Patch opisu: " + e.Message); }
        }

        /// <summary>
        /// __args is the original call's argument array and __result its returned string, which
        /// this postfix extends.
        /// </summary>
        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                ItemDrop.ItemData it = __args[0] as ItemDrop.ItemData;
                // Items that are not this rune keep their tooltip unchanged.
                if (!RuneOfFehuPlugin.IsRune(it)) return;
                // Uses the int passed as the second argument when there is one, otherwise the
                // item's quality, and clamps either through ClampLevel.
                int lvl = RuneOfFehuPlugin.ClampLevel((__args[1] is int)
                    ? (int)__args[1] : it.m_quality);
                float radius = RuneOfFehuPlugin.RadiusFor(lvl);
                float ppc = RuneOfFehuPlugin.EitrPerCoalFor(lvl);
                float bonusPct = RuneOfFehuPlugin.KilnBonusFor(lvl) * 100f;
                // Ring eitr cost is shown as a range from the 0 to the 1 argument of EitrCostFor.
                float cast0 = RuneOfFehuPlugin.EitrCostFor(lvl, 0f);
                float cast1 = RuneOfFehuPlugin.EitrCostFor(lvl, 1f);
                float speed = RuneOfFehuPlugin.TempoMultiplier();
                float pool = RuneOfFehuPlugin.TempoEitrPerSec();

                // Appends a header and three stat lines, then the control hints; any exception is
                // caught and logged, and __result keeps whatever it held before.
                __result = __result
                    + "\n\n<color=#E08048>Fehu</color>"
                    + string.Format(" · krąg {0:0}–{1:0} m · eitr kręgu {2:0}–{3:0}",
                        RuneOfFehuPlugin.RadiusMinFor(lvl), radius, cast0, cast1)
                    + string.Format("\nTempo urządzenia: {0:0.#} razy szybciej, {1:0} eitru na sekundę",
                        speed, pool)
                    + string.Format("\nPiece/huta: {0:0.#} eitr / węgiel · wypalarka +{1:0}% węgla",
                        ppc, bonusPct)
                    + "\n<color=yellow>Lewy przycisk</color> tempo · <color=yellow>E</color> w trakcie stawia krąg · na glifie <color=yellow>E</color> wlew · <color=yellow>Prawy przycisk</color> złam";
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu/TooltipPatch.Postfix#1", e); }
        }
    }
}
