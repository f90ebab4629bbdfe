/*
 * Supplies a light rune's sound and orb visuals. RuneSounds resolves one AudioClip per Kind, using
 * a named game clip for Cast, Sparkle and Break when one exists and otherwise synthesizing a mono
 * 44.1 kHz clip. It plays clips through temporary spatial sources routed to the game's SFX mixer
 * group. RuneVisual builds an orb from a halo sphere, an inner sphere and a glyph quad that share
 * static materials and a cached mesh, then hands those renderers to a RuneOrb component. RuneOrb
 * turns the glyph and pulses it, and SetFade tints the per-orb material copies that MakeUnique
 * stores. Sowilo627Rules holds pure helpers for a duration and for choosing how a charge is
 * released from input flags.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
namespace RuneOfLight {
    internal static class RuneSounds
    {
        public enum Kind
        {
            ChargeLoop,
            Cast,
            Ambient,
            Sparkle,
            Break
        }

        /// <summary>
        /// Set at the start of the first Init that finds a scene, before any lookup, so a failing
        /// mixer or prefab lookup is not retried on later calls.
        /// </summary>
        private static bool s_init;

        private static AudioMixerGroup s_mixer;

        private static readonly Dictionary<Kind, AudioClip> s_clips = new Dictionary<Kind, AudioClip>();

        /// <summary>
        /// Origin of each clip, set in step with s_clips and read only by the log lines in Init.
        /// </summary>
        private static readonly Dictionary<Kind, string> s_source = new Dictionary<Kind, string>();

        /// <summary>
        /// Game clip names are tried in order for each kind, and the first case-insensitive exact
        /// match wins. ChargeLoop and Ambient have no entry, so they are always synthesized.
        /// </summary>
        private static readonly Dictionary<Kind, string[]> s_candidates = new Dictionary<Kind, string[]>
        {
            {
                Kind.Cast,
                new string[7] { "sfx_torch_start", "sfx_FireAddFuel", "sfx_eitr_support_start", "sfx_dverger_heal_start", "staff_heal_start", "sfx_StaffHeal_start", "magic_heal" }
            },
            {
                Kind.Sparkle,
                new string[6] { "sfx_wishbone_ping", "sfx_FireAddFuel", "wishbone_ping", "sparkle", "sfx_sparkle", "magic_sparkle" }
            },
            {
                Kind.Break,
                new string[6] { "sfx_torch_end", "sfx_fire_out", "sfx_crystal_destroyed", "crystal_break", "glass_break", "sfx_glass_break" }
            }
        };

        private const int Rate = 44100;

        private static System.Reflection.MethodInfo s_setData;

        /// <summary>
        /// Global scale for PlayAt: zero when sounds are switched off, otherwise the configured
        /// value clamped to 0..1, so a setting of 1.7 plays at 1.
        /// </summary>
        public static float Volume
        {
            get
            {
                if (!RuneOfLightPlugin.SoundEnabled.Value)
                {
                    return 0f;
                }

                return Mathf.Clamp01(RuneOfLightPlugin.SoundVolume.Value);
            }
        }

        /// <summary>
        /// Runs Init first. The result is null until a ZNetScene exists, or when neither the SFX
        /// group nor the ambient mixer was found.
        /// </summary>
        public static AudioMixerGroup Mixer
        {
            get
            {
                Init();
                return s_mixer;
            }
        }

        /// <summary>
        /// A missing or destroyed cache entry is synthesized and stored. Before a scene exists Init
        /// does nothing, so early calls synthesize. Once Init later runs, a game clip found for
        /// Cast, Sparkle or Break overwrites that entry.
        /// </summary>
        public static AudioClip Get(Kind k)
        {
            Init();
            if (s_clips.TryGetValue(k, out var value) && value != null)
            {
                return value;
            }

            value = Synthesize(k);
            s_clips[k] = value;
            s_source[k] = "syntezowany";
            return value;
        }

        private static void Init()
        {
            // The mixer and the prefab cache are read below, so this waits for ZNetScene. Until
            // then each call returns without marking init done.
            if (s_init || ZNetScene.instance == null)
            {
                return;
            }

            s_init = true;
            try
            {
                AudioMixer val = ((AudioMan.instance != null) ? AudioMan.instance.m_masterMixer : null);
                if (val != null)
                {
                    // Takes the first group matching SFX. If the master mixer gives none, the
                    // ambient mixer below is used instead.
                    AudioMixerGroup[] array = val.FindMatchingGroups("SFX");
                    s_mixer = ((array != null && array.Length != 0) ? array[0] : null);
                }

                if (s_mixer == null && AudioMan.instance != null)
                {
                    s_mixer = AudioMan.instance.m_ambientMixer;
                }

                RuneOfLightPlugin.Log.LogInfo("Dźwięki: grupa miksera = " + ((s_mixer != null) ? s_mixer.name : "brak (głośność gry nie zadziała)"));
            }
            catch (Exception ex)
            {
                RuneOfLightPlugin.Log.LogWarning("Dźwięki: nie znaleziono miksera: " + ex.Message);
            }

            // Clip prefabs keyed by name. This stays null if the cache lookup throws, which skips
            // both the diagnostic listing and the game-clip lookup.
            Dictionary<string, UnityEngine.Object> val2 = null;
            try
            {
                val2 = PrefabManager.Cache.GetPrefabs(typeof(AudioClip));
            }
            catch (Exception ex2)
            {
                MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#1", ex2);
            }

            if (val2 != null)
            {
                try
                {
                    string[] keys = new string[15]
                    {
                        "heal", "staff", "eitr", "magic", "rune", "crystal", "glass", "chime", "spark", "ignite",
                        "wishbone", "dverger", "ward", "portal", "bell"
                    };

                    // Diagnostic only: logs up to 80 sorted clip names that contain any keyword.
                    // It does not affect which clip is chosen.
                    List<string> value = (from n in val2.Keys
                        where keys.Any((string k) => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                        orderby n
                        select n).Take(80).ToList();

                    RuneOfLightPlugin.Log.LogInfo("Dźwięki z gry pasujące do słów kluczowych (" + value.Count + "): " + string.Join(", ", value));
                }
                catch (Exception ex3)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneSounds.Init#2", ex3);
                }

                if (RuneOfLightPlugin.UseGameSounds.Value)
                {
                    foreach (KeyValuePair<Kind, string[]> s_candidate in s_candidates)
                    {
                        string[] value2 = s_candidate.Value;
                        foreach (string name in value2)
                        {
                            // When nothing matches, FirstOrDefault yields a default pair whose
                            // Value is null. The as-cast then gives null, and the next candidate
                            // is tried.
                            AudioClip val3 = val2.FirstOrDefault((KeyValuePair<string, UnityEngine.Object> c) => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)).Value as AudioClip;
                            if (!(val3 == null))
                            {
                                s_clips[s_candidate.Key] = val3;
                                s_source[s_candidate.Key] = "gra: " + val3.name;
                                break;
                            }
                        }
                    }
                }
            }

            // Fills each kind still lacking a clip with a synthesized one, so after Init every
            // Kind has an entry and s_source has a value to log.
            foreach (Kind value3 in Enum.GetValues(typeof(Kind)))
            {
                if (!s_clips.ContainsKey(value3))
                {
                    s_clips[value3] = Synthesize(value3);
                    s_source[value3] = "syntezowany";
                }

                RuneOfLightPlugin.Log.LogInfo(string.Format("Dźwięk {0}: {1}", value3, s_source[value3]));
            }
        }

        /// <summary>
        /// Adds a source to host that does not play on its own and routes through Mixer. With
        /// spatial set it is fully 3D with linear falloff between minDist and maxDist. Doppler is
        /// off, so a moving host does not shift the pitch.
        /// </summary>
        public static AudioSource CreateSource(GameObject host, bool spatial, float minDist, float maxDist)
        {
            AudioSource val = host.AddComponent<AudioSource>();
            val.playOnAwake = false;
            val.outputAudioMixerGroup = Mixer;
            val.spatialBlend = (spatial ? 1f : 0f);
            val.rolloffMode = AudioRolloffMode.Linear;
            val.minDistance = minDist;
            val.maxDistance = maxDist;
            val.dopplerLevel = 0f;
            val.reverbZoneMix = 1f;
            return val;
        }

        public static void PlayAt(Kind kind, Vector3 pos, float volume, float maxDist = 25f, float pitch = 1f)
        {
            // Per-call volume is multiplied by the global Volume. At or below 0.001, for example
            // 0.5 × 0 when sounds are off, nothing is created.
            float num = Volume * volume;
            if (num <= 0.001f)
            {
                return;
            }

            AudioClip val = Get(kind);
            if (val == null)
            {
                return;
            }

            // Each call gets its own throwaway GameObject, so overlapping plays do not cut each
            // other off.
            GameObject val2 = new GameObject("RoL_sfx_" + kind);
            val2.transform.position = pos;
            AudioSource val3 = CreateSource(val2, spatial: true, 1.5f, maxDist);
            val3.clip = val;
            val3.volume = num;
            val3.pitch = pitch;
            val3.Play();
            // Lifetime is the clip length divided by pitch, with pitch floored at 0.1, plus 0.2 s
            // of slack. A 1.8 s clip at pitch 2 is destroyed after 1.1 s.
            UnityEngine.Object.Destroy(val2, val.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        private static AudioClip Synthesize(Kind k)
        {
            // Any kind not listed above, Break included, falls to the default arm.
            return k switch
            {
                Kind.ChargeLoop => Loop("RoL_charge", 2f, new float[4] { 196f, 294f, 392f, 588f }, new float[4] { 1f, 0.5f, 0.25f, 0.08f }, 2f, 0.16f, 0.22f),
                Kind.Ambient => Loop("RoL_ambient", 4f, new float[4] { 110f, 165f, 220f, 330f }, new float[4] { 1f, 0.55f, 0.25f, 0.1f }, 0.5f, 0.3f, 0.32f),
                Kind.Cast => Chime(),
                Kind.Sparkle => Sparkle(),
                _ => Break(),
            };
        }

        /// <summary>
        /// Sums sine partials f with amplitudes a at 44100 Hz, applies tremolo, then normalizes to
        /// amp. With the arguments used in Synthesize, each partial and the tremolo complete whole
        /// cycles (196 Hz over 2 s is 392 cycles), so the clip ends where it starts and loops
        /// without a jump.
        /// </summary>
        private static AudioClip Loop(string name, float seconds, float[] f, float[] a, float tremHz, float tremDepth, float amp)
        {
            int num = Mathf.RoundToInt(seconds * 44100f);
            float[] array = new float[num];
            for (int i = 0; i < num; i++)
            {
                float num2 = (float)i / 44100f;
                float num3 = 0f;
                for (int j = 0; j < f.Length; j++)
                {
                    num3 += a[j] * Mathf.Sin(Mathf.PI * 2f * f[j] * num2);
                }

                // Tremolo gain swings between 1 and 1 − tremDepth. For ChargeLoop (depth 0.16, 2
                // Hz) the level dips to 0.84 four times per 2 s clip.
                num3 *= 1f - tremDepth * 0.5f * (1f + Mathf.Sin(Mathf.PI * 2f * tremHz * num2));
                array[i] = num3;
            }

            Normalize(array, amp);
            return Make(name, array);
        }

        private static AudioClip Chime()
        {
            // 79380 samples is 1.8 s at 44100 Hz.
            int num = 79380;
            float[] array = new float[num];
            float[] array2 = new float[5] { 1046.5f, 1568f, 2093f, 2637f, 3136f };
            float[] array3 = new float[5] { 1f, 0.55f, 0.32f, 0.16f, 0.08f };
            // Decay time constants in seconds for each partial. Higher partials fade faster,
            // leaving the lowest one ringing longest.
            float[] array4 = new float[5] { 0.6f, 0.45f, 0.32f, 0.22f, 0.15f };
            for (int i = 0; i < num; i++)
            {
                float num2 = (float)i / 44100f;
                float num3 = 0f;
                // A 6 ms linear fade-in keeps the first samples from starting at full level.
                float num4 = Mathf.Clamp01(num2 / 0.006f);
                for (int j = 0; j < array2.Length; j++)
                {
                    num3 += array3[j] * Mathf.Exp((0f - num2) / array4[j]) * Mathf.Sin(Mathf.PI * 2f * array2[j] * num2);
                }

                // A second, lower tone enters 0.09 s in. Its time is measured from its own start,
                // so it begins at phase zero and decays over 0.5 s.
                if (num2 > 0.09f)
                {
                    float num5 = num2 - 0.09f;
                    num3 += 0.45f * Mathf.Exp((0f - num5) / 0.5f) * Mathf.Sin(Mathf.PI * 2f * 783.99f * num5);
                }

                array[i] = num3 * num4;
            }

            Normalize(array, 0.6f);
            return Make("RoL_cast", array);
        }

        private static AudioClip Sparkle()
        {
            // 30870 samples is 0.7 s. The fixed seed makes the seven pings land identically every
            // time the clip is built.
            int num = 30870;
            float[] array = new float[num];
            System.Random random = new System.Random(1234);
            for (int i = 0; i < 7; i++)
            {
                // Each ping starts within the first 0.35 s at 2000–4400 Hz with amplitude 0.6–1.0,
                // ramps in over 2 ms and decays over 70 ms. Pings are summed into the buffer, so
                // overlaps can exceed 1 before Normalize.
                float num2 = (float)random.NextDouble() * 0.35f;
                float num3 = 2000f + (float)random.NextDouble() * 2400f;
                float num4 = 0.6f + (float)random.NextDouble() * 0.4f;
                int num5 = (int)(num2 * 44100f);
                for (int j = num5; j < num; j++)
                {
                    float num6 = (float)(j - num5) / 44100f;
                    array[j] += num4 * Mathf.Exp((0f - num6) / 0.07f) * Mathf.Sin(Mathf.PI * 2f * num3 * num6) * Mathf.Clamp01(num6 / 0.002f);
                }
            }

            Normalize(array, 0.45f);
            return Make("RoL_sparkle", array);
        }

        private static AudioClip Break()
        {
            // 35280 samples is 0.8 s, and seed 4321 keeps the noise and shard timing identical
            // between builds. Shards draw from the same generator after all per-sample noise
            // draws, so changing the length changes the shard values.
            int num = 35280;
            float[] array = new float[num];
            System.Random random = new System.Random(4321);
            float[] array2 = new float[5] { 1830f, 2710f, 3970f, 5120f, 6230f };
            float[] array3 = new float[5] { 0.25f, 0.18f, 0.13f, 0.09f, 0.06f };
            float num2 = 0f;
            for (int i = 0; i < num; i++)
            {
                float num3 = (float)i / 44100f;
                float num4 = 0f;
                for (int j = 0; j < array2.Length; j++)
                {
                    // Five ringing partials weighted 1, 1/2 … 1/5, each offset by j radians of
                    // phase, with decays of 60–250 ms.
                    num4 += 1f / (float)(j + 1) * Mathf.Exp((0f - num3) / array3[j]) * Mathf.Sin(Mathf.PI * 2f * array2[j] * num3 + (float)j);
                }

                // num2 is a one-pole low-pass of white noise with coefficient 0.2. num6 is taken
                // before num2 updates, giving the noise minus its smoothed value: a brighter,
                // high-passed burst that decays over 50 ms.
                float num5 = (float)(random.NextDouble() * 2.0 - 1.0);
                float num6 = num5 - num2;
                num2 += (num5 - num2) * 0.2f;
                num4 += 0.8f * num6 * Mathf.Exp((0f - num3) / 0.05f);
                array[i] = num4 * Mathf.Clamp01(num3 / 0.002f);
            }

            // Four late shards between 0.1 and 0.45 s at 3000–5500 Hz, each fading over 40 ms.
            for (int k = 0; k < 4; k++)
            {
                float num7 = 0.1f + (float)random.NextDouble() * 0.35f;
                float num8 = 3000f + (float)random.NextDouble() * 2500f;
                int num9 = (int)(num7 * 44100f);
                for (int l = num9; l < num; l++)
                {
                    float num10 = (float)(l - num9) / 44100f;
                    array[l] += 0.25f * Mathf.Exp((0f - num10) / 0.04f) * Mathf.Sin(Mathf.PI * 2f * num8 * num10);
                }
            }

            Normalize(array, 0.55f);
            return Make("RoL_break", array);
        }

        /// <summary>
        /// Scales d in place so its largest absolute sample equals peak; the 0.0001 floor keeps a
        /// silent buffer from dividing by zero. For example, a largest sample of 2.5 with peak 0.6
        /// gives a factor of 0.24.
        /// </summary>
        private static void Normalize(float[] d, float peak)
        {
            float num = 0.0001f;
            foreach (float num2 in d)
            {
                num = Mathf.Max(num, Mathf.Abs(num2));
            }

            float num3 = peak / num;
            for (int j = 0; j < d.Length; j++)
            {
                d[j] *= num3;
            }
        }

        private static AudioClip Make(string name, float[] d)
        {
            // Mono, 44100 Hz and not streamed, sized to the sample array.
            AudioClip val = AudioClip.Create(name, d.Length, 1, 44100, stream: false);
            // SetData(float[], int) is looked up by reflection once and cached. If it is not
            // found, the samples are never written to the clip.
            if ((object)s_setData == null)
            {
                s_setData = typeof(AudioClip).GetMethod("SetData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new Type[2]
                {
                    typeof(float[]),
                    typeof(int)
                }, null);
            }

            s_setData?.Invoke(val, new object[2] { d, 0 });
            return val;
        }
    }
}
namespace RuneOfLight {
    /// <summary>
    /// The materials and quad mesh here are static and shared by every orb built, so per-orb
    /// tinting goes through the copies made by RuneOrb.MakeUnique.
    /// </summary>
    internal static class RuneVisual
    {
        private static Material s_sphereMat;

        private static Material s_haloMat;

        private static Material s_glyphMat;

        private static Mesh s_quad;

        /// <summary>
        /// Full-opacity base colours. RuneOrb.SetFade multiplies each alpha by the fade factor.
        /// </summary>
        internal static readonly Color SphereColor = new Color(1f, 0.98f, 0.93f, 0.55f);

        internal static readonly Color HaloColor = new Color(1f, 0.92f, 0.75f, 0.12f);

        internal static readonly Color GlyphColor = new Color(1f, 1f, 1f, 1f);

        internal static readonly Vector2[] SowiloPoints = new Vector2[4]
        {
            new Vector2(0.62f, 0.9f),
            new Vector2(0.37f, 0.56f),
            new Vector2(0.63f, 0.44f),
            new Vector2(0.38f, 0.1f)
        };

        internal static Texture2D GlyphTexture()
        {
            return MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Light);
        }

        public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        {
            // Delegates to the shared rune item builder with this rune's glyph texture and a white
            // tint.
            return MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);
        }

        /// <summary>
        /// The root is scaled to diameter and holds a halo sphere at 1.35× the sphere, the sphere
        /// itself, and a GlyphPivot carrying a quad scaled to 0.78. RuneOrb receives the pivot and
        /// the renderers. Without a transparent shader it returns a RuneOrb with no renderers or
        /// pivot, so nothing is drawn.
        /// </summary>
        public static RuneOrb Build(Transform parent, float diameter, string name = "RuneOrb")
        {
            Shader sh = RuneLight.FindTransparentShader(out var _);
            GameObject val = new GameObject(name);
            val.transform.SetParent(parent, worldPositionStays: false);
            val.transform.localScale = Vector3.one * diameter;
            if (sh == null)
            {
                RuneOfLightPlugin.Log.LogWarning("Brak shadera – model kuli runy pominięty.");
                return val.AddComponent<RuneOrb>();
            }

            EnsureMaterials(sh);
            Mesh sphereMesh = RuneLight.GetSphereMesh();
            GameObject val2 = MakeMeshChild(val.transform, "Halo", sphereMesh, s_haloMat);
            val2.transform.localScale = Vector3.one * 1.35f;
            GameObject val3 = MakeMeshChild(val.transform, "Sphere", sphereMesh, s_sphereMat);
            GameObject val4 = new GameObject("GlyphPivot");
            val4.transform.SetParent(val.transform, worldPositionStays: false);
            Mesh quad = GetQuad();
            GameObject val5 = MakeMeshChild(val4.transform, "Glyph1", quad, s_glyphMat);
            val5.transform.localScale = Vector3.one * 0.78f;
            RuneOrb runeOrb = val.AddComponent<RuneOrb>();
            runeOrb.m_glyphPivot = val4.transform;
            runeOrb.m_sphere = val3.GetComponent<MeshRenderer>();
            runeOrb.m_halo = val2.GetComponent<MeshRenderer>();
            runeOrb.m_glyphs = new MeshRenderer[1] { val5.GetComponent<MeshRenderer>() };
            return runeOrb;
        }

        /// <summary>
        /// Uses sharedMesh and sharedMaterial, so no copies are made. Shadows and light and
        /// reflection probes are off for every part of the orb.
        /// </summary>
        private static GameObject MakeMeshChild(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject val = new GameObject(name);
            val.transform.SetParent(parent, worldPositionStays: false);
            val.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer val2 = val.AddComponent<MeshRenderer>();
            val2.sharedMaterial = mat;
            MeshRenderer val3 = val2;
            val3.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            val3.receiveShadows = false;
            val3.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            val3.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return val;
        }

        /// <summary>
        /// Builds all three materials once, keyed on s_sphereMat, and later calls ignore sh. Render
        /// queues 3002, 3003 and 3004 draw the halo, then the sphere, then the glyph on top among
        /// transparent objects.
        /// </summary>
        private static void EnsureMaterials(Shader sh)
        {
            if (s_sphereMat != null)
            {
                return;
            }

            s_haloMat = new Material(sh);
            s_haloMat.name = "RoL_OrbHalo";
            s_haloMat.renderQueue = 3002;
            if (s_haloMat.HasProperty("_MainTex"))
            {
                // A white texture lets shaders that sample _MainTex show the flat material colour.
                s_haloMat.mainTexture = Texture2D.whiteTexture;
            }

            RuneLight.SetMatColor(s_haloMat, HaloColor);
            s_sphereMat = new Material(sh);
            s_sphereMat.name = "RoL_OrbSphere";
            s_sphereMat.renderQueue = 3003;
            if (s_sphereMat.HasProperty("_MainTex"))
            {
                s_sphereMat.mainTexture = Texture2D.whiteTexture;
            }

            RuneLight.SetMatColor(s_sphereMat, SphereColor);
            s_glyphMat = new Material(sh);
            s_glyphMat.name = "RoL_OrbGlyph";
            s_glyphMat.renderQueue = 3004;
            if (s_glyphMat.HasProperty("_MainTex"))
            {
                s_glyphMat.mainTexture = GlyphTexture();
            }

            RuneLight.SetMatColor(s_glyphMat, GlyphColor);
        }

        /// <summary>
        /// Built once and reused for every glyph.
        /// </summary>
        private static Mesh GetQuad()
        {
            if (s_quad != null)
            {
                return s_quad;
            }

            Mesh val = new Mesh();
            val.name = "RoL_GlyphQuad";
            val.vertices = new Vector3[4]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f)
            };
            val.uv = new Vector2[4]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(1f, 1f),
                new Vector2(0f, 1f)
            };
            val.colors = new Color[4]
            {
                Color.white,
                Color.white,
                Color.white,
                Color.white
            };
            // Lists both windings of the two triangles, so the glyph is visible from either side
            // whatever the shader's culling.
            val.triangles = new int[12]
            {
                0, 2, 1, 0, 3, 2, 0, 1, 2, 0,
                2, 3
            };
            val.RecalculateNormals();
            val.RecalculateBounds();
            s_quad = val;
            return val;
        }
    }
}
namespace RuneOfLight
{
    public class RuneOrb : MonoBehaviour
    {
        public Transform m_glyphPivot;

        /// <summary>
        /// Next unscaled time at which Update may work again. It limits the work to about 12.5
        /// times a second, regardless of game time scale.
        /// </summary>
        private float _nextBillboard;

        public MeshRenderer m_sphere;

        public MeshRenderer m_halo;

        public MeshRenderer[] m_glyphs;

        private Material m_sphereMat;

        private Material m_haloMat;

        private Material m_glyphMat;

        /// <summary>
        /// Random phase in 0–10, set in Awake, so separate orbs pulse out of step.
        /// </summary>
        private float m_seed;

        private void Awake()
        {
            m_seed = UnityEngine.Random.value * 10f;
        }

        private void Update()
        {
            if (UnityEngine.Time.unscaledTime < _nextBillboard)
            {
                return;
            }

            _nextBillboard = UnityEngine.Time.unscaledTime + 0.08f;

            if (m_glyphPivot != null)
            {
                MagiaRuniczna.GlyphFacing.Face(m_glyphPivot);
                // A pulse of ±3% with a period of about 4.5 s. It follows scaled Time.time, while
                // the throttle uses unscaled time.
                float num = 1f + Mathf.Sin(Time.time * 1.4f + m_seed) * 0.03f;
                m_glyphPivot.localScale = Vector3.one * num;
            }
        }

        /// <summary>
        /// Reading Renderer.material gives each renderer its own material copy. The copies are
        /// stored so SetFade tints this orb alone and OnDestroy can free them. Once the sphere copy
        /// exists, repeat calls return early. Every glyph renderer is pointed at the first glyph's
        /// copy.
        /// </summary>
        public void MakeUnique()
        {
            if (m_sphereMat != null)
            {
                return;
            }

            if (m_sphere)
            {
                m_sphereMat = m_sphere.material;
            }

            if (m_halo)
            {
                m_haloMat = m_halo.material;
            }

            if (m_glyphs != null && m_glyphs.Length != 0 && m_glyphs[0])
            {
                m_glyphMat = m_glyphs[0].material;
                for (int i = 1; i < m_glyphs.Length; i++)
                {
                    if (m_glyphs[i])
                    {
                        m_glyphs[i].sharedMaterial = m_glyphMat;
                    }
                }
            }
        }

        /// <summary>
        /// Clamps f to 0..1. At or below 0.002 all renderers are disabled instead of drawn fully
        /// transparent, and colours are left unchanged. Otherwise each base alpha is scaled, so f =
        /// 0.5 gives the sphere alpha 0.275.
        /// </summary>
        public void SetFade(float f)
        {
            f = Mathf.Clamp01(f);
            bool flag = f > 0.002f;
            if (m_sphere)
            {
                m_sphere.enabled = flag;
            }

            if (m_halo)
            {
                m_halo.enabled = flag;
            }

            if (m_glyphs != null)
            {
                MeshRenderer[] glyphs = m_glyphs;
                foreach (MeshRenderer val in glyphs)
                {
                    if (val)
                    {
                        val.enabled = flag;
                    }
                }
            }

            if (flag)
            {
                Color c = RuneVisual.SphereColor;
                c.a *= f;
                RuneLight.SetMatColor(m_sphereMat, c);
                c = RuneVisual.HaloColor;
                c.a *= f;
                RuneLight.SetMatColor(m_haloMat, c);
                c = RuneVisual.GlyphColor;
                c.a *= f;
                RuneLight.SetMatColor(m_glyphMat, c);
            }
        }

        /// <summary>
        /// Instanced materials are not freed along with the object, so the copies from MakeUnique
        /// are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (m_sphereMat)
            {
                UnityEngine.Object.Destroy(m_sphereMat);
            }

            if (m_haloMat)
            {
                UnityEngine.Object.Destroy(m_haloMat);
            }

            if (m_glyphMat)
            {
                UnityEngine.Object.Destroy(m_glyphMat);
            }
        }
    }
    internal static class Sowilo627Rules
    {
        internal enum Release
        {
            None,
            Throw,
            Keep,
            Disperse
        }

        internal const float AnchorSeconds = 480f;

        internal const float ReductionRadius = 4f;

        /// <summary>
        /// Returns the larger of a level-based and a charge-based time. Level gives 60 s plus 10 s
        /// per level above 1, capped at +30 s; charge adds up to 30 s. Level 3 with charge 0.5
        /// gives max(80, 75) = 80 s, and the result always lies in 60–90 s.
        /// </summary>
        internal static float Seconds(int level, float charge)
        {
            return Math.Max(60f + 10f * (float)Math.Max(0, Math.Min(3, level - 1)), 60f + 30f * Clean01(charge));
        }

        /// <summary>
        /// NaN maps to 0, and other values are clamped to 0..1.
        /// </summary>
        private static float Clean01(float value)
        {
            if (!float.IsNaN(value))
            {
                return Math.Max(0f, Math.Min(1f, value));
            }

            return 0f;
        }

        /// <summary>
        /// The checks run in order. Q with right mouse down disperses and clears keep even when not
        /// charging. Otherwise nothing happens unless charging outside a circle. keep is a latch
        /// owned by the caller: right mouse while saturated sets it, and this method clears it only
        /// on Disperse. While held, the result is None; after release it is Keep if latched, else
        /// Throw.
        /// </summary>
        internal static Release Resolve(bool charging, bool held, bool rmbDown, bool q, bool saturated, bool circle, ref bool keep)
        {
            if (q && rmbDown)
            {
                keep = false;
                return Release.Disperse;
            }

            if (!charging || circle)
            {
                return Release.None;
            }

            if (rmbDown && saturated)
            {
                keep = true;
            }

            if (held)
            {
                return Release.None;
            }

            if (!keep)
            {
                return Release.Throw;
            }

            return Release.Keep;
        }
    }
}
