/*
 * Supplies the five rune sound clips and plays them through AudioSources routed to the game's
 * mixer. Init runs lazily on the first Get or Mixer access once ZNetScene exists. It picks a mixer
 * group, looks up named candidates in Jotunn's cached AudioClip prefabs, and synthesizes a PCM
 * clip for every kind still missing. Clips and their source labels live in two static dictionaries
 * shared by Get and Init, so a cached kind is not rebuilt. PlayAt scales the config volume, spawns
 * a temporary positioned object and destroys it when the clip ends, while RuneVisual forwards the
 * Tiwaz glyph to shared rune display helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace RuneOfTiwaz
{
    // === Dźwięki Runy Tiwaza =================================================
    //  - z gry: szuka klipów w pamięci podręcznej prefabów Jotunna po nazwach
    //    kandydatów (dverger, healing staff, wishbone, crystal, glass itp.),
    //    gdy ustawienie UseGameSounds=true.
    //  - syntezowane: dla każdego rodzaju, którego nie znaleziono w grze.
    // Głośność = SoundVolume z konfiguracji, wyjście do grupy SFX miksera gry.
    internal static class RuneSounds
    {
        /// <summary>
        /// ChargeLoop and Ambient have no entry in s_candidates, so they are always synthesized;
        /// only Cast, Sparkle and Break can come from the game bank.
        /// </summary>
        public enum Kind
        {
            ChargeLoop,     // szum ładunku
            Cast,           // rzucenie
            Ambient,        // tło pętli runowej
            Sparkle,        // iskrzenie
            Break           // zniszczenie
        }

        // Źródła: zawartość modów/gry. Tylko po AudioSource.clip i .PlayOneShot na
        // przypiętych obiektach — zero własnych AssetBundle.
        private static bool s_init;
        /// <summary>
        /// Stays null when neither an SFX group nor the ambient mixer was found, and sources then
        /// play without a mixer group.
        /// </summary>
        private static AudioMixerGroup s_mixer;
        /// <summary>
        /// Loop and Make use this rate, while Chime, Sparkle and Break compute samples with their
        /// own 44100 constant, so changing Rate alone would shift their pitch and length.
        /// </summary>
        private const int Rate = 44100;
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        /// <summary>
        /// Label per kind for the log: "syntezowany" for synthesized clips, or "gra: " plus the
        /// asset name.
        /// </summary>
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();

        /// <summary>
        /// Array order is priority: the first name found in the bank wins and the remaining names
        /// are not tried.
        /// </summary>
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            // Rzucenie: leczenie dvergrów / healing staff
            { Kind.Cast,     new[] { "sfx_dverger_heal_start", "dverger_heal_start",
                                     "staff_heal_start", "Healing_staff_start",
                                     "sfx_StaffHeal_start", "magic_heal" } },
            // Iskrzenie: wishbone ping / sparkle
            { Kind.Sparkle,  new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle",
                                     "sfx_sparkle", "magic_sparkle" } },
            // Zniszczenie: szkło / kryształ / lodowa ściana
            { Kind.Break,    new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break",
                                     "sfx_glass_break", "sfx_icewall_destroyed" } },
        };

        public static float Volume
        {
            get
            {
                // Disabled sound yields 0, which makes PlayAt return before creating anything;
                // otherwise the config value is clamped, e.g. 1.5 becomes 1.
                if (!RuneOfTiwazPlugin.SoundEnabled.Value) return 0f;
                return Mathf.Clamp01(RuneOfTiwazPlugin.SoundVolume.Value);
            }
        }

        /// <summary>
        /// Calls Init first, so a source created after the scene loads gets the group even if
        /// nothing else triggered Init.
        /// </summary>
        public static AudioMixerGroup Mixer { get { Init(); return s_mixer; } }

        /// <summary>
        /// If Init has not run yet or the cached entry is null, a synthesized clip is cached; a
        /// later successful Init still overwrites Cast, Sparkle or Break with a game clip when one
        /// is found.
        /// </summary>
        public static AudioClip Get(Kind k)
        {
            Init();
            if (s_clips.TryGetValue(k, out var c) && c != null) return c;
            c = Synthesize(k);
            s_clips[k] = c;
            s_source[k] = "syntezowany";
            return c;
        }

        private static void Init()
        {
            if (s_init) return;
            if (ZNetScene.instance == null) return; // AudioMan/bank wciąż się ładują
            s_init = true;

            try
            {
                AudioMixer mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mixer != null)
                {
                    // Takes the first group whose path matches SFX; with none, the ambient mixer
                    // group below is used instead.
                    var groups = mixer.FindMatchingGroups("SFX");
                    s_mixer = groups != null && groups.Length > 0 ? groups[0] : null;
                }
                if (s_mixer == null && AudioMan.instance != null)
                    s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfTiwazPlugin.Log.LogInfo("Dźwięki: grupa miksera = " +
                    (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception e)
            {
                // Mixer errors are caught so clip loading below still runs.
                RuneOfTiwazPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message);
            }

            // Klipy z pamięci podręcznej prefabów Jotunna
            Dictionary<string, UnityEngine.Object> bank = null;
            try
            {
                // Maps prefab names to cached AudioClip objects; on failure bank stays null and
                // every kind falls through to synthesis.
                bank = Jotunn.Managers.PrefabManager.Cache.GetPrefabs(typeof(AudioClip));
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", e);
            }

            if (bank != null)
            {
                // Diagnostyka: co w ogóle jest w banku dźwięków (pierwsze 80 nazw pasujące do słów kluczowych)
                try
                {
                    string[] keys = { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime",
                                      "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                    // Case-insensitive substring match against the keyword list, sorted and capped
                    // at 80 names for the log only.
                    var names = bank.Keys.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                                   .OrderBy(n => n).Take(80).ToList();
                    RuneOfTiwazPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + names.Count + "): " + string.Join(", ", names));
                }
                catch (Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", e);
                }

                // With UseGameSounds off, the bank serves only the diagnostic log above.
                if (RuneOfTiwazPlugin.UseGameSounds.Value)
                {
                    foreach (var kv in s_candidates)
                    {
                        foreach (string d in kv.Value)
                        {
                            // Scans the whole bank for each candidate with case-insensitive
                            // equality; no match yields a default pair whose Value is null, so the
                            // next candidate is tried.
                            var asset = bank
                                .FirstOrDefault(c => string.Equals(c.Key, d, StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                            if (asset == null) continue;
                            s_clips[kv.Key] = asset;
                            s_source[kv.Key] = "gra: " + asset.name;
                            break;
                        }
                    }
                }
            }

            // Fills every kind not found in the game, so after Init each Kind has both a clip and
            // a source label for this log line.
            foreach (Kind k in (Kind[])Enum.GetValues(typeof(Kind)))
            {
                if (!s_clips.ContainsKey(k))
                {
                    s_clips[k] = Synthesize(k);
                    s_source[k] = "syntezowany";
                }
                RuneOfTiwazPlugin.Log.LogInfo(string.Format("Dźwięk {0}: {1}", k, s_source[k]));
            }
        }

        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            // Adds a new component on every call; the caller sets the clip, volume and playback.
            var src = host.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.outputAudioMixerGroup = Mixer;   // gracz ma niezależne suwaki głośności gry
            // Blend 1 is fully 3D, 0 plays flat; linear rolloff reaches silence at maxDist, and a
            // doppler level of 0 keeps pitch steady while moving.
            src.spatialBlend = spatial ? 1f : 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.reverbZoneMix = 1f;
            return src;
        }

        // Jednorazowy obiekt punktowy — bez pętli. Głośność = Volume z konfiguracji × volume.
        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            // Config volume times the argument, e.g. 0.8 × 0.5 = 0.4; at or below 0.001 no object
            // is created.
            float v = Volume * volume;
            if (v <= 0.001f) return;
            var clip = Get(kind);
            if (clip == null) return;
            var go = new GameObject("RoT_sfx_" + kind) { transform = { position = pos } };
            var src = CreateSource(go, true, 1.5f, maxDist);
            src.clip = clip;
            src.volume = v;
            src.pitch = pitch;
            src.Play();
            // Lifetime is the clip length at this pitch plus 0.2 s, e.g. a 1.8 s clip at pitch 2
            // lives 0.9 + 0.2 = 1.1 s; for this timing only, pitch below 0.1 counts as 0.1.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        // === Syntezator PCM =================================================

        private static AudioClip Synthesize(Kind k)
        {
            switch (k)
            {
                // Arguments are name, seconds, harmonic frequencies, their amplitudes, tremolo
                // rate in Hz, tremolo depth and the final peak after normalization.
                case Kind.ChargeLoop: return Loop("RoT_charge", 2.5f, new float[] { 147f, 220f, 294f, 370f },
                                                  new float[] { 1f, 0.45f, 0.22f, 0.08f }, 1.4f, 0.14f, 0.14f);
                case Kind.Ambient:     return Loop("RoT_ambient", 5.0f, new float[] { 98f, 147f, 196f, 247f },
                                                   new float[] { 1f, 0.5f, 0.22f, 0.08f }, 0.35f, 0.28f, 0.12f);
                case Kind.Cast:
                    return Chime();
                case Kind.Sparkle:
                    return Sparkle();
                case Kind.Break:
                default:
                    return Break();
            }
        }

        // Niskie harmoniczne + wolne tremolo
        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            // e.g. 2.5 s gives 110250 samples and 5.0 s gives 220500.
            int n = Mathf.RoundToInt(seconds * Rate);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // Indexes a with f's length, so both arrays must have the same number of entries.
                for (int h = 0; h < f.Length; h++) s += a[h] * Mathf.Sin(2f * Mathf.PI * f[h] * t);
                // Gain swings between 1 and 1 − tremDepth, e.g. ChargeLoop's 0.14 gives 0.86 to 1
                // at 1.4 Hz.
                s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t));
                d[i] = s;
            }
            // Scales so the loudest sample equals amp, whatever the harmonic sum reached.
            Normalize(d, amp);
            return Make(name, d);
        }

        // Rzucenie: krótki atak (6 ms liniowy), wybrzmiewa 5 harmonicznych
        // G5 B5 D6 G6 B6 i od 90 ms osobny długi sinus 784 Hz
        private static AudioClip Chime()
        {
            const float sr = 44100f;
            // 1.8 s gives 79380 samples.
            int n = Mathf.RoundToInt(1.8f * sr);
            var d = new float[n];
            float[] f = { 784f, 988f, 1175f, 1568f, 1976f };
            float[] a = { 1f, 0.5f, 0.28f, 0.14f, 0.07f };
            float[] dec = { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
            for (int i = 0; i < n; i++)
            {
                float t = i / sr;
                float s = 0f;
                float env = Mathf.Clamp01(t / 0.006f); // 6 ms attack liniowy
                // Each partial decays with its own time constant from dec, so the highest fades in
                // about 0.2 s while the lowest lasts about 0.85 s.
                for (int h = 0; h < f.Length; h++) s += a[h] * Mathf.Exp(-t / dec[h]) * Mathf.Sin(2f * Mathf.PI * f[h] * t);
                if (t > 0.09f) // drugie uderzenie tonu podstawowego
                {
                    // k restarts time at 0.09 s, so the second tone starts at zero phase and
                    // decays with a 0.5 s constant.
                    float k = t - 0.09f;
                    s += 0.45f * Mathf.Exp(-k / 0.5f) * Mathf.Sin(2f * Mathf.PI * 784f * k);
                }
                d[i] = s * env;
            }
            Normalize(d, 0.42f);
            return Make("RoT_cast", d);
        }

        private static AudioClip Sparkle()
        {
            const float sr = 44100f;
            int n = Mathf.RoundToInt(0.7f * sr);
            var d = new float[n];
            // The fixed seed makes every synthesized Sparkle identical.
            var rnd = new System.Random(1234);
            // Seven pings start within the first 0.35 s at 2000 to 4400 Hz with amplitude 0.6 to
            // 1.0, each running to the buffer end with a 70 ms decay and a 2 ms fade-in; overlaps
            // add up before normalization.
            for (int k = 0; k < 7; k++)
            {
                float start = (float)rnd.NextDouble() * 0.35f;
                float f = 2000f + (float)rnd.NextDouble() * 2400f;
                float amp = 0.6f + (float)rnd.NextDouble() * 0.4f;
                // At most 0.35 × 44100 = 15435, inside the 30870-sample buffer.
                int s0 = (int)(start * sr);
                for (int i = s0; i < n; i++)
                {
                    float t = (i - s0) / sr;
                    d[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoT_sparkle", d);
        }

        private static AudioClip Break()
        {
            const float sr = 44100f;
            int n = Mathf.RoundToInt(0.8f * sr);
            var d = new float[n];
            // Noise and the late pings draw from this one seeded generator, so changing n also
            // changes the pings.
            var rnd = new System.Random(4321);
            float[] f = { 1830f, 2710f, 3970f, 5120f, 6230f };
            float[] dec = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float bp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / sr;
                float s = 0f;
                // Partials weighted 1, 1/2 down to 1/5 with a phase offset of h radians, decaying
                // from 0.25 s to 0.06 s.
                for (int h = 0; h < f.Length; h++) s += (1f / (h + 1)) * Mathf.Exp(-t / dec[h]) * Mathf.Sin(2f * Mathf.PI * f[h] * t + h);
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                // bp is a one-pole low-pass of the noise with coefficient 0.2; subtracting it
                // leaves the high part, a burst that decays over 50 ms.
                float hp = noise - bp; bp += (noise - bp) * 0.2f;
                s += 0.8f * hp * Mathf.Exp(-t / 0.05f);
                d[i] = s * Mathf.Clamp01(t / 0.002f);
            }
            // Four late pings start at 0.1 to 0.45 s, at 3000 to 5500 Hz with a 40 ms decay, added
            // on top of the main body.
            for (int k = 0; k < 4; k++)
            {
                float start = 0.1f + (float)rnd.NextDouble() * 0.35f;
                float fr = 3000f + (float)rnd.NextDouble() * 2500f;
                int s0 = (int)(start * sr);
                for (int i = s0; i < n; i++)
                {
                    float t = (i - s0) / sr;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2f * Mathf.PI * fr * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoT_break", d);
        }

        private static void Normalize(float[] d, float peak)
        {
            // The 0.0001 floor avoids dividing by zero, so a silent buffer stays silent.
            float max = 0.0001f;
            foreach (var v in d) max = Mathf.Max(max, Mathf.Abs(v));
            // e.g. max 2.0 with peak 0.42 gives g = 0.21.
            float g = peak / max;
            for (int i = 0; i < d.Length; i++) d[i] *= g;
        }

        /// <summary>
        /// The SetData(float[], int) method, looked up once by reflection and reused for every
        /// clip.
        /// </summary>
        private static MethodInfo s_setData;
        private static AudioClip Make(string name, float[] d)
        {
            // Mono, not streamed, with length equal to the sample count.
            var c = AudioClip.Create(name, d.Length, 1, Rate, false);
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(float[]), typeof(int) }, null);
            // If the method was not found, the clip is returned without sample data.
            s_setData?.Invoke(c, new object[] { d, 0 });
            return c;
        }
    }

    // === Wizualia Runy Tiwaza =============================================
    // Glif pobierany ze wspólnego wyświetlacza run.
    internal static class RuneVisual
    {
        internal static readonly Color GlyphColor = new Color(1.00f, 0.45f, 0.22f, 0.95f);
        internal static readonly Color InventoryGlyphTint = new Color(1.00f, 0.78f, 0.35f, 1f);
        internal static readonly Color SphereColor = new Color(0.35f, 0.12f, 0.10f, 0.55f);
        internal static readonly Color HaloColor = new Color(0.55f, 0.22f, 0.70f, 0.08f);
        internal static readonly Color RingColor = new Color(0.78f, 0.42f, 1.00f, 1f);

        public static Texture2D GlyphTexture()
        {
            return MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Tiwaz);
        }

        public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size, string name = "TiwazOrb", int level = 1)
        {
            // Passes the Tiwaz glyph with a white tint to the shared item builder.
            return MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);
        }

        // Odległość punktu p od odcinka [a,b]
        private static float Dist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // Projects p onto ab clamped to the segment; the 1e-8 term keeps a zero-length segment
            // from dividing by zero, giving the distance to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / (ab.sqrMagnitude + 1e-8f));
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
