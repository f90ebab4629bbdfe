/*
 * Plays the healing rune's sound effects and holds the shared visuals and tooltip hook for that
 * rune. Clips are either taken from the game's cached audio or generated as mono sample buffers.
 * Setup runs lazily on the first Mixer or Get access, and only once ZNetScene exists; until then
 * each access tries it again. PlayAt asks Get for a clip, plays it on a temporary 3D source built
 * by CreateSource, and schedules that host for destruction. TooltipPatch.TryApply must be given a
 * Harmony instance to hook the static GetTooltip, whose postfix appends stats only for rune items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using HarmonyLib;
using Jotunn.Managers;
using MagiaRuniczna;

namespace RuneOfHealing
{
    /// <summary>
    /// Rune sounds. Each one is generated with cheap sine/noise math, or taken from the
    /// game's own clips when that option is on. Playback goes through the game's SFX
    /// mixer group when one can be found.
    /// </summary>
    internal static class RuneSounds
    {
        /// <summary>
        /// Sample rate of every generated clip; sample counts below are seconds times this, e.g.
        /// 0.7 s gives 30870 samples.
        /// </summary>
        private const int Rate = 44100;

        /// <summary>Rune sound volume from the config; zero when rune sounds are off.</summary>
        public static float Volume
        {
            get
            {
                if (!RuneOfHealingPlugin.SoundEnabled.Value) return 0f; // sound off = fully silent
                // Clamp01 keeps an out-of-range config value from amplifying, e.g. 1.5 becomes 1
                // and -0.2 becomes 0.
                return Mathf.Clamp01(RuneOfHealingPlugin.SoundVolume.Value);
            }
        }

        /// <summary>Route to the game SFX group so in-game volume applies.
        /// May be null early (before the world is up) - the caller checks again.
        /// Even if this returns null, playback is still volume-scaled.</summary>
        public static AudioMixerGroup Mixer
        {
            get
            {
                // Init may return early before the world exists, so this can be null on early
                // calls; every access retries the setup.
                Init();
                return s_mixer;
            }
        }
        /// <summary>
        /// Stays false until ZNetScene exists, so calls made before that retry setup instead of
        /// caching nothing.
        /// </summary>
        private static bool s_init;
        private static AudioMixerGroup s_mixer;

        /// <summary>
        /// Per-kind clip cache: filled by Init, and by Get when a kind is still missing.
        /// </summary>
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        /// <summary>
        /// Human-readable origin of each cached clip, used only for logging.
        /// </summary>
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();

        // short game clips tried for each sound, in order
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            { Kind.Cast,    new[] { "sfx_dverger_heal_start", "dverger_heal_start", "staff_heal_start", "Healing_staff_start", "sfx_StaffHeal_start", "magic_heal" } },
            { Kind.Sparkle, new[] { "sfx_wishbone_ping", "wishbone_ping", "sparkle", "sfx_sparkle", "magic_sparkle" } },
            { Kind.Break,   new[] { "sfx_crystal_destroyed", "crystal_break", "glass_break", "sfx_glass_break", "sfx_icewall_destroyed" } },
        };

        private static void Init()
        {
            if (s_init) return;
            if (ZNetScene.instance == null) return; // wait until the world is up; try again later
            // The flag is set before the lookups, so a lookup that throws is not retried; kinds
            // still missing get generated clips later in Init or in Get.
            s_init = true;

            try
            {
                // route through the game's master SFX group so the in-game volume slider applies
                var mm = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mm != null)
                {
                    // FindMatchingGroups returns the groups whose path matches the "SFX" pattern;
                    // the first one is used.
                    var groups = mm.FindMatchingGroups("SFX");
                    s_mixer = (groups != null && groups.Length > 0) ? groups[0] : null;
                }
                // Falls back to the ambient group when no SFX group is found, so in-game volume
                // still has a route.
                if (s_mixer == null && AudioMan.instance != null) s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfHealingPlugin.Log.LogInfo("Dźwięki: grupa miksera = " + (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception e) { RuneOfHealingPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message); }

            Dictionary<string, UnityEngine.Object> clips = null;
            try
            {
                // If this throws, clips stays null, the game-clip search below finds nothing, and
                // every kind is generated.
                clips = PrefabManager.Cache.GetPrefabs(typeof(AudioClip));
            }
            catch (Exception e) { MagiaLog.Site("RuneSounds.Init#1", e); }

            // diagnostics: log the game clips whose names match magic-related keywords
            if (clips != null)
            {
                try
                {
                    var keywords = new[] { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime", "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                    // At most 80 matching names, sorted alphabetically; the list only feeds the
                    // log line.
                    var found = clips.Keys.Where(n => keywords.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(n => n).Take(80).ToList();
                    RuneOfHealingPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + found.Count + "): " + string.Join(", ", found));
                }
                catch (Exception e) { MagiaLog.Site("RuneSounds.Init#2", e); }
            }

            // Candidate names are tried in order with case-insensitive matching, and the first hit
            // wins because of the break. ChargeLoop and Ambient have no candidates, so they are
            // always generated.
            if (RuneOfHealingPlugin.UseGameSounds.Value)
                foreach (var kv in s_candidates)
                    foreach (var name in kv.Value)
                    {
                        // FirstOrDefault on a dictionary yields a default pair whose Value is null
                        // when nothing matches; a null clips map gives null through ?. as well,
                        // and the as-cast then yields null.
                        var c = ((clips?.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value)) as AudioClip;
                        if (c == null) continue;
                        s_clips[kv.Key] = c;
                        s_source[kv.Key] = "gra: " + c.name;
                        break;
                    }

            // everything still missing is synthesized
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
            {
                // After this loop every Kind has a clip, whether from the game or generated.
                if (!s_clips.ContainsKey(k)) { s_clips[k] = Synthesize(k); s_source[k] = "syntezowany"; }
                RuneOfHealingPlugin.Log.LogInfo($"Dźwięk {k}: {s_source[k]}");
            }
        }

        public static AudioClip Get(Kind k)
        {
            Init();
            // A clip generated here before Init has succeeded is overwritten in Init when a
            // matching game clip is found.
            if (s_clips.TryGetValue(k, out var c) && c != null) return c;
            s_source[k] = "syntezowany";
            return s_clips[k] = Synthesize(k);
        }

        /// <summary>
        /// One shared AudioSource configuration. Linear rolloff (full until minDist,
        /// silent at maxDist). Doppler off so a moving caster doesn't pitch the sound.
        /// </summary>
        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            // Adds a new AudioSource to the host on each call; sources are not pooled.
            var s = host.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.outputAudioMixerGroup = Mixer;
            // A blend of 1 is fully 3D and uses the distance settings; 0 is plain 2D.
            s.spatialBlend = spatial ? 1f : 0f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = minDist;
            s.maxDistance = maxDist;
            s.dopplerLevel = 0f;
            s.reverbZoneMix = 1f;
            return s;
        }

        /// <summary>Own 3D source so distance attenuation applies.</summary>
        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            // Config volume times the per-call volume, e.g. 0.5 × 0.6 = 0.3. The 0.001 threshold
            // also covers sounds turned off, where Volume is 0.
            float vol = Volume * volume;
            if (vol <= 0.001f) return;
            var clip = Get(kind);
            if (clip == null) return;
            // Each sound gets its own short-lived host at the given position.
            var host = new GameObject("RoH_sfx_" + kind) { transform = { position = pos } };
            var src = CreateSource(host, spatial: true, minDist: 1.5f, maxDist: maxDist);
            src.clip = clip;
            src.volume = vol;
            src.pitch = pitch;
            src.Play();
            // Lifetime follows playback speed: a 1.8 s clip at pitch 2 lasts 0.9 s, so the host is
            // destroyed after 1.1 s. Max(0.1) keeps a zero or negative pitch from dividing by
            // zero.
            UnityEngine.Object.Destroy(host, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        // ---------------- synthesis ----------------

        private static AudioClip Synthesize(Kind k)
        {
            switch (k)
            {
                // Each loop is a four-tone chord with decreasing weights, one frequency per
                // weight, in index order.
                case Kind.ChargeLoop: return Loop("RoH_charge", 2.5f, new[] { 147f, 220f, 294f, 370f }, new[] { 1.0f, 0.45f, 0.22f, 0.08f }, tremHz: 1.4f, tremDepth: 0.14f, amp: 0.14f);
                case Kind.Ambient: return Loop("RoH_ambient", 5.0f, new[] { 98f,  147f, 196f, 247f }, new[] { 1.0f, 0.5f,  0.22f, 0.08f }, tremHz: 0.35f, tremDepth: 0.28f, amp: 0.12f);
                case Kind.Cast: return Chime();
                case Kind.Sparkle: return Sparkle();
                // Break and any other value fall through to the glass-break generator.
                default: return Break();
            }
        }

        /// <summary>Chord with a slow breathing tremolo.</summary>
        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            // Buffer length in samples, e.g. 2.5 s × 44100 = 110250.
            int n = Mathf.RoundToInt(seconds * Rate);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // Sum of sine waves, each scaled by the weight at the same index; f and a must be
                // the same length.
                for (int k = 0; k < f.Length; k++) s += a[k] * Mathf.Sin(2f * Mathf.PI * f[k] * t);
                // Tremolo gain swings between 1 and 1 − tremDepth, tremHz times per second; a
                // depth of 0.14 dips to 0.86.
                s *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t));
                d[i] = s;
            }
            // The raw sum's peak depends on the chord, so it is rescaled to the fixed peak amp.
            Normalize(d, amp);
            return Make(name, d);
        }

        /// <summary>Crystal bell tone: five decaying partials plus a second, slower
        /// strike at the base frequency after 90 ms.</summary>
        private static AudioClip Chime()
        {
            // Integer math for 1.8 s, giving 79380 samples.
            int n = Rate * 18 / 10;
            var d = new float[n];
            float[] f = { 784f, 988f, 1175f, 1568f, 1976f };
            float[] g = { 1.0f, 0.5f, 0.28f, 0.14f, 0.07f };
            float[] tau = { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // A 6 ms fade-in avoids a click at the start; at 3 ms the gain is 0.5.
                float env = Mathf.Clamp01(t / 0.006f);
                // Each partial decays with its own time constant and falls to about 37% after tau
                // seconds, so the upper partials fade first.
                for (int k = 0; k < f.Length; k++) s += g[k] * Mathf.Exp(-t / tau[k]) * Mathf.Sin(2f * Mathf.PI * f[k] * t);
                // second strike at the base frequency
                if (t > 0.09f) { float u = (t - 0.09f); s += 0.45f * Mathf.Exp(-u / 0.5f) * Mathf.Sin(2f * Mathf.PI * 784f * u); }
                // The fade-in also covers the second strike, which starts long after the ramp has
                // reached 1.
                d[i] = s * env;
            }
            Normalize(d, 0.42f);
            return Make("RoH_cast", d);
        }

        /// <summary>Sparse sharp glints scattered over ~0.7 s.</summary>
        private static AudioClip Sparkle()
        {
            // 0.7 s at 44100 Hz is 30870 samples.
            int n = Rate * 7 / 10;
            var d = new float[n];
            // A fixed seed makes the sparkle come out identical every time it is generated.
            var rnd = new System.Random(1234);
            // Seven glints, each starting within the first 0.35 s at 2000–4400 Hz with amplitude
            // 0.6–1.0.
            for (int s = 0; s < 7; s++)
            {
                float t0 = (float)rnd.NextDouble() * 0.35f;
                float f = 2000f + (float)rnd.NextDouble() * 2400f;
                float amp = 0.6f + (float)rnd.NextDouble() * 0.4f;
                // Each glint runs to the end of the buffer with a 70 ms decay, so late glints may
                // be cut off while still audible.
                int start = (int)(t0 * Rate);
                for (int i = start; i < n; i++)
                {
                    float t = (i - start) / (float)Rate;
                    // A 2 ms attack ramp keeps each glint from clicking; overlapping glints add
                    // together before normalization.
                    d[i] += amp * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoH_sparkle", d);
        }

        /// <summary>Glass break: inharmonic bell partials + noise burst with fast decay.</summary>
        private static AudioClip Break()
        {
            int n = Rate * 8 / 10;
            var d = new float[n];
            // A fixed seed makes the result the same on every call. The tinkle values below depend
            // on the n draws taken first, so changing n changes them.
            var rnd = new System.Random(4321);
            float[] f = { 1830f, 2710f, 3970f, 5120f, 6230f };
            float[] tau = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // Partial weights fall as 1, 1/2, 1/3 and so on, and each partial starts at a
                // phase of k radians.
                for (int k = 0; k < f.Length; k++) s += (1f / (k + 1)) * Mathf.Exp(-t / tau[k]) * Mathf.Sin(2f * Mathf.PI * f[k] * t + k);
                float noise = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // Noise minus a one-pole low-pass of itself; lp is updated afterwards, so hp uses
                // the previous filter state.
                float hp = noise - lp; // high-passed crackle
                lp += (noise - lp) * 0.2f;
                // The noise burst decays with a 50 ms time constant, much faster than the tones.
                s += 0.8f * hp * Mathf.Exp(-t / 0.05f);
                d[i] = s * Mathf.Clamp01(t / 0.002f);
            }
            // a few secondary tinkles
            for (int b = 0; b < 4; b++)
            {
                // Four tinkles start between 0.1 s and 0.45 s at 3000–5500 Hz, each with a 40 ms
                // decay.
                float t0 = 0.1f + (float)rnd.NextDouble() * 0.35f;
                float fb = 3000f + (float)rnd.NextDouble() * 2500f;
                int start = (int)(t0 * Rate);
                for (int i = start; i < n; i++)
                {
                    float t = (i - start) / (float)Rate;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2f * Mathf.PI * fb * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoH_break", d);
        }

        /// <summary>Scales the samples so the loudest one reaches the given peak.</summary>
        private static void Normalize(float[] d, float peak)
        {
            // The small floor keeps the division finite when the buffer is silent; an all-zero
            // buffer stays zero.
            float mx = 0.0001f;
            foreach (float v in d) mx = Mathf.Max(mx, Mathf.Abs(v));
            // Gain factor, e.g. a target peak of 0.42 with a measured peak of 2.1 gives 0.2.
            float k = peak / mx;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        private static AudioClip Make(string name, float[] d)
        {
            // Mono, not streamed, at the shared rate, with one slot per sample.
            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            // SetData(float[], int) is looked up once and cached
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(float[]), typeof(int) }, null);
            // If the method lookup fails, s_setData is null and the clip is returned without data,
            // so it plays as silence.
            s_setData?.Invoke(clip, new object[] { d, 0 });
            return clip;
        }
        private static MethodInfo s_setData;

        /// <summary>
        /// Init iterates this enum to fill gaps, so a new kind also needs a case in Synthesize or
        /// it gets the glass-break sound.
        /// </summary>
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }
    }

    /// <summary>Shared visual constants and the item model of the healing rune.</summary>
    internal static class RuneVisual
    {
        internal static readonly Color SphereColor = new Color(0.32f, 0.62f, 0.95f, 0.55f);
        internal static readonly Color HaloColor = new Color(0.45f, 0.72f, 1f, 0.16f);
        internal static readonly Color GlyphColor = new Color(0.78f, 0.93f, 1f, 1f);
        internal static readonly Color RingColor = new Color(0.28f, 0.7f, 1f, 1f);
        internal static readonly Color LinkColor = new Color(0.4f, 0.74f, 0.98f, 0.85f);
        internal static readonly Color LinkGold = new Color(0.82f, 0.94f, 1f, 0.75f);

        /// <summary>
        /// The Empty variants are greyer, less saturated counterparts of the colours above.
        /// </summary>
        internal static readonly Color EmptyGlyphColor = new Color(0.48f, 0.56f, 0.64f, 1f);
        internal static readonly Color EmptyHaloColor = new Color(0.34f, 0.42f, 0.52f, 0.14f);
        internal static readonly Color EmptySphereColor = new Color(0.3f, 0.4f, 0.52f, 0.5f);
        internal static readonly Color EmptyRingColor = new Color(0.4f, 0.52f, 0.64f, 1f);
        internal static readonly Color EmptyLightColor = new Color(0.42f, 0.55f, 0.7f, 1f);

        // Berkano strokes in normalized glyph coordinates
        internal static readonly Vector2[] BerkStem = { new Vector2(0.34f, 0.1f), new Vector2(0.34f, 0.9f) };
        /// <summary>
        /// Each array is one segment from its first point to its second. UpA ends where UpB starts,
        /// and LoB ends at the stem's foot, so both bows close against the stem at x = 0.34.
        /// </summary>
        internal static readonly Vector2[] BerkUpA = { new Vector2(0.34f, 0.9f), new Vector2(0.72f, 0.72f) };
        internal static readonly Vector2[] BerkUpB = { new Vector2(0.72f, 0.72f), new Vector2(0.34f, 0.5f) };
        internal static readonly Vector2[] BerkLoA = { new Vector2(0.34f, 0.5f), new Vector2(0.72f, 0.3f) };
        internal static readonly Vector2[] BerkLoB = { new Vector2(0.72f, 0.3f), new Vector2(0.34f, 0.1f) };

        /// <summary>
        /// The glyph comes from the shared rune display code, keyed by the Berkano rune id.
        /// </summary>
        internal static Texture2D GlyphTexture() => MagiaRuneDisplay.GlyphTexture(MagiaRuneId.Berkano);

        public static RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        {
            // The glyph is drawn untinted (white) on the shared rune item model.
            return SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);
        }
    }

    internal sealed class SurfaceRing : MagiaSurfaceRing
    {
        /// <summary>
        /// Binds the shared surface ring to this plugin's log and name, with fixed colour and label
        /// arguments.
        /// </summary>
        public SurfaceRing(string name) : base("RuneOfHealing", RuneOfHealingPlugin.Log, name, MagiaSurfaceRing.WarmGold, "Healing", 2.5f, 0.28f, false) { }
    }

    /// <summary>Adds the rune's stats, placement cost and controls to the item tooltip.</summary>
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Searches static methods only, and takes the first GetTooltip that returns a
                // string and whose first two parameters are ItemData and int.
                var target = typeof(ItemDrop.ItemData)
                    .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "GetTooltip"
                        && m.ReturnType == typeof(string)
                        && m.GetParameters().Length >= 2
                        && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                        && m.GetParameters()[1].ParameterType == typeof(int));
                if (target == null)
                {
                    // Without a target no patch is applied, and rune tooltips keep only the game's
                    // own text.
                    RuneOfHealingPlugin.Log.LogWarning("Nie znaleziono ItemData.GetTooltip – opis bez statystyk.");
                    return;
                }
                // The postfix is found by name, so renaming Postfix needs the nameof here to
                // match.
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception e)
            {
                RuneOfHealingPlugin.Log.LogWarning("Patch opisu pominięty: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the call's arguments through __args, so the postfix works with whichever overload
        /// matched.
        /// </summary>
        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                var item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfHealingPlugin.IsRune(item)) return;
                // If the second argument is not an int, the item's own quality is used.
                int quality = __args[1] is int q ? q : item.m_quality;
                int level = RuneOfHealingPlugin.ClampLevel(quality);
                float rMin = RuneOfHealingPlugin.RadiusMinFor();
                float rMax = RuneOfHealingPlugin.RadiusMaxFor(level);
                float heal = RuneOfHealingPlugin.HealPerSecFor(level);
                // Cost factors 0 and 1 give the bounds of the displayed placement cost range.
                float costMin = RuneOfHealingPlugin.EitrCostFor(level, 0f);
                float costMax = RuneOfHealingPlugin.EitrCostFor(level, 1f);
                // Appended after a blank line; distances are shown with at most one decimal and
                // heal and cost as whole numbers.
                __result = __result
                    + "\n\n<color=#70C890>Berkano</color> — krąg leczenia"
                    + $" · {rMin:0.#}–{rMax:0.#} m · ~{heal:0} zdrowia na sekundę w kręgu"
                    + $"\nKoszt postawienia <color=#70C890>{costMin:0}–{costMax:0} eitr</color> (pula)"
                    + "\n<color=yellow>lewy przycisk myszy</color> ładuj i postaw · <color=yellow>E</color> dolej Eitr · <color=yellow>prawy przycisk myszy</color> złam";
            }
            catch (Exception e) { MagiaLog.Site("RuneOfHealing/TooltipPatch.Postfix#1", e); }
        }
    }
}
