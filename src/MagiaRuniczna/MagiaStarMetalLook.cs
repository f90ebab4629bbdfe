/*
 * Builds the client-side look of two custom metal items and their world ore: meshes and materials
 * are borrowed from existing prefabs, restyled with procedurally generated textures, and attached
 * to item and world objects together with box colliders and icons. Lookups and generated assets
 * are cached in static fields that PrepareFrom fills lazily, each only while it is still null, and
 * every Apply method calls Prepare first so it can rely on whatever is cached. ApplyAfterRegister
 * is the combined entry point; it passes the items' own prefabs in before anything else so their
 * meshes and materials take precedence over base prefabs. Where the restyled path fails,
 * resource-based fallbacks still produce a visible model and collider. A glow material for line
 * renderers is searched with throttled retries, and a furnace conversion can be added to a
 * prefab's smelter list.
 */
using System; using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    // Wygląd gwiezdnej rudy i gwiezdnej stali: siatki i materiały brane z gotowych prefabów
    // (Jotunn/ZNetScene), przestylowane własnymi teksturami, z zapasem z zasobów wtyczki.
    internal static class MagiaStarMetalLook
    {
        /// <summary>
        /// Text describing where each cached asset came from, or null if it was not found; passed
        /// to MagiaZrodlo4118.Note and written into log lines.
        /// </summary>
        internal static string OreMeshSource, OreMatSource, BarMeshSource, BarMatSource, GlowSource, OreIconSource, BarIconSource, FurnaceSource;
        /// <summary>
        /// Caches filled by PrepareFrom; each is assigned only while it is null, so later calls
        /// never replace an existing value.
        /// </summary>
        internal static Mesh OreMesh, BarMesh;
        internal static Material OreMat, BarMat, GlowMat;
        internal static Sprite OreIcon, BarIcon;
        /// <summary>
        /// 256×256 vein texture built once by StyleOre and reused for both the main texture and the
        /// emission map.
        /// </summary>
        internal static Texture2D VeinMap;
        /// <summary>
        /// Set by PrepareFrom to whether both the ore mesh and the ore material exist.
        /// </summary>
        static bool _ready;

        /// <summary>
        /// Returns false both when no ZNet instance exists yet and when the check throws, so
        /// visuals are still built before networking is up.
        /// </summary>
        internal static bool Dedicated()
        {
            try { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.Dedicated", ex); return false; }
        }

        /// <summary>
        /// Tries each name in order through Jotunn's PrefabManager and returns the first hit; null
        /// or empty names are skipped and an exception for one name is logged without stopping the
        /// loop. Only when no name resolves is the whole list handed to MagiaZrodlo4118.Prefab. A
        /// null list returns null at once, which TakeFlexible relies on when it gets no fallback.
        /// </summary>
        internal static GameObject Vanilla(params string[] names)
        {
            if (names == null) return null;
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i];
                if (string.IsNullOrEmpty(n)) continue;
                GameObject g = null;
                try
                {
                    if (PrefabManager.Instance != null) g = PrefabManager.Instance.GetPrefab(n);
                }
                catch (Exception ex) { MagiaLog.Site("StarMetalLook.Jotunn", ex); }
                if (g != null) return g;
            }
            return MagiaZrodlo4118.Prefab(names);
        }

        /// <summary>
        /// Gives the name of the first base prefab that resolves, or else the first listed name;
        /// the list must have at least one entry, or the indexing throws.
        /// </summary>
        internal static string OreItemBase()
        {
            GameObject g = Vanilla(MagiaStarSteel4160Rules.OreItemBases);
            return g != null ? g.name : MagiaStarSteel4160Rules.OreItemBases[0];
        }

        internal static string BarItemBase()
        {
            GameObject g = Vanilla(MagiaStarSteel4160Rules.BarItemBases);
            return g != null ? g.name : MagiaStarSteel4160Rules.BarItemBases[0];
        }

        /// <summary>
        /// Fills only the caches that are still empty; the Apply methods call it so they can run
        /// before or after ApplyAfterRegister.
        /// </summary>
        internal static void Prepare()
        {
            PrepareFrom(null, null);
        }

        /// <summary>
        /// Order of preference for each asset is: the passed item prefab, then the base prefabs,
        /// then (for the ore mesh only) a mesh read from plugin resources. The bar mesh has no
        /// resource fallback, and the bar needs only its material to be styled. Because each cache
        /// is filled only while null, a first call with null items locks in base-prefab assets, and
        /// a later call with the real items does not replace them.
        /// </summary>
        internal static void PrepareFrom(GameObject oreItem, GameObject barItem)
        {
            try
            {
                // Failure reasons stay null unless a fallback path ran and failed, so the notes
                // below show either the source text or the reason.
                string fallbackFail = null, matFail = null;
                if (OreMesh == null)
                {
                    // Najpierw własny przedmiot rudy, potem prefab bazowy, zapas z zasobów dopiero na końcu.
                    OreMesh = TakeMesh(oreItem, out OreMeshSource);
                    if (OreMesh == null) OreMesh = TakeMesh(
                        Vanilla(MagiaStarSteel4160Rules.OreItemBases), out OreMeshSource);
                    if (OreMesh == null)
                    {
                        OreMesh = MagiaRuneStation.ReadMrm(
                            "MagiaRuniczna.Rytual.ruda.mesh", "GwiezdnaRudaBlisko");
                        if (OreMesh != null) OreMeshSource = "zapas ruda.mesh";
                        else fallbackFail = "brak siatki (Jotunn/ObjectDB/ZNetScene puste i zapas ruda.mesh też)";
                    }
                }
                if (BarMesh == null)
                {
                    BarMesh = TakeMesh(barItem, out BarMeshSource);
                    if (BarMesh == null) BarMesh = TakeMesh(
                        Vanilla(MagiaStarSteel4160Rules.BarItemBases), out BarMeshSource);
                }
                if (OreMat == null)
                {
                    OreMat = StyleOre(TakeFlexible(oreItem, MagiaStarSteel4160Rules.BodyMatBases,
                        out OreMatSource), "MR4160_ruda");
                    if (OreMat == null) matFail = "brak materialu (Item/Piece/Creature z teksturą, bez Snow/StaticRock/cząstek; pierwszy slot pominięty gdy jest więcej)";
                }
                if (BarMat == null)
                    BarMat = StyleBar(TakeFlexible(barItem, MagiaStarSteel4160Rules.BodyMatBases,
                        out BarMatSource), "MR4160_stal");
                // Called on every preparation so the throttled glow search gets another attempt;
                // its result is read through GlowMat and GlowSource.
                Glow();
                MagiaZrodlo4118.Note("gwiezdna ruda siatka", OreMeshSource ?? fallbackFail);
                MagiaZrodlo4118.Note("gwiezdna ruda material", OreMatSource ?? matFail);
                MagiaZrodlo4118.Note("gwiezdna stal siatka", BarMeshSource);
                MagiaZrodlo4118.Note("gwiezdna stal material", BarMatSource);
                MagiaZrodlo4118.Note("slup swiatla", GlowSource);
                // Readiness depends on the ore mesh and ore material only; the bar material and
                // the glow are optional here.
                _ready = OreMesh != null && OreMat != null;
                if (!_ready)
                    MagiaRunicznaPlugin.Log?.LogWarning("Gwiezdna ruda: wygląd niegotowy (" +
                        (fallbackFail ?? OreMeshSource ?? "siatka ok") + "; " +
                        (matFail ?? OreMatSource ?? "material ok") + ")");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("StarMetalLook.Prepare", ex);
                // Even after an exception, readiness reflects whatever caches were filled before
                // it.
                _ready = OreMesh != null && OreMat != null;
            }
        }

        /// <summary>
        /// Picks the mesh with the most vertices among all child MeshFilters, inactive ones
        /// included, that also carry a non-particle Renderer. Example: children with 24, 512 and 96
        /// vertices return the 512-vertex mesh, and source names that one. A null object, or one
        /// with no qualifying filters, gives null with a null source.
        /// </summary>
        internal static Mesh TakeMesh(GameObject go, out string source)
        {
            source = null;
            if (go == null) return null;
            Mesh best = null;
            MeshFilter[] filters = go.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter f = filters[i];
                if (f == null || f.sharedMesh == null) continue;
                Renderer rd = f.GetComponent<Renderer>();
                if (rd == null || rd is ParticleSystemRenderer) continue;
                if (best == null || f.sharedMesh.vertexCount > best.vertexCount)
                {
                    best = f.sharedMesh;
                    source = go.name + "/" + best.name + " wierzcholki=" + best.vertexCount;
                }
            }
            return best;
        }

        /// <summary>
        /// Same result as TakeFlexible; kept as a second entry point.
        /// </summary>
        internal static Material TakeBody(GameObject first, string[] fallback, out string source)
        {
            return TakeFlexible(first, fallback, out source);
        }

        // Najpierw ścisłe, potem luźne szukanie na przedmiocie, dopiero potem na prefabie zapasowym.
        internal static Material TakeFlexible(GameObject first, string[] fallback, out string source)
        {
            // Strict search requires BodyShader to accept the shader; the loose search drops only
            // that test.
            Material m = BodyOf(first, false, out source);
            if (m == null) m = BodyOf(first, true, out source);
            if (m != null) return m;
            // Reached only when the item itself gave nothing under either mode; the fallback
            // prefab then goes through the same strict-then-loose order.
            GameObject brat = Vanilla(fallback);
            m = BodyOf(brat, false, out source);
            if (m == null) m = BodyOf(brat, true, out source);
            return m;
        }

        /// <summary>
        /// Sorts candidate materials into three ranks: a Creature shader ends the whole search at
        /// once, otherwise the first Piece-shader material beats the first other one. Every
        /// candidate must have a shader that is not rejected by SkipShader or ParticleShader, is
        /// accepted by ShaderOk, and has a main texture. The result is a new Material copied from
        /// the pick, so later edits never touch the prefab's shared material.
        /// </summary>
        static Material BodyOf(GameObject go, bool loose, out string source)
        {
            source = null;
            if (go == null) return null;
            Material allow = null, piece = null, other = null;
            string src0 = null, src1 = null, src2 = null;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < rs.Length; r++)
            {
                Renderer rd = rs[r];
                if (rd == null || rd is ParticleSystemRenderer) continue;
                Material[] mats = rd.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;
                // Pass 0 leaves out slot 0 of multi-slot renderers and pass 1 includes every slot,
                // so skipping changes only the order within a rank. Example: slots [A with a Piece
                // shader, B with another shader] make B the other candidate in pass 0 and A the
                // piece candidate in pass 1, and A is picked.
                for (int pass = 0; pass < 2 && allow == null; pass++)
                {
                    // Pierwszy przebieg pomija pierwszy slot, gdy materiałów jest więcej.
                    for (int mi = 0; mi < mats.Length; mi++)
                    {
                        if (pass == 0 && mats.Length > 1 && mi == 0) continue;
                        Material m = mats[mi];
                        if (m == null || m.shader == null) continue;
                        string sh = m.shader.name;
                        if (MagiaZrodlo4120Rules.SkipShader(sh)) continue;
                        if (MagiaBronMat4118Rules.ParticleShader(sh)) continue;
                        if (!MagiaBronMat4118Rules.ShaderOk(sh)) continue;
                        if (!loose && !MagiaBronMat4118Rules.BodyShader(sh)) continue;
                        // A material counts as textured if either mainTexture or an explicit
                        // _MainTex is set; untextured ones are ignored.
                        bool tex = m.mainTexture != null ||
                            (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null);
                        if (!tex) continue;
                        string slot = go.name + "/" + rd.gameObject.name + "[" + mi + "]/" + m.name +
                            " shader=" + sh;
                        if (sh.IndexOf("Creature", StringComparison.Ordinal) >= 0)
                        {
                            allow = m; src0 = slot; break;
                        }
                        if (sh.IndexOf("Piece", StringComparison.Ordinal) >= 0 && piece == null)
                        { piece = m; src1 = slot; }
                        else if (other == null) { other = m; src2 = slot; }
                    }
                    if (allow != null) break;
                }
                if (allow != null) break;
            }
            Material pick = allow ?? piece ?? other;
            // Source follows the same priority as the pick, so it describes the material that was
            // actually chosen.
            source = allow != null ? src0 : (piece != null ? src1 : src2);
            if (pick == null) return null;
            Material copy = new Material(pick) { name = "MR4160_" + pick.name };
            MagiaZrodlo4118.Calm4120(copy);
            return copy;
        }

        /// <summary>
        /// Returns null for null input, which PrepareFrom turns into a failure note. Works on
        /// another copy and replaces both the main texture and the emission map with the vein
        /// texture, so the red veins glow. Emission becomes roughly (0.36, 0.05, 0.08) after the
        /// 0.65 scale.
        /// </summary>
        static Material StyleOre(Material src, string name)
        {
            if (src == null) return null;
            Material m = new Material(src) { name = name };
            MagiaZrodlo4118.Calm4120(m);
            // Generated once and shared by every later styled ore material.
            if (VeinMap == null) VeinMap = MakeVeins(256);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", VeinMap);
            m.mainTexture = VeinMap;
            Color deep = new Color(0.36f, 0.12f, 0.52f, 1f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", deep);
            Gloss(m, 0.35f, 0.48f, new Color(0.55f, 0.35f, 0.7f));
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", VeinMap);
            Emit(m, new Color(0.55f, 0.08f, 0.12f) * 0.65f);
            return m;
        }

        /// <summary>
        /// Null until StyleBar has run once.
        /// </summary>
        internal static Texture2D BarBandTex
        {
            get { return s_barBand; }
        }
        static Texture2D s_barBand;

        /// <summary>
        /// Same pattern as StyleOre with the band texture, a higher metallic and gloss, and a
        /// weaker emission of about (0.13, 0.02, 0.10) after the 0.28 scale.
        /// </summary>
        static Material StyleBar(Material src, string name)
        {
            if (src == null) return null;
            Material m = new Material(src) { name = name };
            MagiaZrodlo4118.Calm4120(m);
            if (s_barBand == null) s_barBand = MakeBarBand(256);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", s_barBand);
            m.mainTexture = s_barBand;
            Color cold = new Color(0.62f, 0.14f, 0.55f, 1f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", cold);
            Gloss(m, 0.62f, 0.58f, new Color(0.85f, 0.45f, 0.8f));
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", s_barBand);
            Emit(m, new Color(0.45f, 0.07f, 0.36f) * 0.28f);
            return m;
        }

        /// <summary>
        /// Draws a purple grainy base with one bright horizontal band centred at v = 0.52; the
        /// texture repeats, so the band tiles along the mesh's UVs. Alpha is 1 at the band centre
        /// and 0.35 far away from it.
        /// </summary>
        static Texture2D MakeBarBand(int n)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "MR4163_stal_pasmo" };
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Repeat;
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                float u = x / (float)n, v = y / (float)n;
                float grain = 0.86f + 0.14f * Fbm(u * 4.2f + 2f, v * 3.4f);
                Color basec = new Color(0.58f * grain, 0.13f * grain, 0.50f * grain, 1f);
                float line = Mathf.Abs(v - 0.52f);
                // Core is 1 within 0.04 of the centre line and fades to 0 at 0.13. Example: at v =
                // 0.52 the distance is 0, so core = 1 and glow = 1 − 1 = 0, giving 85% of the hot
                // colour; at v = 0.72 the distance is 0.2, so both are 0 and the base colour
                // stays.
                float core = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.13f, 0.04f, line));
                float glow = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.10f, 0.055f, line)) - core;
                Color hot = new Color(0.95f, 0.14f, 0.72f, 1f);
                Color c = Color.Lerp(basec, hot, Mathf.Clamp01(core * 0.85f + glow * 0.25f));
                c.a = Mathf.Clamp01(0.35f + core * 0.65f);
                px[y * n + x] = c;
            }
            t.SetPixels32(px); t.Apply(false, false);
            return t;
        }

        /// <summary>
        /// Each property is set only if the shader has it, so one call fits several shader types;
        /// _GlossMapScale gets the same value as the gloss.
        /// </summary>
        static void Gloss(Material m, float metallic, float gloss, Color spec)
        {
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", gloss);
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", spec);
        }

        /// <summary>
        /// Enabling the _EMISSION keyword is what lets shaders using it apply the colour; shaders
        /// with no _EmissionColor are left untouched.
        /// </summary>
        static void Emit(Material m, Color c)
        {
            if (!m.HasProperty("_EmissionColor")) return;
            m.SetColor("_EmissionColor", c);
            m.EnableKeyword("_EMISSION");
        }

        // Fiolet z czerwonymi żyłkami z szumu fraktalnego.
        static Texture2D MakeVeins(int n)
        {
            // Same size, format and wrapping as the bar band, so the pattern tiles without seams
            // at the edges.
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "MR4160_zylki" };
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Repeat;
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                float u = x / (float)n, v = y / (float)n;
                float macro = Fbm(u * 3.1f, v * 3.1f);
                // Ridged noise: 1 − |2f − 1| peaks at 1 where the warped fbm equals 0.5 and falls
                // toward 0 at its extremes; the macro term shifts the sample point so ridges bend.
                float micro = 1f - Mathf.Abs(Fbm(u * 9f + macro * 1.7f, v * 9f - macro * 1.4f) * 2f - 1f);
                // Only ridge values from 0.58 up start to count, and 0.93 or above is full vein;
                // the 1.55 power thins the soft edges. The vein value then drives both the colour
                // blend and the alpha of 0.15 to 1.
                float vein = Mathf.Pow(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.58f, 0.93f, micro)), 1.55f);
                float grain = 0.72f + 0.28f * Fbm(u * 5.2f + 8f, v * 5.2f + 3f);
                Color deep = new Color(0.22f * grain, 0.07f * grain, 0.38f * grain, 1f);
                Color hot = new Color(0.92f, 0.14f, 0.16f, 1f);
                Color c = Color.Lerp(deep, hot, vein);
                c.a = Mathf.Clamp01(0.15f + vein * 0.85f);
                px[y * n + x] = c;
            }
            t.SetPixels32(px); t.Apply(false, false);
            return t;
        }

        /// <summary>
        /// Deterministic pseudo-random value per integer grid point: multiplication wraps in the
        /// default unchecked context, and masking with int.MaxValue drops the sign, so dividing
        /// gives a value from 0 to 1.
        /// </summary>
        static float Hash(int x, int y)
        {
            int h = x * 374761393 + y * 668265263;
            return ((h ^ (h >> 13)) * 1274126177 & int.MaxValue) / (float)int.MaxValue;
        }
        /// <summary>
        /// Smoothly blends the four corner hashes of the cell; the 3t² − 2t³ fade makes slopes zero
        /// at cell edges. Example: x = 2.5 gives ix = 2 and fx = 0.5, which stays 0.5 after the
        /// fade.
        /// </summary>
        static float ValueNoise(float x, float y)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            float a = Mathf.Lerp(Hash(ix, iy), Hash(ix + 1, iy), fx);
            float b = Mathf.Lerp(Hash(ix, iy + 1), Hash(ix + 1, iy + 1), fx);
            return Mathf.Lerp(a, b, fy);
        }
        /// <summary>
        /// Sums five octaves, each at twice the frequency and half the amplitude of the last, then
        /// divides by the total amplitude 1 + 0.5 + 0.25 + 0.125 + 0.0625 = 1.9375, so the result
        /// stays from 0 to 1.
        /// </summary>
        static float Fbm(float x, float y)
        {
            float s = 0f, amp = 1f, f = 1f, n = 0f;
            for (int i = 0; i < 5; i++)
            {
                s += ValueNoise(x * f, y * f) * amp; n += amp; amp *= 0.5f; f *= 2f;
            }
            return s / n;
        }

        /// <summary>
        /// Returns the cached material once found, and null on dedicated servers. Otherwise
        /// MagiaStarRetry4162Rules decides from the try count and the last attempt time whether to
        /// search again. Line-renderer materials from known prefabs are tried first, then the
        /// material from MagiaZrodlo4118.Particle.
        /// </summary>
        internal static Material Glow()
        {
            if (GlowMat != null) return GlowMat;
            if (Dedicated()) return null;
            bool logged;
            if (!MagiaStarRetry4162Rules.ShouldSearchGlow(false, s_glowTries, s_glowLastAt,
                Time.unscaledTime, out logged))
            {
                if (logged) LogGlowGiveUp();
                return null;
            }
            // Counted before the search, so an attempt that throws still uses up a try.
            s_glowTries++;
            s_glowLastAt = Time.unscaledTime;
            try
            {
                GlowMat = GlowFromLines(out GlowSource);
                if (GlowMat == null)
                {
                    string particleSource;
                    Material particle = MagiaZrodlo4118.Particle(out particleSource);
                    if (particle != null)
                    {
                        GlowMat = particle;
                        GlowMat.name = "MR4160_slup_czastki";
                        GlowSource = particleSource;
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.Glow", ex); }
            // After three or more failed tries the give-up message is logged; LogGlowGiveUp itself
            // ensures it appears once.
            if (GlowMat == null && s_glowTries >= 3) LogGlowGiveUp();
            return GlowMat;
        }

        static int s_glowTries;
        static float s_glowLastAt = -999f;
        static bool s_glowGaveUp, s_glowGaveUpLogged;

        static void LogGlowGiveUp()
        {
            if (s_glowGaveUpLogged) return;
            s_glowGaveUp = true; s_glowGaveUpLogged = true;
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("[4162] bezpiecznik: koniec szukania światła słupa (" + s_glowTries +
                    " próby), zostaje obecny wygląd, bez dalszego przebudowywania bryły");
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.LogGlowGiveUp", ex); }
        }

        // Wszystkie prefaby znane ZNetScene.
        static System.Collections.Generic.IEnumerable<GameObject> KnownPrefabs()
        {
            // Lazy: yields prefabs from the ZNetScene list while the caller iterates, skips null
            // entries, and yields nothing when no scene instance or list exists.
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
                for (int i = 0; i < ZNetScene.instance.m_prefabs.Count; i++)
                {
                    GameObject g = ZNetScene.instance.m_prefabs[i];
                    if (g != null) yield return g;
                }
        }

        // Materiał słupa światła z LineRenderera gotowego prefabu (cząstki, Additive albo Sprites).
        static Material GlowFromLines(out string source)
        {
            // Scans prefabs in list order and returns a copy of the first line-renderer material
            // whose shader passes ShaderOk and SkipShader and looks like a particle, additive or
            // sprite shader. The same two passes as in BodyOf apply, skipping slot 0 of multi-slot
            // renderers at first.
            source = null;
            foreach (GameObject prefab in KnownPrefabs())
            {
                LineRenderer[] lines = prefab.GetComponentsInChildren<LineRenderer>(true);
                if (lines == null) continue;
                for (int i = 0; i < lines.Length; i++)
                {
                    LineRenderer lr = lines[i];
                    if (lr == null) continue;
                    Material[] mats = lr.sharedMaterials;
                    if (mats == null || mats.Length == 0) continue;
                    for (int pass = 0; pass < 2; pass++)
                    {
                        for (int m = 0; m < mats.Length; m++)
                        {
                            if (pass == 0 && mats.Length > 1 && m == 0) continue;
                            Material mat = mats[m];
                            if (mat == null || mat.shader == null) continue;
                            string sh = mat.shader.name;
                            if (!MagiaBronMat4118Rules.ShaderOk(sh)) continue;
                            if (MagiaZrodlo4120Rules.SkipShader(sh)) continue;
                            bool glowish = MagiaBronMat4118Rules.ParticleShader(sh) ||
                                sh.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                sh.IndexOf("Sprites", StringComparison.OrdinalIgnoreCase) >= 0;
                            if (!glowish) continue;
                            source = prefab.name + "/LineRenderer[" + m + "]/" + mat.name + " shader=" + sh;
                            return new Material(mat) { name = "MR4160_slup_" + prefab.name };
                        }
                    }
                }
            }
            return null;
        }

        internal static LineRenderer Line(Transform parent, string name, float width, Color color)
        {
            // Null on dedicated servers, with no parent, or while no glow material exists yet, so
            // callers must handle a missing line.
            if (Dedicated() || parent == null) return null;
            Material m = Glow();
            if (m == null) return null;
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = m;
            // World-space points mean callers set positions in world coordinates, not relative to
            // the parent.
            lr.useWorldSpace = true;
            lr.widthMultiplier = width;
            lr.startColor = lr.endColor = color;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        // Światło punktowe startuje z zerową jasnością.
        internal static Light PointLight(Transform parent, string name)
        {
            // Callers must raise the intensity themselves, since the light is created dark; it is
            // also null on dedicated servers or without a parent.
            if (Dedicated() || parent == null) return null;
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 30f;
            l.intensity = 0f;
            l.shadows = LightShadows.None;
            l.color = new Color(1f, 0.78f, 0.4f);
            return l;
        }

        /// <summary>
        /// Replaces every child of the visual with one ore mesh, scaled so its largest side is 1.6
        /// units and its bottom resting on the visual's origin, then fits a box collider to it.
        /// Example: bounds of 0.8 × 0.4 × 0.5 give a scale of 1.6 / 0.8 = 2.
        /// </summary>
        internal static bool ApplyOreWorld(GameObject visual)
        {
            if (visual == null) return false;
            try
            {
                Prepare();
                if (OreMesh == null || OreMat == null) return false;
                // Children are cleared only after both assets are confirmed, so a false return
                // leaves the old visual intact.
                ClearChildren(visual);
                float scale = WorldScale(OreMesh, 1.6f);
                MeshRenderer mr = Part(visual.transform, "Bryla", OreMesh, OreMat, visual.layer,
                    scale, true);
                FitBox(visual, mr, OreMesh, scale);
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.ApplyOreWorld", ex); return false; }
        }

        /// <summary>
        /// Removes the item's LOD group, child objects and colliders, then adds a centred ore mesh
        /// whose largest side is 0.28 units, a matching box collider, and an icon.
        /// </summary>
        internal static bool ApplyOreItem(GameObject go, ItemDrop item)
        {
            if (go == null) return false;
            try
            {
                Prepare();
                if (OreMesh == null || OreMat == null) return false;
                StripVisual(go);
                float scale = WorldScale(OreMesh, 0.28f);
                MeshRenderer mr = Part(go.transform, "ModelMetalu", OreMesh, OreMat, go.layer,
                    scale, false);
                // StripVisual usunął kolizje, więc BoxCollider jest potrzebny.
                BoxCollider bc = go.GetComponent<BoxCollider>();
                if (bc == null) bc = go.AddComponent<BoxCollider>();
                // Since Part placed the mesh at minus its bounds centre times the scale, this
                // centre works out to zero, with the box matching the scaled bounds.
                bc.center = mr.transform.localPosition + Vector3.Scale(OreMesh.bounds.center, mr.transform.localScale);
                bc.size = OreMesh.bounds.size * scale;
                // Called after the new model and collider are attached, so the icon source
                // receives the restyled object; the item's icon list is replaced only when an icon
                // came back.
                OreIcon = MagiaStarMetalIcon.Ore(go);
                OreIconSource = MagiaStarMetalIcon.Source;
                if (OreIcon != null && item != null)
                    item.m_itemData.m_shared.m_icons = new[] { OreIcon };
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.ApplyOreItem", ex); return false; }
        }

        /// <summary>
        /// Fails only when no bar material exists; the bar mesh is not needed.
        /// </summary>
        internal static bool ApplyBarItem(GameObject go, ItemDrop item)
        {
            if (go == null) return false;
            try
            {
                Prepare();
                if (BarMat == null) return false;
                // Model i kolizja sztaby zostają, zmienia się tylko materiał.
                PaintBar(go);
                BarIcon = MagiaStarMetalIcon.Bar(go);
                BarIconSource = MagiaStarMetalIcon.Source;
                if (BarIcon != null && item != null)
                    item.m_itemData.m_shared.m_icons = new[] { BarIcon };
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.ApplyBarItem", ex); return false; }
        }

        /// <summary>
        /// Client-only: prepares from the real item prefabs first, then styles the ore item, the
        /// bar item and the world ore's "Visual" child. Failed ore parts fall back to
        /// resource-based looks, while a failed bar keeps its own look; one log line sums up which
        /// path each took.
        /// </summary>
        internal static void ApplyAfterRegister(GameObject oreItem, ItemDrop oreDrop,
            GameObject barItem, ItemDrop barDrop, GameObject oreWorld)
        {
            if (Dedicated()) return;
            try
            {
                PrepareFrom(oreItem, barItem);
                bool oo = ApplyOreItem(oreItem, oreDrop);
                bool ob = ApplyBarItem(barItem, barDrop);
                bool bry = false;
                if (oreWorld != null)
                {
                    Transform vis = oreWorld.transform.Find("Visual");
                    bry = vis != null && ApplyOreWorld(vis.gameObject);
                    // The world fallback runs only on an empty Visual, so an ApplyOreWorld failure
                    // that left the old children in place does not stack a second model on top.
                    if (!bry && vis != null && vis.childCount == 0) FallbackWorld(vis.gameObject);
                }
                if (!oo && oreItem != null) FallbackItem(oreItem, oreDrop);
                MagiaRunicznaPlugin.Log?.LogInfo("Gwiezdny wygląd: ruda=" + (oo ? "nowy" : "zapas") +
                    " stal=" + (ob ? "nowy" : "zapas") + " bryła=" + (bry ? "nowy" : "zapas") +
                    " siatka=" + (OreMeshSource ?? "brak") + " material=" + (OreMatSource ?? "brak") +
                    " slup=" + (GlowSource ?? "brak"));
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.AfterRegister", ex); }
        }

        /// <summary>
        /// Builds the world ore from resource meshes at scale 1 with textured fallback materials.
        /// The far mesh prefers OreLow, then OreHigh, then the cached ore mesh; when OreHigh
        /// differs, it is added as a second child with the high texture. The box is fitted to the
        /// far mesh, and any failure still leaves a box collider via EnsureBox.
        /// </summary>
        internal static void FallbackWorld(GameObject visual)
        {
            try
            {
                Mesh low = MagiaStarRitual.OreLow ?? MagiaStarRitual.OreHigh ?? OreMesh;
                Material mf = FallbackMat(false);
                if (visual == null || low == null)
                {
                    EnsureBox(visual, 1.2f);
                    return;
                }
                ClearChildren(visual);
                MeshRenderer r = Part(visual.transform, "Daleko", low, mf, visual.layer, 1f, true);
                if (MagiaStarRitual.OreHigh != null && MagiaStarRitual.OreHigh != low)
                {
                    Part(visual.transform, "Blisko", MagiaStarRitual.OreHigh, FallbackMat(true),
                        visual.layer, 1f, true);
                }
                FitBox(visual, r, low, 1f);
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.FallbackWorld", ex); EnsureBox(visual, 1.2f); }
        }

        /// <summary>
        /// Like ApplyOreItem but with a fixed scale of 0.07 instead of a size-based one, and with
        /// an icon sprite loaded from plugin resources; nothing changes when neither OreLow nor the
        /// cached ore mesh exists.
        /// </summary>
        internal static void FallbackItem(GameObject go, ItemDrop item)
        {
            try
            {
                Mesh low = MagiaStarRitual.OreLow ?? OreMesh;
                if (go == null || low == null) return;
                StripVisual(go);
                float scale = 0.07f;
                MeshRenderer mr = Part(go.transform, "ModelMetalu", low, FallbackMat(false),
                    go.layer, scale, false);
                BoxCollider bc = go.GetComponent<BoxCollider>();
                if (bc == null) bc = go.AddComponent<BoxCollider>();
                bc.size = low.bounds.size * scale;
                bc.center = mr.transform.localPosition + Vector3.Scale(low.bounds.center, mr.transform.localScale);
                Sprite icon = MagiaRuneStation.LoadSprite("MagiaRuniczna.Rytual.ruda.icon.png");
                if (icon != null && item != null)
                    item.m_itemData.m_shared.m_icons = new[] { icon };
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.FallbackItem", ex); }
        }

        /// <summary>
        /// Starts from a copy of a base-prefab body material, or else a copy of the styled ore
        /// material, and puts in a resource texture with point filtering so its pixels stay sharp.
        /// The null fallback list means no further prefab is tried. Because BodyOf already returns
        /// a copy, the texture change never touches a prefab's shared material.
        /// </summary>
        static Material FallbackMat(bool high)
        {
            try
            {
                string src;
                Material vm = TakeFlexible(Vanilla(MagiaStarSteel4160Rules.BodyMatBases), null, out src);
                if (vm == null && OreMat != null) vm = new Material(OreMat) { name = "MR4161_zapas" };
                if (vm == null) return null;
                Texture2D tex = MagiaPillar.LoadTexture(high
                    ? "MagiaRuniczna.Rytual.ruda.png" : "MagiaRuniczna.Rytual.ruda-low.png", false);
                if (tex != null)
                {
                    tex.filterMode = FilterMode.Point;
                    if (vm.HasProperty("_MainTex")) vm.SetTexture("_MainTex", tex);
                    vm.mainTexture = tex;
                }
                MagiaZrodlo4118.Calm4120(vm);
                return vm;
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.FallbackMat", ex); return null; }
        }

        /// <summary>
        /// Walks backwards because DestroyImmediate removes a child at once and would shift the
        /// indices of the rest.
        /// </summary>
        static void ClearChildren(GameObject go)
        {
            if (go == null) return;
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
        }

        /// <summary>
        /// Without a renderer, the collider assumes a mesh at the origin with uniform scale; a
        /// missing visual or mesh falls back to EnsureBox.
        /// </summary>
        static void FitBox(GameObject visual, MeshRenderer renderer, Mesh mesh, float scale)
        {
            if (visual == null || mesh == null) { EnsureBox(visual, 1.2f); return; }
            BoxCollider bc = visual.GetComponent<BoxCollider>();
            if (bc == null) bc = visual.AddComponent<BoxCollider>();
            Vector3 pos = renderer != null ? renderer.transform.localPosition : Vector3.zero;
            Vector3 sc = renderer != null ? renderer.transform.localScale : Vector3.one * scale;
            bc.center = pos + Vector3.Scale(mesh.bounds.center, sc);
            bc.size = mesh.bounds.size * scale;
        }

        /// <summary>
        /// An existing collider keeps its size unless its size vector is shorter than 0.1, since
        /// 0.1² = 0.01; only then is it set to a cube of the given side.
        /// </summary>
        static void EnsureBox(GameObject visual, float size)
        {
            if (visual == null) return;
            BoxCollider bc = visual.GetComponent<BoxCollider>();
            if (bc == null) bc = visual.AddComponent<BoxCollider>();
            if (bc.size.sqrMagnitude < 0.01f) bc.size = Vector3.one * size;
        }

        // Każdy slot poza cząstkami i pomijanymi shaderami dostaje materiał gwiezdnej stali.
        static void PaintBar(GameObject go)
        {
            // Renderers with no materials get the bar material as their only one; in the rest,
            // every slot that is null or not rejected by ParticleShader or SkipShader is replaced.
            // The edited array is assigned back, since only the setter applies it.
            if (BarMat == null) return;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < rs.Length; r++)
            {
                Renderer rd = rs[r];
                if (rd == null || rd is ParticleSystemRenderer) continue;
                Material[] mats = rd.sharedMaterials;
                if (mats == null || mats.Length == 0) { rd.sharedMaterial = BarMat; continue; }
                Material[] n = (Material[])mats.Clone();
                for (int i = 0; i < n.Length; i++)
                {
                    Material m = n[i];
                    bool particle = m != null && m.shader != null &&
                        (MagiaBronMat4118Rules.ParticleShader(m.shader.name) ||
                         MagiaZrodlo4120Rules.SkipShader(m.shader.name));
                    if (!particle) n[i] = BarMat;
                }
                rd.sharedMaterials = n;
            }
        }

        /// <summary>
        /// Afterwards the object has no model and no collider, so callers must add both themselves.
        /// </summary>
        static void StripVisual(GameObject go)
        {
            LODGroup lg = go.GetComponent<LODGroup>();
            if (lg != null) Object.DestroyImmediate(lg);
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            Collider[] cols = go.GetComponents<Collider>();
            for (int i = 0; i < cols.Length; i++) Object.DestroyImmediate(cols[i]);
        }

        // Przy sit spód siatki stoi na wysokości rodzica, inaczej środek; pozycja i skala z bounds siatki.
        static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material mat,
            int layer, float scale, bool sit)
        {
            // X and Z are always centred on the parent. Example with a bounds centre of (0, 0.5,
            // 0), min.y of 0 and a scale of 2: sitting puts y at 0, with the base on the origin;
            // otherwise y is −1, so the middle sits on the origin.
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            go.transform.localScale = Vector3.one * scale;
            Bounds b = mesh.bounds;
            float dy = sit ? -b.min.y * scale : -b.center.y * scale;
            go.transform.localPosition = new Vector3(-b.center.x * scale, dy, -b.center.z * scale);
            return r;
        }

        /// <summary>
        /// Returns the factor that makes the largest bounds side equal the target; meshes whose
        /// largest side is 0.01 or less, and null meshes, get 1.
        /// </summary>
        static float WorldScale(Mesh mesh, float target)
        {
            if (mesh == null) return 1f;
            Vector3 s = mesh.bounds.size;
            float m = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            return m > 0.01f ? target / m : 1f;
        }

        /// <summary>
        /// Looks for a Smelter on the blast furnace prefab or one of its children, and adds a
        /// conversion from one item to the other unless an entry with the same pair already exists.
        /// The duplicate check compares references, so repeated calls with the same items add
        /// nothing. FurnaceSource records the prefab name and its time per product.
        /// </summary>
        internal static void AddFurnace(ItemDrop from, ItemDrop to)
        {
            try
            {
                GameObject bf = MagiaZrodlo4118.Prefab("blastfurnace");
                Smelter s = bf != null ? bf.GetComponent<Smelter>() : null;
                if (s == null && bf != null) s = bf.GetComponentInChildren<Smelter>();
                if (s == null || s.m_conversion == null || from == null || to == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Gwiezdna stal: nie dodano przetopu (brak blastfurnace albo przedmiotów)");
                    return;
                }
                for (int i = 0; i < s.m_conversion.Count; i++)
                {
                    Smelter.ItemConversion c = s.m_conversion[i];
                    if (c != null && c.m_from == from && c.m_to == to)
                    { FurnaceSource = bf.name + " (juz bylo)"; return; }
                }
                s.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
                FurnaceSource = bf.name + " czas=" + s.m_secPerProduct;
                MagiaRunicznaPlugin.Log?.LogInfo("Gwiezdna stal: 1 gwiezdny metal = 1 gwiezdna stal w " + FurnaceSource);
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalLook.Furnace", ex); }
        }
    }
}
