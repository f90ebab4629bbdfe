/*
 * Holds the configuration, sounds, textures and item tooltip for the Naudiz rune, plus an aim
 * preview class in the RuneOfThurisaz namespace. NaudizPullCfg must be bound to a ConfigFile
 * before its values count; until then its getters return built-in defaults. RuneSounds sets itself
 * up lazily on the first Get or Mixer call once ZNetScene exists, then caches one clip per Kind.
 * RuneVisual builds each texture once and keeps it in a static field. TooltipPatch.TryApply takes
 * a Harmony instance and attaches a postfix that adds rune parameters to the item tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RuneOfNaudiz
{
    internal static class NaudizPullCfg
    {
        /// <summary>
        /// Both entries stay null until Bind runs; Enabled and BossesToo read them with null
        /// checks.
        /// </summary>
        internal static ConfigEntry<bool> On, Bosses;
        /// <summary>
        /// Each float entry has an accessor below that clamps it again, so a value edited outside
        /// the declared range still lands inside it.
        /// </summary>
        internal static ConfigEntry<float> Speed, HoldRadius, EitrPerSec, EitrPerTarget;

        /// <summary>
        /// Must run before the accessors below return configured values; every entry uses the same
        /// section and is marked admin-only through Adm.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("1 - Naudiz (kradzież życia)", "PrzyciaganieQWlaczoneV1", true,
                Adm("0.42.168: przytrzymane Q (bez prawego przycisku myszy) podczas wysysania = sfera ściąga wrogów do swojego środka i trzyma ich tam. Gracze, oswojone zwierzęta i przywołańce nigdy; bossowie tylko przy PrzyciaganieQBossowieV1. Wyłączone = Q przy Naudiz nic nie robi (jak dotąd)."));
            Speed = cfg.Bind("1 - Naudiz (kradzież życia)", "PrzyciaganieQSzybkoscMetryNaSekundeV1", 3f,
                Adm("0.42.168: jak szybko wróg jest ściągany do środka sfery (metry na sekundę, pchnięcie gry co 0,25 s).",
                    new AcceptableValueRange<float>(0.5f, 8f)));
            HoldRadius = cfg.Bind("1 - Naudiz (kradzież życia)", "PrzyciaganieQPromienTrzymaniaMetryV1", 1f,
                Adm("0.42.168: w tej odległości od środka (w poziomie) wróg jest już „trzymany” – dalej nie jest ciągnięty.",
                    new AcceptableValueRange<float>(0.3f, 3f)));
            EitrPerSec = cfg.Bind("1 - Naudiz (kradzież życia)", "PrzyciaganieQEitrNaSekundeV1", 4f,
                Adm("0.42.168: dodatkowy koszt przyciągania na sekundę (jednostki eitru; przy przepływie po skali strumieni, domyślnie × 0,25 = 1 Y na sekundę), ponad koszt samej sfery.",
                    new AcceptableValueRange<float>(0f, 40f)));
            EitrPerTarget = cfg.Bind("1 - Naudiz (kradzież życia)", "PrzyciaganieQEitrZaCelNaSekundeV1", 1f,
                Adm("0.42.168: dodatkowo za każdego ciągniętego wroga na sekundę (jednostki eitru).",
                    new AcceptableValueRange<float>(0f, 10f)));
            Bosses = cfg.Bind("1 - Naudiz (kradzież życia)", "PrzyciaganieQBossowieV1", false,
                Adm("0.42.168: czy przyciąganie działa na bossów (domyślnie nie)."));
        }
        /// <summary>
        /// Wraps the description and optional range with
        /// ConfigurationManagerAttributes.IsAdminOnly, so every entry bound here carries that flag.
        /// </summary>
        private static ConfigDescription Adm(string d, AcceptableValueBase r = null)
            => new ConfigDescription(d, r, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Treats an unbound entry as enabled, so the pull is on by default before Bind.
        /// </summary>
        internal static bool Enabled => On == null || On.Value;
        /// <summary>
        /// Repeats the 0.5–8 range of the binding, and falls back to 3 m/s when unbound.
        /// </summary>
        internal static float SpeedValue() => Speed == null ? 3f : Mathf.Clamp(Speed.Value, 0.5f, 8f);
        internal static float HoldValue() => HoldRadius == null ? 1f : Mathf.Clamp(HoldRadius.Value, 0.3f, 3f);
        /// <summary>
        /// Base cost plus a per-target cost, with negative settings and negative counts treated as
        /// zero. With defaults and 3 targets: 4 + 1 × 3 = 7 eitr per second.
        /// </summary>
        internal static float CostPerSec(int targets)
            => (EitrPerSec == null ? 4f : Mathf.Max(0f, EitrPerSec.Value))
             + (EitrPerTarget == null ? 1f : Mathf.Max(0f, EitrPerTarget.Value)) * Mathf.Max(0, targets);
        /// <summary>
        /// Unlike Enabled, an unbound entry means no pull on bosses.
        /// </summary>
        internal static bool BossesToo => Bosses != null && Bosses.Value;
    }

    /// <summary>Efekty dźwiękowe runy. Klipy są brane z gry (gdy pasują nazwy i jest to włączone)
    /// albo syntezowane z tonów sinusoidalnych; odtwarzane przez grupę SFX miksera gry.</summary>
    internal static class RuneSounds
    {
        /// <summary>
        /// Only Cast, Sparkle and Break have game-clip candidates, so ChargeLoop and Ambient always
        /// come from Synthesize.
        /// </summary>
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }
        /// <summary>
        /// One cached clip per Kind, filled by Init and by Get on a miss; entries from the game can
        /// replace synthesized ones.
        /// </summary>
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        /// <summary>
        /// Text used only for the per-Kind log line in Init.
        /// </summary>
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();

        /// <summary>
        /// Set only once ZNetScene exists, so calls made earlier retry setup on the next call.
        /// </summary>
        private static bool s_init;
        /// <summary>
        /// Stays null until Init has run with a scene; sources created before that get no mixer
        /// group.
        /// </summary>
        private static UnityEngine.Audio.AudioMixerGroup s_mixer;
        private const int Rate = 44100;

        // nazwy klipów z gry, od najlepiej pasującej; brak dopasowania = wariant syntezowany
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            {
                Kind.Cast,
                new[]
                {
                    "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start",
                    "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal",
                }
            },
            {
                Kind.Sparkle,
                new[]
                {
                    "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle",
                    "magic_sparkle",
                }
            },
            {
                Kind.Break,
                new[]
                {
                    "sfx_crystal_destroyed", "crystal_break", "glass_break",
                    "sfx_glass_break", "sfx_icewall_destroyed",
                }
            },
        };

        // Głośność runy z ustawień (0 przy wyłączonych dźwiękach).
        public static float Volume =>
            RuneOfNaudizPlugin.SoundEnabled.Value
                ? Mathf.Clamp01(RuneOfNaudizPlugin.SoundVolume.Value)
                : 0f;


        /// <summary>
        /// Calls Init first so the group is looked up as soon as a scene is available.
        /// </summary>
        public static UnityEngine.Audio.AudioMixerGroup Mixer
        {
            get { Init(); return s_mixer; }
        }

        /// <summary>
        /// Returns the cached clip when it is non-null; otherwise synthesizes one and caches it, so
        /// a call made before Init succeeds still yields a sound.
        /// </summary>
        public static AudioClip Get(Kind k)
        {
            Init();
            // Checks for null because Unity objects can be destroyed while still present as
            // dictionary values.
            if (s_clips.TryGetValue(k, out var c) && c != null)
                return c;
            c = Synthesize(k);
            s_clips[k] = c;
            return c;
        }

        /// <summary>
        /// Runs its body once: it finds the mixer group, logs matching game clip names, chooses
        /// game clips when enabled, and fills every remaining Kind with a synthesized clip.
        /// </summary>
        private static void Init()
        {
            if (s_init)
                return;

            // AudioMan i prefaby istnieją dopiero w menu głównym, nie podczas ładowania modów
            if (ZNetScene.instance == null)
                return;
            // Set before the work below, so an exception in a later step does not cause the whole
            // setup to run again.
            s_init = true;

            try
            {
                var mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mixer != null)
                {
                    // pierwsza pasująca grupa SFX
                    var sfx = mixer.FindMatchingGroups("SFX");
                    // Takes the first group whose path matches "SFX"; an empty result leaves
                    // s_mixer null for the fallback below.
                    s_mixer = sfx != null && sfx.Length > 0 ? sfx[0] : null;
                }

                // Falls back to the ambient group when no SFX group was found.
                if (s_mixer == null && AudioMan.instance != null)
                    s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfNaudizPlugin.Log.LogInfo("Dźwięki: grupa miksera = " + (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception ex)
            {
                RuneOfNaudizPlugin.Log.LogWarning($"Dźwięki: nie znaleziono miksera: {ex.Message}");
            }

            var prefabs = (Dictionary<string, UnityEngine.Object>)null;
            try
            {
                // A failure here only leaves prefabs null; the synthesized fallback below still
                // fills every Kind.
                prefabs = PrefabManager.Cache.GetPrefabs(typeof(AudioClip));
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", ex); }
            if (prefabs != null)
            {
                // jednorazowy zrzut kandydatów – tak znajduje się właściwe nazwy zasobów
                try
                {
                    // Only names containing one of these substrings, case-insensitively, are
                    // logged, at most 80 in sorted order.
                    string[] keys = { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime", "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                    var names = prefabs.Keys
                        .Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                        .OrderBy(n => n)
                        .Take(80)
                        .ToList();
                    RuneOfNaudizPlugin.Log
                        .LogInfo($"Dźwięki z gry pasujące do słów kluczowych ({names.Count}): " + string.Join(", ", names));
                }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", ex); }

                // When game sounds are off, every Kind ends up synthesized.
                if (RuneOfNaudizPlugin.UseGameSounds.Value)
                {
                    // Candidates are tried in list order, and break keeps the first match for each
                    // Kind; a found clip overwrites anything Get cached earlier.
                    foreach (var kv in s_candidates)
                    foreach (var name in kv.Value)
                    {
                        // Compares whole names case-insensitively; no match yields a default pair
                        // whose null Value fails the cast check.
                        var found = prefabs.FirstOrDefault(p =>
                                string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase))
                            .Value as AudioClip;
                        if (found != null)
                        {
                            s_clips[kv.Key] = found;
                            s_source[kv.Key] = "gra: " + found.name;
                            break;
                        }
                    }
                }
            }

            // wszystko, czego gra nie dostarczyła, dostaje wariant syntezowany
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
            {
                // Kinds that already hold a clip, whether from the game or from an earlier Get,
                // are left as they are.
                if (!s_clips.ContainsKey(k))
                {
                    s_clips[k] = Synthesize(k);
                    s_source[k] = "syntezowany";
                }

                // Kinds that Get synthesized before Init have no s_source entry, so the fallback
                // text is logged for them.
                RuneOfNaudizPlugin.Log.LogInfo($"Dźwięk {k}: {(s_source.TryGetValue(k, out var src) ? src : "syntezowany")}");
            }
        }

        /// <summary>
        /// Adds the source to host, so it is destroyed together with that object; nothing plays
        /// until the caller starts it.
        /// </summary>
        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            var s = host.AddComponent<AudioSource>();
            s.playOnAwake = false;
            // Routes through the game's SFX group, so the game's own volume setting also applies
            // when the group was found.
            s.outputAudioMixerGroup = Mixer;
            s.spatialBlend = spatial ? 1f : 0f;
            // Linear rolloff reaches silence at maxDist, and Doppler is turned off so moving
            // sources keep their pitch.
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = minDist;
            s.maxDistance = maxDist;
            s.dopplerLevel = 0f;
            s.reverbZoneMix = 1f;
            return s;
        }

        /// <summary>Jednorazowy dźwięk w podanym miejscu. pitch &lt; 1 zwalnia
        /// i obniża ton, &gt; 1 przyspiesza.</summary>
        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            // The rune's setting scales the caller's volume; for example 0.5 × 0.8 = 0.4. Anything
            // at or below 0.001 is skipped without creating an object.
            float v = Volume * volume;
            if (v <= 0.001f)
                return;

            var clip = Get(kind);
            if (clip == null)
                return;
            // A temporary object holds the source at the given position.
            var go = new GameObject("RoM_sfx_" + kind) { transform = { position = pos } };
            var s = CreateSource(go, true, 1.5f, maxDist);
            s.clip = clip;
            s.volume = v;
            s.pitch = pitch;
            s.Play();
            // The lifetime follows the pitch-adjusted length plus a margin. Break (0.8 s) at pitch
            // 0.5 lives 0.8 / 0.5 + 0.2 = 1.8 s, and the pitch is floored at 0.1 so the lifetime
            // stays finite.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        // -------------------------------------------------------------------
        //  syntezowane warianty
        // -------------------------------------------------------------------

        private static AudioClip Synthesize(Kind k)
        {
            // Any Kind not listed, which here is only Break, falls to the default case.
            switch (k)
            {
                case Kind.ChargeLoop:
                    // Arguments are name, length in seconds, partial frequencies, partial
                    // amplitudes, tremolo rate, tremolo depth and output peak.
                    return Loop("RoM_charge", 2.5f, new[] { 147f, 220f, 294f, 370f }, new[] { 1f, 0.45f, 0.22f, 0.08f }, 1.4f, 0.14f, 0.14f);
                case Kind.Ambient:
                    return Loop("RoM_ambient", 5f, new[] { 98f, 147f, 196f, 247f }, new[] { 1f, 0.5f, 0.22f, 0.08f }, 0.35f, 0.28f, 0.12f);
                case Kind.Cast:
                    return Chime();
                case Kind.Sparkle:
                    return Sparkle();
                default:
                    return Break();
            }
        }

        // pętla: suma tonów z wolnym tremolo
        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            // Number of samples; 2.5 s gives 110,250 samples at 44,100 Hz.
            int n = Mathf.RoundToInt(seconds * Rate);
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                for (int h = 0; h < f.Length; h++)
                    s += a[h] * Mathf.Sin(2f * Mathf.PI * f[h] * t);
                // The tremolo factor runs between 1 and 1 − depth; with depth 0.14 the loudness
                // swings between 0.86 and 1.
                s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t));
                d[i] = s;
            }

            // Scales the summed partials so the loudest sample equals amp.
            Normalize(d, amp);
            return Make(name, d);
        }

        // dzwonek: ton podstawowy + wyższe składowe, każda szybciej zanikająca, oraz echo tonu podstawowego
        private static AudioClip Chime()
        {
            // 79,380 samples / 44,100 Hz = 1.8 s.
            const int n = 79380; // 1,8 s
            var d = new float[n];
            float[] f = { 784f, 988f, 1175f, 1568f, 1976f };
            float[] a = { 1f, 0.5f, 0.28f, 0.14f, 0.07f };
            float[] decay = { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // A 6 ms linear fade-in; starting the sine sum abruptly at full level would click.
                float atk = Mathf.Clamp01(t / 0.006f);
                for (int h = 0; h < f.Length; h++)
                    s += a[h] * Mathf.Exp(-t / decay[h]) * Mathf.Sin(2f * Mathf.PI * f[h] * t);
                // opóźnione ponowne uderzenie tonu podstawowego
                if (t > 0.09f)
                {
                    // The second strike of the fundamental starts at 0.09 s with its own time
                    // origin, so its sine and decay begin fresh.
                    float k = t - 0.09f;
                    s += 0.45f * Mathf.Exp(-k / 0.5f) * Mathf.Sin(2f * Mathf.PI * 784f * k);
                }

                d[i] = s * atk;
            }

            Normalize(d, 0.42f);
            return Make("RoM_cast", d);
        }

        // krótka seria wysokich, szybko gasnących pobrzęknięć
        private static AudioClip Sparkle()
        {
            // 30,870 samples = 0.7 s.
            const int n = 30870;
            var d = new float[n];
            // A fixed seed makes every synthesis produce the same seven pings.
            var rng = new System.Random(1234);
            for (int i = 0; i < 7; i++)
            {
                // Each ping starts within the first 0.35 s at 2,000–4,400 Hz with amplitude
                // 0.6–1.0. Pings run to the end of the buffer and overlap by addition.
                float at = (float)rng.NextDouble() * 0.35f;
                float freq = 2000f + (float)rng.NextDouble() * 2400f;
                float amp = 0.6f + (float)rng.NextDouble() * 0.4f;
                // Start time in samples; for example 0.2 s gives 8,820.
                int s0 = (int)(at * Rate);
                for (int j = s0; j < n; j++)
                {
                    float tt = (j - s0) / (float)Rate;
                    // A 2 ms attack ramp and a 70 ms decay give each ping a short, soft-edged
                    // strike.
                    d[j] += amp * Mathf.Exp(-tt / 0.07f) * Mathf.Sin(2f * Mathf.PI * freq * tt)
                            * Mathf.Clamp01(tt / 0.002f);
                }
            }

            Normalize(d, 0.45f);
            return Make("RoM_sparkle", d);
        }

        // pęknięcie: wysokie, zanikające składowe plus trzask szumu i kilka późniejszych okruchów
        private static AudioClip Break()
        {
            // The burst uses seed 4321 and the fragments use the same generator, so the whole clip
            // is the same on every run.
            const int n = 35280; // 0,8 s
            var d = new float[n];
            var rng = new System.Random(4321);
            float[] f = { 1830f, 2710f, 3970f, 5120f, 6230f };
            float[] decay = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                for (int h = 0; h < f.Length; h++)
                    s += (1f / (h + 1)) * Mathf.Exp(-t / decay[h]) * Mathf.Sin(2f * Mathf.PI * f[h] * t + h);

                // trzask szumu na starcie
                float w = (float)(rng.NextDouble() * 2 - 1);
                // hp is white noise minus its previous one-pole low-pass value, which leaves
                // mostly the high part of the noise.
                float hp = w - lp;
                // Updated after hp is taken, so hp always subtracts the previous low-pass value.
                lp = w * 0.2f + lp * 0.8f;
                // The noise fades with a 50 ms time constant, so it makes up only the opening
                // crack.
                s += 0.8f * hp * Mathf.Exp(-t / 0.05f);
                // A 2 ms fade-in at the start avoids a click.
                d[i] = s * Mathf.Clamp01(t / 0.002f);
            }

            // późniejsze okruchy
            for (int k = 0; k < 4; k++)
            {
                // Four fragments start between 0.1 and 0.45 s at 3,000–5,500 Hz and are added on
                // top of the main signal.
                float at = 0.1f + (float)rng.NextDouble() * 0.35f;
                float freq = 3000f + (float)rng.NextDouble() * 2500f;
                int s0 = (int)(at * Rate);
                for (int j = s0; j < n; j++)
                {
                    float tt = (j - s0) / (float)Rate;
                    d[j] += 0.25f * Mathf.Exp(-tt / 0.04f) * Mathf.Sin(2f * Mathf.PI * freq * tt);
                }
            }

            Normalize(d, 0.55f);
            return Make("RoM_break", d);
        }

        /// <summary>
        /// Scales the array in place so the largest absolute sample equals peak.
        /// </summary>
        private static void Normalize(float[] d, float peak)
        {
            // Starting at 0.0001 keeps the division finite for an all-silent buffer.
            float m = 0.0001f;
            foreach (float v in d) m = Mathf.Max(m, Mathf.Abs(v));

            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        /// <summary>
        /// Creates a mono, non-streamed clip at 44,100 Hz from the samples.
        /// </summary>
        private static AudioClip Make(string name, float[] d)
        {
            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            // Looks up the SetData(float[], int) overload by reflection once and keeps it in
            // s_setData for later clips.
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, new[] { typeof(float[]), typeof(int) }, null);
            // If the overload is not found, the clip is returned without its samples written.
            s_setData?.Invoke(clip, new object[] { d, 0 });
            return clip;
        }
        /// <summary>
        /// Cached MethodInfo shared by every call to Make.
        /// </summary>
        private static System.Reflection.MethodInfo s_setData;
    }

    /// <summary>Wygląd runy Naudiz: kolory, geometria głyfu i generowane tekstury
    /// (głyf z poświatą, plamka, poświata, dym) oraz przedmiot runy.</summary>
    internal static class RuneVisual
    {
        /// <summary>
        /// GlyphColor, DeepColor and RingColor are exposed for other code; the textures below pass
        /// their own colours.
        /// </summary>
        internal static readonly Color GlyphColor = new Color(0.86f, 0.12f, 0.16f, 0.92f);
        internal static readonly Color DeepColor = new Color(0.45f, 0.02f, 0.05f, 1f);
        internal static readonly Color RingColor = new Color(0.78f, 0.1f, 0.14f, 1f);

        // ----- geometria głyfu -----
        internal static readonly Vector2 StaveBottom = new Vector2(0.5f, 0.12f);
        internal static readonly Vector2 StaveTop = new Vector2(0.5f, 0.88f);
        /// <summary>
        /// The glyph is drawn in 0–1 texture space as a vertical stave plus one diagonal bar, and
        /// both segments feed GlyphDistance.
        /// </summary>
        internal static readonly Vector2 BarUpperLeft = new Vector2(0.291f, 0.629f);
        internal static readonly Vector2 BarLowerRight = new Vector2(0.708f, 0.385f);

        /// <summary>
        /// Takes the glyph from the shared rune display code, not from Build below.
        /// </summary>
        internal static Texture2D GlyphTexture()
            => MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Naudiz);

        /// <summary>
        /// Returns the distance in texture units from p to the nearer of the two glyph segments.
        /// For example, p = (0.5, 0.5) lies on the stave and gives 0.
        /// </summary>
        internal static float GlyphDistance(Vector2 p)
        {
            // Projects p onto segment a–b, clamps the projection to the ends, and measures the
            // distance to that closest point.
            float Seg(Vector2 a, Vector2 b)
            {
                var ab = b - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                return Vector2.Distance(p, a + ab * t);
            }
            return Mathf.Min(Seg(StaveBottom, StaveTop), Seg(BarUpperLeft, BarLowerRight));
        }

        /// <summary>Duża tekstura głyfu Naudiz z poświatą.</summary>
        internal static Texture2D BigGlyphTexture()
        {
            // The texture is built once and reused on later calls.
            if (s_bigGlyph != null) return s_bigGlyph;
            // At 256 px the stroke half-width is 0.048 (about 12 px), the glow width is 0.085 and
            // the halo strength is 0.55.
            s_bigGlyph = Build(256, "RoN_naudiz_big", new Color(0.62f, 0.03f, 0.07f), new Color(1f, 0.45f, 0.4f),
                0.048f, 0.085f, 0.55f);
            return s_bigGlyph;
        }
        private static Texture2D s_bigGlyph;

        /// <summary>
        /// For each pixel, the distance to the glyph gives an anti-aliased core and a Gaussian
        /// halo, and alpha takes the larger of the two.
        /// </summary>
        private static Texture2D Build(int n, string name, Color ink, Color core, float half, float glow, float haloAmt)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[n * n];
            // The edge softening band is 1.5 pixels wide in texture units.
            float soft = 1.5f / n;
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Samples at pixel centres, so (x + 0.5) / n keeps the glyph symmetric across the
                // texture.
                float d = GlyphDistance(new Vector2((x + 0.5f) / n, (y + 0.5f) / n));
                // 1 well inside the stroke, 0 outside it, with a linear ramp across the soft band.
                // At 256 px and d = 0: (0.048 / 0.00586) + 0.5 clamps to 1.
                float core01 = Mathf.Clamp01((half - d) / soft + 0.5f);
                // Gaussian with sigma = glow / 2, because 2 × glow² × 0.25 equals 2 × (glow / 2)².
                float halo = Mathf.Exp(-(d * d) / (2f * glow * glow * 0.25f)) * haloAmt;
                float a = Mathf.Max(core01, halo);
                // Colour moves toward core near the centreline and toward ink at the stroke edge
                // and in the halo.
                Color c = Color.Lerp(ink, core, core01 * Mathf.Clamp01(1f - d / half));
                px[y * n + x] = new Color(c.r, c.g, c.b, a);
            }
            tex.SetPixels32(px);
            // Builds mipmaps and keeps the pixels readable.
            tex.Apply(true, false);
            return tex;
        }

        // miękka okrągła plamka
        internal static Texture2D DotTexture()
        {
            // Built once on the first call and cached in s_dot.
            if (s_dot != null) return s_dot;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "RoN_dot" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f) / 32f - 0.5f, dy = (y + 0.5f) / 32f - 0.5f;
                    // Normalized radius: 0 at the centre and 1 at the edge of the inscribed
                    // circle, so the corners get alpha 0.
                    float q = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
                    float a = Mathf.Clamp01(1f - q);
                    // Smoothstep gives the dot a soft rim, with no hard step at the edge.
                    a = a * a * (3f - 2f * a);
                    px[y * 32 + x] = new Color(1f, 1f, 1f, a);
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            s_dot = tex;
            return tex;
        }
        private static Texture2D s_dot;

        // poświata: gaussowskie jądro zanikające do krawędzi
        internal static Texture2D GlowTexture()
        {
            // Built once and cached like the dot.
            if (s_glow != null) return s_glow;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "RoN_glow" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f - 0.5f, dy = (y + 0.5f) / 64f - 0.5f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
                    // Gaussian falloff times a linear fade that reaches exactly 0 at d = 1. At d =
                    // 0.5: e^-1.125 ≈ 0.325, times 0.5 ≈ 0.16.
                    float a = Mathf.Exp(-d * d * 4.5f) * Mathf.Clamp01(1f - d);
                    px[y * 64 + x] = new Color(1f, 1f, 1f, a);
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            s_glow = tex;
            return tex;
        }
        private static Texture2D s_glow;

        // dym: miękka okrągła otoczka + 4-oktawowy szum Perlina
        internal static Texture2D SmokeTexture()
        {
            // Built once with mipmaps and cached in s_smoke.
            if (s_smoke != null) return s_smoke;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "RoN_smoke" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float px01 = (x + 0.5f) / 64f, py01 = (y + 0.5f) / 64f;
                    float dx = px01 - 0.5f, dy = py01 - 0.5f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
                    float edge = Mathf.Clamp01(1f - d);
                    edge = edge * edge * (3f - 2f * edge);
                    // Four octaves at weights 0.5, 0.25, 0.125 and 0.0625 (sum 0.9375), with
                    // frequency starting at 3 and multiplied by 2.1 each octave.
                    float n = 0f, w = 0.5f, f = 3f;
                    for (int o = 0; o < 4; o++)
                    {
                        n += w * Mathf.PerlinNoise(px01 * f + 17.3f, py01 * f + 4.1f);
                        w *= 0.5f; f *= 2.1f;
                    }
                    // Maps noise from 0.28 to about 0.73 onto 0–1, leaving dark gaps and dense
                    // wisps.
                    float wisps = Mathf.Clamp01((n - 0.28f) * 2.2f);
                    // Alpha is at least 35% of the smoothstep edge, so the puff keeps a soft round
                    // body even where the noise is low.
                    px[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(edge * (0.35f + 0.65f * wisps)));
                }
            tex.SetPixels32(px);
            tex.Apply(true, false);
            s_smoke = tex;
            return tex;
        }
        private static Texture2D s_smoke;

        /// <summary>Przedmiot runy zbudowany wspólnym kodem z głyfem Naudiz.</summary>
        public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        => MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, RuneVisual.GlyphTexture(), Color.white, name, level);
    }

    /// <summary>Dopisuje do opisu przedmiotu runy jej parametry i sterowanie.</summary>
    internal static class TooltipPatch
    {
        /// <summary>
        /// Failing to find or patch the method only logs a warning, so the tooltip text simply
        /// stays unchanged.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Searches static methods of any visibility for GetTooltip returning string whose
                // first two parameters are ItemData and int.
                var m = typeof(ItemDrop.ItemData).GetMethods(
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(x => x.Name == "GetTooltip" && x.ReturnType == typeof(string)
                                         && x.GetParameters().Length >= 2
                                         && x.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                                         && x.GetParameters()[1].ParameterType == typeof(int));
                if (m == null)
                {
                    RuneOfNaudizPlugin.Log.LogWarning("Brak GetTooltip.");
                    return;
                }
                // Only a postfix is attached, so the game's own text is built first and the rune
                // lines are appended to it.
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception ex)
            {
                RuneOfNaudizPlugin.Log.LogWarning($"Patch opisu: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the arguments through __args, so it does not depend on the exact parameter list of
        /// the overload found.
        /// </summary>
        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                // Returns early when IsRune rejects the item, so other items keep their normal
                // tooltip.
                var item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfNaudizPlugin.IsRune(item))
                    return;
                // Uses the quality passed to GetTooltip when it is an int, falling back to the
                // item's own quality, then clamps it.
                int quality = __args[1] is int q ? q : item.m_quality;
                quality = RuneOfNaudizPlugin.ClampLevel(quality);

                // Drain, radii and eitr costs all come from the plugin's formulas, so the tooltip
                // follows configuration changes.
                float drain = RuneOfNaudizPlugin.DrainFor(quality);
                float r0 = RuneOfNaudizPlugin.StartRadiusValue();
                float r = RuneOfNaudizPlugin.MaxRadiusFor(quality);
                float cost0 = RuneOfNaudizPlugin.EitrPerSecFor(r0);
                float cost = RuneOfNaudizPlugin.EitrPerSecFor(r);
                // The cost line shows the rate at the starting radius and at the maximum radius
                // for this quality.
                __result += "\n\n<color=#E07A7A>Naudiz</color>"
                            + $" · {drain:0.#} zdrowia na sekundę z każdego wroga w sferze"
                            + "\n<color=yellow>lewy przycisk myszy</color> przytrzymaj – runa unosi się tuż przed tobą i wysysa życie"
                            + "\n<color=yellow>Kółko myszy</color> – odsuń lub przybliż runę (najdalej 6 m)"
                            + $"\n<color=yellow>E</color> przytrzymaj – poszerz sferę ({r0:0.#} → {r:0} m; nie da się jej zmniejszyć)"
                            + $"\nKoszt: {cost0:0.#} eitru na sekundę przy {r0:0.#} m, {cost:0.#} przy {r:0} m"
                            + "\nPo zakończeniu odzyskujesz 15% wyssanego zdrowia"
                            + "\nWięź z Tiwaz (stoisz we własnym naładowanym kręgu): wrogowie w sferze zwalniają o 30%";
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfNaudiz/TooltipPatch.Postfix#1", ex); }
        }
    }
}

namespace RuneOfThurisaz
{
    /// <summary>Podgląd obszaru runy przy celowaniu; wspólny kod w MagiaAimMarker.</summary>
    internal sealed class AimMarker : MagiaRuniczna.MagiaAimMarker
    {
        /// <summary>
        /// One ring object reused across frames; it is shown, hidden and ticked by the overrides
        /// below.
        /// </summary>
        private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");
        /// <summary>
        /// Passes the rune name, log, a prefix string and two colours to the shared base class.
        /// </summary>
        public AimMarker() : base("RuneOfThurisaz", RuneOfThurisazPlugin.Log, "RoK", new Color(0.55f, 0.72f, 0.92f, 1f), new Color(0.78f, 0.88f, 1f, 1f))
        {
        }
        /// <summary>
        /// Draws the radius ring only while the target is in range and hides it otherwise.
        /// </summary>
        protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange)
        {
            if (inRange)
            {
                const float width = 0.65f;
                const float height = 0.08f;
                // A ring 0.65 m wide and 0.08 m high, placed at the aimed point with the given
                // radius.
                _radiusRing.Show(point, radius, width, height, RuneVisual.RingColor, false);
            }
            else
            {
                _radiusRing.Hide();
            }
        }
        /// <summary>
        /// Both overrides forward to the ring, so its per-frame update and removal follow the base
        /// class calls.
        /// </summary>
        protected override void HideRadius() => _radiusRing.Hide();
        protected override void TickRadius() => _radiusRing.Tick();
    }
}
