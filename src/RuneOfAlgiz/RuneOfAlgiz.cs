/*
 * Plays, builds and shows what the Algiz rune needs in sound, item visuals and an on-screen summon
 * panel. RuneSounds waits until the game scene exists, then routes playback through the game's SFX
 * mixer group. For each sound kind it takes a matching game clip if allowed, or else a clip
 * synthesized in code, and caches it. PlayAt spawns a throwaway positioned AudioSource per sound.
 * RuneVisual hands glyph and item building to the shared rune library. SummonHud lazily builds an
 * overlay canvas with three labels, fades it in and out each frame, and rebuilds the type list
 * only when the selection, level or UI revision changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using TMPro;

namespace RuneOfAlgiz
{
    // =====================================================================================
    //  DŹWIĘKI – kolekcja gotowców z gry + własny synteza
    // =====================================================================================
    internal static class RuneSounds
    {
        /// <summary>
        /// Only Cast, Sparkle and Break have game clip candidates, so ChargeLoop and Ambient always
        /// end up as synthesized clips.
        /// </summary>
        public enum Kind { ChargeLoop, Cast, Ambient, Sparkle, Break }

        /// <summary>
        /// Holds one clip per kind once resolved; s_source keeps the matching "game: name" or
        /// synthesized label that Init writes to the log.
        /// </summary>
        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();
        /// <summary>
        /// Becomes true only after the scene exists, so calls made earlier leave Init free to try
        /// again later.
        /// </summary>
        private static bool s_init;
        private static AudioMixerGroup s_mixer;

        // nazwy gotowców sprzyjające runom (sprawdzane w kolejności)
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            { Kind.Cast,    new[] { "sfx_wraith_death", "sfx_ghost_death", "sfx_skeleton_death", "sfx_draugr_death",
                                    "sfx_eitr_support_start", "sfx_dverger_heal_start", "magic_heal" } },
            { Kind.Sparkle, new[] { "sfx_wishbone_ping", "sfx_perfectblock", "wishbone_ping", "sparkle", "sfx_sparkle" } },
            { Kind.Break,   new[] { "sfx_wraith_alerted", "sfx_ghost_alerted", "sfx_skeleton_hit", "sfx_crystal_destroyed", "glass_break" } },
        };

        /// <summary>
        /// Sample rate for every synthesized clip; it also turns seconds into sample counts, e.g.
        /// 2.5 s × 44100 = 110250 samples.
        /// </summary>
        private const int Rate = 44100;

        public static float Volume
        {
            // A disabled sound option forces 0, which makes PlayAt skip playback entirely;
            // otherwise the configured volume is clamped to 0–1.
            get { return RuneOfAlgizPlugin.SoundEnabled.Value ? Mathf.Clamp01(RuneOfAlgizPlugin.SoundVolume.Value) : 0f; }
        }

        public static AudioMixerGroup Mixer
        {
            get
            {
                // Before the scene is loaded Init does nothing, so this can return null and
                // sources then play without a mixer group.
                Init();
                return s_mixer;
            }
        }

        /// <summary>
        /// Returns the cached clip, or synthesizes one and caches it if none is stored or the
        /// stored clip was destroyed, which Unity's null check reports as null. A synthesized clip
        /// cached before Init ran can still be replaced by a game clip when Init later finds a
        /// candidate.
        /// </summary>
        public static AudioClip Get(Kind k)
        {
            Init();
            AudioClip c;
            if (s_clips.TryGetValue(k, out c) && c != null) return c;
            c = Synthesize(k);
            s_clips[k] = c;
            s_source[k] = "syntezowany";
            return c;
        }

        private static void Init()
        {
            if (s_init) return;
            // Leaving s_init false here makes every later Get or Mixer call retry until game
            // prefabs are available.
            if (ZNetScene.instance == null) return; // poczekaj aż gra wczyta prefaby
            s_init = true;

            // miksuj przez kanał SFX gry (dzięki temu głośność gracza w menu ma sens)
            try
            {
                var mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mixer != null)
                {
                    // Takes the first group whose name matches "SFX" so the player's in-game SFX
                    // volume applies; failing that, the ambient mixer is used.
                    var groups = mixer.FindMatchingGroups("SFX");
                    s_mixer = (groups != null && groups.Length > 0) ? groups[0] : null;
                }
                if (s_mixer == null && AudioMan.instance != null) s_mixer = AudioMan.instance.m_ambientMixer;
                RuneOfAlgizPlugin.Log.LogInfo("Dźwięki: grupa miksera = " + (s_mixer != null ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception e)
            {
                RuneOfAlgizPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + e.Message);
            }

            // inwentaryzacja gotowców gry – raport w LogOutput
            Dictionary<string, UnityEngine.Object> cache = null;
            try
            {
                // A failed lookup only logs through MagiaLog; cache stays null, which skips both
                // the report and the game-clip search and leaves all kinds synthesized.
                cache = PrefabManager.Cache.GetPrefabs(typeof(AudioClip));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RuneSounds.Init#1", ex);
            }
            if (cache != null)
            {
                try
                {
                    var keys = new[] { "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime", "spark", "ignite", "wishbone", "dverger", "ward", "portal", "bell" };
                    // The report lists at most 80 clip names, sorted, that contain any keyword
                    // ignoring case; it serves only as log output and does not pick clips.
                    var hits = cache.Keys.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                        .OrderBy(n => n).Take(80).ToList();
                    RuneOfAlgizPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + hits.Count + "): " + string.Join(", ", hits));
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("RuneSounds.Init#2", ex);
                }

                if (RuneOfAlgizPlugin.UseGameSounds.Value)
                {
                    // Candidates are tried in array order and the first name that resolves to an
                    // AudioClip wins, so earlier names take priority.
                    foreach (var kv in s_candidates)
                    {
                        foreach (var name in kv.Value)
                        {
                            // FirstOrDefault on a dictionary yields a default pair when nothing
                            // matches, whose null Value makes the "as" cast null and moves on to
                            // the next name.
                            var clip = cache.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                            if (clip == null) continue;
                            s_clips[kv.Key] = clip;
                            s_source[kv.Key] = "gra: " + clip.name;
                            break;
                        }
                    }
                }
            }

            // Fills every kind that is still missing with a synthesized clip, so after Init each
            // Kind has an entry in both dictionaries.
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
            {
                if (!s_clips.ContainsKey(k))
                {
                    s_clips[k] = Synthesize(k);
                    s_source[k] = "syntezowany";
                }
                RuneOfAlgizPlugin.Log.LogInfo(string.Format("Dźwięk {0}: {1}", k, s_source[k]));
            }
        }

        /// <summary>
        /// Spatial sources use full 3D blend with linear falloff from minDist to maxDist; Doppler
        /// is off so moving players do not bend the pitch.
        /// </summary>
        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            var src = host.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.outputAudioMixerGroup = Mixer;
            src.spatialBlend = spatial ? 1f : 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.reverbZoneMix = 1f;
            return src;
        }

        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            float v = Volume * volume;
            // The product of the global and per-call volume must exceed 0.001, e.g. 0.5 × 0.001 =
            // 0.0005 plays nothing.
            if (v <= 0.001f) return;
            var clip = Get(kind);
            if (clip == null) return;
            // A new object per sound lets several sounds overlap without sharing one source.
            var go = new GameObject("RoAlgiz_sfx_" + kind) { transform = { position = pos } };
            var src = CreateSource(go, true, 1.5f, maxDist);
            src.clip = clip;
            src.volume = v;
            src.pitch = pitch;
            src.Play();
            // Lifetime follows the pitched playback length plus a 0.2 s margin, e.g. a 1.8 s clip
            // at pitch 2 is destroyed after 0.9 + 0.2 = 1.1 s; the 0.1 floor keeps very low
            // pitches from dividing by almost zero.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        // =============================================================================
        //  SYNTEZA
        // =============================================================================
        private static AudioClip Synthesize(Kind k)
        {
            // The default branch covers Break, the only kind not listed.
            switch (k)
            {
                case Kind.ChargeLoop: return Loop("RoAlgiz_charge", 2.5f, new[] { 147f, 220f, 294f, 370f }, new[] { 1f, 0.45f, 0.22f, 0.08f }, 1.4f, 0.14f, 0.14f);
                case Kind.Ambient:    return Loop("RoAlgiz_ambient", 5f, new[] { 98f, 147f, 196f, 247f }, new[] { 1f, 0.5f, 0.22f, 0.08f }, 0.35f, 0.28f, 0.12f);
                case Kind.Cast:       return Chime();
                case Kind.Sparkle:    return Sparkle();
                default:              return Break();
            }
        }

        // pętla: bogaty ton z nałożonymi harmonicznymi + powolne drżenie
        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            // Arrays f and a are paired by index as frequency in hertz and amplitude; a must be at
            // least as long as f.
            int n = Mathf.RoundToInt(seconds * Rate);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                for (int j = 0; j < f.Length; j++) s += a[j] * Mathf.Sin(2f * Mathf.PI * f[j] * t);
                // Gain swings between 1 and 1 − tremDepth at tremHz, e.g. depth 0.14 gives a gain
                // from 0.86 to 1 at 1.4 Hz.
                float trem = 1f - tremDepth * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * tremHz * t));
                d[i] = s * trem;
            }
            // Scaling to amp sets the loudest sample to that value, so the mix of partials cannot
            // clip however many are summed.
            Normalize(d, amp);
            return Make(name, d);
        }

        // dzwonek: 5 dzwoniących tonów z krótkim skokiem i wybrzmieniem
        private static AudioClip Chime()
        {
            // 44100 × 18 / 10 = 79380 samples, i.e. 1.8 s; integer math keeps the count exact.
            int n = Rate * 18 / 10;
            var d = new float[n];
            float[] f = { 784f, 988f, 1175f, 1568f, 1976f };
            float[] a = { 1f, 0.5f, 0.28f, 0.14f, 0.07f };
            float[] dec = { 0.85f, 0.65f, 0.45f, 0.3f, 0.2f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // A 6 ms linear attack ramp (about 265 samples) softens the onset click; after
                // that att stays at 1.
                float att = Mathf.Clamp01(t / 0.006f);
                // Each partial decays exponentially with its own time constant, so the higher,
                // shorter partials fade first and leave the lowest tone ringing.
                for (int j = 0; j < f.Length; j++) s += a[j] * Mathf.Exp(-t / dec[j]) * Mathf.Sin(2f * Mathf.PI * f[j] * t);
                // drugie uderzenie tonu podstawowego po 0.09 s
                if (t > 0.09f)
                {
                    // The second strike restarts its own time at 0.09 s, so its sine and decay
                    // start fresh rather than mid-phase.
                    float tt = t - 0.09f;
                    s += 0.45f * Mathf.Exp(-tt / 0.5f) * Mathf.Sin(2f * Mathf.PI * 784f * tt);
                }
                d[i] = s * att;
            }
            Normalize(d, 0.42f);
            return Make("RoAlgiz_cast", d);
        }

        private static AudioClip Sparkle()
        {
            int n = Rate * 7 / 10;
            var d = new float[n];
            // A fixed seed makes the sparkle identical every time it is synthesized.
            var rnd = new System.Random(1234);
            for (int k = 0; k < 7; k++)
            {
                // Seven pings start within the first 0.35 s of the 0.7 s clip, each at 2000–4400
                // Hz with amplitude 0.6–1.0, and each adds onto the same buffer.
                float start = (float)rnd.NextDouble() * 0.35f;
                float f = 2000f + (float)rnd.NextDouble() * 2400f;
                float a = 0.6f + (float)rnd.NextDouble() * 0.4f;
                // Each ping runs to the end of the buffer with a 70 ms decay and a 2 ms attack
                // ramp, so overlapping pings simply add together.
                int i0 = (int)(start * Rate);
                for (int i = i0; i < n; i++)
                {
                    float t = (i - i0) / (float)Rate;
                    d[i] += a * Mathf.Exp(-t / 0.07f) * Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Clamp01(t / 0.002f);
                }
            }
            Normalize(d, 0.45f);
            return Make("RoAlgiz_sparkle", d);
        }

        private static AudioClip Break()
        {
            int n = Rate * 8 / 10;
            var d = new float[n];
            // Its own fixed seed keeps the break sound identical between runs, separate from the
            // sparkle sequence.
            var rnd = new System.Random(4321);
            float[] notes = { 1830f, 2710f, 3970f, 5120f, 6230f };
            float[] decs = { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float y = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // Partial j is weighted 1/(j+1) and phase-offset by j radians, so higher partials
                // are quieter and do not all start at zero.
                for (int j = 0; j < notes.Length; j++) s += (1f / (j + 1)) * Mathf.Exp(-t / decs[j]) * Mathf.Sin(2f * Mathf.PI * notes[j] * t + j);
                // trzask szklany = szum filtrowany górnoprzepustowo
                float raw = (float)(rnd.NextDouble() * 2 - 1);
                // y is a one-pole low-pass of the noise with coefficient 0.2; subtracting it from
                // the raw sample leaves the high-frequency part.
                float hp = raw - y;
                y += (raw - y) * 0.2f;
                // The noise burst fades with a 50 ms time constant, so it dominates only the very
                // start while the tonal partials ring on.
                s += 0.8f * hp * Mathf.Exp(-t / 0.05f);
                d[i] = s * Mathf.Clamp01(t / 0.002f);
            }
            // kilka spóźnionych odłamków
            for (int k = 0; k < 4; k++)
            {
                // Four extra shards start between 0.1 and 0.45 s at 3000–5500 Hz; they draw from
                // the same generator after the noise loop, so their values depend on that loop's
                // length.
                float start = 0.1f + (float)rnd.NextDouble() * 0.35f;
                float f = 3000f + (float)rnd.NextDouble() * 2500f;
                int i0 = (int)(start * Rate);
                for (int i = i0; i < n; i++)
                {
                    float t = (i - i0) / (float)Rate;
                    d[i] += 0.25f * Mathf.Exp(-t / 0.04f) * Mathf.Sin(2f * Mathf.PI * f * t);
                }
            }
            Normalize(d, 0.55f);
            return Make("RoAlgiz_break", d);
        }

        private static void Normalize(float[] d, float peak)
        {
            // Starting the maximum at 0.0001 keeps an all-silent buffer from dividing by zero; it
            // stays silent after scaling.
            float m = 0.0001f;
            for (int i = 0; i < d.Length; i++) m = Mathf.Max(m, Mathf.Abs(d[i]));
            // Every sample is scaled by peak / max, e.g. peak 0.42 with a loudest sample of 0.84
            // halves the whole buffer.
            float s = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= s;
        }

        /// <summary>
        /// SetData(float[], int) is looked up by reflection once and cached, then reused for every
        /// later clip.
        /// </summary>
        private static System.Reflection.MethodInfo s_setData;
        private static AudioClip Make(string name, float[] d)
        {
            // Mono, non-streamed clip whose length equals the sample count at the shared rate.
            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new[] { typeof(float[]), typeof(int) }, null);
            // Writes the samples from offset 0; if the method was not found the call is skipped
            // and the clip is returned with no data written.
            s_setData?.Invoke(clip, new object[] { d, 0 });
            return clip;
        }
    }


    // =====================================================================================
    //  WIZJA RUNY – ten sam przedmiot runy co w ekwipunku.
    // =====================================================================================
    internal static class RuneVisual
    {
        internal static Texture2D GlyphTexture()
        {
            // The glyph texture comes from the shared rune display for the Algiz id, so it matches
            // the inventory item.
            return MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Algiz);
        }

        /// <summary>
        /// Each array holds two end points with coordinates in the 0–1 range.
        /// </summary>
        internal static readonly Vector2[] AlgStem = { new Vector2(0.50f, 0.08f), new Vector2(0.50f, 0.88f) };
        internal static readonly Vector2[] AlgLeft = { new Vector2(0.50f, 0.58f), new Vector2(0.20f, 0.90f) };
        internal static readonly Vector2[] AlgRight = { new Vector2(0.50f, 0.58f), new Vector2(0.80f, 0.90f) };


        // ---- kolory ----
        internal static readonly Color SphereColor = new Color(0.92f, 0.90f, 0.84f, 0.55f);
        /// <summary>
        /// Low alpha values (0.14 here, 0.55 for the sphere) make these colours translucent when
        /// drawn.
        /// </summary>
        internal static readonly Color HaloColor = new Color(0.45f, 0.22f, 0.55f, 0.14f);
        internal static readonly Color GlyphColor = new Color(0.45f, 0.92f, 0.55f, 1f);

        // ---- przedmiot w ekwipunku / w dłoni (bilon runy) ----
        public static RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        {
            // White tint leaves the shared glyph texture's own colours unchanged.
            return SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);
        }
    }

    // =====================================================================================
    //  HUD
    // =====================================================================================
    internal class SummonHud
    {
        /// <summary>
        /// Null until Ensure succeeds; every public method checks it first, so calls before the
        /// font is ready do nothing.
        /// </summary>
        private GameObject _root;
        private TextMeshProUGUI _selectedText;
        private TextMeshProUGUI _wheelText;
        private TextMeshProUGUI _reserveText;
        private CanvasGroup _cg;
        private bool _fontSet;
        private float _alpha;
        /// <summary>
        /// -1 is not a valid kind, which forces the first Show to rebuild both texts.
        /// </summary>
        private SummonKind _lastKind = (SummonKind)(-1);
        private int _lastLevel = -1;
        /// <summary>
        /// Compared with MagiaUiRevision.Value so a change elsewhere in the UI forces a rebuild
        /// even when kind and level are unchanged.
        /// </summary>
        private int _revision = -1;

        private static string ReserveLabel(float reserve)
        {
            // With energy summons on, the label shows a per-second load from RateFor(reserve);
            // otherwise it shows the reserve as a whole number with a minus sign.
            return MagiaEnergySummons.On
                ? string.Format("obciążenie {0:0.##} Y/s", MagiaEnergySummons.RateFor(reserve))
                : string.Format("rezerwa −{0:0}", reserve);
        }

        /// <summary>
        /// Call every frame while the summon panel should be visible; it keeps raising alpha and
        /// refreshes the reserve strip on each call.
        /// </summary>
        public void Show(SummonKind kind, float reserve, int level)
        {
            Ensure();
            if (_root == null) return;
            _root.SetActive(true);
            // Rebuilding the wheel list is needed only when the kind, level or UI revision
            // changes; otherwise just the headline is redrawn, since the reserve or cast text can
            // change from frame to frame.
            if (kind != _lastKind || level != _lastLevel || _revision != MagiaUiRevision.Value)
            {
                _revision = MagiaUiRevision.Value;
                _lastKind = kind;
                _lastLevel = level;
                RebuildTexts(kind, reserve, level);
            }
            else
            {
                _selectedText.text = "<color=#C9A227>◆</color>  <b>" + SummonTypes.DisplayName(kind) + "</b>  <color=#B8FF7A>" + (MagiaCastFlow.AlgizOn ? SummonTypes.CastText(kind, level) : ReserveLabel(reserve)) + "</color>";
            }
            RefreshReserveStrip();

            // Alpha rises at 6 per second of unscaled time, so it still fades while the game is
            // paused and reaches full in about 0.17 s.
            _alpha = Mathf.MoveTowards(_alpha, 1f, Time.unscaledDeltaTime * 6f);
            _cg.alpha = _alpha;
            ApplyFont();
        }


        /// <summary>
        /// Shows only the reserve strip, with the headline and wheel blanked; with no local player
        /// or no familiars it fades out instead.
        /// </summary>
        public void ShowReserveOnly()
        {
            Ensure();
            if (_root == null) return;
            var p = Player.m_localPlayer;
            if (p == null) { Hide(); return; }
            if (AlgizFamiliar.CountFor(p.GetPlayerID()) <= 0) { Hide(); return; }
            _root.SetActive(true);
            _selectedText.text = "";
            _wheelText.text = "";
            RefreshReserveStrip();
            _alpha = Mathf.MoveTowards(_alpha, 1f, Time.unscaledDeltaTime * 6f);
            _cg.alpha = _alpha;
            ApplyFont();
        }

        /// <summary>
        /// Fades at 8 per second and deactivates the root once alpha drops to 0.01 or below, so
        /// hiding takes about 0.125 s from full.
        /// </summary>
        public void Hide()
        {
            if (_root == null) return;
            _alpha = Mathf.MoveTowards(_alpha, 0f, Time.unscaledDeltaTime * 8f);
            if (_cg != null) _cg.alpha = _alpha;
            if (_alpha <= 0.01f && _root.activeSelf) _root.SetActive(false);
        }

        /// <summary>
        /// After this the HUD can be rebuilt by a later Show, because Ensure sees a null root.
        /// </summary>
        internal void Destroy()
        {
            HideImmediate();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        public void HideImmediate()
        {
            _alpha = 0f;
            if (_cg != null) _cg.alpha = 0f;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        /// <summary>
        /// Refreshes only the reserve strip and only while the root is active.
        /// </summary>
        public void Tick()
        {
            if (_root == null || !_root.activeSelf) return;
            RefreshReserveStrip();
        }

        private void RefreshReserveStrip()
        {
            if (_reserveText == null) return;
            var p = Player.m_localPlayer;
            if (p == null) { _reserveText.text = ""; return; }
            long id = p.GetPlayerID();
            float reserved = AlgizFamiliar.ReservedFor(id);
            int count = AlgizFamiliar.CountFor(id);
            // In the Y label mode the strip shows the flow burden line instead of occupied Eitr,
            // even when that line is empty.
            if (MagiaEnergyLabels.SummonsY)
            {
                _reserveText.text = SummonsBurdenLine(count);
                return;
            }

            // Nothing is shown when there are no familiars or nothing is reserved.
            if (count <= 0 || reserved <= 0f)
            {
                _reserveText.text = "";
                return;
            }

            // The maximum adds the reserve back onto current max Eitr, e.g. 40 reserved with a max
            // of 60 shows "40 / at most 100".
            float cap = p.GetMaxEitr() + reserved;
            _reserveText.text = string.Format(
                "<color=#C9A227>Eitr zajęte:</color> <b>{0:0}</b> / najwyżej {1:0} <color=#888888>({2} przywołań)</color>",
                reserved, cap, count);
        }

        private static string SummonsBurdenLine(int count)
        {
            float yps = MagiaRuniczna.MagiaEnergyLabels.SummonsYps;
            // Returns an empty line for no familiars or a rate at or below 0.001 per second, so a
            // tiny rate does not show as a zero burden.
            if (count <= 0 || yps <= 0.001f)
                return "";
            return "<color=#C9A227>Obciążenie</color> <b>"
                + MagiaRuniczna.MagiaYLabelRules.Yps(yps)
                + "</b> <color=#888888>(" + count + " przywołań, stale z przepływu)</color>";
        }

        /// <summary>
        /// Writes the headline and one line per SummonKind in enum order, styled grey and marked
        /// unavailable when locked, highlighted with an arrow when selected, and plain otherwise.
        /// </summary>
        private void RebuildTexts(SummonKind selected, float reserve, int level)
        {
            _selectedText.text = "<color=#C9A227>◆</color>  <b>" + SummonTypes.DisplayName(selected) + "</b>  <color=#B8FF7A>" + (MagiaCastFlow.AlgizOn ? SummonTypes.CastText(selected, level) : ReserveLabel(reserve)) + "</color>";

            var sb = new System.Text.StringBuilder();
            foreach (SummonKind kind in Enum.GetValues(typeof(SummonKind)))
            {
                bool on = SummonTypes.Unlocked(kind, level);
                float rv = SummonTypes.Reserve(kind);
                string name = SummonTypes.DisplayName(kind);
                bool isSel = kind == selected;
                if (!on)
                    sb.AppendLine("<color=#666666> " + name + " " + SummonTypes.CostText(kind, level) + " <i>niedostępne</i></color>");
                else if (isSel)
                    sb.AppendLine("<color=#FFE08A><b>▶ " + name + "</b> " + SummonTypes.CostText(kind, level) + "</color>");
                else
                    sb.AppendLine("<color=#D8CCB4> " + name + " " + SummonTypes.CostText(kind, level) + "</color>");
            }
            // The last hint is added without a newline, so the text ends on the hint line.
            sb.Append("<color=#777777><size=70%>kółko myszy – wybór typu</size></color>");
            _wheelText.text = sb.ToString().TrimEnd();
        }

        private void ApplyFont()
        {
            if (_fontSet || _selectedText == null) return;
            MagiaTmpFont.Apply(_selectedText, _wheelText, _reserveText);
            // The flag is set only once a font has actually been assigned, so Apply is retried on
            // later calls until it succeeds.
            if (_selectedText.font != null) _fontSet = true;
        }

        private void Ensure()
        {
            if (_root != null) return;
            // Returning with _root still null lets the next frame's Show or ShowReserveOnly retry
            // the build.
            if (!MagiaTmpFont.Ready) return; // czcionka TextMesha jeszcze nie gotowa – spróbuj za klatkę
            _root = new GameObject("DanceMacabre_SummonHud");
            // Kept across scene loads; only Destroy removes it.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 55;
            // Registers the canvas with the shared HUD gate, which governs when overlays are
            // shown.
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Matching fully on height scales the panel with screen height against a 1080-pixel
            // reference.
            scaler.matchWidthOrHeight = 1f;

            var go = new GameObject("Group", typeof(RectTransform));
            go.transform.SetParent(_root.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(460, 220);
            // Sits 185 reference pixels below screen centre in a 460×220 box.
            rt.anchoredPosition = new Vector2(0f, -185f);

            _cg = go.AddComponent<CanvasGroup>();
            // The panel ignores raycasts, so it does not take mouse clicks away from the game.
            _cg.blocksRaycasts = false;
            _cg.interactable = false;

            _selectedText = MakeLabel(go.transform, "Selected", new Vector2(0f, 70f), new Vector2(440, 32), 18);
            _wheelText = MakeLabel(go.transform, "Wheel", new Vector2(0f, -10f), new Vector2(440, 130), 14);
            _reserveText = MakeLabel(go.transform, "Reserve", new Vector2(0f, -105f), new Vector2(440, 28), 11);
            // If any label fails to build, the whole root is discarded and the fields cleared so
            // the next call starts again from scratch.
            if (_selectedText == null || _wheelText == null || _reserveText == null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null; _selectedText = _wheelText = _reserveText = null;
                return;
            }
            _wheelText.alignment = TextAlignmentOptions.Top;
            // Built inactive; the first Show or ShowReserveOnly turns it on.
            _root.SetActive(false);
        }

        private static TextMeshProUGUI MakeLabel(Transform parent, string name, Vector2 pos, Vector2 size, float fontSize)
        {
            // Every label is centred; the wheel label's alignment is changed to top after
            // creation.
            return MagiaTmpFont.CreateLabel(
                parent, name, pos, size, fontSize,
                TextAlignmentOptions.Center);
        }
    }

    internal static class SummonLoadout
    {
        public static void Force(Humanoid h, SummonKind kind) { }
    }
}
